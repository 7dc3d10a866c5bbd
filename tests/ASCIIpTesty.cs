/*
 * Runs nmspASCII.ASCIIp against the "prevodnik" stub, and in one case against a bare port pair
 * whose far end the test writes itself. Two helpers open the port either in the text protocol
 * (SPOpen with "A") or in Modbus RTU (Open with 8N1). Several tests then change flags such as
 * KSum, FceDecFD or OldProtokol, or switch to Modbus ASCII, partway through, so the order of calls
 * inside a test matters. CekejNaLog arguments are fragments in the "<< received  >> answer" form
 * the stub's Log writes to stderr.
 */
using System;
using System.IO.Ports;
using System.Threading;
using nmspASCII;
using Xunit;

namespace Testy
{
    public class ASCIIpTesty
    {
        /// <summary>
        /// Text-protocol opening at 19200 baud; the test fails here if SPOpen reports false.
        /// </summary>
        private static nmspASCII.ASCIIp Text(Linka l)
        {
            nmspASCII.ASCIIp a = new nmspASCII.ASCIIp();
            Assert.True(a.SPOpen(l.Cesta, 19200, "A"));
            return a;
        }

        /// <summary>
        /// Open returns nothing, so success of the RTU opening is read from Stav.
        /// </summary>
        private static nmspASCII.ASCIIp Rtu(Linka l)
        {
            nmspASCII.ASCIIp a = new nmspASCII.ASCIIp();
            a.Open(l.Cesta, 19200, 8, Parity.None, StopBits.One);
            Assert.True(a.Stav);
            return a;
        }

        [Fact]
        public void Text_CteniZapisASoucet()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Text(l);
                // A second SPOpen on an open object must return false and leave "already opened"
                // in modbusStatus.
                Assert.False(a.SPOpen(l.Cesta, 19200, "A"));
                Assert.Contains("already opened", a.modbusStatus);
                Assert.Equal(0x0801, a.RdEE(0x32));
                // SendCommand returns the raw answer, "A" plus address plus value, while WrEE
                // returns address and value split by ';'.
                Assert.Equal("A00320801", a.SendCommand("TMA0032"));
                Assert.Equal("A0032;0105", a.WrEE(0x32, 0x0105));
                Assert.Equal("0105", a.RdEEs(0x32));
                Assert.Equal("A00320105", a.SendMsg("TMA0032"));

                // With KSum set, two extra characters follow the value in the raw answer, yet RdEE
                // and RdEEs still return only the value.
                a.KSum = true;
                Assert.Equal("A0032010534", a.SendCommand("TMA0032"));
                Assert.Equal(0x0105, a.RdEE(0x32));
                Assert.Equal("0105", a.RdEEs(0x32));
                Assert.Equal("A00320107", a.WrEE(0x32, 0x0107));
                l.CekejNaLog("<< TZA00320107");
                a.KSum = false;
                Assert.Equal(0x0107, a.RdEE(0x32));
                a.PortKonec();
                Assert.False(a.Stav);
            }
        }

        [Fact]
        public void Text_ZamcenaOblastBityAOvereni()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Text(l);
                // The first read of the locked address 0x80 returns the unlock message, and the
                // stub's log shows it answered the lower-case TmA frame with AnR1; the retry then
                // reads 0000.
                Assert.Equal("pristup na danou adr. nebyl povolen, Pristroj odblokovan, zkus znovu", a.RdEEs(0x80));
                l.CekejNaLog("<< TmA0080  >> AnR1");
                Assert.Equal("0000", a.RdEEs(0x80));
                a.SendReset();
                Assert.StartsWith("pristup", a.RdEEs(0x80));
                a.SendReset();
                // After a reset the area is locked again, and ResetOdblok(0) unlocks it, so the
                // next read succeeds at once.
                a.ResetOdblok(0);
                Assert.Equal("0000", a.RdEEs(0x80));

                a.WrEE(0x36, 0x12AB);
                // Worked bytes: 0x12AB with low byte 0x34 gives 0x1234, high byte 0x56 then gives
                // 0x5634, AND FF00 leaves 0x5600 and OR 000F gives 0x560F.
                a.WrLow8(0x36, 0x34);
                Assert.Equal(0x1234, a.RdEE(0x36));
                a.WrHigh8(0x36, 0x56);
                Assert.Equal(0x5634, a.RdEE(0x36));
                a.AndEE("0036FF00");
                Assert.Equal(0x5600, a.RdEE(0x36));
                Assert.Equal(0, a.OrEE("0036000F"));
                Assert.Equal(0x560F, a.RdEE(0x36));
                Assert.Equal(0x0001, a.OrEE("002A0001"));
                // VerEE leaves NdReset false when the register already holds the value, and sets
                // it and writes the value when they differ.
                a.VerEE("0036560F");
                Assert.False(a.NdReset);
                a.VerEE("00361111");
                Assert.True(a.NdReset);
                Assert.Equal(0x1111, a.RdEE(0x36));
                Assert.Equal("DGR_Mask:F1", a.DGR_Mask("003600FF", 0x00F1));
                Assert.Equal(0xF1, a.RdEE(0x36));

                a.SendReset();
                Assert.False(a.NdReset);
                Assert.Equal("AnR1", a.WrEE(0x35, 1));
                Assert.Equal("123456", a.RdSerNum());
                Assert.Equal("Cislo zapsano", a.VyrobniCislo(654321));
                Assert.Equal("654321", a.RdSerNum());

                // The expected value is the two-digit month followed by the year minus 2000, read
                // as hex digits, so it follows the clock at test time.
                string datum = DateTime.Now.Month.ToString().PadLeft(2, '0') + (DateTime.Now.Year - 2000).ToString();
                Assert.Equal("datum zapsano\r\n", a.WrDatum(false));
                Assert.Equal(Convert.ToInt16(datum, 16), a.RdEE(0x2D));
            }
        }

        [Fact]
        public void Text_CteniHodnotKalibraceAStaryProtokol()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Text(l);
                Assert.Equal(12.34, a.SendDec("TDA1"));
                Assert.Equal(1000, a.SendDec("TDA2"));
                Assert.Equal(12.34, a.SendDec("TFA1"), 5);
                // An unknown command such as TXA1 gives -1.
                Assert.Equal(-1, a.SendDec("TXA1"));
                a.FceDecFD = false;
                Assert.Equal(12.34, a.SendDec("TDA1"));
                l.CekejNaLog("<< TFA1");
                Assert.Equal(12.34f, a.RdIEEE("TFA1"));
                Assert.Equal(-1.5f, a.RdIEEE("TUA2"));
                // SendMsg returns the text with a decimal comma, while SendDec returns the number.
                Assert.Equal("12,34", a.SendMsg("TDA1"));
                Assert.Equal(0x0123, a.ACMRdVstup(0));
                Assert.Equal(0x0456, a.ACMRdVstup(1));

                // 0x04D2 in the answer is 1234, the value register 0x51 then returns.
                Assert.Equal("A04D2", a.SendMsg("TKA1"));
                l.CekejNaLog("<< TKA1  >> AnR1");
                Assert.Equal(1234, a.RdEE(0x51));

                a.SendReset();
                a.OldProtokol = true;
                Assert.Equal("0801", a.RdEEs(0x30 + 2));
                a.WrEE(0x30, 0x0042);
                // In the old protocol WrEE returns ';' and the value with no address.
                Assert.Equal(";0042", a.WrEE(0x30, 0x0042));
                Assert.Equal("0042", a.RdEEs(0x30));
                Assert.Equal("123456", a.RdSerNum());
                // 0x123456 is 1193046 in decimal, the text RdSerNum returns after this write.
                Assert.Equal("Cislo zapsano", a.VyrobniCislo(0x123456));
                Assert.Equal(0x123456.ToString(), a.RdSerNum());
                a.SendReset();
                l.CekejNaLog("<< TRA1  >> AOK");
            }
        }

        [Fact]
        public void Rtu_FunkceRegistryAResety()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Rtu(l);
                ushort[] v;
                // Function 3 at 0x1032 returns the 0x0801 that text reads of 0x32 gave; function 4
                // at 1 returns 0 and 1234.
                Assert.True(a.SendFc3(1, 0x1032, 1, out v));
                Assert.Equal(new ushort[] { 0x0801 }, v);
                Assert.True(a.SendFc4(1, 1, 2, out v));
                Assert.Equal(new ushort[] { 0, 1234 }, v);
                Assert.Equal("0360105", a.SendFc06(1, "TZA00360105"));
                Assert.Equal(0x0105, a.RdEE(0x36));
                // A bare TZ command makes SendFc06 return "err command".
                Assert.Equal("err command", a.SendFc06(1, "TZ"));
                Assert.Equal("0360107", a.WrEE(0x36, 0x0107));
                Assert.Equal("0107", a.RdEEs(0x36));
                Assert.Equal("0107", a.SendMsg("TMA0036"));
                Assert.Equal("00360109", a.SendMsg("TZA00360109"));
                Assert.Equal(new ushort[] { 0, 1234 }, a.RdRAMEE(3, 1, 2));
                Assert.Equal(new ushort[] { 0x0123 }, a.RdRAMEE(0x69, 7, 1));
                Assert.Equal("123", a.SendMsg("TGA0007"));
                Assert.Equal(new ushort[] { 0 }, a.SendFc1(0x18, 4));

                Assert.Equal(12.34, a.SendDec("TDA1"));
                Assert.Equal(1000, a.SendDec("TDA2"));
                Assert.Equal(12.34, a.SendDec("TFA1"), 5);
                Assert.Equal(-1.5f, a.RdIEEE("TUA2"));

                // Over RTU a write of 1 to 0x35 throws instead of returning AnR1; after
                // PovolitKalibraci a write of 2 goes through.
                Assert.Equal("Error9 1", Assert.Throws<Exception>(() => a.WrEE(0x35, 1)).Message);
                Assert.Equal("AAnR9", a.PovolitKalibraci());
                a.WrEE(0x35, 2);
                // 65538 is 0x00010002, whose low word is the 2 just written.
                Assert.Equal("65538", a.RdSerNum());
                Assert.Equal("A04D20000", a.SendMsg("TKA1"));
                Assert.Equal("86a0; 0; ", a.SendMsg("kalRawU2"));
                Assert.Equal("86a0; 0; ", a.SendMsg("kalRawI2"));
                a.NdReset = true;
                a.SendReset();
                Assert.False(a.NdReset);
                Assert.Equal("A0009", a.SendMsg("TKA1"));

                Assert.Equal(0x0109, a.RdEE_ACM(0x36));
                Assert.Equal(0x4321, a.WrEE_ACM(0x36, 0x4321));
                Assert.Equal(0x4321, a.RdEE(0x36));
                ushort[] s;
                // The special frame 43 with data 3F80 puts 0x3F80 where RdRAMEE(3, 0x10, 1) reads
                // it; SendCommand shows the TOA answer as spaced hex bytes.
                Assert.True(a.SendSpc(new byte[] { 1, 0x43, 0x3F, 0x80, 0, 0 }, out s));
                Assert.Equal(0x3F80, a.RdRAMEE(3, 0x10, 1)[0]);
                Assert.StartsWith("01 43 02 3F 80 ", a.SendCommand("TOA3F8000000000"));

                // The expected codes start from 0x0801, the value of register 0x32; masking with
                // 0xC0FF leaves 0x0001, so the results are 0x0901 for 9600 8O1 and 0x1401 for 4800
                // 8N2.
                Assert.Equal((ushort)(0x0801 & 0xC0FF) + 0x100 + 0x800, a.Bd2Cod("9600 8O1"));
                Assert.Equal((ushort)(0x0801 & 0xC0FF) + 0x400 + 0x1000, a.Bd2Cod("4800 8N2"));
                a.ZmenaAdresyMB(5);
                Assert.Equal(5, a.address);
                // After the change the device answers at address 5 with 0x0805, while a read at
                // address 1 fails and v stays null.
                Assert.True(a.SendFc3(5, 0x1032, 1, out v));
                Assert.Equal(0x0805, v[0]);
                Assert.False(a.SendFc3(1, 0x1032, 1, out v));
                Assert.Null(v);
            }
        }

        [Fact]
        public void Rtu_VyjimkaAChybaCrc()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Rtu(l);
                ushort[] v;
                // Reading 0x3000 gives the Modbus exception: function 3 with the high bit set
                // (0x83) and code 02; function 4 gives 0x8402 the same way.
                Assert.False(a.SendFc3(1, 0x3000, 1, out v));
                Assert.Equal(new ushort[] { 0x8302 }, v);
                Assert.EndsWith("AnR9", a.MBREsp);
                Assert.False(a.SendFc4(1, 0x3000, 1, out v));
                Assert.Equal(new ushort[] { 0x8402 }, v);
                Assert.Equal(new ushort[] { 0x8302 }, a.RdRAMEE(3, 0x3000, 1));
                Assert.Equal("Error 84", Assert.Throws<Exception>(() => a.RdEE(0x2000)).Message);
                Assert.Throws<Exception>(() => a.SendSpc(new byte[] { 1, 0x70, 0, 0, 0, 0 }, out v));
            }
            using (Linka l = Linka.Par())
            using (SerialPort zarizeni = l.DruhyKonec())
            {
                nmspASCII.ASCIIp a = Rtu(l);
                // The frame has address 1, function 3, two data bytes 0x1234 and AA BB where the
                // CRC goes; this first copy already lies in the input before the call.
                zarizeni.Write(new byte[] { 1, 3, 2, 0x12, 0x34, 0xAA, 0xBB }, 0, 7);
                Thread.Sleep(100);
                ushort[] v;
                // SendFc3 empties the input first, so the bad frame arrives while it waits
                ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(5); zarizeni.Write(new byte[] { 1, 3, 2, 0x12, 0x34, 0xAA, 0xBB }, 0, 7); });
                a.SPort._port.ReadTimeout = 500;
                Assert.False(a.SendFc3(1, 0x1032, 1, out v));
                Assert.Null(v);
                Assert.Equal("CRC error", a.modbusStatus);
                // The far end never answers, and SendCommand returns "-1".
                Assert.Equal("-1", a.SendCommand("TOA3F8000000000"));
            }
        }

        [Fact]
        public void ModbusAscii_CteniZapisAReset()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Text(l);
                a.spMB_A();
                // Worked LRC: 01+03+02+08+01 is 0x0F, and its two's complement 0xF1 ends the
                // frame.
                Assert.Equal(":0103020801F1\r\n", a.SendMB_ASC("TMA0032"));
                Assert.Equal(0x0801, a.RdEE(0x32));
                a.WrEE(0x36, 0x0105);
                // The write goes out as function 06 at 0x1036; 01+06+10+36+01+05 is 0x53, whose
                // complement is AD.
                l.CekejNaLog("<< :010610360105AD");
                Assert.Equal(0x0105, a.RdEE(0x36));
                Assert.Equal("0105", a.RdEEs(0x36));
                a.VerEE("00360105");
                Assert.False(a.NdReset);
                Assert.Equal(":0103020601F3\r\n", a.SendMsg("TMA0033"));
                Assert.StartsWith(":01030200", a.SendMB_ASC("TDA1"));
                a.NdReset = true;
                a.SendReset();
                Assert.False(a.NdReset);
                // The Modbus ASCII reset is diagnostics function 08, sub-function 0001, data FF00;
                // the byte sum 0x109 keeps 0x09, whose complement is F7.
                l.CekejNaLog("<< :01080001FF00F7");
                a.ZmenaAdresyMB(5);
                Assert.Equal(5, a.address);
                Assert.Equal(0x0805, a.RdEE(0x32));
            }
        }

        [Fact]
        public void LinearRqst_PorovnaniAZapisRozdilu()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Text(l);
                string[] tabulka = { "0001", "0002", "0003" };
                // With writing off, register 0x60 keeps 0 and NdReset stays false.
                Assert.True(a.LinearRqst(tabulka, 0x60, false, 0));
                Assert.Equal(0, a.RdEE(0x60));
                Assert.False(a.NdReset);

                // With writing on, the three entries land at 0x60 to 0x62 and NdReset is set.
                Assert.True(a.LinearRqst(tabulka, 0x60, true, 0));
                Assert.True(a.NdReset);
                Assert.Equal(1, a.RdEE(0x60));
                Assert.Equal(2, a.RdEE(0x61));
                Assert.Equal(3, a.RdEE(0x62));

                a.NdReset = false;
                // The first three entries now match, so NdReset stays false, and the entry after
                // the null never reaches 0x64.
                Assert.True(a.LinearRqst(new[] { "0001", "0002", "0003", null, "0009" }, 0x60, true, 0));
                Assert.False(a.NdReset);
                Assert.Equal(0, a.RdEE(0x64));
            }
        }

        [Fact]
        public void ChangeBd_NajdeRychlost()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                nmspASCII.ASCIIp a = Text(l);
                int kk;
                Assert.True(a.ChangeBd(out kk));
                Assert.Equal(3, kk);

                a.WrEE(0x40, 0);
                Assert.True(a.ChangeBd(out kk));
                Assert.Equal(19200, a.SPort._port.BaudRate);
                // 0x55 is the byte 'U' that the log shows answered as the speed synchronisation.
                Assert.Equal(0x55, a.RdEE(0x40));
                l.CekejNaLog("<< U  >> synchronizace rychlosti");
            }
            // The rtd stub reads lines but never writes, so no speed is found and the port goes
            // back to 19200.
            using (Linka l = Linka.Zarizeni("rtd"))
            {
                nmspASCII.ASCIIp a = Text(l);
                int kk;
                Assert.False(a.ChangeBd(out kk));
                Assert.Equal(19200, a.SPort._port.BaudRate);
            }
        }
    }
}
