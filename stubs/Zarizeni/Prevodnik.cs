// Stand-in for a transmitter (převodník) spoken to by ASCIIp and Pic; see Zarizeni.cs. It keeps
// one 16-bit register map (RAM 0x0000-0x0FFF, EEPROM 0x1000-0x1FFF as Modbus registers, EEPROM
// address a at 0x1000 + a), two readings and a lock, and answers the text protocol, Modbus RTU
// and Modbus ASCII from them. No real device is behind it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zarizeni
{
    public class Prevodnik : Zarizeni
    {
        private readonly ushort[] reg = new ushort[0x2000];
        private readonly float[] plovouci = { 12.34f, -1.5f };
        private readonly char adresa = 'A';
        private byte mbAdresa = 1;
        private bool odemceno;
        private int resetu;

        public Prevodnik()
        {
            reg[0x1034] = 0x0001;           // výrobní číslo 123456, horní slovo
            reg[0x1035] = 0xE240;           // dolní slovo
            reg[0x1029] = 0x8000;           // dvě desetinná místa
            reg[0x1032] = 0x0801;           // rychlost a formát, Modbus adresa 1
            reg[0x1040] = 0x0055;           // značka nastavené rychlosti
            reg[0x1033] = 0x0601;           // stavové slovo, typ 06 (SIX ISOL DC)
            reg[0x1025] = 0x0885;           // verze firmwaru 5.1.1
            reg[1] = 0; reg[2] = 1234;      // čtení 1: 12,34
            reg[3] = 0x0001; reg[4] = 0x86A0; // čtení 2: 1000,00
            reg[7] = 0x0123; reg[8] = 0x0456; // surové vstupy ACM
        }

        private bool Chranena(int r)
        {
            return (r >= 0x1070 && r < reg.Length) || r == 0x1034 || r == 0x1035;
        }

        private int Cteni(int n)
        {
            return reg[2 * n - 1] << 16 | reg[2 * n];
        }

        /// <summary>Reset: znovu zamkne a převezme Modbus adresu z EEPROM 0x32.</summary>
        private void Reset()
        {
            odemceno = false;
            resetu++;
            mbAdresa = (byte)reg[0x1032];
        }

        // ---------------- textový protokol ----------------

        private static string Soucet2(string s)
        {
            byte sum = 0;
            foreach (char c in s)
                sum += (byte)c;
            return ((byte)-sum).ToString("X2");
        }

        private static int DelkaPrikazu(string t)
        {
            switch (char.ToUpper(t[1]))
            {
                case 'M': case 'G': return 7;
                case 'Z': case 'E': case 'O': return 11;
                case 'P': return 8;
                case 'W': return 10;
                default: return 4;
            }
        }

        private static int Hex(string s)
        {
            return int.Parse(s, NumberStyles.HexNumber);
        }

        /// <summary>Odpověď na textový příkaz bez CR a kontrolního součtu.</summary>
        private string Text(string t)
        {
            string a = adresa.ToString(), odmitnuto = a + "nR1";
            if (t.Length >= 4 && t[1] == 'A' && t[3] == '\u00EE')
            {
                odemceno = true;
                return a + "OK";
            }
            string pic = Pic(t);
            if (pic != null)
                return pic;
            if (t.Length < 4 || t[0] != 'T' || t[2] != adresa)
                return a + "?";
            string p = t.Substring(3);
            switch (t[1])
            {
                case 'M':
                case 'm':
                {
                    int r = 0x1000 + Hex(p);
                    if (r >= 0x1070 && !odemceno)
                        return odmitnuto;
                    return a + p + reg[r].ToString("X4");
                }
                case 'Z':
                case 'z':
                case 'E':
                {
                    int r = 0x1000 + Hex(p.Substring(0, 4));
                    if (Chranena(r) && !odemceno)
                        return odmitnuto;
                    reg[r] = (ushort)Hex(p.Substring(4, 4));
                    return a + p;
                }
                case 'D':
                {
                    double hodnota = Cteni(p[0] & 0xF) / Math.Pow(10, reg[0x1029] >> 14);
                    return a + hodnota.ToString("+000.00;-000.00", CultureInfo.InvariantCulture);
                }
                case 'F':
                case 'U':
                    return a + BitConverter.ToInt32(BitConverter.GetBytes(plovouci[(p[0] & 0xF) - 1]), 0).ToString("X8");
                case 'R':
                    Reset();
                    return a + "OK";
                case 'K':
                {
                    if (!odemceno)
                        return odmitnuto;
                    int n = p[0] & 0xF;
                    reg[0x1050 + n] = (ushort)Cteni(n == 2 ? 2 : 1);
                    return a + reg[0x1050 + n].ToString("X4");
                }
                case 'G':
                    return reg[Hex(p) & 0xFFF].ToString("X4");
                case 'O':
                    reg[0x10] = (ushort)Hex(p.Substring(0, 4));
                    reg[0x11] = (ushort)Hex(p.Substring(4, 4));
                    return a + p;
                case 'I':
                {
                    if (p == "2")
                        return a + ((reg[0x1034] << 16 | reg[0x1035]) & 0xFFFFFF).ToString("X6");
                    int[] mapa = { 0x10, 0x33, -1, -1, 0x2A, 0x2B, 0x2B, 0x2E, 0x2F, 0x30, 0x31 };
                    int i = p[0] - '0';
                    if (i < 0 || i >= mapa.Length || mapa[i] < 0)
                        return a + "?";
                    return a + reg[0x1000 + mapa[i]].ToString("X4");
                }
                case 'P':
                {
                    int[] mapa = { 0x2A, -1, 0x2B, 0x2E, 0x2F, 0x30, 0x31 };
                    int i = p[0] - '0';
                    if (i < 0 || i >= mapa.Length || mapa[i] < 0)
                        return a + "?";
                    reg[0x1000 + mapa[i]] = (ushort)Hex(p.Substring(1, 4));
                    return p.Substring(1, 4);
                }
                case 'W':
                    reg[0x102D] = (ushort)Hex(p.Substring(3, 4));
                    return p.Substring(3, 4);
                default:
                    return a + "?";
            }
        }

        // ---------------- příkazy PIC ----------------

        private readonly HashSet<int> zapsanePic = new HashSet<int>();
        private readonly Dictionary<string, string> adeText = new Dictionary<string, string>();

        /// <summary>
        /// Příkazy firmwaru PIC: R1/R2 čtou a W1/W2 zapisují registr PIC (8 a 16 bitů), r/w čtou a
        /// zapisují registr ADE (číslo, adresa, hodnota), M1 kopíruje buffer PIC (od 0x20) do
        /// EEPROM, M2 zapisuje a N1/N2 čtou EEPROM, mz uloží zapsané registry PIC (0x900..0x9FF)
        /// do EEPROM, QS reset, ID typ, VR verze, ad čte registr PIC. Jinak null.
        /// </summary>
        private string Pic(string t)
        {
            if (t.Length < 2)
                return null;
            string p = t.Substring(2);
            switch (t.Substring(0, 2))
            {
                case "R1":
                    return (reg[Hex(p) & 0xFFF] & 0xFF).ToString("X2");
                case "R2":
                case "ad":
                case "AD":
                    return reg[Hex(p) & 0xFFF].ToString("X4");
                case "W1":
                case "W2":
                {
                    int sirka = t[1] == '1' ? 2 : 4, r = Hex(p.Substring(0, p.Length - sirka)) & 0xFFF;
                    reg[r] = (ushort)Hex(p.Substring(p.Length - sirka));
                    zapsanePic.Add(r);
                    return "OK";
                }
                case "M1":
                    for (int i = 0; i < Hex(p.Substring(2, 2)); i++)
                        reg[0x1000 + Hex(p.Substring(0, 2)) + i] = reg[0x20 + i];
                    return "OK";
                case "M2":
                    reg[0x1000 + Hex(p.Substring(0, 4))] = (ushort)Hex(p.Substring(4));
                    return "OK";
                case "N1":
                    return (reg[0x1000 + Hex(p)] & 0xFF).ToString("X2");
                case "N2":
                    return reg[0x1000 + Hex(p)].ToString("X4");
                case "mz":
                    foreach (int r in zapsanePic.Where(r => r >= 0x900 && r < 0xA00))
                        reg[0x1000 + r - 0x900] = reg[r];
                    return "OK";
                case "QS":
                    Reset();
                    return "OK";
                case "ID":
                    return (reg[0x1033] >> 8).ToString("X2") + "OK";
                case "VR":
                    int v = reg[0x1025];
                    return (v & 0x3F) + "." + ((v & 0x7FF) >> 7) + "." + (v >> 11);
            }
            if (t[0] == 'r' && t.Length == 6)
            {
                string v;
                return adeText.TryGetValue(t.Substring(1), out v) ? v : "0000";
            }
            if (t[0] == 'w' && t.Length > 6)
            {
                adeText[t.Substring(1, 5)] = p = t.Substring(6);
                ade[(t[1] & 0xF) << 16 | Hex(t.Substring(2, 4))] = (ushort)Hex(p);
                return "OK";
            }
            return null;
        }

        /// <summary>Textový řádek začínající prvním znakem; TWA2 nese tři bajty čísla.</summary>
        private void TextovyRamec(char prvni)
        {
            StringBuilder sb = new StringBuilder().Append(prvni);
            while (true)
            {
                char c = (char)Bajt();
                if (c == '\r')
                    break;
                sb.Append(c);
                if (sb.ToString() == "TWA2")
                {
                    byte[] cislo = { Bajt(), Bajt(), Bajt() };
                    Bajt();
                    reg[0x1034] = cislo[0];
                    reg[0x1035] = (ushort)(cislo[1] << 8 | cislo[2]);
                    Posli("OK\r");
                    Log("TWA2 " + BitConverter.ToString(cislo), "OK");
                    return;
                }
            }
            string t = sb.ToString();
            bool ksum = false;
            if (t.Length > 3 && t[0] == 'T' && t.Length == DelkaPrikazu(t) + 2
                && Soucet2(t.Substring(0, t.Length - 2)) == t.Substring(t.Length - 2))
            {
                ksum = true;
                t = t.Substring(0, t.Length - 2);
            }
            if (t.Length == 7 && t[3] == '\u00EE')
                t = t.Substring(0, 5);
            string odpoved;
            try
            {
                odpoved = Text(t);
            }
            catch (Exception e)
            {
                odpoved = adresa + "?";
                Console.Error.WriteLine(e.Message);
            }
            if (ksum)
                odpoved += Soucet2(odpoved);
            Posli(odpoved + "\r");
            Log(sb.ToString(), odpoved);
        }

        // ---------------- Modbus ----------------

        private static byte[] Crc(byte[] d, int delka)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < delka; i++)
            {
                crc ^= d[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        private byte[] Vyjimka(byte f, byte kod)
        {
            return new[] { mbAdresa, (byte)(f | 0x80), kod };
        }

        private static byte[] Slova(byte a, byte f, IEnumerable<ushort> slova)
        {
            List<byte> r = new List<byte> { a, f, 0 };
            foreach (ushort w in slova)
            {
                r.Add((byte)(w >> 8));
                r.Add((byte)w);
            }
            r[2] = (byte)(r.Count - 3);
            return r.ToArray();
        }

        private ushort[] CtiRegistry(int start, int pocet)
        {
            List<ushort> s = new List<ushort>();
            for (int r = start; r < start + pocet; r++)
            {
                if (r == 0x66 || r == 0x67)
                {
                    int bity = BitConverter.ToInt32(BitConverter.GetBytes(plovouci[r - 0x66]), 0);
                    s.Add((ushort)(bity >> 16));
                    s.Add((ushort)bity);
                }
                else if (r >= reg.Length)
                    throw new IndexOutOfRangeException();
                else
                    s.Add(reg[r]);
            }
            return s.ToArray();
        }

        /// <summary>Odpověď na rámec Modbus bez CRC, nebo null, když se neodpovídá.</summary>
        private byte[] Modbus(byte[] q)
        {
            if (q[0] != mbAdresa && q[0] != 0)
                return null;
            byte f = q[1];
            int start = q.Length > 3 ? q[2] << 8 | q[3] : 0, n = q.Length > 5 ? q[4] << 8 | q[5] : 0;
            byte[] odpoved;
            try
            {
                switch (f)
                {
                    case 1:
                        byte[] civky = new byte[(n + 7) / 8];
                        for (int i = 0; i < n; i++)
                            if (reg[start + i] != 0)
                                civky[i / 8] |= (byte)(1 << (i % 8));
                        odpoved = new byte[] { q[0], 1, (byte)civky.Length }.Concat(civky).ToArray();
                        break;
                    case 3:
                    case 4:
                    case 0x42:
                    case 0x69:
                        if (Enumerable.Range(start, n).Any(Chranena) && !odemceno)
                            return Vyjimka(f, 9);
                        odpoved = Slova(q[0], f, CtiRegistry(start, n));
                        break;
                    case 6:
                        if (start >= reg.Length)
                            return Vyjimka(f, 2);
                        if (Chranena(start) && !odemceno)
                            return Vyjimka(f, 9);
                        reg[start] = (ushort)n;
                        odpoved = q.Take(6).ToArray();
                        break;
                    case 8:
                        Reset();
                        odpoved = q.Take(6).ToArray();
                        break;
                    case 0x11:
                        odpoved = new byte[] { q[0], 0x11, 2, (byte)(reg[0x1033] >> 8), 0xFF };
                        break;
                    case 0x43:
                        reg[0x10] = (ushort)start;
                        reg[0x11] = (ushort)n;
                        odpoved = Slova(q[0], f, new[] { reg[0x10] });
                        break;
                    case 0x65:
                        odpoved = Slova(q[0], f, new[] { reg[0x1000 + start] });
                        break;
                    case 0x66:
                        reg[0x1000 + start] = (ushort)(q[6] << 8 | q[7]);
                        odpoved = Slova(q[0], f, new[] { reg[0x1000 + start] });
                        break;
                    case 0x67:
                        if (q[2] == 0xEC && q[3] == 0x21)
                        {
                            odemceno = true;
                            return Vyjimka(f, 9);
                        }
                        if (q[2] == 0x4B)
                        {
                            if (!odemceno)
                                return Vyjimka(f, 9);
                            // TK: senzor v bajtu 3; kalRawU (7 bajtů): kanál v bajtu 4; kalRawI (8 bajtů): v bajtu 5
                            int senzor = q.Length == 8 ? q[5] & 0xF : q.Length == 7 ? q[4] & 0xF : q[3] & 0xF;
                            reg[0x1050 + senzor] = (ushort)Cteni(senzor == 2 ? 2 : 1);
                            odpoved = Slova(q[0], f, new[] { reg[0x1050 + senzor], (ushort)resetu });
                            break;
                        }
                        odpoved = Slova(q[0], f, new[] { Ade(q[4], start) });
                        break;
                    default:
                        return Vyjimka(f, 1);
                }
            }
            catch (IndexOutOfRangeException)
            {
                return Vyjimka(f, 2);
            }
            return q[0] == 0 ? null : odpoved;
        }

        /// <summary>Registr ADE (převodník měření) číslo cip na adrese adr.</summary>
        private readonly Dictionary<int, ushort> ade = new Dictionary<int, ushort>();

        private ushort Ade(int cip, int adr)
        {
            ushort v;
            return ade.TryGetValue(cip << 16 | adr, out v) ? v : (ushort)0;
        }

        private static int DelkaRtu(byte f, byte b2)
        {
            if (f == 0x66) return 10;
            if (f == 17) return 4;
            if ((f == 0x67 || f == 0x42) && b2 == 0x4B) return 6;
            return 8;
        }

        private void RtuRamec(byte prvni)
        {
            List<byte> r = new List<byte> { prvni, Bajt(), Bajt() };
            int delka = DelkaRtu(r[1], r[2]);
            while (r.Count < delka)
                r.Add(Bajt());
            // rámec 0x4B nese jeden až tři datové bajty: končí tam, kde sedí CRC
            while (delka == 6 && r.Count < 8 && !Crc(r.ToArray(), r.Count - 2).SequenceEqual(r.Skip(r.Count - 2)))
                r.Add(Bajt());
            byte[] q = r.ToArray();
            byte[] crc = Crc(q, q.Length - 2);
            string prijato = BitConverter.ToString(q);
            if (crc[0] != q[q.Length - 2] || crc[1] != q[q.Length - 1])
            {
                Log(prijato, "spatne CRC");
                return;
            }
            byte[] odpoved = Modbus(q);
            if (odpoved != null)
                odpoved = odpoved.Concat(Crc(odpoved, odpoved.Length)).ToArray();
            Odesli(q, odpoved ?? new byte[0]);
            Log(prijato, odpoved == null ? null : BitConverter.ToString(odpoved));
        }

        private readonly bool ozvena;

        /// <summary>S ozvěnou vrací linka (dvoudrátová) každý rámec Modbus RTU před odpovědí.</summary>
        public Prevodnik(bool ozvena) : this()
        {
            this.ozvena = ozvena;
        }

        private void Odesli(byte[] dotaz, byte[] odpoved)
        {
            if (ozvena)
                Posli(dotaz);
            Posli(odpoved);
        }

        private void AsciiRamec()
        {
            string t = Radek('\n', "\r");
            byte[] b = Enumerable.Range(0, t.Length / 2).Select(i => Convert.ToByte(t.Substring(2 * i, 2), 16)).ToArray();
            if (b.Length < 3 || (byte)b.Sum(x => x) != 0)
            {
                Log(":" + t, "spatne LRC");
                return;
            }
            byte[] odpoved = Modbus(b.Take(b.Length - 1).ToArray());
            string s = null;
            if (odpoved != null)
            {
                s = ":" + BitConverter.ToString(odpoved).Replace("-", "") + ((byte)-odpoved.Sum(x => x)).ToString("X2") + "\r\n";
                Posli(s);
            }
            Log(":" + t, s);
        }

        public override void Obsluhuj()
        {
            Text("TMA0000");
            Modbus(new byte[] { mbAdresa, 3, 0, 1, 0, 1 });
            while (true)
            {
                byte prvni = Bajt();
                if (prvni == 'U')
                    Log("U", "synchronizace rychlosti");
                else if (prvni == ':')
                    AsciiRamec();
                else if (prvni < 0x20)
                    RtuRamec(prvni);
                else
                    TextovyRamec((char)prvni);
            }
        }
    }
}
