/*
 * A Windows Forms user control that edits one decimal value within a min..max range through a
 * track bar and a number box, with labels showing the limits. The track bar holds integers scaled
 * by a power of ten set from the decimal places, while the number box holds the decimal itself.
 * The field _value is what both ValueChanged handlers compare against. Whichever control the user
 * moves updates _value first, mirrors it into the other control, then raises ZmenaHodnoty.
 * Out-of-range values set from code throw ESpatnaHodnota.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Komunikace
{
	public class Posuvnik : UserControl
    {
        System.ComponentModel.IContainer components = null;
        private NumericUpDown txtCislo;
        private TrackBar trbPosuvnik;
        private Label label1;
        private Label label2;
        /// <summary>
        /// Defaults match the designer track bar range of -1000..1000 at the initial scale of 10.
        /// </summary>
        private decimal _min = -100, _max = 100, _value = 0;
        /// <summary>
        /// Scale factor, 10 to the power of the decimal places. The track bar holds value times
        /// this factor as an integer, so with 2 places -1.25 sits at -125.
        /// </summary>
        private int _mista = 10;//10..jednadesetinná místa, 100..setinná místa, 1000 ...

        #region Udalosti
        /// <summary>
        /// Raised with no arguments, so subscribers read value or value_int themselves.
        /// </summary>
        public event ZmenaHodnotyDelegate ZmenaHodnoty;

        /// <summary>
        /// Subscriber exceptions are caught and written to the console, so they never reach the
        /// ValueChanged handlers that call this.
        /// </summary>
        private void VyvolatZmenuHodnoty()
        {
            try
            {
                if (ZmenaHodnoty != null) ZmenaHodnoty();
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }
        }
        #endregion Udalosti

        public Posuvnik()
        {
            InitializeComponent();
        }

        private void Posuvnik_Load(object sender, EventArgs e)
        {
        }

        public decimal min
        {
            set
            {
                // Must stay strictly below the current max. An equal or larger value is silently
                // ignored rather than rejected.
                if (value < _max)
                {
                    _min = value;
                    // Scaled to track bar units. For example, -2.5 with two places gives -250.
                    trbPosuvnik.Minimum = Convert.ToInt32(value * _mista);
                    txtCislo.Minimum = value;
                    label1.Text = value.ToString();
                }
            }
            get { return _min; }
        }

        /// <summary>
        /// Read-only view of the track bar tick spacing, which the designer sets to 10000.
        /// </summary>
        public int Krok
        {
            get { return trbPosuvnik.TickFrequency; }
        }

        public int mista
        {
            get { return txtCislo.DecimalPlaces; }
            set
            {
                // Builds 10^value, and zero or negative places leave 1. For example, 2 gives 100
                // and an Increment of 0.01. The track bar limits and position are then rescaled
                // from the current min, max and value.
                _mista = 1;
                for (int i = 1; i <= value; i++)
                    _mista *= 10;
                //prevod vyberu z trackbaru na vyber z NumericUpDown
                txtCislo.Increment = 1 / Convert.ToDecimal(_mista);
                txtCislo.DecimalPlaces = value;

                //nastavení minima a maxima u trackbaru 
                trbPosuvnik.ValueChanged -= trbPosuvnik_ValueChanged;
                trbPosuvnik.Minimum = Convert.ToInt32(_min * _mista);
                trbPosuvnik.Maximum = Convert.ToInt32(_max * _mista);
                trbPosuvnik.Value = Convert.ToInt32(_value * _mista);
                trbPosuvnik.ValueChanged += trbPosuvnik_ValueChanged;
            }
        }

        public decimal max
        {
            set
            {
                // Mirrors min: it must stay strictly above the current min, or it is ignored.
                if (value > _min)
                {
                    _max = value;
                    trbPosuvnik.Maximum = Convert.ToInt32(value * _mista);
                    txtCislo.Maximum = value;
                    label2.Text = value.ToString();
                }
            }
            get { return _max; }
        }

        public decimal value
        {
            get { return _value; }
            set
            {
                // The range is inclusive. Out-of-range input throws instead of being clamped,
                // unlike min and max, which ignore bad input.
                if (value >= _min && value <= _max)
                {
                    // _value is stored before the controls are set. Both ValueChanged handlers
                    // then see no difference, so setting this property raises no notification.
                    _value = value;
                    txtCislo.Value = value;
                    trbPosuvnik.Value = Convert.ToInt32(value * _mista);
                }
                else
                {
                    throw new ESpatnaHodnota();
                }
            }
        }

        public int value_int
        {
            // Scaled units. With one decimal place, value_int 25 means value 2.5.
            get { return Convert.ToInt32(_value * _mista); }
            set
            {
                // Bounds are compared in scaled units. With one place and min -100, the lowest
                // accepted value is -1000.
                if (value >= _min * _mista && value <= _max * _mista)
                {
                    _value = Convert.ToDecimal(value) / _mista;
                    txtCislo.Value = _value;
                    trbPosuvnik.Value = value;
                }
                else
                {
                    throw new ESpatnaHodnota();
                }
            }
        }

        private void trbPosuvnik_Scroll(object sender, EventArgs e)
        {

        }

        private void trbPosuvnik_ValueChanged(object sender, EventArgs e)
        {
            // Compares the integer position with the scaled decimal. They differ only after the
            // position moved away from _value.
            if (trbPosuvnik.Value != _value * _mista)
            {
                // _value changes before txtCislo, so the number box handler finds no change and
                // the notification fires once.
                _value = Convert.ToDecimal(trbPosuvnik.Value) / _mista;
                txtCislo.Value = _value;
                VyvolatZmenuHodnoty();
            }
        }

        private void txtCislo_ValueChanged(object sender, EventArgs e)
        {
            if (txtCislo.Value != _value)
            {
                // Same order, so the track bar handler finds its value matching and does not
                // notify again.
                _value = txtCislo.Value;
                // Convert.ToInt32 rounds to the nearest integer. With Increment tied to the same
                // scale, steps normally land exactly.
                trbPosuvnik.Value = Convert.ToInt32(_value * _mista);

                VyvolatZmenuHodnoty();
            }
        }

        /// <summary>
        /// The components container is disposed only on an explicit Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout keeps the number box and max label on the right edge while the track bar
        /// stretches with the control width.
        /// </summary>
        private void InitializeComponent()
        {
            this.txtCislo = new System.Windows.Forms.NumericUpDown();
            this.trbPosuvnik = new System.Windows.Forms.TrackBar();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.txtCislo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trbPosuvnik)).BeginInit();
            this.SuspendLayout();
            //
            // txtCislo
            //
            this.txtCislo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCislo.DecimalPlaces = 1;
            this.txtCislo.Increment = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.txtCislo.Location = new System.Drawing.Point(295, 15);
            this.txtCislo.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            -2147483648});
            this.txtCislo.Name = "txtCislo";
            this.txtCislo.Size = new System.Drawing.Size(60, 20);
            this.txtCislo.TabIndex = 0;
            this.txtCislo.ValueChanged += new System.EventHandler(this.txtCislo_ValueChanged);
            //
            // trbPosuvnik
            //
            this.trbPosuvnik.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trbPosuvnik.LargeChange = 10;
            this.trbPosuvnik.Location = new System.Drawing.Point(6, 3);
            this.trbPosuvnik.Maximum = 1000;
            this.trbPosuvnik.Minimum = -1000;
            this.trbPosuvnik.Name = "trbPosuvnik";
            this.trbPosuvnik.Size = new System.Drawing.Size(274, 42);
            this.trbPosuvnik.SmallChange = 10;
            this.trbPosuvnik.TabIndex = 1;
            this.trbPosuvnik.TickFrequency = 10000;
            this.trbPosuvnik.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trbPosuvnik.ValueChanged += new System.EventHandler(this.trbPosuvnik_ValueChanged);
            this.trbPosuvnik.Scroll += new System.EventHandler(this.trbPosuvnik_Scroll);
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(23, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "min";
            //
            // label2
            //
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(254, 27);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(26, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "max";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // Posuvnik
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtCislo);
            this.Controls.Add(this.trbPosuvnik);
            this.Name = "Posuvnik";
            this.Size = new System.Drawing.Size(355, 51);
            this.Load += new System.EventHandler(this.Posuvnik_Load);
            ((System.ComponentModel.ISupportInitialize)(this.txtCislo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trbPosuvnik)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }

    /// <summary>
    /// Thrown by the value and value_int setters when input falls outside min..max.
    /// </summary>
    public class ESpatnaHodnota : Exception 
    {
        public ESpatnaHodnota() : base() { }
    }
}
