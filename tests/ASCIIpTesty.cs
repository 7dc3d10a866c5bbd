using System;
using System.IO.Ports;
using System.Threading;
using nmspASCII;
using Xunit;

namespace Testy
{
    public class ASCIIpTesty
    {
        private static nmspASCII.ASCIIp Text(Linka l)
        {
            nmspASCII.ASCIIp a = new nmspASCII.ASCIIp();
            Assert.True(a.SPOpen(l.Cesta, 19200, "A"));
            return a;
        }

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
                Assert.False(a.SPOpen(l.Cesta, 19200, "A"));
                Assert.Contains("already opened", a.modbusStatus);
                Assert.Equal(0x0801, a.RdEE(0x32));
                Assert.Equal("A00320801", a.SendCommand("TMA0032"));
                Assert.Equal("A0032;0105", a.WrEE(0x32, 0x0105));
                Assert.Equal("0105", a.RdEEs(0x32));
                Assert.Equal("A00320105", a.SendMsg("TMA0032"));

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
                Assert.Equal("pristup na danou adr. nebyl povolen, Pristroj odblokovan, zkus znovu", a.RdEEs(0x80));
                l.CekejNaLog("<< TmA0080  >> AnR1");
                Assert.Equal("0000", a.RdEEs(0x80));

                a.WrEE(0x36, 0x12AB);
                a.WrLow8(0x36, 0x34);
                Assert.Equal(0x1234, a.RdEE(0x36));
                a.WrHigh8(0x36, 0x56);
                Assert.Equal(0x5634, a.RdEE(0x36));
                a.AndEE("0036FF00");
                Assert.Equal(0x5600, a.RdEE(0x36));
                Assert.Equal(0, a.OrEE("0036000F"));
                Assert.Equal(0x560F, a.RdEE(0x36));
                Assert.Equal(0x0001, a.OrEE("002A0001"));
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
                Assert.Equal(-1, a.SendDec("TXA1"));
                a.FceDecFD = false;
                Assert.Equal(12.34, a.SendDec("TDA1"));
                l.CekejNaLog("<< TFA1");
                Assert.Equal(12.34f, a.RdIEEE("TFA1"));
                Assert.Equal(-1.5f, a.RdIEEE("TUA2"));
                Assert.Equal("12,34", a.SendMsg("TDA1"));
                Assert.Equal(0x0123, a.ACMRdVstup(0));
                Assert.Equal(0x0456, a.ACMRdVstup(1));

                Assert.Equal("A04D2", a.SendMsg("TKA1"));
                l.CekejNaLog("<< TKA1  >> AnR1");
                Assert.Equal(1234, a.RdEE(0x51));

                a.SendReset();
                a.OldProtokol = true;
                Assert.Equal("0801", a.RdEEs(0x30 + 2));
                a.WrEE(0x30, 0x0042);
                Assert.Equal(";0042", a.WrEE(0x30, 0x0042));
                Assert.Equal("0042", a.RdEEs(0x30));
                Assert.Equal("123456", a.RdSerNum());
                Assert.Equal("Cislo zapsano", a.VyrobniCislo(0x123456));
                Assert.Equal(0x123456.ToString(), a.RdSerNum());
                a.SendReset();
                l.CekejNaLog("<< TRA1  >> AOK");
            }
        }
    }
}
