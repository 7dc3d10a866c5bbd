/*
 * This console example needs exactly two serial line names: the calibrator on the first and the
 * transmitter on the second. It exits with 2 on any other count and with 0 after printing a Pt100
 * table.
 */
using System;
using Rozhrani;

namespace Priklad
{
    /// <summary>
    /// Příklad použití knihoven: kalibrátor s mikrořadičem a převodník na dvou sériových linkách.
    /// Spouští se ze složky, kde leží outputs*.xml: mono Priklad.exe LINKA_KALIBRATORU LINKA_PREVODNIKU
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("mono Priklad.exe LINKA_KALIBRATORU LINKA_PREVODNIKU");
                return 2;
            }
            // UTF8Encoding(false) writes no byte order mark, so the Czech text goes out as plain
            // UTF-8.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);

            Kalibrator_uC kalibrator = new Kalibrator_uC(args[0]);
            kalibrator.GetSerialNum();
            Console.WriteLine("Kalibrátor: výrobní číslo " + kalibrator.SerNumKal + ", rozsahů " + kalibrator.FillOutputs().Count);
            kalibrator.PrepniI();
            kalibrator.Nastav(12, "I [mA]");
            Console.WriteLine("Kalibrátor: nastaveno 12 mA na I [mA], změřeno " + kalibrator.ZmerVystup() + " mA");
            kalibrator.ClosePort();

            // The calibrator's port is closed before the transmitter's line is opened.
            nmspASCII.ASCIIp prevodnik = new nmspASCII.ASCIIp();
            prevodnik.SPOpen(args[1], 19200, "A");
            Console.WriteLine("Převodník: výrobní číslo " + prevodnik.RdSerNum());
            Console.WriteLine("Převodník: EEPROM 0x32 = 0x" + prevodnik.RdEE(0x32).ToString("X4"));
            prevodnik.PortKonec();

            string[] tabulka = new Linearization().BuildPt100Table(0, 100, 0, 200, 1, 100, 1);
            // The output uses the first 33 entries as table points and entries 33 and 34 as
            // resistance limits, so the table must have at least 35 entries.
            Console.WriteLine("Pt100 0..100 °C, 33 bodů v desetinách °C: " + string.Join(" ", tabulka, 0, 33));
            Console.WriteLine("Meze odporu (podíl 200 Ohm): " + tabulka[33] + " " + tabulka[34]);
            return 0;
        }
    }
}
