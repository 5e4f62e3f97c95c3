/*
 * Runs fMain's live view against a Transmitter process, ticking the main timer by hand so that
 * each tick makes one read. A values line with comma-separated pressures yields those pressures
 * over successive ticks. The tests cover the charts, their statistics, scrolling and scaling, the
 * log and its save dialog, and the password asked on reconnect. Replug forces a reconnect by
 * moving the device link away for one tick. Dialogs are answered through Ui.OnDialog, with Press
 * filling a form's boxes and clicking one of its buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace P26s2.Tests
{
    public class LiveTests
    {
        // What a live chart shows.
        static List<decimal> Shown(Ui ui, string chart)
        {
            // The chart's private list holds only what it draws, which can differ from fMain's
            // pressureValues once the chart scrolls or scales.
            object c = ui.Get<object>(chart);
            return (List<decimal>)c.GetType().GetField("values", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c);
        }

        [Fact]
        public void LiveValuesChartStatisticsAndCurrentValues()
        {
            using (var t = new Transmitter("pressure_pa=100,225,400\npressureAbs_pa=98000\ntemperature_C=25\nflowSum=12.5\noperatingTime_hours=3\noperatingTime_min=30\n"))
            using (var ui = new Ui())
            {
                ui.Connect();
                // flow (bit 5), absolute pressure sensor (9) and totaliser (41) on, through the parameter by name
                ui.Get<ComboBox>("cbParSelect").SelectedItem = "configFlagsUser";
                // The OR keeps the flags already read and adds bits 5, 9 and 41; 1UL is needed
                // because 41 is beyond an int shift.
                ui.Get<TextBox>("tbParValue").Text = (Device.parameter.user.configFlagsUser | 1UL << 5 | 1UL << 9 | 1UL << 41).ToString();
                ui.Call("bParSend_Click");
                // Reading back makes the UI take up the new flags, and clearing leaves only the
                // three coming ticks in charts and statistics.
                ui.Call("bReadSettings_Click");
                ui.Call("bIstwerteClear_Click");
                for (int i = 0; i < 3; i++) ui.Tick();

                // pressures 100, 225, 400 Pa; flow k * sqrt(dp) = 10, 15, 20
                Assert.Equal(new[] { 100m, 225m, 400m }, Shown(ui, "pcIstwert").OrderBy(v => v));
                // sqrt(100) = 10, sqrt(225) = 15 and sqrt(400) = 20, so k is 1 here.
                Assert.Equal(new[] { 10m, 15m, 20m }, Shown(ui, "pcIstwertRad").OrderBy(v => v));
                // The median of 100, 225 and 400 is 225; the mean is 725 / 3 = 241.6667, shown
                // with a decimal comma.
                Assert.Equal(new[] { "100", "400", "225", "241,6667" }, new[] { "tbMinP", "tbMaxP", "tbMedianP", "tbAvgP" }.Select(n => ui.Get<TextBox>(n).Text));
                // 4,0825 is the population deviation: deviations of 25, 0 and 25 squared give 50 /
                // 3, whose square root is 4.0825; the sample form would give 5.
                Assert.Equal(new[] { "10", "20", "15", "15", "4,0825" }, new[] { "tbMinDer", "tbMaxDer", "tbMedianDer", "tbAvgDer", "tbStdDevDer" }.Select(n => ui.Get<TextBox>(n).Text));

                Assert.True(ui.Get<TextBox>("tbCurrentVoltage").Visible && ui.Get<TextBox>("tbCurrentCurrent").Visible);
                Assert.Equal("25", ui.Get<TextBox>("tbTemperature").Text);
                // 98000 Pa of absolute pressure appears divided by 100.
                Assert.Equal("980", ui.Get<TextBox>("tbAbsPressure").Text);
                Assert.Equal("12,5", ui.Get<TextBox>("tbCurrentLVZ").Text);
                // 3 h 30 min appear as 3,5 hours.
                Assert.Equal("3,5", ui.Get<TextBox>("tbLVZOperatingTime").Text);
                Assert.True(ui.Get<PictureBox>("pbRelay1Off").Visible && ui.Get<PictureBox>("pbRelay2Off").Visible);
                // A status word with only bit 53 set switches relay 1's picture to on, while relay
                // 2 stays off.
                t.SetValues("pressure_pa=1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17\nstatus=0x20000000000000\n");
                ui.Tick();
                Assert.True(ui.Get<PictureBox>("pbRelay1On").Visible && ui.Get<PictureBox>("pbRelay2Off").Visible);

                // a chart two values wide: the scroll bar follows the newest values until the user moves it
                ui.Call("bIstwerteClear_Click");
                Assert.Empty(Shown(ui, "pcIstwert"));
                // After 14 ticks, pressureValues holds all 14 values, and the chart shows the last
                // two.
                ui.Get<Control>("pcIstwert").Width = 10;
                for (int i = 0; i < 14; i++) ui.Tick();
                List<decimal> all = ui.Get<List<decimal>>("pressureValues");
                Assert.Equal(all.Skip(12), Shown(ui, "pcIstwert"));
                // Moving the scroll bar to 0 stops the following; the next tick shows the first
                // two values, and the minimum follows the shown window.
                ui.Get<HScrollBar>("sbIstwerte").Value = 0;
                ui.Tick();
                Assert.Equal(all.Take(2), Shown(ui, "pcIstwert"));
                Assert.Equal(all.Take(2).Min().ToString(), ui.Get<TextBox>("tbMinP").Text);
                // scale 2: the chart, still scrolled to the start, shows every second value
                ui.Get<NumericUpDown>("numScalPres").Value = 2;
                ui.Tick();
                Assert.Equal(new[] { all[0], all[2] }, Shown(ui, "pcIstwert"));

                // derived readings that are not a number, from the first after clearing on: the pressure goes on
                t.SetValues("pressure_pa=1,2,3,4,5,6,7,8\npressureDiffFilter_rad=NaN\n");
                ui.Call("bIstwerteClear_Click");
                for (int i = 0; i < 8; i++) ui.Tick();
                // Readings whose derived value is NaN are dropped from derivedValues, while all 8
                // pressures are kept.
                Assert.Equal(8, ui.Get<List<decimal>>("pressureValues").Count);
                Assert.Empty(ui.Get<List<decimal>>("derivedValues"));
            }
        }

        [Fact]
        public void LogAddsALinePerIntervalSavesAndClears()
        {
            using (new Transmitter("pressure_pa=250\n"))
            using (var ui = new Ui())
            {
                ui.Connect();
                ListBox log = ui.Get<ListBox>("lbLog");
                ui.Get<NumericUpDown>("nudLogTime").Value = 2;
                ui.Get<CheckBox>("cbLogActive").Checked = true;
                for (int i = 0; i < 3; i++) ui.Tick();
                // With an interval of 2, lines come on the first and third ticks; two more ticks
                // add the third line.
                Assert.Equal(2, log.Items.Count);
                // Two whitespace-free fields for date and time, then the value and its unit,
                // separated by tabs.
                Assert.Matches(@"^\S+ \S+\t250\tPa$", (string)log.Items[1]);
                ui.Get<CheckBox>("cbLogComplete").Checked = true;
                ui.Tick();
                ui.Tick();
                Assert.Equal(3, log.Items.Count);
                // Complete logging appends further named values to the same line.
                Assert.Matches(@"\t250\tPa filtered\t0\tpDiffOffsetAvg\t250\tpDiff\t.*\t24000\tmV Versorgung\t", (string)log.Items[2]);

                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
                // Set before the call, because the save dialog opens inside bLogSave_Click and is
                // answered by Ui's timer.
                ui.AnswerFile("sfd", file);
                ui.Call("bLogSave_Click");
                Assert.Equal(log.Items.Cast<string>(), File.ReadAllLines(file));
                File.Delete(file);
                ui.Call("bLogClear_Click");
                Assert.Empty(log.Items);
            }
        }

        // Pulls the transmitter's cable for one tick (its port disappears) and plugs it in again.
        static void Replug(Ui ui)
        {
            // The port vanishes for that tick; the finally block puts the link back even if the
            // tick throws, so later ticks and Transmitter.Dispose find it.
            File.Move(Transmitter.Link, "/dev/p26s2-unplugged");
            try { ui.Tick(); }
            finally { File.Move("/dev/p26s2-unplugged", Transmitter.Link); }
        }

        static bool Press(Form f, string button, params string[] boxAndText)
        {
            // Pairs of control name and text are given first, then the button is clicked;
            // returning true stops Dialogs from cancelling the form.
            for (int i = 0; i < boxAndText.Length; i += 2)
                f.Controls[boxAndText[i]].Text = boxAndText[i + 1];
            ((Button)f.Controls[button]).PerformClick();
            return true;
        }

        [Fact]
        public void PasswordIsAskedOnConnectUntilRightOrReleasedAtTheDevice()
        {
            using (var t = new Transmitter("pressure_pa=250\n"))
            using (var ui = new Ui())
            {
                ui.Connect();
                ui.OnDialog = f => Press(f, "bOK", "tbPassword", "4321", "tbRepeat", "4321");
                ui.Call("bChangePassword_Click");
                CheckBox protection = ui.Get<CheckBox>("cPasswordProtection");
                protection.Checked = true;
                ui.Call("cPasswordProtection_CheckedChanged", protection, EventArgs.Empty);
                ui.Call("bSendSettings_Click");

                List<Form> asked = new List<Form>();
                // asked counts distinct forms: the first gets the wrong password 1111, and a
                // second form then gets 4321.
                ui.OnDialog = f =>
                {
                    if (!asked.Contains(f)) asked.Add(f);
                    return Press(f, "bOK", "tbPassword", asked.Count == 1 ? "1111" : "4321");
                };
                Replug(ui);
                ui.Tick();
                Assert.Equal("Passwort", asked.Single().Text);
                // The wrong password leaves pwEntered false; two more ticks bring the second
                // dialog, which is answered correctly.
                Assert.False(ui.Get<bool>("pwEntered"));
                ui.Tick();
                ui.Tick();
                Assert.Equal(2, asked.Count);
                Assert.True(ui.Get<bool>("pwEntered"));

                // "disable password": the device restarts and its key is pressed within the countdown
                ui.OnDialog = f =>
                {
                    // The key is set pressed before bDisablePW is clicked, so the next read sees
                    // it while the program waits for it.
                    t.SetValues("pressure_pa=250\nkeyState=1\n");
                    return Press(f, "bDisablePW");
                };
                Replug(ui);
                ui.Tick();
                Assert.True(ui.Get<bool>("pwEntered"));
                Assert.Equal("Der Passwortschutz wurde aufgehoben.", ui.Messages.Last());
                // resetCount=1 shows that the device was restarted once.
                Assert.Contains("resetCount=1", t.State);
            }
        }
    }
}
