using System;

using System.IO.Ports;
using FceC;
using Komunikace;

namespace nmspASCII
{
    public class Pic
    {
        #region Property

        /// <summary>
        /// Integer output window that DejDAdata fills into daOut from the two measured endpoints.
        /// </summary>
        public struct PWMOut
        {
            public int Min;
            public int Max;
        }
        /// <summary>
        /// slovo holds the last command built and odpoved the last reply. set, reset and ctiBit
        /// parse odpoved right after CtiPic instead of using its return value, so CtiPic must be
        /// the last command before they parse it.
        /// </summary>
        private string slovo;
        private string odpoved;
        public string typPristroj;
        private Port SPort = new Port();
        /// <summary>
        /// Supplies the Cekej pauses placed before or after commands throughout this class.
        /// </summary>
        public Rozhrfce Rf = new Rozhrfce();
        /// <summary>
        /// AD number used by the ZapisAde and CtiAde overloads that take no AD number; with "1"
        /// they send w1 or r1.
        /// </summary>
        private string vyberAde = "1";      //pro ovládání AD
        public int adrBuff = 32;            //adresa v PIC kde se uloží všechny hodnoty z ADC

        private bool portOK;
        public bool PortOK
        {
            get { return portOK; }
            set { portOK = value; }
        }
        private double ud;
        public double Ud
        {
            get { return ud; }
            set { ud = value; }
        }
        private double id;
        public double Id
        {
            get { return id; }
            set { id = value; }
        }
        private double pd;
        public double Pd
        {
            get { return pd; }
            set { pd = value; }
        }
        private string portHl;
        public string PortHl
        {
            get { return portHl; }
            set { portHl = value; }
        }
        public struct Kal_kq
        {
            public int adr;
            public int data;
        };
        /// <summary>
        /// ZapisDoSix reads RngL and RngH as the input range ends and Typ to pick the voltage or
        /// current bit; Typ must be " V" with its leading space to select voltage.
        /// </summary>
        public struct PolozkaKal
        {
            public double Max;
            public double Min;
            public double VstupAD;
            public double VstupMax;
            public double RngH;
            public double RngL;
            public string Typ;
        }
        private double filtrFir;
        public double FiltrFir
        {
            get { return filtrFir; }
            // Accepts 0 to 300 inclusive: 300 is stored, while 300.5 or -1 throws and leaves the
            // previous value in place.
            set
            {
                if (value > 300)
                    throw new ArgumentOutOfRangeException("Maximální hodnota je 300ms!");
                if (value < 0)
                    throw new ArgumentOutOfRangeException("Zadávat pouze kladné hodnoty!");
                filtrFir = value;
            }
        }


        private string[] uu = new String[30];
        private string[] ii = new String[30];
        private string[] pp = new String[30];
        /// <summary>
        /// ZapisDoSix writes this to adrRadFirSix as four hex digits.
        /// </summary>
        private int filtrRad;
        public int FiltrRad
        {
            get { return filtrRad; }
            set { filtrRad = value; }
        }
        /// <summary>
        /// When true, ZapisDoSix sets the filtr bit again after clearing it at the start of the
        /// coefficient write.
        /// </summary>
        private bool sixFiltr;
        public bool bSixFiltr
        {
            get { return sixFiltr; }
            set { sixFiltr = value; }
        }
        public ASCIIp Protokol = new ASCIIp();
        public double[] ZmerUI = new double[2];
        /// <summary>
        /// Holds the slope in [0] and the offset in [1], which Out2Pwm inverts to turn an output
        /// value into a PWM count.
        /// </summary>
        public double[] Zmerkq = new double[2];
        public double[] ZmerIn = new double[2];


        /// <summary>
        /// Slope and offset of the line through the two measured points, set by DejDAdata.
        /// </summary>
        public double kq_k;
        public double kq_q;
        public PWMOut daOut;
        public PolozkaKal KalVal;
        #endregion

        #region Obsluha
        public Pic()
        {
            
        }
        //Port
        public void PicPort(Port pp)
        {
            // Assigns pp to Protokol.SPort; every command in this class goes out through
            // Protokol.SendCommand.
            Protokol.SPort = pp;
        }
        #endregion
        #region ASCII Příkazy
        /// <summary>
        /// Takes 30 reads each of the Urms, Irms and Watt registers in turn with r1 commands and no
        /// pauses, then stores each mean in Ud, Id and Pd. Replies parse as unsigned hex through
        /// Int64, so 30 replies of "0A" give 10.
        /// </summary>
        public void Prumer()
        {
            int i;
            string po;
            // The loops add into these properties, so they are zeroed before the reads begin.
            Pd = Id = Ud = 0;
            for (i = 0; i < 30; i++)
            {
                po = Protokol.SendCommand("r1" + Konstanty.adrUrms);
                Ud += Convert.ToInt64(po, 16);
            }
            for (i = 0; i < 30; i++)
            {
                po = Protokol.SendCommand("r1" + Konstanty.adrIrms);
                Id += Convert.ToInt64(po, 16);
            }
            for (i = 0; i < 30; i++)
            {
                po = Protokol.SendCommand("r1" + Konstanty.adrWatt);
                Pd += Convert.ToInt64(po, 16);
            }
            Ud = Ud / 30;
            Id = Id / 30;
            Pd = Pd / 30;
        }
        

        /// <summary>
        /// Mean of pocet reads from AD 1, each followed by CtiAde's own pause and another
        /// Cekej(20). Int16 parsing makes a four-digit reply signed: "FFFF" adds -1 and "0010" adds
        /// 16, so those two samples average to 7.5.
        /// </summary>
        public double Prumer(String adres, double pocet)
        {
            int i;
            int data = 0;
            double vys;
            for (i = 0; i < pocet; i++)
            {
                string po = CtiAde(1, adres);
                Rf.Cekej(20);
                data += Convert.ToInt16(po, 16);
            }
            // pocet is a double, so this is a floating division before rounding to 5 decimals.
            vys = data / pocet;
            return Math.Round(vys, 5);
        }
        /// <summary>
        /// U 1. AD. Měření DC převodníku. Zadání konkrétní adresy VSTUP/VYSTUP a
        /// počet průměrovaných vzorků. Parametr vrací procesorem konvertovanou, 
        /// digitální hodnotu podle hodnoty ADRESY.
        /// </summary>
        /// <param name="adres">hardwarová adresa</param>
        /// <param name="pocet">počet průměrování</param>
        /// <param name="cek">čekání v ms na nastavení PIC</param>
        /// <returns></returns>
        public double PrumerPic(String adres, int pocet, int cek)
        {
            int i;
            int data = 0;
            // One settling pause comes before the first sample; each sample then costs CtiPic's
            // own pause plus Cekej(100).
            Rf.Cekej(cek);
            for (i = 0; i < pocet; i++)
            {
                string po = CtiPic(adres);
                Rf.Cekej(100);
                // Int32 parsing keeps a four-digit reply unsigned, so "FFFF" adds 65535, unlike
                // the Int16 averages.
                data += Convert.ToInt32(po, 16);
            }
            // The sum is divided as a double, so a sum of 7 over 2 samples returns 3.5.
            return ((double)data / pocet);
        }
        /// <summary>
        /// S 1. AD. Od 29.7.14 nutno použít, enkoder u ADC vyhodnocuje +/- Chybí zde rozlišení
        /// a data jsou posunuta. 
        /// </summary>
        /// <param name="adres">hardwarová adresa</param>
        /// <param name="pocet">počet průměrování</param>
        /// <param name="cek">čekání v ms na nastavení PIC</param>
        /// <returns></returns>
        public double PrumerPicInt16(String adres, int pocet, int cek)
        {
            int i;
            int data = 0;
            int data1 = 1;
            int data2 = 2;
            string po;
            string[] uuu = new String[pocet];

            // f counts the settle loop in steps of 200 from 100, so cek bounds how many read pairs
            // are tried. With cek 1000, pairs are read at f = 100, 300, 500, 700 and 900, five at
            // most; with cek 100 or less none are read.
            int f = 100;

            Rf.Cekej(500);
            // The loop stops early once two reads taken a Cekej(300) apart agree. data1 and data2
            // start unequal, so the equality test cannot end it before the first pair is read.
            while (f < cek && data2 != data1)
            {
                //nastaveni doby formovani vysledku
                po = CtiPic(adres);
                data1 = Convert.ToInt16(po, 16);
                Rf.Cekej(300);
                po = CtiPic(adres);
                data2 = Convert.ToInt16(po, 16);
                f += 200;
            }
            Rf.Cekej(500);
            for (i = 0; i < pocet; i++)
            {

                po = CtiPic(adres);
                // uuu has one slot per sample.
                uuu[i] = po;
                Rf.Cekej(150);
                // Int16 parsing makes replies above 7FFF negative, for example "FFFE" adds -2.
                data += Convert.ToInt16(po, 16);

            }
            // The sum is divided as a double, so the fraction is kept. pocet 0 gives NaN or
            // infinity.
            return ((double)data / pocet);
        }
        /// <summary>
        /// Averages the hex replies to any command string. Because pocet is a double the result is
        /// floating, and unlike the other averages it is not rounded.
        /// </summary>
        public double PrumerPicPrikaz(string prikaz, double pocet, int cek)
        {
 	        int i;
            int data = 0;
            Rf.Cekej(cek);
            for (i = 0; i < pocet; i++)
            {
                string po = Protokol.SendCommand(prikaz);    
                Rf.Cekej(100);
                data += Convert.ToInt32(po, 16);
            }
            return (data / pocet);
        }
        /// <summary>
        /// U 1 nebo 2 AD. Měření AC převodníku. Zadání konkrétní adresy VSTUP(1AD)/VYSTUP(2AD) a
        /// počet průměrovaných vzorků. Parametr vrací přímé hodnoty z adresy.
        /// </summary>
        /// <param name="adres">hardwarová adresa</param>
        /// <param name="pocet">počet průměrování</param>
        /// <returns></returns>
        public double Prumer(int adeCislo, string adres, double pocet)
        {
            int i;
            int data = 0;
            double vys;
            for (i = 0; i < pocet; i++)
            {
                string po = CtiAde(adeCislo, adres);
                data += Convert.ToInt32(po, 16);
            }
            vys = data / pocet;
            return Math.Round(vys, 5);
        }
        /// <summary>
        /// 1 nebo 2 AD. Od 29.7.14 doplněno. Hodnoty jsou doubly
        /// </summary>
        /// <param name="adeCislo"></param>
        /// <param name="adres"></param>
        /// <param name="pocet"></param>
        /// <returns></returns>
        public double Prumer16(int adeCislo, string adres, double pocet)
        {
            Int32 data = 0;
            for (Int32 i = 0; i < pocet; i++)
            {
                string po = CtiAde(adeCislo, adres);
                data += Convert.ToInt16(po, 16);
                Rf.Cekej(20);
            }
            double vys = data / pocet;
            return Math.Round(vys, 5);
        }


        /// <summary>
        /// 5.1.2023 16uint v DC ABS - pro A mod 
        /// </summary>
        /// <param name="adeCislo"></param>
        /// <param name="adres"></param>
        /// <param name="pocet"></param>
        /// <returns></returns>
        public double PrumerUint(int adeCislo, string adres, double pocet)
        {
            int i;
            double data = 0;
            uint hodn;
            string po;
            for (i = 0; i < pocet; i++)
            {
                po = CtiAde(adeCislo, adres);                
                hodn = Convert.ToUInt32(po, 16);
                // Shifting right by 23 leaves a nonzero value when bit 23 or any higher bit is
                // set; for a six-digit reply that is the 24-bit sign bit.
                hodn >>= 23;
                if (hodn != 0)
                {
                    // Prefixing FF sign-extends a six-digit value to 32 bits: "FFFFFE" becomes
                    // "FFFFFFFE" and parses as -2, while "000010" is left as it is and adds 16.
                    po = "FF" + po;
                }
                data += Convert.ToInt32(po, 16); //Nutno  INT Protože može být -
                Rf.Cekej(10);
            }
            double vys = data / pocet;
            return Math.Round(vys, 5);
        }

        /// <summary>
        /// Address and value are uppercased and joined directly after W1 or W2, with no separator
        /// and no pause afterwards.
        /// </summary>
        public void ZapisPic(String adresaHiLo, string hodnota)
        {
            adresaHiLo = adresaHiLo.ToUpper();
            hodnota = hodnota.ToUpper();
            if (typPristroj == "ACM" ||  typPristroj == "I" || typPristroj == "U")
                slovo = "W1" + adresaHiLo + hodnota;
            else if (typPristroj == "DC" || typPristroj == "ISOL" || typPristroj == "ISOLDC" 
                || typPristroj == "FR" || typPristroj == "SIXDC" || typPristroj == "SIX")
                slovo = "W2" + adresaHiLo + hodnota;
            odpoved = Protokol.SendCommand(slovo);
        }
        public void ZapisPic(int pocet, String adresaHiLo, string hodnota)
        {
            adresaHiLo = adresaHiLo.ToUpper();
            hodnota = hodnota.ToUpper();
            if (typPristroj == "U" || typPristroj == "I" ||  typPristroj == "ACM")
                slovo = "W1" + adresaHiLo + hodnota;
            else if (typPristroj == "DC" || typPristroj == "ISOL" || typPristroj == "ISOLDC"
                || typPristroj == "FR" || typPristroj == "SIXDC" || typPristroj == "SIX")
            {
                if (pocet == 1)
                    slovo = "W1" + adresaHiLo + hodnota;
                else if (pocet == 2)
                    slovo = "W2" + adresaHiLo + hodnota;
            }
            odpoved = Protokol.SendCommand(slovo);
            Rf.Cekej(200);
        }
        /// <summary>
        /// Lowercase w addresses an AD chip. This overload targets the AD in vyberAde and does not
        /// pause.
        /// </summary>
        public void ZapisAde(String adresa, string hodnota)
        {
            adresa = adresa.ToUpper();
            hodnota = hodnota.ToUpper();
            slovo = "w" + vyberAde + adresa + hodnota;
            odpoved = Protokol.SendCommand(slovo);
        }
        /// <summary>
        /// Same write with the AD number given: cisloAde 2 gives "w2" followed by the address and
        /// value, then a Cekej(100).
        /// </summary>
        public void ZapisAde(int cisloAde, string adresa, string hodnota)
        {
            adresa = adresa.ToUpper();
            hodnota = hodnota.ToUpper();
            slovo = "w" + cisloAde +adresa + hodnota;
            odpoved = Protokol.SendCommand(slovo);
            Rf.Cekej(100);
        }
        /// <summary>
        /// Reads a PIC address with R1 or R2 depending on typPristroj, pauses Cekej(10) and returns
        /// the reply, which also stays in odpoved.
        /// </summary>
        public string CtiPic(string adresa)
        {
            adresa = adresa.ToUpper();
            if (typPristroj == "U" || typPristroj == "I" || typPristroj == "ACM")
                slovo = "R1" + adresa;
            else if (typPristroj == "DC" || typPristroj == "ISOL" ||  typPristroj == "ISOLDC"
                || typPristroj == "FR" || typPristroj == "SIXDC" || typPristroj == "SIX")
                slovo = "R2" + adresa; //1013F  - data ADC v PIC
            odpoved = Protokol.SendCommand(slovo);
            Rf.Cekej(10);
            return odpoved;
        }
        /// <summary>
        /// Reads from the AD named by vyberAde with a lowercase r and no pause.
        /// </summary>
        public string CtiAde(string adresa)
        {
            adresa = adresa.ToUpper();
            slovo = "r" + vyberAde + adresa;              //1013F  - čtení z AD
            odpoved = Protokol.SendCommand(slovo);
            return odpoved;
        }
        /// <summary>
        /// Reads from AD cisloAde and pauses Cekej(200) before returning; the averaging loops pay
        /// this pause on every sample.
        /// </summary>
        public string CtiAde(int cisloAde, string adresa)
        {
            adresa = adresa.ToUpper();
            slovo = "r" + cisloAde + adresa;              //1013F  - čtení z AD
            odpoved = Protokol.SendCommand(slovo);
            Rf.Cekej(200);
            return odpoved;
        }
        /// <summary>
        /// Sends the uppercased text itself as the whole command, with no prefix.
        /// </summary>
        public string CtiAd(string adresa)
        {
            adresa = adresa.ToUpper();
            slovo = adresa;              //1013F  - čtení z PIC AD
            odpoved = Protokol.SendCommand(slovo);
            return odpoved;
        }
        /// <summary>
        /// Sends M1 with position and length as two hex digits each: pozice 32 and delka 16 give
        /// "M12010". Values over 255 produce wider fields.
        /// </summary>
        public void ZapisBufDoEeprom(int pozice, int delka)
        {
            String hexPozice = String.Format("{0:X2}", pozice);
            String hexDelka = String.Format("{0:X2}", delka);
            slovo = "M1" + hexPozice + hexDelka;
            odpoved = Protokol.SendCommand(slovo);
        }
        /// <summary>
        /// Sends M2 with four hex digits each for address and value: 0x10 and 300 give
        /// "M20010012C". A negative hodnota formats as eight digits, so -1 becomes FFFFFFFF.
        /// </summary>
        public void ZapisEeprom(uint adresa, int hodnota)
        {
            string hexAdresa;
            string hexHodnota;
            hexAdresa = String.Format("{0:X4}", adresa);
            hexHodnota = String.Format("{0:X4}", hodnota);
            slovo = "M2" + hexAdresa + hexHodnota;
            odpoved = Protokol.SendCommand(slovo);
        }
        /// <summary>
        /// The caller supplies address and value already as hex text; nothing is padded or
        /// uppercased here, and a Cekej(50) follows.
        /// </summary>
        public void ZapisEeprom(string adresa, string hodnota)
        {
            string prikaz;
            prikaz = "M2" + adresa + hodnota;
            odpoved = Protokol.SendCommand(prikaz);
            Rf.Cekej(50);
        }
        /// <summary>
        /// Sends N2 with a four-digit hex address, so 18 becomes "N20012", and returns the raw
        /// reply after a Cekej(100).
        /// </summary>
        public string CtiEeprom16(int adresa)
        {
            string hexAdresa;
            string prikaz;
            hexAdresa = String.Format("{0:X4}", adresa);
            prikaz = "N2" + hexAdresa;
            odpoved = Protokol.SendCommand(prikaz);
            Rf.Cekej(100);

            return odpoved;
        }
        /// <summary>
        /// Sends N1 with a two-digit hex address, so 18 becomes "N112", and returns the raw reply
        /// after a Cekej(100).
        /// </summary>
        public string CtiEeprom8(int adresa)
        {
            string hexAdresa;
            string prikaz;
            hexAdresa = String.Format("{0:X2}", adresa);
            prikaz = "N1" + hexAdresa;
            odpoved = Protokol.SendCommand(prikaz);
            Rf.Cekej(100);

            return odpoved;
        }


        /// <summary>
        /// Sends QS, then pauses for the caller's Cekej value; ZapisDoSix passes 10.
        /// </summary>
        public string ResetPic(int Cekej)
        {            
            slovo = "QS";
            odpoved = Protokol.SendCommand(slovo);
            Rf.Cekej(Cekej);
            return odpoved;
        }

        /// <summary>
        /// Nyní zjišťuje verzi firmwaru.
        /// </summary>
        /// <returns></returns>        
        public string Ident()
        {
            // Returns the raw reply to ID after a Cekej(20).
            slovo = "ID";
            odpoved = Protokol.SendCommand(slovo);
            Rf.Cekej(20);
            return odpoved;
        }
        
        /// <summary>
        /// 13.10.2014 Ošetření správného připojení. USB není schopno určit jaké zařízení
        /// je připojeno. Pouze to co je na stejném portu. Tato funkce detekuje správné připojení
        /// a tím se zamezuje vytvoření špatně upraveného převodníku
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public bool IdentZ(string sid)
        {
            // Sends ID up to five times, with a Cekej(30) before each, and returns true on the
            // first reply equal to sid. It never returns false: after five mismatches it throws
            // ComunicationException, naming SIXISOL DC when sid is "06OK" and obecny otherwise.
            slovo = "ID";
            for (Int32 i = 0; i < 5; i++)
            {
                Rf.Cekej(30);
                odpoved = Protokol.SendCommand(slovo);
                if (odpoved == sid)
                    return true;      
            }
            string nazev = "obecny";
             switch (sid)
            {
                case "06OK":
                    nazev = "SIXISOL DC";
                    break;                
            }
            
           throw new ComunicationException("Není připojen převodník " + nazev + "!");
        }
        
        public string Verze()
        {
            // Sends VR with a pause of 100 before it and 200 after it, then returns the reply.
            Rf.Cekej(100);
            slovo = "VR";
            odpoved = Protokol.SendCommand(slovo);
            Rf.Cekej(200);
            return odpoved;
        }

        public void ZapisPicDoEeprom()
        {
            // A failure of the store command reaches the caller.
            try
            {
                slovo = "mz";
                odpoved = Protokol.SendCommand(slovo);
                Rf.Cekej(200);
            }
            catch
            { throw; }
        }
        #endregion
 #region ovládání AD
        public void set(string nazev)
        {
            string adresa = " ";
            string hodnota = "";
            int bit = 0;
            vyberAdresy(nazev, ref adresa, ref bit);
            CtiPic(adresa);
            // Parses the field odpoved that CtiPic has just filled, not a return value.
            Int32 d = Convert.ToInt32(odpoved, 16);

            if (typPristroj == "U" || typPristroj == "I" || typPristroj =="ACM")
            {
                d = Konstanty.setbit(d, bit);
                hodnota = String.Format("{0:X2}", d);
            }
            if (typPristroj == "DC" || typPristroj == "ISOL" || typPristroj == "ISOLDC"
                || typPristroj == "FR" || typPristroj == "SIXDC" || typPristroj == "SIX")
            {
                d = KonstantyDc.setbit(d, bit);
                hodnota = String.Format("{0:X4}", d);
            }
            ZapisPic(adresa, hodnota);
        }

 public void reset(string nazev)
        {
            // Same sequence as set, but the bit is cleared through the family's resetbit.
            string adresa = " ";
            string hodnota = "";
            int bit = 0;
            vyberAdresy(nazev, ref adresa, ref bit);
            CtiPic(adresa);
            
            Int32 d = System.Convert.ToInt32(odpoved, 16);
            if (typPristroj == "U" || typPristroj == "I" || typPristroj == "ACM")
            {
                d = Konstanty.resetbit(d, bit);
                hodnota = String.Format("{0:X2}", d);
            }
            if (typPristroj == "DC" || typPristroj == "ISOL" || typPristroj == "ISOLDC"
                || typPristroj == "FR" || typPristroj == "SIXDC" || typPristroj == "SIX")
            {
                d = KonstantyDc.resetbit(d, bit);
                hodnota = String.Format("{0:X4}", d);
            }
            ZapisPic(adresa, hodnota);
        }
        public int ctiBit(string nazev)
        {
            // Returns 1 if the named bit is set and 0 otherwise. With a reply of 0x0A, bit 1 masks
            // 2 & 10 = 2 and returns 1, while bit 2 masks 4 & 10 = 0 and returns 0.
            string adresa = " ";
            int bit = 0;
            int d;
            int n = 1;
            vyberAdresy(nazev, ref adresa, ref bit);
            CtiPic(adresa);
            d = System.Convert.ToInt32(odpoved, 16);
            n =n<< bit;
            n = d & n;
            if (n != 0) n = 1;
            return n;
        }

       private void vyberAdresy(String nazev, ref String adresa, ref int bit)
        {
            if (typPristroj == "U" || typPristroj == "I" || typPristroj == "ACM")
            {
                switch (nazev)		//Adresa s hodnotami rozsahu
                {
                    case "proud":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 0;
                        break;
                    case "napeti":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 1;
                        break;
                    case "ref":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 2;
                        break;
                    case "dod":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 3;
                        break;
                    case "pos":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 4;
                        break;
                    case "poli":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 5;
                        break;
                    case "poli2":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 6;
                        break;
                    case "poli3":
                        adresa = Konstanty.adrRozsahBits;
                        bit = 7;
                        break;
                }
                switch (nazev)		//Adresa s hodnotami typu bity
                {
                    case "PW":
                        adresa = Konstanty.adrTypBits;
                        bit = 0;
                        break;
                    case "I":
                        adresa = Konstanty.adrTypBits;
                        bit = 1;
                        break;
                    case "U":
                        adresa = Konstanty.adrTypBits;
                        bit = 2;
                        break;
                    case "FR":
                        adresa = Konstanty.adrTypBits;
                        bit = 3;
                        break;
                    case "PH":
                        adresa = Konstanty.adrTypBits;
                        bit = 4;
                        break;
                    case "Q":
                        adresa = Konstanty.adrTypBits;
                        bit = 5;
                        break;
                    case "S2":
                        adresa = Konstanty.adrTypBits;
                        bit = 6;
                        break;
                    case "S3":
                        adresa = Konstanty.adrTypBits;
                        bit = 7;
                        break;
                }
                //hodnoty ukládaneé do EPROMKY.
                switch (nazev)		//Adresa s hodnotami uloženými v EEPROM
                {
                    case "F":
                        adresa = Konstanty.adrFlagBits;
                        bit = 0;
                        break;
                    case "rx":
                        adresa = Konstanty.adrFlagBits;
                        bit = 1;
                        break;
                    case "minvstup":
                        adresa = Konstanty.adrFlagBits;
                        bit = 2;
                        break;
                    case "mr":
                        adresa = Konstanty.adrFlagBits;
                        bit = 3;
                        break;
                    case "neg":
                        adresa = Konstanty.adrFlagBits;
                        bit = 4;
                        break;
                    case "nem":
                        adresa = Konstanty.adrFlagBits;
                        bit = 5;
                        break;
                    case "minu":
                        adresa = Konstanty.adrFlagBits;
                        bit = 6;
                        break;
                    case "mini":
                        adresa = Konstanty.adrFlagBits;
                        bit = 7;
                        break;
                }
            }

            if (typPristroj == "DC" || typPristroj == "ISOL" || typPristroj == "ISOLDC"
                || typPristroj == "FR" || typPristroj == "SIXDC" || typPristroj == "SIX")
            {
                // The DC family uses sixteen names for bits 0 to 15 of the single register
                // adrStavBit, which matches the four-digit words that set and reset write for
                // these types.
                switch (nazev)		//Adresa s hodnotami uloženými v EEPROM
                {
                    case "kladI":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 0;
                        break;
                    case "negI":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 1;
                        break;
                    case "revI":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 2;
                        break;
                    case "abs":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 3;
                        break;
                    case "symI":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 4;
                        break;
                    case "kladO":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 5;
                        break;
                    case "negO":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 6;
                        break;
                    case "revO":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 7;
                        break;
                    case "symO":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 8;
                        break;
                    case "U":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 9;
                        break;
                    case "I":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 10;
                        break;
                    case "nemer":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 11;
                        break;
                    case "filtr":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 12;
                        break;
                    case "prep":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 13;
                        break;
                    case "rucRozsah":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 14;
                        break;
                    case "outUni":
                        adresa = KonstantyDc.adrStavBit;
                        bit = 15;
                        break;
                }
            }
        }
        #endregion
        #region Výpočty pro kalibraci
        /// <summary>
        /// Classifies the input range into exactly one mode flag in KonstantyDc from the sign and
        /// order of the ends, with abs taking priority. When both ends are equal and nonzero, no
        /// branch matches and the flags stay as they were.
        /// </summary>
        public void VypVstupGain(double vstupHi, double vstupLo)
        {
            // The tests run in order, and an end at zero counts as unipolar rather than symmetric:
            // lo 0 and hi 10 set KladVstup, lo 10 and hi 0 set RevKladVstup, while lo -5 and hi 5
            // pass all four unipolar tests and set SymVstup.
            double mini = vstupLo;
            double maxi = vstupHi;
            //uni převodník bipol a abs
            if (KonstantyDc.AbsVstup)
            {
                // Abs mode clears the five range flags, leaves AbsVstup itself set and does not
                // look at the range ends.
                KonstantyDc.SymVstup = false;
                KonstantyDc.KladVstup = false;
                KonstantyDc.ZapVstup = false;
                KonstantyDc.RevKladVstup = false;
                KonstantyDc.RevZapVstup = false;
            }
            else
            {
                //klad --> 0 --> klad
                if (mini >= 0 && maxi > mini)
                {
                    KonstantyDc.SymVstup = false;
                    KonstantyDc.KladVstup = true;
                    KonstantyDc.ZapVstup = false;
                    KonstantyDc.RevKladVstup = false;
                    KonstantyDc.RevZapVstup = false;
                }
                //zap --> 0 --> klad
                else if (mini < maxi && maxi <= 0)
                {
                    KonstantyDc.SymVstup = false;
                    KonstantyDc.KladVstup = false;
                    KonstantyDc.ZapVstup = true;
                    KonstantyDc.RevKladVstup = false;
                    KonstantyDc.RevZapVstup = false;
                }
                //klad --> 0 --> zap
                else if (mini > maxi && maxi >= 0)
                {
                    KonstantyDc.SymVstup = false;
                    KonstantyDc.KladVstup = false;
                    KonstantyDc.ZapVstup = false;
                    KonstantyDc.RevKladVstup = true;
                    KonstantyDc.RevZapVstup = false;
                }
                // zap --> 0 --> zap
                else if (mini <= 0 && maxi < mini)
                {
                    KonstantyDc.SymVstup = false;
                    KonstantyDc.KladVstup = false;
                    KonstantyDc.ZapVstup = false;
                    KonstantyDc.RevKladVstup = false;
                    KonstantyDc.RevZapVstup = true;
                }
                //klad --> 0 --> -zap
                else if ((mini < 0 && maxi > 0) || (mini > 0 && maxi < 0))
                {
                    // Reached only when the ends have strictly opposite signs. Two zero ends, like
                    // equal ends, fail every test and leave the flags unchanged.
                    KonstantyDc.SymVstup = true;
                    KonstantyDc.KladVstup = false;
                    KonstantyDc.ZapVstup = false;
                    KonstantyDc.RevKladVstup = false;
                    KonstantyDc.RevZapVstup = false;
                }
            }
        }

        public void VypocetVystup(double vystupHi, double vystupLo)
        {
            // Sets one of the five KonstantyDc output flags by the same sign-and-order rules,
            // testing the symmetric case first, with no abs mode. For example, lo -10 and hi 0 set
            // ZapVystup, while lo 0 and hi -10 set RevZapVystup.
            double mini = vystupLo;
            double maxi = vystupHi;
            if ((mini < 0 && maxi > 0) || (mini > 0 && maxi < 0))
            {
                KonstantyDc.SymVystup = true;
                KonstantyDc.KladVystup = false;
                KonstantyDc.ZapVystup = false;
                KonstantyDc.RevKladVystup = false;
                KonstantyDc.RevZapVystup = false;
            }
            //klad --> 0 --> klad
            else if (mini >= 0 && maxi > mini)
            {
                KonstantyDc.SymVystup = false;
                KonstantyDc.KladVystup = true;
                KonstantyDc.ZapVystup = false;
                KonstantyDc.RevKladVystup = false;
                KonstantyDc.RevZapVystup = false;
            }
            //zap --> 0 --> klad
            else if (mini < maxi && maxi <= 0)
            {
                KonstantyDc.SymVystup = false;
                KonstantyDc.KladVystup = false;
                KonstantyDc.ZapVystup = true;
                KonstantyDc.RevKladVystup = false;
                KonstantyDc.RevZapVystup = false;
            }
            //klad --> 0 --> zap
            else if (mini > maxi && maxi >= 0)
            {
                KonstantyDc.SymVystup = false;
                KonstantyDc.KladVystup = false;
                KonstantyDc.ZapVystup = false;
                KonstantyDc.RevKladVystup = true;
                KonstantyDc.RevZapVystup = false;
            }
            // zap --> 0 --> zap
            else if (mini <= 0 && maxi < mini)
            {
                KonstantyDc.SymVystup = false;
                KonstantyDc.KladVystup = false;
                KonstantyDc.ZapVystup = false;
                KonstantyDc.RevKladVystup = false;
                KonstantyDc.RevZapVystup = true;
            }
        }
        
        #endregion
        #region S-IX
        public void DejDAdata(double[] sixDa_UI, double[] chIn)
        {
            // Index 0 is the low end and index 1 the high end in both arrays.
            double inHi = sixDa_UI[1];
            double inLo = sixDa_UI[0];
            double dINhi = chIn[1];
            double dINlo = chIn[0];
            double dStred;
            if (KonstantyDc.KladVystup || KonstantyDc.RevKladVystup)
            {
                // For positive output modes the window runs from 10% of the half-range above the
                // midpoint up to inHi, and for negative modes from inLo up to 10% below the
                // midpoint. With inLo 0 and inHi 1000 the midpoint is 500, giving 550..1000 or
                // 0..450. If no output flag is set, daOut keeps its previous values.
                dStred = ((inHi - inLo) / 2) + inLo;
                daOut.Min = (int)(dStred + (inHi - dStred) * 0.1);
                daOut.Max = (int)(inHi);
            }
            else if (KonstantyDc.ZapVystup || KonstantyDc.RevZapVystup)
            {
                daOut.Min = (int)inLo;
                dStred = ((inHi - inLo) / 2) + inLo;
                daOut.Max = (int)(dStred - (inHi - dStred) * 0.1);
            }
            else if (KonstantyDc.SymVystup)
            {
                daOut.Min = (int)inLo;
                daOut.Max = (int)inHi;
            }
            // Line through (inLo, chIn[0]) and (inHi, chIn[1]): mapping 0 to 4 and 1000 to 20
            // gives kq_k 0.016 and kq_q 20 - 16 = 4. Equal inHi and inLo give an infinite or NaN
            // slope.
            kq_k = (dINhi - dINlo) / (inHi - inLo);
            kq_q = dINhi - kq_k * inHi;
        }
        #endregion

        #region PŘEVODY
        private double Out2Pwm(double _out, int _min, int _max)
        {
            // Inverts out = Zmerkq[0] * pwm + Zmerkq[1], then clamps the result to [_min, _max].
            // With slope 0.5 and offset 1, an output of 11 gives 20, while -3 gives -8 and is
            // clamped to 0 when _min is 0.
            double vystupPlusBase = _out - Zmerkq[1];                      //zarovnání zmeřených hodnot na 0
            double koef = vystupPlusBase / Zmerkq[0];
            if (koef > _max)
                koef = _max;
            if (koef < _min)
                koef = _min;
            return koef;
        }
        /// <summary>
        /// [Volt] --> [bity]
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private double In2Digi(double input)
        {
            double vyst;
            // Linear map with KIn as slope and QIn as offset; in abs mode ZapisDoSix subtracts QIn
            // again afterwards.
            vyst = KonstantyDc.KIn * input + KonstantyDc.QIn;
            return vyst;
        }



        public void ZapisDoSix(double[] vystup, double konst)
        {
            // Needs the KonstantyDc flags, Zmerkq and KalVal to be set first. Limits are the range
            // ends scaled by 1.1 or 0.9, so in positive mode vystup {2, 10} with konst 1 converts
            // 11 for mezMax and 1.8 for mezMin. Out2Pwm clamps each to 0..65535, so it fits in
            // four hex digits.
            if (KonstantyDc.KladVystup)
            {
                KonstantyDc.mezMax = (int)Out2Pwm(vystup[1] * 1.1 * konst, 0, 65535);
                // A zero low end would stay zero after scaling by 0.9, so the low limit is taken
                // at minus 1% of the high end instead: vystup {0, 10} converts -0.1.
                if (vystup[0] != 0)
                    KonstantyDc.mezMin = (int)Out2Pwm(vystup[0] * 0.9 * konst, 0, 65535);
                else KonstantyDc.mezMin = (int)Out2Pwm(-vystup[1] / 100 * konst, 0, 65535); 
            }      
            else if (KonstantyDc.RevKladVystup)
            {
                KonstantyDc.mezMax = (int)Out2Pwm(vystup[0] * 1.1 * konst, 0, 65535);
                KonstantyDc.mezMin = (int)Out2Pwm(vystup[1] * 0.9 * konst, 0, 65535);
            }
            else if (KonstantyDc.ZapVystup)
            {
                KonstantyDc.mezMax = (int)Out2Pwm(vystup[1] * 0.9 * konst, 0, 65535);
                KonstantyDc.mezMin = (int)Out2Pwm(vystup[0] * 1.1 * konst, 0, 65535);
                
            }
            else if (KonstantyDc.RevZapVystup)
            {
                KonstantyDc.mezMax = (int)Out2Pwm(vystup[0] * 0.9 * konst, 0, 65535);
                KonstantyDc.mezMin = (int)Out2Pwm(vystup[1] * 1.1 * konst, 0, 65535);
            }
            else if (KonstantyDc.SymVystup)
            {
                KonstantyDc.mezMax = (int)Out2Pwm(vystup[1] * 1.1 * konst, 0, 65535);
                KonstantyDc.mezMin = (int)Out2Pwm(vystup[0] * 1.1 * konst, 0, 65535);
            }
            try
            {
                // inHi comes from RngL and inLo from RngH. The slope (outHi - outLo) / (inLo -
                // inHi) with offset outHi - k * inLo maps RngL to outLo and RngH to outHi. With
                // KIn 1, QIn 0, RngL 0, RngH 10 and outputs 0 and 1000, koeficient is 100 and
                // posun is 0.
                double inHi = In2Digi(KalVal.RngL);
                double inLo = In2Digi(KalVal.RngH);
                //odebrání  kladných 2500 (0..2500 --> -2500..0) 
                if (KonstantyDc.AbsVstup)
                {
                    // Subtracting QIn leaves the input ends as KIn * value alone, without the
                    // offset.
                    inHi -= KonstantyDc.QIn;
                    inLo -= KonstantyDc.QIn;
                }
                //zjištění nového koeficínetu k  

                double outLo = Out2Pwm(vystup[0] * konst, 0, 65535);
                double outHi = Out2Pwm(vystup[1] * konst, 0, 65535);
                double koeficient = (outHi - outLo) / (inLo - inHi);
                //zjištění posunu q
                double posun = outHi - koeficient * inLo;
                // The filtr bit is cleared before the new coefficients are written, and set again
                // further down only when bSixFiltr is true.
                reset("filtr");
                #region KOEFICIENT
                // The conversion fills KonstantyDc.slovoLo and slovoHi, which go to the low and
                // then the high coefficient address.
                KonstantyDc.ConvertFloatToHexStringInt16(koeficient);
                ZapisPic(KonstantyDc.adrKLo, KonstantyDc.slovoLo);
                ZapisPic(KonstantyDc.adrKHi, KonstantyDc.slovoHi);
                #endregion
                // This conversion's slovoLo and slovoHi are sent by the posun writes below, after
                // the try block. If anything in the try throws, it reaches the caller, and nothing
                // more is written, stored or reset.
                KonstantyDc.ConvertFloatToHexStringInt16(posun);
            }
            catch
            { throw; }
            #region POSUN
            ZapisPic(KonstantyDc.adrPosunLo, KonstantyDc.slovoLo);
            ZapisPic(KonstantyDc.adrPosunHi, KonstantyDc.slovoHi);
            #endregion
            #region DĚLENÍ
            // Limits are written as four hex digits; the 0..65535 clamp in Out2Pwm keeps them
            // within that width.
            ZapisPic(KonstantyDc.adrMezHi, String.Format("{0:X4}", KonstantyDc.mezMin));
            ZapisPic(KonstantyDc.adrMezLo, String.Format("{0:X4}", KonstantyDc.mezMax));
            #endregion
                // set only turns bits on, so a mode bit already set in adrStavBit before this call
                // stays set; only filtr was cleared above.
                if (KonstantyDc.KladVstup || KonstantyDc.RevKladVstup)
                    set("kladI");
                if (KonstantyDc.ZapVstup || KonstantyDc.RevZapVstup)
                    set("negI");
                if (KonstantyDc.RevKladVstup || KonstantyDc.RevZapVstup)
                    set("revI");
                if (KonstantyDc.AbsVstup)
                {
                    set("abs");
                    // In abs mode the rounded QIn is also written to adrAbs. Int16 formatting
                    // gives four digits even for negatives, so -1 becomes FFFF, and
                    // Convert.ToInt16 throws OverflowException outside the 16-bit signed range.
                    ZapisPic(KonstantyDc.adrAbs, String.Format("{0:X4}", Convert.ToInt16(Math.Round(KonstantyDc.QIn,0))));  
                }
                if (KonstantyDc.SymVstup)
                    set("symI");
                if (KonstantyDc.KladVystup || KonstantyDc.RevKladVystup)
                    set("kladO");
                if (KonstantyDc.ZapVystup || KonstantyDc.RevZapVystup)
                    set("negO");
                if (KonstantyDc.RevKladVystup || KonstantyDc.RevZapVystup)
                    set("revO");
                if (KonstantyDc.SymVystup)
                    set("symO");
                if (KalVal.Typ == " V")
                    set("U");
                else if (KalVal.Typ == "mA")
                    set("I");
                ZapisPic(KonstantyDc.adrRadFirSix, String.Format("{0:X4}", this.FiltrRad));
                if (bSixFiltr)
                {
                    set("filtr");                
                }              
                // The EEPROM store and the reset come last, after every value and bit has been
                // written.
                ZapisPicDoEeprom();
                ResetPic(10);            
        }
        #endregion
    }
}
