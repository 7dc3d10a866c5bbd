/*
 * Drives a relay switching cascade over a shared serial Port. SetPortRele(Port) configures and
 * opens the port and probes it with "A00". After that, Send and SendCombination transmit
 * "A"-prefixed commands, starting the port first whenever its Stav is false. ReleKomb turns named
 * combinations into two-character hex codes, and DejComm folds a hex request into the ReleA state
 * kept between calls.
 */
using System;
using Komunikace;
using System.IO.Ports;

namespace Rozhrani
{
    /// <summary>
    /// Obsahuje metody pro komunikaci s reléovými spínacími kaskádami
    /// </summary>
    public class CRele
    {
        private Port RelePort;
        public bool PortOK;
        /// <summary>
        /// Relay bit state that DejComm updates and keeps between calls; it starts at 0.
        /// </summary>
        public int ReleA;
        public bool Active = false;

        public void SetPortRele()
        {
            
        }
        public void SetPortRele(Port rr)
        {
           
              RelePort = rr;
            try
            {
                RelePort._port.BaudRate = 9600;
                RelePort._port.DataBits =8;
                 RelePort.KontrolniSoucet = true;
                 RelePort.AdCR = true;

                 if (!RelePort._port.IsOpen) RelePort._port.Open();
                string ss = "A00";
                ss = RelePort.Odpoved(ss);
                // PortOK is only ever set true here, so a reply equal to Port.read_timeout leaves
                // it as it was, while Active still becomes true.
                if (ss != Port.read_timeout) PortOK = true;

                Active = true;
            }
            catch
            {
                PortOK = false;
                return;
            }
        }

        public string ReleKomb(string zadani)
        {
            string krok = "";
            // Any name not listed falls through and yields "", so SendCombination then sends just
            // "A".
            switch (zadani)
            {
                case "00":
                    krok = "00"; break;
                case "UNVN":
                    krok = "60"; break;
                case "UNVR":
                    krok = "68"; break;
                case "URVN":
                    krok = "E0"; break;
                case "URVR":
                    krok = "E8"; break;
                case "INVN":
                    krok = "50"; break;
                case "INVR":
                    krok = "58"; break;
                case "IRVN":
                    krok = "54"; break;
                case "IRVR":
                    krok = "5C"; break;
            }
            return krok;
        }
        public void Send(string ss)
        {

            if (!RelePort.Stav)
            RelePort.Start();
            RelePort.Odpoved("A" + ss);

        }


        public void SendCombination(string ss)
        {
            ss= ReleKomb(ss);
            if (!RelePort.Stav)
                RelePort.Start();
            RelePort.Odpoved("A" + ss);

        }

        public string DejComm(string ss)
        {
            int reset = 0;
            // Bits 0–2 of the request only clear groups of ReleA bits, and the 0xf8 mask keeps
            // them out of ReleA. Example: ReleA 0xFF with "03" gives 0xFF&0xcf=0xCF, then
            // &0x7f=0x4F, then |0, returning "4F".
            reset = Convert.ToInt16(ss, 16);
            if ((reset & 0x01) != 0)
                ReleA &= 0xcf;
            if ((reset & 0x02) != 0)
                ReleA &= 0x7f;
            if ((reset & 0x04) != 0)
                ReleA &= 0xb7;
            ReleA |= reset & 0xf8;
            return (String.Format("{0:X2}", ReleA));
        }


        
        public void ClosePort()
        {
            RelePort.konec();
        }
    }
}
