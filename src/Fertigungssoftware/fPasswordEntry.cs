/*
 * Closes with DialogResult.OK on both of its paths: a valid typed password, or the choice to
 * release the password. The caller tells the two apart by disablePWSelected. When showDisable is
 * false, the release button and its hint are hidden and the form is cut down to end below OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Fertigungssoftware
{
    // Asks for the numeric device password; optionally offers to release it by resetting the device.
    public class fPasswordEntry : Form
    {
        private Label lText;
        private TextBox tbPassword;
        private Button bOK;
        private Button bDisablePW;
        private Label lResetHint;

        public uint password { get; private set; }
        public bool disablePWSelected { get; private set; }

        public fPasswordEntry(string header, string okText, string text, string disableText, string resetHint, bool showDisable)
        {
            InitializeComponent();
            Text = header;
            bOK.Text = okText;
            lText.Text = text;
            bDisablePW.Text = disableText;
            lResetHint.Text = resetHint;
            bDisablePW.Visible = showDisable;
            lResetHint.Visible = showDisable;
            if (!showDisable)
            {
                // In the designer layout bOK ends at 70 + 23 = 93, so the client height becomes
                // 105 instead of 196.
                ClientSize = new Size(ClientSize.Width, bOK.Bottom + 12);
            }
        }

        private void InitializeComponent()
        {
            lText = new Label();
            tbPassword = new TextBox();
            bOK = new Button();
            bDisablePW = new Button();
            lResetHint = new Label();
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
            tbPassword.TextChanged += new EventHandler(tbPassword_TextChanged);
            bOK.Location = new Point(208, 70);
            bOK.Name = "bOK";
            bOK.Size = new Size(100, 23);
            bOK.TabIndex = 2;
            bOK.UseVisualStyleBackColor = true;
            bOK.Click += new EventHandler(bOK_Click);
            bDisablePW.Location = new Point(12, 110);
            bDisablePW.Name = "bDisablePW";
            bDisablePW.Size = new Size(296, 23);
            bDisablePW.TabIndex = 3;
            bDisablePW.UseVisualStyleBackColor = true;
            bDisablePW.Click += new EventHandler(bDisablePW_Click);
            lResetHint.Location = new Point(12, 138);
            lResetHint.Name = "lResetHint";
            lResetHint.Size = new Size(296, 52);
            lResetHint.TabIndex = 4;
            AcceptButton = bOK;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(320, 196);
            Controls.Add(lText);
            Controls.Add(tbPassword);
            Controls.Add(bOK);
            Controls.Add(bDisablePW);
            Controls.Add(lResetHint);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "fPasswordEntry";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ResumeLayout(false);
            PerformLayout();
        }

        private void bOK_Click(object sender, EventArgs e)
        {
            uint value;
            // Same rule as for a new password: digits within uint range, with white space allowed
            // only around them.
            if (!UInt32.TryParse(tbPassword.Text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture, out value))
            {
                tbPassword.BackColor = Color.Red;
                tbPassword.Focus();
                return;
            }
            password = value;
            DialogResult = DialogResult.OK;
        }

        private void bDisablePW_Click(object sender, EventArgs e)
        {
            // password is not set on this path, so it keeps whatever it held before.
            disablePWSelected = true;
            DialogResult = DialogResult.OK;
        }

        private void tbPassword_TextChanged(object sender, EventArgs e)
        {
            tbPassword.BackColor = SystemColors.Window;
        }
    }
}
