/*
 * Controls an HP 34401A multimeter over a serial Port for DC voltage or current readings.
 * SetPortHp configures and opens the port, reads the instrument error queue with ResetHp and
 * checks it with KontrolaHp. The prijemHPOk flag set by that check gates later commands, so
 * PrepniU, PrepniI, ZmerVystup and SetManual send nothing until a check has succeeded. Replies are
 * signalled on the DSR line: the code busy-waits on DsrHolding while a System.Timers.Timer clears
 * the cas flag on expiry, which bounds each wait.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Komunikace;
using System.Timers;
using FceC;

namespace Rozhrani
{
#region Hp
    /// <summary>
    /// Třída pro komunikaci s multimetrem Hp34401a 
    /// </summary>
    public class HpMeter : IMereni
    {
        #region vnitrni promenne
        private Rozhrfce Rf = new Rozhrfce();
        private System.Timers.Timer Clock;
        
        /// <summary>
        /// 0 for voltage and 1 for current, set by PrepniU/PrepniI; ZmerVystup multiplies readings
        /// by 1000 when it is 1.
        /// </summary>
        private int lIU = 0;
        private bool prijemHPOk;

        public void ZapniTimer(int t)
        {

            Clock.Interval = t;
            Clock.Start();
        }
        /// <summary>
        /// Runs on a timer thread when the interval expires; stopping the timer and clearing cas
        /// ends whichever DSR busy-wait is running.
        /// </summary>
        public void ClockTick_Elapsed(Object sender, EventArgs e)
        {
            Clock.Stop();
            cas = false;
        }
        #endregion
        #region Rozhrani
        /// <summary>
        /// Stav otevření portu 
        /// </summary>
        public bool IsOpen
        {
            get { return hpp._port.IsOpen; }
        }
       
        #endregion

        public int IorU() { return lIU; }

        public string MeasurementType()
        {
            return "Hp";
        }

        public string CalibrationType { get { return null;} }


        #region fcf.hp
        public HpMeter(string nmp)
        {
            Clock = new System.Timers.Timer();
            Clock.Elapsed += new ElapsedEventHandler(ClockTick_Elapsed);
            // hpp is created by its field initializer, which runs before this body, so SetPortHp
            // can configure it here; exceptions from SetPortHp propagate out of the constructor.
            SetPortHp(nmp);
        }
        public bool PortOK = false;

        /// <summary>
        /// Nastaveni acessu - Port a rychlost
        /// </summary>
        public void SetPortHp(string sPortName)
        {
            portHl = "";
           PortOK = false;
            hpp.PortName = sPortName;
            hpp.BaudRychlost = 9600;
            hpp._port.DataBits =7;
            hpp._port.Parity =Parity.Even;
            hpp._port.StopBits = StopBits.Two;

            hpp.AdCR = false;
            hpp._port.ReadTimeout = 100;

            hpp._port.DtrEnable = true;    
            hpp._wait = 200;
            if (!hpp._port.IsOpen) hpp._port.Open();
            // If either the reset or the check fails, the port is closed and the exception
            // rethrown, leaving PortOK false; PortOK becomes true only after both succeed.
            try { ResetHp(); KontrolaHp(); }
            catch { hpp._port.Close(); throw; }
            PortOK = true;
        }


        /// <summary>
        /// Přepnutí na měření napětí nebo proudu
        /// </summary>
        public void PrepniIU(string ss)
        {
            // Only the second character is tested: "mA" selects current, any string with 'V' in
            // position 1 selects voltage, and strings shorter than two characters throw.
            if (ss[1] == 'V') PrepniU();
            else PrepniI();
        }
        /// <summary>
        /// Přepnutí na měření napětí
        /// </summary>
        public void PrepniU()
        {
            if (prijemHPOk) 
            {
                hpp.Odesli("SYST:REM\n");
                hpp.Odesli("CONF:VOLT:DC\n");
                lIU = 0;
              }
            
        }
        /// <summary>
        /// Přepnutí na měření proudu
        /// </summary>
        public void PrepniI()
        {
            if (prijemHPOk)
            {
                hpp.Odesli("SYST:REM\n");
                hpp.Odesli("CONF:CURR:DC\n");
                lIU = 1;
            }
        }

        public void GetOutput()
        {
        }

        private double UstalenaHodnotaThread()
        {
            double mil2 = 0;
            double mil = 0;

            // Takes up to 20 readings, waiting longer before the first, and returns the first one
            // within 0.003 of its predecessor. For example, 4.1000 then 4.1025 differ by 0.0025,
            // so 4.1025 is returned. If no reading settles, -1 is returned. mil starts at 0, so a
            // first reading below 0.003 in magnitude is accepted at once.
            for (int i = 0; i < 20; i++)
            {
                if (i == 0) Rf.Cekej(350);
                else Rf.Cekej(100);
                mil2 = ZmerVystup();
                if (Math.Abs(mil - mil2) < 0.003)
                {
                    return mil2;
                }
                mil = mil2;
            }
            return -1;


        }
        


        public double UstalenaHodnota()
        {
            // One reading is taken and discarded before the settling loop starts.
            ZmerVystup();

            return UstalenaHodnotaThread();
        }

        /// <summary>
        /// Waits on DSR for up to 1 s and then throws. In current mode the reading is multiplied by
        /// 1000, so 0.0125 becomes 12.5. When prijemHPOk is false, the previous value is returned
        /// unchanged.
        /// </summary>
        public float ZmerVystup()
        {
            if (prijemHPOk)
            {

                string mil="0";

                hpp.Odesli("SYST:REM\n");
                cas = true;
                // The timer is started once for both waits, so the one-second limit covers the
                // SYST:REM wait and the READ? wait together.
                ZapniTimer(1000);
                do  { }
                while (!hpp._port.DsrHolding && cas);

                hpp.Odesli("READ?\n");
                do { }
                while (!hpp._port.DsrHolding && cas);
                Clock.Stop();
                if (!cas) throw new ComunicationException("Multimetr nekomunikuje");

                  mil = hpp.Prijmi();
                  hodnotaVystup = Rf.StringToDouble(mil);
                  if (lIU == 1) hodnotaVystup *= 1000;
            }
            return (float)hodnotaVystup;
         }
        
        public void SetManual()
        {
            if (prijemHPOk) hpp.Odesli("SYST:LOC\n");
        }

        public string KontrolaHp()
        {
            hpp.Odesli("*STB?\n");
            return CheckSignalHP(1000);
        }
        public string ResetHp()
        {
            int sEr;
            
            string sErr = "0", sErr1 = "", sErr2 = "";
            
                do
                {

                    for (int li = 0; li < 3; li++)
                    {
                        // Up to three queries per error entry; each one polls DSR after Cekej(30)
                        // and throws after 17 polls without it.
                        hpp.Odesli("SYST:ERR?\n");
                        for (int l = 0; l < 20; l++)
                        {
                            Rf.Cekej(30);
                            if (hpp._port.DsrHolding)
                            {
                                break;
                            }
                            if (l > 15) throw (new System.Exception("HP nekomunikuje"));

                        }
                        sErr = hpp.Prijmi();
                        if (sErr != Port.read_timeout) { break; }

                    }
                    // Each reply has the form code,"text", and the loop repeats until a reply with
                    // code 0, such as +0,"No error", arrives. The last raw reply is returned.
                    string[] ss = sErr.Split(',');
                    sEr = Convert.ToInt32(ss[0]);
                    sErr1 = ss[1].Replace("\"", " ");
                    sErr1 = sErr1.Trim();
                    sErr1 += "\n";
                    sErr2 += sErr1;
                } while (sEr != 0);
            
            
          return sErr;

        }

        #endregion






        #region hp

        public void OpenPort() { hpp._port.Open(); }
        public void ClosePort() 
        {
            portHl = "";
            hpp._port.Close();
        }
        public string portHl { get; set; }
        #endregion

        /// <summary>
        /// Timeout flag for waiting on the DSR line from HP34401
        /// </summary>

        bool cas;
        /// <summary>
        /// Busy-waits up to _cas for DSR. On success it sets prijemHPOk true and returns the reply;
        /// otherwise it sets the flag false and throws, so a failed check blocks later commands.
        /// </summary>
        public string CheckSignalHP(int _cas)
        {
            cas = true;
            ZapniTimer(_cas);
            do { } while (!hpp._port.DsrHolding&&cas) ;
            Clock.Stop();
            if (cas) 
            {
                prijemHPOk = true;
                return hpp.Prijmi();
            }
            else
            {
                prijemHPOk = false;
                throw new ComunicationException("Multimetr nekomunikuje");
            }

        }

        public void SetPort(string ss) { SetPortHp(ss); }

        private Komunikace.Port hpp = new Komunikace.Port();

        /// <summary>
        /// Hands the meter back to local control through SetManual.
        /// </summary>
        public void KonecMereni() { SetManual(); }

        private double hodnotaVystup;

        public string sHPOutTyp = "mA";
        /// <summary>
        /// ZmerVystup is already scaled by 1000 in current mode, so the thresholds apply to that
        /// scaled value: 14 mA and 11 V.
        /// </summary>
        public void KontrolaVystupu()
        {
            double hh = ZmerVystup();
            
            // Any other sHPOutTyp value performs no check, though the reading is still taken.
            if (sHPOutTyp == "mA")
                if (hh > 14)throw (new ComunicationException("Převodník má nastavený napěťový výstup a máme měřit proud!"));
            if(sHPOutTyp == "V")
                if (hh > 11) throw (new ComunicationException("Převodník má nastavený proudový výstup a máme měřit napětí!"));
         }
    }
    #endregion
}
