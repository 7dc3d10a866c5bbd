/*
 * Sends commands to SW.RTDTc switches over a shared Port. SwRTDTcPort must run first to store,
 * configure and open the port, with a NUL line terminator, and PortOK records whether that
 * succeeded.
 */
using Komunikace;
using System.IO.Ports;


namespace Rozhrani
{
    /// <summary>
    /// Obsahuje metody pro komunikaci s přepinačemi SW.RTDTc
    /// </summary>
    public class RtdSwitchController
    {
        private Port SwPort;
        public bool PortOK;
        

        public void Send(string ss)
        {
            // SwPort is null until SwRTDTcPort has run, so calling Send earlier throws
            // NullReferenceException.
            SwPort.Odesli(ss);

        }
        public void SwRTDTcPort(Port rr)
        {

            SwPort = rr;
            try
            {
                SwPort._port.BaudRate = 9600;
                SwPort._port.DataBits = 8;
                SwPort._port.Parity = Parity.Even;
                SwPort._port.NewLine = "\0";


                if (!SwPort._port.IsOpen) SwPort._port.Open();
                PortOK = true;

            }
            catch
            {
                PortOK = false;
                return;
            }
        }


    }
}
