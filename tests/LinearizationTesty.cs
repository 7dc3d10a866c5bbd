/*
 * Tests Linearization's table builders, its sensor resistance formulas and the DataKM631 command
 * strings. The builders return arrays of four-digit hex strings: 33 curve points at indices 0–32,
 * then extra words from index 33 on. MkLinTable works from "x;y" lines, which RdLinTable reads
 * from a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rozhrani;
using Xunit;

namespace Testy
{
    public class LinearizationTesty
    {
        private readonly Linearization lin = new Linearization();

        /// <summary>
        /// Parses a hex string to a number, so points can be compared and interpolated.
        /// </summary>
        private static double Hex(string s)
        {
            return Convert.ToInt32(s, 16);
        }

        [Fact]
        public void BuildUiTable_RovnomerneBodyAMeze()
        {
            // The points scale linearly: 5 gives 0x32 = 50 and 20 gives 0xC8 = 200, and the middle
            // point is checked as their linear interpolation. The array has 42 entries, with the
            // last left null.
            string[] r = lin.BuildUiTable(5, 20, 1, 1);
            Assert.Equal(42, r.Length);
            Assert.Equal("0032", r[0]);
            Assert.Equal("00C8", r[32]);
            Assert.Equal(Hex(r[0]) + 16 * (Hex(r[32]) - Hex(r[0])) / 32, Hex(r[16]), 0);
            Assert.Equal("4000", r[33]);
            Assert.Equal("FFFF", r[34]);
            Assert.Equal("FFFF", r[40]);
            Assert.Null(r[41]);
            // a negative value keeps only its low four hex digits
            Assert.Equal("FFF6", lin.BuildUiTable(-1, 1, 1, 1)[0]);
        }

        [Fact]
        public void BuildPt100Table_TeplotyKOdporum()
        {
            // Over 0–100 °C the points run from 0 to about 1000 and must rise strictly. The extra
            // words hold the resistances at both ends as fractions of maxR 200.
            string[] r = lin.BuildPt100Table(0, 100, 0, 200, 1, 100, 1);
            Assert.Equal(0, Hex(r[0]), 0);
            Assert.InRange(Hex(r[32]), 999, 1000);
            Assert.InRange(Hex(r[16]), 490, 499);
            for (int i = 1; i < 33; i++)
                Assert.True(Hex(r[i]) > Hex(r[i - 1]));
            Assert.Equal(((int)(100.0 / 200 * 0x10000)).ToString("X4"), r[33]);
            Assert.Equal(((int)(138.5055 / 200 * 0xffff)).ToString("X4"), r[34]);
            // below 0 °C the cubic term applies: -100 °C is 60.26 Ohm
            string[] z = lin.BuildPt100Table(-100, 0, 0, 200, 0, 100, 1);
            Assert.Equal(((int)(60.2558 / 200 * 0x10000)).ToString("X4"), z[33]);
        }

        [Fact]
        public void BuildNi100Table_TypyANasobitel()
        {
            string[] r5 = lin.BuildNi100Table(0, 100, 0, 300, 1, 1000, 1, true);
            string[] r6 = lin.BuildNi100Table(0, 100, 0, 300, 1, 100, 1, false);
            Assert.Equal("0000", r5[0]);
            Assert.InRange(Hex(r5[32]), 999, 1000);
            // maxRC below 340 forces base 100, so the limits are Ni100's
            Assert.Equal(((int)(lin.ValNiOhm(100, true, 100) / 300 * 0xffff)).ToString("X4"), r5[34]);
            Assert.Equal(((int)(lin.ValNiOhm(100, false, 100) / 300 * 0xffff)).ToString("X4"), r6[34]);
            Assert.NotEqual(r5[16], r6[16]);
            // a multiplier of 2 divides by 5
            string[] d = lin.BuildNi100Table(0, 100, 0, 300, 1, 100, 2, true);
            Assert.InRange(Hex(d[32]), 199, 200);
        }

        [Fact]
        public void MkLinTable_ZeSouboruRostouciAKlesajici()
        {
            // Each line ends with an extra "\n", so the file contains blank lines. The count of 17
            // shows that RdLinTable skips them.
            string soubor = Path.GetTempFileName();
            try
            {
                List<string> radky = new List<string>();
                using (StreamWriter w = new StreamWriter(soubor))
                {
                    for (int x = 0; x <= 16; x++)
                        w.WriteLine(x + ";" + (2 * x) + "\n");
                }
                Assert.True(lin.RdLinTable(ref radky, soubor));
                Assert.Equal(17, radky.Count);
                double min = 0, max = 0;
                // The data's y values run 0–32 and become 33 points of i × 5. MkLinTable sets min
                // and max to 0 and 32 from the data.
                string[] r = lin.MkLinTable(radky, ref min, ref max, 1, 1);
                for (int i = 0; i < 33; i++)
                    Assert.Equal(i * 5, Hex(r[i]));
                Assert.Equal(0, min);
                Assert.Equal(32, max);
                Assert.Equal("0000", r[33]);
                Assert.Equal("FFFF", r[34]);

                List<string> klesajici = new List<string>();
                for (int x = 0; x <= 16; x++)
                    klesajici.Add(x + ";" + (32 - 2 * x).ToString());
                double min2 = 1, max2 = 2;
                // Descending data are expected to give the same rising points as ascending data.
                string[] k = lin.MkLinTable(klesajici, ref min2, ref max2, 1, 1);
                for (int i = 0; i < 33; i++)
                    Assert.Equal(i * 5, Hex(k[i]));
                Assert.Equal("0000", k[33]);
                Assert.Equal("FFFF", k[34]);
                double min3 = 0, max3 = 64;
                // With max 64, the data maximum 32 is half the scale, so the last word becomes
                // 0x7FFF.
                Assert.Equal("7FFF", lin.MkLinTable(klesajici, ref min3, ref max3, 1, 1)[34]);
            }
            finally
            {
                File.Delete(soubor);
            }
            List<string> x2 = new List<string>();
            // The file was deleted in finally, so reading it again must throw an IOException
            // subtype.
            Assert.ThrowsAny<IOException>(() => lin.RdLinTable(ref x2, soubor));
        }

        [Fact]
        public void Cidla_OdporyAPh()
        {
            Assert.Equal(100, lin.ValNiOhm(0, false, 100), 9);
            Assert.Equal(161.78, lin.ValNiOhm(100, false, 100), 2);
            // The KTY formulas return their nominal resistance at the reference temperature, 25 °C
            // (100 °C for Kty84).
            Assert.Equal(1000, lin.Kty811(25, 1000), 9);
            Assert.Equal(2020, lin.Kty812(25, 2020), 9);
            Assert.True(lin.Kty812(150, 2000) < 2000 * (1 + 0.0078740 * 125 + 18.74e-6 * 125 * 125));
            Assert.Equal(1000, lin.Kty821(25), 9);
            Assert.Equal(2000, lin.Kty822(25), 9);
            Assert.Equal(1000, lin.Kty83(25), 9);
            Assert.Equal(1000, lin.Kty84(100), 9);
            Assert.Equal(1000, lin.Kty85(25), 9);
            Assert.Equal(855.06, lin.A99PtcResistance(0), 2);
            Assert.Equal(89.949, lin.LunThermistorResistance(0), 3);
            // pH 4 is 3 units below 7, and 3 × 0.05916 V gives 0.17748.
            Assert.Equal(0.17748, lin.PhVoltage(4), 9);
        }

        [Fact]
        public void DataKM631_PoradiVetviAMalyOdpor()
        {
            // 0.01 kOhm switches the short on, and 1.5 kOhm is sent as 1500. In Ohm, 10 throws an
            // Exception with message "RES".
            Assert.Equal("OUTP:SHOR ON", lin.DataKM631("R [kOhm]", 0.01));
            Assert.Equal("RES 1500", lin.DataKM631("R [kOhm]", 1.5));
            Assert.Equal("RES", Assert.Throws<Exception>(() => lin.DataKM631("R [Ohm]", 10)).Message);
            Assert.Equal("RES 120.5", lin.DataKM631("R [Ohm]", 120.5));
            Assert.Equal("PLAT 25.5", lin.DataKM631("Pt100 [°C]", 25.5));
            // The expected value is formatted in the current culture and any decimal comma
            // replaced with a dot, so the comparison holds under any culture.
            Assert.Equal("RES " + lin.ValNiOhm(50, true, 100).ToString().Replace(',', '.'), lin.DataKM631("5kNi100", 50));
            Assert.Equal("RES " + lin.ValNiOhm(50, false, 100).ToString().Replace(',', '.'), lin.DataKM631("6kNi100", 50));
            Assert.Equal("RES 1500.005", lin.DataKM631("5kNi1000", 100));
            Assert.Equal("RES 1617.785", lin.DataKM631("6kNi1000", 100));
            // The Ni1000/TKR and Ni100/TKR names produce the same commands as the matching 5k and
            // 6k types.
            Assert.Equal(lin.DataKM631("6kNi1000", 100), lin.DataKM631("Ni1000/TKR 6180", 100));
            Assert.Equal(lin.DataKM631("5kNi1000", 100), lin.DataKM631("Ni1000/TKR 5000", 100));
            Assert.Equal(lin.DataKM631("6kNi100", 100), lin.DataKM631("Ni100/TKR 6180", 100));
            Assert.Equal(lin.DataKM631("5kNi100", 100), lin.DataKM631("Ni100/TKR 5000", 100));
            // The three KTY81 variants give different resistances at 25 °C, and an unknown type
            // throws.
            Assert.Equal("RES 1980", lin.DataKM631("KTY81-221", 25));
            Assert.Equal("RES 2000", lin.DataKM631("KTY81-2", 25));
            Assert.Equal("RES 2020", lin.DataKM631("KTY81-222", 25));
            Assert.Equal("RES " + lin.A99PtcResistance(30).ToString().Replace(',', '.'), lin.DataKM631("A99 PTC", 30));
            Assert.Throws<Exception>(() => lin.DataKM631("XYZ", 30));
        }
    }
}
