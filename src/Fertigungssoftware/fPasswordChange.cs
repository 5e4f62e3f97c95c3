/*
 * Reads a new numeric password from two masked boxes. Only when both boxes parse to the same uint
 * is it stored in password and the dialog closed with OK. A box that fails turns red and takes the
 * focus until its text changes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Fertigungssoftware
{
    // Asks for a new numeric device password, entered twice.
    public class fPasswordChange : Form
    {
        private Label lText;
        private TextBox tbPassword;
        private TextBox tbRepeat;
        private Button bOK;

        public uint password { get; private set; }

        public fPasswordChange(string header, string okText, string text)
        {
            InitializeComponent();
            Text = header;
            bOK.Text = okText;
            lText.Text = text;
        }

        private void InitializeComponent()
        {
            lText = new Label();
            tbPassword = new TextBox();
            tbRepeat = new TextBox();
            bOK = new Button();
            SuspendLayout();
            lText.Location = new Point(12, 9);
            lText.Name = "lText";
            lText.Size = new Size(296, 30);
            lText.TabIndex = 0;
            lText.TextAlign = ContentAlignment.BottomLeft;
            tbPassword.Location = new Point(12, 42);
            tbPassword.Name = "tbPassword";
            tbPassword.PasswordChar = '*';
            tbPassword.Size = new Size(296, 20);
            tbPassword.TabIndex = 1;
            tbPassword.TextChanged += new EventHandler(tb_TextChanged);
            tbRepeat.Location = new Point(12, 68);
            tbRepeat.Name = "tbRepeat";
            tbRepeat.PasswordChar = '*';
            tbRepeat.Size = new Size(296, 20);
            tbRepeat.TabIndex = 2;
            tbRepeat.TextChanged += new EventHandler(tb_TextChanged);
            bOK.Location = new Point(208, 96);
            bOK.Name = "bOK";
            bOK.Size = new Size(100, 23);
            bOK.TabIndex = 3;
            bOK.UseVisualStyleBackColor = true;
            bOK.Click += new EventHandler(bOK_Click);
            AcceptButton = bOK;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(320, 131);
            Controls.Add(lText);
            Controls.Add(tbPassword);
            Controls.Add(tbRepeat);
            Controls.Add(bOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "fPasswordChange";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }

        private void bOK_Click(object sender, EventArgs e)
        {
            // Only white space around the digits is allowed, so signs, group separators and values
            // above 4294967295 make TryParse fail.
            NumberStyles style = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
            uint first, second;
            if (!UInt32.TryParse(tbPassword.Text, style, CultureInfo.CurrentCulture, out first))
            {
                tbPassword.BackColor = Color.Red;
                tbPassword.Focus();
                return;
            }
            // Both a repeat that does not parse and one that differs mark only the repeat box, so
            // the first entry keeps its normal colour.
            if (!UInt32.TryParse(tbRepeat.Text, style, CultureInfo.CurrentCulture, out second) || second != first)
            {
                tbRepeat.BackColor = Color.Red;
                tbRepeat.Focus();
                return;
            }
            password = first;
            DialogResult = DialogResult.OK;
        }

        private void tb_TextChanged(object sender, EventArgs e)
        {
            ((TextBox)sender).BackColor = SystemColors.Window;
        }
    }
}
