// Stand-ins for the C300, C101 and M631 calibrators (see Zarizeni.cs): each keeps the state its
// commands set and answers from it. No real device is behind them.
using System;
using System.Globalization;
using System.Linq;

namespace Zarizeni
{
    /// <summary>
    /// C300: řádky končí CR LF; na známý příkaz odpoví "OK", na jiný "ERR"; SOF_ vrátí stav.
    /// </summary>
    public class C300 : Zarizeni
    {
        private int[] ru = new int[3], ri = new int[3], stb = { 1, 1, 1, 1, 1, 1 };
        private double[] u = new double[3], i = new double[3], fa = new double[5];
        private double fr = 50;
        private bool synchro;

        private static double[] Cisla(string s, int pocet)
        {
            double[] c = s.Split(',').Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            if (c.Length != pocet)
                throw new FormatException();
            return c;
        }

        private static string Text(double[] c, string format)
        {
            return string.Join(",", c.Select(x => x.ToString(format, CultureInfo.InvariantCulture)));
        }

        public string Stav()
        {
            return "RU " + string.Join(",", ru) + ";U " + Text(u, "0.0000") + ";RI " + string.Join(",", ri)
                + ";I " + Text(i, "0.0000") + ";FA " + Text(fa, "0.00") + ";FR " + fr.ToString("0.000", CultureInfo.InvariantCulture)
                + ";FN " + (synchro ? 1 : 0) + ";STB " + string.Join(",", stb);
        }

        private string Proved(string radek)
        {
            int p = radek.IndexOf('_');
            if (p < 0)
                return "ERR";
            string prikaz = radek.Substring(0, p), arg = radek.Substring(p + 1);
            try
            {
                switch (prikaz)
                {
                    case "RU":
                    case "RI":
                        int[] r = Cisla(arg, 3).Select(x => (int)x).ToArray();
                        if (r.Any(x => x < 1 || x > 4))
                            return "ERR";
                        if (prikaz == "RU") ru = r; else ri = r;
                        break;
                    case "U":
                        u = Cisla(arg, 3);
                        break;
                    case "I":
                        i = Cisla(arg, 3);
                        break;
                    case "FA":
                        fa = Cisla(arg, 5);
                        break;
                    case "FR":
                        double f = Cisla(arg, 1)[0];
                        if (f < 40 || f > 500)
                            return "ERR";
                        fr = f;
                        synchro = false;
                        break;
                    case "FN":
                        synchro = true;
                        break;
                    case "STB":
                        int[] s = Cisla(arg, 6).Select(x => (int)x).ToArray();
                        if (s.Any(x => x != 0 && x != 1))
                            return "ERR";
                        stb = s;
                        break;
                    case "RST":
                        ru = new int[3]; ri = new int[3]; stb = new[] { 1, 1, 1, 1, 1, 1 };
                        u = new double[3]; i = new double[3]; fa = new double[5];
                        fr = 50; synchro = false;
                        break;
                    case "SOF":
                        return Stav();
                    default:
                        return "ERR";
                }
                return "OK";
            }
            catch (FormatException)
            {
                return "ERR";
            }
        }

        public override void Obsluhuj()
        {
            while (true)
            {
                string radek = Radek('\n', "\r");
                string odpoved = Proved(radek) + "\r\n";
                Posli(odpoved);
                Log(radek, odpoved);
            }
        }
    }

    /// <summary>
    /// C101: rámce STX text ETX LF. Drží rozsah (Z0..Z9), hodnotu (N), frekvenci (F0..F4, V) a
    /// výstup (O zapnut, S standby); na samotný rámec "C" odpoví řádkem se stavem.
    /// </summary>
    public class C101 : Zarizeni
    {
        private string rozsah = "Z0", frekvence = "F0";
        private double hodnota, frHodnota;
        private bool zapnuto;

        private static double Cislo(string s, ref int p)
        {
            int z = p;
            while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.' || s[p] == '-'))
                p++;
            return double.Parse(s.Substring(z, p - z), CultureInfo.InvariantCulture);
        }

        public string Stav()
        {
            return rozsah + ",N" + hodnota.ToString("0.000", CultureInfo.InvariantCulture) + "," + frekvence
                + (frekvence == "F4" ? ",V" + frHodnota.ToString("0.00", CultureInfo.InvariantCulture) : "")
                + "," + (zapnuto ? "O" : "S");
        }

        public override void Obsluhuj()
        {
            while (true)
            {
                while (Bajt() != 0x02)
                {
                }
                string text = Radek('\u0003');
                string odpoved = null;
                try
                {
                    for (int p = 0; p < text.Length;)
                    {
                        char c = text[p++];
                        switch (c)
                        {
                            case 'Z':
                                rozsah = "Z" + text[p++];
                                break;
                            case 'N':
                                hodnota = Cislo(text, ref p);
                                break;
                            case 'F':
                                frekvence = "F" + text[p++];
                                if (p + 1 < text.Length && text[p] == ',' && text[p + 1] == 'V')
                                {
                                    p += 2;
                                    frHodnota = Cislo(text, ref p);
                                }
                                break;
                            case 'O':
                                zapnuto = true;
                                break;
                            case 'S':
                                zapnuto = false;
                                break;
                            case ' ':
                            case 'C':
                                break;
                            default:
                                throw new FormatException(c.ToString());
                        }
                    }
                    if (text == "C")
                    {
                        odpoved = Stav() + "\n";
                        Posli(odpoved);
                    }
                }
                catch (Exception e)
                {
                    Log(text, "chyba " + e.Message);
                    continue;
                }
                Log(text, odpoved ?? "(nic) " + Stav());
            }
        }
    }

    /// <summary>
    /// M631: řádky SCPI končící CR; drží ZRES, výstup, zkrat, dálkové ovládání a hodnotu
    /// (RES v ohmech, PLAT ve °C) a na každý řádek odpoví "OK" nebo "ERR".
    /// </summary>
    public class M631 : Zarizeni
    {
        private int zres = 100;
        private bool vystup, zkrat, dalkove;
        private string hodnota = "";

        public string Stav()
        {
            return "ZRES " + zres + ";OUTP " + (vystup ? "ON" : "OFF") + ";SHOR " + (zkrat ? "ON" : "OFF")
                + ";REM " + (dalkove ? "1" : "0") + ";" + hodnota;
        }

        private static bool Zapni(string arg, ref bool stav)
        {
            if (arg != "ON" && arg != "OFF")
                return false;
            stav = arg == "ON";
            return true;
        }

        private bool Proved(string radek)
        {
            int p = radek.IndexOf(' ');
            string prikaz = p < 0 ? radek : radek.Substring(0, p), arg = p < 0 ? "" : radek.Substring(p + 1);
            switch (prikaz)
            {
                case "PLAT:ZRES":
                    if (arg != "100" && arg != "1000")
                        return false;
                    zres = int.Parse(arg);
                    return true;
                case "OUTP":
                    return Zapni(arg, ref vystup);
                case "OUTP:SHOR":
                    return Zapni(arg, ref zkrat);
                case "SYST:REM":
                    dalkove = true;
                    return true;
                case "RES":
                case "PLAT":
                    double h;
                    if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out h))
                        return false;
                    hodnota = prikaz + " " + h.ToString(CultureInfo.InvariantCulture);
                    return true;
                default:
                    return false;
            }
        }

        public override void Obsluhuj()
        {
            while (true)
            {
                string radek = Radek('\r', "\n");
                string odpoved = (Proved(radek) ? "OK" : "ERR") + "\r";
                Posli(odpoved);
                Log(radek, odpoved + " " + Stav());
            }
        }
    }
}
