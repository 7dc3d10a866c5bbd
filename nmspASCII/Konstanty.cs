using System;
using Komunikace;
using System.Windows.Forms;


namespace nmspASCII
{
    /// <summary>
    /// Exception třída pro případ chybne komunikace na sériovém portu
    /// </summary>
    public class ComunicationException :Exception
    {
        /// <summary>
        /// Thrown when communication on the serial port fails.
        /// </summary>
        public ComunicationException() : base() { }
        public ComunicationException(string message) : base(message) { }
    }

    public class OdchylkaException : Exception
    {
        public OdchylkaException() : base() { }
        public OdchylkaException(string message) : base(message) { }
    }
    public class CRCErrorException : Exception
    {
        public CRCErrorException() : base() { }
        public CRCErrorException(string message) : base(message) { }
    }

    public class BreakException : Exception
    {
        public BreakException() : base() { }
        public BreakException(string message) : base(message) { }
    }
    public class DelicMaxException : Exception
    {
        public DelicMaxException() : base() { }
        public DelicMaxException(string message) : base(message) { }
    }
    public class DelicMinException : Exception
    {
        public DelicMinException() : base() { }
        public DelicMinException(string message) : base(message) { }
    }
    /// <summary>
    /// Třída obsahující globální proměnné a globální konstanty pro firmware MicroCal
    /// </summary>
    public class Konstanty
    {

        //nastavení Microcal - kalibrac napětí a početstejnosměrných nastavení
        public static bool KalibraceMicrocal;
        public static int pocitadlo;
        public static int minK;

        

        public static int maxPwmU;
        public static int maxPwmI;

        public static int maxPwmIPas;//podle typu
        public static double skutecna;
        public static double skutecna2;
        public static double skutecna3;

        public static int PrumPocet;
        public static double PrumVysledek;
        public static int PrumPrumer;
        public static int PosunFaze;

        public static double PrepocetVykonu;
        //rms pro vyhodnocování út filtru
        public static int rms1;
        public static int rms2;
        public static int rms3;
        public static int rms4;
        public static int rms5;
        public static int rms6;
        public static int rms7;
        public static int rms8;
       
        //konstanty pro I nebo U generátor
        public static int k;
        public static int m;
        //konstanty pro I nebo U generátoru v druhém rozsahu (nastavení Zlomu)
        public static int k1;
        public static int m1;
        //nastavení konkrétní cestou
      
        public static int posunZlom;

        /// <summary>
        /// hranice mezi minimální a maximální hodnotou u 4. řádu.
        /// </summary>
        public static int minPm;
        public static int maxPm;
       
        /// <summary>
        /// Fázový posun na pirce u U nebo I generátorů v mode 15!
        /// </summary>
        public static int phcal;
       
        /// <summary>
        /// Proměnné, jestli je dodávka místo odběru
        /// </summary>
        public static bool dodavka;
        public static bool dodavkaVetsi;
        /// <summary>
        /// výstup v napětí
        /// </summary>
        public static double vystup;
        private static double vystupHi;
        public static double VystupHi
        {
            get
            {
                return vystupHi;
            }
            set
            {
                // Only the units "mA" and " V" store a value; " V" has a leading space. For any
                // other vystupTyp, or null, the assignment is silently ignored.
                if (vystupTyp == "mA")
                {
                    // In mA the upper end may not exceed MaxVystupIcislo, in V MaxVystupUcislo.
                    if (value > MaxVystupIcislo)
                        throw new IndexOutOfRangeException("Prekroceni vystupu");
                    vystupHi = value;
                }
                if (vystupTyp == " V")
                {
                    if (value > MaxVystupUcislo)
                        throw new IndexOutOfRangeException("Prekroceni vystupu");
                    vystupHi = value;
                }
            }
        }
        private static double vystupLo;
        public static double VystupLo
        {
            get
            {
                return vystupLo;
            }
            set
            {
                // VystupLo is limited by MaxVystupIcislo in mA and by MaxVystupUcislo in V. Other
                // units ignore the assignment.
                if (vystupTyp == "mA")
                {
                    if (value > MaxVystupIcislo)
                        throw new IndexOutOfRangeException("Prekroceni vystupu");
                    vystupLo = value;
                }
                if (vystupTyp == " V")
                {
                    if (value > MaxVystupUcislo)
                        throw new IndexOutOfRangeException("Prekroceni vystupu");
                    vystupLo = value;

                }
            }
        }


        public static double vystup50;
        public static double vystup10;
        public static string vystupTyp;
        public static string typPrevodniku;

        private static double maxVystupIcislo;
        public static double MaxVystupIcislo
        {
            get
            {
                return Konstanty.maxVystupIcislo;
            }

            set
            {
                Konstanty.maxVystupIcislo = value;
            }
        }
        private static string maxVystupIstring;
        public static string MaxVystupIstring
        {
            get
            {
                return Konstanty.maxVystupIstring;
            }

            set
            {
                Konstanty.maxVystupIstring = value;
            }
        }


        private static double maxVystupUcislo;
        public static double MaxVystupUcislo
        {
            get
            {
                return Konstanty.maxVystupUcislo;
            }

            set
            {
                Konstanty.maxVystupUcislo = value;
            }
        }
        private static string maxVystupUstring;
        public static string MaxVystupUstring
        {
            get
            {
                return Konstanty.maxVystupUstring;
            }

            set
            {                
                Konstanty.maxVystupUstring= value;
            }
        }
        public static bool zlom;
        public static double vstupZlom;
        public static double vystupZlom;
        public static string cesta;

        public static double hodnotaZlomY;

        public static double frKrystal;
        public static double frPrac;
        public static double frFazKal;
   
        public static string portHp;
        public static string portPic;
        public static string portPwrCal;
        public static string portMc;
        public static string portRele;

        /// <summary>
        /// Výpočet rozsahu při bipolárním výsutpu (Sharp)
        /// </summary>
        public static double vystupStr0;
        public static double vystupStr;
        public static double vystupStr10;
        public static double vystupStr50;
        //dva výpočty pro revezrní výstup do minusu:
        public static double vystupStrRev;
        public static double vystupStr10Rev;
        public static double vystupStr50Rev;

        public static int str = 0;
        public static int str1 = 0;
        public static int dod = 0;
        public static int refh = 0;
        public static bool reference = false;
        public static bool stred = false;
        public static bool posun = false;//posun koncových frekvencí na převodniku pro žádané rozladění
        public static bool lupaUFr = false;//lupa na fázi odečtu za U v převodníku
        public static string adrIrms = "021A";
        public static string adrUrms = "021C";
        public static string adrWatt = "0212";
        public static string adrVar = "0214";
        public static string adrGainWatt = "0282";
        public static string adrGainVar = "0283";
        public static string adrPhcal = "0108";
        public static string adrFlagBits = "0047";
        public static string adrRozsahBits = "0044";
        public static string adrTypBits = "0043";
        public static string adrStrLo = "0030";
        public static string adrStrHi = "0031";
        public static string adrRefhLo = "0032";
        public static string adrRefhHi = "0033";
        public static string adrKLo = "0034";
        public static string adrKHi = "0035";
        public static string minPmLo = "0038";
        public static string minPmHi = "0039";
        public static string maxPmLo = "003A";
        public static string maxPmHi = "003B";
        public static string minULo = "003C";
        public static string minUHi = "003D";
        public static string minILo = "003E";
        public static string minIHi = "003F";
        public static string adrK1Lo = "00A0";
        public static string adrK1Hi = "00A1";
        public static string adrHraniceHi = "00A2";
        public static string adrHraniceLo = "00A3";
        public static string adrPosunZlomHi = "00A4";
        public static string adrPosunZlomLo = "00A5";
        public static string adrM = "0042";
        public static string adrM1 = "00B6";
        public static string adrPhcal0 = "00BF";
        public static string adrAbsPosunHi = "0040";
        public static string adrAbsPosunLo = "0041";
        public static double presnost = 0.0002;
        /// <summary>
        /// Rozsah hodnot z převdoníku pro dodávku
        /// </summary>
        public static double vystupDodRozsah;
        public static double vystupDod100;
        public static double vystupDod50;
        public static double vystupDod10;
        public static double vystupDod0;
        /// <summary>
        /// Rozsah hodnot z převodníku pro odebírání
        /// </summary>
        public static double vystupOdbRozsah;
        public static double vystupOdb100;
        public static double vystupOdb50;
        public static double vystupOdb10;
        public static double vystupOdb0;

        /// <summary>
        /// globální proměnná pro zadané nebo vypočtené frekvenci pro výstupní generátory, která se uchovává v App.config
        /// </summary>
        public static double frNastaveni;
        public static double proud;
        public static int strPom;
        public static double odchVystup;
        /// <summary>
        /// metoda, která každé proměnné, která se skláadá jen z číslic nastaví bit
        /// </summary>
        /// <param name="a">proměnná</param>
        /// <param name="b">bit, který se má nastavit</param>
        /// <returns></returns>
        public static int setbit(int a, int b)
        {
            int z = 1;
            z = z << b;
            return (a | z);
        }
        /// <summary>
        /// metoda, která každé proměnné, která se skláadá jen z číslic resetuje bit
        /// </summary>
        /// <param name="a">proměnná</param>
        /// <param name="b">bit, který se má resetovat</param>
        /// <returns></returns>
        public static int resetbit(int a, int b)
        {
            a = ~a;
            UInt32 z = 1;
            z = z << b;
            a = a | (int)z;
            a = ~a;
            return a;
        }

        //metoda pro mocnění celého čísla a, s celočíselným exponentem b
        private static int mocnenikladnym(int a, int b)
        {
            // Expects b >= 1: b = 1 returns a, and smaller b also returns a, because the loop does
            // not run. Overflow wraps silently.
            int povodnicislo = a;
            for (; b > 1; b--)
            {
                povodnicislo = povodnicislo * a;
            }
            return povodnicislo;
        }
        public static int mocneni(int a, int b)
        {
            if (b > 0)
            {
                return mocnenikladnym(a, b);
            }
            else if (b < 0)
            {
                // For a negative exponent this is integer division. The result is 0 unless the
                // power is 1 or -1, and a = 0 throws DivideByZeroException.
                return 1 / mocnenikladnym(a, System.Math.Abs(b));
            }

            else return 1;
        }
        /// <summary>
        /// Metoda k výpočtu rozsahu Vystupní hlavní hodnoty
        /// </summary>
        public static void PrepocetVystupu()
        {
            // Set VystupHi and VystupLo before calling this. Example: Lo 4, Hi 20 gives vystup 16,
            // vystup10 5.6 and vystup50 12.
            vystup = VystupHi - VystupLo;
            vystup10 = vystup * 0.1 + vystupLo;
            vystup50 = vystup * 0.5 + VystupLo;
            // Bipolar mode puts zero at the middle of the range. With Lo 4 and Hi 20: vystupStr0
            // 12, vystupStr 8, vystupStr10 12.8, vystupStr50 16, vystupStr10Rev 11.2,
            // vystupStr50Rev 8. vystupStrRev is not assigned here.
            if (Konstanty.stred)
            {
                Konstanty.vystupStr0 = Konstanty.vystup50;

                Konstanty.vystupStr = Konstanty.VystupHi - Konstanty.vystupStr0;
                Konstanty.vystupStr10 = 0.1 * Konstanty.vystupStr + Konstanty.vystupStr0;
                Konstanty.vystupStr50 = 0.5 * Konstanty.vystupStr + Konstanty.vystupStr0;

                Konstanty.vystupStr10Rev = Konstanty.vystupStr0 - 0.1 * Konstanty.vystupStr;
                //dva výpočty pro revezrní výstup do minusu:
                Konstanty.vystupStr50Rev = Konstanty.vystupStr0 - 0.5 * Konstanty.vystupStr;
            }

        }
        /// <summary>
        /// Metoda k výpočtu rozsahu Vystupní hlavní hodnoty v režimu Regulace účiníku s parametry
        /// </summary>
        /// <param name="Dodavka"></param>
        /// <param name="Odber"></param>
        public static void PrepocetVystupu(double Dodavka, double Odber)
        {
            // With zero supply this falls back to the one-sided range, with the zero point at
            // VystupLo. The consumption and supply fields keep their previous values.
            if (Dodavka == 0)
            {
                vystup = VystupHi - VystupLo;
                vystup10 = vystup * 0.1 + vystupLo;
                vystup50 = vystup * 0.5 + VystupLo;
                vystupStr0 = VystupLo;
            }
            else
            {
                // The output span is split in proportion to supply and consumption. If Dodavka +
                // Odber is zero, the double division gives infinity or NaN instead of throwing.
                double rozsahVystupu = Dodavka + Odber;

                vystup = VystupHi - VystupLo;
                // Example with Lo 4, Hi 20, Dodavka 1 and Odber 3: vystupOdbRozsah 12, vystupStr0
                // 8, vystupDodRozsah 4. When dodavkaVetsi is set, the supply share is computed
                // first and measured from VystupLo, which gives the same split.
                if (!(dodavkaVetsi))
                {
                    vystupOdbRozsah = (vystup / rozsahVystupu) * Odber;
                    vystupStr0 = VystupHi - vystupOdbRozsah;
                    vystupDodRozsah = vystup - vystupOdbRozsah;
                }
                else
                {
                    vystupDodRozsah = (vystup / rozsahVystupu) * Dodavka;
                    vystupStr0 = VystupLo + vystupDodRozsah;
                    vystupOdbRozsah = vystup - vystupDodRozsah;
                }

                // Consumption points lie above the zero point and supply points below it. For the
                // example above: Odb10 9.2, Odb50 14, Dod10 7.6, Dod50 6.
                vystupOdb10 = vystupOdbRozsah * 0.1 + vystupStr0;
                vystupOdb50 = vystupOdbRozsah * 0.5 + vystupStr0;

                vystupDod10 = vystupStr0 - vystupDodRozsah * 0.1;
                vystupDod50 = vystupStr0 - vystupDodRozsah * 0.5;

                vystupOdb100 = VystupHi;
                vystupDod100 = VystupLo;



            }

        }
        /// <summary>
        /// Metoda k výpočtu rozsahu Vystupní hlavní hodnoty v režimu Regulace účiníku
        /// </summary>
        /// <param name="_Pfc"></param>
        /// <param name="_Pfl"></param>
        public static void PrepocetVystupuPF(double _Pfc, double _Pfl)
        {
            // The span is the distance of each power-factor limit from 1. Example: Pfc 0.8, Pfl
            // 0.6, Lo 4, Hi 20 give rozsah 0.6, vystupOdbRozsah 10.667, vystupStr0 9.333 and
            // vystupDodRozsah 5.333. If both are 1, the result is NaN.
            double rozsahVystupu = 1 - _Pfc + (1 - _Pfl);

            vystup = VystupHi - VystupLo;

            // Only the range sizes and the zero point are set here. The 10% and 50% points are not
            // recomputed.
            vystupOdbRozsah = (vystup / rozsahVystupu) * (1 - _Pfl);
            vystupStr0 = VystupHi - vystupOdbRozsah;
            vystupDodRozsah = vystup - vystupOdbRozsah;



        }
        /// <summary>
        /// Změna stringu na double, pokud se jedná o čárku, přejde na tečku
        /// </summary>
        /// <param name="data">vstupní zadaný string</param>
        /// <returns>výstupní double</returns>
        public static double StringToDouble(string data)
        {
            // Spaces are removed so that grouped input parses. A null string throws
            // NullReferenceException here.
            data = data.Replace(" ", "");
            double newdata;
           
            try
            {
                // A dot is tried first and then a comma, so input with either separator parses
                // whatever the culture's separator is. If the second attempt also fails, its
                // FormatException propagates to the caller.
                data = data.Replace(',', '.');
                newdata = Convert.ToDouble(data);
            }
            catch
            {
                data = data.Replace('.', ',');
                newdata = Convert.ToDouble(data);
            }                
                return newdata;
        }
        /// <summary>
        /// metoda která převádí hodnotu typu string v hexadecimální soustavě na numerickou hodnotu
        /// </summary>
        /// <param name="hex">hexadecimální hodnota ke které je požadován převod</param>
        /// <returns>decimální číslo v typu string</returns>
        public static string PrevodHexToDecString(string hex)
        {
            int vysledek = 0;
            string dec = "0";
            try
            {
                // Only ArgumentOutOfRangeException maps to "0". Invalid digits throw
                // FormatException, and more than eight digits throw OverflowException, both to the
                // caller.
                vysledek = Convert.ToInt32(hex, 16);
                dec = Convert.ToString(vysledek);
            }
            catch (ArgumentOutOfRangeException)
            {
                dec = "0";
            }
            return dec;
        }
        /// <summary>
        /// metoda, která převádí numerickou hodnotu na stringový výskyt ve tvaru hexadecimálního čísla
        /// </summary>
        /// <param name="dec"></param>
        /// <param name="pocetByte">počet bytů, na které se hex číslo prezentuje</param>
        /// <returns></returns>
        public static string PrevodDecToHexString(string dec, int pocetByte)
        {
            int vysledek = 0;
            string hex = "0";
            try
            {
                vysledek = Convert.ToInt32(dec);
                // X2, X4 and X6 set a minimum width only. A negative value still prints as eight
                // two's-complement digits, and a pocetByte outside 1..3 returns "0".
                if (pocetByte == 1) hex = String.Format("{0:X2}", vysledek);
                if (pocetByte == 2) hex = String.Format("{0:X4}", vysledek);
                if (pocetByte == 3) hex = String.Format("{0:X6}", vysledek);

            }
            catch (FormatException)
            {
                // A parse failure gives "0000" whatever pocetByte is. Overflow is not caught.
                hex = "0000";
            }
            return hex;
        }

       
        /// <summary>
        /// metoda, která převádí desetinné číslo, ve tvaru hexadecimálního numerického stringu na double
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static string PrevodHexToDoubleString(string hex)
        {
            int vysledek = 0;
            double vysl1;
            string vystup = "0";
            try
            {
                vysledek = Convert.ToInt32(hex, 16);
                // The value is fixed-point with 22 fractional bits (2^22 = 4194304). Example:
                // "400000" gives 1 and "200000" gives 0.5. The result is rounded to 5 decimals and
                // formatted in the current culture.
                vysl1 = (vysledek / 4194304.0);
                vystup = Convert.ToString(Math.Round(vysl1, 5));
            }
            catch (ArgumentOutOfRangeException)
            {
                vystup = "0";
            }
            return vystup;
        }
       

        /// <summary>
        /// Metoda, která převádí desetinný double String na hexadecimální hodnotu
        /// </summary>
        /// <param name="stringDouble">Zadaný desetinný double</param>
        /// <returns></returns>
        public static string PrevodDoublestringToHex(string stringDouble)
        {
            int vysledek = 0;
            double krok;
            string hex = "0";
            try
            {
                // The comma is turned into a dot, and the dotted text is parsed in any culture.
                stringDouble = stringDouble.Replace(',', '.');
                krok = Convert.ToDouble(stringDouble, System.Globalization.CultureInfo.InvariantCulture);
                // Inverse of PrevodHexToDoubleString. The cast truncates toward zero, so 0.5 gives
                // "200000". A negative value prints as eight digits, not six.
                vysledek = (int)(krok * 4194304);
                hex = String.Format("{0:X6}", vysledek);
            }
            catch (FormatException)
            {
                hex = "0000";
            }
            return hex;
        }
        /// <summary>
        /// Metoda, která převádí číslo na signum
        /// </summary>
        /// <param name="hex">Vstupní číslo Int</param>
        /// <returns>Výstupní Numerické stringové číslo</returns>
        public static string PrevodHexToSignum(string hex)
        {
            int poclett = 0;
            string dec = "0";

            poclett = hex.Length;
            try
            {
                UInt32 vysledek = Convert.ToUInt32(hex, 16);
                UInt32 vysl1 = vysledek;

                // The sign is the top bit of the string's own width, four bits per hex digit. So
                // "FFFE" is negative while "0FFFE" is not.
                vysledek = vysledek >> ((poclett) * 4 - 1);

                if (vysledek != 0)
                {
                    // The negative value is rebuilt from the complement's bits of the string's own
                    // width plus one. Example: "FFFE" gives ~ = 0xFFFF0001, low 16 bits 1, +1 = 2,
                    // so the result is -2; "FE" gives low 8 bits 1, so -2 too.
                    vysl1 = ~vysl1;
                    vysl1 = vysl1 << (32 - poclett * 4);
                    vysl1 = vysl1 >> (32 - poclett * 4);
                    poclett = (int)vysl1;
                    poclett++;
                    poclett = -1 * poclett;
                }
                else poclett = (int)vysl1;

                dec = Convert.ToString(poclett);
            }
            catch (ArgumentOutOfRangeException)
            {
                dec = "0";
            }
            return dec;
        }
        /// <summary>
        /// Metoda, která převádí Signum na hexadecimální String
        /// </summary>
        /// <param name="sig">Vstupní signum</param>
        /// <param name="pocetByte">počet Bytu pro tvtoření Stringu</param>
        /// <returns></returns>
        public static string PrevodSignumToHex(string sig, int pocetByte)
        {
            int vysledek = 0;
            string hex = "0";
            int pocetZnaku;
            try
            {
                // The input must fit Int16 (-32768..32767). Anything larger throws
                // OverflowException, which is not caught.
                vysledek = Convert.ToInt16(sig);
                // The two's-complement digits are trimmed to the requested width by taking the
                // last characters. Example: -2 with 2 bytes gives "FFFE", with 1 byte "FE". A
                // pocetByte outside 1..3 leaves eight digits.
                hex = String.Format("{0:X8}", vysledek);
                pocetZnaku = hex.Length;
                if (pocetByte == 1) hex = hex.Substring(pocetZnaku - 2);
                if (pocetByte == 2) hex = hex.Substring(pocetZnaku - 4);
                if (pocetByte == 3) hex = hex.Substring(pocetZnaku - 6);

            }
            catch (FormatException)
            {
                hex = "0000";
            }
            return hex;
        }
    }
}
