/*
 * Exercises Pic against the Zarizeni program started as prevodnik behind a socat pty. The tests
 * cover register, ADE and EEPROM reads and writes, bit setting, averaging, range and D/A
 * calculations, the six-channel write and MPort frames. Each connected test opens its Pic through
 * Otevri, and the typPristroj it picks changes the expected replies. The range calculations write
 * static KonstantyDc fields, so tests reset AbsVstup to false when done.
 */
using System;
using Komunikace;
using nmspASCII;
using Xunit;

namespace Testy
{
    public class PicTesty
    {
        private static Pic Otevri(Linka l, string typ)
        {
            Pic p = new Pic();
            p.typPristroj = typ;
            p.PicPort(new Port(l.Cesta));
            return p;
        }

        [Fact]
        public void RegistryAdeAEeprom()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                // Under DC the replies are four hex digits, while under U and X the reads come
                // back as two, so the X read of 0902 is expected as 7F.
                Pic p = Otevri(l, "DC");
                p.ZapisPic("0902", "1234");
                Assert.Equal("1234", p.CtiPic("0902"));
                // Lowercase hex is accepted on write and is read back in uppercase.
                p.ZapisPic(1, "0044", "5a");
                p.typPristroj = "U";
                Assert.Equal("5A", p.CtiPic("0044"));
                p.ZapisPic("0045", "7F");
                Assert.Equal("7F", p.CtiPic("0045"));
                p.typPristroj = "X";
                Assert.Equal("7F", p.CtiPic("0902"));
                p.typPristroj = "DC";
                // CtiAd takes the whole command text and returns the byte at 0045 padded to four
                // digits.
                Assert.Equal("007F", p.CtiAd("ad0045"));

                // With the leading 2 the ADE value has six digits; without it, four.
                p.ZapisAde(2, "021C", "001234");
                Assert.Equal("001234", p.CtiAde(2, "021C"));
                p.ZapisAde("0100", "abcd");
                Assert.Equal("ABCD", p.CtiAde("0100"));

                p.ZapisEeprom(0x20, 0x1234);
                Assert.Equal("1234", p.CtiEeprom16(0x20));
                // The 8-bit read returns only the low two digits of the stored word.
                Assert.Equal("34", p.CtiEeprom8(0x20));
                p.ZapisEeprom("0021", "ABCD");
                Assert.Equal("ABCD", p.CtiEeprom16(0x21));
                p.ZapisPic("0020", "1111");
                p.ZapisPic("0021", "2222");
                // Copies the two PIC words at 0020 and 0021 into EEPROM 0x40 and 0x41, as the
                // reads below show.
                p.ZapisBufDoEeprom(0x40, 2);
                Assert.Equal("1111", p.CtiEeprom16(0x40));
                Assert.Equal("2222", p.CtiEeprom16(0x41));
                p.ZapisPic("0910", "00AA");
                // The word at PIC 0910 lands at EEPROM 0x10.
                p.ZapisPicDoEeprom();
                Assert.Equal("00AA", p.CtiEeprom16(0x10));

                Assert.Equal("06OK", p.Ident());
                Assert.True(p.IdentZ("06OK"));
                // A mismatched identity throws ComunicationException naming the converter rather
                // than returning false.
                Assert.Equal("Není připojen převodník obecny!", Assert.Throws<ComunicationException>(() => p.IdentZ("07OK")).Message);
                Assert.Equal("5.1.1", p.Verze());
                Assert.Equal("OK", p.ResetPic(0));
                Assert.Throws<ArgumentOutOfRangeException>(() => p.FiltrFir = 301);
                Assert.Throws<ArgumentOutOfRangeException>(() => p.FiltrFir = -1);
            }
        }

        [Fact]
        public void BityACDC()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                Pic p = Otevri(l, "ACM");
                p.ZapisPic(Konstanty.adrRozsahBits, "81");
                // With 81 stored, setting napeti gives 83, so it is bit 0x02. Clearing proud then
                // gives 82, so proud is bit 0x01, which is why ctiBit reads both as 1.
                p.set("napeti");
                Assert.Equal("83", p.CtiPic(Konstanty.adrRozsahBits));
                Assert.Equal(1, p.ctiBit("napeti"));
                Assert.Equal(1, p.ctiBit("proud"));
                p.reset("proud");
                Assert.Equal("82", p.CtiPic(Konstanty.adrRozsahBits));
                p.set("U");
                Assert.Equal("04", p.CtiPic(Konstanty.adrTypBits));

                // SIX uses the 16-bit adrStavBit: starting from 0001, setting U and outUni adds
                // 8200, and clearing kladI removes 0001.
                p.typPristroj = "SIX";
                p.ZapisPic(KonstantyDc.adrStavBit, "0001");
                p.set("U");
                p.set("outUni");
                Assert.Equal("8201", p.CtiPic(KonstantyDc.adrStavBit));
                Assert.Equal(1, p.ctiBit("U"));
                Assert.Equal(0, p.ctiBit("I"));
                p.reset("kladI");
                Assert.Equal("8200", p.CtiPic(KonstantyDc.adrStavBit));
            }
        }

        [Fact]
        public void Prumery()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                Pic p = Otevri(l, "DC");
                // A constant register averages to itself, so each expected value is the written
                // one read signed or unsigned: FFFE gives 65534 unsigned and -2 signed.
                p.ZapisAde(1, "021C", "0010");
                p.ZapisAde(1, "021A", "0020");
                p.ZapisAde(1, "0212", "FFFE");
                p.Prumer();
                Assert.Equal(16, p.Ud);
                Assert.Equal(32, p.Id);
                Assert.Equal(65534, p.Pd);
                // Without the leading 1 Prumer reads signed; with it, the read is unsigned unless
                // Prumer16 is used.
                Assert.Equal(-2, p.Prumer("0212", 2));
                Assert.Equal(65534, p.Prumer(1, "0212", 2));
                Assert.Equal(-2, p.Prumer16(1, "0212", 2));
                p.ZapisAde(1, "0300", "FFFFFE");
                // PrumerUint reads the six-digit FFFFFE as -2, that is, as signed 24-bit.
                Assert.Equal(-2, p.PrumerUint(1, "0300", 2));
                p.ZapisAde(1, "0300", "000010");
                Assert.Equal(16, p.PrumerUint(1, "0300", 2));

                p.ZapisPic("0030", "0007");
                Assert.Equal(7, p.PrumerPic("0030", 2, 0));
                p.ZapisPic("0030", "FFFE");
                Assert.Equal(-2, p.PrumerPicInt16("0030", 2, 0));
                Assert.Equal(65534, p.PrumerPicPrikaz("ad0030", 2, 0));
            }
        }

        [Fact]
        public void VypoctyRozsahuADa()
        {
            // Needs no port; results are read from static KonstantyDc flags, so the order of calls
            // matters.
            Pic p = new Pic();
            KonstantyDc.AbsVstup = false;
            // Each max, min pair sets one flag: 10,0 sets KladVstup, 0,-10 sets ZapVstup, 0,10
            // sets RevKladVstup, -10,0 sets RevZapVstup and 10,-10 sets SymVstup. The negated
            // checks show that the previous flag is cleared.
            p.VypVstupGain(10, 0);
            Assert.True(KonstantyDc.KladVstup);
            p.VypVstupGain(0, -10);
            Assert.True(KonstantyDc.ZapVstup && !KonstantyDc.KladVstup);
            p.VypVstupGain(0, 10);
            Assert.True(KonstantyDc.RevKladVstup);
            p.VypVstupGain(-10, 0);
            Assert.True(KonstantyDc.RevZapVstup);
            p.VypVstupGain(10, -10);
            Assert.True(KonstantyDc.SymVstup && !KonstantyDc.RevZapVstup);
            KonstantyDc.AbsVstup = true;
            // With AbsVstup true, 10,0 sets neither SymVstup nor KladVstup; AbsVstup is reset
            // afterwards because the field is shared with later tests.
            p.VypVstupGain(10, 0);
            Assert.False(KonstantyDc.SymVstup || KonstantyDc.KladVstup);
            KonstantyDc.AbsVstup = false;

            p.VypocetVystup(10, -10);
            Assert.True(KonstantyDc.SymVystup);
            p.VypocetVystup(0, -20);
            Assert.True(KonstantyDc.ZapVystup && !KonstantyDc.SymVystup);
            p.VypocetVystup(0, 20);
            Assert.True(KonstantyDc.RevKladVystup);
            p.VypocetVystup(-20, 0);
            Assert.True(KonstantyDc.RevZapVystup);

            p.VypocetVystup(20, 0);
            // The fit matches the line through (0,1) and (1000,11): slope 10/1000 = 0.01 and
            // intercept 1. daOut then follows the output range: 550..1000 for 20,0 and 0..450 for
            // 0,-20.
            p.DejDAdata(new double[] { 0, 1000 }, new double[] { 1, 11 });
            Assert.Equal(550, p.daOut.Min);
            Assert.Equal(1000, p.daOut.Max);
            Assert.Equal(0.01, p.kq_k, 9);
            Assert.Equal(1, p.kq_q, 9);
            p.VypocetVystup(0, -20);
            p.DejDAdata(new double[] { 0, 1000 }, new double[] { 1, 11 });
            Assert.Equal(0, p.daOut.Min);
            Assert.Equal(450, p.daOut.Max);
            p.VypocetVystup(20, -20);
            p.DejDAdata(new double[] { -1000, 1000 }, new double[] { 1, 11 });
            Assert.Equal(-1000, p.daOut.Min);
            Assert.Equal(1000, p.daOut.Max);
        }

        [Fact]
        public void ZapisDoSix_ZesileniPosunMezeABity()
        {
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                Pic p = Otevri(l, "SIXDC");
                // The status starts at 1000 and ends at 0221, which is also mirrored in EEPROM
                // 0x02, so ZapisDoSix rewrites the status word rather than only adding bits.
                p.ZapisPic(KonstantyDc.adrStavBit, "1000");
                KonstantyDc.AbsVstup = false;
                p.VypVstupGain(10, 0);
                p.VypocetVystup(10, 0);
                KonstantyDc.KIn = 500;
                KonstantyDc.QIn = 2500;
                p.Zmerkq = new double[] { 0.0004, 1 };
                p.KalVal.RngL = 0;
                p.KalVal.RngH = 10;
                p.KalVal.Typ = " V";
                p.FiltrRad = 3;
                p.bSixFiltr = false;
                p.ZapisDoSix(new double[] { 0, 10 }, 1);

                // mezMax 25000 is written as 61A8 to adrMezLo and to EEPROM 0x10, and FiltrRad 3
                // lands in adrRadFirSix.
                Assert.Equal(25000, KonstantyDc.mezMax);
                Assert.Equal(0, KonstantyDc.mezMin);
                Assert.Equal("0000", p.CtiPic(KonstantyDc.adrKLo));
                Assert.Equal("4090", p.CtiPic(KonstantyDc.adrKHi));
                Assert.Equal("C800", p.CtiPic(KonstantyDc.adrPosunLo));
                Assert.Equal("C62F", p.CtiPic(KonstantyDc.adrPosunHi));
                Assert.Equal("61A8", p.CtiPic(KonstantyDc.adrMezLo));
                Assert.Equal("0000", p.CtiPic(KonstantyDc.adrMezHi));
                Assert.Equal("0221", p.CtiPic(KonstantyDc.adrStavBit));
                Assert.Equal("0003", p.CtiPic(KonstantyDc.adrRadFirSix));
                Assert.Equal("0221", p.CtiEeprom16(0x02));
                Assert.Equal("61A8", p.CtiEeprom16(0x10));
                Assert.Equal("4090", p.CtiEeprom16(0x06));
                // The converter log confirms a QS command that was answered OK.
                l.CekejNaLog("<< QS  >> OK");

                KonstantyDc.AbsVstup = true;
                p.VypocetVystup(10, -10);
                p.bSixFiltr = true;
                p.KalVal.Typ = "mA";
                p.ZapisDoSix(new double[] { -10, 10 }, 1);
                // With AbsVstup set, adrAbs holds 09C4, which is QIn 2500.
                Assert.Equal("09C4", p.CtiPic(KonstantyDc.adrAbs));
                Assert.Equal("1729", p.CtiPic(KonstantyDc.adrStavBit));
                KonstantyDc.AbsVstup = false;
            }
        }

        [Fact]
        public void MPort_OzvenaDelkaRamceAChyby()
        {
            // PrijmiB returns each reply with the two bytes that m.CRC appends, so the expected
            // frames are built with m.CRC.
            using (Linka l = Linka.Zarizeni("prevodnik", "ozvena"))
            {
                MPort m = new MPort();
                Assert.True(m.NastavPort(l.Cesta));
                Assert.True(m.OdesliPrijmi(new byte[] { 1, 3, 0x10, 0x32, 0, 1 }));
                Assert.Equal(m.CRC(new byte[] { 1, 3, 2, 0x08, 0x01 }), m.PrijmiB());
                Assert.True(m.OdesliPrijmi(new byte[] { 1, 6, 0x10, 0x36, 0x12, 0x34 }));
                Assert.Equal(m.CRC(new byte[] { 1, 6, 0x10, 0x36, 0x12, 0x34 }), m.PrijmiB());
                Assert.True(m.OdesliPrijmi(new byte[] { 1, 0x11 }));
                Assert.Equal(m.CRC(new byte[] { 1, 0x11, 2, 0x06, 0xFF }), m.PrijmiB());

                // An exception reply, function 0x83, shows an error box but is still returned.
                Assert.True(m.OdesliPrijmi(new byte[] { 1, 3, 0x30, 0, 0, 1 }));
                Okna okna = Okna.Klikej("OK");
                byte[] b;
                using (okna)
                    b = m.PrijmiB();
                Assert.Equal(m.CRC(new byte[] { 1, 0x83, 2 }), b);
                Assert.Equal(new[] { "Chyba|Zařízení nezná adresu dat." }, okna.Zpravy);
                m.konec();
            }
            using (Linka l = Linka.Zarizeni("prevodnik"))
            {
                MPort m = new MPort();
                m.NastavPort(l.Cesta);
                // Without the extra argument, the same request makes OdesliPrijmi return false.
                Assert.False(m.OdesliPrijmi(new byte[] { 1, 3, 0x10, 0x32, 0, 1 }));
                // Odesli with true appends the CRC itself, while the plain overload sends a frame
                // that already carries it.
                Assert.True(m.Odesli(new byte[] { 1, 3, 0x10, 0x36, 0, 1 }, true));
                Assert.Equal(m.CRC(new byte[] { 1, 3, 2, 0, 0 }), m.PrijmiB());
                Assert.True(m.Odesli(m.CRC(new byte[] { 1, 3, 0x10, 0x32, 0, 1 })));
                Assert.Equal(m.CRC(new byte[] { 1, 3, 2, 0x08, 0x01 }), m.PrijmiB());
                // With nothing further to read PrijmiB returns null, and after konec Odesli
                // returns false.
                Assert.Null(m.PrijmiB());
                m.konec();
                Assert.False(m.Odesli(new byte[] { 1 }));
            }
            using (Linka l = Linka.Par())
            using (System.IO.Ports.SerialPort zarizeni = l.DruhyKonec())
            {
                MPort m = new MPort();
                m.NastavPort(l.Cesta);
                // Writes a reply from the far end whose last two bytes fail the CRC check, so
                // PrijmiB shows an error box and returns null.
                zarizeni.Write(new byte[] { 1, 3, 2, 0x12, 0x34, 0xAA, 0xBB }, 0, 7);
                Okna okna = Okna.Klikej("OK");
                byte[] b;
                using (okna)
                    b = m.PrijmiB();
                Assert.Null(b);
                Assert.Equal(new[] { "Error|CRC Error" }, okna.Zpravy);
                m.konec();
            }
        }
    }
}
