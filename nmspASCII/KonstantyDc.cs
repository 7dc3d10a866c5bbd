using System;
using System.Text;
using Komunikace;

namespace nmspASCII
{/// <summary>
/// Třída obsahující globální proměnné a globální konstanty pro firmware MicroCal
/// </summary>
    public class KonstantyDc
    {
        //nastavení přepínačů
        public static bool filtr = false;
        public static bool OutTest = false;
        public static bool OutBip = false;
        public static bool OutUni = false;
        public static int maxOffset = 8192;
        public static bool portMcSet = false;
        //konstanty pro výpočty
        public static int mereniVstupPocet;
        public static int mereniVstupPocetMcp;
        public static int mereniVystupPocet;
        public static double maxUKal;
        public static double maxIKal;
        public static double maxVstupI = 0;
        public static string maxVstupIstring;
        public static double maxVstupU = 0;
        public static string maxVstupUstring;
        public static double maxVystupI = 0;
        public static string maxVystupIstring;
        public static double maxVystupU = 0;
        public static string maxVystupUstring;
        public static int pwm0 = 16383;
        public static int maxPwmI;
        public static int maxPwmU;
        public static double maxUAde;
        public static int AdeDigi;
        public static double AdRef = 1.17;
        public static int K;
        public static int posun;
        public static double KIn;
        public static double QIn;
        public static int mezMax;
        public static int mezMin;
        public static double KInU;
        public static double QInU;
        public static double KInI;
        public static double QInI;
        public static double KOutU;
        public static double QOutU;
        public static double KOutI;
        public static double QOutI;
        public static bool AbsVstup;
        public static bool SymVstup;
        public static bool KladVstup;
        public static bool ZapVstup;
        public static bool RevKladVstup;
        public static bool RevZapVstup;
        public static bool NormVstup;
        public static bool SymVystup;
        public static bool KladVystup;
        public static bool ZapVystup;
        public static bool RevKladVystup;
        public static bool RevZapVystup;
        /// <summary>
        /// Proměnné, pro změnu Hodnoty
        /// </summary>
        public static bool RucKal = false;
        public static bool RucPrepVstup = false;
        public static bool RucPrepVystup = false;
        /// <summary>
        /// přístup do EEPROM
        /// </summary>
        public static string adrStavBit = "0902";
        public static string adrHodnotaDc = "094E";
        public static string adrPwm = "0180";
        public static string adrKLo = "0904";
        public static string adrKHi = "0906";
        public static string adrPosunLo = "0908";
        public static string adrPosunHi = "090A";
        public static string adrMezLo = "0910";
        public static string adrMezHi = "0912";
        public static string adrRadFirSix = "091A";

        public static string adrAbs = "091C";

        public static int adrMezLoInt = 16;
        public static int adrMezHiInt = 18;
        public static int adrGainEepromInt = 20;
        public static int adrRychlostEepromInt = 22;
        public static int adrRadFirSixEepromInt = 26;
        //příkazy
        public static string prikazDaOut = "ad0010";
        public static string adrRucniRozsah = "0952";
        public static string Fir100 = "000F";
        /// <summary>
        /// Two entries per array, one for voltage and one for current (the _UI suffix).
        /// </summary>
        public static double[] sixMinDa_UI = new double[2];
        public static double[] sixMaxDa_UI = new double[2];
        public static string slovoHi;
        public static string slovoLo;

        /// <summary>
        /// metoda, která každé proměnné, která se skláadá jen z číslic nastaví bit
        /// </summary>
        /// <param name="a">proměnná</param>
        /// <param name="b">bit, který se má nastavit</param>
        /// <returns></returns>
        public static int setbit(int a, int b)
        {
            // Sets bit b of a. The shift count is masked to its low 5 bits, so b = 33 sets bit 1.
            // Example: a = 0x08, b = 0 gives 0x09.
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
            // Clears bit b as ~(~a | z), which equals a & ~z. Example: a = 0x0F, b = 1 gives 0x0D.
            // The shift count is masked to its low 5 bits, so b = 32 acts as b = 0.
            a = ~a;
            UInt32 z = 1;
            z = z << b;
            a = a | (int)z;
            a = ~a;
            return a;
        }
        //odchylka dip
        /// <summary>
        /// odchyky
        /// </summary>
        public static double maxChybaVstupDC;
        public static double odchylka;
        public static double odchylkaDipVystup;
        public static double odchylkaTestOut;
        public static double RIISOL;
        public static double R1UISOL;
        public static double R2UISOL;
        public static double RISIX;
        public static double R1USIX;
        public static double R2USIX;
        //konstant y pro meze pwm u gxn
        public static double gxnMaxPwmU;
        public static double gxnMaxPwmI;
        public static double gxnMaxOutU;
        public static double gxnMaxOutI;
        //konstanty pro meze pwm u ISOL 
        public static double isolMaxPwm;
        public static double isolMinPwm;
        public static double isolMaxOutU;
        public static double isolMaxOutI;
        public static double isolMinOutU;
        public static double isolMinOutI;
        //konstanty pro meze PWM u six generátorů
        public static double sixMaxOutU;
        public static double sixMaxOutI;
        public static double sixMinOutU;
        public static double sixMinOutI;
        public static double maxRozsahKal;
        private static double hodLoVelikostiKalibrace;
        public static double HodLoVelikostiKalibrace
        {
            get
            {
                return hodLoVelikostiKalibrace;
            }

            set
            {
                // Only values from -1.0 to 0.5 inclusive are stored. Anything outside throws and
                // leaves the previous value unchanged.
                if (value < (-1.00F) || value > 0.50F)
                    throw new ArgumentOutOfRangeException("Hodnota musí být v rozmezí  - 90%..50%!");
                hodLoVelikostiKalibrace = value;
            }
        }

        /// <summary>
        /// Metoda, která převede double na string
        /// </summary>
        public static void PrepocetDoubleToString()
        {
            // Convert.ToString uses the current culture, so the decimal separator in these strings
            // follows the system settings.
            maxVstupIstring = Convert.ToString(maxVstupI);
            maxVstupUstring = Convert.ToString(maxVstupU);
            maxVystupIstring = Convert.ToString(maxVystupI);
            maxVystupUstring = Convert.ToString(maxVystupU);
        }
        /// <summary>
        /// Rozdělí slovo na dvě byty
        /// </summary>
        /// <param name="slovo"></param>
        static public void CutInt32(int slovo)
        {
            // X8 always gives eight hex digits, and a negative value appears in two's complement.
            // Example: 0x12345678 gives slovoHi "1234" and slovoLo "5678"; -1 gives "FFFF" and
            // "FFFF".
            string string32 = String.Format("{0:X8}", slovo);
            slovoLo = string32.Substring(4, 4);
            slovoHi = string32.Remove(4, 4);
        }
        /// <summary>
        /// Spojí dva hexadecimální byte na slovo
        /// </summary>
        /// <param name="Hi"></param>
        /// <param name="Lo"></param>
        static public int SpojToInt32(string Hi, string Lo)
        {
            int slovo;
            // Hi must come first, because it forms the upper digits. Example: "0001" + "0000"
            // gives 65536.
            string B = (Hi) + (Lo);

            // Up to eight hex digits are accepted, and eight digits with the top bit set come back
            // negative: "FFFF" + "FFFF" gives -1. Longer strings throw OverflowException.
            slovo = Convert.ToInt32(B, 16);

            return slovo;
        }
        /// <summary>
        /// Převede floatové číslo na hexadecimální byte (převod doublu na hex)
        /// </summary>
        /// <param name="cislo"></param>
        public static void ConvertFloatToHexStringInt16(double cislo)
        {

            // The double is narrowed to a 32-bit IEEE float first, so precision beyond single is
            // lost before the bits are split.
            byte[] floatVals = BitConverter.GetBytes((float)cislo);

            // This reinterprets the float's bit pattern as an int without converting its value.
            // Example: 1.0 gives 0x3F800000, so slovoHi is "3F80" and slovoLo is "0000".
            int tempInt = BitConverter.ToInt32(floatVals, 0);
            string string32 = String.Format("{0:X8}", tempInt);
            slovoLo = string32.Substring(4, 4);
            slovoHi = string32.Remove(4, 4);

        }
        /// <summary>
        /// Převede string (dva hexadecimální byte) na double!
        /// </summary>
        /// <param name="Lo"></param>
        /// <param name="Hi"></param>
        /// <returns></returns>
        public static double ConvertHexStringInt16ToFloat(string Lo, string Hi)
        {

            // Hi is placed before Lo to rebuild the 32-bit pattern. This is the inverse of
            // ConvertFloatToHexStringInt16: "3F80" and "0000" give 1.0. The result is widened from
            // float.
            int tempInt = Convert.ToInt32((Hi + Lo), 16);

            byte[] floatVals = BitConverter.GetBytes(tempInt);

            float f = BitConverter.ToSingle(floatVals, 0);

            return f;
        }
    }

}
