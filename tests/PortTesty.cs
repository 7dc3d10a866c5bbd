/*
 * Checks Port, CRele and RtdSwitchController over socat ptys. The far end is either a pair that
 * the test reads and writes itself, or the Zarizeni program, whose log shows what arrived. Port
 * adds and strips the checksum, the trailing CR and a leading arrow according to its flags, and
 * reports a missing reply as the Port.read_timeout string.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Komunikace;
using Rozhrani;
using Xunit;

namespace Testy
{
    public class PortTesty
    {
        /// <summary>
        /// Read may return fewer characters than asked, so the method loops until exactly pocet
        /// have arrived or ReadTimeout throws.
        /// </summary>
        private static string Precti(SerialPort s, int pocet)
        {
            char[] b = new char[pocet];
            int n = 0;
            while (n < pocet)
                n += s.Read(b, n, pocet - n);
            return new string(b);
        }

        [Fact]
        public void Port_OdesliPrijmiSoucetACR()
        {
            using (Linka l = Linka.Par())
            using (SerialPort druhy = l.DruhyKonec())
            {
                Port p = new Port();
                // Setting PortName alone opens the port, as Stav shows.
                p.PortName = l.Cesta;
                Assert.True(p.Stav);
                Assert.True(p.Start());

                Assert.True(p.Odesli("TMA0032"));
                Assert.Equal("TMA0032\r", Precti(druhy, 8));
                // With KontrolniSoucet on, two checksum characters go before the CR, so AB becomes
                // AB83; AdCR false then drops the CR.
                p.KontrolniSoucet = true;
                p.Odesli("AB");
                Assert.Equal("AB83\r", Precti(druhy, 5));
                p.AdCR = false;
                p.Odesli("AB");
                Assert.Equal("AB83", Precti(druhy, 4));

                // Replies are built with the same checksum so that Prijmi accepts them. Prijmi
                // strips the checksum and, while MaskovatSipku is on, a leading >.
                druhy.Write(p.mKontrolniSoucet("A00320105") + "\r");
                Assert.Equal("A00320105", p.Prijmi());
                druhy.Write(p.mKontrolniSoucet(">A12") + "\r");
                Assert.Equal("A12", p.Prijmi());
                p.KontrolniSoucet = false;
                druhy.Write(">A12\r");
                Assert.Equal("A12", p.Prijmi());
                p.MaskovatSipku = false;
                druhy.Write(">A12\r");
                Assert.Equal(">A12", p.Prijmi());

                // When nothing is left to read, Prijmi yields the read_timeout text rather than an
                // exception, and konec may be called twice.
                Assert.Equal(Port.read_timeout, p.Prijmi());
                p.konec();
                Assert.False(p.Stav);
                p.konec();
            }
        }

        [Fact]
        public void Port_SpatnySoucetUkazeChybuAVratiTimeout()
        {
            using (Linka l = Linka.Par())
            using (SerialPort druhy = l.DruhyKonec())
            {
                Port p = new Port(l.Cesta);
                p.KontrolniSoucet = true;
                // A1200 does not carry a valid checksum, so Prijmi shows an error box and returns
                // read_timeout; a lone CR afterwards also yields read_timeout.
                druhy.Write("A1200\r");
                Okna okna = Okna.Klikej("OK");
                string odp;
                using (okna)
                    odp = p.Prijmi();
                Assert.Equal(Port.read_timeout, odp);
                Assert.Equal(new[] { "Chyba|Chyba kontrolního součtu." }, okna.Zpravy);
                druhy.Write("\r");
                Assert.Equal(Port.read_timeout, p.Prijmi());
                p.konec();
            }
        }

        [Fact]
        public void Port_ClearBuffZahodiStarouOdpoved()
        {
            using (Linka l = Linka.Par())
            using (SerialPort druhy = l.DruhyKonec())
            {
                Port p = new Port(l.Cesta);
                druhy.Write("stara\r");
                // The pause lets stara reach the input buffer; otherwise ClearBuff could run
                // before it arrives and Prijmi would return it.
                Thread.Sleep(200);
                p.ClearBuff();
                druhy.Write("nova\r");
                Assert.Equal("nova", p.Prijmi());
                p.konec();
            }
        }

        [Fact]
        public void Port_StartANastavPortNaNeexistujicim()
        {
            Port p = new Port();
            Assert.False(p.Start());
            Assert.False(p.NastavPort("/tmp/zadny-port"));
            Assert.False(p.Stav);
            // oddelat_adresu drops the first character, and an empty string stays empty.
            Assert.Equal("123", p.oddelat_adresu("A123"));
            Assert.Equal("", p.oddelat_adresu(""));
        }

        [Fact]
        public void Port_BaudRychlostZnovuOtevreANastaviCekani()
        {
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                Port p = new Port(l.Cesta);
                // The BaudRychlost setter sets _wait per rate: 9600 gives 50, 19200 gives 1, 600
                // gives 250, 38400 gives 300 and 4800 gives 100. It reopens an open port but
                // leaves a closed one closed.
                Assert.Equal(10, p._wait);
                p.BaudRychlost = 9600;
                Assert.True(p.Stav);
                Assert.Equal(9600, p._port.BaudRate);
                Assert.Equal(50, p._wait);
                p.BaudRychlost = 19200;
                Assert.Equal(1, p._wait);
                p.BaudRychlost = 600;
                Assert.Equal(250, p._wait);
                p.BaudRychlost = 38400;
                Assert.Equal(300, p._wait);
                p.konec();
                p.BaudRychlost = 4800;
                Assert.False(p.Stav);
                Assert.Equal(100, p._wait);
            }
        }

        [Fact]
        public void Rele_NastaveniOdeslaniAKombinace()
        {
            using (Linka l = Linka.Zarizeni("rele"))
            {
                Port p = new Port();
                // The name goes straight to _port, bypassing the PortName setter that opens the
                // port; SetPortRele then sets 9600 baud, 8 data bits and the checksum.
                p._port.PortName = l.Cesta;
                CRele r = new CRele();
                r.SetPortRele(p);
                // The device log shows the exchange SetPortRele makes on setup, and PortOK depends
                // on its answer, as the rtd case, which fails it, shows.
                l.CekejNaLog("<< A00A1  >> A00A1");
                Assert.True(r.PortOK);
                Assert.True(r.Active);
                Assert.Equal(9600, p._port.BaudRate);
                Assert.Equal(8, p._port.DataBits);
                Assert.True(p.KontrolniSoucet);
                Assert.Equal("A00", p.Odpoved("A00"));

                r.Send("5C");
                l.CekejNaLog(">> A5C");
                // SendCombination turns a named combination into a relay code; an unknown name
                // still sends a frame, as the awaited log line shows.
                r.SendCombination("URVN");
                l.CekejNaLog(">> AE0");
                r.SendCombination("nic");
                l.CekejNaLog("<< A41  >> (nic)");
                Assert.Equal("A3C", p.Odpoved("A3C"));

                // Send reopens a port that ClosePort has closed.
                r.ClosePort();
                Assert.False(p.Stav);
                r.Send("00");
                Assert.True(p.Stav);
                p.konec();
            }
        }

        [Fact]
        public void Rele_NeodpovidajiciPortADejComm()
        {
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                Port p = new Port();
                p._port.PortName = l.Cesta;
                CRele r = new CRele();
                r.SetPortRele(p);
                // A device that answers differently leaves PortOK false but Active true, while a
                // port that cannot open clears both.
                Assert.False(r.PortOK);
                Assert.True(r.Active);
                p.konec();
            }
            CRele zadny = new CRele();
            Port q = new Port();
            q._port.PortName = "/tmp/zadny-port";
            zadny.SetPortRele(q);
            Assert.False(zadny.PortOK);
            Assert.False(zadny.Active);

            // ReleKomb maps known names to codes and gives an empty string for unknown ones. ReleA
            // is set again before each DejComm call so that both cases start from FF, and with
            // ReleA 0 the command comes back unchanged.
            Assert.Equal("60", zadny.ReleKomb("UNVN"));
            Assert.Equal("", zadny.ReleKomb("XX"));
            zadny.ReleA = 0xFF;
            Assert.Equal("CF", zadny.DejComm("01"));
            zadny.ReleA = 0xFF;
            Assert.Equal("37", zadny.DejComm("06"));
            zadny.ReleA = 0;
            Assert.Equal("F8", zadny.DejComm("F8"));
        }

        [Fact]
        public void RtdPrepinac_NastaveniAOdeslani()
        {
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                Port p = new Port();
                p._port.PortName = l.Cesta;
                RtdSwitchController s = new RtdSwitchController();
                s.SwRTDTcPort(p);
                Assert.True(s.PortOK);
                // SwRTDTcPort sets 9600 baud with even parity, and a port that cannot open leaves
                // PortOK false.
                Assert.Equal(9600, p._port.BaudRate);
                Assert.Equal(Parity.Even, p._port.Parity);
                s.Send("K3");
                l.CekejNaLog("kanal K3");
                p.konec();
            }
            RtdSwitchController zadny = new RtdSwitchController();
            Port q = new Port();
            q._port.PortName = "/tmp/zadny-port";
            zadny.SwRTDTcPort(q);
            Assert.False(zadny.PortOK);
        }
    }
}
