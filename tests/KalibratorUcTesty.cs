/*
 * Runs Kalibrator_uC, HpMeter and FceKalRele against the "kalibrator", "hp", "rele" and silent
 * "rtd" stubs. Otevri brings a calibrator up by reading the serial number, then the output
 * settings, then the calibration ini. Many checks count frames in the stub log, "41-80-" after
 * input selection and "41-81-" after output writes, to show that repeated or rejected settings
 * send nothing. The relay test runs two stub lines at once and checks relay frames and their order
 * through the relay stub's log.
 */
using System;
using System.Text.RegularExpressions;
using Komunikace;
using Rozhrani;
using Xunit;

namespace Testy
{
    public class KalibratorUcTesty
    {
        public KalibratorUcTesty()
        {
            // the outputs files are read from the caller's working directory
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        private static Kalibrator_uC Otevri(Linka l)
        {
            // The serial is read before FillOutputs; the first test shows the loaded limits differ
            // between serials 12345 and 36945.
            Kalibrator_uC k = new Kalibrator_uC(l.Cesta);
            k.GetSerialNum();
            Assert.NotNull(k.FillOutputs());
            Assert.True(k.RdKalIni());
            return k;
        }

        [Fact]
        public void Otevreni_CisloVystupyASouborPodleCisla()
        {
            using (Linka l = Linka.Zarizeni("kalibrator"))
            {
                Kalibrator_uC k = Otevri(l);
                // 12345 is the stub's default serial when none is given.
                Assert.Equal(12345, k.SerNumKal);
                Assert.Equal(27, k.Vystupy.Count);
                VystupNastaveni u = k.GetVystup("U [V]");
                Assert.Equal(20.2, u.LimVal2);
                Assert.Equal(1000, u.konstaOut);
                Assert.Equal(0, k.Aktual_IOCH);
                Assert.Equal(0x84, k.GetVystup("II [mA]").CodeLowest);
                Assert.Equal(23.5f, k.GetRj());
                // Code 0x0503 maps to "I [mA]", the code the stub logs later for a 12 mA output;
                // an unknown code gives null.
                Assert.Equal("I [mA]", k.SendKal(0x0503));
                Assert.Null(k.SendKal(0x0900));
                k.ClosePort();
                Assert.False(k.IsOpen);
            }
            // The extra argument sets the stub's serial, and U [V]'s upper limit drops from 20.2
            // to 10.
            using (Linka l = Linka.Zarizeni("kalibrator", "36945"))
            {
                Kalibrator_uC k = Otevri(l);
                Assert.Equal(10, k.GetVystup("U [V]").LimVal2);
                k.ClosePort();
            }
        }

        [Fact]
        public void VstupyPrepnutiIorUAMereniSmyckou()
        {
            using (Linka l = Linka.Zarizeni("kalibrator"))
            {
                Kalibrator_uC k = Otevri(l);
                k.PrepniU();
                Assert.Equal(0, k.IorU());
                l.CekejNaLog("41-80-02-02-00-84");
                k.PrepniI();
                Assert.Equal(1, k.IorU());
                k.PrepniIU("IV [V]");
                Assert.Equal(0, k.IorU());
                k.PrepniIU("II [mA]");
                Assert.Equal(1, k.IorU());
                l.CekejNaLog("[vstup 03010084/00000000 0]");
                // vyber counts select frames so far; selecting current while current is already on
                // must add none.
                int vyber = Regex.Matches(l.Log, "41-80-").Count;
                k.PrepniI();
                Assert.Equal(vyber, Regex.Matches(l.Log, "41-80-").Count);

                k.Nastav(12, "I [mA]");
                // The stub logs 12 mA as 12000, and the value measured back is 12.
                l.CekejNaLog("[vystup 03010084/05030084 12000]");
                Assert.Equal(12, k.ZmerVystup());
                Assert.Equal(12, k.GetI());
                Assert.Equal(12, k.UstalenaHodnota());
                Assert.True(k.UstallenaHodnota(0.01));
                Assert.Equal(12, k.GetOut(0x02));

                // a repeated value is not sent again
                int zapisu = Regex.Matches(l.Log, "41-81-").Count;
                k.ZapisHodnotu(12);
                k.Nastav(12, "I [mA]");
                Assert.Equal(zapisu, Regex.Matches(l.Log, "41-81-").Count);

                // 0x04D2 is 1234, read back as 1.234; the short request 8100 leaves that value
                // unchanged.
                k.SendRqstKal("81000004D2");
                Assert.Equal(1.234f, k.ZmerVystup());
                k.SendRqstKal("8100");
                Assert.Equal(1.234f, k.ZmerVystup());
            }
        }

        [Fact]
        public void Nastav_KazdyDruhVystupu()
        {
            Linearization lin = new Linearization();
            using (Linka l = Linka.Zarizeni("kalibrator"))
            {
                Kalibrator_uC k = Otevri(l);
                // Each row holds the requested kind, the value, the kind Nastav should select and
                // the value expected at output 0x02; 150 mV picks the low mV range and 500 the
                // high one, 1000 Ohm becomes 1 kOhm, and sensor kinds become resistances or
                // voltages through Linearization.
                object[][] pripady =
                {
                    new object[] { "I [mA]", 12.0, "I [mA]", 12.0 },
                    new object[] { "U [V]", 5.0, "U [V]", 5.0 },
                    new object[] { "U [mV]", 150.0, "U [mVL]", 150.0 },
                    new object[] { "U [mV]", 500.0, "U [mVH]", 500.0 },
                    new object[] { "U [uV]", 150000.0, "U [mVL]", 150.0 },
                    new object[] { "R [Ohm]", 100.0, "R [Ohm]", 100.0 },
                    new object[] { "R [Ohm]", 1000.0, "R [KOhm]", 1.0 },
                    new object[] { "R [kOhm]", 2.0, "R [KOhm]", 2.0 },
                    new object[] { "Pot [Ohm]", 100.0, "Pot [Ohm]", 100.0 },
                    new object[] { "Pot [Ohm]", 1000.0, "Pot [KOhm]", 1.0 },
                    new object[] { "OV", 1000.0, "R [KOhm]", 1.0 },
                    new object[] { "Pt100 [°C]", 25.5, "Pt100 [°C]", 25.5 },
                    new object[] { "Pt200 [°C]", 25.5, "Pt200 [°C]", 25.5 },
                    new object[] { "Pt500 [°C]", 25.5, "Pt500 [°C]", 25.5 },
                    new object[] { "Pt1000 [°C]", 25.5, "Pt1000 [°C]", 25.5 },
                    new object[] { "Ni100/TKR 5000", 50.0, "5kNi100", lin.ValNiOhm(50, true, 100) },
                    new object[] { "Ni100/TKR 6180", 50.0, "6kNi100", lin.ValNiOhm(50, false, 100) },
                    new object[] { "Ni1000/TKR 5000", 50.0, "5kNi1000", lin.ValNiOhm(50, true, 1000) },
                    new object[] { "Ni1000/TKR 6180", 50.0, "6kNi1000", lin.ValNiOhm(50, false, 1000) },
                    new object[] { "KTY81-1X0", 25.0, "KTY81-2", 1000.0 },
                    new object[] { "KTY81-2", 25.0, "KTY81-2", 2000.0 },
                    new object[] { "KTY81-221", 25.0, "KTY81-221", 1980.0 },
                    new object[] { "KTY81-222", 25.0, "KTY81-222", 2020.0 },
                    new object[] { "KTY81-222", 150.0, "KTY81-222", lin.Kty812(150, 2020) },
                    new object[] { "KTY82-1", 25.0, "KTY82-1", 1000.0 },
                    new object[] { "KTY82-2", 25.0, "KTY82-2", 2000.0 },
                    new object[] { "KTY83", 25.0, "KTY83", 1000.0 },
                    new object[] { "KTY84", 100.0, "KTY83", 1000.0 },
                    new object[] { "KTY85", 25.0, "KTY85", 1000.0 },
                    new object[] { "A99 PTC", 30.0, "A99 PTC", lin.A99PtcResistance(30) },
                    new object[] { "LUN", 25.0, "R [Ohm]", lin.LunThermistorResistance(25) },
                    new object[] { "Voltage", 7.5, "U [V]", 7.5 },
                    new object[] { "pH", 4.0, "U [V]", 0.177 },
                };
                foreach (object[] p in pripady)
                {
                    k.Nastav((double)p[1], (string)p[0]);
                    Assert.Equal((string)p[2], k.lastVOut.Kind);
                    Assert.True(Math.Abs((double)p[3] - k.GetOut(0x02)) < 0.1, p[0] + ": " + k.GetOut(0x02));
                }
                // Out-of-range values and the NTC kind throw, and output 0x02 still holds 0.177
                // from the pH row, so a failed Nastav leaves the output unchanged.
                foreach (object[] p in new[] { new object[] { "R [Ohm]", 6000.0 }, new object[] { "I [mA]", 51.0 },
                    new object[] { "U [V]", 21.0 }, new object[] { "U [V]", -3.0 }, new object[] { "NTC", 1.0 } })
                    Assert.Throws<Exception>(() => k.Nastav((double)p[1], (string)p[0]));
                Assert.Equal(0.177f, k.GetOut(0x02));
                // -500 mV goes out on U [V] as -0.5, though -3 given in volts is rejected.
                k.NastavU(-500, "mV");
                Assert.Equal("U [V]", k.lastVOut.Kind);
                Assert.Equal(-0.5, k.GetOut(0x02), 3);

                // the input is selected by the output kind without its leading 'I'
                k.Nastav(0, "II [mA]");
                Assert.Equal(1, k.IorU());
                Assert.Equal("I [mA]", k.lastVIn.Kind);
            }
        }

        [Fact]
        public void SetValRetKalValAGetVystupExt()
        {
            using (Linka l = Linka.Zarizeni("kalibrator"))
            {
                Kalibrator_uC k = Otevri(l);
                // SetVal reports failure with false instead of throwing; 3000 mVH comes out as 3 V
                // and 600 Ohm as 0.6 kOhm.
                Assert.True(k.SetVal(0, "IU [V]"));
                Assert.Equal("IU [V]", k.lastVIn.Kind);
                Assert.True(k.SetVal(3000, "U [mVH]"));
                Assert.Equal("U [V]", k.lastVOut.Kind);
                Assert.Equal(3, k.GetOut(0x02));
                Assert.True(k.SetVal(600, "R [Ohm]"));
                Assert.Equal("R [kOhm]", k.lastVOut.Kind);
                Assert.Equal(0.6, k.GetOut(0x02), 3);
                // 0x1770 is 6000, the raw value logged for 0.6 kOhm.
                l.CekejNaLog("41-81-00-00-17-70");
                // "41-8" matches both select and write frames, so the rejected calls must send
                // neither.
                int zapisu = Regex.Matches(l.Log, "41-8").Count;
                Assert.False(k.SetVal(6000, "R [kOhm]"));
                Assert.False(k.SetVal(51, "I [mA]"));
                Assert.False(k.SetVal(21, "U [V]"));
                Assert.Equal(zapisu, Regex.Matches(l.Log, "41-8").Count);

                Linearization lin = new Linearization();
                Assert.Equal(lin.ValNiOhm(50, true, 1000), k.RetKalVal(50, "5kNi1000"));
                Assert.Equal(lin.ValNiOhm(50, false, 100), k.RetKalVal(50, "6kNi100"));
                // The long sensor name and its short form give the same value.
                Assert.Equal(k.RetKalVal(50, "6kNi1000"), k.RetKalVal(50, "Ni1000/TKR 6180"));
                Assert.Equal(lin.PhVoltage(4), k.RetKalVal(4, "pH"));
                Assert.Equal(4, k.RetKalVal(4, "U [V]"));

                VystupNastaveni ext = new VystupNastaveni();
                ext.Kind = "TcK";
                ext.CodeLowest = 0x84;
                k.Vystupy.Add(ext);
                // The "ext " prefix returns the code one above the plain kind's 0x84; an unknown
                // kind throws ItemNotExistsException.
                Assert.Equal(0x85, k.GetVystup("ext TcK").CodeLowest);
                Assert.Equal(0x84, k.GetVystup("TcK").CodeLowest);
                Assert.Throws<ItemNotExistsException>(() => k.GetVystup("X [V]"));
            }
        }

        [Fact]
        public void MlcicikalibratorHlasiChybu()
        {
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                Kalibrator_uC k = new Kalibrator_uC(l.Cesta);
                // The rtd stub never writes back, so the first exchanges fail with these messages.
                Assert.Equal("uCal nekomunikuje", Assert.Throws<Exception>(() => k.GetSerialNum()).Message);
                Assert.Equal("kalibrator nekomunikuje", Assert.Throws<Exception>(() => k.SetIO(1)).Message);
                Assert.ThrowsAny<Exception>(() => k.ZmerVystup());
            }
        }

        [Fact]
        public void HpMeter_OtevreniMereniAKontrola()
        {
            // The stub is given 5.5 and 0.0125, read back as 5.5 V and 12.5 after PrepniI; the
            // stub parses both with the invariant culture, so the decimal point works under any
            // locale.
            using (Linka l = Linka.Zarizeni("hp", "5.5", "0.0125"))
            {
                Port p = new Port(l.Cesta);
                p.AdCR = false;
                p.Odesli("XYZ\n");
                p.konec();
                l.CekejNaLog("<< XYZ  >> (nic) [VOLT LOC chyb 1]");

                HpMeter h = new HpMeter(l.Cesta);
                Assert.True(h.PortOK);
                Assert.True(h.IsOpen);
                // Opening HpMeter queries SYST:ERR? and *STB?; -113 "Undefined header" is the SCPI
                // error the XYZ line left.
                l.CekejNaLog("<< SYST:ERR?  >> -113,\"Undefined header\"");
                l.CekejNaLog("<< *STB?  >> 0");

                h.PrepniU();
                Assert.Equal(0, h.IorU());
                Assert.Equal(5.5f, h.ZmerVystup());
                h.PrepniI();
                Assert.Equal(1, h.IorU());
                Assert.Equal(12.5f, h.ZmerVystup());
                Assert.Equal(12.5, h.UstalenaHodnota(), 3);
                h.KontrolaVystupu();
                h.sHPOutTyp = "V";
                // Type "V" while current is selected throws; after PrepniIU("IV") the check
                // passes.
                Assert.Throws<ComunicationException>(() => h.KontrolaVystupu());
                h.PrepniIU("IV");
                Assert.Equal(0, h.IorU());
                h.KontrolaVystupu();
                h.SetManual();
                l.CekejNaLog("<< SYST:LOC  >> (nic) [VOLT LOC");
                h.ClosePort();
                Assert.False(h.IsOpen);
            }
        }

        [Fact]
        public void FceKalRele_RelePolaritaAMeze()
        {
            using (Linka lk = Linka.Zarizeni("kalibrator"))
            using (Linka lr = Linka.Zarizeni("rele"))
            {
                Kalibrator_uC k = Otevri(lk);
                // One Port serves both CRele and FceKalRele, so both use the relay stub's line.
                Port rp = new Port();
                rp._port.PortName = lr.Cesta;
                CRele rele = new CRele();
                rele.SetPortRele(rp);
                FceKalRele f = new FceKalRele(rp, k);

                // UN maps to relay 60 and RIR to 5C; an empty name gives an empty command and an
                // unknown one null.
                Assert.Equal("A60", f.ReleGetCmd("UN"));
                Assert.Equal("A5C", f.ReleGetCmd("RIR"));
                Assert.Equal("", f.ReleGetCmd(""));
                Assert.Null(f.ReleGetCmd("XX"));
                double offset, zesileni, max, min;
                // no output selected yet: setting it fails, so nothing is measured
                Assert.False(f.RdMeze(out offset, out zesileni, out max, out min));

                f.ConfigureVoltageVoltage();
                Assert.Equal("IU [V]", k.lastVIn.Kind);
                Assert.Equal("U [V]", k.lastVOut.Kind);
                lr.CekejNaLog(">> A60");
                // A negative voltage sets relay E8 and the output to its absolute value 5.
                f.SetVoltageOutput(-5);
                Assert.Equal(5, k.GetOut(0x02));
                lr.CekejNaLog(">> AE8");
                f.SetVoltageOutput(6.25);
                // Worked checksum: 'A', 'E' and '8' sum to 0xBE, shown with CR as <0D>; the next
                // frame received is A60 for the positive 6.25 V.
                lr.CekejNaLog(">> AE8BE<0D>" + Environment.NewLine + "<< A60");
                f.SetCurrentOutput(-10);
                Assert.Equal("I [mA]", k.lastVOut.Kind);
                Assert.Equal(10, k.GetOut(0x02));
                lr.CekejNaLog(">> A5C");

                k.SelOut("II [mA]");
                f.KalMax = 20;
                f.KalMin = 4;
                f.InMax = 20;
                // With KalMax 20 and KalMin 4 the offset is 4 and the gain 16, and the relay goes
                // to 50.
                Assert.True(f.RdMeze(out offset, out zesileni, out max, out min));
                Assert.Equal(20, max, 3);
                Assert.Equal(4, min, 3);
                Assert.Equal(4, offset, 3);
                Assert.Equal(16, zesileni, 3);
                lr.CekejNaLog(">> A50");
                // the output returns to zero clamped up to KalMin
                Assert.Equal(4, k.GetOut(0x02));

                f.KalMax = 6;
                f.KalMin = 2;
                // With 6 and 2 the offset is 2 and the gain 4: in both cases offset equals KalMin
                // and gain KalMax minus KalMin.
                Assert.True(f.RdMeze(out offset, out zesileni, out max, out min));
                Assert.Equal(2, offset, 3);
                Assert.Equal(4, zesileni, 3);

                k.ClosePort();
                // With the calibrator port closed RdMeze fails and its out values are zero.
                Assert.False(f.RdMeze(out offset, out zesileni, out max, out min));
                Assert.Equal(0, max);
                Assert.Equal(0, offset);
                rele.ClosePort();
            }
        }
    }
}
