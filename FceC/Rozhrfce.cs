/*
 * Helper routines for timing and number conversion: a busy-wait delay, a sleep that aborts with an
 * exception once the public brejk flag is set, hex and text-to-number parsing, and a scale factor
 * read from bits of a code word. The brejk flag is the only state any method reads, so setting it
 * elsewhere can break out of Cekej. VystupUI and CzCultre are only declared here.
 */
using System;

namespace FceC {
    public class Rozhrfce {
        public struct VystupUI {
            public double Hi;
            public double Lo;
            public string typ;
        }
        public bool brejk;
        public bool CzCultre = false;
        public VystupUI vystupUI;
        /// <summary>
        /// Spins the CPU in an empty loop until the wall clock passes the target time, instead of
        /// sleeping.
        /// </summary>
        public void NOP(double durationSeconds) {
            System.TimeSpan duration = System.TimeSpan.FromSeconds(durationSeconds);

            DateTime t1 = DateTime.Now;
            DateTime t2 = t1 + duration;

            do {
            } while (DateTime.Now < t2);
        }// public void NOP(double durationSeconds)
        /// <summary>
        /// Sleeps in two halves and checks brejk after each, so a break request is noticed within
        /// about half the wait.
        /// </summary>
        public void Cekej(int wait) {
            System.Threading.Thread.Sleep(wait / 2);
            if (brejk == true) {
                throw new Exception("BREAK");
            }
            System.Threading.Thread.Sleep(wait / 2);
            if (brejk == true) {
                throw new BreakException("BREAK!");
            }
        }//public void Cekej (int wait)
        public decimal ShortToDecml(string ssxx) {
            // The hex text is read as a signed 16-bit value, so "FFFF" gives -1.
            Int16 x = Convert.ToInt16(ssxx, 16);
            return Convert.ToDecimal(x);
        }// public decimal ShortToDecml(ssxx)
        public double StringToDouble(string data) {
            if (data == null) {
                return 0.0;
            }
            if (data == "-") {
                return 0.0;
            }
            if (data == "") {
                return 0.0;
            }
            data = data.Replace(" ", "");
            // Tries a dot as the decimal separator first, then a comma; if the second parse also
            // fails, its exception propagates to the caller.
            try {
                data = data.Replace(',', '.');
                return Convert.ToDouble(data);
            } catch {
            }
            data = data.Replace('.', ',');

            return Convert.ToDouble(data);
        }//public double StringToDouble(string data)
        /// <summary>
        /// Desetinna funkce.
        /// </summary>
        /// <param name="_data29">kod funkce</param>
        /// <returns>přepočitavaci konstanta, desatina</returns> 
        public int DstnTL(int _data29) {
            int dcml = (_data29 & 0xC000);
            int retval = (1);

            switch (dcml) {
                case (0x4000):
                    retval *= 10;
                    break;
                case (0x8000):
                    retval *= 100;
                    break;
                case (0xC000):
                    retval *= 1000;
                    break;
                default:
                    break;
            }// switch (dcml)
            dcml = _data29;
            // A clear bit with value 16 doubles the factor: 0x4000 gives 20, while 0x4010 gives
            // 10.
            dcml &= 16;
            if (dcml == 0) {
                retval = retval << 1;
            }
            return retval;
        }// public int DstnTL(int _data29)
    }
}
