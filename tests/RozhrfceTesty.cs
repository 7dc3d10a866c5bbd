/*
 * Unit checks of Rozhrfce helpers, the Filtr code table and three checksum routines, none of which
 * need a port. The assembly-wide attribute here turns off test parallelism for every test class.
 * Tests share static KonstantyDc fields, Application.OpenForms and pty devices.
 */
using System;
using FceC;
using Komunikace;
using Rozhrani;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testy
{
    public class RozhrfceTesty
    {
        [Fact]
        public void Cekej_PoNastaveniBrejkVyhodiVyjimku()
        {
            Rozhrfce f = new Rozhrfce();
            f.Cekej(4);
            // Once brejk is set, Cekej throws with the message BREAK instead of waiting.
            f.brejk = true;
            Exception e = Assert.ThrowsAny<Exception>(() => f.Cekej(4));
            Assert.Equal("BREAK", e.Message);
            DateTime t = DateTime.Now;
            f.NOP(0.2);
            Assert.True(DateTime.Now - t >= TimeSpan.FromSeconds(0.2));
        }

        [Fact]
        public void StringToDouble_CarkaTeckaAPrazdne()
        {
            Rozhrfce f = new Rozhrfce();
            // Comma and dot both work as the decimal separator and spaces are removed; empty, a
            // lone minus or null give 0, and other text throws FormatException.
            Assert.Equal(1.5, f.StringToDouble("1,5"));
            Assert.Equal(1.5, f.StringToDouble("1.5"));
            Assert.Equal(-1234.25, f.StringToDouble("-1 234,25"));
            Assert.Equal(0.0, f.StringToDouble(""));
            Assert.Equal(0.0, f.StringToDouble("-"));
            Assert.Equal(0.0, f.StringToDouble(null));
            Assert.Throws<FormatException>(() => f.StringToDouble("abc"));
        }

        [Fact]
        public void ShortToDecml_SeZnamenkem()
        {
            Rozhrfce f = new Rozhrfce();
            // Four hex digits are read as a signed 16-bit value, so FFFF is -1; five digits
            // overflow.
            Assert.Equal(16m, f.ShortToDecml("0010"));
            Assert.Equal(-1m, f.ShortToDecml("FFFF"));
            Assert.ThrowsAny<OverflowException>(() => f.ShortToDecml("10000"));
        }

        [Fact]
        public void DstnTL_HorniBityABit16()
        {
            Rozhrfce f = new Rozhrfce();
            // The expected values show bit 0x0010 and the top two bits choosing the result: 0x0010
            // gives 1, 0x0000 gives 2, 0x8010 gives 100 and 0xC010 gives 1000.
            Assert.Equal(1, f.DstnTL(0x0010));
            Assert.Equal(2, f.DstnTL(0x0000));
            Assert.Equal(20, f.DstnTL(0x4000));
            Assert.Equal(100, f.DstnTL(0x8010));
            Assert.Equal(200, f.DstnTL(0x8000));
            Assert.Equal(1000, f.DstnTL(0xC010));
        }

        [Fact]
        public void Filtr_KodATextTamAZpet()
        {
            Filtr f = new Filtr();
            Assert.Equal(0x2640, f.filtr2hex("2,5"));
            Assert.Equal("2,5", f.hex2filtr(0x2640));
            foreach (string s in new[] { "0,1", "0,9", "1", "1,2", "10", "30" })
                Assert.Equal(s, f.hex2filtr(f.filtr2hex(s)));
            // A dot is not accepted and gives code 0, and an unknown code gives the text 0.
            Assert.Equal(0, f.filtr2hex("2.5"));
            Assert.Equal("0", f.hex2filtr(0x1234));
        }

        [Fact]
        public void KontrolniSoucty_KPortPortMPort()
        {
            KPort k = new KPort();
            byte[] ramec = { 0x41, 0x81, 0x90, 0x10, 0x00, 0x00 };
            Assert.Equal(0x20, k.outCRC(ramec));
            Assert.Equal(0xA0, k.ComputeInChecksum(ramec));

            Port p = new Port();
            Assert.Equal("AB83", p.mKontrolniSoucet("AB"));
            Assert.Equal("\u000101", p.mKontrolniSoucet("\u0001"));

            MPort m = new MPort();
            byte[] dotaz = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A };
            // CRC returns a new array two bytes longer and leaves the input at six bytes; an empty
            // input gives FF FF.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, m.CRC(dotaz));
            Assert.Equal(6, dotaz.Length);
            Assert.Equal(new byte[] { 0xFF, 0xFF }, m.CRC(new byte[0]));
        }
    }
}
