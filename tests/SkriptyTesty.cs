/*
 * These xUnit tests exercise Skripty in three areas. They load instrument definitions from
 * Pristroje.xml by an a33 code and a calibrator serial number. They check the name and id lookups
 * that throw ItemNotExistsException when nothing matches. They also parse linearisation scripts
 * through LinearRwtSt2. The first test needs a device reached through Linka; a Kalibrator_uC built
 * on that port supplies the serial number and is handed to Skripty before Fill, which also fills
 * the calibrator's output list.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rozhrani;
using WindowsFormsApplication1;
using Xunit;

namespace Testy
{
    public class SkriptyTesty
    {
        /// <summary>
        /// The test data files Pristroje.xml and linear.lin.xml are expected in this folder next to
        /// the test assembly.
        /// </summary>
        private static readonly string Slozka = AppDomain.CurrentDomain.BaseDirectory;

        public SkriptyTesty()
        {
            // xUnit makes a new instance for each test, so every test starts with relative paths
            // resolving to the test folder.
            Environment.CurrentDirectory = Slozka;
        }

        /// <summary>Fill shows any error in a message box; the test closes it and fails.</summary>
        private static void Fill(Skripty s, string a33, string soubor, int numKal)
        {
            // Okna is created outside the using so that Zpravy can still be read after disposal,
            // once every message box raised during Fill has been collected.
            Okna okna = Okna.Klikej("OK");
            using (okna)
                s.Fill(a33, soubor, numKal);
            Assert.Empty(okna.Zpravy);
        }

        [Fact]
        public void Fill_PristrojSkupinyKalibraceAVystupy()
        {
            // The connection is disposed at the end of the block, after the port is closed.
            using (Linka l = Linka.Zarizeni("kalibrator"))
            {
                Kalibrator_uC k = new Kalibrator_uC(l.Cesta);
                // This must run before Fill, because SerNumKal is what selects the
                // calibrator-specific part of the definition.
                k.GetSerialNum();
                Skripty s = new Skripty();
                s.kalib_uC = k;
                // The mask is set before Fill so the loaded groups reflect it.
                s.SkriptMask = 0x00FF;
                // The a33 code N76 resolves to the type Nx75, which is what the assertions below
                // check.
                Fill(s, "N76", Path.Combine(Slozka, "Pristroje.xml"), k.SerNumKal);

                Assert.Equal("Nx75", s.typ);
                Assert.True(s.druhecidlo);
                Assert.Equal(PrevodnikTyp.pHXC, s.pristroj.prevTyp);
                Assert.Equal(0x1F, s.druhaadresa);
                Assert.Equal("Převodník teploty Nx75", s.tr_help);
                Assert.Equal(new[] { "Pt100", "Ni1000" }, s.TypyLin);
                Assert.Equal(new[] { "KTY81-2" }, s._TypyLin);

                Kalibrace kal = s.GetKalibrace("Kalibrovat");
                Assert.Equal(500, kal.KDelay);
                Assert.Equal(850.5, kal.max);
                Assert.True(kal.test_ValD && kal.test_ValH);
                Kalibrace u = s.GetKalibrace("Napeti");
                Assert.Equal(1000, u.KDelay);
                Assert.False(u.test_ValD || u.test_ValH);
                Assert.Equal("Pt100", s.GetRozsahBySkupina("Kalibrace").typ);
                Assert.Null(s.GetRozsahBySkupina("Konec").nazev);

                Skupina sk = s.GetSkupina("Kalibrace");
                Assert.True(sk.hwadresa && sk.vyrobnicislo);
                Assert.Equal(1, sk.AutoBd);
                // one step of each typ, the N99 step skipped, the Process step added at the end
                Assert.Equal(28, sk.Polozka.Count);
                Assert.Equal(ModPolozek.Process, sk.Polozka.Last().modPolozek);
                // With 28 steps and 24 distinct modes, some modes occur more than once; EEPROM,
                // for example, has at least two steps.
                Assert.Equal(24, sk.Polozka.Select(p => p.modPolozek).Distinct().Count());
                SkupPolozka ee = sk.Polozka.First(p => p.typ == "EEPROM");
                Assert.Equal("EEW00034", ee.Hlaska);
                Assert.Equal("P1", ee.BCmnd);
                Assert.Equal("Blok1", sk.Polozka.Where(p => p.typ == "EEPROM").ElementAt(1).Hlaska);
                SkupPolozka kalibrovat = sk.Polozka.First(p => p.modPolozek == ModPolozek._uC200);
                Assert.Equal(0x31, kalibrovat.TNadrH);
                Assert.Equal(0x1A2B, kalibrovat.ADHodnota);
                Assert.Equal("no", kalibrovat.KalibValmin);
                SkupPolozka tune = sk.Polozka.First(p => p.modPolozek == ModPolozek.TUNE);
                Assert.Equal(0x41, tune.TNadrL);
                Assert.Equal(0x40, tune.TNadrH);
                Assert.Equal(12.5, sk.Polozka[0].TestVal);
                Assert.StartsWith("Připojte čidlo\r\n\r\nPro pokaračování", sk.Polozka.First(p => p.typ == "hlaska").Hlaska);
                Assert.Equal("Pt100 [°C]", s.GetSkupina("Konec").Polozka.Single().typ);
                Assert.Throws<WindowsFormsApplication1.ItemNotExistsException>(() => s.GetSkupina("Jina"));

                Assert.Equal(new[] { "Teplota" }, s.Kalibrovani.Select(x => x.nazev));
                // Fill stores the outputs on the calibrator object itself rather than on Skripty.
                Assert.Equal(27, k.Vystupy.Count);
                VystupNastaveni pt = k.Vystupy.First(v => v.Kind == "Pt100 [°C]");
                Assert.Equal("Pt100", pt.FileLinear[0]);
                // Linearisation slots that the definition leaves unset stay null.
                Assert.Null(pt.FileLinear[4]);
                Assert.Equal(0x1D20, pt.filtr);

                // NumKal 0 reloads only the groups
                Fill(s, "N80", Path.Combine(Slozka, "Pristroje.xml"), 0);
                Assert.Equal("Nx80", s.typ);
                // The second load replaces the groups and calibrations, while the calibrator's 27
                // outputs stay as the first load left them.
                Assert.Equal("Jina", s.Skupina.Single().nazev);
                Assert.Equal(2, s.Kalib.Count);
                Assert.Equal(27, k.Vystupy.Count);

                Assert.Equal(27, s.FillOutputs(k.SerNumKal).Count);
                Assert.Equal("I [mA]", k.SendKal(0x0503));
                // A different serial number selects other output settings, here a LimVal2 of 10
                // for U [V].
                Assert.Equal(10, s.FillOutputs(36945).First(v => v.Kind == "U [V]").LimVal2);
                // The port is closed explicitly before the Linka connection is disposed.
                k.ClosePort();
            }
        }

        [Fact]
        public void Fill_DefiniceNeznamyAChybejiciSoubor()
        {
            // A GUID in the name keeps concurrent test runs from sharing the temporary file.
            string definice = Path.Combine(Path.GetTempPath(), "definice-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(definice, "<Pristroje><Pristroj a33=\"X\" typ=\"N75\" verze=\"2\" value=\"Nx75 v2\" /></Pristroje>");
            try
            {
                Skripty s = new Skripty();
                // N752 matches the single entry and yields its value, while N753 matches nothing
                // and falls back to Neznámý.
                Fill(s, "N752", definice, 0);
                Assert.Equal("Nx75 v2", s.typ);
                Fill(s, "N753", definice, 0);
                Assert.Equal("Neznámý", s.typ);
            }
            finally
            {
                // The temporary file is removed even when an assertion above fails.
                File.Delete(definice);
            }
            // This is called directly, not through the helper, so the exception reaches
            // Assert.Throws instead of a message box.
            Assert.Throws<FileNotFoundException>(() => new Skripty().Fill("N75", Path.Combine(Slozka, "zadne.xml"), 0));

            Skripty p = new Skripty();
            Fill(p, "N75", Path.Combine(Slozka, "Pristroje.xml"), 0);
            Assert.Throws<WindowsFormsApplication1.ItemNotExistsException>(() => p.GetKalibPolozka("1"));
            // Adding straight to the list makes the id findable, so the lookup searches this list.
            p.KalibPolozky.Add(new KalibPol { id = "1" });
            Assert.Equal("1", p.GetKalibPolozka("1").id);
            Assert.Throws<WindowsFormsApplication1.ItemNotExistsException>(() => p.GetOsvedceni("O1"));
            p.OJK.Add(new Osvedceni { id = "O1", presnost = "0,1" });
            Assert.Equal("0,1", p.GetOsvedceni("O1").presnost);
            Assert.Throws<WindowsFormsApplication1.ItemNotExistsException>(() => p.GetKalibrace("Zadna"));
            Assert.Throws<WindowsFormsApplication1.ItemNotExistsException>(() => p.GetRozsahBySkupina("Zadna"));
        }

        [Fact]
        public void LinearRwtSt2_TridaFiltryZapojeniARutiny()
        {
            // the script reads linear.lin.xml from the program folder, which for tests is the test host's
            string vProgramu = Path.Combine(Application.StartupPath, "linear.lin.xml");
            // kopie records whether the test put the file there, so that a file which already
            // existed is never deleted.
            bool kopie = !File.Exists(vProgramu);
            if (kopie)
                File.Copy(Path.Combine(Slozka, "linear.lin.xml"), vProgramu);
            try
            {
                Skripty s = new Skripty();
                // With both filters null, every line of the RTD class is returned.
                s.LinearRwtSt2("RTD", null, null);
                Assert.Equal(new[] { "Pt100 -200..0850 3W", "Ni1000 -060..0180 2W", "Pot 0000..0100" }, s.LLinear.Select(x => x.LineName));
                LinearFiles pt = s.LLinear[0];
                Assert.Equal(new[] { -200, 850 }, pt.Limits);
                // Limits come from the line name, so -060..0180 becomes -60 and 180 with the
                // leading zeros dropped.
                Assert.Equal(new[] { -60, 180 }, s.LLinear[1].Limits);
                Assert.Equal(new[] { "Pt100zaklad" }, pt.LinearInc);
                Assert.Equal(new[] { "0000", "0100", "0200", "0300" }, pt.LinearData);
                Assert.Equal(new[] { "0020", "0040" }, pt.adrDefL);
                Assert.Equal("400", pt.Rmax);
                Assert.Equal("RTD", pt.LineExt);
                Assert.Empty(s.LLinear[1].LinearInc);

                Rutine r = s.RutineL.Single();
                Assert.Equal("Pt100zaklad", r.rname);
                Assert.Equal(0x43, r.LinConfAnd.Single().mask);
                Assert.Equal(0xFF00, r.LinConfAnd.Single().val);
                Assert.Equal(0x0001, r.LinConfOr.Single().val);
                Assert.Equal(new[] { "0A1B", "0C2D", "0E3F" }, r.Lindata);

                // The 3W filter keeps the 3W line and the line without a wiring suffix, but drops
                // Ni1000 2W.
                s.LinearRwtSt2("RTD", "3W", null);
                Assert.Equal(new[] { "Pt100 -200..0850 3W", "Pot 0000..0100" }, s.LLinear.Select(x => x.LineName));
                // For the TC class, the 2W filter leaves no line at all.
                s.LinearRwtSt2("TC", null, "2W");
                Assert.Empty(s.LLinear);
                s.LinearRwtSt2("TC", null, null);
                Assert.Equal(new[] { -100, 1200 }, s.LLinear.Single().Limits);
                // A value without a dot yields two zeros.
                Assert.Equal(new[] { 0, 0 }, s.RdVal("bez tecky"));
                // For X 0100.-0400 the result is 100 and 400, with no minus sign on the second
                // number.
                Assert.Equal(new[] { 100, 400 }, s.RdVal("X 0100.-0400"));
            }
            finally
            {
                // Only a copy made by this test is deleted.
                if (kopie)
                    File.Delete(vProgramu);
            }
        }
    }
}
