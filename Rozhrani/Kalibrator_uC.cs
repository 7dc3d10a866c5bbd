/*
 * Drives a serial calibrator through fixed six-byte frames, each made of the address byte, a
 * function code and four data bytes. FillOutputs loads the range table from an XML file chosen by
 * SerNumKal, so GetSerialNum should run first, and GetVystup needs the table filled. SelOut,
 * SetVal and Nastav turn a range name into a table entry with GetVystup and send it with
 * SetOutputType. That send is skipped when the entry matches the last one sent on the same side.
 * SetIO picks the side, so input ranges are set between SetIO(1) and SetIO(0). Values are written
 * by ZapisHodnotu as scaled big-endian integers, and readings are decoded the same way.
 */
using System.Collections.Generic;
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Xml;


namespace Rozhrani
{
    public class Kalibrator_uC : IMereni, IKalibrator
    {
        public KPort _port;

        #region Const
        /// <summary>
        /// Sent as the first byte of every frame.
        /// </summary>
        public byte Adresa = 0x41;
        #endregion Const

        #region Var
        public float _limKal1;
        public float _limKal2;

        public JednotkyPolozek jednota_m;
        public enum JednotkyPolozek { mA = 1, A, mV, V };

        private Linearization LinStr = new Linearization();

        /// <summary>
        /// Divisor for readings in ZmerVystup; SetOutputType replaces it when an input range is
        /// selected.
        /// </summary>
        int konstanta_in = 10000;
        /// <summary>
        /// Multiplier for values written by ZapisHodnotu and divisor in GetOut; replaced by each
        /// output-side SetOutputType and by SetKalKonst or SetKnstOut.
        /// </summary>
        int konstanta_out = 1;
        /// <summary>
        /// Set by SetIO; it decides whether SetOutputType updates the input side (lastVIn,
        /// konstanta_in) or the output side.
        /// </summary>
        bool aktual_ch_in = false;

        public int SerNumKal = 0;
        /// <summary>
        /// XOR mask applied by SetIO to the channel byte; RdKalIni sets it to 0 or 1.
        /// </summary>
        public byte Aktual_IOCH = 0;    
        /// <summary>
        /// lastVIn and lastVOut hold the last settings sent for each side, so SetOutputType can
        /// skip sending a range that is already active.
        /// </summary>
        public VystupNastaveni lastVIn=new VystupNastaveni();
        public VystupNastaveni lastVOut = new VystupNastaveni();
        public bool KalConnect=false;

        public List<VystupNastaveni> Vystupy=new List<VystupNastaveni>();

        /// <summary>
        /// Last scaled value sent by ZapisHodnotu, used to skip repeated writes. It starts at 0, so
        /// a first write of zero sends no frame.
        /// </summary>
        public double dmKalHodnota = 0;
        public double KalK_uCal = 1;

        /// <summary>
        /// -1 until an input range is selected; SetOutputType sets it from CodeHigh and Nastav
        /// overrides it with 0 for volts or 1 for current.
        /// </summary>
        private int lIU = -1;
        /// <summary>
        /// Last input kind chosen by SelOut. The start value matches neither input name, so the
        /// first input request always switches.
        /// </summary>
        private string Ch_in = "..";
        /// <summary>
        /// Last output range name; ZapisHodnotu checks it for "Ohm" scaling and Nastav compares
        /// against it to skip reselecting the same range.
        /// </summary>
        private string OutputA = "";
        #endregion Var

        public Kalibrator_uC(string port_name)
        {
            _port = new KPort();

            _port.PortName = port_name;
            _port._port.BaudRate = 9600;
            // The port is closed before Open, so opening starts from a closed port whatever state
            // it was in.
            _port._port.Close();
            _port._port.Open();
        }

        public string CalibratorType()
        {
            return "Mic";
        }
        public void ClosePort()
        {
            _port._port.Close();
        }

        public string ReadC300Response(string co)
        {
            return "-2";
        }
        void IMereni.SetPort(string ss)
        {
        }
        public void SetPortName(string ss)
        {
            _port.NastavPort(ss);
        }

        void IKalibrator.EnableOnePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
        }
        void IKalibrator.EnableThreePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
        }
        void IKalibrator.DisableCalibration()
        {
            // -9999 cannot equal the scaled zero, so the duplicate check in ZapisHodnotu is
            // bypassed and a zero is always sent.
            dmKalHodnota = -9999;
            ZapisHodnotu(0);
        }
        void IKalibrator.Vstup0()
        {
        }
        void IKalibrator.SetPort()
        {
        }
        void IKalibrator.EnableCalibration(bool[] xx)
        {
        }

        public double GetFr()
        {
            return -1;
        }
        public string GetJednotky()
        {
            return jednota_m.ToString();
        }
        public bool IsOpen
        {
            get
            {
                return _port._port.IsOpen;
            }
        }
        public double GetI()
        {
            return ZmerVystup();
        }
        public void NastavU()
        {
            // The output is driven to zero before the volt range is selected.
            ZapisHodnotu(0);
            SelOut("U [V]");
        }
        public void NastavU(double hodnota,string jednotka)
        {
            double hdt=0;
            string h="U [mVL]";
            hdt=hodnota;
            if ( jednotka =="mV")
            {
                // In mV, values above 200 or between -20.2 and -202.2 use the mVH range. Values
                // above 2000 or below -202.2 switch to volts, so 2500 mV is sent as 2.5 V.
                if (hodnota > 200) { h ="U [mVH]";hdt=hodnota; }
                if (hodnota < -20.2 && hodnota > -202.2) { h = "U [mVH]"; hdt = hodnota; }
                if (hodnota > 2000 || hodnota < -202.2) { h = "U [V]"; hdt = hodnota / 1000; }
            }
            else
            {
                // Volts are sent as millivolts unless the volt range is chosen. 0.1 V stays on mVL
                // as 100, 0.5 V moves to mVH as 500, and 3 V moves to U [V] as 3. Anything above
                // 20.2 V throws.
                h = "U [mVL]"; hdt = hodnota * 1000;
                if (hodnota > 0.2 || hodnota < -0.02) { h = "U [mVH]"; }
                if (hodnota > 2 || hodnota < -0.2) { h = "U [V]"; hdt = hodnota; if (hodnota > 20.2) throw new Exception("nastav " + hodnota + h); }
            }
            SelOut(h);
            ZapisHodnotu(hdt);
        }
        void IKalibrator.NastavFr(double hodnota, bool synchro)
        {
        }

        void IKalibrator.KontrolaOdpovedi()
        {
        }
        bool IKalibrator.HighVolt()
        {
            return false;
        }
        void IKalibrator.HighVoltage(bool bb)
        {
        }
        bool IKalibrator.IsCalibrationOn()
        {
            return true;
        }

        public double GetU()
        {
            return ZmerVystup();
        }
        public bool GetSTBY()
        {
            return false;
        }
        void IKalibrator.PrepocetFaze(double dd, int ii, string ss)
        {
        }
        void IKalibrator.Reset()
        {
        }


        public string MeasurementType()
        {
            return "Mic";
        }
        public string CalibrationType
        {
            get
            {
                return "Mic";
            }
        }

        public int IorU()
        {
            return lIU;
        }
        public void PrepniIU(string ss)
        {
            // Only the second character decides: 'V' selects the voltage input and anything else
            // the current input. The string needs at least two characters.
            if (ss[1]=='V')
                ss="IU [V]";
            else
                ss = "II [mA]";
            SelOut(ss);
        }

        public bool SetIO(byte IO)
        {
            // The requested channel is XORed with the mask from RdKalIni. With a mask of 1,
            // SetIO(1) sends 0 and SetIO(0) sends 1.
            byte IOCH = Aktual_IOCH;
            IOCH ^= IO;
            byte[] odpoved= _port.SendB(new byte[] { Adresa, 0x82, IOCH, 0, 0, 0 });
            // A zero first byte in the reply is treated as no answer from the device.
            if (odpoved[0] == 0)
                throw new Exception("kalibrator nekomunikuje");
            // The flag follows the requested IO, not the byte actually sent.
            if (IO == 1)
                aktual_ch_in = true;
            else
                aktual_ch_in = false;

            return true;
        }
        public void PrepniU()
        {
            SelOut("IU [V]");
        }
        public void PrepniI()
        {
            SelOut("II [mA]");
        }

        public double UstalenaHodnota()
        {
            ZmerVystup();
            // Waits for the reading to settle, then returns a fresh reading whether or not it
            // settled.
            UstalenaHodnotaThread();
            return ZmerVystup();
        }
        private void UstalenaHodnotaThread()
        {
            float last = 0;
            float actru;
            // Up to 20 readings are taken, the first after 350 ms and the rest 100 ms apart. The
            // loop stops when two consecutive readings differ by less than 0.003. The first
            // comparison is against 0, so a reading near zero ends it at once.
            for (int i=0;i<20;i++)
            {
                if (i==0)
                Thread.Sleep(350);
                else
                    Thread.Sleep(100);
                actru = ZmerVystup();
                if (Math.Abs(last - actru) < 0.003)
                {
                    return;
                }
                last = actru;
            }
        }

        public bool RdKalIni()
        {
            byte[] svalVal = _port.ReadB(new byte[] { Adresa, 0x2F, 0, 0, 0, 0 });
            Aktual_IOCH = 1;
            // Byte 5 of the 0x2F reply sets the channel mask: zero gives a mask of 1 and returns
            // false, and anything else gives 0 and returns true.
            if (svalVal[5] == 0)
                return false;
            else
            {
                Aktual_IOCH = 0;
                return true;
            }
        }
        public double RetKalVal(double hodnota, string ss)
        {
            if (ss.Contains("Ni"))
            {
                // bb is true unless the name has "6k" or "6180", and rr is 1000 when the name has
                // "1000". For example, "5kNi1000" gives bb true and rr 1000.
                bool bb=false;
                int rr=100;
                if (!ss.Contains("6k") && !ss.Contains("6180"))
                    bb=true;
                if (ss.Contains("1000"))
                    rr=1000;
                return LinStr.ValNiOhm(hodnota,bb,rr);
            }
            else if (ss.Contains("pH"))
            {
                return LinStr.PhVoltage(hodnota);
            }
            else
            return hodnota;
        }
        public VystupNastaveni GetVystup(string typ)
        {
            bool ext = false;
            if (typ.Contains("ext"))
            {
                ext = true;
                // A name containing "ext" is reduced to its last three characters before the
                // lookup.
                typ = typ.Substring(typ.Length - 3, 3);
            }
            foreach (var ii in Vystupy)
                if (ii.Kind == typ)
                {
                    // VystupNastaveni is a struct, so jj is a copy and the ext change stays out of
                    // Vystupy.
                    VystupNastaveni jj = ii;

                    // OutputA is updated only for names containing "IU", never for ones containing
                    // "II".
                    if (!typ.Contains("II"))
                        if (typ.Contains("IU"))
                            OutputA = typ;
                    // The ext variant differs only in CodeLowest.
                    if (ext)
                        jj.CodeLowest = 0x85;
                    return jj;
                }
            // The first entry whose Kind matches wins; a missing name throws, including when
            // Vystupy was never filled.
            throw new ItemNotExistsException();

        }
        public void SelOut(string Rqst)
        {
            if (Rqst == "II [mA]" || Rqst == "IU [V]")
            {
                // If the same input kind is already selected, nothing is sent.
                if (Rqst.Contains(Ch_in))
                    return;
                SetIO(1);
                SetOutputType(GetVystup(Rqst));
                SetIO(0);
                Ch_in = Rqst;
            }
            else if (Rqst == "OI [mA]" || Rqst == "OU [V]")
            {
                // The leading 'O' is dropped, so "OU [V]" looks up "U [V]". SetIO(0) directs that
                // range to the output side.
                Rqst = Rqst.Substring(1,Rqst.Length -1);
                SetIO(0);
                SetOutputType(GetVystup(Rqst));
            }
            else if( Rqst.Contains("]"))
            {
                // Any other bracketed name is an output range and is recorded in OutputA.
                SetOutputType(GetVystup(Rqst));
                OutputA = Rqst;
            }
            else
                SendRqstKal(Rqst);
        }
        public void SetOutputType(VystupNastaveni v)
        {
            try
            {
                if (aktual_ch_in)
                {
                    // Table entries loaded by FillOutputs have no input constant, so konstaIn 0
                    // falls back to the output constant.
                    if (v.konstaIn == 0)
                        v.konstaIn = v.konstaOut;
                    konstanta_in = v.konstaIn;
                    if (lastVIn.Kind != v.Kind || lastVIn.CodeHigh != v.CodeHigh || lastVIn.CodeLow != v.CodeLow ||
                          lastVIn.CodeLowest != v.CodeLowest || lastVIn.CodeMid != v.CodeMid)
                    {
                        _port.SendB(new byte[] { Adresa, 0x80, v.CodeHigh, v.CodeMid, v.CodeLow, v.CodeLowest });
                        // lIU is derived from the range code; for example, CodeHigh 3 gives lIU 1.
                        lIU = v.CodeHigh - 2;
                        _port.Prijmi();
                        Thread.Sleep(100);
                        // lastVIn and lastVOut are updated only after a successful send. If the
                        // send throws, the next call with the same setting retries.
                        lastVIn = v;
                    }
                }
                else
                {
                    konstanta_out = v.konstaOut;
                    if (lastVOut.Kind != v.Kind || lastVOut.CodeHigh != v.CodeHigh || lastVOut.CodeLow != v.CodeLow ||
                          lastVOut.CodeLowest != v.CodeLowest || lastVOut.CodeMid != v.CodeMid)
                    {
                        _port.SendB(new byte[] { Adresa, 0x80, v.CodeHigh, v.CodeMid, v.CodeLow, v.CodeLowest });
                        _port.Prijmi();
                        lastVOut = v;
                    }
                }
            }
            catch (Exception)
            {
                // Communication errors are shown in a message box and are not passed to the
                // caller.
                MessageBox.Show("Kalibrátor nekomunikuje");
            }
        }
        byte CharToByte(string sxx, int nxx)
        {
            // The low nibbles of two characters are joined into one byte, so "42" gives 0x42. Only
            // decimal digits map to their own value.
            int ctb = sxx[nxx];
            ctb &= 0xF;
            ctb <<= 4;
            ctb += sxx[nxx + 1] & 0xF;
            return (byte)ctb;
        }
        public int GetConstCal(int Vhh, int Vll)
        {
            int cns_cal=1;
            int ciselnik=1;
            switch (Vhh)
            {
                // For codes 8 and 9 the constant depends on Vll: 0x84 gives 100, 0x44 gives 10,
                // and anything else gives 1. ciselnik stays 1 here, so the divisions in this
                // method leave their values unchanged.
                case 9: if (Vll == 0x84) cns_cal = 100; if (Vll == 0x44) cns_cal = 10; break;
                case 8: if (Vll == 0x84) cns_cal = 100; if (Vll == 0x44) cns_cal = 10; break;
                case 0: cns_cal = (10000 / ciselnik); break;
                case 5: cns_cal = ((100000)); break;
                case 4: cns_cal = (1000); break;
                case 3: cns_cal = (10000); break;
                case 2: cns_cal = (100000 / ciselnik); break;
                case 1: cns_cal = (1000 / ciselnik); break;
                default: break;
            }
            return cns_cal;
        }

        public int RetConstCal(int Vhh, int Vll)
        {
            int cns_cal = 1;
            int ciselnik = 1;
            // Except for serial 4989, codes 0, 1 and 2 are divided by 10, so code 2 gives 10000.
            // Code 5 gives 100 here against 100000 in GetConstCal.
            if (SerNumKal != 4989)
                ciselnik = 10;
            switch (Vhh)
            {
                case 9: if (Vll == 0x84) cns_cal = 100; if (Vll == 0x44) cns_cal = 10; break;
                case 8: if (Vll == 0x84) cns_cal = 100; if (Vll == 0x44) cns_cal = 10; break;
                case 0: cns_cal = (10000 / ciselnik); break;
                case 5: cns_cal = ((100)); break;
                case 4: cns_cal = (1000); break;
                case 3: cns_cal = (10000); break;
                case 2: cns_cal = (100000 / ciselnik); break;
                case 1: cns_cal = (1000 / ciselnik); break;
                default: break;
            }
            return cns_cal;
        }

        public float ZmerVystup()
        {
            try
            {
                byte[] odpoved = _port.ReadB(new byte[] { Adresa, 0x01, 0, 0, 0, 0 });
                // Bytes 2 to 5 form a signed big-endian 32-bit value, because byte 2 shifted into
                // the top bits can make it negative. For example, 00 00 27 10 gives 10000, which
                // divided by 10000 is 1.0. A float keeps only 24 bits of precision, so large
                // counts are rounded.
                float valr = odpoved[2] << 24;
                valr += odpoved[3] << 16;
                valr += odpoved[4] << 8;
                valr += odpoved[5];
                float outp = valr / konstanta_in;
                return outp;
            }
            catch
            {
                // Any failure, including a failed read, is reported as CRCErrorException.
                throw new CRCErrorException();
            }
        }
        public float ZmerVystup(bool brjk)
        {
            // Passing true throws before any read happens, so a caller can abort a measuring loop.
            if (brjk)
                throw new Exception("break");
            try
            {
                return ZmerVystup();
            }
            catch
            {
                throw new CRCErrorException();
            }
        }
        public float GetOut(byte fceK)
        {
            byte[] odpoved = _port.ReadB(new byte[] { Adresa, fceK, 0, 0, 0, 0 });
            // Decoded like ZmerVystup, but the function code is chosen by the caller and the
            // result is divided by the output constant.
            float valr = odpoved[2] << 24;
            valr += odpoved[3] << 16;
            valr += odpoved[4] << 8;
            valr += odpoved[5];
            return valr / konstanta_out;
        }

        public float GetRj()
        {
            byte[] odpoved = _port.ReadB(new byte[] { Adresa, 0x1E, 0, 0, 0, 0 });
            float valr = odpoved[2] << 24;
            valr += odpoved[3] << 16;
            valr += odpoved[4] << 8;
            valr += odpoved[5];
            // The 0x1E reading is scaled by a fixed 100 rather than a range constant.
            return (valr / 100);
        }
        public void ZapisHodnotu(double val)
        {

            if (OutputA.Contains("Ohm"))
            {
                // While an Ohm range is active, values above 505 are taken as ohms and turned into
                // kilohms.
                if (val > 505)
                    val /= 1000.0;
            }
            // The scaled value is compared before truncation. With konstanta_out 1000, 1.2345
            // becomes 1234.5 and is sent as 1234 (00 00 04 D2). Negative values go out in two's
            // complement.
            val *= konstanta_out;
            if (dmKalHodnota == val)
                return;
            byte[] outb = new byte[] { Adresa, 0x81, 0, 0, 0, 0 };
            outb[2] = (byte)(((int)val) >> 24 & 255);
            outb[3] = (byte)(((int)val) >> 16 & 255);
            outb[4] = (byte)(((int)val) >> 8 & 255);
            outb[5] = (byte)(((int)val) & 255);
            _port.SendB(outb);
            _port.Prijmi();
            dmKalHodnota = val;
        }
        public string RetOutByMask(int ssww)
        {
            // Only the low three bits are used, so all eight values are mapped and the default is
            // never reached.
            switch (ssww & 0x7)
            {
                case 0: return "Pt100 [°C]";
                case 1: return "Pt1000 [°C]";
                case 2: return "U [mVL]";
                case 3: return "U [mVH]";
                case 4: return "U [V]";
                case 5: return "I [mA]";
                case 6: return "R [Ohm]";
                case 7: return "R [kOhm]";
                default: return null;
            }
        }
        public bool SetVal(double val, string units)
        {
            if (units == "IU [V]" || units == "II [mA]")
            {
                SetIO(1);
                SetOutputType(GetVystup(units));
                SetIO(0);
                return true;
            }
            else
            {
                // Resistance above 505 ohms moves to the kOhm range, but val is not divided here;
                // ZapisHodnotu divides it once OutputA names the range. Ranges over 5050 return
                // false.
                if (units == "R [Ohm]" && val > 505)
                {
                    units = "R [kOhm]";
                }
                if (units == "Pot [Ohm]" && val > 505)
                {
                    units = "R [kOhm]";
                }
                // Values above 5050 return false, because they are still in ohms and are divided
                // by ZapisHodnotu only later.
                if (units == "R [kOhm]" && val > 5050)
                {
                    return false;
                }
                else if (units == "I [mA]" && (val > 50.5 || val < 0))
                {
                    return false;
                }
                else
                {
                    // A high-millivolt value outside -202 to 2020 moves to the volt range. For
                    // example, 2500 mV becomes 2.5 V.
                    if (units == "U [mVH]" && (val > 2020.0 || val< -202.0))
                    {
                        units ="U [V]";
                        val/=1000.0;
                    }
                    if (units == "U [V]" && (val > 20 || val < -2))
                    {
                        return false;
                    }
                    else
                    {
                        try
                        {
                            SetOutputType(GetVystup(units));
                            OutputA = units;
                            ZapisHodnotu(val);
                            return true;
                        }
                        catch
                        {

                            // SetOutputType handles its own errors, so false here comes mainly
                            // from an unknown name in GetVystup or a failed write.
                            return false;
                        }
                    }
                }
            }
        }
        public void SendRqstKal(string SRqst)
        {
            byte[] outb= new byte[] { Adresa, 0x81, 0, 0, 0, 0 };
            // Only a request of exactly ten hex characters is sent; any other length is ignored.
            // Its five bytes overwrite the frame from index 1 on, replacing the function code. For
            // example, "81000003E8" gives 81 00 00 03 E8. Characters that are not hex throw.
            if (SRqst.Length != 10)
                return;
            for (int i = 0; i < 10; i+=2)
                outb[(i >> 1)+1] = Convert.ToByte(SRqst.Substring(i, 2),16);
            _port.SendB(outb);
            _port.Prijmi();
        }
        public void SetKalKonst(int NwKonst)
        {
            // SetKalKonst and SetKnstOut both set the output constant. It holds until the next
            // output-side SetOutputType replaces it.
            konstanta_out = NwKonst;
        }
        public int GetKalKonst()
        {
            return konstanta_out;
        }
        VystupNastaveni GetOutput()
        {
            try
            {
                byte[] odp = _port.ReadB(new byte[] { Adresa, 0, 0, 0, 0, 0 });
                VystupNastaveni js = new VystupNastaveni();

                js.CodeHigh = odp[2];
                js.CodeMid = odp[3];
                js.CodeLow = odp[4];
                js.CodeLowest = odp[5];
                // Storing the device's current range as lastVOut makes SetOutputType compare
                // against it. Kind stays null, so a named setting is still re-sent. On failure, an
                // empty setting is returned and lastVOut is left unchanged.
                lastVOut = js;
                return js;
            }
            catch
            {
                return new VystupNastaveni();
            }
        }

        public void SetKnstOut(int knsthdnt)
        {
            konstanta_out = knsthdnt;
        }

        public void Nastav(double val, string ss)
        {
            // With a null name, no range is chosen and val is written as it stands.
            if (ss != null)
            {
                if (ss.Contains("NTC"))
                {
                     throw new Exception("not set");
                }
                string outputn = "";
                if (ss == "II [mA]" || ss== "IU [V]")
                {
                    SetIO(1);
                    // The leading 'I' is dropped, so "II [mA]" looks up "I [mA]" while the input
                    // side is selected. lIU is then set to 0 for volts or 1 for current.
                    ss = ss.Substring(1, ss.Length - 1);
                    SetOutputType(GetVystup(ss));
                    if (ss == "U [V]")
                        lIU = 0;
                    if (ss == "I [mA]")
                        lIU = 1;
                    SetIO(0);
                    return;
                }
                if (ss.Contains("kOhm"))
                {
                    // Kilohms are turned into ohms here, and the R [Ohm] branch below may turn
                    // them back. For example, 2.2 kOhm becomes 2200, which then selects "R [KOhm]"
                    // with 2.2.
                    val *= 1000.0;
                    outputn = "R [Ohm]";
                    try
                    {
                        ss = ss.Replace("R [kOhm]", "R [Ohm]");
                    }
                    catch { }
                }
                //** teploty ***
                if (ss.Contains("Pt100")) outputn = "Pt100 [°C]";
                // These checks run in order and later matches overwrite earlier ones. "Pt1000"
                // also contains "Pt100", so it ends as "Pt1000 [°C]".
                if (ss.Contains("Pt1000")) outputn = "Pt1000 [°C]";
                if (ss.Contains("Pt500")) outputn = "Pt500 [°C]";
                if (ss.Contains("Pt200")) outputn = "Pt200 [°C]";

                if (ss.Contains("Ni100/TKR 5000")) outputn = "5kNi100";
                if (ss.Contains("Ni100/TKR 6180")) outputn = "6kNi100";

                if (ss.Contains("Ni1000/TKR 5000")) outputn = "5kNi1000";
                if (ss.Contains("Ni1000/TKR 6180")) outputn = "6kNi1000";

                if (ss.Contains("LG-Ni1000")) outputn = "5kNi1000";

                if (ss.Contains("KTY81-1X0"))
                {
                    outputn = "KTY81-2";
                    // The KTY branches choose a range name and convert val through LinStr, each
                    // with its own constant. KTY81-221 and KTY81-222 are excluded from the general
                    // KTY81-2 branch and handled by their own.
                    val = LinStr.Kty811(val, 1000);
                }
                if (ss.Contains("KTY81-121"))
                {
                    outputn = "KTY81-2";
                    val = LinStr.Kty811(val, 990);
                }
                if (ss.Contains("KTY81-122"))
                {
                    outputn = "KTY81-2";
                    val = LinStr.Kty811(val, 1010);
                }
                if (ss.Contains("KTY81-2") && !ss.Contains("KTY81-221") && !ss.Contains("KTY81-222"))
                {
                    outputn = "KTY81-2";
                    val = LinStr.Kty812(val, 2000);
                }
                if (ss.Contains("KTY81-222"))
                {
                    outputn = "KTY81-222";
                    val = LinStr.Kty812(val, 2020);
                }
                if (ss.Contains("KTY81-221"))
                {
                    outputn = "KTY81-221";
                    val = LinStr.Kty812(val, 1980);
                }
                if (ss.Contains("KTY82-1"))
                {
                    outputn = "KTY82-1";
                    val = LinStr.Kty821(val);
                }
                if (ss.Contains("KTY82-2"))
                {
                    outputn = "KTY82-2";
                    val = LinStr.Kty822(val);
                }
                if (ss.Contains("KTY83"))
                {
                    outputn = "KTY83";
                    val = LinStr.Kty83(val);
                }
                if (ss.Contains("KTY84"))
                {
                    // KTY84 uses the KTY83 range name but its own conversion.
                    outputn = "KTY83"; 
                    val = LinStr.Kty84(val);
                }
                if (ss.Contains("KTY85"))
                {
                    outputn = "KTY85";
                    val = LinStr.Kty85(val);
                }
                if (ss.Contains("A99 PTC"))
                {
                    outputn = "A99 PTC";
                    val = LinStr.A99PtcResistance(val);
                }
                if (ss.Contains("LUN"))
                {
                    outputn = "R [Ohm]";
                    val = LinStr.LunThermistorResistance(val);
                }
                if (ss.Contains("Voltage"))
                {
                    outputn = "U [V]";
                }
                if (ss.Contains("OV"))
                {
                    // Values of 505 and above switch to the kilohm range and are divided by 1000.
                    if (val < 505)
                        outputn = "R [Ohm]";
                    else
                    { outputn = "R [KOhm]"; val /= 1000.0; }
                }
                string s = "hodnota mimo rozsah";
                if (ss.Contains("R [Ohm]"))
                {
                    if (val < 505)
                        outputn = "R [Ohm]";
                    else
                    {
                        outputn = "R [KOhm]"; val /= 1000.0;
                        // For example, 6000 becomes 6.0 on the kilohm range, which exceeds 5.05
                        // and throws.
                        if (val > 5.05)
                            throw new Exception(s);
                    }
                }
                if (ss.Contains("mA"))
                {
                    // This matches any name containing "mA"; values above 50.5 throw.
                    outputn = "I [mA]";
                    if (val > 50.5)
                        throw new Exception(s);
                }
                // Only an exact "U [V]" name is checked, and it must lie between -2 and 20.2.
                if (ss == "U [V]")
                {
                    if (val > 20.2)
                        throw new Exception(s);
                    if (val < -2)
                        throw new Exception(s);
                }

                if (ss.Contains("Pot") || ss.Contains("pot"))
                {
                    if (val < 505)
                        outputn = "Pot [Ohm]";
                    else
                    { outputn = "Pot [KOhm]"; val /= 1000.0; }
                }
                if (ss.Contains("Tc"))
                {
                    // The range name is built from the first four characters, so the name needs at
                    // least four.
                    outputn = ss.Remove(4) + " [°C]";
                }


                if (ss.Contains("mV"))
                {
                    // This branch changes ss, not outputn, so the millivolt range reaches outputn
                    // through the fallback below. 150 gives U [mVL] and 500 gives U [mVH].
                    if (val < 200 && val > -20.2)
                        ss = "U [mVL]";
                    else
                        ss = "U [mVH]";    
                }
                if (ss.Contains("uV"))
                {
                    // Microvolts are divided by 1000 into millivolts before a range is chosen with
                    // the same 200 and -20.2 limits.
                    val /= 1000.0; ;
                    if (val < 200 && val > -20.2)
                        outputn = "U [mVL]";
                    else
                        outputn = "U [mVH]";
                }

                if (ss.Contains("pH"))
                {
                    outputn = "U [V]";
                }

                if (outputn == "")
                    outputn = ss;

                if (outputn != "")
                {
                    try
                    {
                        // "-" skips range selection. A range is sent only when it differs from
                        // OutputA, and a lookup error is rethrown with the range name.
                        if (outputn != "-")
                           if (OutputA != outputn)
                           {
                             SetOutputType(GetVystup(outputn));
                             OutputA = outputn;
                           }
                       
                    }
                    catch
                    {
                        throw new Exception("chyba Kalibrator nezna" + outputn);
                    }
                }
                // Ni and pH values are converted only after the range is chosen, since RetKalVal
                // takes the range name.
                if (ss.Contains("Ni")) val = RetKalVal(val, outputn);
                if (ss.Contains("pH")) val = LinStr.PhVoltage(val);
            }

            ZapisHodnotu( val);
        }
        
        public bool UstallenaHodnota(double abserr)
        {
            double last = ZmerVystup();
            // Readings are compared 300 ms apart, with another 300 ms pause before the next pair.
            // The method returns true once two readings differ by less than abserr, and false
            // after 20 tries.
            for (int i = 0; i < 20; i++)
            {
                Thread.Sleep(300);
                double actru = ZmerVystup();
                if (Math.Abs(actru - last) < abserr)
                    return true;
                Thread.Sleep(300);
                last = actru;
            }
            return false;
        }
        public void GetSerialNum()
        {
            // The 400 ms timeout stays set after this call.
            _port._port.ReadTimeout = 400;
            try
            {
                byte[] odp = _port.ReadB(new byte[] { Adresa, 0x30, 0, 0, 0, 0 });
                // Bytes 2 and 3 form a big-endian serial number; for example, 0x12 and 0x34 give
                // 4660.
                SerNumKal = odp[2] * 256 + odp[3];
            }
            catch
            {
                throw new Exception("uCal nekomunikuje");
            }
        }

        public string SendKal(ushort uu)
        {
            // The high byte is matched against CodeHigh and the low byte against CodeMid. For
            // example, 0x0584 matches CodeHigh 5 and CodeMid 0x84. The first match's Kind is
            // returned, or null when none matches.
            byte hh = (byte)(uu >> 8);
            byte ll = (byte)(uu & 255);

        foreach (var ii in Vystupy)
            if (ll == ii.CodeMid)
            if (hh == ii.CodeHigh)

                    return ii.Kind;

                
            return null;
        }

        public List<VystupNastaveni> FillOutputs()
        {
            XmlReader xr = null;
            try
            {
            // The list is replaced before the file is opened, so after a failure Vystupy is empty
            // while the method returns null.
            Vystupy=new List<VystupNastaveni>();


                 // Three serial numbers use outputs200.xml and all others use outputs2000p.xml;
                 // both are relative file names.
                 if (SerNumKal == 36945 || SerNumKal == 16443 || SerNumKal == 25051)
                     xr = XmlReader.Create("outputs200.xml");
                else
                     xr = XmlReader.Create("outputs2000p.xml");
            
            while (xr.Read())
            {  
                if ((xr.NodeType == XmlNodeType.Element && xr.Name == "Output"))
                {
                    VystupNastaveni ls = new VystupNastaveni();
                    ls.konstaOut = Convert.ToInt32(xr.GetAttribute("k"));
                    // The hex data attribute splits into four range codes, so "01020304" gives
                    // CodeHigh 1, Mid 2, Low 3 and Lowest 4. A missing numeric attribute converts
                    // to 0. konstaIn is never read from the file.
                    Int64 dd=(Convert.ToInt64(xr.GetAttribute("data"),16));
                    ls.CodeHigh=(byte)(dd>> 24 & 255);
                    ls.CodeMid = (byte)(dd >> 16 & 255);
                    ls.CodeLow = (byte)(dd >> 8 & 255);
                    ls.CodeLowest = (byte)(dd & 255);

                    ls.Kind = xr.GetAttribute("type");
                    ls.nazev = xr.GetAttribute("nazev");
                    ls.Units = xr.GetAttribute("jednotky");
                    ls.LimVal1 = Convert.ToDouble(xr.GetAttribute("LimVal1"));
                    ls.LimVal2 = Convert.ToDouble(xr.GetAttribute("LimVal2"));
                    Vystupy.Add(ls);
                }
            }
            xr.Close();
            return Vystupy;
           }
           catch (Exception ww)
           {
               if (xr != null) xr.Close();
               // Errors are shown in a message box instead of being thrown.
               MessageBox.Show(ww.ToString(),"Chyba",MessageBoxButtons.OK,MessageBoxIcon.Error);
               return null;
           }
        }
    }
}
