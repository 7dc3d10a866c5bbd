/*
 * Declares the contracts for calibrators (IKalibrator) and measuring meters (IMereni) used by the
 * device classes. It also declares VystupNastaveni, which describes one calibrator output type and
 * is looked up by Kind.
 */
using System;
using System.Collections.Generic;

namespace Rozhrani
{
    public interface IKalibrator
    {
        void SetPort();
        void SetPortName(string portname);
        string CalibratorType();
        void ClosePort();
        bool GetSTBY();
        void PrepocetFaze(double hodnota, int druh, string LC);
        void SelOut(string Rqst);
        void KontrolaOdpovedi();
        void NastavU();
        bool IsOpen { get; }
        double GetFr();

        string ReadC300Response(string co);
        void NastavU(double hodnota, string jednotka);
        void ZapisHodnotu(double hodnota);
        void NastavFr(double hodnota, bool synchro);
        void EnableCalibration(bool[] bb);
        void DisableCalibration();
        void Reset();
        void Vstup0();
        bool IsCalibrationOn();
        bool HighVolt();
        void HighVoltage(bool val);

        /// <summary>
        /// Selects output type jednotky and sets Value; CalibratorM631 implements it by sending the
        /// type's setup commands and then the value.
        /// </summary>
        void Nastav(double Value, string jednotky);
        string GetJednotky();

        void EnableOnePhase(double U, double I, double posun, int druhPosun, string LC,double Fr);
        void EnableThreePhase(double U, double I, double posun, int druhPosun, string LC, double Fr);
        double GetU();
        double GetI();
    }


    public interface IMereni
    {
        string MeasurementType();
        string CalibrationType { get; }
        void SetPort(string ss);
        void PrepniI();
        void PrepniU();
        /// <summary>
        /// HpMeter returns 0 for voltage and 1 for current.
        /// </summary>
        int IorU();
        bool IsOpen { get; }
        void PrepniIU(String ss);
        float ZmerVystup();
        double UstalenaHodnota();
        void ClosePort();
    }

    /// <summary>
    /// A struct, so values read from a list are copies, and changing a field on one does not change
    /// the stored entry.
    /// </summary>
    public struct VystupNastaveni
    {
        public string Kind;
        public int konstaOut;
        public int konstaIn;
        public byte CodeHigh;
        public byte CodeMid;
        public byte CodeLow;
        public byte CodeLowest;
        public string nazev;
        public string Units;
        public double LimVal1;
        public double LimVal2;
        public System.Collections.Generic.List<string> FileLinear;
        public int filtr;
    }
}
