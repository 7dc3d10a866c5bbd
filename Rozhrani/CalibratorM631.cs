/*
 * Drives an M631 calibrator whose output types, listed by SVystupy, are resistance and RTD sensor
 * types, over a KPort. The constructor opens the port at 19200 baud and sends start-up commands.
 * Nastav then selects an output type and writes a value, and ZapisHodnotu rewrites the value for
 * the type Nastav last chose. Values become command strings through Linearization.DataKM631, and
 * output settings are looked up in Vystupy by Kind. Many IKalibrator members here are empty or
 * return fixed values, so calling them has no effect on the device.
 */
using System;
using System.Collections.Generic;
using Komunikace;
using System.Windows.Forms;
using FceC;


namespace Rozhrani
{
    /// <summary>
    /// Obsahuje metody pro komunikaci s kalibratorem M631
    /// </summary>
    public class CalibratorM631 :IKalibrator
 {
        void IKalibrator.EnableCalibration(bool[] xx)
        {
        }

        void IKalibrator.EnableOnePhase(double U, double I, double posun, int druhPosun, string LC, double Fr) 
        {
        }

        void IKalibrator.EnableThreePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
        {
        }

        void IKalibrator.DisableCalibration()
        {
        }

        void IKalibrator.Vstup0()
        {
        }

        void IKalibrator.SetPort()
        {
        }


        void IKalibrator.Reset()
        {
        }

        /// <summary>
        /// Returns the fixed string "-2" without talking to the device.
        /// </summary>
        public string ReadC300Response(string co)
        {
            return "-2";
        }

        void IKalibrator.PrepocetFaze(double dd, int ii, string ss)
        {
        }

        public void NastavU()
        {
        }
        public void NastavU(double hodnota, string jednotka)
        {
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
            return 0;
        }

        public double GetI()
        {
            return 0;
        }

        public double GetFr()
        {
            return 0;
        }

        public bool GetSTBY()
        {
            return false;
        }

        public string GetJednotky()
        {
            // jednota_m defaults to 0, which is not a defined member of JednotkyPolozek, so until
            // it is set to Pt this returns "0".
            return jednota_m.ToString();
        }

        public string SVystupy()
        {
            // Semicolon-separated list of the output type names offered for this device.
            return "RES;RESkOhm;Pt100 [°C];Pt200 [°C];Pt500 [°C];"
                   + "Pt1000 [°C];Ni100/TKR 5000;Ni100/TKR 6180;"
                   + "Ni1000/TKR 6180;Ni1000/TKR 5000;KTY81-1X0;"
                   + "KTY81-121;KTY81-122;KTY81-2;KTY82-1;KTY82-2;KTY83;"
                   + "KTY84;KTY85;A99 PTC";
        }

        public bool IsOpen
        {
            get { return _port._port.IsOpen; }
        }

        public void ClosePort() { _port._port.Close(); }

        public bool IsVystup(string ss)
        {
            foreach (VystupNastaveni vn in Vystupy)
                if (vn.Kind == ss) return true;
            return false;
          
        }

        public void Nastav(double h, string sTyp)
        {
            // The reference resistance is only resent when the type changes. "Pt1000" is tested
            // first because it also contains "Pt100"; other types leave the previous setting in
            // place.
            if (AktualOut != sTyp)
            {
                if (sTyp.Contains("Pt1000"))
                    _port.Odesli("PLAT:ZRES " + 1000);
                else
                    if (sTyp.Contains("Pt100"))
                    _port.Odesli("PLAT:ZRES " + 100);
            }

            AktualOut = sTyp;
            _port.Odesli("OUTP:SHOR OFF");
            // The command order is short off, then the value, then output on; dHodnota keeps the
            // requested value as a decimal.
            string sVal = LinStr.DataKM631(sTyp, h);
            dHodnota = (decimal)h;
            _port.Odpoved(sVal);
            _port.Odesli("OUTP ON");
            Active = true;
        }

        /// <summary>
        /// Relies on AktualOut having been set by an earlier Nastav call, since the value string is
        /// built for that type.
        /// </summary>
        public void ZapisHodnotu(double val)
        {
            string sVal = LinStr.DataKM631(AktualOut, val);
            _port.Odpoved(sVal); 
            _port.Odesli("OUTP ON");
            Active = true;
        }

        public string CalibratorType()
        {
            return "M631";
        }

        public void SetPortName(string ss)
        {
            _port.NastavPort(ss);
        }


        /// <summary>
        /// Uses the same Pt1000-before-Pt100 order as Nastav but does not update AktualOut, so a
        /// later Nastav with a type other than AktualOut resends the resistance.
        /// </summary>
        public void SelOut(string sTyp)
        {
            if (sTyp.Contains("Pt1000"))
                _port.Odesli("PLAT:ZRES " + 1000);
            else
            if (sTyp.Contains("Pt100"))
                _port.Odesli("PLAT:ZRES " + 100);
        }
        public enum JednotkyPolozek { Pt = 1 }

        private Linearization LinStr = new Linearization();
        public KPort _port;

        public decimal dHodnota;
        public List<VystupNastaveni> Vystupy = new List<VystupNastaveni>();
        public int vstupPt = 0;

        
        private string AktualOut;
        public JednotkyPolozek jednota_m;
        /// <summary>
        /// A type containing "ext" is cut to its last three characters before the lookup, so
        /// "extRES" is looked up as "RES". VystupNastaveni is a struct, so setting CodeLowest to
        /// 133 changes only the returned copy, not the entry in Vystupy. No match throws
        /// ItemNotExistsException.
        /// </summary>
        public VystupNastaveni GetVystup(string typ)
        {
            bool ext = false;
            if(typ.Contains("ext"))
            { ext = true; typ = typ.Substring(typ.Length - 3, 3); }
            foreach (VystupNastaveni v in Vystupy)    
                  if (v.Kind == typ)
                  {
                      VystupNastaveni vv = v;
                     
                      if (ext) vv.CodeLowest = 133;
                     return vv;
                  }
            throw new ItemNotExistsException();
        }

        public bool Active = false;

        /// <summary>
        /// Closing before opening makes the open start from a closed port. The reference value 100
        /// and output on are sent next, then SYST:REM through Odpoved, whose reply is discarded.
        /// </summary>
        public CalibratorM631(string port_name)
        {
            _port = new KPort();
            _port.PortName = port_name;
            _port._port.BaudRate = 19200;
            _port._port.Close();
            _port._port.Open();
            _port.Odesli("PLAT:ZRES 100");
            _port.Odesli("OUTP ON");
            _port.Odpoved("SYST:REM");
        }
       
    }
}
