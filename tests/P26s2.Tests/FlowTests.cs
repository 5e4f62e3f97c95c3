/*
 * The Input helpers give controls and dialogs the input a user would, reaching non-public handlers
 * and fields by reflection, and read values back from the Transmitter's State text. FlowTests uses
 * them to set flow mode, units, k factor, dead band, a linearisation table, PT compensation, the
 * temperature sensor and the totaliser in the main window. It checks the pressure-to-flow chart as
 * these settings change, then sends with bSendSettings_Click and compares the transmitter's
 * current user set. Edits stay in the window until sent, so each check of the transmitter comes
 * after a send.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Fertigungssoftware;
using Xunit;

namespace P26s2.Tests
{
    // A user's input to controls and dialogs that a plain property set does not reach, and the stand-in's stored values.
    static class Input
    {
        /// <summary>
        /// Non-public as well as public instance members, so that designer fields and click
        /// handlers are found whatever their access.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // Fills a dialog's text boxes and presses its OK button; true when the dialog takes the input.
        public static bool Ok(Form form, params string[] boxAndText)
        {
            // Arguments come in pairs of field name and text; the field must be a TextBox or the
            // cast throws.
            for (int i = 0; i < boxAndText.Length; i += 2)
                ((TextBox)form.GetType().GetField(boxAndText[i], Any).GetValue(form)).Text = boxAndText[i + 1];
            // OK is pressed by calling its handler directly; the form is never shown, and its
            // DialogResult tells whether the input was taken.
            form.GetType().GetMethod("bOK_Click", Any).Invoke(form, new object[] { null, EventArgs.Empty });
            return form.DialogResult == DialogResult.OK;
        }

        // Chooses an entry of a combo box as the user does, so its SelectionChangeCommitted handler runs.
        public static void Pick(Ui ui, string combo, int index)
        {
            ComboBox box = ui.Get<ComboBox>(combo);
            box.SelectedIndex = index;
            ui.Call(combo + "_SelectionChangeCommitted", box, EventArgs.Empty);
        }

        // Types a value into a grid cell as the user's keys do, once the window has handled what came before:
        // the cell made current, its edit begun, the text typed, the edit ended (as Tab or Enter does), then handled.
        public static void Type(DataGridView grid, int row, int column, string text)
        {
            Application.DoEvents();
            grid.CurrentCell = grid.Rows[row].Cells[column];
            grid.BeginEdit(true);
            grid.EditingControl.Text = text;
            grid.EndEdit();
            Application.DoEvents();
        }

        public static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", Any).Invoke(control, new object[] { EventArgs.Empty });
        }

        // A value of the stand-in's current user set.
        public static string User(Transmitter t, string name)
        {
            string[] lines = t.State.Split('\n');
            // Searches from the [current.USER] header onward for the first line starting with the
            // name and '='; a line dispLum=12 gives "12", and a missing name makes First throw,
            // failing the test.
            return lines.SkipWhile(l => l != "[current.USER]").First(l => l.StartsWith(name + "=")).Substring(name.Length + 1);
        }

        public static bool Flag(Transmitter t, int bit)
        {
            // configFlagsUser is parsed as a 64-bit value and tested with 1UL so that bits above
            // 31, such as 40 and 41, can be checked.
            return (UInt64.Parse(User(t, "configFlagsUser")) & (1UL << bit)) != 0;
        }
    }

    public class FlowTests
    {
        [Fact]
        public void FlowModeUnitKFactorTableAndChartReachTheTransmitter()
        {
            using (var t = new Transmitter("pressure_pa=250\n"))
            using (var ui = new Ui())
            {
                ui.Connect();
                // the mode picked, not sent: the live values show the transmitter's derived value from its own k = 1
                RadioButton volumeFlow = ui.Get<RadioButton>("rbRadVS");
                volumeFlow.Checked = true;
                ui.Tick();
                // With k = 1 the derived value is the square root of 250 Pa, 15.811, shown with a
                // decimal comma as 15,81.
                Assert.Equal("15,81", ui.Get<TextBox>("tbDerivedValue").Text);
                ui.Get<ComboBox>("cbUnitRad").SelectedIndex = 1;
                ui.Get<TextBox>("tbRadKFactor").Text = "2";
                Chart chart = ui.Get<Chart>("cRad");
                DataPointCollection points = chart.Series[0].Points;
                Assert.Equal(" [Pa]", chart.ChartAreas[0].AxisX.Title);
                Assert.Equal(" [m³/h]", chart.ChartAreas[0].AxisY.Title);
                // The chart spans about ±1200 Pa, and with k = 2 each point is 2·sign(x)·√|x|.
                Assert.InRange(points.First().XValue, -1200, -1190);
                Assert.InRange(points.Last().XValue, 1190, 1200);
                Assert.All(points, p => Assert.Equal(2 * Math.Sign(p.XValue) * Math.Sqrt(Math.Abs(p.XValue)), p.YValues[0], 2));
                // shown in mbar with a 10 % dead band (100 Pa, 1 mbar): zero inside it
                ui.Get<ComboBox>("cbUnitD").SelectedIndex = 2;
                ui.Get<TextBox>("tbSMU").Text = "10";
                // In mbar the curve keeps its shape: x mbar is 100·x Pa, and 2·√(100·x) = 20·√x.
                Assert.All(points, p => Assert.Equal(Math.Abs(p.XValue) <= 1 ? 0 : 20 * Math.Sign(p.XValue) * Math.Sqrt(Math.Abs(p.XValue)), p.YValues[0], 2));
                // Back to Pa and no dead band, so the following checks use plain Pa values.
                ui.Get<TextBox>("tbSMU").Text = "0";
                ui.Get<ComboBox>("cbUnitD").SelectedIndex = 0;

                // 100 Pa measured with 30 m³/h: k = 30 / sqrt(100); the main timer, which goes on while the dialog
                // is open, keeps the unsent edits
                ui.OnDialog = f =>
                {
                    ui.Tick();
                    return Input.Ok(f, "tbPressure", "100", "tbValue", "30");
                };
                ui.Call("btStaticPressure_Click");
                // The tick inside the dialog has not reset the unsent volume-flow choice.
                Assert.True(volumeFlow.Checked);
                Assert.Equal("3", ui.Get<TextBox>("tbRadKFactor").Text);
                Assert.Equal(3 * Math.Sqrt(points.Last().XValue), points.Last().YValues[0], 3);

                ui.Get<RadioButton>("rbRadList").Checked = true;
                // Three table points; row 1 is set to 500 Pa giving 60.
                ui.Get<NumericUpDown>("nudRadList").Value = 3;
                DataGridView grid = ui.Get<DataGridView>("dgvPTCList");
                Input.Type(grid, 1, 0, "500");
                Input.Type(grid, 1, 1, "60");
                // The curve runs through the table: up to 500 Pa the slope is 60/500 = 0.12, and
                // beyond it 0.08 per Pa is expected.
                Assert.All(points, p => Assert.Equal(p.XValue < 500 ? 0.12 * p.XValue : 60 + 0.08 * (p.XValue - 500), p.YValues[0], 2));
                // shown in mbar: the table, the axis and the curve go along
                ui.Get<ComboBox>("cbUnitD").SelectedIndex = 2;
                // 1200 Pa is 12 mbar, so the x axis now ends just below 12.
                Assert.InRange(points.Last().XValue, 11.9, 12);
                // Per mbar the slopes are a hundred times larger, 12 and 8, and the knee sits at 5
                // mbar.
                Assert.All(points, p => Assert.Equal(p.XValue < 5 ? 12 * p.XValue : 60 + 8 * (p.XValue - 5), p.YValues[0], 2));
                ui.Get<ComboBox>("cbUnitD").SelectedIndex = 0;

                ui.Call("bSendSettings_Click");
                Assert.True(Input.Flag(t, 5) && Input.Flag(t, 6));
                Assert.Equal("4097", Input.User(t, "unitRad"));
                Assert.Equal("3", Input.User(t, "kFactor"));
                Assert.Equal("3", Input.User(t, "radListValuesCnt"));
                Assert.Equal("500", Input.User(t, "pDiffScale_1"));
                Assert.Equal("60", Input.User(t, "radScale_1"));
                ui.Tick();
                // After sending, the 250 Pa now measured is mapped by the table rather than by k:
                // 0.12 × 250 = 30.
                Assert.Equal("30", ui.Get<TextBox>("tbDerivedValue").Text);
            }
        }

        [Fact]
        public void PtCompensationAndTemperatureSensorReachTheTransmitter()
        {
            using (var t = new Transmitter())
            using (var ui = new Ui())
            {
                ui.Connect();
                ui.Get<RadioButton>("rbRadVS").Checked = true;
                Assert.True(ui.Get<ComboBox>("cbPTComp").Visible);
                Input.Pick(ui, "cbPTComp", 1);
                // Typed as 950 and read back as 95000 in staticPtCompPressure_hPa.
                ui.Get<TextBox>("tbStaticPAbs").Text = "950";
                ui.Call("bSendSettings_Click");
                Assert.True(Input.Flag(t, 8) && !Input.Flag(t, 9));
                Assert.Equal("95000", Input.User(t, "staticPtCompPressure_hPa"));

                Input.Pick(ui, "cbPTComp", 2);
                Assert.False(ui.Get<TextBox>("tbStaticPAbs").Visible);
                ui.Get<ComboBox>("cbTempsensor").SelectedIndex = 1;
                // Typed with a decimal comma; the transmitter holds 1.5 with a point.
                ui.Get<TextBox>("tbTempOffset").Text = "1,5";
                ui.Get<ComboBox>("cbTempsensor").SelectedIndex = 3;
                Assert.False(ui.Get<TextBox>("tbTempOffset").Visible);
                ui.Get<TextBox>("tbPTCTempScalL").Text = "-20";
                ui.Get<TextBox>("tbPTCTempScalH").Text = "80";
                // Read back as 288.15, that is 15 plus 273.15, and the 1000 below as 100000.
                ui.Get<TextBox>("tbPTCNormT").Text = "15";
                ui.Get<TextBox>("tbPTCNormPAbs").Text = "1000";
                ui.Call("bSendSettings_Click");
                Assert.True(!Input.Flag(t, 8) && Input.Flag(t, 9));
                Assert.Equal(((int)TempSensor.mA4_20).ToString(), Input.User(t, "TempSensorType"));
                Assert.Equal("1.5", Input.User(t, "tempOffset"));
                Assert.Equal("-20", Input.User(t, "extTemperatureScale_0"));
                Assert.Equal("80", Input.User(t, "extTemperatureScale_20"));
                Assert.Equal("288.15", Input.User(t, "radNormT"));
                Assert.Equal("100000", Input.User(t, "radNormPAbs"));

                // a device with the static compensation only, whose set still asks for the dynamic one
                ui.Get<ComboBox>("cbParSelect").SelectedItem = "configFlags";
                // Clears bit 16 of the teach configFlags through the single parameter page, then
                // reads the settings back.
                ui.Get<TextBox>("tbParValue").Text = (Device.parameter.teach.configFlags & ~(1u << 16)).ToString();
                ui.Call("bParSend_Click");
                ui.Call("bReadSettings_Click");
                // The PT compensation box then offers two entries and keeps index 1 selected.
                Assert.Equal(new[] { 1, 2 }, new[] { ui.Get<ComboBox>("cbPTComp").SelectedIndex, ui.Get<ComboBox>("cbPTComp").Items.Count });
            }
        }

        [Fact]
        public void TotaliserSettingsReachTheTransmitterWhoseCountIsResetAndRestored()
        {
            using (var t = new Transmitter("pressure_pa=1000\n"))
            using (var ui = new Ui())
            {
                ui.Connect();
                ui.Get<RadioButton>("rbRadVS").Checked = true;
                ui.Get<CheckBox>("cbLVZ").Checked = true;
                Input.Pick(ui, "cbModeLVZ", 3);
                ui.Get<TextBox>("tbPulseLVZ").Text = "5";
                ui.Get<CheckBox>("cbFilterLVZ").Checked = true;
                ui.Call("bSendSettings_Click");
                Assert.True(Input.Flag(t, 40) && Input.Flag(t, 41));
                Assert.Equal("3", Input.User(t, "lvzMode"));
                Assert.Equal("5", Input.User(t, "lvzPulsStep"));

                // Gives the transmitter time to count flow at 1000 Pa before the totaliser is
                // read.
                Thread.Sleep(300);
                Assert.True(Device.ReadLVZData());
                double counted = Device.lvzData.flowSum;
                Assert.True(counted > 0);
                ui.Call("btResetLVZ_Click");
                Device.ReadLVZData();
                // After the reset the old sum holds at least what was counted and the running sum
                // has started again below it; restoring brings the count back.
                Assert.True(Device.lvzData.flowSum_old >= counted && Device.lvzData.flowSum < counted);
                ui.Call("btRestoreLVZ_Click");
                Device.ReadLVZData();
                Assert.True(Device.lvzData.flowSum >= counted);
                // The last two messages must be the two Language texts below, in the order of the
                // reset and the restore.
                Assert.Equal(new[] { Language.GetText("LVZZeroErfolgreich"), Language.GetText("LVZStoreErfolgreich") }, ui.Messages.Skip(ui.Messages.Count - 2));
            }
        }

        [Theory]
        [InlineData("", null)]
        [InlineData("abc", null)]
        [InlineData("0", null)]
        [InlineData("1", 3f)]
        public void DynamicPressureDialogTakesOnlyAPositivePressureInTheShownUnit(string pressure, float? k)
        {
            // shown unit mbar (0.01 per Pa): 1 mbar = 100 Pa, so 30 gives k = 30 / sqrt(100)
            using (var form = new fDynamicPressure("", "", "", "", 0.01))
            {
                // Only a positive number is taken; empty, letters and zero are refused and leave
                // kFactor at 0.
                Assert.Equal(k != null, Input.Ok(form, "tbPressure", pressure, "tbValue", "30"));
                Assert.Equal(k ?? 0f, form.kFactor, 4);
            }
        }
    }
}
