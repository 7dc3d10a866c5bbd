/*
 * Turns sensor characteristics into 33-point lookup tables of four-digit hex words, and turns
 * sensor names with values into resistance command strings. The table builders sample 33 equally
 * spaced values over a range, invert the sensor curve by linear interpolation, scale by a power of
 * ten and put scaling words in entries 33 and 34. Entries 35 to 40 stay "FFFF" and entry 41 stays
 * null. The resistance formulas serve DataKM631 and the Ni table. RdLinTable, GtNum and MkLinTable
 * build the table from a file of "x;y" lines instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Komunikace;

namespace Rozhrani
{
	public class Linearization
	{
		public struct dPoint
		{
			public double x;
			public double y;
			public dPoint(double p1, double p2)
			{
				x = p1;
				y = p2;
			}
		}
		/// <summary>
		/// Entry i is minR + i·(maxR−minR)/32, times UIxxx and 10^DesMst, truncated and written in
		/// hex; e.g. minR 0, maxR 10, UIxxx 1, DesMst 2 gives entry 16 = 500 = "01F4".
		/// </summary>
		public string[] BuildUiTable(double minR, double maxR, int DesMst, int UIxxx)
		{
			double[] mRq = new double[33];
			string[] radek=new string[42];
			for (int tp = 34; tp < 41; tp++)
			{
				radek[tp] = "FFFF";
			}
			for (int i = 0; i < mRq.Length; i++)
			{
				mRq[i] = i * (maxR - minR) / 32 + minR;
				mRq[i] *= UIxxx;
				radek[i] = Convert.ToString((int)(mRq[i] * Math.Pow(10, DesMst)), 16);
				radek[i] = radek[i].ToUpper().PadLeft(4,'0');
			}
			radek[33] = Convert.ToString((int)(minR / maxR * 0x10000), 16).ToUpper().PadLeft(4, '0');
			// maxR/maxR makes entry 34 "FFFF" for any non-zero maxR.
			radek[34] = Convert.ToString((int)(maxR / maxR * 0xffff), 16).ToUpper().PadLeft(4, '0');

			// A negative int formats as eight hex digits in two's complement, and Substring(4,4)
			// keeps its low 16 bits, e.g. −1 becomes "FFFF".
			for (int i = 0; i < radek.Length - 1; i++) if (radek[i].Length > 4) radek[i] = radek[i].Substring(4, 4);
			return radek;
		}

		public string[] BuildPt100Table(int minRx, int maxRx, double minRC, double maxRC, int DesMst, int Ptxxx,int _mlt)
		{
			// Callendar–Van Dusen coefficients A, B and C, with the C term used only below 0 °C;
			// Ptxxx 100 at 100 °C gives 138.5055 Ω.
			double[] Pt100 = { 0.0039083, -0.0000005775, -0.000000000004183 };
			// RPt[k] is the resistance at minRx+k °C in one-degree steps; the extra element past
			// maxRx lets the interpolation read inti+1 at the top end.
			double[] RPt = new double[maxRx - minRx + 2];
			double[] mRq = new double[33];
			string[] radek = new string[42];
			double mhhmax = 0;
			double mhhmin = 0;
			int minT = minRx;
			for (int tp = 34; tp < 41; tp++)
			{
				radek[tp] = "FFFF";
			}

			for (int i = 0; i < RPt.Length; i++)
			{
				if (minT < 0)
					RPt[i] = Ptxxx * (1 + Pt100[0] * minT + Pt100[1] * minT * minT
							 + Pt100[2] * minT * minT * minT * (minT - 100));
				else
					RPt[i] = Ptxxx * (1 + Pt100[0] * minT + Pt100[1] * minT * minT);
				minT++;
			}
			mhhmin = RPt[0];
			mhhmax = RPt[RPt.Length - 2];
			int inti = 0;
			for (int i = 0; i < 33; i++)
			{
				mRq[i] = i * (mhhmax - mhhmin) / 32 + mhhmin;
				// Stops at the first tabulated resistance not below the target.
				while (RPt[inti] < mRq[i])
				{
					inti++;
				}
				// Gives minRx + inti minus a fraction of a degree, taken with the slope from inti
				// to inti+1; a target halfway between the resistances at 20 and 21 °C with minRx 0
				// gives about 20.5.
				mRq[i] = (RPt[inti] - mRq[i]) / (RPt[inti] - RPt[inti + 1]) + minRx+inti;
				radek[i] = Convert.ToString((int)(mRq[i] * Math.Pow(10, DesMst)*_mlt), 16);
				radek[i] = radek[i].ToUpper().PadLeft(4, '0');
			}
			// Entries 33 and 34 give the end resistances as fractions of maxRC, e.g. 100 Ω of 400
			// gives "4000".
			radek[33] = Convert.ToString((int)(mhhmin / maxRC * 0x10000), 16).ToUpper().PadLeft(4, '0');
			radek[34] = Convert.ToString((int)(mhhmax / maxRC * 0xffff), 16).ToUpper().PadLeft(4, '0');
			
			try
			{
				// A value of five to seven hex digits makes Substring throw; the catch then
				// appends a text marker to entry 34 and returns the table as it is.
				for (int i = 0; i < radek.Length - 1; i++) if (radek[i].Length > 4) radek[i] = radek[i].Substring(4, 4);
			}
				catch{
				radek[34]=radek[34]+"s p a t n e ";
				return radek;
			}
			return radek;
		}
		public double PhVoltage(double val)
		{
			// Nernst slope of 0.05916 V per pH unit at 25 °C, zero at pH 7; pH 4 gives 0.17748 V.
			return 0.05916 * ((7 - val));
		}
		public double ValNiOhm(double Tempr,bool typeNi, int ValNi)
		{//определение сопротивления для никелевого датчика для указанной температуры
			// typeNi selects the three-term polynomial; otherwise the zero coefficients are
			// skipped. Both return ValNi at 0 °C.
			double[] coeff5Ni = { 0.004427, 0.000005172, 0.000000005585 };
			double[] coeffNi = { 0.005485, 0.00000665, 0, 0.000000000028050, 0, -0.00000000000000002 };
			if(typeNi)
			return ValNi* (1 + coeff5Ni[0] * Tempr + coeff5Ni[1] * Tempr * Tempr
				+ coeff5Ni[2] * Tempr * Tempr * Tempr);
			else
				return ValNi*(1+coeffNi[0]*Tempr+coeffNi[1]*Tempr*Tempr
				+coeffNi[3]*Tempr*Tempr*Tempr*Tempr
				+coeffNi[5]*Tempr*Tempr*Tempr*Tempr*Tempr*Tempr);
		}
		public double LunThermistorResistance(double teplota)
		{
			// Sixth-degree polynomial in temperature; 0 gives 89.94911.
			return
			5.064577E-14 * Math.Pow(teplota, 6) -
			3.776342E-11 * Math.Pow(teplota, 5) +
			1.088059E-08 * Math.Pow(teplota, 4) -
			9.657785e-7 * Math.Pow(teplota, 3) +
			4.683615E-4 * Math.Pow(teplota, 2) +
			3.526304E-1 * teplota +
			89.94911;
		}
		public double Kty811(double teplota,int R25)
		{
			double coef2 = 0.0078740;
			double A = 18.740000E-6, B = 34.200000E-9, D = 3.7;
			//R25 var je hodnota odporu pro
			//tepltoty v rozsahu -55°C až +150°C,
			//KTY81-1X0 = 1000R (R25), KTY81-121=990R, KTY81-122=1010R
			if (teplota < 100)
				return (R25 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25)));
			else return (R25 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25) - B * Math.Pow((teplota - 100), D)));
		}
		public double Kty812(double teplota, int R25)
		{
			double coef2 = 0.0078740;

			double A = 18.740000E-6, B = 1.096000E-6, D = 3;
			//R25 var je hodnota odporu pro
			//tepltoty v rozsahu -40°C až +300°C
			//KTY81-221 =1980R (nominální R25), KTY81-2=2k, KTY81-222=2020R
			if (teplota < 100)
				return (R25 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25)));
				else return (R25 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25) - B * Math.Pow((teplota - 100), D)));
		}
		public double Kty821(double teplota)
		{
			double coef2 = 0.0078740;

			double A = 18.740000E-6, B = 34.200000E-9, D = 3.7;
			if (teplota < 100)
				return ( 1000 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25)));
			else return ( 1000 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25) - B * Math.Pow((teplota - 100), D)));
		}
		public double Kty822(double teplota)
		{
			double coef2 = 0.0078740;
			double A = 18.740000E-6, B = 1.096000E-6, D = 3;
			if (teplota < 100)
				return (2000 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25)));
			else return (2000 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25) - B * Math.Pow((teplota - 100), D)));
		}
		public double Kty83(double teplota)
		{
			double coef2 = 0.0076350;
			double A = 17.310000E-6;
			return (1000 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25)));
		}
		public double Kty84(double teplota)
		{
			double coef2 = 0.0061200;
			double A = 11.000000E-6, B = 31.400000E-9, D = 3.6;
			if (teplota < 250)
				return (1000 * (1 + coef2 * (teplota - 100) + A * (teplota - 100) * (teplota - 100)));
			else return (1000 * (1 + coef2 * (teplota - 100) + A * (teplota - 100) * (teplota - 100) - B * Math.Pow((teplota - 250), D)));
		}
		public double Kty85(double teplota)
		{
			double coef2 = 0.0076350;
			double A = 17.310000E-6;
			return (1000 * (1 + coef2 * (teplota - 25) + A * (teplota - 25) * (teplota - 25)));
		}
		public double A99PtcResistance(double tepl)
		{//Mereni teploty v palivove nadrzi a,nebo v kapalinach
			double c = -7.229088923E-8;
			double b = 4.749887852E-6;
			double a = 1.746071225E-02;
			double a0 = 6.748690027;
			double R0 = 8.5505768400E+02;
			// Fourth-degree polynomial; 0 gives R0, 855.057684 Ω.
			return (c * Math.Pow(tepl, 4) + b * Math.Pow(tepl, 3) + a * Math.Pow(tepl, 2) + a0 * tepl + R0);
		}
		public string[] BuildNi100Table(int minRx, int maxRx, double minRC, double maxRC, int DesMst, int Nixxx, int _mlt,bool nityp)
		{
			double[] coeff5Ni = { 0.004427, 0.000005172, 0.000000005585 };
			double[] coeffNi = { 0.005485, 0.00000665, 0, 0.000000000028050, 0, -0.00000000000000002 };
			double[] RPt = new double[maxRx - minRx + 2];
			double[] mRq = new double[33];
			string[] radek = new string[42];
			double mhhmax = 0;
			double mhhmin = 0;
			// A maxRC below 340 forces the nominal to 100, and _mlt 2 becomes 5; here the sample
			// is divided by _mlt, where the Pt table multiplies.
			if (maxRC < 340) Nixxx = 100;
			int minT = minRx;
			if (_mlt == 2) _mlt = 5;

			for (int tp = 34; tp < 41; tp++)
			{
				radek[tp] = "FFFF";
			}

			for (int i = 0; i < RPt.Length; i++)
			{
				if (nityp)
					RPt[i]=Nixxx*(1+coeff5Ni[0]*minT+coeff5Ni[1]*minT*minT
					+coeff5Ni[2]*minT*minT*minT);
					else
						RPt[i] = Nixxx * (1 + coeffNi[0] * minT + coeffNi[1] * minT * minT
							+ coeffNi[3] * minT * minT * minT * minT
							+ coeffNi[5] * minT * minT * minT * minT * minT * minT);
				
				minT++;
				
			}

			mhhmin = RPt[0];
			mhhmax = RPt[RPt.Length - 2];
			int inti = 0;
			for (int i = 0; i < 33; i++)
			{
				mRq[i] = i * (mhhmax - mhhmin) / 32 + mhhmin;
				while (RPt[inti] < mRq[i])
				{
					inti++;
				}
				mRq[i] = (RPt[inti] - mRq[i]) / (RPt[inti] - RPt[inti + 1]) + minRx + inti;
				radek[i] = Convert.ToString((int)(mRq[i] * Math.Pow(10, DesMst)/_mlt), 16);
				radek[i] = radek[i].ToUpper().PadLeft(4, '0');
			}

			radek[33] = Convert.ToString((int)(mhhmin / maxRC * 0x10000), 16).ToUpper().PadLeft(4, '0');
			radek[34] = Convert.ToString((int)(mhhmax / maxRC * 0xffff), 16).ToUpper().PadLeft(4, '0');
			try
			{
				for (int i = 0; i < radek.Length - 1; i++) if (radek[i].Length > 4) radek[i] = radek[i].Substring(4, 4);
			}
				catch{
				radek[34]=radek[34]+"s p a t n e ";
				return radek;
			}

			return radek;
		}
		/// <summary>
		/// Every non-empty line is appended to radky; open or read errors propagate, so when the
		/// method returns the result is true.
		/// </summary>
		public bool RdLinTable(ref List<string> radky, string LinSoubor)
		{
			string slovo;
			using (StreamReader tabulkaIn = new StreamReader(new FileStream(LinSoubor, FileMode.Open)))
			{//вытаскиваем нужные данные из файла
				while (!tabulkaIn.EndOfStream)
				{
					slovo = tabulkaIn.ReadLine();
					if (slovo != "")
					{
						radky.Add(slovo);
					}
				}
			}
			return true;
		}
		public dPoint GtNum(string slovo, int multy)
		{//выдирает числа разделенные ";"; там два числа
			dPoint point=new dPoint(0,0);
			int ii = 0;
			// Splits at the first ';' and parses both sides in the current culture; a line without
			// ';' runs ii past the end and throws IndexOutOfRangeException.
			while (slovo[ii] != ';')//ищем где разделяется
			{
				ii++;
			}
			point.x = (Convert.ToDouble(slovo.Substring(0, ii)));
			point.y = (Convert.ToDouble(slovo.Remove(0, ii + 1)));
			return point;
		}		
		/// <summary>
		/// Order matters: "kOhm" is tested before "Ohm" because it contains it, and
		/// the Ni1000 names are tested before the Ni100 ones because "6kNi100"/"5kNi100" match them too.
		/// </summary>
		public string DataKM631(string Vstup, double hdnta)
		{//вытаскивает характер датчика из строки
			// kOhm values are sent in ohms, e.g. 2.5 gives "RES 2500"; below 0.018 kOhm a short is
			// sent instead, and plain Ohm below 18 throws.
			if (Vstup.Contains("kOhm") && hdnta < 0.018)
			{
				return "OUTP:SHOR ON";
			}
			else if (Vstup.Contains("kOhm"))
				return "RES " + (hdnta * 1000).ToString().Replace(',', '.');
			else if (Vstup.Contains("Ohm") && hdnta < 18)
			{
				throw new Exception("RES");
			}
			if (Vstup.Contains("Ohm") || Vstup.Contains("RES") || Vstup.Contains("NTC"))
				return "RES " + (hdnta).ToString().Replace(',', '.');
			else if(Vstup.Contains("6kNi1000")||Vstup.Contains("Ni1000/TKR 6180"))
			{
				hdnta=ValNiOhm(hdnta,false,1000);
				return "RES "+hdnta.ToString().Replace(',', '.');
			}
			else if(Vstup.Contains("5kNi1000")||Vstup.Contains("LG-Ni1000")||Vstup.Contains("Ni1000/TKR 5000"))
			{
				hdnta=ValNiOhm(hdnta,true,1000);
				return "RES "+hdnta.ToString().Replace(',', '.');
			}
			else if(Vstup.Contains("6kNi100")||Vstup.Contains("Ni100/TKR 6180"))
			{
				hdnta=ValNiOhm(hdnta,false,100);
				return "RES "+hdnta.ToString().Replace(',', '.');
			}
			else if(Vstup.Contains("5kNi100")||Vstup.Contains("Ni100/TKR 5000"))
			{
				hdnta=ValNiOhm(hdnta,true,100);
				return "RES "+hdnta.ToString().Replace(',', '.');
			}
			else if (Vstup.Contains("Pt"))
				return "PLAT " + (hdnta).ToString().Replace(',', '.');
			else
			{
				if (Vstup.Contains("KTY81-1X0"))
				{
					hdnta=Kty811(hdnta,1000);
				}
				if (Vstup.Contains("KTY81-121"))
				{
					hdnta=Kty811(hdnta,990);
				}
				if (Vstup.Contains("KTY81-122"))
				{
					hdnta=Kty811(hdnta,1010);
				}
				if (Vstup.Contains("KTY81-221"))
				{
					hdnta=Kty812(hdnta,1980);
				}
				if (Vstup.Contains("KTY81-2") && !Vstup.Contains("KTY81-221") && !Vstup.Contains("KTY81-222"))
				{
					hdnta=Kty812(hdnta,2000);
				}
				if (Vstup.Contains("KTY81-222"))
				{
					hdnta=Kty812(hdnta,2020);
				}
				if (Vstup.Contains("KTY82-1"))
				{
					hdnta=Kty821(hdnta);
				}
				if (Vstup.Contains("KTY82-2"))
				{
					hdnta=Kty822(hdnta);
				}
				if (Vstup.Contains("KTY83"))
				{
					hdnta=Kty83(hdnta);
				}
				if (Vstup.Contains("KTY84"))
				{
					hdnta=Kty84(hdnta);
				}
				if (Vstup.Contains("KTY85"))
				{
					hdnta=Kty85(hdnta);
				}
				if (Vstup.Contains("A99 PTC"))
				{
					hdnta=A99PtcResistance(hdnta);
					return "RES " + (hdnta).ToString().Replace(',', '.');
				}
				// Names without "KTY" throw; a KTY name matching none of the types is sent with
				// hdnta unchanged.
				if (!Vstup.Contains("KTY")) throw new Exception("neznamé data pro M631 (" + Vstup + ")");
				return "RES " + (hdnta).ToString().Replace(',', '.');
			}
		}
		public string[] MkLinTable(List<string> radky, ref double minRC, ref double maxRC, int DesMst, int multy)
		{//создает массив точек "x" и "y" считанных с линейки, и создает по возможности результирующий массив
			// x is taken to advance by exactly 1 per row from table[0].x: the result is table[0].x
			// + ind − 1 plus the interpolated fraction. E.g. rows "0;100", "1;110", "2;120" put y
			// 110 at x 1. An empty list throws at radky.Count − 1.
			dPoint[] table = new dPoint[radky.Count + 1];
			string[] radek = new string[42];
			for (int tp = 34; tp < 41; tp++)
			{
				radek[tp] = "FFFF";
			}
			for (int n = 0; n < radky.Count; n++)
			{
				table[n] = GtNum(radky[n], 1);
			}
			//на случай деления
			table[radky.Count] = table[radky.Count - 1];

			double[] result = new double[33];
			double max = 0, min = 0;
			int ind;
			// Rising y is sampled upward from min, otherwise downward from max; either way entry 0
			// belongs to table[0].
			if (table[table.Length - 1].y > table[0].y)
			{
				ind = 1;
				max = table[table.Length - 1].y;
				min = table[0].y;

				for (int i = 0; i < 33; i++)
				{
					result[i] = i * (max - min) / 32 + min;
					// Interpolates between ind-1 and ind; the repeated last point is never used
					// as a step, which would divide by zero.
					while (table[ind].y < result[i] && ind < table.Length - 2)
					{
						ind++;
					}
					result[i] = (table[ind - 1].y - result[i]) / (table[ind - 1].y - table[ind].y) + table[0].x + ind - 1;
					radek[i] = Convert.ToString((int)(result[i] * Math.Pow(10, DesMst)), 16);
					radek[i] = radek[i].ToUpper().PadLeft(4, '0');
				}
			}
			else
			{//если данные идут в обратном порядке, для УД...
				ind = 1;
				min = table[table.Length - 1].y;
				max = table[0].y;
				for (int i = 0; i < 33; i++)
				{
					result[i] = max - i * (max - min) / 32;
					while (table[ind].y > result[i]&& ind<table.Length-2)
					{
						ind++;
					}
					
					result[i] = (table[ind - 1].y - result[i]) / (table[ind-1].y-table[ind].y) + table[0].x + ind-1;
					radek[i] = Convert.ToString((int)(result[i] * Math.Pow(10, DesMst)), 16);
					radek[i] = radek[i].ToUpper().PadLeft(4, '0');
				}
			}
			// Equal bounds from the caller, e.g. both 0, are replaced by the table's y range and
			// returned through ref.
			if (minRC == maxRC)
			{
				minRC = min;
				maxRC = max;
			}
			// Scaling words are computed only for a lower bound of zero; any other gives the fixed
			// pair "0000", "FFFF".
			if (minRC == 0)
			{
				radek[33] = Convert.ToString((int)(min / maxRC * 0x10000), 16).ToUpper().PadLeft(4, '0');
				radek[34] = Convert.ToString((int)(max / maxRC * 0xffff), 16).ToUpper().PadLeft(4, '0');
			}
			else
			{
				radek[33] = "0000";
				radek[34] = "FFFF";
			}
			for (int i = 0; i < radek.Length - 1; i++) if (radek[i].Length > 4) radek[i] = radek[i].Substring(4, 4);
			return radek;
		}
	}
}
