using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Testy
{
    /// <summary>
    /// A fresh pseudo-terminal made by socat: its far end is a stand-in from stubs/Zarizeni
    /// (Zarizeni) or a second pty the test itself reads and writes (Par). Dispose ends both.
    /// </summary>
    public sealed class Linka : IDisposable
    {
        public readonly string Cesta = "/tmp/kal-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Cesta2;
        private readonly Process socat;
        private readonly StringBuilder log = new StringBuilder();

        private Linka(string druhyKonec, string cesta2)
        {
            Cesta2 = cesta2;
            ProcessStartInfo psi = new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Cesta + " " + druhyKonec);
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            socat = Process.Start(psi);
            socat.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            socat.BeginErrorReadLine();
            for (int i = 0; i < 100 && !(File.Exists(Cesta) && (cesta2 == null || File.Exists(cesta2))); i++)
                Thread.Sleep(50);
            if (!File.Exists(Cesta))
                throw new Exception("socat nevytvořil " + Cesta + ": " + Log);
        }

        /// <summary>Stand-in DEVICE with its arguments on the far end.</summary>
        public static Linka Zarizeni(params string[] argumenty)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zarizeni.exe");
            Linka l = new Linka("EXEC:'mono " + exe + " " + string.Join(" ", argumenty) + "'", null);
            l.CekejNaLog("pripraven", 10000);
            return l;
        }

        /// <summary>Two linked ptys, Cesta and Cesta2.</summary>
        public static Linka Par()
        {
            string druha = "/tmp/kal-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return new Linka("pty,raw,echo=0,link=" + druha, druha);
        }

        /// <summary>The far end of a pair (Cesta2), opened for the test to read and write.</summary>
        public System.IO.Ports.SerialPort DruhyKonec()
        {
            System.IO.Ports.SerialPort s = new System.IO.Ports.SerialPort(Cesta2, 19200);
            s.ReadTimeout = 2000;
            s.Open();
            return s;
        }

        /// <summary>What the stand-in logged so far.</summary>
        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        /// <summary>Waits until the log holds text; fails the test with the log if it does not.</summary>
        public void CekejNaLog(string text, int ms = 3000)
        {
            for (int i = 0; i < ms / 20 && !Log.Contains(text); i++)
                Thread.Sleep(20);
            Xunit.Assert.True(Log.Contains(text), "v logu chybí '" + text + "':\n" + Log);
        }

        public void Dispose()
        {
            try
            {
                socat.Kill();
                socat.WaitForExit(2000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
