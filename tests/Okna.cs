/*
 * Lets a test answer the windows its own call opens, so modal dialogs and message boxes do not
 * block it. A WinForms timer ticks only while the test thread pumps messages, as ShowDialog does.
 * On each tick it scans Application.OpenForms and skips forms that were open at construction or
 * were already handled. It records message boxes in Zpravy and passes each new visible form to the
 * handler. Dispose must end every use, or the timer keeps firing into later tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Testy
{
    /// <summary>
    /// Handles the windows a test's own call shows under Xvfb: a timer on the test's thread hands
    /// each newly shown form to the handler, which closes it. Message boxes are recorded as
    /// "caption|text".
    /// </summary>
    public sealed class Okna : IDisposable
    {
        public readonly List<string> Zpravy = new List<string>();
        private readonly Timer casovac = new Timer();
        private readonly HashSet<Form> obslouzene = new HashSet<Form>();

        public Okna(Action<Form> obsluha)
        {
            HashSet<Form> drivejsi = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            casovac.Interval = 100;
            casovac.Tick += delegate
            {
                // The list is copied first because the handler closes forms, and closing a form
                // changes OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!f.Visible || obslouzene.Contains(f) || drivejsi.Contains(f))
                        continue;
                    obslouzene.Add(f);
                    if (JeZprava(f))
                        Zpravy.Add(f.Text + "|" + TextZpravy(f));
                    obsluha(f);
                }
                // Dropping hidden forms lets a reused dialog that is shown again later be handled
                // a second time.
                obslouzene.RemoveWhere(f => !f.Visible);
            };
            casovac.Start();
        }

        /// <summary>Closes every window with the button whose text is given.</summary>
        public static Okna Klikej(string tlacitko)
        {
            return new Okna(f => Klikni(f, tlacitko));
        }

        public static bool JeZprava(Form f)
        {
            return f.GetType().Name == "MessageBoxForm";
        }

        public static string TextZpravy(Form f)
        {
            // Reads the box's private text field by reflection and yields an empty string if the
            // runtime type has no such field.
            FieldInfo pole = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return pole == null ? "" : (string)pole.GetValue(f);
        }

        public static void Klikni(Form f, string tlacitko)
        {
            // Only direct children of the form are searched, and no matching button throws.
            foreach (Control c in f.Controls)
                if (c is Button && c.Text == tlacitko)
                {
                    ((Button)c).PerformClick();
                    return;
                }
            throw new Exception("tlačítko " + tlacitko + " není na " + f.Text);
        }

        public static T Prvek<T>(Form f, string jmeno) where T : Control
        {
            // Find searches nested controls too, but an unknown name makes the index throw.
            return (T)f.Controls.Find(jmeno, true)[0];
        }

        public void Dispose()
        {
            casovac.Stop();
            casovac.Dispose();
        }
    }
}
