/*
 * Loads calibration configuration from XML files into the public lists and fields of Skripty,
 * which other code then reads back through lookup methods. Fill streams an instrument file once
 * and keeps the Pristroj entries whose a33 contains the given code, turning their Kalibrace,
 * Skupina with SkupPolozka, and Kalibrovani elements into Kalib, Skupina and Kalibrovani. When
 * NumKal is nonzero, Fill then reads one of two output files into kalib_uC.Vystupy; FillOutputs
 * does only that output part. LinearRwtSt2 separately fills LLinear and RutineL from
 * linear.lin.xml in the startup folder, using RdVal to take range limits from entry names.
 * GetSkupina, GetKalibrace and GetRozsahBySkupina search lists that Fill builds, so Fill must run
 * first, and kalib_uC must be assigned before any call that reads outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Rozhrani;
using System.Xml;
using WindowsFormsApplication1;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// Holds both the parsed configuration and the settings that steer parsing, all public. Fill
    /// and FillOutputs assign new lists, so list references taken earlier keep the old contents.
    /// LinearRwtSt2 instead clears LLinear and RutineL in place, so earlier references see the new
    /// contents.
    /// </summary>
    public class Skripty
    {
        #region promene
        /// <summary>
        /// One entry per Kalibrace element of a matched instrument; GetKalibrace searches it by
        /// nazev. FillOutputs replaces it. Fill replaces it when NumKal is nonzero; with NumKal 0,
        /// Fill appends new entries to it.
        /// </summary>
        public List<Kalibrace> Kalib = new List<Kalibrace>();
        /// <summary>
        /// These hold the typ attributes of TypyLin and _TypyLin elements read while DataPart is
        /// on. Nothing in this class clears them, so each Fill call appends to what earlier calls
        /// left.
        /// </summary>
        public List<string> TypyLin = new List<string>();
        public List<string> _TypyLin = new List<string>();
        /// <summary>
        /// Fill resets it to this default at the start. A matched Pristroj then overwrites it with
        /// its typ, or, for a definice file, with its value attribute.
        /// </summary>
        public string typ = "Neznámý";
        public string Skript_combo = "c";
        /// <summary>
        /// Fill sets it from the hexadecimal druhaadresa attribute and keeps only the low 8 bits:
        /// "1FF" gives 255, and a missing attribute gives 0.
        /// </summary>
        public byte druhaadresa = 1;
        public int mask = 65535;
        public int reset_time = 3000;
        /// <summary>
        /// Its Vystupy list receives the output settings. It must be assigned before FillOutputs,
        /// or before Fill with a nonzero NumKal, because both replace kalib_uC.Vystupy.
        /// </summary>
        public Kalibrator_uC kalib_uC;
        public string TrInput = "-";
        public string KalInput = "-";
        public string PripLinear = "L0?";
        public string filtr = "FIRMSB";
        public int konstanta = 1;
        /// <summary>
        /// Fill ANDs this with the 16-bit address inside the equ string of masked EEPROM steps. The
        /// default 65535 keeps every address bit, so addresses pass through unchanged.
        /// </summary>
        public int SkriptMask = 65535;
        /// <summary>
        /// LinearRwtSt2 fills it with the Linear entries whose class matches and clears it at the
        /// start of each call.
        /// </summary>
        public List<LinearFiles> LLinear = new List<LinearFiles>();
        public List<LinearFiles> pHLinear = new List<LinearFiles>();
        /// <summary>
        /// LinearRwtSt2 adds one entry per Rutine element, whatever the requested class, and clears
        /// it at the start of each call.
        /// </summary>
        public List<Rutine> RutineL = new List<Rutine>();
        /// <summary>
        /// FillOutputs and Fill with a nonzero NumKal replace it with an empty list.
        /// </summary>
        public List<Data> VystupData = new List<Data>();
        /// <summary>
        /// Holds the step groups of matched instruments. Fill always rebuilds it, and a group is
        /// added only at its closing tag. GetSkupina searches it by nazev.
        /// </summary>
        public List<Skupina> Skupina = new List<Skupina>();
        /// <summary>
        /// GetOsvedceni searches it by id. FillOutputs, and Fill with a nonzero NumKal, replace it
        /// with an empty list.
        /// </summary>
        public List<Osvedceni> OJK = new List<Osvedceni>();
        public List<Kalibrovani> Kalibrovani = new List<Kalibrovani>();
        /// <summary>
        /// GetKalibPolozka searches this list by id.
        /// </summary>
        public List<KalibPol> KalibPolozky = new List<KalibPol>();
        public string Normal = "nedef";
        /// <summary>
        /// Fill sets prevTyp to pHXC for a matched Pristroj whose Mod is PHXC, and leaves it
        /// unchanged for any other Mod.
        /// </summary>
        public Pristoj pristroj = new Pristoj();

        public uint ReleOut;
        #endregion

        /// <summary>
        /// Comes from the matched Pristroj's druhecidlo attribute. Convert.ToBoolean gives false
        /// when the attribute is missing and throws for text other than true or false in any letter
        /// case.
        /// </summary>
        public Boolean druhecidlo=false;
        /// <summary>
        /// Fill sets this to false each time a Pristroj matches.
        /// </summary>
        public Boolean testBd=false;

        public Boolean bNRng = false;
        /// <summary>
        /// Holds the help attribute of the last matched Pristroj; it is null if that Pristroj has
        /// none.
        /// </summary>
        public string tr_help;
        public decimal RngL;
        public decimal RngH;


        /// <summary>
        /// Holds the help attribute of the last atyp element read by Fill.
        /// </summary>
        public string tr_helpatyp;
        public Int32 parammask;
        public Int32 parammulty;
        public Boolean RELEcon = false;
        public Boolean M631con = false;
        public Boolean C101con = false;

        public Skripty()
        {
        }

        public string  GetPripLin()
        {
            return PripLinear;
        }

        /// <summary>
        /// Reads two 4-digit numbers around the first dot in a linearization name and returns them
        /// as {low, high}. The first is the four characters just before the dot, the second the
        /// four starting two places after it. For "...0100..0400" shaped names, "X 0100.-0400"
        /// gives {100, 400}.
        /// </summary>
        public Int32[] RdVal(string ss)
        {
            Int32 i = 0;
            Int32[] sR = { 0, 0 };
            try
            {
                // Stops at the first dot. With no dot, indexing past the end throws, and the catch
                // returns {0, 0}; a null string ends the same way.
                while (ss[i] != '.')
                {
                    i++;
                }
                // i now points one past the dot, so i - 5 is the start of the four characters just
                // before the dot.
                i++;
                // Needs four characters before the dot: for "12.0005", Substring(-2, 4) throws and
                // both limits stay 0.
                string s2 = ss.Substring(i - 5, 4);
                // Convert.ToInt16 reads base 10, so "0100" gives 100. Text that is not a number
                // throws and leaves this limit and the next one at 0.
                sR[0] = Convert.ToInt16(s2);
                // The second number starts one separator past the dot. If only this part fails,
                // the first limit keeps its value and the second stays 0.
                s2 = ss.Substring(i + 1, 4);
                sR[1] = Convert.ToInt16(s2);
            }
            catch { };
            return sR;
        }

        public void AddLineSkupina(Int32 ii)
        {
           
        }

        /// <summary>
        /// Reads linear.lin.xml in one forward pass. It collects the Linear entries whose class
        /// contains trida into LLinear and every Rutine into RutineL. When ssf1 or ssf2 is
        /// non-null, the Linear selection is narrowed further. Nothing here catches exceptions: the
        /// finally only closes the reader, so parse and conversion errors reach the caller, and the
        /// two lists keep what was collected before the failure.
        /// </summary>
        public void LinearRwtSt2(string trida, string ssf1, string ssf2)
        {
            XmlReader rd1;
            string StrFce1;
            LinearFiles LLinearT = new LinearFiles();
            // The file is opened from the application's startup folder, not from the current
            // directory.
            rd1 = XmlReader.Create(Application.StartupPath + @"\linear.lin.xml");
            // IPriplinFound is true while the current Linear element is selected. It gates Include
            // and text collection, and it is cleared when the entry is stored at its closing tag.
            bool IPriplinFound = false;
            // Both lists are cleared in place, so each call replaces the previous result instead
            // of adding to it.
            LLinear.Clear();
            RutineL.Clear();
            Rutine rTemp = new Rutine();
            Int32 index = 0;
            Boolean New = false;
            // RutineGet marks an open Rutine, so MemAnd, MemOr and DataBlock outside a Rutine are
            // ignored. rutOn marks that the next text node holds a DataBlock's contents.
            Boolean RutineGet=false;
            Boolean rutOn = false; Int32 mm = 0;
            try {
            while (rd1.Read())
            {
                index++;
                    switch (rd1.NodeType)
                    {
                        case XmlNodeType.Element: // The node is an element.
                            switch (rd1.Name)
                            {
                                case "MemAnd":
                                         if (RutineGet==false){continue;};
                                         StrFce1 = rd1.GetAttribute("Mem");
                                         string StrFce2 = rd1.GetAttribute("Value");
                                         ConfAnd confAnd = new ConfAnd();
                                         // Mem and Value are hexadecimal 16-bit words: Mem "FF00"
                                         // gives mask 0xFF00. A value above FFFF throws
                                         // OverflowException, which ends the method.
                                         confAnd.mask = Convert.ToUInt16(StrFce1,16);
                                         confAnd.val = Convert.ToUInt16(StrFce2, 16);
                                         rTemp.LinConfAnd = new List<ConfAnd>();
                                         rTemp.LinConfAnd.Add(confAnd);
                                         continue;
                                case "MemOr":
                           
                                     if (RutineGet == false) { continue; };
                                     StrFce1 = rd1.GetAttribute("Mem");
                                     string StrFce2or = rd1.GetAttribute("Value");
                                     ConfOr confOr = new ConfOr();
                                     confOr.mask = Convert.ToUInt16(StrFce1, 16);
                                     confOr.val = Convert.ToUInt16(StrFce2or, 16);
                                     rTemp.LinConfOr= new List<ConfOr>();
                                     rTemp.LinConfOr.Add(confOr);
                                     continue;
                                case "DataBlock":
                                     if (RutineGet == false) { continue; };
                                     // The DataBlock's contents arrive as the next Text node; the
                                     // Text case consumes them once and clears rutOn.
                                     rutOn = true;
                                     continue;
                                case "Linear":
                                    // LLinearT is a struct reused across Linear elements; LLinear
                                    // keeps a copy of it, and its lists are renewed here so the
                                    // copies share none. The lists are replaced before the class
                                    // test so Include and text from a non-matching entry cannot
                                    // append to the previous match.
                                    LLinearT.LinearInc = new List<string>();
                                    LLinearT.LinearData = new List<string>();
                                    LLinearT.Limits = new Int32[2];
                                    LLinearT.adrDefL = new string[2];
                                    
                                    // class must be present; GetAttribute returns null for a
                                    // missing attribute, and Contains then throws.
                                    StrFce1 = rd1.GetAttribute("class"); 
                                    // Contains is a case-sensitive substring test, so trida "PT"
                                    // selects any class that contains PT, and an empty trida
                                    // selects every class.
                                    if (StrFce1.Contains(trida))
                                    {
                                        IPriplinFound = true;
                                        LLinearT.LineName = rd1.GetAttribute("Name");
                                        LLinearT.LineExt = trida;
                                        // Limits are read from the Name before any wire suffix is
                                        // appended. A name without two four-digit fields around a
                                        // dot gives zeros for whatever could not be read.
                                        LLinearT.Limits = RdVal(LLinearT.LineName);
                                        LLinearT.adrDefL[0] = rd1.GetAttribute("a00");
                                        LLinearT.adrDefL[1] = rd1.GetAttribute("a20");
                                        LLinearT.Rmax = rd1.GetAttribute("Rmax");
                                        LLinearT.Rmin = rd1.GetAttribute("Rmin");
                                        LLinearT.Rtest = rd1.GetAttribute("Rtest");
                                        LLinearT.Rabsch = rd1.GetAttribute("Rabsch");
                                        LLinearT.RHighV = rd1.GetAttribute("HiVolt");
                                        LLinearT.RVstup = rd1.GetAttribute("Vstup");

                                        // Each suffix is tested on its own, so a class containing
                                        // both 2W and 4W gets " 2W 4W" appended, in that order.
                                        if (StrFce1.Contains("2W")) { LLinearT.LineName = LLinearT.LineName + " 2W" ; };
                                        if (StrFce1.Contains("4W")) { LLinearT.LineName = LLinearT.LineName + " 4W"; };
                                        if (StrFce1.Contains("3W")) { LLinearT.LineName = LLinearT.LineName + " 3W"; };

                                        if ((ssf1 != null) || ( ssf2 != null)) //byla zadana podminka
                                        {
                                            if (ssf1 == null) { ssf1 = "gggggggggg"; }; //pokud je jedna hodnota null,pak prirad bs
                                            if (ssf2 == null) { ssf2 = "gggggggggg"; };
                                            // An entry is dropped when its class contains neither
                                            // filter, unless it contains POT. With filters "2W"
                                            // and null, class "PT 3W" is dropped, while "PT 2W"
                                            // and "PT POT" stay. Changes to ssf1 and ssf2 persist
                                            // for the rest of the call.
                                            if (!StrFce1.Contains(ssf1) && (!StrFce1.Contains(ssf2)))
                                            { if(!StrFce1.Contains("POT")) IPriplinFound=false; };
                                        }
                                      };                                       
                                      continue;
                                case "Include":
                                       // Include names are kept only for a selected Linear and go
                                       // into its LinearInc list in file order.
                                       if (IPriplinFound == false) { continue; };
                                       string StrFce = rd1.GetAttribute("Name");
                                       LLinearT.LinearInc.Add(StrFce);
                                       continue;
                                // Each Rutine start begins a new rTemp. It is added to RutineL at
                                // its closing tag, whether or not any Linear matched.
                                case  "Rutine":
                                      StrFce = rd1.GetAttribute("Name");
                                      rTemp = new Rutine();
                                      rTemp.rname = StrFce;
                                      RutineGet = true;
                                      continue;
                                default:
                                      continue;
                            }
                        case XmlNodeType.Text: //Display the text in each element.
                                Int32 i=0;
                                string ss = "";
                                ss = rd1.Value;
                                if (rutOn)
                                {
                                    rutOn = false;
                                    rTemp.Lindata = new List<string>();
                                    // Splits the block into 4-character groups spaced 5 apart, so
                                    // "0A1B 0C2D" gives "0A1B" and "0C2D". A final group shorter
                                    // than four characters makes Substring throw, which ends the
                                    // method.
                                    for (i = 0; i < ss.Length; i += 5)
                                    {
                                        string s2 = ss.Substring(i, 4);
                                        rTemp.Lindata.Add(s2);
                                    }
                                }
                                // Text inside a selected Linear is split on semicolons and
                                // appended to its LinearData; when no DataBlock came just before,
                                // "1;2;3" adds three strings.
                                if (IPriplinFound)
                                {
                                    string[] sss = ss.Split(';');
                                    for (; i < sss.Length; i++)
                                    {
                                        LLinearT.LinearData.Add(sss[i]);
                                    }
                                    if (New)
                                    {
                                        LLinearT.LineName = LLinear[mm].LineName;
                                        LLinear[mm] = LLinearT;
                                        IPriplinFound = false;
                                        New = false;
                                    }
                                };
                                break;
                        case XmlNodeType.EndElement: //Display the end of the element.
                            // A selected Linear is stored only at its closing tag, and the same
                            // holds for Rutine below. XmlReader reports no EndElement for a
                            // self-closing element, so such an element is never added.
                            if (rd1.Name == "Linear") { if (IPriplinFound) { LLinear.Add(LLinearT); IPriplinFound = false; } };
                            if (rd1.Name == "Rutine") {RutineGet=false;RutineL.Add(rTemp) ;
                            }; 
                             break;
                        case XmlNodeType.Attribute: //Display all the attributes of an element.
                          break;
                    }

            }
            } finally { rd1.Close(); }
        }

        /// <summary>
        /// Rebuilds kalib_uC.Vystupy from the output file chosen by NumKal and returns that list.
        /// It also resets Kalib, VystupData, Skupina, OJK and Kalibrovani to empty lists, so
        /// calling it after Fill discards the parsed instrument data. On any exception, such as a
        /// null kalib_uC or a missing file, it shows the error in a message box and returns null;
        /// outputs added before the failure stay in kalib_uC.Vystupy.
        /// </summary>
        public List<VystupNastaveni> FillOutputs(Int32 NumKal)
        {
            XmlReader rd1 = null;
            try
            {
                kalib_uC.Vystupy = new List<Rozhrani.VystupNastaveni>();
                Kalib = new List<Kalibrace>(); VystupData = new List<Data>();
                Skupina = new List<Skupina>(); OJK = new List<Osvedceni>(); this.Kalibrovani = new List<Kalibrovani>();

                // Only these three NumKal values select outputs200.xml; any other value, including
                // 0, selects outputs2000p.xml. Both names are relative paths, unlike
                // linear.lin.xml, which is opened from the startup folder.
                if ((NumKal == 36945) || (NumKal == 16443) || (NumKal == 25051))
                { rd1 = XmlReader.Create("outputs200.xml"); }
                else
                { rd1 = XmlReader.Create("outputs2000p.xml"); };


                while (rd1.Read())
                {
                    if (rd1.NodeType == XmlNodeType.Element)
                    {
                        if (rd1.Name == "Output")
                        {
                                VystupNastaveni vyst = new VystupNastaveni();
                                // k is a decimal integer. Convert gives 0 for a missing attribute
                                // here and for the other numeric attributes below.
                                vyst.konstaOut = Convert.ToInt32(rd1.GetAttribute("k"));
                                // data is a hexadecimal word of up to 32 bits split into four
                                // bytes, high first. For data "12345678", CodeHigh=0x12, CodeMid=0x34,
                                // CodeLow=0x56, CodeLowest=0x78; bits above 32 are dropped.
                                long datalong = Convert.ToInt64(rd1.GetAttribute("data"), 16);
                                vyst.CodeHigh = (byte)((datalong >> 24) & 0xFF);
                                vyst.CodeMid = (byte)((datalong >> 16) & 0xFF);
                                vyst.CodeLow = (byte)((datalong >> 8) & 0xFF);
                                vyst.CodeLowest = (byte)(datalong & 0xFF);
                                
                                // These string attributes are null when absent.
                                vyst.Kind = rd1.GetAttribute("type");
                                vyst.nazev = rd1.GetAttribute("nazev");
                                vyst.Units = rd1.GetAttribute("jednotky");

                                // These are parsed with the current culture, so a decimal
                                // separator in the file must match the system's. An empty or
                                // malformed value throws and ends the whole read.
                                vyst.LimVal1 = Convert.ToDouble(rd1.GetAttribute("LimVal1"));
                                vyst.LimVal2 = Convert.ToDouble(rd1.GetAttribute("LimVal2"));

                                kalib_uC.Vystupy.Add(vyst);
                        }
                    }
                }
                // Outputs read here get no FileLinear list and no filtr value; only Fill sets
                // those.
                rd1.Close();
                return(kalib_uC.Vystupy);
            }
            catch (Exception ep)
            {
                if (rd1 != null) rd1.Close();
                MessageBox.Show(ep.ToString(), "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return null;
        }

        /// <summary>
        /// Parses the instrument file SoubPristroje in one forward pass and keeps data from each
        /// Pristroj whose a33 contains data33. Kalibrace, Skupina with its SkupPolozka steps,
        /// Kalibrovani, TypyLin and _TypyLin are collected only while DataPart is on. After that
        /// file, a nonzero NumKal also reads outputs into kalib_uC.Vystupy, including linearization
        /// file names and filter. The file is opened before the try, so a missing file throws to
        /// the caller; a later exception is shown in a message box and leaves the lists partly
        /// filled.
        /// </summary>
        public void Fill(string data33, string SoubPristroje, Int32 NumKal)
        {
            //it needs instruments file -> Pristroje
            XmlReader rd1;

            rd1 = XmlReader.Create(SoubPristroje);
            try
            {
                // With NumKal 0, the calibration and output lists are kept, and new Kalibrace and
                // Kalibrovani entries are appended to them. Skupina is rebuilt in every case.
                if (NumKal != 0)
                {
                    kalib_uC.Vystupy = new List<Rozhrani.VystupNastaveni>();
                    Kalib = new List<Kalibrace>(); VystupData = new List<Data>();
                    OJK = new List<Osvedceni>(); this.Kalibrovani = new List<Kalibrovani>();
                }
                Skupina = new List<Skupina>();
                typ = "Neznámý";
                // A matching Pristroj or any atyp element turns DataPart on. Only a Pristroj
                // closing tag turns it off, and every collecting case checks it.
                bool DataPart = false;
                
                // skup is the group being built. Steps are appended to its Polozka list until the
                // Skupina closing tag decides whether the group is kept.
                Skupina skup = new Skupina();

                // Holds the a33 of the most recent Pristroj, whether it matched or not;
                // SkupPolozka steps are filtered against it.
                string TypeMain = "";
                string ss1;
                while (rd1.Read())
                {
                    switch (rd1.NodeType)
                        {
                            case XmlNodeType.Element: // The node is an element.

                                switch (rd1.Name)
                                
                                {  
                                 case "Pristroj":
                                                //Pristroje, - top level node
                                                TypeMain = rd1.GetAttribute("a33");
                                                // data33 is tested as a substring of a33, so an
                                                // empty data33 matches every Pristroj. Several
                                                // Pristroj entries can match in one file, and each
                                                // adds its data to the same lists. A Pristroj
                                                // without a33 makes Contains throw, and the catch
                                                // below then ends the whole parse.
                                                if (rd1.GetAttribute("a33").Contains(data33))
                                                {
                                                    DataPart = true;
                                                    typ = rd1.GetAttribute("typ");
                                                    druhecidlo = Convert.ToBoolean(rd1.GetAttribute("druhecidlo"));
                                                    string sMod = rd1.GetAttribute("Mod");
                                                    if (sMod == "PHXC") { pristroj.prevTyp = PrevodnikTyp.pHXC; };
                                                    // Parsed as hexadecimal Int16 before the byte cast:
                                                    // "1A" gives 26, and a value above FFFF throws
                                                    // OverflowException.
                                                    druhaadresa = (byte)Convert.ToInt16(rd1.GetAttribute("druhaadresa"), 16);
                                                    testBd = false;
                                                    tr_help = rd1.GetAttribute("help");
                                                }
                                                // For a file whose name contains definice, every
                                                // Pristroj is also checked, regardless of DataPart.
                                                // If typ followed by verze equals data33 exactly,
                                                // for example typ "M" and verze "2" for data33 "M2",
                                                // typ is set from value. This check runs after any
                                                // a33 match on the same element.
                                                if (SoubPristroje.Contains("definice"))
                                                {
                                                    string typVerze = rd1.GetAttribute("typ") + rd1.GetAttribute("verze");
                                                    if (typVerze == data33) { typ = rd1.GetAttribute("value"); };
                                                }
                                                break;
                                case "atyp":
                                        //Attribute TypyLin - top level node
                                       
                                        DataPart = true;
                                        // atyp turns DataPart on without any match, so TypyLin and
                                        // other entries after it are collected until the next
                                        // Pristroj closing tag.
                                        tr_helpatyp = rd1.GetAttribute("help");
                                        break;
                                case "TypyLin":
                                        if (DataPart == false) { break; }
                                        TypyLin.Add(rd1.GetAttribute("typ"));
                                        break;
                                case "_TypyLin":
                                        if (DataPart == false) { break; }
                                        _TypyLin.Add(rd1.GetAttribute("typ"));
                                        break;
//---------------------------------
                                case "Kalibrace":
                                        //Output node
                                        if (DataPart == false) { break; }
                                        Kalibrace kalib = new Kalibrace();
                                        kalib.typ = rd1.GetAttribute("typ");
                                        kalib.linearizace = rd1.GetAttribute("linearizace");
                                        kalib.nazev = rd1.GetAttribute("nazev");
                                        kalib.ojk = rd1.GetAttribute("ojk");
                                        // mista is a decimal Int32. delayms is an Int16, so a
                                        // value above 32767 throws OverflowException and ends the
                                        // parse.
                                        kalib.mista = Convert.ToInt32(rd1.GetAttribute("mista"));
                                        kalib.KDelay = Convert.ToInt16(rd1.GetAttribute("delayms")); 
                                        if (kalib.KDelay == 0) { kalib.KDelay = 1000; } // pokud není zadána doba prodlevy, nastaví se na 1s

                                        kalib.KalOutValD= Convert.ToDouble(rd1.GetAttribute("KalOutValD"));
                                        kalib.KalOutValH = Convert.ToDouble(rd1.GetAttribute("KalOutValH"));
                                        // The three tests run in order, and the last one
                                        // overrides. D=0, H=5 ends with both flags true. D=H=0
                                        // sets both to false. D=H=2 sets test_ValH to false and
                                        // leaves test_ValD as the new Kalibrace had it.
                                        if (kalib.KalOutValH == kalib.KalOutValD ){ kalib.test_ValH =false;};
                                        if (kalib.KalOutValD == 0) { kalib.test_ValD = false; };
                                        if (kalib.KalOutValD != kalib.KalOutValH) { kalib.test_ValD = kalib.test_ValH = true; };
                                        kalib.max = Convert.ToDouble(rd1.GetAttribute("max"));
                                        Kalib.Add(kalib);
                                        break;
//---------------------------------
                                case "Skupina":
                                        //Skupina node
                                        if (DataPart == false) 
                                        {
                                            break; }
                                        // Starts a new group only while DataPart is on; steps
                                        // added earlier stay with the previous skup value.
                                        skup = new Skupina();
                                        skup.nazev = rd1.GetAttribute("nazev");
                                        skup.ojk = rd1.GetAttribute("ojk");
                                        skup.Polozka = new List<SkupPolozka>();
                                        // These flags are true or false in any letter case and
                                        // false when missing; vyrobnicislo also decides at the
                                        // closing tag whether a Process step is appended.
                                        skup.hwadresa = Convert.ToBoolean(rd1.GetAttribute("hwadresa"));
                                        skup.vyrobnicislo = Convert.ToBoolean(rd1.GetAttribute("vyrobnicislo"));
                                        skup.UserLiner = Convert.ToBoolean(rd1.GetAttribute("UserLiner"));
                                        skup.AutoBd = Convert.ToInt16(rd1.GetAttribute("AutoBd"));
                                        
                                        break;

                                case "SkupPolozka":

                                        //SkupPolozka node

                                        if (DataPart == false) break;
                                        string sM = rd1.GetAttribute("mod");
                                        // A step is kept only if its mod contains the current
                                        // Pristroj's a33: with a33 "X1", mod "X1 X2" is kept and
                                        // "X2" is skipped. A step without mod makes Contains
                                        // throw; the empty catch swallows that, and the step is
                                        // kept.
                                        try { if (!(sM.Contains(TypeMain))) { break; } }
                                        catch { };

                                        // pol starts from default values for every step, with
                                        // KalibValmin set to an empty string. A missing or
                                        // unrecognized typ matches no case, so nothing is added to
                                        // the group.
                                        SkupPolozka pol = new SkupPolozka();
                                        pol.KalibValmin = "";
                                        switch (rd1.GetAttribute("typ"))
                                        {
                                          #region KSKuV

                                            case "KSKuV":                                           
                                                pol.typ = "KSKuV";
                                                pol.modPolozek = ModPolozek.KSKuV;
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("TestVal"));
                                                // KSKuV reads its error limit from AbsChyba, while
                                                // hwprikaz, prikaz and psprikaz read theirs from
                                                // Chyba.
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("AbsChyba"));
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                skup.Polozka.Add(pol);

                                                break;
                                          #endregion   
                                            #region hwprikaz
                                            case "hwprikaz":
                                                pol.typ = "hwprikaz";
                                                pol.Hlaska = rd1.GetAttribute("prikaz");
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("Chyba"));
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("Test"));
                                                // HwAdr is kept as text; Convert.ToString returns
                                                // null for a missing attribute.
                                                pol.HwAdr = Convert.ToString(rd1.GetAttribute("HwAdr"));
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.modPolozek = ModPolozek.Prikaz;
                                                skup.Polozka.Add(pol);
                                                break;
                                            #endregion
                                            #region prikaz
                                            case "prikaz":

                                                // The element typ prikaz is stored as asciiprikaz.
                                                // Max goes to KalibVal, and SerNum becomes a boolean
                                                // flag.
                                                pol.typ = "asciiprikaz";
                                                pol.Hlaska =  rd1.GetAttribute("prikaz");
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("Test"));
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("Max"));
                                                pol.HwAdr = Convert.ToString(rd1.GetAttribute("HwAdr"));
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("Chyba"));
                                                pol.modPolozek = ModPolozek.Prikaz;
                                                pol.SerNum = Convert.ToBoolean(rd1.GetAttribute("SerNum"));
                                                skup.Polozka.Add(pol);
                                                
                                            break;
                                        #endregion
                                        #region KAlCmnd BCmnd
                                            // Switching on a string is case-sensitive, so only the
                                            // typ KAlCmnd matches, and the step stores KalCmnd.
                                            // Value must be a whole number within Int16, because a
                                            // decimal such as 1.5 throws FormatException.
                                            case "KAlCmnd":
                                                pol.typ = "KalCmnd";
                                                pol.Hlaska = rd1.GetAttribute("prikaz");
                                                pol.modPolozek = ModPolozek.BCmnd;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.TestVal = Convert.ToInt16(rd1.GetAttribute("Value"));
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                        #region KM631Cmd
                                            case "KM631Cmd": 

                                                pol.typ = "KM631Cmd";
                                                pol.Hlaska =  rd1.GetAttribute("prikaz");
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                // min stays as text and becomes no when absent. Test
                                                // is read as a whole Int16, and Sens as an Int16.
                                                pol.KalibValmin = rd1.GetAttribute("min");
                                                if (pol.KalibValmin == null) { pol.KalibValmin = "no"; };
                                                pol.modPolozek = ModPolozek.KM631;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));


                                                pol.TestVal = Convert.ToInt16(rd1.GetAttribute("Test"));
                                                pol.TypeLinear =  rd1.GetAttribute("Vstup");

                                                pol.AbsErr =Convert.ToDouble(rd1.GetAttribute("AbsChyba"));
                                                pol.Senss = Convert.ToInt16(rd1.GetAttribute("Sens"));

                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion                                           
                                            #region SCmnd       
                                            case "SCmnd":
                                                pol.typ = "SCmnd";
                                                // Here the command goes to BCmnd and the adr
                                                // attribute to Hlaska, unlike the other command
                                                // steps, which keep the command in Hlaska.
                                                pol.BCmnd = rd1.GetAttribute("prikaz");
                                                pol.modPolozek = ModPolozek.SCmnd;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.Hlaska = rd1.GetAttribute("adr");
                                                pol.Senss = Convert.ToInt16(rd1.GetAttribute("Sens"));
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region KalOut
                                            case "KalOut":

                                                pol.typ = "Vystup";
                                                pol.modPolozek = ModPolozek.DoVystup;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));

                                                // adr and adr4 are hexadecimal 16-bit addresses
                                                // stored in TNadrH and TNadrL; "FFFF" is the largest
                                                // accepted value.
                                                pol.TNadrH = Convert.ToUInt16(rd1.GetAttribute("adr"),16);
                                                pol.TNadrL = Convert.ToUInt16(rd1.GetAttribute("adr4"),16);

                                                // Convert.ToInt16 with base 16 accepts all 16 bits
                                                // as two's complement, so FFFF gives -1 and 8000
                                                // gives -32768.
                                                pol.parammulty = Convert.ToInt16(rd1.GetAttribute("outmulty"), 16);
                                                pol.parammask = Convert.ToInt16(rd1.GetAttribute("outmask"),16);

                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("KalVal"));
                                                pol.OutfceE = Convert.ToBoolean(rd1.GetAttribute("pfceE"));
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region RozsahIEEE
                                            case "RozsahIEEE":
                                                pol.typ = "rozsah";
                                                pol.modPolozek = ModPolozek.RozsahIEEE;
                                                // This step carries only the hexadecimal address in
                                                // TNadrH.
                                                pol.TNadrH = Convert.ToUInt16(rd1.GetAttribute("adr"), 16);
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion   
                                            #region SelLinear
                                            case "SelLinear":
                                                pol.typ = "SelLinear";
                                                // The requested linearization type is kept as text
                                                // in TypeLinear.
                                                pol.TypeLinear = rd1.GetAttribute("TypeLinear"); 
                                                pol.modPolozek = ModPolozek.TypeLinear;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region uKAl
                                            case "uKal":
                                                pol.typ = "uKal";
                                                pol.modPolozek = ModPolozek.uKal;
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("Test"));
                                                // Test becomes TestVal, and reset is a boolean that
                                                // is false when missing.
                                                pol.reset = Convert.ToBoolean(rd1.GetAttribute("reset"));
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region mHP
                                            case "mHP":
                                                pol.typ = "mHP";
                                                pol.modPolozek = ModPolozek.mHP;
                                                // The HPfce attribute is kept in Hlaska.
                                                pol.Hlaska = rd1.GetAttribute("HPfce");
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region psprikaz
                                            case "psprikaz":
                                                pol.typ = "psprikaz";
                                                pol.Hlaska = rd1.GetAttribute("prikaz");
                                                pol.modPolozek = ModPolozek.Prikaz;
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("Chyba"));
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("Test"));
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));

                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region hlaska
                                            case "hlaska":
                                                pol.typ = "hlaska";
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                // The step is added with the prompt text appended;
                                                // pol is a struct, so the list keeps that copy and
                                                // setting Hlaska back to the bare text afterwards
                                                // does not change it.
                                                pol.Hlaska= rd1.GetAttribute("hlaska")+ "\r\n\r\nPro pokaračování stiskněte OK. Pokud stisknete Storno, kalibrace bude ukončena";
                                                pol.modPolozek = ModPolozek.Hlaska;
                                                skup.Polozka.Add(pol);
                                                pol.Hlaska = rd1.GetAttribute("hlaska");

                                                break;
                                        #endregion
                                            #region MsgBox
                                            case "MsgBox":
                                                // Stored with typ Hlaska and the same ModPolozek as
                                                // hlaska, but without the appended prompt text;
                                                // txMsg sets MsgBox.
                                                pol.typ = "Hlaska";
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.Hlaska = rd1.GetAttribute("Hlaska");
                                                pol.modPolozek = ModPolozek.Hlaska;
                                                pol.MsgBox =Convert.ToBoolean(rd1.GetAttribute("txMsg"));
                                                skup.Polozka.Add(pol);
                                                // As with hlaska, this changes only pol, not the copy
                                                // already in the list.
                                                pol.Hlaska= rd1.GetAttribute("Hlaska");
                                                break;
                                        #endregion
                                            #region EEPROM
                                            case "EEPROM":

                                                pol.typ = "EEPROM";
                                                Boolean msk = Convert.ToBoolean(rd1.GetAttribute("mask"));
                                                // With mask true, equ must have at least eight
                                                // characters. The four after the first four are a
                                                // hexadecimal address, which is ANDed with
                                                // SkriptMask and written back as four upper-case
                                                // digits; anything after them is dropped. With
                                                // SkriptMask 0x0FFF, "ABCD1234" becomes "ABCD0234".
                                                // A missing equ throws and ends the parse.
                                                if (msk)
                                                {
                                                     ss1 = rd1.GetAttribute("equ");
                                                     Int16 addr = Convert.ToInt16(ss1.Substring(4, 4), 16);
                                                     ss1 = ss1.Remove(4);
                                                    addr = (Int16)(addr & SkriptMask);
                                                    ss1 = ss1 + Convert.ToString(addr, 16).PadLeft(4, '0').ToUpper(); 
                                                     pol.Hlaska = ss1;
                                                }
                                                else
                                                {
                                                    pol.Hlaska =  rd1.GetAttribute("equ");
                                                }
                                                // When equ is absent and mask is false, the EEBlock
                                                // attribute is used for Hlaska instead.
                                                if(pol.Hlaska==null){  pol.Hlaska = rd1.GetAttribute("EEBlock"); }
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                pol.TypeLinear = rd1.GetAttribute("Vstup");
                                                pol.modPolozek = ModPolozek.EEPROM;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.reset = Convert.ToBoolean(rd1.GetAttribute("reset"));
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("AbsErr"));
                                                // param is kept as text in BCmnd, and reset is a
                                                // boolean that is false when missing.
                                                pol.BCmnd = rd1.GetAttribute("param");
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region PwrKalVal
                                            case "PwrKalVal":                                             
                                                pol.typ = "PwrKalVal";
                                                pol.modPolozek = ModPolozek.PwrKalVal;
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                pol.TypeLinear = rd1.GetAttribute("Vstup");
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("AbsChyba"));
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("Test"));
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                // Senss is not read from the file for this step, so
                                                // the fresh item's zero is raised to 1.
                                                if (pol.Senss == 0) { pol.Senss = pol.Senss + 1; };

                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region ZmerVystup
                                            case "ZmerVystup":
                                                pol.typ = "ZmerVystup";
                                                pol.modPolozek = ModPolozek._ZmerVystup;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                             #region ZmerVstup
                                            case "ZmerVstup":
                                                pol.typ = "ZmerVstup";
                                                pol.modPolozek = ModPolozek._ZmerVstup;
                                                pol.Hlaska = rd1.GetAttribute("prikaz");
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.Senss =Convert.ToInt16(rd1.GetAttribute("pocet"));
                                                // test is hexadecimal, so "00FF" gives TestVal 255.
                                                // pocet is a decimal count stored in Senss.
                                                pol.TestVal = Convert.ToUInt16(rd1.GetAttribute("test"),16);
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region Obraz
                                            case "Obraz":
                                                pol.typ = "Obraz";
                                                  pol.modPolozek = ModPolozek._Obraz;
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion                                           
                                            #region PwrKalCon
                                            case "PwrKalCon":
                                                pol.modPolozek = ModPolozek.iPwrKalCon;
                                                pol.typ = "PwrKalCon";
                                                // Standby is a boolean that is false when missing.
                                                pol.KalStandby = Convert.ToBoolean(rd1.GetAttribute("Standby"));
                                                pol.KalHighV ="false";
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.KalHighV = rd1.GetAttribute("HiVolt");
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region ACMoffset (RMS_OS)
                                            case "ACMoffset":
                                                pol.modPolozek = ModPolozek.RMS_OS;
                                                pol.typ = "ACMoffset";
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                // adr is kept as text in HwAdr here, not parsed as
                                                // hexadecimal as in KalOut or RozsahIEEE.
                                                pol.HwAdr = rd1.GetAttribute("adr");
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region Kalibrovat
                                            case "Kalibrovat":
                                                // With EEBlock present, pol is first added as an
                                                // EEPROM step and then rewritten below as the
                                                // Kalibrovat step and added again. pol is a struct,
                                                // so the list holds both steps, EEPROM first.
                                                ss1 = rd1.GetAttribute("EEBlock");
                                                if (ss1 != null)
                                                {
                                                    pol.typ = "EEPROM";                                                  
                                                    pol.Hlaska = rd1.GetAttribute("EEBlock");
                                                    pol.reset = true;
                                                    pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                    pol.TypeLinear = rd1.GetAttribute("Vstup");
                                                    pol.modPolozek = ModPolozek.EEPROM;
                                                    pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                    pol.reset = true;
                                                    skup.Polozka.Add(pol);
                                                }
                                                
                                                // The Kalibrovat step starts from whatever the
                                                // EEPROM branch left in pol, so with EEBlock present
                                                // it also carries reset true. Hlaska is cleared.
                                                pol.typ = "Kalibrovat";                                                
                                                pol.modPolozek = ModPolozek._uC200;
                                                pol.Hlaska = null;                                                
                                                // outmask is parsed like KalOut's: base-16 Int16 in
                                                // two's complement.
                                                pol.parammask = Convert.ToInt16(rd1.GetAttribute("outmask"), 16);
                                                pol.TNadrH = Convert.ToUInt16(rd1.GetAttribute("adr"),16);
                                                pol.OutVal = Convert.ToDouble(rd1.GetAttribute("OVal"));
                                                pol.TNadrH= pol.TNadrL= Convert.ToUInt16(rd1.GetAttribute("adr4"),16);
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("AbsChyba"));
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("Test"));
                                                pol.Senss = Convert.ToInt16(rd1.GetAttribute("Sens"));
                                                // A missing or zero Sens becomes 1. parammulty is
                                                // not read from the file for this step, so it is set
                                                // to 1.
                                                if (pol.Senss == 0) { pol.Senss = pol.Senss + 1; };
                                                if (pol.parammulty == 0) { pol.parammulty = 1; };
                                                pol.TypeLinear =  rd1.GetAttribute("Vstup");
                                                
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                pol.KalibValmin = rd1.GetAttribute("min");
                                                // min stays as text and becomes no when absent, as
                                                // in KM631Cmd.
                                                if (pol.KalibValmin == null) { pol.KalibValmin = "no"; };

                                                // The two test flags are booleans that are false
                                                // when missing. ADHodnota is a hexadecimal 16-bit
                                                // value.
                                                pol.TstSK = Convert.ToBoolean(rd1.GetAttribute("TestSK"));
                                                pol.TstSKIEEE = Convert.ToBoolean(rd1.GetAttribute("TstSKIEEE"));
                                                pol.ADHodnota=Convert.ToUInt16(rd1.GetAttribute("ADHodnota"),16);
                                                
                                                skup.Polozka.Add(pol);
                                                break;
                                         #endregion
                                         #region  Nastaveni                                          
                                            case "Nastaveni":
                                                pol.typ = "Nastaveni";
                                                pol.modPolozek = ModPolozek.Nastaveni;
                                                
                                                
                                                
                                                // prikaz goes to Hlaska, and hodnota stays as text
                                                // in sValKal.
                                                pol.Hlaska = rd1.GetAttribute("prikaz");
                                                pol.sValKal = rd1.GetAttribute("hodnota");
                                                pol.reset = Convert.ToBoolean(rd1.GetAttribute("reset"));
                                                pol.Senss = Convert.ToInt16(rd1.GetAttribute("Sens"));
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                skup.Polozka.Add(pol);
                                                break;
                                                                                      
                                        #endregion
                                            #region PWMRef
                                         case "PWMRef":                                            
                                                pol.typ = "PWMRef";    
                                                pol.modPolozek = ModPolozek.PWMRef;
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                // min is stored as given, so it is null when absent
                                                // rather than no.
                                                pol.KalibValmin = rd1.GetAttribute("min");                                                
                                                pol.TypeLinear =  rd1.GetAttribute("Vstup");
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion
                                            #region Process
                                                case "Process":                                            
                                                pol.modPolozek = ModPolozek.Process;
                                                pol.Senss = Convert.ToInt16(rd1.GetAttribute("Sens"));
                                                pol.TypeLinear = rd1.GetAttribute("polozka"); 
                                                // typ holds the Vstup attribute instead of a fixed
                                                // tag, and polozka goes into TypeLinear; the
                                                // end-of-group check identifies this step by
                                                // modPolozek, not by typ.
                                                pol.typ = rd1.GetAttribute("Vstup");
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                skup.Polozka.Add(pol);
                                            break;
                                        #endregion
                                        #region TUNE RELE
                                            case "RELE":
                                                pol.typ = "RELE";
                                                pol.modPolozek = ModPolozek.RELE;
                                                // The switch attribute is kept as text in Hlaska.
                                                pol.Hlaska=rd1.GetAttribute("switch");
                                                skup.Polozka.Add(pol);
                                            break;
                                            case "TUNE":
                                                pol.typ = "Tune";
                                                // hodnota goes to TestVal and max to KalibVal; Senss
                                                // is fixed at 1.
                                                pol.TestVal = Convert.ToDouble(rd1.GetAttribute("hodnota"));
                                                pol.KalibVal = Convert.ToDouble(rd1.GetAttribute("max"));
                                                // adr is the high address, adrL the low one.
                                                pol.TNadrH = Convert.ToUInt16(rd1.GetAttribute("adr"), 16);
                                                pol.TNadrL = Convert.ToUInt16(rd1.GetAttribute("adrL"), 16);
                                                pol.KTime_ms = Convert.ToInt16(rd1.GetAttribute("delayms"));
                                                pol.Senss = 1;
                                                pol.AbsErr = Convert.ToDouble(rd1.GetAttribute("AbsChyba"));
                                                pol.modPolozek = ModPolozek.TUNE;
                                                skup.Polozka.Add(pol);
                                                break;
                                        #endregion


                                    }
                                                break;

                                case "Kalibrovani":
                                                //Kalibrovani node
                                                if (DataPart == false) { break; }
                                                // Each Kalibrovani element under an active
                                                // instrument adds one entry with its id and nazev.
                                                Kalibrovani kalk = new Kalibrovani();
                                                kalk.id = rd1.GetAttribute("id");
                                                kalk.nazev = rd1.GetAttribute("nazev");
                                                this.Kalibrovani.Add(kalk);
                                                break;
                                        default:
                                            break;


                                    }
                                    break;
                            case XmlNodeType.EndElement: //Display the end of the element.

                                
                                // The end of any Pristroj, matching or not, turns DataPart off,
                                // including after an atyp element.
                                if (rd1.Name == "Pristroj") {DataPart=false;};
                                if (rd1.Name == "Skupina") 
                                {
                                    if (DataPart) 
                                    {
                                        // A group flagged vyrobnicislo must end with a Process
                                        // step; if its last step is something else, a blank
                                        // Process step is appended. Such a group needs at least
                                        // one step, because an empty Polozka makes the index -1
                                        // throw and ends the parse.
                                        if (skup.vyrobnicislo && (skup.Polozka[skup.Polozka.Count - 1].modPolozek != ModPolozek.Process))
                                        {
                                            SkupPolozka polproces = new SkupPolozka();
                                            polproces.modPolozek = ModPolozek.Process;
                                            skup.Polozka.Add(polproces);
                                        }
                                        // Only groups closed while DataPart is on are kept. A
                                        // self-closing Skupina has no closing tag and is never
                                        // added.
                                        this.Skupina.Add(skup); 
                                    } 
                                }; 
                                break;

                            case XmlNodeType.Attribute: //Display all the attributes of an element.
                                break;
                        
                    }

                }

                rd1.Close();
                //-----výstupy-----
                #region vystupy1
                if (NumKal != 0)
                {
                    // The output file is chosen by NumKal in the same way as in FillOutputs.
                    if ((NumKal == 36945) || (NumKal == 16443) || (NumKal == 25051))
                    { rd1 = XmlReader.Create("outputs200.xml"); }
                    else
                    { rd1 = XmlReader.Create("outputs2000p.xml"); };

                    while (rd1.Read())
                    {
                        if (rd1.NodeType == XmlNodeType.Element)
                        {
                            if (rd1.Name == "Output")
                            {
                                VystupNastaveni vyst = new VystupNastaveni();
                                vyst.konstaOut = Convert.ToInt32(rd1.GetAttribute("k"));
                                long datalong = Convert.ToInt64(rd1.GetAttribute("data"), 16);
                                vyst.CodeHigh = (byte)((datalong >> 24) & 0xFF);
                                vyst.CodeMid = (byte)((datalong >> 16) & 0xFF);
                                vyst.CodeLow = (byte)((datalong >> 8) & 0xFF);
                                vyst.CodeLowest = (byte)(datalong & 0xFF);

                                vyst.Kind = rd1.GetAttribute("type");
                                vyst.nazev = rd1.GetAttribute("nazev");
                                vyst.Units = rd1.GetAttribute("jednotky");
                                
                                vyst.LimVal1 = Convert.ToDouble(rd1.GetAttribute("LimVal1"));
                                vyst.LimVal2 = Convert.ToDouble(rd1.GetAttribute("LimVal2"));

                                // FileLinear always has five entries, Linear through Linear4 in
                                // that order, with null for each missing attribute.
                                vyst.FileLinear = new List<string>();
                                vyst.FileLinear.Add(rd1.GetAttribute("Linear"));
                                vyst.FileLinear.Add(rd1.GetAttribute("Linear1"));
                                vyst.FileLinear.Add(rd1.GetAttribute("Linear2"));
                                vyst.FileLinear.Add(rd1.GetAttribute("Linear3"));
                                vyst.FileLinear.Add(rd1.GetAttribute("Linear4"));
                                // filtr is hexadecimal, so "1F" gives 31, and a missing attribute
                                // gives 0.
                                vyst.filtr = Convert.ToInt32(rd1.GetAttribute("filtr"), 16);

                                kalib_uC.Vystupy.Add(vyst);
                            }
                        }
                    }
                }
                rd1.Close();
                #endregion

            }
            catch (Exception ep)
            {
                // The message box shows the full exception text. The caller gets no signal, and
                // the lists keep the entries added before the failure.
                MessageBox.Show(ep.ToString(), "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Closes whichever reader was open when an exception occurred; errors from closing are
            // ignored.
            try 
            {
                rd1.Close();
            }catch{};
        }

        /// <summary>
        /// Returns the first group whose nazev equals typ exactly; the == test is ordinal and
        /// case-sensitive. Throws ItemNotExistsException when no group matches.
        /// </summary>
        public Skupina GetSkupina(string typ)
        {

            foreach (Skupina s in this.Skupina)
            {
                if (typ == s.nazev)
                    return s;
            }

            throw new ItemNotExistsException();
        }


        /// <summary>
        /// Returns the first item in KalibPolozky whose id equals id exactly, or throws
        /// ItemNotExistsException.
        /// </summary>
        public KalibPol GetKalibPolozka(string id)
        {

            foreach (KalibPol kalib in KalibPolozky)
            {
                if (kalib.id == id)
                    return kalib;
            }

            throw new ItemNotExistsException();
        }

        /// <summary>
        /// Returns the first entry in Kalib whose nazev equals name exactly, or throws
        /// ItemNotExistsException.
        /// </summary>
        public Kalibrace GetKalibrace(string name)
        {

            foreach (Kalibrace kalib in Kalib)
            {
                if (kalib.nazev == name)
                    return kalib;
            }

            throw new ItemNotExistsException();
        }

        /// <summary>
        /// Finds the group by name, then uses the typ of its first _uC200 step as a Kalibrace name;
        /// in steps built by Fill, that typ is Kalibrovat. Either lookup throws
        /// ItemNotExistsException when its name is missing. A group without a _uC200 step gives a
        /// new Kalibrace with default values.
        /// </summary>
        public Kalibrace GetRozsahBySkupina(string skupina)
        {
            Skupina skup = GetSkupina(skupina);
            foreach (SkupPolozka pol in skup.Polozka)
            {
                if (pol.modPolozek == ModPolozek._uC200)
                {
                    Kalibrace kalib = GetKalibrace(pol.typ);
                    return kalib;
                }
            }
            return new Kalibrace();
        }

        /// <summary>
        /// Returns the first entry in OJK whose id equals id exactly, or throws
        /// ItemNotExistsException.
        /// </summary>
        public Osvedceni GetOsvedceni(string id)
        {

            foreach (Osvedceni osv in OJK)
            {
                if (osv.id == id)
                    return osv;
            }

                throw new ItemNotExistsException();
        }

    }
}
