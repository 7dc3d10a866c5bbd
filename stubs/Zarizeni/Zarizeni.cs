// Stand-in for the instruments on the serial line: a console program whose standard input and
// output are the far end of a pseudo-terminal (socat pty,raw,echo=0,link=PATH EXEC:'mono
// Zarizeni.exe DEVICE ...'). It reads what the project's code sends, keeps the state the commands
// set, answers as that code expects and logs each frame and its answer to stderr. No real device
// is behind it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zarizeni
{
    public abstract class Zarizeni
    {
        private readonly Stream vstup = Console.OpenStandardInput();
        private readonly Stream vystup = Console.OpenStandardOutput();
        private readonly byte[] jeden = new byte[1];

        /// <summary>Obsluhuje linku, dokud ji druhá strana nezavře.</summary>
        public abstract void Obsluhuj();

        /// <summary>Jeden přijatý bajt; konec vstupu ukončí program.</summary>
        protected byte Bajt()
        {
            if (vstup.Read(jeden, 0, 1) < 1)
                throw new EndOfStreamException();
            return jeden[0];
        }

        /// <summary>Text do znaku konec; znaky v preskocit se zahodí.</summary>
        protected string Radek(char konec, string preskocit = "")
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                char c = (char)Bajt();
                if (c == konec)
                    return sb.ToString();
                if (preskocit.IndexOf(c) < 0)
                    sb.Append(c);
            }
        }

        protected void Posli(byte[] data)
        {
            vystup.Write(data, 0, data.Length);
            vystup.Flush();
        }

        protected void Posli(string text)
        {
            Posli(Encoding.ASCII.GetBytes(text));
        }

        protected static void Log(string prijato, string odpoved)
        {
            Console.Error.WriteLine("<< " + Viditelne(prijato) + "  >> " + (odpoved == null ? "(nic)" : Viditelne(odpoved)));
        }

        protected static string Viditelne(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                sb.Append(c < ' ' || c > '~' ? "<" + ((int)c).ToString("X2") + ">" : c.ToString());
            return sb.ToString();
        }

        /// <summary>Kontrolní součet linky: součet znaků, dolních 8 bitů, dvě hex číslice.</summary>
        protected static string Soucet(string data)
        {
            int s = 0;
            foreach (char c in data)
                s += c;
            return (s & 255).ToString("X2");
        }

        protected static double Cislo(string s)
        {
            return double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int Main(string[] args)
        {
            Dictionary<string, Func<string[], Zarizeni>> zarizeni = new Dictionary<string, Func<string[], Zarizeni>>
            {
                { "rele", a => new Rele() },
                { "rtd", a => new RtdPrepinac() },
                { "c300", a => new C300() },
                { "c101", a => new C101() },
                { "m631", a => new M631() },
                { "kalibrator", a => new KalibratorUc(a.Length > 1 ? int.Parse(a[1]) : 12345) },
                { "prevodnik", a => new Prevodnik(a.Length > 1 && a[1] == "ozvena") },
                { "hp", a => new Multimetr(a.Length > 1 ? Cislo(a[1]) : 0, a.Length > 2 ? Cislo(a[2]) : 0) },
            };
            if (args.Length < 1 || !zarizeni.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("Zarizeni.exe " + string.Join("|", zarizeni.Keys) + " [parametry]");
                return 2;
            }
            try
            {
                Zarizeni z = zarizeni[args[0]](args);
                Console.Error.WriteLine("pripraven");
                z.Obsluhuj();
            }
            catch (EndOfStreamException)
            {
            }
            return 0;
        }
    }

    /// <summary>
    /// Reléová kaskáda (CRele): 'A' + dva hex znaky relé + kontrolní součet + CR; odpoví 'A',
    /// stavem relé a součtem. Jiný rámec (špatný součet, jiná délka) zůstane bez odpovědi.
    /// </summary>
    public class Rele : Zarizeni
    {
        private int rele;

        public override void Obsluhuj()
        {
            while (true)
            {
                string ramec = Radek('\r', "\n");
                string odpoved = null;
                if (ramec.Length == 5 && ramec[0] == 'A'
                    && Soucet(ramec.Substring(0, ramec.Length - 2)) == ramec.Substring(ramec.Length - 2)
                    && int.TryParse(ramec.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out int r))
                {
                    rele = r;
                    odpoved = "A" + rele.ToString("X2");
                    odpoved += Soucet(odpoved) + "\r";
                    Posli(odpoved);
                }
                Log(ramec, odpoved);
            }
        }
    }

    /// <summary>Přepínač SW.RTDTc: pamatuje si poslední kanál, neodpovídá.</summary>
    public class RtdPrepinac : Zarizeni
    {
        private string kanal = "";

        public override void Obsluhuj()
        {
            while (true)
            {
                kanal = Radek('\r', "\n");
                Log("kanal " + kanal, null);
            }
        }
    }
}
