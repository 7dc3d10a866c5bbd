/*
 * Drives the KalC300, KalC101 and CalibratorM631 drivers against a simulated device from
 * Linka.Zarizeni, which supplies a port path (Cesta) and a text log of the traffic. Each test
 * opens the link in a using block, so it is disposed even when an assertion fails. A test sets
 * properties or calls methods on a driver, then checks the driver's state, the device state
 * returned by ReadC300Response, or fragments in the log. In the log, "<<" precedes what the driver
 * sent and ">>" what the device answered. CekejNaLog is called with a fragment the test expects to
 * appear in the log.
 */
using System;
using System.Text.RegularExpressions;
using Rozhrani;
using Xunit;

namespace Testy
{
    public class KalibratoryTesty
    {
        /// <summary>
        /// Counts literal occurrences of text in the log. Regex.Escape makes characters such as
        /// '.', '(' or '[' match themselves, so a command like "Z1N1.500S" is counted verbatim.
        /// </summary>
        private static int Pocet(Linka l, string text)
        {
            return Regex.Matches(l.Log, Regex.Escape(text)).Count;
        }

        [Fact]
        public void C300_NapetiAProudSRozsahy()
        {
            using (Linka l = Linka.Zarizeni("c300"))
            {
                KalC300 k = new KalC300(l.Cesta);
                Assert.True(k.PortOK);
                k.Napeti = 100;
                // Both 100 and 120 fall in the same range, so the next assertions expect only one
                // RU_2,2,2 command in the log.
                k.Napeti = 120;
                k.Proud = 5;
                Assert.StartsWith("RU 2,2,2;U 120.0000,120.0000,120.0000;RI 2,2,2;I 5.0000,5.0000,5.0000", k.ReadC300Response("x"));
                Assert.Equal(1, Pocet(l, "<< RU_2,2,2"));
                // GetI reports the current scaled by 1000: Proud 5 gives 5000.
                Assert.Equal(5000, k.GetI());

                // With UsKonst 1.25, a requested 300 is sent to the device as 240 (300 / 1.25)
                // under range RU 4, while GetU still reports 300.
                k.UsKonst = 1.25;
                k.Napeti = 300;
                Assert.Contains("RU 4,4,4;U 240.0000", k.ReadC300Response(""));
                Assert.Equal(300, k.GetU());
                k.Proud = 0.3;
                Assert.Contains("RI 1,1,1;I 0.3000", k.ReadC300Response(""));
                // Rejected values throw and leave the previous setting in place, so Proud is still
                // 0.3 after the failed 101.
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Napeti = 501);
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Proud = 101);
                Assert.Equal(0.3, k.Proud);
                k.ClosePort();
                Assert.False(k.IsOpen);
            }
        }

        [Fact]
        public void C300_FazeFrekvenceAVykon()
        {
            using (Linka l = Linka.Zarizeni("c300"))
            {
                KalC300 k = new KalC300(l.Cesta);
                // The angle is rounded to two decimals (30.456 becomes 30.46) and goes to the
                // first phase, with the other two phases at 120 and -120.
                k.FazPosun = 30.456;
                Assert.Equal(30.46, k.FazPosun);
                Assert.Contains("FA 30.46,30.46,30.46,120.00,-120.00", k.ReadC300Response(""));
                // A cosine of 0.5 corresponds to 60 degrees. With the second argument 2, L gives
                // +60 and C gives -60. With 3, the test expects 90 minus that angle for L (30) and
                // 90 plus it for C (150).
                k.PrepocetFaze(0.5, 2, "L");
                Assert.Equal(60, k.FazPosun);
                k.PrepocetFaze(0.5, 2, "C");
                Assert.Equal(-60, k.FazPosun);
                k.PrepocetFaze(0.5, 3, "L");
                Assert.Equal(30, k.FazPosun);
                k.PrepocetFaze(0.5, 3, "C");
                Assert.Equal(150, k.FazPosun);
                // An unknown letter is accepted without an exception. With 1 and an empty letter,
                // the first argument becomes the angle directly: 12.
                k.PrepocetFaze(0.5, 3, "X");
                k.PrepocetFaze(12, 1, "");
                Assert.Equal(12, k.FazPosun);

                k.Frekvence = 55.5;
                Assert.Equal(55.5, k.GetFr());
                Assert.Contains("FR 55.500;FN 0", k.ReadC300Response(""));
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Frekvence = 30);
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Frekvence = 600);
                // NastavFr with true turns SynchroOn on but leaves the device frequency at 55.5. A
                // later Frekvence of 70 then only sends FN 1, and GetFr still reports 55.5.
                k.NastavFr(50, true);
                Assert.True(k.SynchroOn);
                Assert.Contains("FR 55.500;FN 0", k.ReadC300Response(""));
                k.Frekvence = 70;
                Assert.Contains("FN 1", k.ReadC300Response(""));
                Assert.Equal(55.5, k.GetFr());
                k.NastavFr(60, false);
                Assert.Contains("FR 60.000;FN 0", k.ReadC300Response(""));

                k.Napeti = 230;
                k.Proud = 5;
                k.FazPosun = 0;
                string pw, q, p;
                // pw and p both read "1150  3450": 230 × 5 and three times that, separated by two
                // spaces. q is 0 because the phase shift is 0.
                k.VypocetVykon(out pw, out q, out p);
                Assert.Equal("1150  3450", pw);
                Assert.Equal("0  0", q);
                Assert.Equal("1150  3450", p);
            }
        }

        [Fact]
        public void C300_ZapinaniKanaluAFazi()
        {
            using (Linka l = Linka.Zarizeni("c300"))
            {
                KalC300 k = new KalC300(l.Cesta);
                // The six STB flags are 0 for an active output and 1 for standby. The first three
                // follow voltage and the last three current: 230 V and 5 A on one phase give
                // 0,1,1,0,1,1, while a zero voltage leaves the first flag at 1.
                k.EnableOnePhase(230, 5, 0.5, 2, "L", 50);
                Assert.Contains("STB 0,1,1,0,1,1", k.ReadC300Response(""));
                k.EnableOnePhase(0, 5, 0, 1, "L", 50);
                Assert.Contains("STB 1,1,1,0,1,1", k.ReadC300Response(""));
                k.EnableOnePhase(230, 0, 0, 1, "L", 0);
                // A frequency of 0 is expected to send FN 1 before the STB command.
                Assert.Contains("FN 1;STB 0,1,1,1,1,1", k.ReadC300Response(""));
                // EnableThreePhase activates all three voltages but only the first current.
                // PowerOnTwoPhase adds the second current. PowerOnThreePhase with zero voltage
                // activates only the three currents.
                k.EnableThreePhase(230, 5, 0, 1, "L", 0);
                Assert.Contains("STB 0,0,0,0,1,1", k.ReadC300Response(""));
                k.PowerOnTwoPhase(230, 5, 0, 1, "L", 0);
                Assert.Contains("STB 0,0,0,0,1,0", k.ReadC300Response(""));
                k.PowerOnThreePhase(0, 5, 0, 1, "L", 0);
                Assert.Contains("STB 1,1,1,0,0,0", k.ReadC300Response(""));
                // ZapniKanal(2) activates voltage and current of channel 2 only. ZapniProud(3)
                // activates all voltages plus current 3.
                k.ZapniKanal(2, 230, 5, 0, 1, "L", 0);
                Assert.Contains("STB 1,0,1,1,0,1", k.ReadC300Response(""));
                k.ZapniProud(3, 230, 5, 0, 1, "L", 0);
                Assert.Contains("STB 0,0,0,1,1,0", k.ReadC300Response(""));
                Assert.Throws<ComunicationException>(() => k.ZapniKanal(4, 230, 5, 0, 1, "L", 0));
                // kanal 4 leaves the command empty, which the device refuses
                for (int i = 0; i < 150 && Pocet(l, "<<   >> ERR") < 4; i++)
                    System.Threading.Thread.Sleep(20);
                Assert.Equal(4, Pocet(l, "<<   >> ERR"));
            }
        }

        [Fact]
        public void C300_KalibraceJednotkyAChyby()
        {
            using (Linka l = Linka.Zarizeni("c300"))
            {
                KalC300 k = new KalC300(l.Cesta);
                // OnOff holds the command with an underscore separator, while the device state
                // shows a space. An input of true yields flag 0.
                k.EnableCalibration(new[] { true, false, false, true, false, false });
                Assert.Equal("STB_0,1,1,0,1,1", k.OnOff);
                Assert.False(k.GetSTBY());
                Assert.Contains("STB 0,1,1,0,1,1", k.ReadC300Response(""));
                k.TurnOffOutput();
                Assert.True(k.GetSTBY());
                Assert.Contains("STB 1,1,1,1,1,1", k.ReadC300Response(""));

                // With unit "I [mA]", 20 is stored as 0.02 in Proud. ZapisHodnotu reuses that
                // unit, so 10 becomes 0.01, and voltage is left at 0.
                k.Nastav(20, "I [mA]");
                Assert.Equal("mA", k.GetJednotky());
                Assert.Equal(0.02, k.Proud);
                k.ZapisHodnotu(10);
                Assert.Equal(0.01, k.Proud);
                Assert.Equal(0, k.Napeti);
                k.Nastav(2, "I [A]");
                Assert.Equal(2, k.Proud);
                k.Nastav(57.7, "U [V]");
                Assert.Equal("V", k.GetJednotky());
                // Assigning jednota_m directly to mV makes ZapisHodnotu write 1500 as 1.5 to
                // Napeti and clear Proud to 0.
                k.jednota_m = KalC300.JednotkyPolozek.mV;
                k.ZapisHodnotu(1500);
                Assert.Equal(1.5, k.Napeti);
                Assert.Equal(0, k.Proud);
                k.Nastav(65, "F [Hz]");
                Assert.Equal(65, k.GetFr());
                // After Reset, the device state starts with range 0 and voltage 0.
                k.Reset();
                Assert.StartsWith("RU 0,0,0;U 0.0000", k.ReadC300Response(""));

                // An ERR reply to an unknown command raises ComunicationException, whose message
                // names the command.
                ComunicationException e = Assert.Throws<ComunicationException>(() => k.Send("XYZ_1"));
                Assert.Equal("Odpověď na příkaz XYZ_1 byla ERR", e.Message);
                k.ClosePort();
                Assert.Throws<ComunicationException>(() => k.Send("RST_"));
            }
            // Constructing a driver on a path with no port does not throw; it reports PortOK false
            // instead.
            KalC300 zadny = new KalC300("/tmp/zadny-port");
            Assert.False(zadny.PortOK);
        }

        [Fact]
        public void C101_NapetiProudAOdpoved()
        {
            using (Linka l = Linka.Zarizeni("c101"))
            {
                KalC101 k = new KalC101(l.Cesta);
                Assert.True(k.portOpenOk);
                // KontrolaOdpovedi sends C, and the device answers with its state fields Z, N and
                // F followed by the mode letter.
                k.KontrolaOdpovedi();
                l.CekejNaLog("<< C  >> Z0,N0.000,F0,S");

                // 1.5 V goes out as range Z1 with three decimals. Repeating the same value sends
                // nothing new, and the later count expects this command only once.
                k.NastavU(1.5, "U [V]");
                l.CekejNaLog("<< Z1N1.500S  >> (nic) Z1,N1.500,F0,S");
                k.NastavU(1.5, "U [V]");
                k.NastavU(150, "U [mV]");
                l.CekejNaLog("<< Z0N150.000S");
                Assert.Equal("mV", k.GetJednotky());
                // 25 V throws a plain Exception until HiVolt is set; afterwards it goes out as Z3,
                // and 500 as Z4.
                Assert.Throws<Exception>(() => k.Napeti = 25);
                k.HiVolt = true;
                k.Napeti = 25;
                l.CekejNaLog("<< Z3N25.000S");
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Napeti = 1200);
                k.Napeti = 500;
                l.CekejNaLog("<< Z4N500.000S");
                Assert.Equal(1, Pocet(l, "Z1N1.500S"));

                // 15 mA goes out as Z6 and GetI returns 15. 0.5 A goes out as Z8.
                k.NastavI(15, "I [mA]");
                l.CekejNaLog("<< Z6N15.000S");
                Assert.Equal(15, k.GetI(), 9);
                k.NastavI(0.5, "I [A]");
                l.CekejNaLog("<< Z8N0.500S");
                // With ProudAC on, 10 is sent as 9.990 on Z9, scaled by 0.999.
                k.ProudAC = true;
                k.Proud = 10;
                l.CekejNaLog("<< Z9N9.990S");
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Proud = 21);

                k.ClosePort();
                Assert.Throws<ComunicationException>(() => k.Napeti = 1);
            }
        }

        [Fact]
        public void C101_FrekvenceKalibraceAJednotky()
        {
            using (Linka l = Linka.Zarizeni("c101"))
            {
                KalC101 k = new KalC101(l.Cesta);
                k.NastavU(5, "U [V]");
                // The frequency code is appended to the current voltage command: 50 with true
                // gives F1, 60 gives F2, 400 gives F3. Any other allowed value gives F4 with V and
                // two decimals, so 123.456 becomes V123.46.
                k.NastavFr(50, true);
                l.CekejNaLog("<< Z2N5.000F1S");
                Assert.Equal(50, k.GetFr());
                k.Nastav(60, "Fs [Hz]");
                l.CekejNaLog("<< Z2N5.000F2S");
                k.Frekvence = 400;
                l.CekejNaLog("<< Z2N5.000F3S");
                k.Frekvence = 123.456;
                l.CekejNaLog("<< Z2N5.000F4,V123.46S");
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Frekvence = 30);
                Assert.Throws<ArgumentOutOfRangeException>(() => k.Frekvence = 2001);
                k.Frekvence = 0;
                l.CekejNaLog("<< Z2N5.000F0S");

                // The first EnableCalibration(null) sends only O. The second sends the whole
                // command ending in O.
                k.EnableCalibration(null);
                l.CekejNaLog("<< O  >> (nic) Z2,N5.000,F0,O");
                k.EnableCalibration(null);
                l.CekejNaLog("<< Z2N5.000F0O");
                // DisableCalibration leaves GetSTBY true; VstupNe0 and Vstup0 switch it off and
                // back on.
                k.DisableCalibration();
                Assert.True(k.GetSTBY());
                k.VstupNe0();
                Assert.False(k.GetSTBY());
                k.Vstup0();
                Assert.True(k.GetSTBY());

                k.Nastav(20, "I [mA]");
                // ProudAC stays on from NastavFr, so ZapisHodnotu scales by 0.999, then switches on
                k.ZapisHodnotu(10);
                l.CekejNaLog("<< Z6N9.990S");
                l.CekejNaLog("<< O  >> (nic) Z6,N9.990,F0,O");
                k.Nastav(3, "U [V]");
                l.CekejNaLog("<< Z2N3.000O");
                k.ProudAC = false;
                // Zero voltage and zero current leave the output in standby. A current of 2 is
                // sent on Z9 unscaled, because ProudAC is now off.
                k.EnableOnePhase(0, 0, 0, 1, "L", 0);
                Assert.True(k.GetSTBY());
                k.EnableOnePhase(0, 2, 0, 1, "L", 0);
                l.CekejNaLog("<< Z9N2.000");
                k.EnableOnePhase(7, 0, 0, 1, "L", 0);
                l.CekejNaLog("<< Z2N7.000");
                // After Reset, KontrolaOdpovedi shows mode S, and VstupNe0 changes the mode to O.
                // The final assertion checks that the full Z2N7.000F0O command never appears in
                // the log.
                k.Reset();
                k.KontrolaOdpovedi();
                l.CekejNaLog(">> Z2,N7.000,F0,S");
                k.VstupNe0();
                l.CekejNaLog("(nic) Z2,N7.000,F0,O");
                Assert.Equal(0, Pocet(l, "Z2N7.000F0O"));
            }
        }

        [Fact]
        public void C101_MlcicikalibratorHlasiChybuKomunikace()
        {
            // With the link opened as "rtd", KontrolaOdpovedi is expected to throw
            // ComunicationException.
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                KalC101 k = new KalC101(l.Cesta);
                Assert.Throws<ComunicationException>(() => k.KontrolaOdpovedi());
            }
        }

        [Fact]
        public void M631_OtevreniNastavAVystupy()
        {
            using (Linka l = Linka.Zarizeni("m631"))
            {
                // The constructor sends SYST:REM, and the port is expected to run at 19200 baud.
                CalibratorM631 m = new CalibratorM631(l.Cesta);
                l.CekejNaLog("<< SYST:REM  >> OK<0D> ZRES 100;OUTP ON;SHOR OFF;REM 1");
                Assert.Equal(19200, m._port._port.BaudRate);

                m.Nastav(25.5, "Pt100 [°C]");
                l.CekejNaLog("<< OUTP ON  >> OK<0D> ZRES 100;OUTP ON;SHOR OFF;REM 1;PLAT 25.5");
                Assert.True(m.Active);
                m.Nastav(30, "Pt100 [°C]");
                // Each Pt100 setting resends PLAT:ZRES 100, hence two. Later resistance outputs
                // add none, so after Pt1000 the count ends at three.
                Assert.Equal(2, Pocet(l, "<< PLAT:ZRES 100"));
                m.Nastav(30, "Pt1000 [°C]");
                l.CekejNaLog("<< OUTP ON  >> OK<0D> ZRES 1000;OUTP ON;SHOR OFF;REM 1;PLAT 30");
                // Nickel, KTY and plain resistance types go out as RES with the value from
                // Linearization, keeping ZRES 1000 from the Pt1000 step.
                m.Nastav(25, "5kNi100");
                l.CekejNaLog("ZRES 1000;OUTP ON;SHOR OFF;REM 1;RES " + new Linearization().ValNiOhm(25, true, 100).ToString(System.Globalization.CultureInfo.InvariantCulture));
                m.Nastav(25, "Ni1000/TKR 6180");
                l.CekejNaLog("REM 1;RES " + new Linearization().ValNiOhm(25, false, 1000).ToString(System.Globalization.CultureInfo.InvariantCulture));
                m.Nastav(25, "KTY81-221");
                l.CekejNaLog("REM 1;RES 1980");
                m.Nastav(1.5, "R [kOhm]");
                l.CekejNaLog("REM 1;RES 1500");
                // 0.01 in kOhm switches SHOR ON, matching DataKM631's handling of that value.
                m.ZapisHodnotu(0.01);
                l.CekejNaLog("ZRES 1000;OUTP ON;SHOR ON;REM 1;RES 1500");
                Assert.Equal(3, Pocet(l, "<< PLAT:ZRES"));
                m.SelOut("Pt100 [°C]");
                l.CekejNaLog("<< PLAT:ZRES 100  >> OK<0D> ZRES 100");
                Assert.Equal("-2", m.ReadC300Response(""));

                // Kind matching is case-sensitive. GetVystup also resolves "Pt100 ext Ohm", which
                // the test did not add, and an unknown kind throws ItemNotExistsException.
                VystupNastaveni v = new VystupNastaveni();
                v.Kind = "Ohm";
                v.CodeLowest = 5;
                m.Vystupy.Add(v);
                Assert.True(m.IsVystup("Ohm"));
                Assert.False(m.IsVystup("ohm"));
                Assert.Equal(5, m.GetVystup("Ohm").CodeLowest);
                Assert.Equal(133, m.GetVystup("Pt100 ext Ohm").CodeLowest);
                Assert.Equal(5, m.Vystupy[0].CodeLowest);
                Assert.Throws<ItemNotExistsException>(() => m.GetVystup("Pt100"));
                m.ClosePort();
                Assert.False(m.IsOpen);
            }
        }
    }
}
