/*
 * Controls a calibrator over a serial line with text commands framed by STX and ETX characters.
 * Each voltage, current or frequency setter picks a range code, formats the value, stores it in
 * sHodnota or frRange and sends it at once; a frequency command repeats the stored value in front
 * of the new frequency. Commands end in "O" or "S" depending on KalibOn and KalBtn0, which the
 * enable, disable and Vstup methods switch. The constructor opens the port; Send throws when
 * portOpenOk is false.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Komunikace;

namespace Rozhrani
{
	public class KalC101:IKalibrator
	{
		public Port calp=new Port();
		private double frekvenceC=0;
		private double napetiC=0;
		private double proudC=0;
		public bool ProudAC=false;
		private string frRange;
		private string sHodnota;
		private string typKal;
		public bool portOpenOk;
		private bool KalibOn=false;
		public bool KalBtn0=false;
		private bool SynchroOn=false;
		private string _jednotka;
		public KalC101(string port_name)
		{
			calp._port.PortName=port_name;
			SetPortCal();
		}
		public string ReadC300Response(string co)
		{
			return "-1";
		}
		public bool[] GetFaze()
		{
			return null;
		}
		public double GetU(){return napetiC;}
		/// <summary>
		/// Current is stored in amperes and reported in milliamperes, e.g. 0.015 gives 15.
		/// </summary>
		public double GetI(){return proudC * 1000;}
		private string onOff;
		public string OnOff
		{
			get{ return onOff;}
			private set { onOff = value; }
		}
		private bool hiVolt;
		public bool HiVolt
		{
			get{ return hiVolt;}
			set { hiVolt = value; }
		}

		public void SetPortName(string ss)
		{
			calp.PortName=ss;
		}
		public string CalibratorType()
		{
			return "C101";
		}
		public string GetJednotky()
		{
			return _jednotka;
		}
		public bool IsOpen
		{
			get{
				return calp._port.IsOpen;
			}
		}
		/// <summary>
		/// Only a closed port is configured: 4800 baud, 8 data bits, no parity, one stop bit, 3 s
		/// timeouts. On failure the open state is recorded and only the message is rethrown.
		/// </summary>
		public void SetPortCal()
		{
			try
			{
				if (!calp._port.IsOpen)
				{
					calp._port.BaudRate = 4800;
					calp._port.Parity=Parity.None;
					calp._port.DataBits=8;
					calp._port.StopBits=StopBits.One;
					calp._port.Handshake=Handshake.None;
					calp._port.NewLine="\n";
					calp._port.ReadTimeout = 3000;
					calp._port.WriteTimeout = 3000;
					if (!calp._port.IsOpen)
						calp._port.Open();
					portOpenOk = calp._port.IsOpen;
				}
			}
			catch(Exception e)
			{
				portOpenOk = calp._port.IsOpen;
				throw new Exception(e.Message);
			}
		}

		public void PrepocetFaze(double hodnota, int druh, string LC)
		{

		}
		public void OpenPort()
		{
			if (!calp._port.IsOpen)
			{
				calp._port.Open();
				portOpenOk = calp._port.IsOpen;
			}
		}
		public void ClosePort()
		{
			calp._port.Close();
			portOpenOk=calp._port.IsOpen;
		}
		public bool GetSTBY()
		{
			return KalBtn0;
		}

		/// <summary>
		/// Zeroing the stored values lets the next non-zero assignment send, since the voltage and
		/// current setters skip a value equal to the stored one.
		/// </summary>
		public void Reset()
		{
			frekvenceC = 0;
			proudC = 0;
			napetiC = 0;
			ProudAC = false;
			KalBtn0 = true;
			sHodnota = null; frRange = null;
			Send("S C");
		}

		/// <summary>
		/// The setter stores the value in frekvenceC, which the getter reads.
		/// </summary>
		public double Frekvence
		{
			get
			{
				return frekvenceC;
			}
			set
			{
				// Zero, and with SynchroOn the values 50, 60 and 400, map to fixed codes. Any
				// other value must lie in 45–2000 Hz and is sent as "F4,V" plus the value rounded
				// to two decimals, e.g. 123.456 gives "F4,V123.46".
				if (value == 0)
				{
					frRange = "F0";
				}
				else if (SynchroOn && value == 50)
				{
					frRange = "F1";
				}
				else if (SynchroOn && value == 60)
				{
					frRange = "F2";
				}
				else if (SynchroOn && value == 400)
				{
					frRange = "F3";
				}
				else
				{
					if (value < 45 || value > 2000)
						throw new ArgumentOutOfRangeException("Rozsah frekvence může být mezi 45 a 2000 Hz");
					value = Math.Round(value, 2);
					if (value >= 45 && value < 100)
					{
						frRange = "F4,V" + value.ToString("#0.00").Replace(',', '.');
					}
					if (value >= 100 && value < 1000)
					{
						frRange = "F4,V" + value.ToString("#0.00").Replace(',', '.');
					}
					if (value >= 1000 && value <= 2000)
					{
						frRange = "F4,V" + value.ToString("#0.00").Replace(',', '.');
					}
				}
				if (sHodnota == null) sHodnota = "";
				if (KalibOn && !KalBtn0)
					Send(sHodnota + frRange + "O");
				else
					Send(sHodnota + frRange + "S");
				// On the F4 path the stored frequency is the rounded value, which NastavF r
				// compares against later.
				frekvenceC = value;
			}
		}

		public double Napeti
		{
			get
			{
				double ret=Math.Round(napetiC, 3);
				return ret;
			}
			set
			{
				String sTmp="";
				double dValue = 0;
				if (napetiC == value)
				{
					return ;
				}
				// Without HiVolt the ranges reach 0.205, 2.05 and 20.5 V (Z0–Z2); with it they
				// reach 205 and 1100 V (Z3, Z4). Zero and negative values fall into the lowest
				// range. E.g. 1.5 V on low voltage is sent as "Z1N1.500".
				if (!HiVolt)
				{
					if (value <= 0.205)
					{
						sTmp = "Z0";
					}
					else if (value <= 2.05)
					{
						sTmp = "Z1";
					}
					else if (value <= 20.5)
					{
						sTmp = "Z2";
					}
					else if (value > 20)
						throw new Exception("Maximální napětí je 20,5V,\nnutno přepojit na svorky High Voltage");
				}
				else
				{
					if (value <= 205)
					{
						sTmp = "Z3";
					}
					else if (value <= 1100)
					{
						sTmp = "Z4";
					}
					else throw new ArgumentOutOfRangeException("Maximální napětí je 1100V");
				}
				// Z0 is sent in millivolts when NastavU has set _jednotka to " V", e.g. 0.1 becomes N100.000.
				if (_jednotka == " V" &&(sTmp=="Z0"))
				{
				dValue=value*1000;
				}
				else dValue = value;

				sHodnota = sTmp + String.Format("N{0}", dValue.ToString("#0.000").Replace(',', '.'));
				if (KalibOn && !KalBtn0)
				{
					Send(sHodnota + "O");
				}
				else
				{
					Send(sHodnota + "S");
				}
				napetiC = value;
			}
		}

		public double Proud
		{
			get
			{
				double ret=Math.Round(proudC,3);
				return ret;
			}
			set
			{
				double vvv=0 ;
				if(proudC==value)
				{
					return ;
				}
				String sTmp="";
				// Ranges in amperes reach 0.002, 0.02, 0.2, 1 and 20.5 (Z5–Z9); e.g. 0.015 A
				// selects Z6 and is sent as "Z6N15.000".
				if (value <= 0.002)
				{
					sTmp = "Z5";
				}
				else if (value <= 0.02)
				{
					sTmp = "Z6";
				}
				else if (value <= 0.2)
				{
					sTmp = "Z7";
				}
				else if (value <= 1)
				{
					sTmp = "Z8";
				}
				else if (value <= 20.5)
				{
					sTmp = "Z9";
				}
				else throw new ArgumentOutOfRangeException("Maximální proud je 20,5A");
				if (sTmp == "Z5" || sTmp == "Z6" || sTmp == "Z7")
				{
					vvv = value * 1000; //tady jsou mA
				}
				else vvv = value;
				// On Z9 with AC the sent value is scaled, e.g. 10 A goes out as "Z9N9.990". proudC
				// still stores the unscaled value.
				if (sTmp == "Z9" && ProudAC)
					vvv = vvv * 0.999;

				sHodnota = sTmp + String.Format("N{0}", vvv.ToString("#0.000").Replace(',', '.'));

				// This branch also keeps KalibOn matching the suffix just sent.
				if (KalibOn && !KalBtn0)
				{
					Send(sHodnota + "O");
					KalibOn = true;
				}
				else
				{
					Send(sHodnota + "S");
					KalibOn = false;
				}
				proudC = value;
			}
		}
		public void DisableCalibration2()
		{
			Send("S");
			KalibOn = false;
            System.Threading.Thread.Sleep(500);
			KalBtn0 = true;
		}
		public void EnableCalibration(bool[] xx)
		{
            // If output is already on, the stored value and frequency are re-sent with "O";
            // otherwise only "O" is sent.
            if (!KalibOn)
			{
				Send("O");
				KalibOn = true;
				KalBtn0 = false;
			}
			else
			{
				KalibOn = true;
				Send(sHodnota + frRange + "O");
				KalBtn0 = false;
			}
            System.Threading.Thread.Sleep(100);
		}
		
		public void Send(string data)
		{
			if (portOpenOk)
			{
				try
				{
                    // WriteLine adds the "\n" set in SetPortCal after ETX; each command is
                    // followed by a 100 ms pause.
                    calp._port.WriteLine("\u0002" + data + "\u0003");
				}
				catch(System.TimeoutException)
				{throw new ComunicationException("Nepodařilo se odeslat nebo přijmout odpověď na příkaz "+data+" na portu "+calp.PortName);}
				
                System.Threading.Thread.Sleep(100);
			}
			else throw new ComunicationException("Není otevřený port "+calp.PortName);
		}
		public void SetPort()
		{
			if (!portOpenOk) SetPortCal();
		}
		public void NastavU()
		{
			typKal = "U";
		}
		/// <summary>
		/// _jednotka stays " V" while the setter runs, so a millivolt value divided here is
		/// multiplied back in range Z0. It becomes "mV" only afterwards.
		/// </summary>
		public void NastavU(double hodnota, string jednotka)
		{
			typKal = "U";
			_jednotka = " V";
			if (jednotka.Contains("mV"))
			{
				Napeti=hodnota/1000;
				_jednotka="mV";
			}
			else
				Napeti = hodnota;
		}
		public void NastavI()
		{
			typKal = "I";
		}
		public void NastavI(double hodnota,string jednotka)
		{
			_jednotka = jednotka;

			typKal = "I";
			if (jednotka.Contains("mA"))
			{
				hodnota /= 1000;
			}
			Proud = hodnota;
		}
		public void SelOut(string sso)
		{
			typKal = "I";
			if (sso.Contains("V")) typKal = "U";
		}
		/// <summary>
		/// Uses the mode left by NastavU, NastavI or SelOut and the unit from the last NastavU or
		/// NastavI; any unit containing "m" is treated as milli.
		/// </summary>
		public void ZapisHodnotu(double hodnota)
		{
			if (typKal == "U")
			{
				if (_jednotka.Contains("m"))
					hodnota /= 1000;
				Napeti = hodnota;
			}
			if (typKal == "I")
			{
				if (_jednotka.Contains("m"))
				{
					hodnota /= 1000;
				}
				if (ProudAC) hodnota *= 0.999;
				Proud = hodnota;
				EnableCalibration(null);
			}
		}
		public double GetFr()
		{
			if (ProudAC) return frekvenceC;
			else return -1;
		}
		public void NastavFr(double hodnota, bool synchro)
		{
			// SynchroOn is recomputed only for a positive value and is true only for 50, 60 or 400
			// with synchro set; zero or a negative value leaves it unchanged.
			if(hodnota>0)
			{
				SynchroOn = false;
				if (hodnota == 50 && synchro) SynchroOn = true;
				else
					if (hodnota == 60 && synchro) SynchroOn = true;
				else
						if (hodnota == 400 && synchro) SynchroOn = true;
			}
			// Only a changed frequency is sent; a non-zero one marks the output as AC, and a 2.5 s
			// wait follows the command.
			if (frekvenceC != hodnota)
			{
				ProudAC = false;
				if (hodnota != 0) ProudAC = true;
				Frekvence = hodnota;
				System.Threading.Thread.Sleep(2500);
			}
		}
		/// <summary>
		/// Dispatch tests substrings of the unit text, so one string can trigger several calls;
		/// e.g. "Fs [Hz]" calls NastavFr with synchro. A string without "A" whose first character
		/// is 'U' calls NastavU, and an empty string throws at jednotky[0].
		/// </summary>
		public void Nastav(double Value, string jednotky)
		{
			if (jednotky.Contains("Fs [")) NastavFr(Value, true);
			if (jednotky.Contains("F [")) NastavFr(Value, false);
			if (jednotky.Contains("V")) NastavU(Value, jednotky);
			if (jednotky.Contains("A")) NastavI(Value, jednotky);
			else
				if (jednotky[0] == 'U') NastavU(Value, jednotky);
		}
		public void ZapniKal()
		{
			KalibOn = true;
		}
		public void DisableCalibration()
		{
			DisableCalibration2();
		}
		
		bool IKalibrator.IsCalibrationOn()
		{
			return KalibOn;
		}
		void IKalibrator.HighVoltage(bool bb)
		{
			HiVolt=bb;
		}
		/// <summary>
		/// Sends "S C", then writes a bare "C" frame and waits for one "\n"-terminated reply; only
		/// a timeout becomes ComunicationException.
		/// </summary>
		public void KontrolaOdpovedi()
		{
			try
			{
				Send("S C");
				calp._port.WriteLine("\u0002"+"C"+ "\u0003");
				calp._port.ReadLine();
				System.Threading.Thread.Sleep(100);
			}
			catch(System.TimeoutException)
			{throw new ComunicationException("Kalibrátor nekomunikuje na portu "+calp.PortName+" !");}
		}
		public void Vstup0()
		{
			KalBtn0 = true;
			Send("S");
		}
		bool IKalibrator.HighVolt()
		{
			return HiVolt;
		}
		public void VstupNe0()
		{
			KalBtn0 = false;
			KalibOn = true;
			Send(sHodnota + frRange + "O");

		}
		public void EnableOnePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
		{
			// Both zero sends standby; if exactly one is zero the other quantity is set; if both
			// are non-zero nothing is sent.
			if (U == 0 && I == 0)
			{
				Vstup0();
			}
			else
			{
				if (U == 0)
				{
					NastavI(I, "A");
				}
				if (I == 0)
					NastavU(U, "V");
			}
		}

		public void EnableThreePhase(double U, double I, double posun, int druhPosun, string LC, double Fr)
		{
			throw new Exception("chybi mi 2 faze :(");
		}
	}
	public class ComunicationException:Exception
	{
		public ComunicationException()
		{}
		public ComunicationException(string message):base(message)
		{}
	}

}
