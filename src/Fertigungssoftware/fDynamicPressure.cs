/*
 * Collects a differential pressure and the value measured at it, checks both, and turns them into
 * kFactor = value / sqrt(pressure / scaleD). The caller reads kFactor once the dialog has closed
 * with DialogResult.OK. If scaleD is the factor from Pa to the unit the pressure is typed in, then
 * pressure / scaleD is in Pa. A field that fails turns red and takes the focus, and typing in it
 * restores the normal colour.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Fertigungssoftware
{
    // k-factor of Q = k * sqrt(dp) (dp in Pa) from one differential pressure and the value measured at it.
    public class fDynamicPressure : Form
    {
        private Label lCaption;
        private Label lPressure;
        private TextBox tbPressure;
        private Label lValue;
        private TextBox tbValue;
        private Button bOK;

        /// <summary>
        /// The entered pressure is divided by this before the square root; a value of 1 takes the
        /// pressure as typed.
        /// </summary>
        private double scaleD;

        public float kFactor { get; private set; }

        public fDynamicPressure(string title, string caption, string pressureLabel, string valueLabel, double scaleD)
        {
            InitializeComponent();
            this.scaleD = scaleD;
            Text = title;
            lCaption.Text = caption;
            lPressure.Text = pressureLabel;
            lValue.Text = valueLabel;
        }

        private void InitializeComponent()
        {
            lCaption = new Label();
            lPressure = new Label();
            tbPressure = new TextBox();
            lValue = new Label();
            tbValue = new TextBox();
            bOK = new Button();
            SuspendLayout();
            lCaption.Location = new Point(12, 9);
            lCaption.Name = "lCaption";
            lCaption.Size = new Size(336, 30);
            lCaption.TabIndex = 0;
            lPressure.Location = new Point(12, 45);
            lPressure.Name = "lPressure";
            lPressure.Size = new Size(200, 20);
            lPressure.TabIndex = 1;
            lPressure.TextAlign = ContentAlignment.MiddleLeft;
            tbPressure.Location = new Point(218, 45);
            tbPressure.Name = "tbPressure";
            tbPressure.Size = new Size(130, 20);
            tbPressure.TabIndex = 2;
            tbPressure.TextChanged += new EventHandler(tb_TextChanged);
            lValue.Location = new Point(12, 71);
            lValue.Name = "lValue";
            lValue.Size = new Size(200, 20);
            lValue.TabIndex = 3;
            lValue.TextAlign = ContentAlignment.MiddleLeft;
            tbValue.Location = new Point(218, 71);
            tbValue.Name = "tbValue";
            tbValue.Size = new Size(130, 20);
            tbValue.TabIndex = 4;
            tbValue.TextChanged += new EventHandler(tb_TextChanged);
            bOK.Location = new Point(248, 102);
            bOK.Name = "bOK";
            bOK.Size = new Size(100, 23);
            bOK.TabIndex = 5;
            bOK.Text = "OK";
            bOK.UseVisualStyleBackColor = true;
            bOK.Click += new EventHandler(bOK_Click);
            AcceptButton = bOK;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(360, 137);
            Controls.Add(lCaption);
            Controls.Add(lPressure);
            Controls.Add(tbPressure);
            Controls.Add(lValue);
            Controls.Add(tbValue);
            Controls.Add(bOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "fDynamicPressure";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }

        private void bOK_Click(object sender, EventArgs e)
        {
            double pressure, value;
            // !(pressure > 0) rejects zero, negative values and NaN together, because every
            // comparison with NaN is false.
            if (!Double.TryParse(tbPressure.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out pressure)
                || !(pressure > 0) || Double.IsInfinity(pressure))
            {
                tbPressure.BackColor = Color.Red;
                tbPressure.Focus();
                return;
            }
            // Zero and negative values are accepted here; only NaN and infinity are refused.
            if (!Double.TryParse(tbValue.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || Double.IsNaN(value) || Double.IsInfinity(value))
            {
                tbValue.BackColor = Color.Red;
                tbValue.Focus();
                return;
            }
            // With scaleD 1, a pressure of 400 and a value of 100 give 100 / sqrt(400) = 5. With
            // scaleD 0.01, a pressure of 4 gives 4 / 0.01 = 400 and the same k of 5.
            float k = (float)(value / Math.Sqrt(pressure / scaleD));
            // A negative scaleD makes the square root NaN, and a quotient beyond float range casts
            // to infinity; both are shown as a pressure error.
            if (Single.IsNaN(k) || Single.IsInfinity(k))
            {
                tbPressure.BackColor = Color.Red;
                tbPressure.Focus();
                return;
            }
            kFactor = k;
            DialogResult = DialogResult.OK;
        }

        private void tb_TextChanged(object sender, EventArgs e)
        {
            ((TextBox)sender).BackColor = SystemColors.Window;
        }
    }
}
