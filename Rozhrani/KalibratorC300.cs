/*
 * Drives a C300 voltage and current source over a serial port, and in a second class runs a
 * relay-switched calibration of a measured input. KalC300 turns each property set into a text
 * command for Send, which writes a line and requires an "OK" reply, then caches the value it set;
 * range commands go out only when the range changes. The usual order is voltage, current, phase
 * shift, frequency, and then a six-flag STB_ command that switches the outputs. typKal is chosen
 * by NastavU, NastavI or SelOut before ZapisHodnotu or StartCalibration use it. FceKalRele routes
 * a Kalibrator_uC through relay commands, waits for readings to settle and derives offset and gain
 * from readings taken at KalMax and KalMin.
 */
using System;
using System.IO.Ports;
using Komunikace;
using System.Threading;
using System.Windows.Forms;
using FceC;

namespace Rozhrani
{
    //*****************************************************************
    public class KalC300 : IKalibrator
    {
        /// <summary>
        /// Last frequency accepted by the Frekvence setter, rounded to three decimals; it stays
        /// unchanged while SynchroOn makes the setter send FN_ instead.
        /// </summary>
        private double frekvence;
        /// <summary>
        /// Unit read by ZapisHodnotu: mV divides a voltage by 1000 and mA divides a current by 1000
        /// before sending. NastavU sets it to V, and NastavI sets it to mA or A.
        /// </summary>
        public JednotkyPolozek jednota_m;
        public enum JednotkyPolozek
        {
            mA = 1,
            A = 2,
            mV = 3,
            V = 4
        }

        /// <summary>
        /// Selected quantity, "U" or "I", set by NastavU, NastavI and SelOut. ZapisHodnotu,
        /// StartCalibration and ZapniKalHned pick their branch from it, and while it is still null
        /// neither branch runs.
        /// </summary>
        private string typKal;
        public string GetJednotky()
        {
            return jednota_m.ToString();
        }
        private double fazPosun;

        /// <summary>
        /// Port wrapper whose inner _port carries all traffic; Send and ReadC300Response write
        /// CRLF-terminated lines on it and read one line back.
        /// </summary>
        public Port calp = new Port();
        private double napetiC = 0;
        private int? napetiRange = null;                    // Rozsah napeti kalibratoru (napetiRange = 1 až 4)
        private double proudC = 0;
        /// <summary>
        /// Current range 1–4 last sent with RI_; it is null until the first Proud set, so that
        /// first set always sends the range command.
        /// </summary>
        private int? proudRange = null;
        private Rozhrfce Rf = new Rozhrfce();
        public bool PortOK;
        /// <summary>
        /// The Napeti setter divides the voltage by this before sending, while the getter keeps
        /// returning the undivided value.
        /// </summary>
        public double UsKonst = 1.0;                        // konstanta pro korekci feritů v C300
        private double maxU = 500;                          // maximální napětí na kalibratoru
        private double maxI = 100;                          
        private bool hiVolt;

        private double minFr = 40;                          // Minimální frekvence zdroje U a I
        private double maxFr = 500;                         // Maximální -"-
        public bool KalBtn0 = true;
        private string onOff;
        private bool current1;
        private bool voltage2;
        private bool current2;
        private bool voltage3;
        private bool current3;
        private bool kalibOn;
        private bool synchroOn;
        private double faze;
        private string portHlValue;

        /// <summary>
        /// Sets the port name and then immediately configures the port and tries to open it; a
        /// failed open leaves PortOK false and does not throw.
        /// </summary>
        public KalC300(string port_name)
        {
            calp._port.PortName = port_name;
            SetPortCal();
        }

        public bool HiVolt
        {
            get => hiVolt;
            set => hiVolt = value;
        }

        public double MaxKalU
        {
            get { return maxU; }
        }

        public double MaxKalI
        {
            get { return maxI; }
        }
        ///<summary>
        ///Typ kalibratoru.
        ///</summary>
        ///<returns>
        ///Typ kalibratoru als string.
        ///</returns>
        public string CalibratorType()
        {
            return "C300";
        }
        /// <summary>
        /// Nastaví port COM
        /// </summary>
        /// <param name="ss"></param>
        public void SetPortName(string ss)
        {
            calp.PortName = ss;
        }
        public bool IsOpen
        {
            get { return calp._port.IsOpen; }
        }

        public string OnOff { get => onOff; private set => onOff = value; }

        /// <summary>
        /// Sends the fixed query "SOF_" and returns the next line read, or the serial port throws
        /// TimeoutException if no line arrives within the 300 ms read timeout set in SetPortCal.
        /// </summary>
        public string ReadC300Response(string co)
        {
            calp._port.WriteLine("SOF_");
            return calp._port.ReadLine();
        }

        public bool PortOpenOk
        {
            get { return calp._port.IsOpen; }
        }

        // Logické kanály kalibratoru
        public bool Current1 { get => current1; set => current1 = value; }
        public bool Voltage2 { get => voltage2; set => voltage2 = value; }
        public bool Current2 { get => current2; set => current2 = value; }
        public bool Voltage3 { get => voltage3; set => voltage3 = value; }
        public bool Current3 { get => current3; set => current3 = value; }
        public bool KalibOn { get => kalibOn; set => kalibOn = value; }          // TRUE ZAPNI, FALSE VYPNI
        public bool SynchroOn { get => synchroOn; set => synchroOn = value; }
        // Napetí, proud a fáze kalibratoru
        public double Faze { get => faze; set => faze = value; }
        public string portHl { get => portHlValue; private set => portHlValue = value; }
        // Definování Portu na kal C300
        public void SetPortCal()
        {
            // Clears portHl and PortOK, then applies settings only while the port is closed: 57600
            // through BaudRychlost, 8 data bits, no parity, one stop bit, RTS handshake, CRLF
            // lines, and 300 ms read and 20 ms write timeouts. Any exception from Open is
            // swallowed, so callers must check PortOK or PortOpenOk.
            portHl = "";
            PortOK = false;
            if (calp._port.IsOpen == false)
            {

                calp.BaudRychlost = 57600;
                calp._port.Parity = Parity.None;
                calp._port.DataBits = 8;
                calp._port.StopBits = StopBits.One;
                calp._port.Handshake = Handshake.RequestToSend;
                calp._port.NewLine = "\r\n";
                calp._port.ReadTimeout = 300;
                calp._port.WriteTimeout = 20;

                calp._port.Close();
                try
                {
                    calp._port.Open();
                    PortOK = true;
                }
                catch
                {
                }
            }
        }

        public void Vstup0()
        {
            TurnOffOutput();
        }

        // Uzavře port na kalibratoru
        public void ClosePort()
        {
            portHl = "";
            calp._port.Close();
        }

        // Reset kalibratoru
        public void Reset()
        {
            // RST_ goes through Send, so it too needs an "OK" reply and throws without one.
            Send("RST_");
        }

        // Frekvence
        public double Frekvence
        {
            get { return frekvence; }
            set
            {
                // While synchronisation is on, every set sends FN_ and ignores value, leaving
                // frekvence untouched.
                if (SynchroOn)
                    Send("FN_");
                else
                {
                    // The 40–500 Hz check against minFr and maxFr runs only when the value differs
                    // from the stored one, so repeating the current value is sent without that
                    // check.
                    if (frekvence != value)
                    {
                        if (value < minFr || value > maxFr)
                        {
                            throw new ArgumentOutOfRangeException("Rozsah frekvence může být mezi 45 a 500 Hz");
                        }
                    }
                    // Three decimals, with any decimal comma turned into a dot, so 50 becomes
                    // "FR_50.000"; the 200 ms wait follows only after the command was
                    // acknowledged.
                    Send("FR_" + value.ToString("#0.000").Replace(',', '.'));
                    frekvence = Math.Round(value, 3);
                    Rf.Cekej(200);
                }
            }

        }
        // Napětí (do 500V)
        ///<summary>
        ///Napeti kalibratoru.
        ///</summary>
        ///<param name="value">Hodnota napětí.</param>
        public double Napeti
        {
            get { return napetiC; }
            set
            {
                int napetiNew;
                // Picks the smallest of four ranges that holds value: up to 60 V is 1, up to 130 V
                // is 2, up to 250 V is 3 and up to 500 V is 4. Above 500 it throws before anything
                // is sent, and negative values fall into range 1.
                if (value <= 60.0)
                {
                    napetiNew = 1;
                }
                else if (value <= 130.0)
                {
                    napetiNew = 2;
                }
                else if (value <= 250.0)
                {
                    napetiNew = 3;
                }
                else if (value <= 500.0)
                {
                    napetiNew = 4;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Maximální napětí je 500V");
                }
                // The range command goes out only on a change, cached in napetiRange: 100 V after
                // 80 V sends only U_, while 100 V after 50 V sends RU_2,2,2 first.
                if (napetiRange != napetiNew)
                {
                    Send(string.Format("RU_{0},{0},{0}", napetiNew));
                    napetiRange = napetiNew;
                }
                // The same value goes to all three phases, divided by UsKonst and written with
                // four decimals: 100 V with UsKonst 1.0 sends "U_100.0000,100.0000,100.0000".
                Send(string.Format("U_{0},{0},{0}", (value / UsKonst).ToString("#0.0000").Replace(',', '.')));
                napetiC = Math.Round(value, 4);

            }
        }

        // Proud (do 100A)
        public double Proud
        {
            get { return proudC; }
            set
            {
                int proudNew;
                // Same range scheme as Napeti but in amperes: up to 0.5 A is 1, up to 6 A is 2, up
                // to 20 A is 3 and up to 100 A is 4, and anything above throws. Callers holding mA
                // divide first, as NastavI and ZapisHodnotu do.
                if (value <= 0.5)
                {
                    proudNew = 1;
                }
                else if (value <= 6.0)
                {
                    proudNew = 2;
                }
                else if (value <= 20.0)
                {
                    proudNew = 3;
                }
                else if (value <= 100.0)
                {
                    proudNew = 4;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Maximální proud je 100A");
                }
                if (proudRange != proudNew)
                {
                    Send(string.Format("RI_{0},{0},{0}", proudNew));

                    proudRange = proudNew;

                }
                // Unlike voltage, current gets no UsKonst correction.
                Send(string.Format("I_{0},{0},{0}", value.ToString("#0.0000").Replace(',', '.')));
                proudC = Math.Round(value, 4);

            }
        }
        public double FazPosun
        {
            get { return fazPosun; }
            set
            {
                // The same shift goes to all three phases, followed by fixed 120.00 and -120.00
                // fields; 60 gives "FA_60.00,60.00,60.00,120.00,-120.00".
                Send(string.Format("FA_{0},{0},{0},120.00,-120.00", value.ToString("#####0.00").Replace(',', '.')));
                fazPosun = Math.Round(value, 2);
            }
        }

        // Vypnutí zdroje U/I
        public void TurnOffOutput()
        {
            // All six flags set to 1 put every voltage and current output in standby; KalBtn0 true
            // is what GetSTBY reports as standby.
            Send("STB_1,1,1,1,1,1");
            KalBtn0 = true;
        }
        // Zapnutí zdroje U/I
        public void EnableCalibration(bool[] STB_UI)
        {
            // STB_UI needs at least six entries, where true means that output is switched on;
            // KalibOn is set only after Send was acknowledged.
            PrepocetOnOff(STB_UI);
            Send(OnOff);
            KalBtn0 = false;
            KalibOn = true;
        }

        // Získání hodnoty U ze zdroje C300
        public double GetU()
        {
            // Returns the cached value, not a reading from the instrument.
            return napetiC;
        }

        // Získání hodnoty I ze zdroje C300
        public double GetI()
        {
            // Cached current converted from A to mA, so 0.25 A gives 250.
            return (proudC * 1000);
        }
        public void Send(string data)
        {
            string odpoved = "";
            int i = 0;
            // Sends the command up to four times until the reply line equals "OK"; a failed write
            // or read within an attempt waits 100 ms before the next one. After four attempts
            // without OK it throws ComunicationException naming the command and the last reply,
            // which is empty if nothing arrived. A closed port throws at once without writing.
            if (PortOpenOk)
            {
                try
                {
                    do
                    {
                        if (i > 3)
                        {
                            calp._port.WriteLine(data);
                            odpoved = calp._port.ReadLine();
                        }
                        else
                        {
                            try
                            {
                                calp._port.WriteLine(data);
                                odpoved = calp._port.ReadLine();
                            }
                            catch
                            {
                                Rf.Cekej(100);
                            }
                        }
                        i++;
                    }
                    while (odpoved != "OK" && i < 4);
                    if (odpoved != "OK")
                        throw new ComunicationException("Odpověď na příkaz " + data + " byla " + odpoved);
                }
                catch (TimeoutException)
                {
                    throw new ComunicationException("chyba komunikace s C300");
                }
            }
            else
                throw new ComunicationException("Port Close, Uzivatel nastavi");
        }

        // Zapne kalibrátor v módu 1F nastavením napětí, proudu, posunu fáze a frekvence (0 = synchronizace).
        public void EnableOnePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
            // Order is voltage, current, phase, frequency, then outputs. Fr 0 turns SynchroOn on,
            // so the Frekvence setter sends FN_ and skips the range check, and SynchroOn stays on
            // afterwards until NastavFr clears it.
            Napeti = U;
            Proud = I;
            PrepocetFaze(posun, druhPosun, LC);
            if (Fr == 0)
                SynchroOn = true;
            Frekvence = Fr;
            string s_onoff;
            if (U == 0)
                s_onoff = "STB_1,1,1,0,1,1";
            else if (I == 0)
                s_onoff = "STB_0,1,1,1,1,1";
            else
                s_onoff = "STB_0,1,1,0,1,1";
            Send(s_onoff);
        }

        // Zapne kalibrátor v módu 1F3 nastavením napětí, proudu, posunu fáze a frekvence (0 = synchronizace).
        public void EnableThreePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
            Napeti = U;
            Proud = I;
            PrepocetFaze(posun, druhPosun, LC);
            if (Fr == 0)
                SynchroOn = true;
            Frekvence = Fr;
            string s_onoff;
            // Unlike EnableOnePhase, with both values nonzero it enables all three voltages but
            // only current 1, and it then waits 3 s.
            if (U == 0)
                s_onoff = "STB_1,1,1,0,1,1";
            else if (I == 0)
                s_onoff = "STB_0,1,1,1,1,1";
            else
                s_onoff = "STB_0,0,0,0,1,1";
            Send(s_onoff);
            Rf.Cekej(3000);
        }

        // Zapne kalibrátor v módu 2F nastavením napětí, proudu, posunu fáze a frekvence (0 = synchronizace).
        public void PowerOnTwoPhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
            Napeti = U;
            Proud = I;
            PrepocetFaze(posun, druhPosun, LC);
            if (Fr == 0)
                SynchroOn = true;
            Frekvence = Fr;
            string s_onoff;
            if (U == 0)
                s_onoff = "STB_1,1,1,0,1,0";
            else if (I == 0)
                s_onoff = "STB_0,0,0,1,1,1";
            else
                s_onoff = "STB_0,0,0,0,1,0";
            Send(s_onoff);
            Rf.Cekej(3000);
        }

        public void PowerOnThreePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
            Napeti = U;
            Proud = I;
            PrepocetFaze(posun, druhPosun, LC);
            if (Fr == 0)
                SynchroOn = true;
            Frekvence = Fr;
            string s_onoff;
            // Same as PowerOnTwoPhase but current 2 is included, so with both values nonzero all
            // six outputs are enabled.
            if (U == 0)
                s_onoff = "STB_1,1,1,0,0,0";
            else if (I == 0)
                s_onoff = "STB_0,0,0,1,1,1";
            else
                s_onoff = "STB_0,0,0,0,0,0";
            Send(s_onoff);
            Rf.Cekej(3000);
        }


        // Zapni pouze jeden kanal (1,2,3)
        public void ZapniKanal(int kanal, double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
            string s_onoff = ""; ;
            Napeti = U;
            Proud = I;
            PrepocetFaze(posun, druhPosun, LC);
            if (Fr == 0)
                SynchroOn = true;
            Frekvence = Fr;
            // Channel n enables voltage n together with current n; a kanal outside 1–3 leaves the
            // command string empty.
            if (kanal == 1)
                s_onoff = "STB_0,1,1,0,1,1";
            if (kanal == 2)
                s_onoff = "STB_1,0,1,1,0,1";
            if (kanal == 3)
                s_onoff = "STB_1,1,0,1,1,0";

            Send(s_onoff);
            Rf.Cekej(3000);
        }

        // Zapni pouze proud 1 nebo 3
        public void ZapniProud(int kanal, double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
            string s_onoff = ""; ;
            Napeti = U;
            Proud = I;
            PrepocetFaze(posun, druhPosun, LC);
            if (Fr == 0)
                SynchroOn = true;
            Frekvence = Fr;
            // Channel 1 enables all three voltages with current 1, and channel 3 enables all three
            // voltages with current 3.
            if (kanal == 1)
                s_onoff = "STB_0,0,0,0,1,1";
            if (kanal == 3)
                s_onoff = "STB_0,0,0,1,1,0";

            Send(s_onoff);
            Rf.Cekej(3000);
        }
        /// <summary>
        /// Převod posunu fáze a cos fí z aplikace na posun funkci kalibratoru.
        /// </summary>
        /// <param name="hodnota">Hodnota posunu.</param>
        /// <param name="druh">Typ vstupní hodnoty z aplikace(stupně, faktor Cos...).</param>
        /// <param name="LC">Phase Lag(L) nebo Phase Lead(C).</param>
        public void PrepocetFaze(double hodnota, int druh, string LC)
        {
            // druh 1 takes hodnota as degrees unchanged.
            if (druh == 1)
            {
                FazPosun = hodnota;
            }
            if (druh == 2)
            {
                // druh 2 treats hodnota as cos φ: acos converted to degrees is used as positive
                // for L and as negative for C, so 0.5 gives 60 or -60. Any other LC leaves
                // FazPosun unchanged.
                if (LC == "L")
                {
                    double faselag = Math.Acos(hodnota) * 180 / Math.PI;
                    FazPosun = faselag;
                }
                if (LC == "C")
                {
                    double faselag = Math.Acos(hodnota) * 180 / Math.PI;
                    FazPosun = -(faselag);
                }
            }
            if (druh == 3)
            {
                // druh 3 treats hodnota as sin φ: the asin angle in degrees is used as is for L
                // and as 180 minus it for C, so 0.5 gives 30 or 150.
                if (LC == "L")
                {
                    double faselag = Math.Asin(hodnota) * 180 / Math.PI;
                    FazPosun = faselag;
                }
                if (LC == "C")
                {
                    double faselag = Math.Asin(hodnota) * 180 / Math.PI;
                    FazPosun = 180 - faselag;
                }
            }
        }
        /// <summary>
        /// Převede logiku kanálů STB_UI na logiku zapnutí/vypnutí kanálu C300 STB_U_I.
        /// </summary>
        /// <param name="STB_UI">Logické pole.</param>
        public void PrepocetOnOff(bool[] STB_UI)
        {
            // Inverts each flag because the C300 uses 0 for an active output:
            // {true,false,false,true,false,false} becomes "STB_0,1,1,0,1,1". Only the first six
            // entries are read.
            string[] s_onoff = new string[6];
            for (int i = 0; i < 6; i++)
                s_onoff[i] = STB_UI[i] ? "0" : "1";
            OnOff = string.Concat("STB_", s_onoff[0], ",", s_onoff[1], ",", s_onoff[2], ",", s_onoff[3], ",", s_onoff[4], ",", s_onoff[5]);
        }

        // Nastaveni fazy u C300 pri kalibraci
        public void NastavKalib(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
            // Same sequence as the Enable methods but sends no STB_ command, so the outputs keep
            // their current state; it ends with a 3 s wait.
            Napeti = U;
            Proud = I;
            PrepocetFaze(posun, druhPosun, LC);
            if (Fr == 0)
                SynchroOn = true;
            Frekvence = Fr;
            Rf.Cekej(3000);
        }
        // Status kal  TRUE = V STBY, FALSE = V MEAS
        public bool GetSTBY()
        {
            return KalBtn0;
        }

        // Vrátí hodnotu frekvence
        public double GetFr()
        {
            return frekvence;
        }

        public void Nastav(double Value, string jednotky)
        {
            // Each check is independent, so a unit string containing both "A" and "V" sets current
            // and then voltage. "Fs [" selects synchronised frequency and "F [" a fixed one; "Fs
            // [" does not contain "F [".
            if (jednotky.Contains("A"))
                NastavI(Value, jednotky);
            if (jednotky.Contains("Fs ["))
                NastavFr(Value, true);
            if (jednotky.Contains("F ["))
                NastavFr(Value, false);
            if (jednotky.Contains("V"))
                NastavU(Value, jednotky);
        }

        public void VypocetVykon(out string Pw, out string Q, out string P)
        {
            // Pw gets U·I·cos φ, Q gets U·I·sin φ and P gets U·I, with the phase in degrees. Each
            // string holds the single-phase value and three times it, separated by two spaces,
            // rounded to four decimals and formatted in the current culture. With 230 V, 5 A and
            // 60° this gives Pw "575  1725", Q "995.9292  2987.7876" and P "1150  3450".
            double pom = Napeti * Proud * Math.Cos(FazPosun * Math.PI / 180);
            Pw = Convert.ToString(Math.Round(pom, 4)) + "  " + Convert.ToString(Math.Round(pom * 3, 4));
            pom = Napeti * Proud * Math.Sin(FazPosun * Math.PI / 180);
            Q = Convert.ToString(Math.Round(pom, 4)) + "  " + Convert.ToString(Math.Round(pom * 3, 4));
            pom = Napeti * Proud;
            P = Convert.ToString(Math.Round(pom, 4)) + "  " + Convert.ToString(Math.Round(pom * 3, 4));
        }


        /// <summary>
        /// Opens the port only when it is not already open.
        /// </summary>
        public void SetPort()
        {
            if (!PortOpenOk)
                SetPortCal();
        }

        public void NastavU()
        {
            typKal = "U";
        }

        public void NastavI()
        {
            typKal = "I";
        }


        public void SelOut(string Rqst)
        {
            // A request containing both letters ends up as "U", because the V check runs last.
            if (Rqst.Contains("A"))
                typKal = "I";
            if (Rqst.Contains("V"))
                typKal = "U";
        }

        public void ZapisHodnotu(double hodnota)
        {
            // Writing one quantity zeroes the other through its setter, so both set commands are
            // sent. With mV a voltage is divided by 1000, so 500 becomes 0.5 V.
            if (typKal == "U")
            {
                if (jednota_m == JednotkyPolozek.mV)
                    hodnota = hodnota / 1000;
                Napeti = hodnota;
                Proud = 0;
            }
            if (typKal == "I")
            {
                if (jednota_m == JednotkyPolozek.mA)
                    hodnota = hodnota / 1000;
                Proud = hodnota;
                Napeti = 0;
            }
        }

        public void NastavFr(double hodnota, bool synchro)
        {
            // Synchronisation is used only for exactly 50 with synchro true, and then no frequency
            // command is sent. Every other case clears SynchroOn and sends FR_ through the setter,
            // including its range check.
            SynchroOn = false;
            if ((hodnota == 50) && (synchro))
                SynchroOn = true;
            else
                Frekvence = hodnota;
        }

        public void StartCalibration()
        {
            string s = "";
            // Voltage mode enables only voltage output 1 and current mode only current output 1;
            // KalibOn is set after the acknowledged command, followed by a 300 ms wait.
            if (typKal == "U")
            {
                s = "STB_0,1,1,1,1,1";
            }
            if (typKal == "I")
            {
                s = "STB_1,1,1,0,1,1";
            }
            Send(s);
            KalibOn = true;
            Rf.Cekej(300);
        }

        public void DisableCalibration()
        {
            KalibOn = false;
            TurnOffOutput();
        }

        public void NastavU(double hodnota, string jednotka)
        {
            typKal = "U";
            // The unit is recorded as V, so a later ZapisHodnotu does not divide the voltage by
            // 1000.
            Napeti = hodnota;
            jednota_m = JednotkyPolozek.V;
        }

        public void NastavI(double hodnota, string jednotka)
        {
            typKal = "I";
            // A unit containing "mA" is converted to amperes before the setter, so 250 mA sends
            // 0.25; the unit is kept for ZapisHodnotu.
            if (jednotka.Contains("mA"))
            {
                Proud = hodnota / 1000;
                jednota_m = JednotkyPolozek.mA;
            }
            else
            {
                Proud = hodnota;
                jednota_m = JednotkyPolozek.A;
            }
        }

        bool IKalibrator.IsCalibrationOn()
        {
            return KalibOn;
        }

        bool IKalibrator.HighVolt()
        {
            return HiVolt;
        }

        void IKalibrator.HighVoltage(bool bb)
        {
            HiVolt = true;
        }


        public void KontrolaOdpovedi()
        {

        }

        public void ZapniKalHned()
        {
            // Like StartCalibration, but KalibOn is set before sending and there is no settling
            // wait.
            KalibOn = true;
            string s = "";
            if (typKal == "U")
            {
                s = "STB_0,1,1,1,1,1";
            }
            if (typKal == "I")
            {
                s = "STB_1,1,1,0,1,1";
            }
            Send(s);
        }
    }
    /// <summary>
    /// Třída pro stahování hodoty kalibratoru a vypínání a zapínání Kalibratoru
    /// </summary>
    public class FceKalRele
    {
        /// <summary>
        /// KalMax and KalMin are the output values RdMeze measures at, and SetOutKal raises any
        /// lower value to KalMin. InMax is the expected reading SetOutKal uses for outputs above 4.
        /// </summary>
        public double KalMax;
        public double KalMin;
        public double InMax;
        public double InMin = 0;
        public double AbsErrI = 2.2;					//V přiběhu měření se provádě měření na vstupu jakmiky a soustavně je porovnávána tato hodnota
        // pokud se hodnota pohybuje v rozmezí +-2.2 mA jedná se o ustálenou hodnotu a erroer nenastává
        public double AbsErrU = 1;
        private int varwait = 1000;
        /// <summary>
        /// Relay port; each command from ReleGetCmd is passed to its Odpoved.
        /// </summary>
        private Port RPort = new Port();
        private Kalibrator_uC kalib;
        private int dTime = 500;					//Kolik má ustálit hodnota při měření na vstupu jakmiky 
        private Rozhrfce Rf = new Rozhrfce();
        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="port">Port pro komunikaci</param>
        /// <param name="kal">Instance pro kalibrátor </param>		
        public FceKalRele(Port port, Kalibrator_uC kal)
        {
            // Replaces the port created by the field initializer with the caller's port.
            RPort = port;
            kalib = kal;
        }
        /// <summary>
        /// Převede označení zapojení zdroje na příkaz pro relé.
        /// </summary>
        /// <param name="CC">Označení zapojení</param>		
        /// <returns>Příkaz(string) pro relé</returns>	
        public String ReleGetCmd(String CC)
        {
            // Maps a connection code to a relay command; "" gives "", and any unknown code gives
            // null, which callers pass on to Odpoved unchanged.
            switch (CC)
            {
                case "UN":						// Zdroj U na + pol kanalu 
                    return "A60";
                case "IN":						// Zdroj I na + pol kanalu 
                    return "A50";
                case "IN_PU":					// Zdroj I PULS na + pol kanlu (Pro testy které zahrnují KZ
                    return "A52";
                case "ZIN":						// Zdroj I, zhasnutí 
                    return "A42";
                case "RUN":						// Zdroj U kladný pol na - pol kanalu 
                    return "AE0";
                case "RUR":						// Zdroj U zaporny pol na - pol kanalu
                    return "AE8";
                case "RIN":						// Zdroj I kladný pol na - pol kanalu
                    return "A54";
                case "RIN_PU":					// Zdroj I PULS  kladný pol na - pol kanalu (pro testy zahrnující KZ) 
                    return "A56";
                case "RIR_PU":					// Zdroj I PULS  zaporný pol na - pol kanalu (pro testy zahrnující KZ)
                    return "A5E";
                case "RIR":						// Zdroj I zaporný pol na - pol 
                    return "A5C";
                case "":
                    return "";
                default:
                    return null;
            }
        }
        private bool SetOutKal(double val, double eqval, bool test)
        {
            try
            {
                // The value is clamped first, so the polarity choice below sees the clamped value.
                if (val < KalMin)
                    val = KalMin;
                // Builds the code from the first letter of lastVOut.Kind. A Kind starting with "I"
                // gives "RIR" (A5C) for negative values and "IN" (A50) otherwise, while a Kind
                // starting with "U" gives "RUR" (AE8) or "UN" (A60).
                if (val < 0)
                    RPort.Odpoved(ReleGetCmd("R" + kalib.lastVOut.Kind[0] + "R"));
                else
                    RPort.Odpoved(ReleGetCmd(kalib.lastVOut.Kind[0] + "N"));
                // The relay carries the sign, so the magnitude is written; a Kind containing "mV"
                // passes the signed value instead.
                if (!kalib.lastVOut.Kind.Contains("mV"))
                {


                    kalib.ZapisHodnotu(Math.Abs(val));
                }
                else
                    kalib.ZapisHodnotu(val);
                // With test false it returns right after writing, without checking the input.
                if (!test)
                    return true;
                // Output 0 expects a reading of 0 when eqval is above 4, and any output above 4
                // expects InMax.
                if (val == 0 && eqval > 4)
                {
                    eqval = 0;
                }
                if (val > 4)
                    eqval = InMax;


                int wt = 0;
                System.Threading.Thread.Sleep(500);
                double first = kalib.ZmerVystup();
                double err = 0.1;
                varwait = 200;
                // Rereads every 80 ms with a widening tolerance: 0.1 for the first three rereads,
                // 0.2 from the fourth, 0.4 from the seventh and 0.9 from the tenth. The twelfth
                // reread returns false without being compared.
                while (Math.Abs(first - eqval) > err)              //Dokeď absolutní rozdíl hodnot na kalibratoru a jakmiku nepřekročí hodnotu [err] měří.
                {
                    System.Threading.Thread.Sleep(80);
                    first = kalib.ZmerVystup();
                    wt++;
                    if (wt > 3)
                    {
                        varwait = 500;
                        err = 0.2;
                    }
                    if (wt > 6)
                    {
                        varwait = 1500;
                        err = 0.4;
                    }
                    if (wt > 9)
                    {
                        varwait = 2500;
                        err = 0.9;
                    }
                    if (wt > 11)
                        return false;
                }
                return true;
            }
            catch
            {
                throw;
            }
        }
        private bool Steady(out double aktualni)
        {
            // Returns true once two readings 300 ms apart differ by less than AbsErrI, with the
            // later reading in aktualni. It never returns false; it throws after 15 unsettled
            // rereads or when Rf.brejk is set.
            double first = kalib.ZmerVystup();
            for (int i = 0; i < 15; i++)			//Pokud se diference naměření nezmenší pod AbsErrI, iterace vyskočí a napíše výjimku.
            {
                if (Rf.brejk)
                    throw new Exception();
                System.Threading.Thread.Sleep(300);
                aktualni = kalib.ZmerVystup();
                if (Math.Abs(first - aktualni) < AbsErrI)
                    return true;
                varwait += 100;
                first = aktualni;
            }
            throw new Exception();
        }
        /// <summary>
        /// The reading taken by Steady plus one more reading are averaged, so the loop runs once
        /// and dividing by 2 is correct. A false result of SetOutKal (the reading did not reach
        /// eqval) is ignored here; an error while setting the output throws.
        /// </summary>
        private double RdKal3x(double val, int dTime)		//Prumer ze 2 namerenych hodnot, pokud se na kalibratoru nastavi požadovana veličina 
        {													//a po ustaleni je hodnota na jakmiku přijatelná funkce spočítá průměr 
            try												//ze dvou naměřeních hodnot na jakmiku
            {
                SetOutKal(val, Math.Abs(InMin), true);
                if (Rf.brejk)
                    throw new Exception("break");
                // Extra settling time taken from the parameter, which RdMeze passes from the field
                // of the same name.
                System.Threading.Thread.Sleep(dTime);
                double avg = 0;
                if (!Steady(out avg))
                {
                    throw new Exception("Na kalibratoru nebyla ustalena hodnota");
                }
                for (int i = 0; i < 1; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    if (Rf.brejk)
                        throw new Exception("break");
                    avg = avg + kalib.ZmerVystup();
                }
                return avg / 2;
            }
            catch
            {
                // Every failure, including the "break" abort and Steady's exception, becomes a new
                // Exception without a message; RdMeze catches it and returns false.
                throw new Exception();
            }

        }
        /// <summary>
        /// Změří hodnoty na maximu a minimu kalibrátoru a spočítá offset a zesílení.
        /// </summary>
        /// <param name="dOffset">Offset</param>
        /// <param name="dBoost">Zesílení</param>
        /// <param name="dMax">Naměřená hodnota pro maximum</param>
        /// <param name="dMin">Naměřená hodnota pro minimum</param>
        /// <returns>logická hodnota Ano /Ne(TRUE/FALSE) zda se funkci podařilo vrátit hodnoty</returns>
        public bool RdMeze(out double dOffset, out double dBoost, out double dMax, out double dMin)
        {
            try
            {
                dMax = RdKal3x(KalMax, dTime);		//Nastavení Maxima 
                dMin = RdKal3x(KalMin, dTime);		//nastavení minima
                // The output is returned to 0 with test false, so no reading is compared and the
                // expected value passed has no effect.
                if (KalMin < 0)
                {
                    SetOutKal(0, Math.Abs(0), false);
                }
                else
                    SetOutKal(0, Math.Abs(KalMin), false);
                // Half-range and midpoint, so dMax 12 and dMin 4 give 4 and 8. When the half-range
                // exceeds 4 they become dMin and the span instead, so dMax 20 and dMin 4 give 4
                // and 16.
                dOffset = (dMax - dMin) / 2;
                dBoost = (dMax + dMin) / 2;				//Průmer
                if (dOffset > 4)
                {
                    dOffset = dMin;
                    dBoost = dMax - dOffset;
                }
                return true;
            }
            catch
            {
                // Any failure zeroes all four outputs and returns false.
                dOffset = dBoost = 0;
                dMax = 0;
                dMin = 0;
                return false;
            }
        }

        private void ConfigureCurrentCurrent()
        {
            // Selects input and output kinds on kalib through SelOut and then routes with relay
            // IN. The other three Configure methods differ only in the kinds and in using UN for a
            // voltage output.
            kalib.SelOut("II [mA]");
            kalib.SelOut("OI [mA]");
            RPort.Odpoved(ReleGetCmd("IN"));
        }

        private void ConfigureCurrentVoltage()
        {
            kalib.SelOut("IU [V]");
            kalib.SelOut("OI [mA]");
            RPort.Odpoved(ReleGetCmd("IN"));
        }

        private void ConfigureVoltageCurrent()
        {
            kalib.SelOut("II [mA]");
            kalib.SelOut("OU [V]");
            RPort.Odpoved(ReleGetCmd("UN"));
        }

        public void ConfigureVoltageVoltage()
        {
            kalib.SelOut("IU [V]");
            kalib.SelOut("OU [V]");
            RPort.Odpoved(ReleGetCmd("UN"));
        }

        public void SetCurrentOutput(double XII)
        {
            // Writes the magnitude before switching relay polarity, unlike SetOutKal, which
            // switches first; negative values use RIR (A5C) and all others IN (A50).
            kalib.SelOut("OI [mA]");
            kalib.ZapisHodnotu(Math.Abs(XII));
            if (XII < 0)
                RPort.Odpoved(ReleGetCmd("RIR"));
            else
                RPort.Odpoved(ReleGetCmd("IN"));
        }

        public void SetVoltageOutput(double XVV)
        {
            // Same as SetCurrentOutput for voltage, using RUR (AE8) for negative values or UN
            // (A60) otherwise.
            kalib.SelOut("OU [V]");
            kalib.ZapisHodnotu(Math.Abs(XVV));
            if (XVV < 0)
                RPort.Odpoved(ReleGetCmd("RUR"));
            else
                RPort.Odpoved(ReleGetCmd("UN"));
        }
    }
}
