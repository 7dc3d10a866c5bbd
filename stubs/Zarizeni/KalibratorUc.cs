// Stand-ins for the microcontroller calibrator (Kalibrator_uC over KPort) and the HP 34401A
// multimeter (HpMeter); see Zarizeni.cs. No real device is behind them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Zarizeni
{
    /// <summary>
    /// Kalibrátor s mikrořadičem: rámce [0x41, funkce, d2..d5] odpovídá bajt po bajtu, pak na
    /// kontrolní bajt odpoví součtem odpovědních bajtů 2..5. 0x82 vybere stranu (1 vstup, 0
    /// výstup), 0x80 rozsah vybrané strany, 0x81 zapíše hodnotu; po 0x80 a 0x81 pošle řádek s CR.
    /// Čtení: 0x00 rozsah vybrané strany, 0x01 vstup (naposledy zapsaná hodnota, smyčkou),
    /// 0x02 výstup, 0x1E studený konec (setiny °C), 0x2F příznak ini, 0x30 výrobní číslo.
    /// </summary>
    public class KalibratorUc : Zarizeni
    {
        private readonly int vyrobniCislo;
        private bool vstupniStrana;
        private uint rozsahVstup, rozsahVystup;
        private int hodnota;
        private const int studenyKonec = 2350;
        private const int ini = 1;

        public KalibratorUc(int vyrobniCislo)
        {
            this.vyrobniCislo = vyrobniCislo;
        }

        private uint Cteni(byte funkce)
        {
            switch (funkce)
            {
                case 0x00: return vstupniStrana ? rozsahVstup : rozsahVystup;
                case 0x01: return (uint)hodnota;
                case 0x02: return (uint)hodnota;
                case 0x1E: return studenyKonec;
                case 0x2F: return ini;
                case 0x30: return (uint)vyrobniCislo << 16;
                default: return 0;
            }
        }

        public override void Obsluhuj()
        {
            while (true)
            {
                byte[] ramec = new byte[6], odpoved = new byte[6];
                ramec[0] = Bajt();
                Posli(new[] { odpoved[0] = ramec[0] });
                ramec[1] = Bajt();
                Posli(new[] { odpoved[1] = ramec[1] });
                bool zapis = ramec[1] >= 0x80 && ramec[1] <= 0x82;
                uint data = Cteni(ramec[1]);
                int soucet = 0;
                for (int i = 2; i < 6; i++)
                {
                    ramec[i] = Bajt();
                    odpoved[i] = zapis ? ramec[i] : (byte)(data >> (8 * (5 - i)));
                    soucet += ramec[i];
                    Posli(new[] { odpoved[i] });
                }
                byte kontrolni = Bajt();
                int odpovedSoucet = (odpoved[2] + odpoved[3] + odpoved[4] + odpoved[5]) & 0xFF;
                Posli(new[] { (byte)odpovedSoucet });
                string popis = BitConverter.ToString(ramec) + " k " + kontrolni.ToString("X2");
                if ((kontrolni & 0x7F) != (soucet & 0x7F) || ramec[0] != 0x41)
                {
                    Log(popis, "spatny ramec");
                    continue;
                }
                uint slovo = (uint)(ramec[2] << 24 | ramec[3] << 16 | ramec[4] << 8 | ramec[5]);
                string radek = null;
                if (ramec[1] == 0x82)
                    vstupniStrana = ramec[2] == 1;
                else if (ramec[1] == 0x80)
                {
                    if (vstupniStrana) rozsahVstup = slovo; else rozsahVystup = slovo;
                    radek = "R" + slovo.ToString("X8") + "\r";
                }
                else if (ramec[1] == 0x81)
                {
                    hodnota = (int)slovo;
                    radek = "V" + hodnota + "\r";
                }
                if (radek != null)
                    Posli(radek);
                Log(popis, BitConverter.ToString(odpoved) + " k " + odpovedSoucet.ToString("X2") + (radek ?? "")
                    + " [" + (vstupniStrana ? "vstup" : "vystup") + " " + rozsahVstup.ToString("X8") + "/" + rozsahVystup.ToString("X8") + " " + hodnota + "]");
            }
        }
    }

    /// <summary>
    /// Multimetr HP 34401A: příkazy končí LF, odpovědi CR. Fronta chyb (SYST:ERR?), *STB? (bit 2
    /// při neprázdné frontě), CONF:VOLT:DC a CONF:CURR:DC, SYST:REM a SYST:LOC, READ? vrátí
    /// zadanou hodnotu ve voltech nebo ampérech podle režimu.
    /// </summary>
    public class Multimetr : Zarizeni
    {
        private readonly double napeti, proud;
        private readonly Queue<string> chyby = new Queue<string>();
        private bool merProud, dalkove;

        public Multimetr(double napeti, double proud)
        {
            this.napeti = napeti;
            this.proud = proud;
        }

        private string Proved(string prikaz)
        {
            switch (prikaz)
            {
                case "SYST:ERR?":
                    return chyby.Count > 0 ? chyby.Dequeue() : "+0,\"No error\"";
                case "*STB?":
                    return (chyby.Count > 0 ? 4 : 0).ToString();
                case "CONF:VOLT:DC":
                    merProud = false;
                    return null;
                case "CONF:CURR:DC":
                    merProud = true;
                    return null;
                case "SYST:REM":
                    dalkove = true;
                    return null;
                case "SYST:LOC":
                    dalkove = false;
                    return null;
                case "READ?":
                    if (!dalkove)
                    {
                        chyby.Enqueue("-221,\"Settings conflict\"");
                        return null;
                    }
                    return (merProud ? proud : napeti).ToString("+0.00000000E+00;-0.00000000E+00", CultureInfo.InvariantCulture);
                default:
                    chyby.Enqueue("-113,\"Undefined header\"");
                    return null;
            }
        }

        public override void Obsluhuj()
        {
            while (true)
            {
                string prikaz = Radek('\n', "\r");
                string odpoved = Proved(prikaz);
                if (odpoved != null)
                    Posli(odpoved + "\r");
                Log(prikaz, (odpoved ?? "(nic)") + " [" + (merProud ? "CURR" : "VOLT") + (dalkove ? " REM" : " LOC") + " chyb " + chyby.Count + "]");
            }
        }
    }
}
