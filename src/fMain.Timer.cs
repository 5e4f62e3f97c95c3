/*
 * Runs the main form's periodic device polling and its text localization. timer1_Tick is the
 * heartbeat: it turns itself off, detects USB connect and disconnect edges, and on each connected
 * tick reads values and status from Device. It then updates the chart, statistics, field
 * visibility, relay icons and an optional log, and finally turns itself back on. RefreshObjects
 * and RefreshTSMI walk the control and menu trees and replace texts with lookups from Language,
 * keeping the old text when a lookup is empty. RefreshParameterList, RefreshActValuesList and
 * cbParSelect_SelectedIndexChanged use reflection over Device's parameter and value objects to
 * show "Name: value" lines. The ScaleToUser helpers convert raw values to user units and pick a
 * rounding precision from the configured range.
 */
using System;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using Fertigungssoftware;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Management;

namespace P26s2
{
	public partial class fMain : Form
	{
        /// <summary>
        /// Walks cont's children recursively and sets each text from Language.GetText, keyed by the
        /// control's Name; an empty lookup leaves the current text. The if/else order matters:
        /// TabPage derives from Panel, so it must be tested before Panel, or tab captions would
        /// never be translated. Every visited child, whatever its type, gets its tooltip set at the
        /// end of the loop body.
        /// </summary>
        private void RefreshObjects(Control cont)
        {
            // These are shared across loop iterations; the ComboBox and DataGridView branches
            // reset index to 0 before they use it.
            int selIndex = 0;
            int index = 0;
            string newText = "";
            
            // SuspendLayout is called on the form, not on cont, so each recursive call adds one
            // more suspend level. Layout runs again only when the outermost call's ResumeLayout
            // brings the count back to zero.
            this.SuspendLayout();

            foreach (Control control in cont.Controls)
            {
                if (control is GroupBox)
                {
                    newText = Language.GetText(control.Name);
                    if (newText != "")
                        ((GroupBox)control).Text = newText;

                    // A group box gets its own caption translated first, and then its children are
                    // visited.
                    RefreshObjects(control);
                }
                else if (control is TabControl)
                {
                    // A TabControl has no caption here; only its pages are visited, and they are
                    // handled by the TabPage branch.
                    RefreshObjects(control);
                }
                else if (control is TabPage)
                {
                    newText = Language.GetText(control.Name);
                    if (newText != "")
                        ((TabPage)control).Text = newText;
                    RefreshObjects(control);
                }
                else if(control is Panel)
                {
                    RefreshObjects(control);
                }
                else if(control is StatusStrip)
                {
                    // The foreach casts each item to ToolStripStatusLabel, so every item in the
                    // strip must be of that type or the cast throws.
                    foreach(ToolStripStatusLabel item in ((StatusStrip)control).Items)
                    {
                        newText = Language.GetText(item.Name);
                        if (newText != "")
                            item.Text = newText;
                    }
                }
                else if (control is CheckBox)
                {
                    newText = Language.GetText(control.Name);
                    if (newText != "")
                        ((CheckBox)control).Text = newText;
                }
                else if (control is RadioButton)
                {
                    newText = Language.GetText(control.Name);
                    if (newText != "")
                        ((RadioButton)control).Text = newText;
                }
                else if (control is TextBox)
                {
                    newText = Language.GetText(control.Name);
                    if (newText != "")
                        ((TextBox)control).Text = newText;
                }
                else if (control is Label)
                {
                    newText = Language.GetText(control.Name);

                    if (newText != "")
                    {
                        ((Label)control).Text = newText;
                    }
                }
                else if (control is ComboBox && control != cbRelay1Unit && control != cbRelay2Unit)
                {
                    // Item lists come from numbered keys Name_0, Name_1, and so on, and end at the
                    // first empty lookup. The two relay unit boxes are excluded here and handled
                    // by RefreshRelayUnit below.
                    index = 0;

                    newText = Language.GetText(control.Name + "_" + index.ToString());
                    if (newText != "")
                    {
                        int cnt = 0;
                        // An empty box receives every numbered entry and then selects item 0. A
                        // box that already has items keeps its size: with 3 items and 5 keys, only
                        // keys _0 to _2 are loaded again, and the earlier selection is restored.
                        if(((ComboBox)control).Items.Count == 0)
                        {
                            selIndex = 0;
                            ((ComboBox)control).Items.Clear();
                            while (newText != "")
                            {
                                ((ComboBox)control).Items.Add(newText);
                                index++;
                                newText = Language.GetText(control.Name + "_" + index.ToString());
                            }
                        }
                        else
                        {
                            // Items.Clear resets the selection, so the index is saved before
                            // clearing.
                            selIndex = ((ComboBox)control).SelectedIndex;
                            cnt = ((ComboBox)control).Items.Count;
                            ((ComboBox)control).Items.Clear();
                            // cnt-- compares before it decrements, so with cnt 3 the test sees 3,
                            // 2 and 1 and adds at most three items.
                            while (newText != "" && cnt-- > 0)
                            {
                                ((ComboBox)control).Items.Add(newText);
                                index++;
                                newText = Language.GetText(control.Name + "_" + index.ToString());
                            }
                        }
                        
                        ((ComboBox)control).SelectedIndex = selIndex;
                    }
                }
                else if (control is ComboBox && (control == cbRelay1Unit || control == cbRelay2Unit))
                {
                    // The relay unit boxes are passed to RefreshRelayUnit with true instead of
                    // being filled from numbered keys.
                    RefreshRelayUnit(control, true);
                }
                else if (control is Button)
                {
                    newText = Language.GetText(control.Name);
                    if (newText != "")
                        ((Button)control).Text = newText;
                }
                else if (control is MenuStrip)
                {
                    // Every top-level item must be a ToolStripMenuItem because of the foreach
                    // cast; each item's submenus are then handled by RefreshTSMI.
                    foreach (ToolStripMenuItem item in ((MenuStrip)control).Items)
                    {
                        newText = Language.GetText(item.Name);
                        if (newText != "")
                            item.Text = newText;

                        RefreshTSMI(item);                        
                    }
                }
                                    
                else if (control is SplitContainer)
                {
                    // A SplitContainer's children are its two splitter panels. Each panel is
                    // passed in as a container, so the panels' children are translated, but the
                    // panels themselves get no tooltip from this loop.
                    foreach (Control splitCont in control.Controls)
                        RefreshObjects(splitCont);
                }
                else if (control is DataGridView)
                {
                    // Column headers come from keys Name_0, Name_1, and so on, and rename the
                    // columns of the bound DataTable. DataSource must therefore be a DataTable
                    // with at least as many columns as there are keys. A grid without a data
                    // source is left unchanged.
                    index = 0;
                    newText = Language.GetText(control.Name + "_" + index.ToString());

                    if(newText != "")
                    {
                        while (newText != "")
                        {
                            if (((DataGridView)control).DataSource == null)
                                break;
                            
                            ((DataTable)((DataGridView)control).DataSource).Columns[index].ColumnName = Language.GetText(control.Name + "_" + index.ToString());

                            index++;
                            newText = Language.GetText(control.Name + "_" + index.ToString());
                        }
                    }
                }

                // This runs for every child, including types that match no branch above.
                toolTip1.SetToolTip(control, Language.GetTooltip(control));
            }
            this.ResumeLayout();
        }
        /// <summary>
        /// Translates drop-down items depth first. The foreach cast requires every sub-item at
        /// every level to be a ToolStripMenuItem.
        /// </summary>
        private void RefreshTSMI(ToolStripMenuItem TSMI)
        {
            string newText = "";
            if (TSMI.DropDownItems.Count > 0)
            {
                foreach (ToolStripMenuItem subItem in TSMI.DropDownItems)
                {
                    newText = Language.GetText(subItem.Name);
                    if (newText != "")
                        subItem.Text = newText;
                    RefreshTSMI(subItem);
                }
            }
        }
        
        /// <summary>
        /// Rebuilds lbParList and cbParSelect by reflection over Device.parameter. Each public
        /// field forms a group, and the public properties of its value are listed as "Name: value";
        /// the combo box gets only the property names, in the same order. Field and property values
        /// must be non-null, because GetType and ToString are called on them.
        /// </summary>
        private void RefreshParameterList()
        {
            lbParList.Items.Clear();
            cbParSelect.Items.Clear();
            
            Type paraType = Device.parameter.GetType();
            
            FieldInfo[] fieldInfos = paraType.GetFields();
            foreach(FieldInfo f in fieldInfos)
            {
                // The dashed lines frame the field name as a group header in the list.
                lbParList.Items.Add("---------------------------");
                lbParList.Items.Add(f.Name);
                lbParList.Items.Add("---------------------------");

                // The runtime type of the field's value is used, so the properties of a derived
                // type are listed too.
                Type cl = f.GetValue(Device.parameter).GetType();
                PropertyInfo[] info = cl.GetProperties();
                
                foreach (var prop in info)
                {
                    lbParList.Items.Add(prop.Name + ": " + prop.GetValue(f.GetValue(Device.parameter)).ToString());
                    cbParSelect.Items.Add(prop.Name);
                }
            }
        }

        /// <summary>
        /// Fills the four diagnostic list boxes with every public property of actualValues,
        /// actualInternalValues, P26Status and lvzData. It only shows what the last Device.Read
        /// calls stored; timer1_Tick calls it after those reads on each connected tick.
        /// </summary>
        private void RefreshActValuesList()
        {
            //works for all actual values parameters
            lbActValues.Items.Clear();

            Type t = Device.actualValues.GetType();
            PropertyInfo[] info = t.GetProperties();
            foreach (var prop in info)
            {
                lbActValues.Items.Add(prop.Name + ": " + prop.GetValue(Device.actualValues).ToString());
            }

            //works for all actual internal values parameters
            lbActInternalValues.Items.Clear();

            Type t2 = Device.actualInternalValues.GetType();
            PropertyInfo[] info2 = t2.GetProperties();
            foreach (var prop in info2)
            {
                lbActInternalValues.Items.Add(prop.Name + ": " + prop.GetValue(Device.actualInternalValues).ToString());
            }

            //works for all P26 status parameters
            lbStatus.Items.Clear();

            Type t3 = Device.P26Status.GetType();
            PropertyInfo[] info3 = t3.GetProperties();
            foreach (var prop in info3)
            {
                lbStatus.Items.Add(prop.Name + ": " + prop.GetValue(Device.P26Status).ToString());
            }

            tbKeyState.Text = Device.KeyState.ToString();

            //works for all lvz data parameters
            lbLvzData.Items.Clear();

            Type t4 = Device.lvzData.GetType();
            PropertyInfo[] info4 = t4.GetProperties();
            foreach (var prop in info4)
            {
                lbLvzData.Items.Add(prop.Name + ": " + prop.GetValue(Device.lvzData).ToString());
            }

            // Mirrors the bits of the status word into the checkboxes of clbStatus.
            SetChkLstBox(ref clbStatus, Device.P26Status.status);
        }

        /// <summary>
        /// Shows the password dialog and returns the entered number, or 0 when the dialog is not
        /// closed with OK. If the user picks the disable option, the device is reset and the method
        /// waits up to 10 s for USB to return. It then polls status once a second for up to 30 s,
        /// and disablePWSelected comes back true only if bit 26 of the status word is seen set. All
        /// waiting happens on the calling thread with Thread.Sleep.
        /// </summary>
        public UInt32 QueryPassword(bool enablePasswordDisable, ref bool disablePWSelected)
        {
            // Cleared first so that every path without a device confirmation leaves it false.
            disablePWSelected = false;
            fPasswordEntry pwForm = new fPasswordEntry(Language.GetText("PasswordHeader"), Language.GetText("OKButtonText"), Language.GetText("PasswordText"), Language.GetText("DisablePWButtonText"), Language.GetText("ResetPWHint"), true);

            UInt32 password = 0;
            if(pwForm.ShowDialog(this) == DialogResult.OK)
            {
                disablePWSelected = pwForm.disablePWSelected;
                if (disablePWSelected)
                {
                    // The dialog's choice alone is not enough: the flag is cleared again here and
                    // is set below only after the device reports bit 26.
                    disablePWSelected = false;
                    fDisayblePasswordActive disPwForm = new fDisayblePasswordActive("", Language.GetText("DisablePWButtonActive"));
                    disPwForm.StartPosition = FormStartPosition.Manual;
                    // Centers the countdown form over this form; StartPosition.Manual is needed
                    // for Location to take effect.
                    disPwForm.Location = new Point(this.Location.X + (this.Width - disPwForm.Width) / 2, this.Location.Y + (this.Height - disPwForm.Height) / 2);
                    Device.reset();

                    for (DateTime until = DateTime.Now.AddSeconds(10); !Device.UsbDeviceConnected() && DateTime.Now < until; ) System.Threading.Thread.Sleep(100); // wait until usb connection is confirmed, for up to 10 s

                    disPwForm.update(30);
                    disPwForm.Show();

                    // count runs from 30 down to 1, and status is read before each wait, so a
                    // confirmation on the first read ends the loop at once. If none of the 30
                    // reads shows the bit, the flag stays false and the password entered is still
                    // returned.
                    for (int count = 30; count > 0; count--)
                    {
                        Device.ReadStatus();

                        if (Device.BitIsSet_int64(26, Device.P26Status.status))
                        {
                            disablePWSelected = true;
                            break;
                        }

                        disPwForm.update(count);
                        System.Threading.Thread.Sleep(1000);
                    }

                    disPwForm.Dispose();
                }

                // The password is converted even when disabling was chosen; the caller decides
                // which result unlocks.
                password = Convert.ToUInt32(pwForm.password);
            }
            pwForm.Dispose();

            return password;
        }

        /// <summary>
        /// Returns the population standard deviation, dividing by Count rather than Count - 1,
        /// rounded to 4 places. For 1, 2, 3 the average is 2, the squared differences sum to 2, 2 /
        /// 3 = 0.6667, and its square root is 0.8165. values must not be empty, because Average
        /// throws on an empty sequence.
        /// </summary>
        private double standardDeviation(List<decimal> values)
        {
            double average = (double)values.Average();
            double sumOfSquaredAverageDifferences = values.Sum(p => Math.Pow((double) p - average, 2));
            return Math.Round( Math.Sqrt(sumOfSquaredAverageDifferences / values.Count), 4);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            //disable timer so the following code won't be called multiple times before the code finishes
            timer1.Enabled = false;

            // Connection is sampled once, so every check below in this tick sees the same state.
            bool connect = Device.UsbDeviceConnected();

            // Rising edge: the previous tick had no connection and this one has. With the refresh
            // option checked, the history is cleared and device data and the whole UI are
            // reloaded.
            if (!connectionActive & connect && cbRefreshOnConnect.Checked)
            {
                bIstwerteClear_Click(null, null);
                getDeviceData();
                refreshAll();
            }
            if(connectionActive && !connect)
            {
                // Falling edge: device data is marked absent, the stored ranges become NaN, and
                // pwEntered is reset so the next connection asks for the password again.
                deviceDataPresent = false;
                Language.RangeD = float.NaN;
                Language.RangeRadMin = float.NaN;
                Language.RangeRadMax = float.NaN;
                pwEntered = false;
                refreshAll();
            }

            // This must be stored after both edge checks; updating it earlier would hide the edges
            // from them.
            connectionActive = connect;

            bZero.Visible = connect;
            bReadSettings.Enabled = connect;
            bReadDefaultSettings.Visible = connect;
            // Sending is allowed only while errorValues holds no validation errors.
            bSendSettings.Enabled = connect && errorValues.Count == 0;
            btUpdateFirmware.Enabled = connect && cbConfirmWarning.Checked;

            // Highlights the send button while local settings differ from the last known device
            // settings and no errors are pending.
            if((!Device.device_parameter.Equals(Device.parameter) && errorValues.Count == 0) && connect)
            {
                bSendSettings.BackColor = Color.LightBlue;
            }
            else
            {
                bSendSettings.BackColor = SystemColors.Window;
            }

            if (connect)
            {
                Device.ReadActualValues();
                Device.ReadStatus();

                // 2 << 7 is 0x100, bit 8 of the status word. When set, the form switches to tab
                // index 1 and locks every settings input.
                if ((Device.P26Status.status & (2 << 7)) != 0)
                {
                    tcMain.SelectedIndex = 1;
                    //disable all input options when bootloader is detected. User is forced to perform firmware update
                    gbDeviceSettings.Enabled = false;
                    gbDisplaySettings.Enabled = false;
                    tcMain.TabPages[0].Enabled = false;
                    lMandatoryUpdate.Visible = true;
                    warningImage.Visible = true;
                }
                else
                {
                    //settings were disabled for the bootloader, not by a dialog holding the window (Mono disables the window then)
                    if (!gbDeviceSettings.Enabled && this.Enabled)
                    {
                        // Reaching this line means the settings group was locked on an earlier
                        // tick while the window itself is enabled, so device data and the UI are
                        // loaded again once before the lock is lifted below.
                        getDeviceData();

                        refreshAll();

                        //read sensor values again to make sure that current values are used (in the case that the sensor for e.g. LVZ was not active when the sensor data was aquired)
                        Device.ReadActualValues();
                        Device.ReadStatus();
                    }
                    gbDeviceSettings.Enabled = true;
                    gbDisplaySettings.Enabled = true;
                    tcMain.TabPages[0].Enabled = true;
                    lMandatoryUpdate.Visible = false;
                    warningImage.Visible = false;
                }

                // Either bit 32 or bit 33 shows both the current and the voltage warning icons
                // together.
                if((Device.P26Status.status & (0x1UL << 32)) != 0x00 || (Device.P26Status.status & (0x1UL << 33)) != 0x00)
                {
                    pbWarningCurrent.Visible = true;
                    pbWarningVoltage.Visible = true;
                }
                else
                {
                    pbWarningCurrent.Visible = false;
                    pbWarningVoltage.Visible = false;
                }

                // The password is asked once per connection, and only when the protection bit is
                // set in the user flags. pwEntered then stays true until a disconnect resets it.
                // Either a matching password or a device-confirmed disable unlocks the form.
                if(!this.pwEntered && (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.protection) != 0)
                {
                    bool disPW = false;
                    if(this.QueryPassword(Device.BitIsSet_int64(26, Device.P26Status.status), ref disPW) == Device.parameter.user.password)
                    {
                        this.pwEntered = true;
                    }
                    if(disPW)
                    {
                        this.pwEntered = true;
                        MessageBox.Show(Language.GetText("PasswortDeaktiviert"));
                    }
                }
                
                pcIstwert.SetUnit(cbUnitD.Text);

                // This is the number of chart points that fit in the chart's width; for example, a
                // width of 600 with a spacing of 3 gives 200.
                int scrollCharWidth = pcIstwert.Width / pcIstwert.valueSpacing;
                int scalPres = Convert.ToInt32(numScalPres.Value);

                // One new filtered pressure sample is added on each connected tick, in user units
                // and rounded by ScaleToUserD.
                pressureValues.Add(Convert.ToDecimal(ScaleToUserD((double)Device.actualValues.pressureDiffFilter_pa, true)));

                bool fixedMax = false;
                // A WinForms scrollbar can only reach Maximum + 1 - LargeChange, so this detects a
                // view scrolled fully to the right. That view then keeps following the newest
                // values.
                if (sbIstwerte.Value >= sbIstwerte.Maximum + 1 - sbIstwerte.LargeChange) fixedMax = true;

                sbIstwerte.Minimum = 0;
                // With 200 visible points, a step of 2 and 500 stored values there are 250 chart
                // points, so Maximum becomes 50.
                sbIstwerte.Maximum = Math.Max(0, (pressureValues.Count / scalPres) - scrollCharWidth);

                if (fixedMax) sbIstwerte.Value = sbIstwerte.Maximum;


                pcIstwert.Clear();
                int startIndex = 0;
                int visibleValues = pressureValues.Count;

                // Until the points exceed the chart width, everything is drawn from index 0. After
                // that the window starts at Value * scalPres and covers scrollCharWidth * scalPres
                // raw values: Value 50 with a step of 2 gives start 100 and 400 values, ending at
                // index 499.
                if(pressureValues.Count / scalPres > scrollCharWidth)
                {
                    startIndex = sbIstwerte.Value * scalPres;
                    visibleValues = (pcIstwert.Width/ pcIstwert.valueSpacing) * scalPres;
                }

                // Steps by the scale factor, so only every scalPres-th raw sample in the window is
                // drawn.
                for(int j = startIndex; j < pressureValues.Count && j < startIndex + visibleValues; j += Convert.ToInt32(numScalPres.Value))
                {
                    pcIstwert.ChartAppend(pressureValues[j]);
                }
                pcIstwert.Invalidate();

                // The statistics cover every raw value in the visible window, not only the points
                // that are drawn.
                List<decimal> vals = pressureValues.GetRange(startIndex, Math.Min(visibleValues, pressureValues.Count - startIndex));
                tbMinP.Text = vals.Min().ToString();
                tbMaxP.Text = vals.Max().ToString();
                var orderedVals = vals.OrderBy(p => p);
                // For an even count such as 4, the elements at indices 2 and 1 are averaged; for
                // 5, both indices are 2. With two values or fewer, the median text keeps its
                // previous content.
                if (vals.Count > 2)
                {
                    tbMedianP.Text = ((orderedVals.ElementAt(vals.Count / 2) + orderedVals.ElementAt((vals.Count - 1) / 2)) / 2).ToString();
                }
                tbAvgP.Text = Math.Round(vals.Average(), 4).ToString();

                tbStdDevP.Text = this.standardDeviation(vals).ToString();
                lIstDFilter.Text = ScaleToUserD((double)Device.actualValues.pressureDiffFilter_pa, true).ToString() + " " + cbUnitD.Text;
                tbCurrentPressureValue.Text = ScaleToUserD((double)Device.actualValues.pressureDiffFilter_pa, true).ToString();
                // Bit 5 of the user flags turns on the derived-value display, chart and
                // statistics.
                if ((Device.parameter.user.configFlagsUser & (0x01 << 5)) == (0x01 << 5))
                {
                    tbDerivedValue.Text = ScaleToUserRad(Device.actualValues.pressureDiffFilter_rad, true).ToString();
                    pcIstwertRad.SetUnit(cbUnitRad.Text);
                    // NaN samples are not stored, so derivedValues can be shorter than
                    // pressureValues even though the pressure window's startIndex and
                    // visibleValues are reused for it.
                    if(!float.IsNaN(Device.actualValues.pressureDiffFilter_rad))
                    {
                        derivedValues.Add(Convert.ToDecimal(ScaleToUserRad(Device.actualValues.pressureDiffFilter_rad, true)));
                        lIstRadFilter.Text = ScaleToUserRad(Device.actualValues.pressureDiffFilter_rad, true).ToString() + " " + Language.GetScaleUnitName(scaleType.RadOut, true);
                    }

                    pcIstwertRad.Clear();
                    for (int j = startIndex; j < derivedValues.Count && j < startIndex + visibleValues; j += Convert.ToInt32(numScalPres.Value))
                    {
                        pcIstwertRad.ChartAppend(derivedValues[j]);
                    }
                    pcIstwertRad.Invalidate();

                    //derived values can be fewer than pressure values (none while not a number, none before the flag was set)
                    List<decimal> valsDer = derivedValues.GetRange(Math.Min(startIndex, derivedValues.Count), Math.Max(0, Math.Min(visibleValues, derivedValues.Count - startIndex)));
                    if (valsDer.Count > 0)
                    {
                        tbMinDer.Text = valsDer.Min().ToString();
                        tbMaxDer.Text = valsDer.Max().ToString();
                        orderedVals = valsDer.OrderBy(p => p);
                        if (valsDer.Count > 2)
                        {
                            tbMedianDer.Text = ((orderedVals.ElementAt(valsDer.Count / 2) + orderedVals.ElementAt((valsDer.Count - 1) / 2)) / 2).ToString();
                        }
                        tbAvgDer.Text = Math.Round(valsDer.Average(), 4).ToString();

                        tbStdDevDer.Text = this.standardDeviation(valsDer).ToString();
                    }


                    // Bit 9 shows both absolute pressure and external temperature; bit 8 alone
                    // shows only the temperature. Pressure is converted from Pa to hPa, so 101325
                    // Pa becomes 1013.25 and Convert.ToInt32 gives 1013.
                    if((Device.parameter.user.configFlagsUser & (0x01 << 9)) == (0x01 << 9))
                    {
                        lIstPAbsFilter.Text = (Convert.ToInt32(Device.actualValues.pressureAbsFilter_pa / 100)).ToString() + " hPa";
                        lIstTempExt.Text = Math.Round(Device.actualValues.temperatureExt_C, 1).ToString() + " °C";
                    } else if ((Device.parameter.user.configFlagsUser & (0x01 << 8)) == (0x01 << 8))
                        lIstTempExt.Text = Math.Round(Device.actualValues.temperatureExt_C, 1).ToString() + " °C";
                }
                else
                {
                    // Only the text is cleared; the derived chart and its statistics keep their
                    // last content while bit 5 is off.
                    tbDerivedValue.Text = "";
                }

                if((Device.parameter.user.configFlagsUser & (0x01UL << 34)) == (0x01UL << 34))
                {
                    tbCurrentVoltage.Visible = true;
                    lbVoltage.Visible = true;
                    lbUnitV.Visible = true;
                    tbCurrentVoltage.Text = Math.Round(Device.actualValues.UOut_V, 2).ToString();
                }
                else
                {
                    tbCurrentVoltage.Visible = false;
                    lbVoltage.Visible = false;
                    lbUnitV.Visible = false;
                    tbCurrentVoltage.Text = "";
                }

                if ((Device.parameter.user.configFlagsUser & (0x01UL << 30)) == (0x01UL << 30))
                {
                    tbCurrentCurrent.Visible = true;
                    lbCurrent.Visible = true;
                    lUnitCurrent.Visible = true;
                    tbCurrentCurrent.Text = Math.Round(Device.actualValues.IOut_mA, 2).ToString();
                }
                else
                {
                    tbCurrentCurrent.Visible = false;
                    lbCurrent.Visible = false;
                    lUnitCurrent.Visible = false;
                    tbCurrentCurrent.Text = "";
                }

                // After removing the double negation, this reads (bit 5 and bit 9) or bit 8.
                if(!((Device.parameter.user.configFlagsUser & (0x01 << 5)) != (0x01 << 5) || (Device.parameter.user.configFlagsUser & (0x01 << 9)) != (0x01 << 9)) || (((Device.parameter.user.configFlagsUser & (0x01 << 8)) == (0x01 << 8))))
                {
                    tbTemperature.Visible = true;
                    lbTemperature.Visible = true;
                    lbUnitTemperature.Visible = true;
                    tbTemperature.Text = ScaleToUserTemp(Device.actualValues.temperatureExt_C_Filter, true).ToString();
                }
                else
                {
                    tbTemperature.Visible = false;
                    lbTemperature.Visible = false;
                    lbUnitTemperature.Visible = false;
                    tbTemperature.Text = "";
                }

                if ((Device.parameter.user.configFlagsUser & (0x01 << 5)) == (0x01 << 5) && (Device.parameter.user.configFlagsUser & (0x01 << 9)) == (0x01 << 9))
                {
                    tbAbsPressure.Visible = true;
                    lbAbsPressure.Visible = true;
                    lUnitAbsPressure.Visible = true;
                    // 101325 Pa is shown as 1013.25.
                    tbAbsPressure.Text = Math.Round((Device.actualValues.pressureAbsFilter_pa / 100), 2).ToString();
                }
                else
                {
                    tbAbsPressure.Visible = false;
                    lbAbsPressure.Visible = false;
                    lUnitAbsPressure.Visible = false;
                    tbAbsPressure.Text = "";
                }

                // Bit 12 of the user flags enables the relay 1 display, and status bit 53 selects
                // the on or off icon. Relay 2 below follows the same pattern with bits 13 and 54.
                if ((Device.parameter.user.configFlagsUser & (0x01UL << 12)) == (0x01UL << 12))
                {
                    lbRelay1State.Visible = true;

                    if((Device.P26Status.status & (0x01UL << 53)) != 0)
                    {
                        pbRelay1On.Visible = true;
                        pbRelay1Off.Visible = false;
                    }
                    else
                    {
                        pbRelay1On.Visible = false;
                        pbRelay1Off.Visible = true;
                    }
                }
                else
                {
                    pbRelay1Off.Visible = false;
                    pbRelay1On.Visible = false;
                    lbRelay1State.Visible = false;
                }

                if ((Device.parameter.user.configFlagsUser & (0x01UL << 13)) == (0x01UL << 13))
                {
                    lbRelay2State.Visible = true;

                    if ((Device.P26Status.status & (0x01UL << 54)) != 0)
                    {
                        pbRelay2On.Visible = true;
                        pbRelay2Off.Visible = false;
                    }
                    else
                    {
                        pbRelay2On.Visible = false;
                        pbRelay2Off.Visible = true;
                    }
                }
                else
                {
                    pbRelay2Off.Visible = false;
                    pbRelay2On.Visible = false;
                    lbRelay2State.Visible = false;
                }

                // These reads come after the display updates above. Their results feed the LVZ
                // fields, RefreshActValuesList and the log entries below.
                Device.ReadActualInternalValues();
				Device.ReadLVZData();

                if((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.LVZ) != 0)
                {
                    // Minutes are added as fractions of an hour: 12 h and 30 min show as 12.5.
                    double opHours = Device.lvzData.operatingTime_hours;
                    opHours += Device.lvzData.operatingTime_min / 60d;
                    tbLVZOperatingTime.Text = Math.Round(opHours, 2).ToString();
                    opHours = Device.lvzData.operatingTime_hours_old;
                    opHours += Device.lvzData.operatingTime_min_old / 60d;
                    tbOldLVZOperatingTime.Text = Math.Round(opHours, 2).ToString();

                    tbCurrentLVZ.Text = Math.Round(Device.lvzData.flowSum, 2).ToString();
                    tbOldLVZ.Text = Math.Round(Device.lvzData.flowSum_old, 2).ToString();
                }

                RefreshActValuesList();

                if (cbLogActive.Checked)
                {
                    // LogTime counts connected ticks while logging is checked, so one entry is
                    // written every nudLogTime ticks. With a setting of 5, entries are written on
                    // ticks 5, 10 and so on.
                    LogTime++;
                    if (LogTime >= nudLogTime.Value)
                    {
                        if (cbLogComplete.Checked)
                        {
                            // The complete format places a label after each value, all separated
                            // by tabs, and includes raw internal values as well as filtered ones.
                            lbLog.Items.Add(
                                Convert.ToString(DateTime.Now.Date + DateTime.Now.TimeOfDay) + "\t" +
                                ScaleToUserD((double)Device.actualValues.pressureDiffFilter_pa, true).ToString() + "\t" + cbUnitD.Text + " filtered\t" +
                                Device.actualInternalValues.pDiffOffsetAvg.ToString() + "\tpDiffOffsetAvg\t" +
                                Device.actualInternalValues.pDiff.ToString() + "\tpDiff\t" +
                                ScaleToUserRad(Device.actualValues.pressureDiffFilter_rad, true).ToString() + "\t" + Language.GetScaleUnitName(scaleType.RadOut, true) + " filtered\t" +

                                (Convert.ToInt32(Device.actualValues.pressureAbsFilter_pa / 100)).ToString() + "\thPa abs filtered\t" +
                                Device.actualInternalValues.pAbsSpOs.ToString() + "\t pAbsSpOs\t" +
                                Math.Round(Device.actualValues.temperatureExt_C, 1).ToString() + "\t°C extern\t" +
                                Math.Round(Device.actualInternalValues.temperatureExtRLin, 2).ToString() + "\tOhm RTD In\t" +
                                Device.actualInternalValues.temperatureExt.ToString() + "\textern Temp ADC Wert\t" +
                                Device.actualValues.currentTemperatureExt_mA.ToString() + "\tmA ext. In\t" +
                                Math.Round(Device.actualValues.temperatureIntPcb_C_f, 1).ToString() + "\t°C internal \t" +
                                Device.actualValues.temperatureIntCpu_C.ToString() + "\t°C CPU \t" +
                                Device.actualValues.voltageExt24V_mV.ToString() + "\tmV Versorgung\t" +
                                Math.Round(Device.lvzData.flowSum,3).ToString() + "\tLVZ Summe\t" +
                                Math.Round(Device.lvzData.flowSum_nextPulse,3).ToString() + "\tLVZ Summe next pulse\t");
                        }
                        else
                        {
                            // The short format grows with the flags: with bit 5 off, only pressure
                            // is logged; with bit 5 on and bit 9 off, the derived value is added;
                            // with both on, absolute pressure and temperature are added too.
                            if ((Device.parameter.user.configFlagsUser & (0x01 << 5)) == 0)
                                lbLog.Items.Add(
                                    Convert.ToString(DateTime.Now.Date + DateTime.Now.TimeOfDay) + "\t" +
                                    ScaleToUserD((double)Device.actualValues.pressureDiffFilter_pa, true).ToString() + "\t" + cbUnitD.Text);
                            else
                            {
                                if ((Device.parameter.user.configFlagsUser & (0x01 << 9)) == 0)
                                    lbLog.Items.Add(
                                        Convert.ToString(DateTime.Now.Date + DateTime.Now.TimeOfDay) + "\t" +
                                        ScaleToUserD((double)Device.actualValues.pressureDiffFilter_pa, true).ToString() + "\t" + cbUnitD.Text + "\t" +
                                        ScaleToUserRad(Device.actualValues.pressureDiffFilter_rad, true).ToString() + "\t" + Language.GetScaleUnitName(scaleType.RadOut, true));
                                else
                                    lbLog.Items.Add(
                                        Convert.ToString(DateTime.Now.Date + DateTime.Now.TimeOfDay) + "\t" +
                                        ScaleToUserD((double)Device.actualValues.pressureDiffFilter_pa, true).ToString() + "\t" + cbUnitD.Text + "\t" +
                                        ScaleToUserRad(Device.actualValues.pressureDiffFilter_rad, true).ToString() + "\t" + Language.GetScaleUnitName(scaleType.RadOut, true) + "\t" +
                                        (Convert.ToInt32(Device.actualValues.pressureAbsFilter_pa / 100)).ToString() + "\thPa\t" +
                                        Math.Round(Device.actualValues.temperatureExt_C, 1).ToString() + "\t°C");
                            }
                        }

                        // Scrolls the log so that the newest entry is visible.
                        if(lbLog.Items.Count > 0)
                            lbLog.TopIndex = lbLog.Items.Count - 1;

                        LogTime = 0;
                    }
                }

                // This is the same bit 8 test as above, choosing between the bootloader and normal
                // connected texts.
                if ((Device.P26Status.status & (2 << 7)) != 0)
                {
                    tsslMainLeft.Text = Language.GetText("VerbundenBootloader");
                    tsslMainLeft.BackColor = SystemColors.ControlDarkDark;
                    tsslMainLeft.ForeColor = SystemColors.ControlLight;
                }
                else
                {
                    tsslMainLeft.Text = Language.GetText("Verbunden");
                    tsslMainLeft.BackColor = SystemColors.ControlDark;
                }
            }
            else
            {
                // Disconnected: the status texts and filtered value labels are cleared, but the
                // stored value history is kept.
                tsslMainLeft.Text = Language.GetText("Getrennt");
                tsslMainLeft.BackColor = SystemColors.Control;
                tsslMainRight.Text = "";

                lIstDFilter.Text = "";
                lIstRadFilter.Text = "";
            }
            
            // Turning the timer back on restarts its interval, so the next tick comes one full
            // interval after this pass, including any modal dialog shown during it.
            timer1.Enabled = true;
        }
        
        //for parameter list
        private void SetFieldValue(string propertyName, object value, Type t)
        {
            // Looks up a public field by name and sets it with a null target, so only static
            // fields can be set; an unknown name does nothing.
            FieldInfo f = t.GetField(propertyName);
            
            if (f != null)
            {
                f.SetValue(null, value);
            }
        }

        /// <summary>
        /// Shows the value of the first property whose name matches the selected text. It walks the
        /// groups in the same order as RefreshParameterList, so when a name appears in several
        /// groups, the first group's value is shown.
        /// </summary>
        private void cbParSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool found = false;

            string propName = cbParSelect.Text;
            
            Type pType = Device.parameter.GetType();
            FieldInfo[] fieldInfos = pType.GetFields();
            foreach (FieldInfo f in fieldInfos)
            {
                Type cl = f.GetValue(Device.parameter).GetType();
                PropertyInfo[] info = cl.GetProperties();
                
                foreach (var prop in info)
                {
                    if (prop.Name.Equals(propName))
                    {
                        tbParValue.Text = prop.GetValue(f.GetValue(Device.parameter)).ToString();
                        found = true;
                        break;
                    }
                }
                // found ends the outer loop after the first match, so later groups are not
                // searched.
                if (found)
                    return;
            }
        }

        private void clbUserFlags_SelectedValueChanged(object sender, EventArgs e)
        {
            // Writes the checked boxes as a bit mask into the user flags. timer1_Tick reads these
            // flags on its next pass, so the field visibility and the send-button highlight follow
            // this change.
            Device.parameter.user.configFlagsUser = GetChkLstBox(clbUserFlags);
        }
        private void clbTeachFlags_SelectedValueChanged(object sender, EventArgs e)
        {
            Device.parameter.teach.configFlags = (UInt32)GetChkLstBox(clbTeachFlags);
        }

        private void clbTeachFlagsP_SelectedValueChanged(object sender, EventArgs e)
        {
            // The target list is taken from sender, so this handler works for whichever checked
            // list box raises the event.
            Device.parameter.teach.teachFlagsP = (UInt32)GetChkLstBox((CheckedListBox)sender);
        }

        private void clbTeachFlagsOther_SelectedValueChanged(object sender, EventArgs e)
        {
            Device.parameter.teach.teachFlagsOther = (UInt32)GetChkLstBox((CheckedListBox)sender);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // With no selection, SelectedIndex is -1, which the default unchecked cast turns into
            // 255.
            Device.TeachPDiffSt((byte)cobTeachPDiff.SelectedIndex);
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // The decimal-to-UInt32 cast drops any fractional part of the numeric value.
            Device.TeachUOutSt((byte)cobTeachUOut.SelectedIndex, (UInt32)numericUpDown1.Value);
        }

        private void button5_Click(object sender, EventArgs e)
        {
            Device.TeachIOutSt((byte)cobTeachIOut.SelectedIndex, (UInt32)numericUpDown2.Value);
        }

        /// <summary>
        /// Converts to user units and, when truncate is set, rounds to a number of decimals that
        /// depends on the configured range. A range of 100 with ScaleD 1 divides once by 20 to 5,
        /// so 2 decimals are used. With ScaleD 0.01 the range becomes 1, is multiplied once by 10,
        /// and 4 decimals are used.
        /// </summary>
        private float ScaleToUserD(double value, bool truncate)
        {
            float newValue = (float)(value * Language.ScaleD);

            if(truncate)
            {
                float range = Device.parameter.teach.range;
                // Ranges below 100 are treated as 100, which limits how many decimals small ranges
                // can produce.
                if (range < 100)
                    range = 100;

                range *= Convert.ToSingle(Language.ScaleD);
                
                int decPlaces = 3;
                if (range < 2)
                {
                    // This case adds one decimal per factor of 10, up to at most 7 decimals.
                    while (range < 2 && decPlaces < 7)
                    {
                        range *= 10;
                        decPlaces++;
                    }
                }
                else
                {
                    // This case removes one decimal per division by 20, down to at most 0
                    // decimals.
                    while (range >= 20 && decPlaces > 0)
                    {
                        range /= 20;
                        decPlaces--;
                    }
                }
                                
                newValue = Convert.ToSingle(Math.Round(newValue, decPlaces));
            }

            return newValue;
        }

        /// <summary>
        /// Converts to user units only, with no range clamp and no rounding.
        /// </summary>
        private float ScaleToUserD(float value)
        {
            return (float)(value * Language.ScaleD);
        }

        /// <summary>
        /// Works like the rounding ScaleToUserD but uses ScaleRad and Language.RangeRadMax, with no
        /// lower clamp. After a disconnect RangeRadMax is NaN; both comparisons are then false, so
        /// the value is rounded to 3 decimals.
        /// </summary>
        private float ScaleToUserRad(float value, bool truncate)
        {
            float newValue = (float)(value * ScaleRad);

            if(truncate)
            {
                float range = Language.RangeRadMax;

                range *= ScaleRad;

                int decPlaces = 3;
                if (range < 2)
                {
                    while (range < 2 && decPlaces < 7)
                    {
                        range *= 10;
                        decPlaces++;
                    }
                }
                else
                {
                    while (range >= 20 && decPlaces > 0)
                    {
                        range /= 20;
                        decPlaces--;
                    }
                }

                newValue = Convert.ToSingle(Math.Round(newValue, decPlaces));
            }

            return newValue;
        }

        private float ScaleToUserRad(float value)
        {
            // Converts to derived user units with no rounding.
            return value * ScaleRad;
        }
    }
}
