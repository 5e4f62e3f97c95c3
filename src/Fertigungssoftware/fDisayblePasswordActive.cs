using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Fertigungssoftware
{
    // Non-modal countdown while the device waits for its key to release the password.
    public class fDisayblePasswordActive : Form
    {
        private Label lText;
        private Label lSeconds;

        public fDisayblePasswordActive(string title, string text)
        {
            InitializeComponent();
            // Mono sizes a form without control box as if it had no caption
            Size client = ClientSize;
            Text = title;
            ClientSize = client;
            lText.Text = text;
        }

        private void InitializeComponent()
        {
            lText = new Label();
            lSeconds = new Label();
            SuspendLayout();
            lText.Location = new Point(12, 9);
            lText.Name = "lText";
            lText.Size = new Size(296, 52);
            lText.TabIndex = 0;
            lSeconds.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold, GraphicsUnit.Point, 0);
            lSeconds.Location = new Point(12, 64);
            lSeconds.Name = "lSeconds";
            lSeconds.Size = new Size(296, 24);
            lSeconds.TabIndex = 1;
            lSeconds.TextAlign = ContentAlignment.MiddleCenter;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(320, 100);
            ControlBox = false;
            Controls.Add(lText);
            Controls.Add(lSeconds);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "fDisayblePasswordActive";
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        // The caller waits on the UI thread without pumping messages, so repaint at once.
        public void update(int secondsLeft)
        {
            // The count is shown as passed in, unclamped, so zero or a negative number appears as
            // is.
            lSeconds.Text = secondsLeft.ToString(CultureInfo.CurrentCulture) + " s";
            Refresh();
            // Refresh alone can leave child paints pending; updating each control draws the new
            // count before the caller blocks again.
            foreach (Control c in Controls)
            {
                c.Update();
            }
        }
    }
}
