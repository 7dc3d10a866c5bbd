/*
 * Declares plain data types with no behavior: small value pairs, enums with explicit numeric
 * codes, and structs that nest lists of other structs, such as Skupina holding SkupPolozka items,
 * Rutine and LinearFiles holding ConfOr and ConfAnd lists, and KalibPol holding KalibPrikaz
 * entries. Every field is public and mutable.
 */
using System.Collections.Generic;


namespace WindowsFormsApplication1
{
	public struct bod_dbl
	{
		public double x, y;
	}

	public struct ConfAnd
	{
		public int mask, val;
	}

	/// <summary>
	/// Same two int fields as ConfAnd but a distinct type, so a List&lt;ConfAnd&gt; cannot hold
	/// ConfOr values or the reverse.
	/// </summary>
	public struct ConfOr
	{
		public int mask, val;
	}

	public struct Data
	{
		public string adresa, data;
	}

	/// <summary>
	/// KalibProc's value 3 equals MCalIN | Kalib, so a bitwise test against 1 or 2 also matches
	/// KalibProc, while MCalOUT (4) shares no bit with it.
	/// </summary>
	public enum KalibPrikazTyp
	{
		MCalIN = 1,
		Kalib = 2,
		MCalOUT = 4,
		KalibProc = 3
	}

	/// <summary>
	/// Codes run 1 through 29 with no zero member, so an unset modPolozek field in a default
	/// SkupPolozka holds 0, which matches no named value.
	/// </summary>
	public enum ModPolozek
	{
		_uC200 = 1,
		Prikaz = 2,
		ZmenaAdresy = 3,
		Hlaska = 4,
		MCalIN = 5,
		Data = 6,
		Chyba = 7,
		BCmnd = 8,
		TypeLinear = 9,
		SCmnd = 10,
		EEPROM = 11,
		TUNE = 12,
		Nastaveni = 13,
		RELE = 14,
		PWMRef = 15,
		Process = 16,
		PwrKalVal = 17,
		iPwrKalCon = 18,
		uKal = 19,
		KSKuV = 20,
		KM631 = 21,
		RMS_OS = 22,
		RozsahIEEE = 23,
		mHP = 24,

		_ZmerVystup = 25,
		_ZmerVstup = 26,
		_Obraz = 27,

		DoVystup = 28,
		CtiIEEE = 29,
		
	}

	public enum TypVystupu
	{
		mod420 = 1,
		modAO = 2,
		mod10V = 3,
		modRS = 4
	}

	public enum PrevodnikTyp
		{
		pHXC = 1,
		PPL = 2
		}

	public struct SkupPolozka
	{
		public ushort ADHodnota;
		public string typ;
		public bool OutfceE;
		public string Hlaska;
		public string BCmnd;
		public string TypeLinear;
		public ModPolozek modPolozek;
		/// <summary>
		/// Arrays are references, so copying a SkupPolozka copies only the reference and both
		/// copies share one byte array.
		/// </summary>
		public byte[] mbprikaz;
		public double AbsErr;
		public double TestVal;
		public string sValKal;
		public double KalibVal;
		public double OutVal;
		public string KalibValmin;
		public string HwAdr;
		public ushort TNadrH, TNadrL;
		public int KTime_ms;

		public int parammulty, parammask;
		public int Senss;
		public bool KalStandby;
		public string KalHighV;
		public int mask;
		public bool SerNum;
		public bool reset;
		public bool TstSK;
		public bool TstSKIEEE;
		public bool MsgBox;
		public bool odblok;
		public TypVystupu typVystupu;
	}

	public struct Skupina
	{
		/// <summary>
		/// Null until assigned; because SkupPolozka is a struct, Polozka[i].field = x won't
		/// compile, so read the item, change it, and store it back.
		/// </summary>
		public List<SkupPolozka> Polozka;
		public string nazev;
		public bool vyrobnicislo;
		public bool hwadresa;
		public string ojk;
		public bool linearizovat;
		public bool UserLiner;
		public int AutoBd;
		public string Rmax;
		public string Rmin;
		public string Rtest;
		public string HiVolt;
		public string Vstup;
		public string Rabsch;
		public int OutMin;
		public int OutMax;
	}

	public struct Kalibrace
	{
		public string typ, nazev;
		public string testTyp, linearizace;
		public string ojk;
		public double max, test, chyba;
		public double KalOutValH, KalOutValD;
		public bool test_ValD, test_ValH, LKC;
		public int mista, KDelay;
	}

	public struct Kalibrovani
	{
		public string id, nazev;
	}

	public struct Osvedceni
	{
		public string id, vstup, vystup, presnost;
	}

	public struct Pristoj
	{
		public PrevodnikTyp prevTyp;
		public byte adresa;
		public int desm;
		public ushort SensID;
	}

	public struct Rutine
	{
		public string rname, firma;
		public List<ConfOr> LinConfOr;
		public List<ConfAnd> LinConfAnd;
		public List<string> Lindata;
	}

	public struct LinearFiles
	{
		public string[] adrDefL;
		public string LineName, LineExt;
		public List<string> LinearInc, LinearData;
		public string Rmax, Rmin, Rtest, Rabsch, RVstup, RHighV;
		public List<ConfOr> LinConfOr; 
		public List<ConfAnd> LinConfAnd;
		public int[] Limits;
	}

	public struct KalibPrikaz
	{
		public double dblParam, dblParam2;
		public string strParam;
		public int intParam;
		public object[] param;
		public KalibPrikazTyp Typ;
	}

	public struct KalibPol
	{
		public string id;
		public List<KalibPrikaz> prikazy;
	}

}
