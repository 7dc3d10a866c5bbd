/*
 * Drives the port dialogs, the Posuvnik control and ExHandler through Okna, which answers each
 * window from inside the call that shows it. Handlers run on the test thread while the dialog is
 * up, so the variables they set are read only after the using block has ended and Okna has
 * stopped.
 */
using System;
using System.Windows.Forms;
using Komunikace;
using nmspASCII;
using Rozhrani;
using Xunit;

namespace Testy
{
    public class OknaTesty
    {
        [Fact]
        public void DialogVyberPortu_VyberOtevrePort()
        {
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                Port p = new Port();
                string puvodni = null;
                // Records the combo's starting text before replacing it with the pty path, so the
                // default port name can be checked afterwards.
                using (new Okna(f =>
                {
                    ComboBox c = Okna.Prvek<ComboBox>(f, "cmbPort");
                    puvodni = c.Text;
                    c.Text = l.Cesta;
                    Okna.Klikni(f, "OK");
                }))
                    p.DialogVyberPortu();
                Assert.Equal("COM3", puvodni);
                Assert.Equal(l.Cesta, p.PortName);
                Assert.True(p.Stav);
                p.konec();
            }
        }

        [Fact]
        public void DialogVyberPortu_NeotevrenyPortAStorno()
        {
            Port p = new Port();
            int zobrazeni = 0;
            Okna okna = new Okna(f =>
            {
                // The refusal message box is closed first and is not counted, so zobrazeni counts
                // only the port dialog: OK on the first showing, Storno on the second.
                if (Okna.JeZprava(f))
                {
                    Okna.Klikni(f, "OK");
                    return;
                }
                zobrazeni++;
                Okna.Prvek<ComboBox>(f, "cmbPort").Text = "/tmp/zadny-port";
                Okna.Klikni(f, zobrazeni == 1 ? "OK" : "Storno");
            });
            using (okna)
                p.DialogVyberPortu();
            Assert.Equal(2, zobrazeni);
            // One failed OK gives exactly one message box, and Storno leaves the old name and a
            // closed port.
            Assert.Equal(new[] { "Výběr portu|Vybraný port nelze otevřít." }, okna.Zpravy);
            Assert.Equal("COM3", p.PortName);
            Assert.False(p.Stav);

            using (Okna.Klikej("Storno"))
                p.DialogVyberPortu();
            Assert.Equal("COM3", p.PortName);
        }

        [Fact]
        public void DialogBaudRychlost_OkPrepneOtevrenyPortStornoNe()
        {
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                Port p = new Port(l.Cesta);
                Assert.True(p.Stav);
                string titulek = null;
                object puvodni = null;
                using (new Okna(f =>
                {
                    titulek = f.Text;
                    ComboBox c = Okna.Prvek<ComboBox>(f, "cmbRychlost");
                    puvodni = c.SelectedItem;
                    // SelectedItem is set to a boxed int, and the original is compared to the int
                    // 19200, so the combo's items are ints, not strings.
                    c.SelectedItem = 9600;
                    Okna.Klikni(f, "OK");
                }))
                    p.DialogBaudRychlost();
                Assert.Equal("Rychlost portu", titulek);
                Assert.Equal(19200, puvodni);
                Assert.Equal(9600, p.BaudRychlost);
                Assert.True(p.Stav);

                using (new Okna(f =>
                {
                    Okna.Prvek<ComboBox>(f, "cmbRychlost").SelectedItem = 1200;
                    Okna.Klikni(f, "Storno");
                }))
                    Assert.Equal(0, p.DialogBaudRychlostZobraz("x", 9600));
                using (Okna.Klikej("Storno"))
                    p.DialogBaudRychlost();
                Assert.Equal(9600, p.BaudRychlost);
                p.konec();
            }
        }

        [Fact]
        public void Posuvnik_MezeMistaHodnotyAUdalosti()
        {
            using (Form f = new Form())
            {
                Posuvnik p = new Posuvnik();
                f.Controls.Add(p);
                f.Show();
                int zmen = 0;
                p.ZmenaHodnoty += () => zmen++;

                // With mista 2 the track bar works in hundredths: min -5 becomes -500, max 50
                // becomes 5000, and the spinner steps by 0.01.
                p.mista = 2;
                p.max = 50;
                p.min = -5;
                TrackBar trb = Okna.Prvek<TrackBar>(f, "trbPosuvnik");
                NumericUpDown num = Okna.Prvek<NumericUpDown>(f, "txtCislo");
                Assert.Equal(-500, trb.Minimum);
                Assert.Equal(5000, trb.Maximum);
                Assert.Equal(0.01m, num.Increment);

                p.value = -1.25m;
                Assert.Equal(-125, trb.Value);
                Assert.Equal(-125, p.value_int);
                p.value_int = 250;
                Assert.Equal(2.5m, p.value);
                Assert.Equal(2.5m, num.Value);
                // Setting value or value_int from code moves both controls but raises no
                // ZmenaHodnoty.
                Assert.Equal(0, zmen);

                // A change made on the track bar or the spinner raises the event once and updates
                // the other control: 300 becomes 3, and 4.5 becomes 450.
                trb.Value = 300;
                Assert.Equal(1, zmen);
                Assert.Equal(3m, p.value);
                Assert.Equal(3m, num.Value);
                num.Value = 4.5m;
                Assert.Equal(2, zmen);
                Assert.Equal(450, trb.Value);

                // Out-of-range values throw ESpatnaHodnota and leave value and the event count
                // unchanged; 51 is above max 50, and -501 hundredths is below -5.
                Assert.Throws<ESpatnaHodnota>(() => p.value = 51);
                Assert.Throws<ESpatnaHodnota>(() => p.value_int = -501);
                Assert.Equal(4.5m, p.value);
                Assert.Equal(2, zmen);

                // A min above the current max, or a max below the current min, is ignored without
                // an exception.
                p.min = 60;
                p.max = -10;
                Assert.Equal(-5m, p.min);
                Assert.Equal(50m, p.max);
            }
        }

        [Fact]
        public void ExHandler_OdchylkaSeptaOstatniUkaze()
        {
            // OdchylkaException shows a box whose caption carries the message and whose text ends
            // in a space; OK returns true and Cancel returns false.
            Okna ok = Okna.Klikej("OK");
            using (ok)
                Assert.True(ExHandler.Handle(new OdchylkaException("3 %")));
            Assert.Equal(new[] { "velka odchylka:3 %|zkusit znovu " }, ok.Zpravy);

            using (Okna.Klikej("Cancel"))
                Assert.False(ExHandler.Handle(new OdchylkaException("3 %")));

            // Any other exception shows its message with an empty caption and returns false even
            // after OK.
            Okna jina = Okna.Klikej("OK");
            using (jina)
                Assert.False(ExHandler.Handle(new InvalidOperationException("port zavřen")));
            Assert.Equal(new[] { "|port zavřen" }, jina.Zpravy);
        }
    }
}
