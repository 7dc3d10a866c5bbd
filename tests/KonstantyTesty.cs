/*
 * Tests the static Konstanty and KonstantyDc helpers. They cover recomputing output points over a
 * 4–20 mA span in PrepocetVystupu, range guards on VystupHi and VystupLo, hex, decimal,
 * fixed-point and signed string conversions, integer power and bit helpers, and splitting 32-bit
 * values and floats into 16-bit hex words. All of this state is static, so each test first sets
 * the fields it depends on. Tests that switch stred or dodavkaVetsi on set them back to false
 * afterwards.
 */
using System;
using nmspASCII;
using Xunit;

namespace Testy
{
    public class KonstantyTesty
    {
        /// <summary>
        /// The maxima are set before Lo and Hi because those setters are checked against them by
        /// type. With "mA", 21 exceeds MaxVystupIcislo 20 and is rejected.
        /// </summary>
        private static void Rozsah(string typ, double lo, double hi)
        {
            Konstanty.vystupTyp = typ;
            Konstanty.MaxVystupIcislo = 20;
            Konstanty.MaxVystupUcislo = 10;
            Konstanty.VystupLo = lo;
            Konstanty.VystupHi = hi;
        }

        [Fact]
        public void PrepocetVystupu_JednostrannyAStred()
        {
            Rozsah("mA", 4, 20);
            Konstanty.stred = false;
            // With a span of 4–20, vystup is 16, vystup10 is 4 + 0.1 × 16 = 5.6, and vystup50 is 4
            // + 0.5 × 16 = 12.
            Konstanty.PrepocetVystupu();
            Assert.Equal(16, Konstanty.vystup, 9);
            Assert.Equal(5.6, Konstanty.vystup10, 9);
            Assert.Equal(12, Konstanty.vystup50, 9);

            Konstanty.stred = true;
            // With stred, the zero point sits at the midpoint 12. 10% and 50% of the half-span 8
            // give 12.8 and 16 upward, and 11.2 and 8 in reverse.
            Konstanty.PrepocetVystupu();
            Konstanty.stred = false;
            Assert.Equal(12, Konstanty.vystupStr0, 9);
            Assert.Equal(12.8, Konstanty.vystupStr10, 9);
            Assert.Equal(16, Konstanty.vystupStr50, 9);
            Assert.Equal(11.2, Konstanty.vystupStr10Rev, 9);
            Assert.Equal(8, Konstanty.vystupStr50Rev, 9);
        }

        [Fact]
        public void PrepocetVystupu_DodavkaOdberAUcinik()
        {
            Rozsah("mA", 4, 20);
            Konstanty.dodavkaVetsi = false;
            // The ratio 1:3 splits the 16 span into 4 and 12, with the zero point at 4 + 4 = 8.
            // This gives Odb10 = 8 + 1.2 = 9.2, Odb50 = 14, Dod10 = 8 − 0.4 = 7.6 and Dod50 = 8 −
            // 2 = 6.
            Konstanty.PrepocetVystupu(1, 3);
            Assert.Equal(12, Konstanty.vystupOdbRozsah, 9);
            Assert.Equal(8, Konstanty.vystupStr0, 9);
            Assert.Equal(4, Konstanty.vystupDodRozsah, 9);
            Assert.Equal(9.2, Konstanty.vystupOdb10, 9);
            Assert.Equal(14, Konstanty.vystupOdb50, 9);
            Assert.Equal(7.6, Konstanty.vystupDod10, 9);
            Assert.Equal(6, Konstanty.vystupDod50, 9);
            Assert.Equal(20, Konstanty.vystupOdb100, 9);
            Assert.Equal(4, Konstanty.vystupDod100, 9);

            Konstanty.dodavkaVetsi = true;
            Konstanty.PrepocetVystupu(1, 3);
            Konstanty.dodavkaVetsi = false;
            Assert.Equal(8, Konstanty.vystupStr0, 9);

            // A ratio of 0:3 puts the zero point at the low end 4, and vystup50 returns to the
            // midpoint 12.
            Konstanty.PrepocetVystupu(0, 3);
            Assert.Equal(4, Konstanty.vystupStr0, 9);
            Assert.Equal(12, Konstanty.vystup50, 9);

            // The two parts still add up to the 16 span (10.6667 + 5.3333), with the zero point
            // 5.3333 above 4.
            Konstanty.PrepocetVystupuPF(0.8, 0.6);
            Assert.Equal(10.6667, Konstanty.vystupOdbRozsah, 4);
            Assert.Equal(9.3333, Konstanty.vystupStr0, 4);
            Assert.Equal(5.3333, Konstanty.vystupDodRozsah, 4);
        }

        [Fact]
        public void VystupHiLo_MezePodleTypu()
        {
            Rozsah("mA", 4, 20);
            Assert.Throws<IndexOutOfRangeException>(() => Konstanty.VystupHi = 21);
            Assert.Throws<IndexOutOfRangeException>(() => Konstanty.VystupLo = 21);
            Assert.Equal(20, Konstanty.VystupHi);

            // The type " V" with a leading space is checked against MaxVystupUcislo 10, so Lo 11
            // is rejected.
            Rozsah(" V", 0, 10);
            Assert.Throws<IndexOutOfRangeException>(() => Konstanty.VystupLo = 11);
            Assert.Equal(10, Konstanty.VystupHi);

            Konstanty.vystupTyp = "V";
            Konstanty.VystupHi = 7;
            Assert.Equal(10, Konstanty.VystupHi);
        }

        [Fact]
        public void Prevody_HexDecSignumPevnaCarka()
        {
            Assert.Equal("255", Konstanty.PrevodHexToDecString("FF"));
            Assert.Throws<FormatException>(() => Konstanty.PrevodHexToDecString("XY"));
            // The second argument is a byte count, so 2 gives four hex digits. A non-number gives
            // zeros.
            Assert.Equal("00FF", Konstanty.PrevodDecToHexString("255", 2));
            Assert.Equal("0000", Konstanty.PrevodDecToHexString("x", 1));
            Assert.Equal("0", Konstanty.PrevodDecToHexString("5", 4));
            // In the fixed-point format, 0x400000 (2^22) stands for 1.0: 0.25 gives 0x100000, and
            // 0.15625 × 2^22 = 655360 = 0x0A0000. Output uses a decimal comma, while input accepts
            // a comma or a dot.
            Assert.Equal("0,5", Konstanty.PrevodHexToDoubleString("200000"));
            Assert.Equal("400000", Konstanty.PrevodDoublestringToHex("1"));
            Assert.Equal("100000", Konstanty.PrevodDoublestringToHex("0,25"));
            Assert.Equal("0A0000", Konstanty.PrevodDoublestringToHex("0.15625"));
            // Four or two hex digits are read as two's complement (-2), but five digits are read
            // unsigned, so "0FFFE" gives 65534.
            Assert.Equal("-2", Konstanty.PrevodHexToSignum("FFFE"));
            Assert.Equal("-2", Konstanty.PrevodHexToSignum("FE"));
            Assert.Equal("65534", Konstanty.PrevodHexToSignum("0FFFE"));
            Assert.Equal("FFFE", Konstanty.PrevodSignumToHex("-2", 2));
            Assert.Equal("FE", Konstanty.PrevodSignumToHex("-2", 1));
            // 40000 does not fit a signed two-byte value, so an OverflowException is expected.
            Assert.Throws<OverflowException>(() => Konstanty.PrevodSignumToHex("40000", 2));
            Assert.Equal(2.25, Konstanty.StringToDouble("2.25"));
        }

        [Fact]
        public void MocneniABity()
        {
            // A negative exponent gives an integer result: 0 for base 10, 1 for base 1, and
            // division by zero for base 0.
            Assert.Equal(1000, Konstanty.mocneni(10, 3));
            Assert.Equal(1, Konstanty.mocneni(10, 0));
            Assert.Equal(0, Konstanty.mocneni(10, -2));
            Assert.Equal(1, Konstanty.mocneni(1, -2));
            Assert.Throws<DivideByZeroException>(() => Konstanty.mocneni(0, -1));
            Assert.Equal(0x09, Konstanty.setbit(0x08, 0));
            Assert.Equal(0x0D, Konstanty.resetbit(0x0F, 1));
            // In KonstantyDc, bit 33 acts as bit 1 and bit 32 as bit 0.
            Assert.Equal(0x0A, KonstantyDc.setbit(0x08, 33));
            Assert.Equal(0x0E, KonstantyDc.resetbit(0x0F, 32));
        }

        [Fact]
        public void KonstantyDc_RozsahSlovaAFloat()
        {
            // Values outside the accepted range (0.6 and -1.1 here) throw, and the stored -0.9
            // stays.
            KonstantyDc.HodLoVelikostiKalibrace = -0.9;
            Assert.Throws<ArgumentOutOfRangeException>(() => KonstantyDc.HodLoVelikostiKalibrace = 0.6);
            Assert.Throws<ArgumentOutOfRangeException>(() => KonstantyDc.HodLoVelikostiKalibrace = -1.1);
            Assert.Equal(-0.9, KonstantyDc.HodLoVelikostiKalibrace);

            // CutInt32 splits the value into high and low four-digit hex words, and SpojToInt32
            // rejoins them; -1 also round-trips.
            KonstantyDc.CutInt32(0x12345678);
            Assert.Equal("1234", KonstantyDc.slovoHi);
            Assert.Equal("5678", KonstantyDc.slovoLo);
            Assert.Equal(0x12345678, KonstantyDc.SpojToInt32(KonstantyDc.slovoHi, KonstantyDc.slovoLo));
            KonstantyDc.CutInt32(-1);
            Assert.Equal(-1, KonstantyDc.SpojToInt32(KonstantyDc.slovoHi, KonstantyDc.slovoLo));

            // -2.5 as an IEEE single-precision float is 0xC0200000, hence C020 and 0000. The
            // reverse conversion takes the low word first.
            KonstantyDc.ConvertFloatToHexStringInt16(-2.5);
            Assert.Equal("C020", KonstantyDc.slovoHi);
            Assert.Equal("0000", KonstantyDc.slovoLo);
            Assert.Equal(-2.5, KonstantyDc.ConvertHexStringInt16ToFloat(KonstantyDc.slovoLo, KonstantyDc.slovoHi));
        }
    }
}
