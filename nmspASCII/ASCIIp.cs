/*
 * Talks to a serial-connected device in three framings, chosen by public mode flags: binary Modbus
 * RTU frames with the CRC-16 from GetCRC, Modbus ASCII lines with the LRC from LRC, and text
 * commands. A text command is 'T', a command letter, the text address Adresa and hex fields, with
 * an optional checksum from AddLRC; MakeOldMsg produces an older variant. SendMsg dispatches a
 * text command by its second character, while RdEE, RdEEs and WrEE turn a register number into
 * whichever exchange the flags select, and helpers for bit masking, floats, serial numbers, baud
 * detection and dates build on them. A binary exchange clears both port buffers, writes the frame,
 * lets GetResponse size the reply from its third byte and checks it with CheckResponse. Binary
 * exchanges also leave their outcome in shared public fields (modbusStatus, the hex texts MBComm
 * and MBREsp, the mbByte copy), and Open or SPOpen must configure the port first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Komunikace;
using System.IO.Ports;
using System.Threading;
using FceC;

namespace nmspASCII
{
    /// <summary>
    /// One instance owns the port wrapper SPort and all protocol state, so the mode flags set by
    /// Open, SPOpen or spMB_A steer every later call on the same instance.
    /// </summary>
    public class ASCIIp
    {
        /// <summary>
        /// Text of the last outcome. Many methods return only null, false or "-1" on failure and
        /// leave the reason here, and several exceptions are built from it.
        /// </summary>
        public string modbusStatus;
        /// <summary>
        /// Copied from SPort.Stav after Open, SPOpen and PortKonec only; the exchanges do not
        /// refresh it.
        /// </summary>
        public bool Stav;
        
        /// <summary>
        /// Selects Modbus ASCII. SendFc3, SendCommand, SendMsg, RdEE and RdEEs test pMB_A and then
        /// send colon-prefixed hex lines ended by CR LF. pMB is cleared so the binary branches
        /// keyed on pMB are skipped.
        /// </summary>
        public void spMB_A()            // spusteni pro modbus ASCII (podle standardu, misto :)
        {
            pMB_A = true;    
            pMB = false;
            SPort._port.NewLine = "\r\n";
         }
       
        public static string typPristroj;
        public bool KSum = false;
        /// <summary>
        /// Receives a byte copy of the last accepted reply in RdRAMEE, SendFc1, SendFc06 and
        /// SendReset. The copy loops index it up to the reply length, so replies are expected to
        /// fit in 16 bytes.
        /// </summary>
        public byte[] mbByte = new byte[16];
        public string[] LearnData = new string[52];
        public string[] LearnFlData = new string[32];
        public bool GXNEnable = false;
        public bool OldProtokol = false;
        public bool PMA_protokol = false;
        /// <summary>
        /// Binary slave address written into byte 0 of RTU frames and into the first two hex digits
        /// of ASCII frames; ZmenaAdresyMB and ChangeBd reassign it.
        /// </summary>
        public byte address = 1;
        string WrChyba = "nezdařilo se zapsat do převodniku\r\n";
        /// <summary>
        /// Text address placed after the command letter, as in "TZ" + Adresa + register. WrMsgs
        /// looks for Adresa + "0" to tell whether a command already carries its address.
        /// </summary>
        public string Adresa = "A";
        public string AdrSnd = "";
        public bool pMB_A;
        public bool pHWG = false;
        public bool pMB = false;
        public bool newMB = false;
        public bool pZd = false;
        /// <summary>
        /// Set when EEPROM content was rewritten (VerEE, and LinearRqst after a write) and cleared
        /// by a successful SendReset.
        /// </summary>
        public bool NdReset = false;
        public int[] desMist = new int[2]{ 1, 1 };
        public string LinearType = "";
        /// <summary>
        /// SendDec's choice of value query: true sends the TD form, false the TF form. SendDec
        /// switches it depending on which form answers in a parsable way.
        /// </summary>
        public bool FceDecFD = true;
        /// <summary>
        /// MBComm and MBREsp hold the last binary request and reply as hex text with spaces between
        /// bytes; SendFc06 and SendReset write MBREsp without separators.
        /// </summary>
        public string MBComm;
        public string MBREsp;
        public Komunikace.Port SPort = new Komunikace.Port();
        public bool brejk = false;
        /// <summary>
        /// Scale factors that SendMsg's 'a' command multiplies into readings of indices 0 to 9.
        /// </summary>
        public double[] ACM_JmH= new double[10];
        /// <summary>
        /// When set, EEPROM reads in RdEE, RdEEs and SendMsg 'M' use RdEE_ACM (function 0x65)
        /// instead of a register read at 0x1000 plus the EEPROM address.
        /// </summary>
        public bool MB_Obsatix;
        /// <summary>
        /// Returned by RdEEs for address 0 in the old text protocol instead of asking the device.
        /// </summary>
        public short intMin_l02;
        public ASCIIp() {   }
        ~ASCIIp()        { }
        
        /// <summary>
        /// Close runs first because the port settings are changed here, then the port is reopened
        /// and Modbus RTU mode is selected. The 50 ms read timeout is the base value that
        /// SendReset, SendSpc and TKA raise for single exchanges and set back to 50 afterwards.
        /// </summary>
        public void Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits)
        {
            SPort._port.Close();
            SPort._port.PortName = portName;
            SPort._port.BaudRate =  baudRate;
            SPort._port.DataBits = databits;
            SPort._port.Parity = parity;
            SPort._port.StopBits = stopBits;
            SPort._port.ReadTimeout = 50;
            SPort._port.WriteTimeout = 20;
            SPort._port.Open();
            Stav = SPort.Stav;
            pMB = true;
            pHWG = false;
          }

        /// <summary>
        /// Shuts the wrapper down through SPort.konec and copies its state into Stav.
        /// </summary>
        public void PortKonec() 
        {
            SPort.konec();
            Stav = SPort.Stav;
        }
        
        /// <summary>
        /// Moves the device to a new binary address held in the low byte of EEPROM word 0x32. The
        /// high byte is kept: 0x0C01 with bb = 5 gives 0x0C05.
        /// </summary>
        public void ZmenaAdresyMB (ushort bb)
        {
            ushort tmp = (ushort)RdEE(0x32);
            tmp = (ushort)((tmp & 0xff00) + (bb));
            // The write and the reset still use the old address, so the local address changes only
            // after both have been accepted; a throw from either leaves address unchanged.
            WrEE(0x32, tmp);
            SendReset();
            address = (byte)bb;
        }

        //----------------------------
        public bool SPOpen(string portName, int baudRate, string adr)
        {
            // Only a closed port is configured. Adresa, name and baud go through the wrapper, CR
            // becomes the line terminator for text commands, and SPort.Start opens the port; an
            // exception becomes false with the reason in modbusStatus. An already open port also
            // returns false without touching its settings.
            if (!SPort._port.IsOpen)
            {
                Adresa = adr;
                SPort.PortName = portName;
                SPort.BaudRychlost = baudRate;
                SPort._port.ReadTimeout = 50;
                SPort._port.WriteTimeout = 20;
                SPort._port.NewLine = "\r";
                try
                {
                    SPort.Start();
                    Stav = SPort.Stav;
                }
                catch (Exception e)
                {
                    modbusStatus = "Error opening " + portName + ": " + e.Message;
                    return false;
                }
                
                modbusStatus = portName + " opened successfully";
                return true;
            }
            else
            {
                modbusStatus = portName + " already opened";
                return false;
            }
        }
        
        /// <summary>
        /// Standard Modbus RTU CRC-16 with initial value 0xFFFF and reflected polynomial 0xA001. It
        /// covers every byte except the last two, which are the CRC slot, so callers pass the whole
        /// frame.
        /// </summary>
        private void GetCRC(byte[] message, ref byte[] CRC)
        {
            ushort CRCFull = 0xFFFF;
            char CRCLSB;
            for (int i = 0; i < (message.Length) - 2; i++)
            {
                CRCFull = (ushort)(CRCFull ^ message[i] );

                for (int j = 0; j < 8; j++)
                {
                    CRCLSB = (char)(CRCFull & 0x0001);
                    // Shifts right one bit; the 0x7FFF mask clears the top bit, and 0xA001 is
                    // folded in when the bit shifted out was 1.
                    CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);

                    if (CRCLSB == 1)
                        CRCFull = (ushort)(CRCFull ^ 0xA001);
                }
            }
            // Low byte goes to CRC[0] and high byte to CRC[1], and callers store them in that
            // order, as Modbus RTU sends the CRC low byte first.
            CRC[1] = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = (byte)(CRCFull & 0xFF);
          }

        /// <summary>
        /// Fills the fixed header big-endian: address, function, start register high and low, count
        /// high and low, then the CRC over everything before the last two bytes. For address 1,
        /// function 3, start 0x1030, count 1, the frame is 01 03 10 30 00 01 and then the CRC.
        /// </summary>
        private void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            byte[] CRC = new byte[2];

            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            // For function 6, bytes 4 and 5 carry the value written, which the caller stores
            // before this call, so the count is not written over them.
            if (type != 6)
            {
                message[4] = (byte)(registers >> 8);
                message[5] = (byte)registers;
             }
            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
          }
        
        /// <summary>
        /// Reads a binary reply byte by byte. The third byte decides the total: 8 bytes for
        /// functions 6, 8, 5 and 0x68, otherwise 5 plus the byte count, so 01 03 04 … asks for 9
        /// bytes. A read timeout ends the loop through the empty catch, and whatever arrived is
        /// returned with its length.
        /// </summary>
        private int GetResponse(out byte[] rspns, ushort lnght)
        {
            int a = 0;
            byte address = 0x01;
            List<byte> data = new List<byte>();
            int bytes =0;
            int bytesToRead = 0x10;

            try
            {
                while (bytes < bytesToRead)
                {
                    // ReadByte waits at most ReadTimeout, 50 ms by default, and its
                    // TimeoutException ends reading.
                    data.Add((byte)SPort._port.ReadByte());
                    bytes++;
                    if (bytes == 3)
                    {
                        if (data[1] == 0x06 || data[1] == 0x08 || data[1] == 0x05 || data[1] == 0x68)
                            bytesToRead = 8;
                        else
                            bytesToRead = 5 + data[2];
                    }
                 }
            }catch{}          
            byte functionCode = 0x00;
            byte dataLength = 0x00;
            // With at least three bytes received, the bytes are returned as they are, even when
            // the reply stopped short; CheckResponse then rejects the short frame.
            try
            {
                functionCode = data[1];
                dataLength = data[2];

                rspns = data.ToArray();
                a = bytes;
            }
            catch
            {
                // Reached when fewer than three bytes arrived. A 16-byte frame is rebuilt with
                // address 1 and whatever function code was read, then the remaining bytes are read
                // from the port. The length is 5 for exception codes (bit 0x80 or 0xE7), 31 for
                // 0x2B, 8 for 0x08, 0x06 and 0x6A, and otherwise byte count plus 5.
                a = 0;
                if ((functionCode & 0x80) != 0)
                { a = 5; }
                if (functionCode == 0xE7)
                {
                    a = 5;
                }
                if (functionCode == 0x2B) a = 31;
                if ((functionCode == 0x08) || (functionCode == 0x06) || (functionCode == 0x6A))
                { a = 8; }
                if (a == 0)
                    a = dataLength + 5;
                byte[] message = new byte[16];
                message[0] = address;
                message[1] = functionCode;
                if (functionCode != 0x2B)
                    message[2] = dataLength;
                for (int i = 3; i < a; i++)
                    message[i] = (byte)SPort._port.ReadByte();
                rspns = message;
            }
            return a;
        }

        /// <summary>
        /// lthr limits the check to the first lthr bytes, which matters for the 16-byte frames
        /// GetResponse may return; 0 means the whole array. The CRC is recomputed over the copy and
        /// compared with its last two bytes, low byte first.
        /// </summary>
        private bool CheckResponse(byte[] response, int lthr)
        {
            byte[] CRC = new byte[2];
            if (lthr == 0) lthr = response.Length;
            byte[] rspns = new byte[lthr];

            for (int i = 0; i < lthr; i++)
                rspns[i] = response[i];
            
            GetCRC(rspns, ref CRC);
            
            if ((CRC[0] == rspns[rspns.Length - 2]) && (CRC[1] == rspns[rspns.Length - 1]))
            {
                return true;
            }
            else
                return false;
        }
        
        /// <summary>
        /// Generic register read with any function code fce (3 here, 0x69 from SendMsg 'G'). It
        /// returns the big-endian words, or one word for an exception reply, or null on CRC error,
        /// closed port or any exception; modbusStatus tells which.
        /// </summary>
        public ushort[]  RdRAMEE(ushort fce, ushort start, ushort registers)
        {
            int a;
            byte[] response;
            try
            {
             if (SPort._port.IsOpen)
             {
              // Stale bytes in either buffer would shift the reply that GetResponse parses by
              // position, so both are discarded before each request.
              SPort._port.DiscardOutBuffer();
              SPort._port.DiscardInBuffer();
              byte[] message = new byte[8];
              BuildMessage(address, (byte)fce, start, registers, ref message);
              try
              {
                  MBComm = BitConverter.ToString(message); MBComm = MBComm.Replace('-', ' ');
                  SPort._port.Write(message, 0, message.Length);
                  a = GetResponse(out response, (ushort)(5 + 2 * registers));
              }
              catch (Exception e)
              {
                  modbusStatus = "Error in read event: " + e.Message;
                  return null;
              }
              if (CheckResponse(response, 0))
              {
                  // An exception reply returns one word made of the function byte and the
                  // exception code, e.g. 83 02 gives 0x8302, so callers can tell it from data only
                  // by inspecting the value or modbusStatus.
                  if ((response[1] & 0x80) != 0)
                  {
                      ushort[] val = new ushort[1];
                      val[0] = (ushort)((response[1] << 8) + response[2]);
                      modbusStatus = "Error 84"; 
                      return val;
                  }
                  else
                  {
                      // The byte count is halved into words: 01 03 04 00 0A 01 F4 … gives {
                      // 0x000A, 0x01F4 }.
                      ushort[] res = new ushort[response[2] >> 1];
                      modbusStatus = "";
                      MBREsp = "";
                      for (int i = 0; i < (response[2] >> 1); i++)
                      {
                          res[i] = response[2 * i + 3];
                          res[i] <<= 8;
                          res[i] += response[2 * i + 4];
                      }
                      // MBREsp is rebuilt as two-digit hex bytes with spaces, and the raw bytes
                      // are copied into mbByte; an index overflow here is caught by the outer
                      // catch and yields null.
                      for (int i = 0; i < a; i++)
                      {
                          MBREsp = MBREsp + string.Format("{0:X}", response[i]).PadLeft(2, '0') + " ";
                          mbByte[i] = response[i];
                      }
                     modbusStatus = "...Read successful";
                      return res;
                  }
              }
              else
              {
                  modbusStatus = "CRC error"; return null;
              }
             }
             else
             {
                 modbusStatus = "Serial port not open"; return null;
             }
            }
            catch
            { }
            return null;
        }
        
        /// <summary>
        /// ii 0 or 1 selects the command TGA0007 or TGA0008, and the reply text is parsed whole as
        /// a hexadecimal integer; any other ii throws IndexOutOfRangeException.
        /// </summary>
        public int ACMRdVstup (int ii)
        {
            string[] ss = { "07", "08" };
            string s_res;
            s_res = SendCommand("TGA00" + ss[ii]);
          return Convert.ToInt32(s_res, 16);
         }

        /// <summary>
        /// Function 1 read of registers counted as bits. The reply's byte count is halved into
        /// words like RdRAMEE, except that a one-byte count gives a single value taken from
        /// response[3].
        /// </summary>
        public ushort[] SendFc1(ushort start, ushort registers)
        {
            int a;
            byte[] response;

            try
            {
                if (SPort._port.IsOpen)
                {
                    SPort._port.DiscardOutBuffer();
                    SPort._port.DiscardInBuffer();
                    byte[] message = new byte[8];
                    
                    BuildMessage(address, 1, start, registers, ref message);
                    try
                    {
                        MBComm = BitConverter.ToString(message); MBComm = MBComm.Replace('-', ' ');
                        SPort._port.Write(message, 0, message.Length);
                        a = GetResponse(out response, (ushort)(5 + 2 * registers/8));
                    }
                    catch (Exception e)
                    {
                        modbusStatus = "Error in read event: " + e.Message;
                     return null;
                    }

                    if (CheckResponse(response, 0))
                    {
                        if ((response[1] & 0x80) != 0)                      {
                            ushort[] val = new ushort[1];
                            val[0] = (ushort)((response[1] << 8) + response[2]);
                            modbusStatus = "Error 84"; return val;
                        }
                        else
                        {
                            byte registrs = (byte)(response[2] >> 1);
                            modbusStatus = "";
                            MBREsp = "";
                            ushort[] res;
                            // A byte count of 1 halves to 0, so that case is handled separately:
                            // reply 01 01 01 05 … returns { 5 }.
                            if (registrs == 0)
                            {
                                registrs += 1;
                                res = new ushort[registrs];
                                res[0] = response[3];
                            }
                            else
                            {
                                res = new ushort[registrs];
                                for (int i = 0; i < registrs; i++)
                                {
                                    res[i] = response[2 * i + 3];
                                    res[i] <<= 8;
                                    res[i] += response[2 * i + 4];
                                }
                            }
                            for (int i = 0; i < a; i++)
                            {
                                MBREsp = MBREsp + string.Format("{0:X}", response[i]).PadLeft(2, '0') + " ";
                                mbByte[i] = response[i];
                            }
                            modbusStatus = "...Read successful";
                            return res;
                        }
                    }
                    else
                    {
                        modbusStatus = "CRC error"; return null;
                    }
                }
                else
                {
                    modbusStatus = "Serial port not open"; return null;
                }
            }
            catch
            { }
            return null;
        }
        /// <summary>
        /// Function 3 read that reports success as a bool and the words through values. On failure
        /// values is null, or holds the single exception word as in RdRAMEE. In pMB_A mode the
        /// request goes out as an ASCII line, ":" + hex + LRC, and the reply is still read by
        /// GetResponse.
        /// </summary>
        public bool SendFc3(byte address, ushort start, ushort registers, out ushort[] values)
        {
            byte[] response;

            if (SPort._port.IsOpen)
            {
                SPort._port.DiscardOutBuffer();
                SPort._port.DiscardInBuffer();
                byte[] message = new byte[8];
                
                string request ;
                if (pMB_A)
                {
                    try
                    {
                        // Address 2 digits, function 03, start and count 4 digits each, so address
                        // 1, start 0x1030, count 1 gives "010310300001" and the LRC 0xBB is
                        // appended.
                        request =string.Format("{0:X2}", address) + "03" + string.Format("{0:X4}", start) + string.Format("{0:X4}",registers) ;
                        request = ":" + request + string.Format("{0:X2}", LRC(request));
                        request = request.ToUpper();
                        SPort._port.WriteLine(request);
                    }
                    catch
                    { }
                }
                else
                {
                    BuildMessage(address, 3, start, registers, ref message);
                    MBComm = BitConverter.ToString(message); MBComm = MBComm.Replace('-', ' ');
                    SPort._port.Write(message, 0, message.Length);
                }
                string kategor="";
                try
                {
                    GetResponse (out response, (ushort)(5 + 2 * registers));
                    // On an exception reply the fixed request that PovolitKalibraci also uses is
                    // sent through SendSpc and the original frame is resent once. The suffix "
                    // AnR9" marks in MBREsp that this retry happened.
                    if ((response[1] & 0x80) != 0)
                    {
                        byte [] mby={0x00, 0x67, 0xec, 0x21};
                        mby[0]= address;
                        if(!SendSpc(mby, out values))
                        {throw new Exception("Time");}
                        kategor  ="  AnR9";
                       SPort._port.Write(message, 0, message.Length);
                       GetResponse(out response, (ushort)(5 + 2 * registers));
                    }   
                    // MBREsp is set from the raw reply before the CRC is checked, so it also shows
                    // replies that are then rejected.
                    MBREsp = BitConverter.ToString(response); MBREsp = MBREsp.Replace('-', ' ');
                    MBREsp += kategor;
                }
                catch (Exception e)
                {
                    modbusStatus = "Error in read event: " + e.Message; values = null; 
                    return false;
                }

                if (CheckResponse(response, 0))
                {
                    if ((response[1] & 0x80) != 0)
                    {
                        ushort[] val = new ushort[1];
                        val[0] = (ushort)((response[1] << 8) + response[2]); modbusStatus = "Error 84";
                        values = val;
                        return false;
                    }
                    else
                    {
                        // Words are assembled big-endian from the byte count, as in RdRAMEE;
                        // status "Read successful" goes with true.
                        ushort[] res = new ushort[response[2] >> 1];
                        for (int i = 0; i < response[2] / 2; i++)
                        {
                            res[i] = response[2 * i + 3];
                            res[i] <<= 8;
                            res[i] += response[2 * i + 4];
                        }
                        modbusStatus = "Read successful";
                        values = res;
                        return true;
                    }
                }
                else
                {
                   
                    modbusStatus = "CRC error"; values = null; return false;
                }
            }
            else
            {
                modbusStatus = "Serial port not open"; values = null; return false;
            }
        }
        /// <summary>
        /// Same shape as SendFc3 for function 4, with no ASCII path and no retry after an exception
        /// reply.
        /// </summary>
        public bool SendFc4(byte address, ushort start, ushort registers, out ushort[] values)
        {
            byte[] response;

            if (SPort._port.IsOpen)
            {
                SPort._port.DiscardOutBuffer();
                SPort._port.DiscardInBuffer();
                byte[] message = new byte[8];

                BuildMessage(address, 4, start, registers, ref message);

                MBComm = BitConverter.ToString(message); MBComm = MBComm.Replace('-', ' ');
                try
                {
                    SPort._port.Write(message, 0, message.Length);
                    GetResponse(out response, (ushort)(5 + 2 * registers));
                    MBREsp = BitConverter.ToString(response); MBREsp = MBREsp.Replace('-', ' ');

                }
                catch (Exception e)
                {
                    modbusStatus = "Error in read event: " + e.Message; values = null; return false;
                }
                
                if (CheckResponse(response, 0))
                {
                    if ((response[1] & 0x80) != 0)
                    {
                        ushort[] val = new ushort[1];
                        val[0] = (ushort)((response[1] << 8) + response[2]); modbusStatus = "Error 84";
                        values = val;
                        return false;
                    }
                    else
                    {
                        ushort[] res = new ushort[response[2] >> 1];
                        for (int i = 0; i < response[2] / 2; i++)
                        {
                            res[i] = response[2 * i + 3];
                            res[i] <<= 8;
                            res[i] += response[2 * i + 4];
                        }
                        modbusStatus = "Read successful";
                        values = res;
                        return true;
                    }
                }
                else
                {
                    modbusStatus = "CRC error"; values = null; return false;
                }
        }
        else
        {
            modbusStatus = "Serial port not open"; values = null; return false;
        }
    }
        
        /// <summary>
        /// Writes one register from a command text whose last seven characters are three hex digits
        /// of register and four of value. The register gets 0x1000 added. The return value is seven
        /// hex characters cut from the echoed reply, or "-1" or "err command", with modbusStatus
        /// explaining.
        /// </summary>
        public string SendFc06(byte address, string ss)
        {
         
            ushort start, data;
            try { 
                // "TZA00320105" gives start 0x032 and data 0x0105; the request becomes 01 06 10 32
                // 01 05 plus the CRC for address 1.
                start = Convert.ToUInt16(ss.Substring(ss.Length - 7, 3),16);
                data = Convert.ToUInt16(ss.Substring(ss.Length - 4, 4), 16);
              } 
            catch { return ("err command");}

           
            
            byte[] response;
            
            if (SPort._port.IsOpen)
            {
                SPort._port.DiscardOutBuffer();
                SPort._port.DiscardInBuffer();
                byte[] message = new byte[8];
                // The value bytes are placed before BuildMessage, which leaves bytes 4 and 5
                // untouched for function 6.
                message[4] = (byte) ((data & 0xff00) >> 8);
                message[5] = (byte)(data & 0xff);

                ushort start1 = start;

                // OR with 0x1000 maps the EEPROM address into the register range used by RdEE and
                // RdEEs (adrs + 0x1000); registers above 0xFFF are not reachable this way.
                start1 |= 0x1000;
                ushort registers = 0x001;

                BuildMessage(address, 6, start1, registers, ref message);
                MBComm = BitConverter.ToString(message); MBComm = MBComm.Replace('-', ' ');

                
                              
                int a=0;
                try
                {
                    SPort._port.Write(message, 0, message.Length);
                    a = GetResponse( out response, 8);
                    // A reply with another function code returns -1 with Error plus the byte at
                    // index 2, the exception code for an exception reply, in modbusStatus, without
                    // a CRC check.
                    if (response[1] != 0x6) { modbusStatus = "Error" + response[2]; return "-1"; }
                }
                catch (Exception e)
                {
                    modbusStatus = "Error in write event: " + e.Message; return "-1";
               
                }
                if (CheckResponse(response, a))
                {
                    modbusStatus = "";
                    MBREsp = "";
                    for (int i = 0; i < a; i++)
                    {
                        MBREsp += string.Format("{0:X}", response[i]).PadLeft(2, '0');
                        mbByte[i] = response[i];
                    }
                    modbusStatus = "...Write successful";
                    // MBREsp here has no separators, so for the echo 01 06 10 32 01 05 … the text
                    // is "010610320105…" and characters 5 to 11 give "0320105": the low three
                    // digits of the register followed by the value.
                    string ss1 = MBREsp.Substring(5, 7);
                    return ss1;
                   
                }
                else { modbusStatus = "CRC error"; return "-1"; }
            }
            else
            {
                modbusStatus = "Serial port not open"; return "-1";
            }
        }

        /// <summary>
        /// Rewrites a current-style text command into the older command set. The first seven
        /// characters select the mapping, TZA00 and TEA00 commands carry their last four characters
        /// as the value, and any remaining 'Z' becomes 'z'. Commands shorter than 7 characters pass
        /// through unchanged.
        /// </summary>
        private string MakeOldMsg(string SRqs, ushort DataEE)
        {

            if (SRqs.Length < 7) return SRqs;
            string oldAdr = "";
            // For "TZA002E0105" oldAdr is "0105", so the result becomes "TPA30105".
            if (SRqs.Contains("TZA00")) oldAdr = SRqs.Substring(SRqs.Length - 4, 4);
            if (SRqs.Contains("TEA00")) oldAdr = SRqs.Substring(SRqs.Length - 4, 4);
            string DenMes;
            switch (SRqs.Substring(0, 7))
            {
                case "TMA0030": //StatusPrevodnik?
                    SRqs = "TIA9";
                    break;
                case "TMA002B": //SerNo
                    SRqs = "TIA6";
                    break;

                case "TMA0031": //SerNo
                    SRqs = "TIA:";
                    break;
                
             
                case "TMA10":  //DatSW
                    SRqs = "TIA0";
                    break;
                case "TMA002A": //DatHW
                    SRqs = "TIA4";
                    break;
                case "TMA002E": //StatusFC
                    SRqs = "TIA7";
                    break;
                case "TMA002F": //StatusfC
                    SRqs = "TIA8";
                    break;
                case "TMA0033": //StatusfX
                    SRqs = "TIA1";
                    // With pZd set, register 0x33 is asked for with the plain text ID instead of
                    // TIA1.
                    if (pZd) SRqs = "ID";
                    break;

               
                
                //**********TZ
                case "TZA0030": //ulozeni TS 1
                    SRqs = "TPA5" + oldAdr;
                    break;

                case "TZA0031": //ulozeni TS 1
                    SRqs = "TPA6" + oldAdr;
                    break;

                case "TZA002A": //ulozeni TS 0
                    SRqs = "TPA0" + oldAdr;
                    break;
                case "TZA002B": //ulozeni TS 2
                    SRqs = "TPA2" + oldAdr;
                    break;
                case "TZA002D": //ulozeni dne v mesici
                    // The day of the month, padded to two digits, is inserted between TWA3 and the
                    // four value characters taken from index 7, so "TZA002D0324" becomes "TWA3" +
                    // day + "0324".
                    DenMes = Convert.ToString(DateTime.Now.Day).PadLeft(2, '0');
                    SRqs = "TWA3" + DenMes + SRqs.Substring(7, 4);
                    break;
                case "TZA002E": //Roletka 
                    SRqs = "TPA3" + oldAdr;
                    break;
                case "TZA002F": //Roletka 
                    SRqs = "TPA4" + oldAdr;
                    break;
                case "TEA0020":
                    // The TEA0020 command keeps its form but is delayed 200 ms before sending.
                    Thread.Sleep(200);
                    SRqs = "TEA0020" + oldAdr;
                    break;
            }
            SRqs= SRqs.Replace('Z', 'z');
            return SRqs;
        }
        
         /// <summary>
         /// Converts a text command into a Modbus ASCII line and returns the raw reply line,
         /// including its CR LF. Only strings starting with 'T' are converted; others are sent as
         /// given, upper-cased.
         /// </summary>
         public string SendMB_ASC(string ss)
        {
            int lrc;
            if(ss[0]=='T')
            {
                switch (ss[1])      // [0]- zacatek, 
                                    // [1]-prikaz
                                    // [2]- adresa
                {
                    case 'M':
                        // 'M' becomes a function 3 read of one register: address 1 and "TMA0030"
                        // give "01" + "031" + "030" + "0001", i.e. register 0x1030. The LRC sums
                        // bytes 01 03 10 30 00 01 to 0x45 and appends 0xBB, so ":010310300001BB"
                        // is sent.
                        ss = string.Format("{0:x2}", address) + "031" + ss.Remove(0, 4) + "0001"; break;
                    case 'D':
                        ss = string.Format("{0:x2}", address) + "0300010001"; break;
                    case 'F':
                        ss = string.Format("{0:x2}", address) + "0300660001"; break;
                        

                    case 'R':
                        ss = string.Format("{0:x2}", address) + "080001FF00"; break;
                    case 'Z':
                        // 'Z' becomes a function 6 write of register 0x1000 plus the three address
                        // digits, with the value digits following, e.g. "TZA00320105" gives
                        // "010610320105".
                        ss = string.Format("{0:x2}", address) + "061"+ ss.Remove(0,4); break;
                }
                if (ss == "ID")
                    ss = string.Format("{0:x2}", address) + "0310330001";

                // LRC returns -1 when the text is not valid hex pairs; the 0xFF mask turns that
                // into FF rather than a negative number.
                lrc = LRC(ss);
                lrc &= 0xff;
                ss= ss + string.Format("{0:x2}",lrc);
                ss = ":" + ss;
            }
            ss = ss.ToUpper();
            SPort._port.NewLine = "\r\n";
            SPort._port.DiscardInBuffer();
            SPort._port.WriteLine(ss);
            string nacti ="";
            byte[] bb= new byte[18];
            int ii = 0;
            // Bytes are read until a line feed arrives; ReadByte's timeout exception is not caught
            // here and reaches the caller. The buffer holds 18 bytes, so a longer reply throws
            // IndexOutOfRangeException.
            do
            {
                bb[ii] = (byte)SPort._port.ReadByte();
                nacti = nacti + (char)bb[ii++];
            }
            while (bb[ii - 1] != 0xa);
            return nacti;
        }
        
        /// <summary>
        /// Sends one text command in the current mode and returns the reply text. In pMB mode the
        /// reply is the hex dump in MBREsp from a SendSpc exchange, "-1" on failure; in text mode
        /// it is the next line read from the port.
        /// </summary>
        public string SendCommand(string ss)
        {
            if (!SPort.Stav)
            {
                SPort.Start();
            }
            
            // Only a TOA command is translated in Modbus mode: byte 1 becomes 0x43 and hex pairs
            // from index 3 fill bytes 2 to 5. Any other text is sent as a frame of the address and
            // zeros.
            if (pMB)
            {
              byte[] mbyt = new byte[6];
              int indx = 3;
              mbyt[0] = address;
              if (ss.Contains("TOA"))
              {
                    mbyt[1] = 0x43;
                    try
                    {
                        for (int i = 2; i < 8; i++)
                        {
                            mbyt[i] = Convert.ToByte(ss.Substring(indx, 2), 16);
                            indx += 2;
                        }
                    }
                    catch
                    { }
               }
               ushort[] values;
               if (!SendSpc(mbyt, out values)) return "-1";
               return MBREsp;
            }

            else
            {
                if (OldProtokol)
                {
                    // In the old protocol, O commands with value 00000000 or 3F800000 are replaced
                    // by the fixed TEA0020 strings shown, and no checksum is added.
                    if (ss[1] == 'O')
                    {
                        if (ss.Contains("00000000"))
                        {
                            ss = "TEA0020157C";
                        }
                        if (ss.Contains("3F800000"))
                        {
                            ss = "TEA00203C8C";
                        }

                    }
                    

                }
                else
                    ss = AddLRC(ss);
               
                // The wrapper's receive buffer is cleared so ReadLine returns the answer to this
                // command, not an earlier line.
                SPort.ClearBuff();
                
                if (pMB_A) return SendMB_ASC(ss);
                else
                {
                    SPort._port.NewLine = "\r";
                    SPort._port.WriteLine(ss);
                    // A 40 ms pause follows each write; old-protocol R commands get no reply read
                    // at all, and "OK" is returned after 500 ms.
                    System.Threading.Thread.Sleep(40);
                    if (OldProtokol && (ss[1] == 'R'))
                    {
                        System.Threading.Thread.Sleep(500);
                        return "OK";
                    }
                    else

                        return SPort._port.ReadLine();
                    
                    
                }
            }
            
        }

        /// <summary>
        /// ss holds eight hex digits: the first four are the EEPROM address, the last four a value
        /// that is ANDed with co_m and written with WrEE. For "00400F0F" with mask 0xFF, 0x000F is
        /// written to 0x40 and "DGR_Mask:F" is returned.
        /// </summary>
        public string DGR_Mask(string ss, uint co_m)
        {
            ushort p1;
            int ss1;
            ushort adr;
            // Convert.ToInt16 with base 16 accepts values above 0x7FFF as negative, e.g. "FFFF"
            // gives -1, and the cast back to ushort restores 0xFFFF.
            ss1 = Convert.ToInt16(ss.Remove(0,4),16);
            p1=(ushort)ss1;
            ss1 = Convert.ToUInt16(ss.Remove(4, 4),16);
            adr=(ushort)ss1;

            p1 &= (ushort)co_m;
            WrEE(adr, p1);
            return "DGR_Mask:" + string.Format("{0:X}", p1);
        } 


        /// <summary>
        /// Builds the text write command "TZ" + Adresa + address + value and sends it the way the
        /// mode requires. SendFc06 is used in pMB mode, and there a "-1" result throws except for
        /// the broadcast address 0. In text mode a reply that echoes the command is returned with
        /// ";" before the value.
        /// </summary>
        public string WrMsgs(string ss, ushort EE)
        {
            // A bare address is completed: with Adresa "A", "2D" becomes "TZA002D" and "032"
            // becomes "TZA0032". A command without Adresa + "0" is rebuilt from its last three
            // characters, which also reroutes WrEE's fixed "TZA…" text when Adresa differs.
            if (!ss.Contains(Adresa + "0"))
                if (ss.Length == 2)
                    ss = "TZ" + Adresa + "00" + ss.Substring(ss.Length - 2, 2);
                else
                    ss = "TZ" + Adresa + "0" + ss.Substring(ss.Length - 3, 3);

            // Only a command without a value gets EE appended as four upper-case hex digits; the
            // short cast makes 0xFFFF print as "FFFF" rather than a longer negative form.
            if (ss.Length < 8)
            ss += Convert.ToString((short)EE, 16).PadLeft(4,'0').ToUpper();
            if (pMB)
            {
                string svf = SendFc06(address, ss);
                if (svf.Contains("-1"))
                    if(address>0)
                    throw new Exception(modbusStatus + " " + EE.ToString()); 
                return svf;
            }
            else
            {

                ss = ss.ToUpper();

                string ss1;
                if (OldProtokol)
                {
                    // Old-protocol commands are translated first, and TZA0036 has no old
                    // equivalent, so it returns blanks without sending.
                    ss = MakeOldMsg(ss, 0);
                    if (ss.Contains("TZA0036")) return "  ";
                    ss1 = SendCommand(ss);
                    if (ss.Contains("TMA0025"))
                    {
                        short sh_okno = Convert.ToInt16(ss1.Remove(0, 4));
                    }
                    
                }
                else
                    ss1 = SendCommand(ss);
                // The expected echo is the command from its third character: "TZA00320105" expects
                // "A00320105". A match is returned as "A0032;0105", any other reply is returned as
                // it came.
                if (OldProtokol) ss = ss.Substring(4, 4);
                else ss = ss.Substring(2, 9);
                if (ss1 != ss) return ss1;
                ss1 = ss1.Insert(ss1.Length - 4, ";");
                return ss1;
                
            }


        }

        /// <summary>
        /// Turns a string of hex pairs into bytes, e.g. "0142AB" gives { 0x01, 0x42, 0xAB }; an odd
        /// length or a non-hex pair throws.
        /// </summary>
        private byte[] ConvToByte(string ss)
        {
            byte[] retData = new byte[ss.Length >> 1];

            for (int i = 0; i < ss.Length; i += 2)
            {
                retData[i >> 1] = Convert.ToByte(ss.Substring(i, 2), 16);
            }
            return retData;
        }

        /// <summary>
        /// Builds the new content of EEPROM word 0x32 from text such as "9600 8N1": the number
        /// before the last four characters is the baud rate and the last three the frame format.
        /// Bits 0xC0FF of the current word are kept, and format and baud bits are added.
        /// </summary>
        public ushort Bd2Cod(string xx)
        {
            short baudy = Convert.ToInt16(xx.Substring(0, xx.Length - 4));
            ushort tmp = (ushort)RdEE(0x32); 
            xx = xx.Substring(xx.Length - 3);
            
            ushort retCode = 0;
            // 8E1 adds nothing, 8O1 adds 0x100, 8N1 and 8N2 add 0x400. An unlisted format leaves
            // 0, so the kept bits are dropped too.
            switch (xx)
            {
                case "8N1":
                    retCode = (ushort)((1024) + (tmp & 0xc0ff));
                    break;
                case "8E1":
                    retCode = (ushort)((tmp & 0xc0ff));
                    break;
                case "8O1":
                    retCode = (ushort)((0x100) + (tmp & 0xc0ff));
                    break;
                case "8N2":
                    retCode = (ushort)((0x400) + (tmp & 0xc0ff));
                    break;

            }


            // 9600 adds 0x800, 4800 adds 0x1000, 2400 adds 0x1800, other rates add nothing. With
            // the current word 0x0001, "9600 8N1" gives 0x0401 + 0x0800 = 0x0C01.
            switch (baudy)
            {
                case 9600:
                    retCode += (0x800);
                    break;

                case 4800:
                    retCode += (0x1000);
                    break;

                case 2400:
                    retCode += (0x1800);
                    break;
            }
            return (retCode);
        }

        /// <summary>
        /// Writes one EEPROM word through WrMsgs using a four-digit upper-case hex address, so 0x32
        /// becomes "TZA0032".
        /// </summary>
        public string WrEE(uint adr, ushort data)
        {
            string adrss = Convert.ToString(adr, 16);
            adrss= adrss.PadLeft(4, '0'); adrss = adrss.ToUpper();
            string komand = WrMsgs("TZA" + adrss, data);
            
            // With KSum set, the last two characters of the result are removed, the place where
            // text replies carry their checksum.
            if (KSum)
            {
                komand = komand.Remove(komand.Length - 2, 2);
            }
            return komand;

        }

        /// <summary>
        /// Reads one EEPROM word with function 0x65 through SendSpc. The last two of the eight
        /// bytes are overwritten by the CRC there. A failed exchange leaves vals null, and indexing
        /// it throws NullReferenceException to the caller.
        /// </summary>
        public   short RdEE_ACM(uint start)
        {
          ushort[] vals;
          byte[] ss={0,0x65,0,0,1,0,0,1};
          ss[0] = address;
          ss[2] =(byte)(start>>8);
          ss[3] = (byte)(start & 0xff);
          SendSpc(ss, out vals);
          return (short)vals[0];  
        }
        /// <summary>
        /// Writes one word with function 0x66 in a 10-byte frame: address, function, start, count 1
        /// in byte 4, value in bytes 6 and 7, CRC in bytes 8 and 9 (SendSpc keeps inputs longer
        /// than 8 at their own length). The reply's word at index 3 is returned through SendSpc's
        /// fallback case.
        /// </summary>
        public   short WrEE_ACM(uint start, int data)
       {
          ushort[] vals;
          byte[] ss=new byte[10];
          ss[0] = address;
          ss[1] = 0x66;
          ss[2] = (byte)(start>>8);
          ss[3] = (byte)(start & 0xff);
          ss[4] = 1;
          ss[6] = (byte)(data >>8);
          ss[7] = (byte)data;
          SendSpc(ss, out vals);
          return (short)vals[0];  
        }

        /// <summary>
        /// Function 0x67 read in which byte 4 carries _csADE. The six bytes are copied into an
        /// eight-byte request, whose last two bytes receive the CRC, and the first reply word is
        /// returned.
        /// </summary>
        public short RdEE_ACM_ADE(uint start,  byte _csADE)
        {
            ushort[] vals;
            byte[] ss = new byte[6] { 0, 0x67, 0, 0,0, 1 };
 
            ss[0] = address;
            ss[2] = (byte)(start >> 8);
            ss[3] = (byte)(start & 0xff);
            ss[4] = _csADE;
            SendSpc(ss, out vals);
            return (short)vals[0];  
        }

        /// <summary>
        /// Returns one EEPROM word as a signed short by whichever path the flags select: RdEE_ACM,
        /// a register read at 0x1000 plus adrs, RdEEs in the old protocol, or the TMA text command.
        /// </summary>
        public short RdEE(uint adrs)
        {
            ushort[] vals;
            string ss;
            string sk;
            string sCmd;
            short dd;

            if (MB_Obsatix)
            {
                dd = RdEE_ACM(adrs);
                return dd;
            }
            else if (pMB )
            {
  
                 // Modbus reads use register adrs + 0x1000. A failed read or an exception reply
                 // throws to the caller.
                 if (!SendFc3(address, (ushort)((ushort)adrs + 0x1000), 1, out vals))
                     throw new Exception(modbusStatus);

                dd = (short)vals[0];
                return dd;
            }
            else
            {
                if (OldProtokol)
                {
                    ss = RdEEs((ushort)adrs);
                    dd = Convert.ToInt16(ss, 16);
                    return dd;
                }

                // In text mode the reply's last six characters hold the value and possibly a
                // checksum. Without KSum the first two are dropped ("320105" gives "0105"), with
                // KSum the last two ("0105C7" gives "0105"). 0x0105 then returns 261.
                sCmd = Convert.ToString(adrs, 16).PadLeft(4, '0').ToUpper();
                try
                {
                    ss = SendCommand("TMA" + sCmd);
                    sk = ss.Substring(ss.Length - 6, 6);
                    if (!KSum)
                        sk = sk.Remove(0, 2);
                    else
                        sk = sk.Remove(4, 2);
                    dd = Convert.ToInt16(sk, 16);
                    return dd;
                }
                catch { };
                // Any failure of the first attempt is followed by one retry after 100 ms. The
                // retry parses differently: in ASCII mode characters 7 to 10 of ":0103020105…"
                // give "0105", otherwise everything after the fifth character. Exceptions from the
                // retry reach the caller.
                Thread.Sleep(100);
                ss = SendCommand("TMA" + sCmd);
                if (pMB_A) sk = ss.Substring(7, 4);
                else
                {
                    sk = ss.Remove(0, 5);
                    if (KSum) sk = sk.Remove(4, 2);
                }
                dd = Convert.ToInt16(sk, 16);
                return dd;
            }
            
        }

       /// <summary>
       /// Reads pocet entries with TCA00 and an address stepping by 4 (00, 04, 08, 0C, …). From
       /// each reply the six characters ending two before the end are stored in LearnFlData, whose
       /// 32 slots limit pocet.
       /// </summary>
       public void RdTS30EE(int pocet)
        {
            string adr;
            int cntr = 0;
            for (int i = 0; i < pocet; i++)
            { 
                adr=Convert.ToString(cntr,16).ToUpper().PadLeft(2,'0');
                adr="TCA00"+adr;
                LearnFlData[i] = SendMsg(adr);
                LearnFlData[i] = LearnFlData[i].Substring(LearnFlData[i].Length - 8, 6);
                cntr += 4;
            }
        }

        /// <summary>
        /// Returns an EEPROM word as hex text. The path depends on the flags, and in the old text
        /// protocol a set of addresses maps to identification commands.
        /// </summary>
        public String RdEEs(ushort adrs)
        {
            ushort[] bb;
            string sss; string szhod;
            int ee; uint g1, g2, g3; string ss;string sk;
            
            // In Modbus ASCII mode the reply's data word, at index 7, is returned.
            if (pMB_A) return SendMB_ASC("TMA" + Convert.ToString(adrs, 16).PadLeft(4, '0').ToUpper()).Substring(7, 4);            // novy Nx75
            if (pMB)
            {
                // The ACM read uses twice the address and returns hex without padding or
                // upper-casing, unlike the four-digit upper-case result of the register read
                // below.
                if (MB_Obsatix)
                {
                    szhod = Convert.ToString(RdEE_ACM((uint)(adrs * 2)), 16);
                    return szhod;
                }
                // A closed port is reopened here before the function 3 read; a failed read throws
                // with modbusStatus as its message.
                if (!SPort._port.IsOpen) SPort._port.Open();
                if (!SendFc3(address, (ushort)(adrs + 0x1000), 1, out bb)) throw new Exception(modbusStatus);

                szhod = Convert.ToString(bb[0], 16).PadLeft(4, '0').ToUpper();
                return szhod;
            }
            if (OldProtokol)
            {
                switch (adrs)
                {
                    // Old-protocol identification addresses map to TIA commands whose first reply
                    // character is dropped; 0x33 keeps the whole reply and address 0 returns
                    // intMin_l02 without asking the device.
                    case 0:         //prevodnik v/out
                        return string.Format("{0:X}",intMin_l02).PadLeft(4,'0');
                    case 0x2a:      //OS
                        return SendCommand("TIA4").Remove(0, 1);
                    case 0x2b:      //DatHW
                        return SendCommand("TIA5").Remove(0, 1);
                    case 0x2e:      //FC Status
                        return SendCommand("TIA7").Remove(0, 1);
                    case 0x2f:      //F Status
                        return SendCommand("TIA8").Remove(0, 1);
                    case 0x30:      //Prev Status
                        return SendCommand("TIA9").Remove(0, 1);
                    case 0x31:      //SN
                        return SendCommand("TIA:").Remove(0, 1);
                    case 0x33:      //Stavove slovo
                        return SendCommand("TIA1");
                    case 0x25:
                        try
                        {
                            ss = SendCommand("TMA0025");
                            szhod = Convert.ToInt16(ss.Remove(0, 5), 16).ToString();
                            ee = Convert.ToInt16(ss.Remove(0, 5), 16);
                            // The word is unpacked into three fields: bits 0 to 5, bits 7 to 10
                            // and bits 11 to 15. 0x2A8F (10895) gives 15, 5 and 5 and returns
                            // "15.5.5"; any failure returns "nic".
                            g1 = (uint)(ee >> 11);
                            g2 = (uint)((ee & 0x7ff) >> 7);
                            g3 = (uint)(ee & 0x3F);
                            ee = (ee & 0x3F) | ((ee >> 7) & 0x0F) | (ee >> 11);
                            szhod = Convert.ToString(g3) + "." + Convert.ToString(g2) + "." + Convert.ToString(g1);
                        }
                        catch { szhod = "nic"; }
                        return szhod;
                    case 0x26:
                        // These old-protocol addresses and any address not listed fall through to
                        // the generic TMA read below.
                        break;
                    case 0x27:
                        break;
                    case 0x28:
                        break;
                    case 0x29:
                        break;
                    case 0x2c:
                        break;
                    case 0x2d:
                        break;
                    case 0x32:
                        break;
                }
            }
                    // The address goes into the command as "00" plus two hex digits; above 112 the
                    // lower-case TmA command is used.
                    ss = "00" + Convert.ToString(adrs, 16).PadLeft(2, '0').ToUpper();
                    if (adrs > 112)
                        sss = SendCommand("TmA" + ss);
                    else
                        sss = SendCommand("TMA" + ss);
                    // A reply containing AnR triggers PovolitKalibraci and returns a message text
                    // instead of a value, so callers parsing the result as hex will fail and must
                    // retry.
                    if (sss.Contains("AnR"))
                    {
                        PovolitKalibraci();
                        return "pristup na danou adr. nebyl povolen, Pristroj odblokovan, zkus znovu";
                    }
                    else
                    {
                        sk = sss.Substring(sss.Length - 6, 6);
                        if (!KSum)
                            sk = sk.Remove(0, 2);
                        else
                            sk = sk.Remove(4, 2);
                        return sk.ToUpper();
                    }
        }

        /// <summary>
        /// Modbus ASCII LRC: the hex pairs are added as bytes and the two's complement of the sum's
        /// low byte is returned. "0103" sums to 4 and gives 0xFC. Odd length or non-hex text
        /// returns -1.
        /// </summary>
        public int LRC(string auchMsg)
        {
            int i = 0, uchLRC = 0;
            try
            {
                while (i < auchMsg.Length)
                {
                    uchLRC += Convert.ToByte(auchMsg.Substring(i, 2), 16);
                    i += 2;
                }
                uchLRC = (-uchLRC) & 0xff;
                 
            }
            catch { uchLRC = -1; }

            return uchLRC;
        }

        /// <summary>
        /// Read-modify-write of the low byte: the high byte is kept and data is added, so 0x1234
        /// with data 0x56 becomes 0x1256. data is expected to fit in 8 bits, as a larger value
        /// carries into the high byte.
        /// </summary>
        public string WrLow8(ushort adr, ushort data)
        {
            ushort dd;
            dd = (ushort)RdEE(adr);
            dd &= 0xff00;
            dd += data;
            return WrEE(adr, dd);

        }
        
        /// <summary>
        /// Read-modify-write of the high byte: data is shifted up 8 and the low byte kept, so
        /// 0x1234 with data 0x56 becomes 0x5634.
        /// </summary>
        public string WrHigh8(ushort adr, ushort data)
        {
            ushort dd;
            data <<= 8;
            dd=(ushort)RdEE(adr);
            dd &= 0xff;
            dd += data;
            return WrEE(adr, dd);
        }

        /// <summary>
        /// ss is "AAAAVVVV" in hex: the EEPROM word at AAAA is read, ANDed with VVVV and written
        /// back.
        /// </summary>
        public void AndEE(string ss)
        {
            string s1 = ss.Remove(4, 4);
            ushort adr = Convert.ToUInt16(s1, 16);
            short p1 = RdEE(adr);
            s1 = ss.Remove(0, 4);

            ushort p2 = Convert.ToUInt16(s1, 16);
            p2 &= (ushort)p1;
            WrEE(adr, p2);
        }
        
        /// <summary>
        /// Same format as AndEE but with OR; the new value is returned only for address 0x2A, and 0
        /// for every other address.
        /// </summary>
        public ushort OrEE(string ss)
        {
            string s1 = ss.Remove(4, 4);
            ushort adr = Convert.ToUInt16(s1, 16);
            short p1 = RdEE(adr); 
           
            s1 = ss.Remove(0, 4);
            ushort p2 = Convert.ToUInt16(s1, 16);
            p2 |= (ushort)p1;
            WrEE(adr, p2);
            if(adr==0x2a) return p2;
            return 0;
        }

        /// <summary>
        /// ss is "AAAAVVVV". The word is rewritten, and NdReset set, only when the current content
        /// differs. RdEEs returns upper-case hex, so ss must be upper-case to match. ss is returned
        /// unchanged either way.
        /// </summary>
        public string VerEE(string ss)
        {
            string s1 = ss.Remove(4, 4);
            ushort adr = Convert.ToUInt16(s1, 16);
            if (ss != s1 + RdEEs(adr))
            {
                string s2 = ss.Remove(0, 4);
                adr = Convert.ToUInt16(s2, 16);
                uint adr1 = Convert.ToUInt16(s1, 16);
                WrEE(adr1, adr);
                NdReset = true;
            }
            return ss;
        }
        
        /// <summary>
        /// Completes a fixed frame in place: sets byte 0 to the address and writes the CRC of
        /// everything before the last two bytes into those two bytes.
        /// </summary>
        private void BldMsg(byte address, ref byte[] message)
        {
            byte[] CRC = new byte[2];

            message[0] = address;

            GetCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }
        
        /// <summary>
        /// Resets the device: in text mode with TRA1 and a 500 ms wait, in pMB mode with function
        /// 8, subfunction 1, data FF00. Only a reply that passes the CRC check clears NdReset; the
        /// other Modbus failures throw an Exception without message, with the reason in
        /// modbusStatus.
        /// </summary>
        public void SendReset()
        {
            if (!pMB)
            {
                SendCommand("TRA1");
                Thread.Sleep(500);
                NdReset = false;
            }
            else
            {
                if (SPort._port.IsOpen)
                {
                    SPort._port.DiscardOutBuffer();
                    SPort._port.DiscardInBuffer();
                    byte[] message = new byte[] { 0x00, 0x08, 0x00, 0x01, 0xFF, 0x00, 0x00, 0x00 };
                    byte[] response;
                    int a;
                    message[0] = address;
                    // BldMsg writes the CRC into message in place.
                    BldMsg(address, ref message);
                    a = 0;
                    // The reset reply gets 300 ms instead of the usual 50, and both exits of the
                    // exchange set the timeout back to 50.
                    SPort._port.ReadTimeout = 300;

                    try
                    {
                        MBComm = BitConverter.ToString(message); MBComm = MBComm.Replace('-', ' ');
                        SPort._port.Write(message, 0, message.Length);
                        a = GetResponse(out response, 8);
                        SPort._port.ReadTimeout = 50;
                    }
                    catch (Exception e)
                    {
                        modbusStatus = "Error in write event: " + e.Message; SPort._port.ReadTimeout = 50;
                        // Address 0 is the Modbus broadcast address, to which no device replies,
                        // so a missing reply is not treated as an error there.
                        if (address == 0) return;
                        throw new Exception();
                    }
                    if (CheckResponse(response, a))
                    {
                        modbusStatus = "";
                        MBREsp = "";
                        for (int i = 0; i < a; i++)
                        {
                            MBREsp += string.Format("{0:X}", response[i]).PadLeft(2, '0');
                            mbByte[i] = response[i];
                        }
                        modbusStatus = "Write successful";
                        NdReset = false;
                        return;
                    }
                    else { modbusStatus = "CRC error"; throw new Exception(); }
                }
                else
                {
                    modbusStatus = "Serial port not open"; throw new Exception();
                }
            }
        }

        /// <summary>
        /// Compares a table of EEPROM values with the device starting at address PocADr, optionally
        /// rewriting differing entries. Rows are processed until the end or the first null, and the
        /// method returns true unless communication fails, which throws.
        /// </summary>
        public bool LinearRqst(string[] RqstData, int PocADr, bool bwr, int rsttime)
        {
            int a;          // pocitadlo
            int rowsCount;  //pocet zaznamu

            string s0 = "TM" + Adresa;
            string s1;
            string s2 = "";

            rowsCount = RqstData.Length;
            // With more than 43 rows and a "]" in row 43, only rows 0 to 42 are used.
            if (rowsCount > 43)
                if (RqstData[43].Contains("]"))
                {
                    rowsCount = 43;
                }

                for (a = 0; a < rowsCount; a++)
                {
                    if (RqstData[a] == null)
                    {
                        break;
                    }
                    // The address of row a is PocADr + a as four hex digits; PocADr 0x10 and a = 2
                    // give "TMA0012", and the reply must end with "0012" plus the row's text.
                    s1 = Convert.ToString(a + PocADr, 16).ToUpper().PadLeft(4, '0');
                    s0 = s0.Substring(0, 3) + s1;  //sestaveni adresy

                    // After a write, s0 starts with TZ, so its first three characters carry TZ
                    // into every later row, and those rows are sent with their data appended.
                    if (s0[1] == 'Z') s0 += RqstData[a];

                    // Up to five attempts with 200 ms pauses, stopping at the first reply other
                    // than "-1"; the sixth pass throws.
                    for (int i = 0; i < 7; i++)
                    {
                        if (i == 5) throw new Exception("chyba komunikace");
                        try
                        {
                            s2 = SendMsg(s0);
                            if (s2 != "-1") { break; }
                        }
                        catch { }
                        Thread.Sleep(200);
                    }

                    // A reply shorter than 8 characters is prefixed with the last five characters
                    // of the request so the comparison below has the address part.
                    if (s2.Length < 8) s2 = s0.Substring(s0.Length - 5, 5) + s2;

                    if (s2.Substring(s2.Length - 8, 8) != s1 + Convert.ToString(RqstData[a]))
                    {
                        // With bwr set, a differing entry is written through WrMsgs with up to
                        // three attempts; a third "-1" throws.
                        if (bwr)
                        {
                            s0 = "TZ" + Adresa + s1;
                            s0 += Convert.ToString(RqstData[a]);

                            for (int i = 0; i < 4; i++)
                            {
                                if (i == 3) throw new Exception("chyba komunikace");
                                s2 = WrMsgs(s0, 0);
                                if (s2 != "-1") { break; }
                            }
                        }
                    }


                }

                if (!bwr)
                {

                    return (true);
                }

                // NdReset is set only when the last command sent was a write.
                if (s0[1] == 'Z') { NdReset = true;}
                return (true);
        }

        /// <summary>
        /// Sends a raw binary request and decodes the reply into words. A timeout or other read
        /// failure returns false with null. An exception reply with a code below 9 throws "chyba"
        /// plus the code, and a CRC mismatch returns false.
        /// </summary>
        public bool SendSpc(byte[] Rqstm, out ushort []shdata )
        {
            byte[] lrc = new byte[2];
            int lnr = 8;
            // The frame length is set by the request, not by the input length: 8 bytes by default,
            // the input plus the CRC when byte 2 is 0x4B, 4 for function 17, the whole input when
            // it is longer than 8 (WrEE_ACM's data). A shorter input is padded with zeros, so
            // {addr, 0x67, 0xEC, 0x21} goes out as those four bytes, two zeros and the CRC. The
            // last two bytes always receive the CRC.
            if (Rqstm.Length > 2) if (Rqstm[2] == 0x4b) lnr = Rqstm.Length + 2;
            if (Rqstm[1] == 17) lnr = 4;
            if (Rqstm[1] == 5) lnr = 8;
            if (Rqstm.Length > 8) lnr = Rqstm.Length;
            byte[]request = new byte[lnr];
            if (Rqstm.Length < 8) lnr = Rqstm.Length;
            for(int i=0;i<lnr;i++)
            { request[i] = Rqstm[i]; }
            

            SPort._port.DiscardOutBuffer();
            SPort._port.DiscardInBuffer();
            GetCRC(request, ref lrc);
            request[request.Length - 2] = lrc[0];
            request[request.Length - 1] = lrc[1];

            byte[] response;
            int a;
            try
            {

                // Requests with 0x4B or 0x42 in byte 2 wait longer for their reply: 600 ms for an
                // 8-byte frame, 1600 ms otherwise. Every path out of the exchange sets the timeout
                // back to 50.
                if (request[2] == 0x4b || request[2]==0x42)
                {
                    if (request.Length != 8)    SPort._port.ReadTimeout = 1600;
                    if (request.Length == 8)    SPort._port.ReadTimeout = 600;
                }
                    
                MBComm = BitConverter.ToString(request); MBComm = MBComm.Replace('-', ' ');
                SPort._port.Write(request, 0, request.Length);
                a = GetResponse(out response, 0);
                MBREsp = BitConverter.ToString(response); MBREsp = MBREsp.Replace('-', ' ');
                SPort._port.ReadTimeout = 50;
            }
            catch
            {
                shdata = null;
                SPort._port.ReadTimeout = 50;
                return false;
            }

            // Exception replies with code 9 or above are not thrown here; they continue to the CRC
            // check and the decoding below, where 0xE7 returns the code itself as the value.
            if ((response[1] & 0x80) != 0)
            {
                if (response[2] < 9) throw new Exception("chyba" + response[2]);
            }
            if (CheckResponse(response, a))
            {
                int resNum;
                // Read replies (3, 4, 0x42, 0x67) carry a byte count, halved into words. Other
                // replies give 2 words when 9 bytes arrived and 1 otherwise.
                if (response[1] == 3 || response[1] == 4 || response[1] == 0x42 || response[1] == 0x67) //odpoved na cteni
                {
                    resNum = response[2] >> 1;
                }
                else
                {
                    if (a == 9)
                    {
                        resNum = 2;
                    }
                    else
                    {
                        resNum = 1;
                    }
                }
                ushort[] values = new ushort[resNum];

                if (response[1] == 0xe7)
                {
                    values[0] = response[2];
                    shdata = values;
                    return true;
                }

                // Write and force replies echo the value in bytes 4 and 5, so that word is
                // returned.
                if (response[1] == 6 || response[1] == 0x6a || response[1] == 5)
                {
                    values[0] = (ushort)((response[4] << 8) + response[5]);
                    shdata = values;
                    return true;
                }

                // Word lists are assembled big-endian from byte 3 on: 01 67 04 00 09 12 34 … gives
                // { 0x0009, 0x1234 }.
                if (response[1] == 0x69 || response[1] == 3 || response[1] == 4 || response[1] == 0x42 || response[1] == 0x67)
                {
                    for (int i = 0; i < resNum; i++) values[i] = (ushort)((response[3 + (i << 1)] << 8) + response[4 + (i << 1)]);
                    shdata = values;
                    return true;
                }

                // Any other function code returns the single word at bytes 3 and 4.
                ushort[] vals = new ushort[1];
                vals[0] = (ushort)((response[3] << 8) + response[4]);
                shdata = vals;
                return true;
                
            }
            else
            {
                modbusStatus = "CRC error";
                shdata = null;
                return false;
            }
          
            }

        /// <summary>
        /// Sends four fixed commands through SendCommand and ignores their replies, returning "OK"
        /// in every case where none of them throws.
        /// </summary>
        public string OdblokACM()
        {
            SendCommand("MZF093");
            SendCommand("MZF1E2");
           
            SendCommand("MZF23B");
            SendCommand("MZF38A");
            return "OK";
        }

        /// <summary>
        /// Sends the unlock request of the active mode and returns its reply. With pZd set, two
        /// fixed text commands are sent and the second reply is returned.
        /// </summary>
        public string PovolitKalibraci()
        {
            if (pZd)
            {
                SendCommand("MZ01F0E293");
                return SendCommand("MZ01F28A3B");
            }
            else
            {
                ushort[] vals;
                int timeout; string s;
                byte[] ss;
                
               // In pMB mode the fixed four-byte request is sent up to twice. A value of 9 on the
               // first try returns "AAnR9", on the second "OK". Anything else throws with
               // modbusStatus, and a TimeoutException is turned into an Exception without message.
               if (pMB)
                {
                    try
                    {
                        ss = new byte[4] {0, 0x67, 0xec,0x21};
                        ss[0] = address;
                        if(!SendSpc(ss,out vals))
                        {throw new Exception("Time (odblokovani)");}
                        
                        if(vals!=null)
                        if (vals[0] == 9) return "AAnR" + vals[0].ToString();
                        ss = new byte[4]{0, 0x67, 0xec,0x21};
                        ss[0] = address;
                        if (!SendSpc(ss, out vals))
                            throw new Exception();

                        if (vals != null)
                            if (vals[0] == 9) return "OK";

                        throw new Exception(modbusStatus + " odblok");
                    }
                    catch (TimeoutException){throw new Exception();}
                }
                // The text form saves the caller's read timeout, reads the reply with 50 ms and
                // restores the old timeout afterwards.
                timeout = SPort._port.ReadTimeout;
                SPort._port.ReadTimeout = 50;
                SPort._port.DiscardInBuffer();
                // The raw request has the binary address in byte 2. With KSum set, the eight-byte
                // form with two extra bytes before the terminator is sent instead of the six-byte
                // form.
                if(KSum)
                {
                    ss = new byte[8] { 0x54, 0x41, 0x00, 0xee, 0x21, 0x31, 0x42, 0x0d };
                    ss[2] = address;
                    SPort._port.Write(ss, 0, 8);
                }
                else
                {
                    ss = new byte[6] { 0x54, 0x41, 0x00, 0xee, 0x21, 0x0d };
                    ss[2] = address;
                    SPort._port.Write(ss, 0, 6);
                }
                s = SPort._port.ReadLine();
                SPort._port.ReadTimeout = timeout;
                return s;
            }
        }
        
        /// <summary>
        /// Returns the float's bit pattern with the low byte cleared: on a little-endian host bytes
        /// 3, 2 and 1 are shifted into the top 24 bits. 1.0f gives 0x3F800000, 0.1f (0x3DCCCCCD)
        /// gives 0x3DCCCC00.
        /// </summary>
        public uint ConvFloat(float ff)
        {
            // Zero is multiplied by -1 and becomes negative zero, so 0.0 is encoded as 0x80000000.
            if (ff == 0.0) ff *= -1.0f;
            byte[] arr = BitConverter.GetBytes(ff);
            uint i = 0;
            for (int j = 3; j >= 1; j--)
            {
                i += arr[j];
                i <<= 8;

            }
            return i;
        }
        
        /// <summary>
        /// The 32-bit pattern is split over two EEPROM words, low half at adr and high half at adr
        /// + 1: 1.0 writes 0x0000 and then 0x3F80.
        /// </summary>
        public void WrFloat(ushort adr, float ff)
        {
            uint ret_u = ConvFloat(ff);
            WrEE(adr, (ushort)(ret_u & 0xffff));
            WrEE((ushort)(adr + 1), (ushort)(ret_u >> 16));
        }
        
        /// <summary>
        /// Parses up to eight hex digits into an int and reinterprets its bytes as a float, so
        /// "3F800000" gives 1.0 and "40490FDB" gives about 3.14159. Text outside the Int32 range
        /// throws.
        /// </summary>
        public Single ConvertHexToFloat(string s)
        {
            int i = Convert.ToInt32(s, 16);
            byte[] bytes = BitConverter.GetBytes(i);
            Single flo = BitConverter.ToSingle(bytes, 0);
            return flo;
        }

        /// <summary>
        /// Checks that a reply to SRqs has a parsable form and returns true or false. Any
        /// exception, including a too short reply, waits 150 ms and returns false.
        /// </summary>
        public bool TstData(string SRqs, string  SRspns)
       {
            try  { 
            if(SRspns.Contains(",")) return true;
            if (SRspns.Contains("."))
            {
                // A decimal reply is judged by its last seven characters, parsed after '.' is
                // replaced by ','. Whether that parses depends on the current culture's decimal
                // separator.
                SRspns = SRspns.Substring(SRspns.Length - 7, 7);
                Convert.ToDouble(SRspns.Replace('.', ','));
                return true;
            }

            // Write and E commands must be echoed: characters 2 to 10 of the request must equal
            // the last nine of the reply.
            if ((SRqs.Substring(0, 3) == "TZA" )|| ( SRqs.Substring(0, 3) == "TEA"))
            {
                if (SRqs.Substring(2, 9) == SRspns.Substring(SRspns.Length - 9, 9)) return true;
                return false;
            }

               
            if (SRqs.Substring(0, 3) == "TDA")
            {
                Single flo = ConvertHexToFloat(SRspns.Substring(1, SRspns.Length - 1));
                return true;
            }

            // Everything else must end with four hex digits.
            Convert.ToInt16(SRspns.Substring(SRspns.Length - 4, 4), 16);
            return true;
        }
        catch (Exception) 
        { 
            Thread.Sleep(150);
            return false;
        }
    }
        
       /// <summary>
       /// Reads a measured value as a double, trying up to three times, and returns -1 when no
       /// attempt produced a value. Exceptions of the Modbus path are rethrown inside the try and
       /// end in the outer catch, so they too become -1.
       /// </summary>
       public double SendDec(string SRqs)
        {
            try
            {
                double d1;
                string SRspns = "";
                for (int i = 0; i < 3; i++)
                {
                    if (pHWG)
                    {
                        SPort.ClearBuff();
                        if (SRqs.Contains("2"))
                            SPort._port.WriteLine("TaI");
                        else
                            SPort._port.WriteLine("T$I");
                       
                        SRspns = SPort._port.ReadLine();
                        SRspns = SRspns.Remove(SRspns.Length - 1);
                        SRspns = SRspns.Substring(SRspns.Length - 7, 7);
                        return Convert.ToDouble(SRspns.Replace('.', ','));
                    }
                    if (pMB)
                    {

                        ushort[] shdata;
                        ushort start=1;
                        int powii;
                        // TDA2 reads the value registers from 3, other commands from 1; F and U
                        // commands are read as IEEE floats instead.
                        if(SRqs=="TDA2") start=3;
                        try
                        {
                            if (SRqs[1] == 'F' || SRqs[1] == 'U')
                            {                                                               // IEEE
                                return RdIEEE(SRqs);
                            }

                            // The top two bits of register 0x1029 give the number of decimal
                            // places: 0x8000 gives 2, so the raw value is divided by 100.
                            if (!SendFc3(address, 0x1029, 1, out shdata)) throw new Exception(modbusStatus); // ziskani dec.mista
                            powii = (shdata[0] >> 14) & 3;
                            powii = (int)Math.Pow(10, powii);
                            Thread.Sleep(10);
                            if (!SendFc3(address, start, 2, out shdata)) throw new Exception(modbusStatus);
                            d1 = shdata[1];
                            // The 32-bit value of both words is used only when the high word is
                            // non-zero and the low word above zero; otherwise the low word alone
                            // is scaled. { 0x0001, 0x86A0 } gives 100000, which with 2 decimal
                            // places returns 1000.
                            if (shdata[0] != 0)
                            {
                                if (d1 > 0)
                                {
                                    int k = shdata[0];
                                    k <<= 16;                // je tam cislo
                                    k += shdata[1];
                                    d1 = k;
                                }
                            }
                            d1 /= powii;
                            return d1;
                        }
                        catch (Exception eM) { throw new Exception(eM.Message);  }
                    }
                    // With FceDecFD cleared, the TF form is tried first. Its hex float reply is
                    // rounded to three decimals, and an AnR reply sets FceDecFD back and falls
                    // through to the TD form.
                    if (!FceDecFD) // je floatFF
                    {
                        if (SRqs.Contains("TDA"))
                        {
                            SRqs = SRqs.Replace("TD", "TF");
                            SRspns = SPort.Odpoved(SRqs);
                            if (!SRspns.Contains("AnR"))
                            {
                                double dd = ConvertHexToFloat(SRspns.Substring(SRspns.Length - 8, 8));

                                dd = Math.Round(dd, 3);
                                return dd;
                            }
                            else
                            {
                                FceDecFD = true;
                                SRqs = SRqs.Replace("TF", "TD");
                            }
                        }
                    }
                    // A reply with '.' is parsed as a decimal from its last seven characters;
                    // otherwise its last eight characters are read as a hex float.
                    SRspns = SPort.Odpoved(SRqs);
                    if (SRspns.Contains("."))
                    {
                        try
                        {
                            SRspns = SRspns.Substring(SRspns.Length - 7, 7);
                            d1 = Convert.ToDouble(SRspns.Replace('.', ','));
                            return d1;
                        }
                        catch { }
                    }
                    else
                    {
                        try { return ConvertHexToFloat(SRspns.Substring(SRspns.Length - 8, 8)); }
                        catch { }
                    }
                    // When neither parse worked, the TF form is asked and a parsable float makes
                    // TF the preferred form for later calls.
                    try
                    {
                        SRqs = SRqs.Replace("TD", "TF");
                        SRspns = SPort.Odpoved(SRqs);
                        double dd = ConvertHexToFloat(SRspns.Substring(SRspns.Length - 8, 8));
                        dd = Math.Round(dd, 3);
                        FceDecFD = false;
                        return dd;
                    }
                    catch { }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Brings the device to 19200 baud and reports success; kk becomes 3 once the EEPROM word
        /// 0x40 has been read and is not 0xFFFF. Register 64 is the same word as 0x40.
        /// </summary>
        public bool ChangeBd(out int kk)
        {

            int i;
            kk = 1;
            short sdata;
            int tst = 0;
                        // overeni pomoci Prolog.
            while (tst < 3)         // jednou se overovalo i tri krat (tj.retry param.)
            {
                // Up to three attempts to read the word at the current baud rate. 0xFFFF returns
                // true with kk 1, a word with all bits of 0x55 set returns true, any other
                // successful read stops retrying.
                try
                {
                    PovolitKalibraci();
                    ushort nd = (ushort)RdEE(64);
                    if (nd == 0xffff) return true;
                    kk = 3;
                    if ((nd & 0x55) == 0x55) return true;
                    break;
                }
                catch {}
                tst++;
            }

            int ok = 0;
            for (i = 1;i< 10;i++)
            {
                // Tries rates 979200 / (48 + i) for i = 1 to 9: 19983, 19584, exactly 19200 at i =
                // 3, then downward to 17178, each after a 222 ms pause.
                SPort._port.BaudRate = 979200 / (48 + i);
                Thread.Sleep(222);
                try
                {
                    PovolitKalibraci();
                    sdata = RdEE(64);
                    if ((sdata & 0xff) == 85)
                    {
                        SPort._port.BaudRate = 19200;
                        return true;
                    }

                    #region odstraneni moznosti zapsani do EEPROM prevodniku Nx70, kdyz je spusten poslednim.
                    // Successful reads without the 0x55 low byte are counted, and the scan stops
                    // after the second.
                    ok++;
                    if (ok > 1)
                    {
                        break;
                    }
                    #endregion

                }
                catch { }
            }
            // When no rate produced any reply, the port is set back to 19200 and false is
            // returned.
            if (ok == 0)
            {
                SPort._port.BaudRate = 19200;
                return false;
            }
           #region // cc
               
               try
               {
                   //--------------------------------
                   WrEE(0x40, 0);
                   // The word at 0x40 is cleared and the device reset, then "U" is sent at 19200
                   // without parity before even parity is restored. Finally 0x55 is added to the
                   // word read back and written.
                   SendReset();
                   SPort._port.BaudRate = 19200;
                   Thread.Sleep(1000);
                   SPort._port.Parity = Parity.None;
                   SPort._port.Write("U");
                   Thread.Sleep(500);
                   SPort._port.Parity = Parity.Even;
                   PovolitKalibraci();
                   sdata = RdEE(0x40);
                   WrEE(0x40, (ushort)(sdata + 0x55));
                   return true;
               }
               catch
               {
                   // Any failure in the sequence resets the binary address to 1 and returns false.
                   address = 0x01;
                   return false;
               }
               //-----------------------------
#endregion
        }

        /// <summary>
        /// Resets the device, waits tt milliseconds and then sends the unlock command through
        /// SendMsg, which routes ODBLOK to PovolitKalibraci except in ASCII mode.
        /// </summary>
        public void ResetOdblok(int tt)
        {
            SendReset();
            Thread.Sleep(tt);
            SendMsg("ODBLOK");
        }
        /// <summary>
        /// Appends a one-byte checksum to a text command when KSum is set: the characters are added
        /// modulo 256 and the negated sum is written as two hex digits. "TMA0030" sums to 0xA5 and
        /// becomes "TMA00305B". Characters from index 3 are upper-cased first, and three-character
        /// pHWG commands get no checksum.
        /// </summary>
        private string AddLRC(string Rqst)
        {
            if (!KSum) return Rqst;

            if (pHWG)
                if (Rqst.Length == 3) return Rqst;  //*******HWG TK1********/
            string dlzka = Rqst.Substring(0, 3);
            Rqst = dlzka + Rqst.Substring(3, Rqst.Length - 3).ToUpper();

            Byte sum = 0;
            for (int i = 0; i < Rqst.Length; i++)
           
            {
                sum += (byte)Rqst[i];
            }
            sum = (byte)(-sum);
            Rqst += Convert.ToString(sum, 16).PadLeft(2, '0').ToUpper();
            return Rqst;
        }
        /// <summary>
        /// Asks for sensor data with a K command and returns the reply. On AnR1 the device is
        /// unlocked and asked again for sensor 1, and on "-1" a line is read after 1 s and sensor 1
        /// is asked again. Each path sets the read timeout to 50 at the end.
        /// </summary>
        private string TKA(string ss)
        {

            string SRspns;

            
            // pHWG sends "T", the first character of Adresa and "K1"; when the read fails, the
            // device is unlocked once and the command repeated, and a second failure reaches the
            // caller.
            if (pHWG)
            {
                SRspns = AddLRC("T" + Adresa[0] + "K1");
            
                SPort.ClearBuff();
                SPort._port.WriteLine(SRspns);
                try 
                { SRspns = SPort._port.ReadLine(); }
                catch 
                { 
                    PovolitKalibraci();
                    SRspns = AddLRC("T" + Adresa[0] + "K1");

                    SPort.ClearBuff();
                    SPort._port.WriteLine(SRspns);
                    SRspns = SPort._port.ReadLine();
                }
            }
            else
            {
                // Other modes send TK with Adresa and the sensor number taken from ss[3], with a
                // 1225 ms read timeout for the reply.
                int timeout=SPort._port.ReadTimeout;
                SPort._port.ReadTimeout = 1225;
                SRspns = SendCommand("TK" + Adresa + ss[3]);    // v hornim bytu [3] je  cislo senzoru
                SPort._port.ReadTimeout = timeout;
            }


            if (SRspns.Contains("AnR1"))
            {

                PovolitKalibraci();
                Thread.Sleep(300);
                SRspns = SPort.Odpoved("TK" + Adresa + "1");
            }

            if (SRspns == "-1")
            {
                Thread.Sleep(1000);
                SRspns = SPort._port.ReadLine();
                SRspns = SPort.Odpoved("TK" + Adresa + "1");
                SPort._port.ReadTimeout = 50;
            }
            else
            {
                SPort._port.ReadTimeout = 50;
                return SRspns; 
            }
            SPort._port.ReadTimeout = 50;
            if (SRspns == "-1")
            {
                return SRspns;
            }

            return SRspns;
        }
        
        /// <summary>
        /// Returns the serial number as decimal text, or "-1" when any read fails. The old protocol
        /// reads it with TIA2 as hex; otherwise word 0x34 is the high half and 0x35 the low half,
        /// so 0x0001 and 0x86A0 give "100000".
        /// </summary>
        public string RdSerNum()
        {
            try
            {
                string serNum;
                uint ser;
                if (OldProtokol)
                {
                    serNum = SendCommand("TIA2");
                    serNum = serNum.Remove(0, 1);
                    ser = Convert.ToUInt32(serNum, 16);
                    return (ser.ToString());
                }
                uint ss = (ushort)RdEE(0x35);       // 0x35
                ss += (uint)RdEE(0x34) << 16;       // 0x34
                return Convert.ToString(ss);
            }
            catch
            { return "-1"; }
        }

        /// <summary>
        /// Writes the low 24 bits of vc as a raw old-protocol frame, high byte first, after
        /// unlocking, and throws unless the reply line contains "OK".
        /// </summary>
        public void OldSerNo(uint vc)
        {
            PovolitKalibraci();

            byte[] bb = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                bb[i] = (byte)vc;
                vc >>= 8;
            }
            string ss;
            // A middle byte equal to 0x0D, the value that ends the frame, is first sent
            // incremented and then, after 100 ms, sent again with 0x0D.
            if (bb[1] == 0x0d)
            {
                bb[1]++;
                SPort._port.Write(new byte[8] { 0x54, 0x57, 0x41, 0x32, bb[2], bb[1], bb[0], 0x0d }, 0, 8);
                bb[1] = 0x0d;
                Thread.Sleep(100);
                SPort._port.Write(new byte[8] { 0x54, 0x57, 0x41, 0x32, bb[2], bb[1], bb[0], 0x0d }, 0, 8);
            }
            else
                SPort._port.Write(new byte[8] { 0x54, 0x57, 0x41, 0x32, bb[2], bb[1], bb[0], 0x0d }, 0, 8);
            ss = SPort._port.ReadLine();
            if (!ss.Contains("OK")) throw new Exception("chyba pri zapisu SerNo");

        }
        
        /// <summary>
        /// Writes the serial number: by OldSerNo in the old protocol, otherwise by unlocking and
        /// writing the low half to 0x35 and the high half to 0x34. Failures throw; otherwise the
        /// fixed text is returned.
        /// </summary>
        public string VyrobniCislo(uint vc)
        {

            if (OldProtokol)
            {
                OldSerNo(vc);
            }
            else
            {
                PovolitKalibraci();
                WrEE(0x35, (ushort)vc);
                WrEE(0x34, (ushort)(vc >> 16));
            }
           
            return "Cislo zapsano";
        }

        /// <summary>
        /// Reads a float addressed by ss[3]. In pMB mode '1' (character code 49) maps to register
        /// 0x66, '2' to 0x67 and so on, and only TFA, TUA and TFB are accepted. The words are
        /// joined high first into eight hex digits and reinterpreted.
        /// </summary>
        public float RdIEEE(string ss)
        {
            string s;
            if (pMB)
            {
                ushort[] bb;
                ushort start;
                int adrr = ss[3] - 49;
                start = (ushort)(adrr + 0x66);
                if (ss.Contains("TFA") || ss.Contains("TUA") || ss.Contains("TFB"))
                {
                    byte ss1 = this.address;
                    // TFB reads from the next binary address; the original address is restored
                    // right after the read.
                    if (ss[2] == 'B') { this.address++; }  //TC
                    bb = RdRAMEE(3, start, 1);
                    this.address = ss1;
                    s = Convert.ToString(bb[0], 16).PadLeft(4, '0') + Convert.ToString(bb[1], 16).PadLeft(4, '0');
                    float tt = ConvertHexToFloat(s.Substring(s.Length - 8, 8));
                    return tt;
                }
                else throw new Exception("nevhodna funkce");

            }
            // In text mode the command is sent as it is and the last eight characters of the reply
            // are read as a hex float.
            s = SendCommand(ss);
            return ConvertHexToFloat(s.Substring(s.Length - 8, 8));
        }

        /// <summary>
        /// Entry point for text commands in every mode. Special texts are handled first: ODBLOK,
        /// RdStavRele, ST. KONEC, kalRawU and kalRawI. The rest are dispatched on the command
        /// letter at index 1, and each branch returns reply text.
        /// </summary>
        public string SendMsg(string ss)
        {
            string tmps;

            if (pMB_A)
            {
                return SendMB_ASC(ss);
            }
            if (ss.Contains("ODBLOK")) return PovolitKalibraci();

            // Reads four registers counted as bits from 0x18 with function 1 and returns the first
            // word as four hex digits; a failed read leaves vals null and throws
            // NullReferenceException.
            if (ss == "RdStavRele")
            {
                ushort[] vals;
                vals = SendFc1(0x18, 4);
                return Convert.ToString(vals[0], 16).PadLeft(4, '0').ToUpper();
            }
            if (ss == "ST. KONEC")
            {
                ss = "TGA0028";
            }

           ushort[] values = null;
            // Raw calibration reads: the low nibble of ss[7] selects the channel, and the returned
            // words are listed in hex, each followed by "; ".
            if (ss.Contains("kalRawU"))
            {
                byte[] mbyt = new byte[5] { 0x00, 0x67, 0x4b, 0x01, 0x00 };
                mbyt[0] = address;
                mbyt[4] = (byte)(ss[7] & 0xf);
                SendSpc(mbyt, out values);
                tmps = "";
                for (int i = 0; i < values.Length; i++)
                    tmps = tmps + Convert.ToString(values[i],16) + "; ";
                return tmps;
            }

            if (ss.Contains("kalRawI"))
            {
                byte[] mbyt = new byte[6] { 0x00, 0x67, 0x4b, 0x31,0x07, 0x00 };
                mbyt[0] = address;
                mbyt[5] = (byte)(ss[7] & 0xf);
                SendSpc(mbyt, out values);
                tmps = "";
                for (int i = 0; i < values.Length; i++)
                    tmps = tmps + Convert.ToString(values[i],16) + "; ";
                return tmps;
                }

          // The last three characters are taken as a hex address where possible; otherwise adree
          // stays 0 for the branches that use it.
          ushort adree = 0;
            try   { 
                 adree = Convert.ToUInt16(ss.Substring(ss.Length - 3, 3), 16);
                 }
              catch {}

              if (pMB)
              { 
                    switch (ss[1])
                    {
                        case 'Q':
                            // In pMB mode, Q commands become a raw function 0x42 frame with the
                            // address fixed to 01 and the hex text after the third character as
                            // the rest of the frame; the reply's hex dump is returned.
                            if (!SendSpc(ConvToByte("0142" + ss.Remove(0, 3)), out values)) return "-1";
                            return MBREsp;
                    }
              }

            switch (ss[1])
            {
                case 'R':
                    SendReset(); 
                    return MBREsp;

                case 'G':       // Rtuna cteni
                    if (pMB)
                    {
                        try
                        {
                            values = RdRAMEE(0x69, adree, 1);
                            tmps = Convert.ToString(values[0], 16);
                        }
                        catch { tmps = "0xffff"; }
                        return tmps;
                    }
                    ss = ss.Replace("TGA", "TG" + Adresa);
                    return SendCommand(ss);

                case 'F':       // Rtuna cteni
                case 'U':
                    return RdIEEE(ss).ToString();

                case 'D':       // Rtuna cteni
                    return SendDec(ss).ToString();

                case 'c':
                    int i3 = ss[3] & 0xf;
                    values = RdRAMEE(3, (ushort)(300 + i3 * 2), 2);
                    int ss1 = (values[0] << 16) + values[1];
                    string is2 = Convert.ToString(ss1, 16);
                    float rez = ConvertHexToFloat(is2);
                    return Convert.ToString(values[0], 16) + Convert.ToString(values[1], 16) + "; " + rez;

                case 'a':
                    // The index comes from ss[3]: lower-case letters read register ind directly
                    // ('a' gives 10); upper-case letters give 10 and up ('A' gives 10) and digits
                    // 0 to 9, read at 100 + ind. A text containing "10" reads register 126.
                    int ind = ss[3];
                    if (ind >= 'a')
                    {
                        ind -=  87;
                        values = RdRAMEE(3, (ushort)ind, 1);
                    }
                    else
                    {
                        if (ind >= 'A') ind -= 55; else ind &= 0xf;
                        if (ss.Contains("10")) { ind = 26; }
                        values = RdRAMEE(3, (ushort)(100 + ind), 1);
                    }
                    double vysl = values[0];
                    // Index 13 is treated as signed and multiplied by 10. Indices from 10 up are
                    // divided by 1000, lower ones by 10000 and scaled by ACM_JmH, so a raw 20000
                    // at index 5 returns 2.0 × ACM_JmH[5].
                    if (ind == 13)
                    {
                        if ((values[0] & 0x8000) != 0) vysl = (short)values[0];
                        vysl *= 10;
                    }
                    if (ind >= 10)
                        vysl /= 1000;
                    else    { vysl /= 10000; vysl *= ACM_JmH[ind]; }
                    return Convert.ToString(values[0],16) + "; " + vysl.ToString();

                case 'i':
                    // The digit in ss[3] minus 1 selects the value passed with word 538 in the
                    // 0x67 read, so '1' sends 0.
                    byte csADE = (byte)((ss[3]&0xf) - 1);
                    short sk = RdEE_ACM_ADE(538, csADE);
                    return Convert.ToString(sk ,16) + "; " + sk.ToString();

                case 'K':       // Rtuna kalibraci
                    if (pMB)
                    {
                        // In pMB mode the K command is a four-byte 0x67 request with byte 2 0x4B
                        // and the sensor character in byte 3. Two words come back as "A" plus
                        // eight hex digits; when only one arrives, the second index throws and the
                        // single word is returned.
                        byte[] mbyt = new byte[4];
                        mbyt[0] = address;
                        mbyt[1] = 0x67;
                        mbyt[2] = 0x4b;
                        mbyt[3] = (byte)ss[3];
                        if (!SendSpc(mbyt, out values))
                        {
                            return "-1";
                        }
                        try { return "A" + Convert.ToString(values[0], 16).PadLeft(4, '0').ToUpper() + Convert.ToString(values[1], 16).PadLeft(4, '0').ToUpper(); }
                        catch { }
                        return "A" + Convert.ToString(values[0], 16).PadLeft(4, '0').ToUpper();
                    }
                    return TKA(ss);

                case 'M':
                    if (pMB)
                    {
                        if (MB_Obsatix)
                        {
                            short sha = RdEE_ACM(adree);
                            return Convert.ToString(sha, 16).PadLeft(4, '0').ToUpper();
                        }
                        // Modbus M reads use the register at 0x1000 plus the address, or RdEE_ACM
                        // when MB_Obsatix is set; text mode translates the command for the old
                        // protocol or pZd before sending.
                        values = RdRAMEE(3, (ushort)(adree + 0x1000), 1);
                        return Convert.ToString(values[0], 16).PadLeft(4, '0').ToUpper();
                    }
                    if (OldProtokol || pZd) ss = MakeOldMsg(ss, 0);
                    return SendCommand(ss);

                case 'Z':
                    if (pMB)
                    {
                        // In pMB mode the result of SendFc06 is padded to eight characters, so
                        // "-1" becomes "000000-1".
                        string llx = SendFc06(address, ss).PadLeft(8, '0');
                        return llx;
                    }
                    return SendCommand(ss);

                default:
                    return SendCommand(ss);
            }
        }

        /// <summary>
        /// Writes the current month and year to the device. With bACM in pMB mode the date is
        /// packed into EEPROM word 4141 (0x102D); otherwise it is written as a TZ command for word
        /// 0x2D.
        /// </summary>
        public string WrDatum(bool bACM)
        {
            string s;
            if (pMB)
            {
                if (bACM)
                {
                    DateTime dd = DateTime.Now;
                    // The packed word holds years since 2000 in bits 0 to 6, the month in bits 7
                    // to 10 and the day in bits 11 to 15.
                    WrEE(4141, (ushort)((dd.Year - 2000) | (dd.Month << 7) | (dd.Day << 11)));
                    return "datum zapsano\r\n";
                }
                else
                    s = Convert.ToString(DateTime.Now.Month, 16).PadLeft(2, '0') + Convert.ToString(DateTime.Now.Year - 2000, 16).PadLeft(2, '0');
            }
            else  s = DateTime.Now.Month.ToString().PadLeft(2, '0') + Convert.ToString(DateTime.Now.Year - 2000).PadLeft(2, '0');

            // Month and year two digits each, hex in pMB mode and decimal in text mode. A failed
            // write returns WrChyba instead of throwing.
            try
            {
                s = WrMsgs("TZ" + Adresa + "002D" + s, 0);
            }
            catch
            {
                return WrChyba;
            }
            return "datum zapsano\r\n";
        }
    }
}
