/*
 * Drives fMain's internal tabs against a Transmitter process and checks what reaches the device
 * through the Transmitter's state file, which holds sections such as current.USER, default.USER
 * and saved.USER. Stored reads one value from that file, and Bit builds the masks compared with
 * configFlagsUser. The single test runs in order: connect, send one parameter, send the user
 * group, send defaults, save, teach, read, then a tick with new values. Each step relies on the
 * device state the earlier steps left.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace P26s2.Tests
{
    public class InternTests
    {
        // One value of a section of the stand-in's state file, e.g. ("saved.USER", "warnLevel_R1").
        static string Stored(Transmitter t, string section, string name)
        {
            string text = t.State;
            // If the section is missing, IndexOf gives -1 and Substring throws, so the test fails
            // there.
            text = text.Substring(text.IndexOf("[" + section + "]\n"));
            // The search starts at the section header and matches name plus "=", so "warnLevel_R1"
            // does not take a "warnLevel_R10=" line; First throws when the name is absent.
            string line = text.Split('\n').First(l => l.StartsWith(name + "="));
            // Skips the name and the "="; "warnLevel_R1=612.5" gives "612.5".
            return line.Substring(name.Length + 1);
        }

        /// <summary>
        /// 1UL keeps the shift in 64 bits; an int 1 &lt;&lt; 34 would wrap to 1 &lt;&lt; 2, since
        /// only the low five bits of an int shift count are used.
        /// </summary>
        static ulong Bit(int bit) { return 1UL << bit; }

        [Fact]
        public void InternalTabsSendByNameAndGroupTeachAndShowTheDevice()
        {
            using (var t = new Transmitter("pressure_pa=250\n"))
            using (var ui = new Ui())
            {
                ui.Connect();
                ui.Get<TabControl>("tcMain").SelectedTab = ui.Get<TabPage>("tpIntern1");
                Assert.Contains("serNo: 4711", ui.Get<ListBox>("lbParList").Items.Cast<string>());
                CheckedListBox userFlags = ui.Get<CheckedListBox>("clbUserFlags");
                // Connect reads on connect, so these are the flags of the device's
                // configFlagsUser.
                Assert.Equal(new[] { 0, 12, 13, 28, 29, 30, 31, 34 }, userFlags.CheckedIndices.Cast<int>());

                // one parameter by name
                ui.Get<ComboBox>("cbParSelect").SelectedItem = "warnLevel_R1";
                Assert.Equal("500", ui.Get<TextBox>("tbParValue").Text);
                // Typed with a decimal comma; the state file holds it as 612.5.
                ui.Get<TextBox>("tbParValue").Text = "612,5";
                ui.Call("bParSend_Click");
                Assert.Equal("612.5", Stored(t, "current.USER", "warnLevel_R1"));

                // a flag ticked in the list, the user group sent, sent as default, saved
                userFlags.SetItemChecked(2, true);
                userFlags.SelectedIndex = 2;
                ui.Get<CheckBox>("cbParParUser").Checked = true;
                ui.Get<Button>("bParSendAll").PerformClick();
                Assert.Equal(Bit(0) | Bit(2) | Bit(12) | Bit(13) | Bit(28) | Bit(29) | Bit(30) | Bit(31) | Bit(34), ulong.Parse(Stored(t, "current.USER", "configFlagsUser")));
                // default.USER still holds the old mask, so bParSendAll changed current.USER only.
                Assert.NotEqual(Stored(t, "current.USER", "configFlagsUser"), Stored(t, "default.USER", "configFlagsUser"));
                ui.Call("button1_Click"); // bSendDefault's handler: the designer hides that button
                Assert.Equal(Stored(t, "current.USER", "configFlagsUser"), Stored(t, "default.USER", "configFlagsUser"));
                // Sending changed only current, so saved keeps 500 until bSave.
                Assert.Equal("500", Stored(t, "saved.USER", "warnLevel_R1"));
                ui.Get<Button>("bSave").PerformClick();
                Assert.Equal("612.5", Stored(t, "saved.USER", "warnLevel_R1"));
                Assert.Empty(ui.Messages);

                // teach points; read shows them in the teach flag lists
                ui.Get<ComboBox>("cobTeachPDiff").SelectedIndex = 2;
                ui.Get<Button>("bTeachPDiff").PerformClick();
                ui.Get<ComboBox>("cobTeachUOut").SelectedIndex = 1;
                ui.Get<NumericUpDown>("numericUpDown1").Value = 4000;
                ui.Get<Button>("bTeachUOut").PerformClick();
                ui.Get<Button>("bParRead").PerformClick();
                Assert.Equal(new[] { 3 }, ui.Get<CheckedListBox>("clbTeachFlagsP").CheckedIndices.Cast<int>());
                Assert.Equal(new[] { 5 }, ui.Get<CheckedListBox>("clbTeachFlagsOther").CheckedIndices.Cast<int>());

                // valve off and the key show in the status; actual, internal and LVZ values are listed
                ui.Get<CheckBox>("cbValveOffCmd").Checked = true;
                t.SetValues("pressure_pa=250\nkeyState=1\nflowSum=7.5\n");
                ui.Tick();
                // the key pressed soon after the device started also releases its password (bit 26)
                Assert.Equal(new[] { 21, 26 }, ui.Get<CheckedListBox>("clbStatus").CheckedIndices.Cast<int>());
                // The status word appears as one decimal number: 2^21 + 2^26 = 69206016.
                Assert.Contains("status: " + (Bit(21) | Bit(26)), ui.Get<ListBox>("lbStatus").Items.Cast<string>());
                Assert.Equal("1", ui.Get<TextBox>("tbKeyState").Text);
                Assert.Contains("pressureDiffFilter_pa: 250", ui.Get<ListBox>("lbActValues").Items.Cast<string>());
                Assert.Contains("pDiff: 250", ui.Get<ListBox>("lbActInternalValues").Items.Cast<string>());
                // The values file's 7.5 is listed with a decimal comma.
                Assert.Contains("flowSum: 7,5", ui.Get<ListBox>("lbLvzData").Items.Cast<string>());
            }
        }
    }
}
