/*
 * Runs xUnit tests on the settings tab of the main window, with a Transmitter object acting as the
 * device. Each test opens a Ui and a Transmitter in using blocks and calls Connect first. It then
 * types into controls or picks list entries, runs button handlers by name and calls Tick so the
 * periodic update runs. It checks control texts and colours, the message list,
 * Device.parameter.user and the values written to the transmitter's State text. Stored and Flag
 * read that text; texts shown in the window use the comma as decimal separator, while State holds
 * numbers with a point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace P26s2.Tests
{
    public class SettingsTests
    {
        // A value of the transmitter stand-in's state file, e.g. Stored(t, "saved.USER", "filterMs").
        static string Stored(Transmitter t, string section, string name)
        {
            return t.State.Split('\n').SkipWhile(l => l != "[" + section + "]").Skip(1)
                .TakeWhile(l => !l.StartsWith("[")).First(l => l.StartsWith(name + "=")).Substring(name.Length + 1);
        }

        /// <summary>
        /// Parses configFlagsUser as an unsigned 64-bit value so bits above 31 can be tested; for
        /// bit 35 the mask is 1UL &lt;&lt; 35 = 34359738368.
        /// </summary>
        static bool Flag(Transmitter t, int bit)
        {
            return (UInt64.Parse(Stored(t, "saved.USER", "configFlagsUser")) & (1UL << bit)) != 0;
        }

        /// <summary>
        /// Setting Text raises the box's TextChanged handlers at once, so the checks that follow
        /// see the form's reaction without a Tick.
        /// </summary>
        static void Enter(Ui ui, string textBox, string text)
        {
            ui.Get<TextBox>(textBox).Text = text;
        }

        [Fact]
        public void ReadSettingsShowsTheDeviceSetAgain()
        {
            using (var ui = new Ui())
            using (var t = new Transmitter())
            {
                ui.Connect();
                // Typing alone changes Device.parameter straight away, before anything is sent.
                Enter(ui, "tbFilter", "2000");
                Assert.Equal(2000u, Device.parameter.user.filterMs);

                // The device still holds 1000 because nothing was sent, so reading puts both the
                // field and the parameter back to 1000.
                ui.Call("bReadSettings_Click");
                Assert.Equal("1000", ui.Get<TextBox>("tbFilter").Text);
                Assert.Equal(1000u, Device.parameter.user.filterMs);
                Assert.Equal(new[] { Language.GetText("ParameterGelesenOK") }, ui.Messages);

                // With the transmitter gone, the same read has to end in the error message
                // instead.
                t.Dispose();
                ui.Call("bReadSettings_Click");
                Assert.Equal(Language.GetText("ParameterGelesenErr"), ui.Messages.Last());
            }
        }

        [Fact]
        public void MeasurementAndOutputSettingsAreSentAndSaved()
        {
            using (var ui = new Ui())
            using (var t = new Transmitter("pressure_pa=250\n"))
            {
                ui.Connect();
                ui.Tick();
                // The set read on connect passes every range check, so the send button is enabled
                // and not yet marked as holding unsent changes.
                Assert.True(ui.Get<Button>("bSendSettings").Enabled, "the set read on connect is correct and can be sent");
                Assert.NotEqual(Color.LightBlue, ui.Get<Button>("bSendSettings").BackColor);
                ui.Get<ComboBox>("cbUnitD").SelectedIndex = 2;
                ui.Tick();
                Assert.Equal("[mbar]", ui.Get<Label>("lbUScaleUpperUnit").Text);
                Assert.Equal("[mbar]", ui.Get<Label>("lbIScaleLowerUnit").Text);
                // 250 Pa at index 2 shows as 2,5, so the reading is divided by 100.
                Assert.Equal("2,5", ui.Get<TextBox>("tbCurrentPressureValue").Text);

                Enter(ui, "tbSpanCorrection", "1,5");
                Enter(ui, "tbFilter", "2000");
                ui.Get<CheckBox>("cbAutoNull").Checked = true;
                ui.Get<RadioButton>("rbUOut210").Checked = true;
                Enter(ui, "tbUScaleUpper", "8");
                ui.Get<RadioButton>("rbIOut420").Checked = true;
                Enter(ui, "tbIScaleUpper", "10");
                Enter(ui, "tbIScaleLower", "-2");
                ui.Tick();
                // LightBlue on the send button marks changes that are not yet sent.
                Assert.Equal(Color.LightBlue, ui.Get<Button>("bSendSettings").BackColor);

                ui.Call("bSendSettings_Click");
                Assert.Equal(Language.GetText("ParameterGeschriebenOK"), ui.Messages.Last());
                Assert.Equal("2", Stored(t, "saved.USER", "unit"));
                Assert.Equal("1.5", Stored(t, "saved.USER", "pDiffCorrection"));
                Assert.Equal("2000", Stored(t, "saved.USER", "filterMs"));
                // The checked auto-null box is expected to store this zero interval, not the value
                // typed anywhere.
                Assert.Equal("1800000", Stored(t, "saved.USER", "zeroMs"));
                Assert.Equal("8", Stored(t, "saved.USER", "scaleOutVoltage_Max"));
                Assert.Equal("10", Stored(t, "saved.USER", "scaleOutCurrent_Max"));
                Assert.Equal("-2", Stored(t, "saved.USER", "scaleOutCurrent_Min"));
                Assert.True(Flag(t, 35) && Flag(t, 31));

                // 2,5 mbar, 1,5 % span correction: 2,5375 mbar on 2..10 V over 0..8 mbar and on 4..20 mA over -2..10 mbar
                ui.Tick();
                // Voltage is 2 + 8 × 2,5375 / 8 = 4,5375, shown as 4,54; current is 4 + 16 ×
                // (2,5375 + 2) / 12 = 4 + 6,05 = 10,05.
                Assert.Equal("4,54", ui.Get<TextBox>("tbCurrentVoltage").Text);
                Assert.Equal("10,05", ui.Get<TextBox>("tbCurrentCurrent").Text);
            }
        }

        // An output scales its source in the unit in which its range is entered: absolute pressure in hPa, temperature in °F.
        [Fact]
        public void OutputsScaleAbsolutePressureAndTemperatureInTheShownUnits()
        {
            using (var ui = new Ui())
            using (new Transmitter("pressure_pa=250\ntemperature_C=20\n"))
            {
                ui.Connect();
                ui.Get<RadioButton>("rbRadVS").Checked = true;
                Input.Pick(ui, "cbPTComp", 2);
                ui.Get<ComboBox>("cbUnitTemp").SelectedIndex = (int)unitTemp.Fahrenheit;
                ui.Get<ComboBox>("cbUOutUnit").SelectedIndex = 3;
                Enter(ui, "tbUScaleUpper", "2000");
                // the voltage output's range is fixed for the absolute pressure; the current output keeps its choice
                Assert.False(ui.Get<GroupBox>("gbUOut0210").Visible);
                Assert.True(ui.Get<GroupBox>("gbIOut0420").Visible);
                ui.Call("bSendSettings_Click");
                ui.Tick();
                // 1013,25 hPa of 0..2000 hPa on 0..10 V; the current output stays on 250 Pa of 0..1000 Pa on 4..20 mA
                Assert.Equal("5,07", ui.Get<TextBox>("tbCurrentVoltage").Text);
                Assert.Equal("8", ui.Get<TextBox>("tbCurrentCurrent").Text);

                ui.Get<ComboBox>("cbUOutUnit").SelectedIndex = 2;
                Enter(ui, "tbUScaleUpper", "212");
                Enter(ui, "tbUScaleLower", "32");
                ui.Get<ComboBox>("cbIOutUnit").SelectedIndex = 2;
                Enter(ui, "tbIScaleUpper", "212");
                Enter(ui, "tbIScaleLower", "32");
                ui.Call("bSendSettings_Click");
                ui.Tick();
                // 68 °F of 32..212 °F; the current output on temperature keeps its 4..20 mA
                Assert.Equal("2", ui.Get<TextBox>("tbCurrentVoltage").Text);
                Assert.Equal("7,2", ui.Get<TextBox>("tbCurrentCurrent").Text);
                ui.Get<ComboBox>("cbUOutUnit").SelectedIndex = 0;
                // Moving the voltage output off the index 3 source shows its range choice again.
                Assert.True(ui.Get<GroupBox>("gbUOut0210").Visible);
            }
        }

        [Fact]
        public void RelaySettingsAreSentAndSaved()
        {
            using (var ui = new Ui())
            using (var t = new Transmitter())
            {
                ui.Connect();
                Enter(ui, "tbRelay1Value", "300");
                Enter(ui, "tbRelay1Hyster", "20");
                Enter(ui, "tbRelay1SwitchOn", "500");
                Enter(ui, "tbRelay1SwitchOff", "700");
                ui.Get<CheckBox>("cbRelay1Inverted").Checked = true;
                ui.Get<CheckBox>("cbRelay1FilterOn").Checked = true;
                ui.Get<CheckBox>("cbRelay1WarningSound").Checked = true;
                Enter(ui, "tbRelay1PulseDuration", "250");
                Enter(ui, "tbRelay1PulsePause", "400");
                ComboBox unit2 = ui.Get<ComboBox>("cbRelay2Unit");
                // The entry is found by its translated text, so this keeps working whatever
                // position the list gives it.
                unit2.SelectedIndex = unit2.Items.IndexOf(Language.GetText("ErrorOutput"));
                Enter(ui, "tbRelay2SwitchOn", "900");
                Enter(ui, "tbRelay2SwitchOff", "1100");
                Enter(ui, "tbRelay2PulseDuration", "150");
                Enter(ui, "tbRelay2PulsePause", "50");
                ui.Tick();

                ui.Call("bSendSettings_Click");
                Assert.Equal(Language.GetText("ParameterGeschriebenOK"), ui.Messages.Last());
                Assert.Equal("300", Stored(t, "saved.USER", "warnLevel_R1"));
                Assert.Equal("20", Stored(t, "saved.USER", "warnHyst_R1"));
                Assert.Equal("500", Stored(t, "saved.USER", "warnDelayOnMs_R1"));
                Assert.Equal("700", Stored(t, "saved.USER", "warnDelayOffMs_R1"));
                // Checking the warning sound is expected to store this sound length, although no
                // length is typed.
                Assert.Equal("30", Stored(t, "saved.USER", "warnSoundLength_R1"));
                Assert.Equal("250", Stored(t, "saved.USER", "lvzPulsOnDuration_MsRelay1"));
                Assert.Equal("400", Stored(t, "saved.USER", "lvzPulsMinOffDuration_MsRelay1"));
                Assert.True(Flag(t, 14) && Flag(t, 16));
                Assert.True(Flag(t, 23));
                // On the error output relay 2 stores this level although no value was entered for
                // it.
                Assert.Equal("0.5", Stored(t, "saved.USER", "warnLevel_R2"));
                Assert.Equal("900", Stored(t, "saved.USER", "warnDelayOnMs_R2"));
                Assert.Equal("1100", Stored(t, "saved.USER", "warnDelayOffMs_R2"));
                Assert.Equal("150", Stored(t, "saved.USER", "lvzPulsOnDuration_MsRelay2"));
                Assert.Equal("50", Stored(t, "saved.USER", "lvzPulsMinOffDuration_MsRelay2"));

                // relay 2 on the absolute pressure (with the dynamic PT compensation): read back with its values
                ui.Get<RadioButton>("rbRadVS").Checked = true;
                Input.Pick(ui, "cbPTComp", 2);
                unit2.SelectedIndex = unit2.Items.IndexOf(Language.GetText("AbsolutePressure"));
                Enter(ui, "tbRelay2Value", "950");
                Enter(ui, "tbRelay2Hyster", "10");
                ui.Call("bSendSettings_Click");
                Assert.True(Flag(t, 25));
                // Changing the field after sending and then reading must bring back 950, which
                // shows the value reached the device.
                Enter(ui, "tbRelay2Value", "123");
                ui.Call("bReadSettings_Click");
                Assert.Equal("950", ui.Get<TextBox>("tbRelay2Value").Text);
            }
        }

        [Fact]
        public void ReadDefaultSettingsUndoesTheSentSet()
        {
            using (var ui = new Ui())
            using (var t = new Transmitter())
            {
                ui.Connect();
                Enter(ui, "tbFilter", "2000");
                ui.Call("bSendSettings_Click");
                // Sending writes current.USER as well as saved.USER, which the earlier tests
                // check.
                Assert.Equal("2000", Stored(t, "current.USER", "filterMs"));

                ui.Call("bReadDefaultSettings_Click");
                Assert.Equal(Language.GetText("DefaultParameterGelesenOK"), ui.Messages.Last());
                // Reading the defaults changes the device's current set too, not only the window.
                Assert.Equal("1000", Stored(t, "current.USER", "filterMs"));
                Assert.Equal("1000", ui.Get<TextBox>("tbFilter").Text);
            }
        }

        [Fact]
        public void ZeroTakesThePresentPressureAsZero()
        {
            using (var ui = new Ui())
            using (var t = new Transmitter("pressure_pa=250\n"))
            {
                ui.Connect();
                ui.Tick();
                Assert.Equal("250", ui.Get<TextBox>("tbCurrentPressureValue").Text);

                ui.Call("bZero_Click");
                ui.Tick();
                Assert.Equal("0", ui.Get<TextBox>("tbCurrentPressureValue").Text);
                // Each zeroing is counted in the device's log section; one call gives a count of
                // 1.
                Assert.Equal("1", Stored(t, "current.LOG", "zeroCount"));
            }
        }

        // A value out of its range is marked red and listed as wrong, which holds back sending; a good one clears it.
        [Theory]
        [InlineData("tbFilter", "24", "25")]
        [InlineData("tbSpanCorrection", "5,1", "-5")]
        [InlineData("tbRelay1SwitchOn", "30001", "30000")]
        [InlineData("tbRelay2PulsePause", "-1", "0")]
        [InlineData("tbRelay1Value", "1200,1", "-1200")]
        [InlineData("tbFilter", "abc", "1000")]
        public void AValueOutOfRangeIsMarkedAndHoldsBackSending(string textBox, string wrong, string right)
        {
            using (var ui = new Ui())
            using (new Transmitter())
            {
                ui.Connect();
                TextBox tb = ui.Get<TextBox>(textBox);
                // The list is fetched once before the edits, so the later checks hold only as long
                // as the form keeps updating this same list object.
                List<string> errors = ui.Get<List<string>>("errorValues");
                tb.Text = wrong;
                ui.Tick();
                // "abc" fails the same way as a number out of range, so text that cannot be parsed
                // is marked like a wrong value.
                Assert.Equal(Color.Red, tb.BackColor);
                Assert.Contains(textBox, errors);
                Assert.False(ui.Get<Button>("bSendSettings").Enabled);

                // No Tick is needed here: clearing the mark and the list entry happens as the text
                // changes.
                tb.Text = right;
                Assert.NotEqual(Color.Red, tb.BackColor);
                Assert.DoesNotContain(textBox, errors);
            }
        }

        // The pressure unit scales what is shown and the range checks, and what goes back to the device is in Pa.
        [Theory]
        [InlineData(0, "250", "1200", "1200,1")]
        [InlineData(1, "0,25", "1,2", "1,21")]
        [InlineData(3, "0,0025", "0,012", "0,0121")]
        [InlineData(7, "0,03626", "0,174", "0,175")]
        public void PressureUnitScalesShownValuesAndLimits(int unit, string shown, string inRange, string outOfRange)
        {
            using (var ui = new Ui())
            using (new Transmitter("pressure_pa=250\n"))
            {
                ui.Connect();
                ui.Get<ComboBox>("cbUnitD").SelectedIndex = unit;
                ui.Tick();
                // 250 Pa shows as 0,25 at index 1 and 0,0025 at index 3, so the limit of 1200
                // becomes 1,2 and 0,012. At index 7, 0,03626 means about 6895 Pa per unit, so 1200
                // Pa gives the limit 0,174.
                Assert.Equal(shown, ui.Get<TextBox>("tbCurrentPressureValue").Text);
                // The unit only changes what is shown; this device parameter stays at 1000 in
                // every unit.
                Assert.Equal(1000f, Device.parameter.user.pDiffScale_19, 3);

                TextBox upper = ui.Get<TextBox>("tbUScaleUpper");
                Enter(ui, "tbUScaleLower", "0");
                upper.Text = outOfRange;
                Assert.Equal(Color.Red, upper.BackColor);
                upper.Text = inRange;
                Assert.NotEqual(Color.Red, upper.BackColor);
                // The parameter holds the number as typed in the chosen unit, read with the comma
                // as decimal separator.
                Assert.Equal(float.Parse(inRange, new CultureInfo("de-DE")), Device.parameter.user.scaleOutVoltage_Max);
            }
        }
    }
}
