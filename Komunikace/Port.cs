/*
 * Wraps a SerialPort for two device protocols: text lines ending in CR with an optional
 * two-hex-digit additive checksum, and, in MPort, binary frames closed by a CRC-16. A new Port
 * gets COM3, 19200 baud and a 400 ms read timeout; Odesli clears the buffers, frames and writes a
 * command, Prijmi reads one line, checks and strips the framing, and Odpoved chains the two. MPort
 * adds CRC framing, an echo check and reply parsing that turns device error codes into localized
 * messages through COMError. Most failures are caught and become false, null or read_timeout, with
 * details going to the console through Vyjimka or to a message box. Filtr converts between text
 * filter values and fixed numeric codes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using Komunikace;
using Komunikace.Dialogy;
using System.Resources;

namespace Komunikace
{
    /// <summary>
    /// Obecný komunikační SerialPort
    /// </summary>
    public class Port
    {
        /// <summary>
        /// Public so MPort and callers can use the SerialPort directly; changes made through
        /// BaudRychlost or PortName close and reopen it, while direct changes do not.
        /// </summary>
        public SerialPort _port = new SerialPort();
        /// <summary>
        /// Milliseconds Odesli sleeps after each write; starts at 10, and only the BaudRychlost
        /// setter changes it.
        /// </summary>
        public int _wait = 10;
        /// <summary>
        /// When true, Odesli appends "\r" after the payload and any checksum; exposed as AdCR.
        /// </summary>
        private bool _ad_cr = true;
        /// <summary>
        /// Checksum mode shared by sending and receiving: Odesli appends the checksum and Prijmi
        /// requires and strips it, so both ends must agree. Exposed as KontrolniSoucet.
        /// </summary>
        private bool _ks = false;
        /// <summary>
        /// Resource lookups are keyed by the Port type, so MPort also reads its message texts from
        /// Port's resources.
        /// </summary>
        public ResourceManager rMag = new ResourceManager(typeof(Port));
        /// <summary>
        /// When true, Prijmi removes a leading '&gt;' from each reply.
        /// </summary>
        public bool MaskovatSipku = true;
        /// <summary>
        /// Only applies the defaults; the port stays closed until Start, NastavPort or the PortName
        /// setter opens it.
        /// </summary>
        public Port()
        {
            inicializace();
        }
        /// <summary>
        /// Discarding fails on a closed port, so errors are ignored and the send methods can call
        /// this whatever the port state.
        /// </summary>
        public void ClearBuff()
        {
            try
            {
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Opens the named port at once; if that fails the error is only logged, and the object is
        /// still built with the port closed.
        /// </summary>
        public Port(string PortName)
        {
            inicializace();
            NastavPort(PortName);
        }
        private void inicializace()
        {
            // ReadLine stops at this terminator, which matches the "\r" that Odesli appends.
            _port.NewLine = "\r";
            _port.PortName = "COM3";
            // After 400 ms without a complete line or byte, reads throw TimeoutException, which
            // Prijmi turns into read_timeout and PrijmiB uses to end a frame of unknown length.
            _port.ReadTimeout = 400;
            _port.BaudRate = 19200;
        }
        ~Port()
        {
            if (_port.IsOpen)
                _port.Close();
        }

        /// <summary>
        /// Closes quietly; calling it again or on a closed port has no effect.
        /// </summary>
        public void konec()
        {
            try
            {
                if (_port.IsOpen)
                    _port.Close();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns true at once if the port is already open. A port held by another process
        /// produces a message box naming the port, and every other error is only logged.
        /// </summary>
        public bool Start()
        {
            if (_port.IsOpen)
            {
                return true;
            }
            try
            {
                _port.Open();
                return _port.IsOpen;
            }
            catch (UnauthorizedAccessException)
            {

                MessageBox.Show(_port.PortName + rMag.GetString("PortPouzivan"), "Start", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            catch (Exception e)
            {
                Vyjimka(e);
                return false;
            }
        }

        /// <summary>
        /// The new name is assigned before Open, so on failure the port is left closed under the
        /// new name; the result tells callers whether it opened.
        /// </summary>
        public bool NastavPort(string PortName)
        {
            try
            {
                if (_port.IsOpen)
                    _port.Close();
                _port.PortName = PortName;
                _port.Open();
                return _port.IsOpen;
            }
            catch (Exception ex)
            {
                Vyjimka(ex);
                return false;
            }
        }
        /// <summary>
        /// Buffers are cleared first, so any unread reply to an earlier command is lost. Example:
        /// "AB" with checksum and CR enabled is sent as "AB83\r".
        /// </summary>
        public bool Odesli(string data)
        {
            try
            {
                ClearBuff();
                if (_ks)
                {
                    data=mKontrolniSoucet(data);
                }
                if (_ad_cr)
                    data += "\r";
                _port.Write(data);
                Thread.Sleep(_wait);
                return true;
            }
            catch (Exception e)
            {
                Vyjimka(e);
                return false;
            }
        }

        /// <summary>
        /// Callers detect any receive failure by comparing the reply with this value.
        /// </summary>
        public const string read_timeout="-1";
        /// <summary>
        /// Reads one CR-terminated line and returns its payload without checksum or leading '&gt;';
        /// on timeout, bad checksum or short input it returns read_timeout.
        /// </summary>
        public string Prijmi()
        {
            try
            {
                String data="";
                data = _port.ReadLine();
                if (_ks)
                {
                    // The last two characters of the reply are taken as the hex checksum; a
                    // mismatch is shown and returns read_timeout. A reply shorter than two
                    // characters throws and returns read_timeout.
                    if (data != mKontrolniSoucet(data.Substring(0,data.Length-2)))
                    {
                        MessageBox.Show(rMag.GetString("ErrorCRC"),rMag.GetString("Error"),MessageBoxButtons.OK,MessageBoxIcon.Error);
                        return read_timeout;
                    }
                    // With a checksum the reply is '>' + payload + two hex digits, so Substring(1,
                    // Length-3) removes both. Example: ">1" sums to 62+49=111=0x6F, so ">16F"
                    // verifies and returns "1".
                    if ((MaskovatSipku) && (data.Substring(0,1)==">"))
                    {
                        return data.Substring(1, data.Length - 3);
                    }
                    return data.Substring(0, data.Length - 2);
                }
                // An empty line makes Substring(0,1) throw, and the catch returns read_timeout.
                if ((MaskovatSipku) && (data.Substring(0,1)==">"))
                {
                    return data.Substring(1, data.Length - 1);
                }
                return data;
            }
            catch(Exception e)
            {
                Vyjimka(e);
                return read_timeout;
            }
        }

        /// <summary>
        /// Adds a 2 ms pause to the _wait that Odesli already slept before reading the reply. If
        /// the send fails, Prijmi still waits for and returns a line or read_timeout.
        /// </summary>
        public string Odpoved(string prikaz)
        {
            Odesli(prikaz);
            Thread.Sleep(2);
            return Prijmi();
        }

        /// <summary>
        /// Adds the character codes, keeps the low byte and appends it as uppercase hex padded to
        /// two digits. Example: "AB" gives 65+66=131=0x83, so "AB83"; a sum of 0x10A keeps 0x0A and
        /// appends "0A".
        /// </summary>
        public string mKontrolniSoucet(string data)
        {
            int Soucet=0;
            // The checksum is computed over UTF-16 char values, not over the encoded bytes written
            // to the port.
            char[] byty=data.ToCharArray();
            foreach (char znak in byty)
            {
                Soucet += znak;
            }
            Soucet = Soucet & 255;
            return (data + string.Format("{0:X}", Soucet).PadLeft(2, '0'));
        }
        #region Exceptions
        /// <summary>
        /// Metoda pro hlášení výjimek bez chyby
        /// </summary>
        public void Vyjimka(Exception e)
        {
            Console.WriteLine("{0} Exception caught.", e);
        }

        #endregion
        #region Dialogs
        /// <summary>
        /// Shows the selection dialog again until a chosen port opens or the user cancels; the same
        /// form instance is reused and is disposed only after the loop.
        /// </summary>
        public void DialogVyberPortu()
        {
            string starejPort = _port.PortName;
            frmVyberPortu vyber = new frmVyberPortu(starejPort);
            while (1 == 1)
            {
                DialogResult res = vyber.ShowDialog();
                if (res != DialogResult.OK)
                {
                    break;
                }
                else
                    if (NastavPort(vyber.port))
                    break;
                else
                {
                    // Only the name is restored; the failed NastavPort has already closed the
                    // previous port, so it stays closed.
                    _port.PortName = starejPort;
                    MessageBox.Show(rMag.GetString("VyberPortuNelze"), rMag.GetString("VyberPortu"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            vyber.Dispose();
        }

        /// <summary>
        /// A 0 result means the user cancelled, and nothing changes. Unlike the BaudRychlost
        /// setter, this path leaves _wait unchanged.
        /// </summary>
        public void DialogBaudRychlost()
        {
            int baud = DialogBaudRychlostZobraz(rMag.GetString("RychlostPortu"), _port.BaudRate);
            if (baud != 0)
            {
                // The baud rate is changed with the port closed, and the port is reopened only if
                // it was open before.
                bool open = _port.IsOpen;
                konec();
                _port.BaudRate = baud;
                if (open)
                    Start();
            }
        }

        /// <summary>
        /// Returns the rate picked in the dialog, or 0 when the dialog ends with anything other
        /// than OK.
        /// </summary>
        public int DialogBaudRychlostZobraz(string nadpis,int aktual)
        {
            frmBaudRychlost dialog = new frmBaudRychlost(aktual);
            dialog.Text = nadpis;

            DialogResult can = dialog.ShowDialog();
            dialog.Dispose();
            if (can == DialogResult.OK)
                return dialog.rychlost;
            else
                return 0;

        }


        
        /// <summary>
        /// Drops the first character, e.g. "1ABC" gives "ABC"; an empty string gives "".
        /// </summary>
        public string oddelat_adresu(string data)
        {
            if (data.Length > 0)
                return data.Substring(1, data.Length - 1);
            else
                return "";
        }

        #endregion

        #region Property

        public bool AdCR
        {
            get { return _ad_cr; }
            set { _ad_cr = value; }
        }
        public string PortName
        {
            get { return _port.PortName; }
            // Assigning a name also closes the port and tries to open it under the new name.
            set { NastavPort(value); }
        }
        public int BaudRychlost
        {
            get { return _port.BaudRate; }
            // Closes the port, sets the rate, reopens it only if it was open, then picks _wait
            // from the table below.
            set {
                bool open = _port.IsOpen;
                konec();
                _port.BaudRate = value;
                if (open)
                    Start();
                // Slower rates get longer pauses after each write: 9600 gives 50 ms, and any rate
                // not listed, including faster ones such as 38400, gives 300 ms.
                switch (value)
                {
                    case 19200:
                        _wait = 1;
                        break;
                    case 9600:
                        _wait = 50;
                        break;
                    case 4800:
                        _wait = 100;
                        break;
                    case 2400:
                        _wait = 150;
                        break;
                    case 1200:
                        _wait = 200;
                        break;
                    case 600:
                        _wait = 250;
                        break;
                    default:
                        _wait = 300;
                        break;
                }
            }
        }
        public bool Stav
        { get { return _port.IsOpen; } }
        public bool KontrolniSoucet
        { get { return _ks; } set { _ks = value; } }
        #endregion
    }
    /// <summary>
    /// Adds binary framing on top of Port: a CRC is appended to requests, replies are read byte by
    /// byte and checked, and device error codes come back through COMError.
    /// </summary>
    public class MPort : Port
    {
        #region CRC
        /// <summary>
        /// Returns a new array holding the data followed by the two CRC bytes; the input is not
        /// changed. The CRC is the reflected CRC-16 with polynomial 0xA001 and start value 0xFFFF.
        /// </summary>
        public byte[] CRC(byte[] data)
        {
            int crc = 0xFFFF;
            byte[] d = new byte[data.Length + 2];
            int j = 0;
            foreach (byte b in data)
            {
                d[j] = b;
                j++;
                crc = crc ^ b;
                bool shift;
                for (int i = 0; i < 8; i++)
                {
                    // If the low bit is set before the shift, the polynomial is applied after the
                    // shift.
                    shift = !((crc & 1) == 0);
                    crc = crc >> 1;
                    if (shift)
                        crc = crc ^ 0xA001;
                }
            }
            // The low byte goes first, at d[j], and the high byte follows it.
            d[j+1] = Convert.ToByte((crc & 65280) >> 8);
            d[j] = Convert.ToByte((crc & 255));
            return d;
        }
        #endregion
        /// <summary>
        /// Sends a CRC-framed request and treats success as the device echoing the same frame byte
        /// for byte. A mismatch clears the buffers; a mismatch, timeout or write error returns
        /// false.
        /// </summary>
        public bool OdesliPrijmi(byte[] data)
        {
            try
            {
                ClearBuff();
                data = CRC(data);
                _port.Write(data, 0, data.Length);
                // Exactly as many bytes are read as were sent, so a shorter echo times out and
                // returns false through the catch.
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] != (Convert.ToByte(_port.ReadByte())))
                    {
                        ClearBuff();
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a reply frame: first the address and function bytes, then a length-based or
        /// timeout-based body, and finally a CRC check over all but the last two bytes.
        /// </summary>
        public byte[] PrijmiB()
        {
            List<byte> D = new List<byte>();
            byte chyba=0;
            try
            {
                D.Add(Convert.ToByte(_port.ReadByte()));
                D.Add(Convert.ToByte(_port.ReadByte()));
                // For these function codes the third byte is a data count: count, data, then two
                // CRC bytes. Example: count 4 reads 2+1+4+2=9 bytes.
                if ((D[1] == 0x03) || (D[1] == 0x04) || (D[1] == 0x11))
                {
                    if (D[1] >= 0x80)
                    {
                        D.Add(Convert.ToByte(_port.ReadByte()));
                        chyba = D[2];
                        D.Add(Convert.ToByte(_port.ReadByte()));
                        D.Add(Convert.ToByte(_port.ReadByte()));
                        ClearBuff();
                        if (D[1] < 0x85)
                            throw new COMError(chyba);
                        return D.ToArray();
                    }
                    D.Add(Convert.ToByte(_port.ReadByte()));
                    for (int i = 0; i < D[2]; i++)
                        D.Add(Convert.ToByte(_port.ReadByte()));
                    D.Add(Convert.ToByte(_port.ReadByte()));
                    D.Add(Convert.ToByte(_port.ReadByte()));
                }
                else
                {
                    try
                    {
                        // Frames without a count byte are read until ReadTimeout ends the read, so
                        // this path always takes at least 400 ms with the default timeout.
                        while (1 == 1)
                        {
                            D.Add(Convert.ToByte(_port.ReadByte()));
                        }
                    }
                    catch (TimeoutException)
                    {
                        // A function byte from 0x80 to 0x84 is handled as a device error whose
                        // third byte is the error code.
                        if ((D[1] < 0x85) && (D[1] >= 0x80))
                        {
                            chyba = D[2];
                            throw new COMError(chyba);
                        }
                    }
                }
                // Fewer than three bytes cannot hold data plus a two-byte CRC, so null is
                // returned.
                if (D.Count < 3)
                    return null;
                byte[] c = new byte[D.Count - 2];
                D.CopyTo(0, c, 0, D.Count - 2);
                // The CRC is recomputed over all but the last two bytes, so c has the same length
                // as D and the last two positions can be compared directly.
                c = CRC(c);
                if ((c[c.Length - 2] != D[c.Length - 2]) || (c[c.Length - 1] != D[c.Length - 1]))
                {
                    MessageBox.Show("CRC Error", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // CRCError is not a COMError, so after the message box it falls through to the
                    // general catch and the method returns null.
                    throw new CRCError();
                }
                return D.ToArray();
            }
            catch (COMError e)
            {
                // The error byte is formatted in decimal to build the resource key, e.g. code 2
                // looks up "chybaM2"; the bytes read so far are still returned.
                MessageBox.Show(rMag.GetString("chybaM" + e.Chyba.ToString()), rMag.GetString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return D.ToArray();
            }
            catch (Exception e)
            {
                Vyjimka(e);
                return null;
            }
        }

        /// <summary>
        /// Writes the bytes as given, with no buffer clearing and no CRC.
        /// </summary>
        public bool Odesli(byte[] data)
        {
            try
            {
                _port.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e)
            {
                Vyjimka(e);
                return false;
            }
        }

        /// <summary>
        /// Clears the buffers first and appends the CRC only when a_CRC is true.
        /// </summary>
        public bool Odesli(byte[] data, bool a_CRC)
        {
            try
            {
                ClearBuff();
                if (a_CRC)
                    data = CRC(data);
                _port.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception e)
            {
                Vyjimka(e);
                return false;
            }

        }
    }
    public class CRCError : Exception
    {
        public CRCError()
            : base()
        {
        }
    }
    public class COMError : Exception
    {
        /// <summary>
        /// Error byte reported by the device, used by PrijmiB to choose the message text.
        /// </summary>
        public byte Chyba = 0x00;
        public COMError(byte chyba)
            : base()
        {
            Chyba = chyba;
        }
    }

    /// <summary>
    /// Converts filter settings written with a decimal comma, such as "0,5" or "12", into fixed
    /// codes and back; for every listed value, converting and converting back gives the same
    /// result.
    /// </summary>
    public class Filtr
    {
        public Filtr()
        { }

        /// <summary>
        /// A string that is not listed, including one written with a decimal point such as "0.5",
        /// maps to code 0.
        /// </summary>
        public int filtr2hex(string filtr)
        {
            switch (filtr)
            {
                case "0,1":
                    return (int)Filtr_Hodnoty.hodnoty0_1;
                case "0,2":
                    return (int)Filtr_Hodnoty.hodnoty0_2;
                case "0,3":
                    return (int)Filtr_Hodnoty.hodnoty0_3;
                case "0,4":
                    return (int)Filtr_Hodnoty.hodnoty0_4;
                case "0,5":
                    return (int)Filtr_Hodnoty.hodnoty0_5;
                case "0,6":
                    return (int)Filtr_Hodnoty.hodnoty0_6;
                case "0,7":
                    return (int)Filtr_Hodnoty.hodnoty0_7;
                case "0,8":
                    return (int)Filtr_Hodnoty.hodnoty0_8;
                case "0,9":
                    return (int)Filtr_Hodnoty.hodnoty0_9;
                case "1":
                    return (int)Filtr_Hodnoty.hodnoty1;
                case "1,2":
                    return (int)Filtr_Hodnoty.hodnoty1_2;
                case "1,5":
                    return (int)Filtr_Hodnoty.hodnoty1_5;
                case "2":
                    return (int)Filtr_Hodnoty.hodnoty2;
                case "2,5":
                    return (int)Filtr_Hodnoty.hodnoty2_5;
                case "3":
                    return (int)Filtr_Hodnoty.hodnoty3;
                case "4":
                    return (int)Filtr_Hodnoty.hodnoty4;
                case "5":
                    return (int)Filtr_Hodnoty.hodnoty5;
                case "6":
                    return (int)Filtr_Hodnoty.hodnoty6;
                case "7":
                    return (int)Filtr_Hodnoty.hodnoty7;
                case "8":
                    return (int)Filtr_Hodnoty.hodnoty8;
                case "9":
                    return (int)Filtr_Hodnoty.hodnoty9;
                case "10":
                    return (int)Filtr_Hodnoty.hodnoty10;
                case "12":
                    return (int)Filtr_Hodnoty.hodnoty12;
                case "15":
                    return (int)Filtr_Hodnoty.hodnoty15;
                case "20":
                    return (int)Filtr_Hodnoty.hodnoty20;
                case "25":
                    return (int)Filtr_Hodnoty.hodnoty25;
                case "30":
                    return (int)Filtr_Hodnoty.hodnoty30;
                default:
                    return (int)Filtr_Hodnoty.hodnoty0;
            }
        }

        /// <summary>
        /// A code that is not listed maps to "0", which is also the result for code 0 itself.
        /// </summary>
        public string hex2filtr(int hex)
        {
            switch (hex)
            {
                case (int)Filtr_Hodnoty.hodnoty0_1:
                    return "0,1";
                case (int)Filtr_Hodnoty.hodnoty0_2:
                    return "0,2";
                case (int)Filtr_Hodnoty.hodnoty0_3:
                    return "0,3";
                case (int)Filtr_Hodnoty.hodnoty0_4:
                    return "0,4";
                case (int)Filtr_Hodnoty.hodnoty0_5:
                    return "0,5";
                case (int)Filtr_Hodnoty.hodnoty0_6:
                    return "0,6";
                case (int)Filtr_Hodnoty.hodnoty0_7:
                    return "0,7";
                case (int)Filtr_Hodnoty.hodnoty0_8:
                    return "0,8";
                case (int)Filtr_Hodnoty.hodnoty0_9:
                    return "0,9";
                case (int)Filtr_Hodnoty.hodnoty1:
                    return "1";
                case (int)Filtr_Hodnoty.hodnoty1_2:
                    return "1,2";
                case (int)Filtr_Hodnoty.hodnoty1_5:
                    return "1,5";
                case (int)Filtr_Hodnoty.hodnoty2:
                    return "2";
                case (int)Filtr_Hodnoty.hodnoty2_5:
                    return "2,5";
                case (int)Filtr_Hodnoty.hodnoty3:
                    return "3";
                case (int)Filtr_Hodnoty.hodnoty4:
                    return "4";
                case (int)Filtr_Hodnoty.hodnoty5:
                    return "5";
                case (int)Filtr_Hodnoty.hodnoty6:
                    return "6";
                case (int)Filtr_Hodnoty.hodnoty7:
                    return "7";
                case (int)Filtr_Hodnoty.hodnoty8:
                    return "8";
                case (int)Filtr_Hodnoty.hodnoty9:
                    return "9";
                case (int)Filtr_Hodnoty.hodnoty10:
                    return "10";
                case (int)Filtr_Hodnoty.hodnoty12:
                    return "12";
                case (int)Filtr_Hodnoty.hodnoty15:
                    return "15";
                case (int)Filtr_Hodnoty.hodnoty20:
                    return "20";
                case (int)Filtr_Hodnoty.hodnoty25:
                    return "25";
                case (int)Filtr_Hodnoty.hodnoty30:
                    return "30";
                default:
                    return "0";
            }
        }
        /// <summary>
        /// The values are distinct, which the switch in hex2filtr needs in order to compile and
        /// which makes the mapping reversible.
        /// </summary>
        private enum Filtr_Hodnoty
        {
            hodnoty0 = 0x0000,
            hodnoty0_1 = 0x0600,
            hodnoty0_2 = 0x0D00,
            hodnoty0_3 = 0x1300,
            hodnoty0_4 = 0x1A00,
            hodnoty0_5 = 0x0E20,
            hodnoty0_6 = 0x1120,
            hodnoty0_7 = 0x1420,
            hodnoty0_8 = 0x1720,
            hodnoty0_9 = 0x1A20,
            hodnoty1 = 0x1D20,
            hodnoty1_2 = 0x1240,
            hodnoty1_5 = 0x1740,
            hodnoty2 = 0x1F40,
            hodnoty2_5 = 0x2640,
            hodnoty3 = 0x2E40,
            hodnoty4 = 0x2660,
            hodnoty5 = 0x2F60,
            hodnoty6 = 0x3960,
            hodnoty7 = 0x4360,
            hodnoty8 = 0x3580,
            hodnoty9 = 0x3C80,
            hodnoty10 = 0x4280,
            hodnoty12 = 0x5080,
            hodnoty15 = 0x48A0,
            hodnoty20 = 0x5FA0,
            hodnoty25 = 0x59C0,
            hodnoty30 = 0x6BC0,
        }
    }
}
