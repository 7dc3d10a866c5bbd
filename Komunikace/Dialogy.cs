/*
 * Two small modal dialogs let the user pick a serial port name or a baud rate. Each builds one
 * combo box seeded with the current value and hands it to a shared helper that adds OK and Storno
 * buttons and fixes the dialog's layout. The chosen value is copied into the public field only
 * when the form closes with OK, so callers read port or rychlost after the dialog ends; on cancel
 * the field keeps the value passed to the constructor.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Komunikace.Dialogy
{
    /// <summary>
    /// Výběr sériového portu; vybraný název je v poli port.
    /// </summary>
    public class frmVyberPortu : Form
    {
        public string port;
        private ComboBox cmbPort = new ComboBox();

        public frmVyberPortu(string aktualni)
        {
            port = aktualni;
            cmbPort.Name = "cmbPort";
            cmbPort.Items.AddRange(SerialPort.GetPortNames());
            // The current name is added when the system does not list it, so it can still be shown
            // and kept; the box keeps its default editable style, so a name can also be typed in.
            if (!cmbPort.Items.Contains(aktualni))
                cmbPort.Items.Add(aktualni);
            cmbPort.Text = aktualni;
            cmbPort.SetBounds(10, 10, 160, 21);
            Tlacitka(this, cmbPort);
            // The OK and Storno buttons set DialogResult through their DialogResult property, and
            // that closes the form, so this handler sees which button ended the dialog.
            FormClosing += delegate
            {
                if (DialogResult == DialogResult.OK)
                    port = cmbPort.Text;
            };
        }

        /// <summary>
        /// Přidá tlačítka OK a Storno pod výběr.
        /// </summary>
        internal static void Tlacitka(Form f, Control vyber)
        {
            Button ok = new Button();
            ok.Name = "btnOK";
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(10, 40, 75, 23);
            Button storno = new Button();
            storno.Name = "btnStorno";
            storno.Text = "Storno";
            storno.DialogResult = DialogResult.Cancel;
            storno.SetBounds(95, 40, 75, 23);
            // The layout fits a selector at y 10 and 21 high: both buttons sit at y 40, OK at x 10
            // and Storno at x 95, inside a 180 by 73 client area.
            f.Controls.AddRange(new Control[] { vyber, ok, storno });
            f.AcceptButton = ok;
            f.CancelButton = storno;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ClientSize = new System.Drawing.Size(180, 73);
        }
    }

    /// <summary>
    /// Výběr rychlosti portu; vybraná rychlost je v poli rychlost.
    /// </summary>
    public class frmBaudRychlost : Form
    {
        public int rychlost;
        private ComboBox cmbRychlost = new ComboBox();

        public frmBaudRychlost(int aktualni)
        {
            rychlost = aktualni;
            cmbRychlost.Name = "cmbRychlost";
            // DropDownList allows only listed items, so SelectedItem stays one of the boxed ints
            // and the cast on close holds.
            cmbRychlost.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (int r in new int[] { 600, 1200, 2400, 4800, 9600, 19200 })
                cmbRychlost.Items.Add(r);
            // A rate outside the list, e.g. 115200, is appended after 19200 so it can be selected.
            if (!cmbRychlost.Items.Contains(aktualni))
                cmbRychlost.Items.Add(aktualni);
            cmbRychlost.SelectedItem = aktualni;
            cmbRychlost.SetBounds(10, 10, 160, 21);
            frmVyberPortu.Tlacitka(this, cmbRychlost);
            FormClosing += delegate
            {
                if (DialogResult == DialogResult.OK)
                    rychlost = (int)cmbRychlost.SelectedItem;
            };
        }
    }
}
