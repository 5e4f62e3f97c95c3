/*
 * Shows a warning and a bar from 0 to 100 that the caller moves forward through setProgress while
 * it does the work.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fertigungssoftware
{
    // Non-modal progress window of a firmware download.
    public class fProgressBar : Form
    {
        private Label lWarning;
        private ProgressBar pbProgress;

        public fProgressBar(string title, string warning)
        {
            InitializeComponent();
            // Mono sizes a form without control box as if it had no caption
            Size client = ClientSize;
            Text = title;
            ClientSize = client;
            lWarning.Text = warning;
        }

        private void InitializeComponent()
        {
            lWarning = new Label();
            pbProgress = new ProgressBar();
            SuspendLayout();
            lWarning.Location = new Point(12, 9);
            lWarning.Name = "lWarning";
            lWarning.Size = new Size(376, 45);
            lWarning.TabIndex = 0;
            pbProgress.Location = new Point(12, 60);
            pbProgress.Maximum = 100;
            pbProgress.Minimum = 0;
            pbProgress.Name = "pbProgress";
            pbProgress.Size = new Size(376, 23);
            pbProgress.TabIndex = 1;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(400, 95);
            ControlBox = false;
            Controls.Add(lWarning);
            Controls.Add(pbProgress);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "fProgressBar";
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        // The caller sends on the UI thread without pumping messages, so repaint at once.
        public void setProgress(int percent)
        {
            // The value is clamped because ProgressBar.Value throws outside Minimum..Maximum; 120
            // shows as 100 and -5 shows as 0.
            pbProgress.Value = Math.Max(0, Math.Min(100, percent));
            Refresh();
            foreach (Control c in Controls)
            {
                c.Update();
            }
        }
    }
}
