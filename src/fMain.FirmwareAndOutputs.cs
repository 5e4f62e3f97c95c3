/*
 * Runs the firmware update sequence and handles this form's events for the voltage and current
 * output scales, output unit selection, user setting flags, relay inversion, operating mode and
 * relay display mode. Most handlers edit the shared Device.parameter.user, often by setting or
 * clearing bits of configFlagsUser. They report state through the errorValues list (invalid
 * inputs), the changed list with orange coloring (values awaiting transfer) and the autoUpdate
 * flag, which suppresses write-back while the form is filled. A firmware update needs
 * btSelectFirmware_Click to load update.firmwareBytes, then the confirm checkbox, before
 * btUpdateFirmware_Click can be pressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Fertigungssoftware;
using System.Windows.Forms;

namespace P26s2
{
    public partial class fMain : Form
    {
        /// <summary>
        /// Flashes update.firmwareBytes in a fixed order: make sure the device is in bootloader
        /// mode (rebooting it into that mode if needed), erase, send, signal completion, verify
        /// against the same bytes, then reset. Any failing step shows a message and ends the
        /// handler. timer1 is restarted on every exit path: explicitly before the try block, and by
        /// the finally block once inside it.
        /// </summary>
        private void btUpdateFirmware_Click(object sender, EventArgs e)
        {
            // The try/finally only starts further down, so the two early exits before it must call
            // timer1.Start() themselves.
            timer1.Stop(); // necessary to avoid reset of view when getChanged command is answered while bootloader timeout.

            // Status bit 0x100 is the bootloader flag tested below, so a fresh status is needed
            // before deciding whether a reboot is required.
            if (!Device.ReadStatus())
            {
                MessageBox.Show("Failed getting status from device");
                timer1.Start();
                return;
            }

            //check if in bootloader mode
            
            if ((Device.P26Status.status & 0x100) == 0)
            {
                // A failed reboot command only shows a message. The wait and the status re-read
                // still run, so the second bootloader check below makes the final decision.
                if (!Device.rebootInBootloader())
                {
                    MessageBox.Show("Issue when sending cmd to reboot into Bootloader");
                }

                // A fixed 1 s pause comes first. Then UsbDeviceConnected is polled every 100 ms
                // until it returns true or 10 s have passed. A timeout raises no error of its own.
                Thread.Sleep(1000);
                for (DateTime until = DateTime.Now.AddSeconds(10); !Device.UsbDeviceConnected() && DateTime.Now < until; ) Thread.Sleep(100); // wait until usb connection is confirmed, for up to 10 s
            }
            // The status is re-read after a possible reboot, with one retry. Whether or not a read
            // succeeded, the check below tests whatever P26Status holds at this point.
            if (!Device.ReadStatus())
            {
                if (!Device.ReadStatus())
                {
                    MessageBox.Show("Failed getting status from device");

                }
            }
            // This branch lies outside the try block, so the timer is restarted here by hand.
            if ((Device.P26Status.status & 0x100) == 0)
            {
                MessageBox.Show("Device not in Bootloader mode");
                timer1.Start();
            }
            else
            {
                // Bootloader mode confirmed
                try
                {

                    // From here on, every return passes through the finally block, which restarts
                    // timer1.
                    if (!Device.eraseFlash())
                    {
                        MessageBox.Show("Erase failed");
                        return;
                    }



                    // A throwaway progress-bar form is created and disposed only to read its size.
                    // The position passed to SendFirmware then centers the real bar over this
                    // form, for example a form at X=100 that is 800 wide with a 400-wide bar gives
                    // X=100+(800-400)/2=300.
                    Size barSize;
                    using (fProgressBar sizeBar = new fProgressBar("", "")) barSize = sizeBar.Size;
                    if (!Device.SendFirmware(update.firmwareBytes, Language.GetText("ProgressBarTitle"),
                   Language.GetText("lUpdateWarning"),
                            new Point(this.Location.X + ((this.Width - barSize.Width) / 2), this.Location.Y + ((this.Height - barSize.Height) / 2))))
                    {
                        MessageBox.Show("Sending firmware failed");
                        return;
                    }



                    // Completion is signalled only after all bytes were sent, and verification
                    // reads back against the same update.firmwareBytes that were just written.
                    if (!Device.updateComplete())
                    {
                        MessageBox.Show("Sending update complete failed");
                        return;
                    }

                    if (!Device.verifyFlash(update.firmwareBytes))
                    {
                        MessageBox.Show("Verify flash failed");
                        return;
                    }

                    // The 1.5 s sleep blocks the UI thread before the finally block restarts
                    // status polling.
                    Device.reset();
                    Thread.Sleep(1500);
                }
                finally
                {
                    timer1.Start(); // restart refreshing of P26 status.
                }
            }
    }

    /// <summary>
    /// Loads a firmware file chosen in ofdFirmware into update.firmwareBytes and its metadata. The
    /// confirm checkbox, the update button and the path label are reset before reading, and the
    /// confirm checkbox is re-enabled (unchecked) only if the file reads correctly and the running
    /// tool's version lies within the metadata's min/max bounds. The update button itself is
    /// enabled later, by cbConfirmWarning_CheckedChanged.
    /// </summary>
    private void btSelectFirmware_Click(object sender, EventArgs e)
        {
            // open file dialog
            if (ofdFirmware.ShowDialog() == DialogResult.OK)
            {
                // updateFile is stored before reading, so it names the chosen file even when the
                // read or the version check fails.
                update.updateFile = ofdFirmware.FileName;
                clsMetadata metadata;

                // the file read replaces the firmware: none is selected until it is read and its version taken
                cbConfirmWarning.Enabled = false;
                cbConfirmWarning.Checked = false;
                btUpdateFirmware.Enabled = false;
                lbSelectedFilePath.Text = "-";

                // firmwareBytes is an out argument, so readFirmwareFile always assigns it. A
                // failed read therefore replaces any previously loaded bytes, and the controls
                // disabled above prevent flashing them.
                if (!update.readFirmwareFile(update.updateFile, out update.firmwareBytes, out metadata))
                {
                    MessageBox.Show("Invalid or corrupted firmware file");
                }
                else
                {
                    Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    // check for minimum and maximum version
                    if (metadata.minPCVersion != null && new Version(metadata.minPCVersion) > assemblyVersion)
                    {
                        MessageBox.Show("This update requires a newer version of this tool. Minimum Version: " + metadata.minPCVersion);
                    }
                    else if (metadata.maxPCVersion != null && assemblyVersion > new Version(metadata.maxPCVersion))
                    {
                        MessageBox.Show("This update is to old for this version of the tool. Maximum Version: " + metadata.maxPCVersion);
                    }
                    else
                    {
                        // This is the only path that makes the confirm checkbox usable again after
                        // a new selection.
                        lbSelectedFilePath.Text = ofdFirmware.FileName;
                        cbConfirmWarning.Enabled = true;
                        cbConfirmWarning.Checked = false;
                    }
                }
            }
        }

        

        /// <summary>
        /// Opens the dialog with localized texts. Only an OK result copies its kFactor into the
        /// user parameters and redraws the derived-value chart. A full refresh follows only when
        /// autoUpdate is off, and the dialog is disposed whatever the result.
        /// </summary>
        private void btStaticPressure_Click(object sender, EventArgs e)
        {
            fDynamicPressure form = new fDynamicPressure(Language.GetText("rbScalCalc"),Language.GetText("RadScal")+Language.GetText("NameRad"), Language.GetText("lRadScalD"), Language.GetText("lRadScalRad"), Language.ScaleD);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                Device.parameter.user.kFactor = form.kFactor;
                refreshChartRad();
                if (!autoUpdate)
                    refreshAll();
            }
            form.Dispose();
        }

        /// <summary>
        /// Validates the voltage-output scale pair as a unit, whichever box raised the event.
        /// Bounds depend on cbUOutUnit: index 0 uses ScaleToUserD of ±1.2 × teach.range, 1 uses
        /// Language.RangeRadMin/Max, 2 uses translateTemperature(-200) to
        /// translateTemperature(500), and 3 uses 0 to 2000. For example, teach.range 100 gives
        /// bounds ScaleToUserD(-120) and ScaleToUserD(120). Equal lower and upper values are
        /// rejected in every case. Only the box that is the sender gets its value stored.
        /// </summary>
        private void tbUScale_TextChanged(object sender, EventArgs e)
        {
            // Stays false if SelectedIndex is outside 0–3 (for example -1 with nothing selected),
            // so the pair is then reported as invalid.
            bool valid = false;
            float minPressure = 0, maxPressure = 0;

            //check for actual float values
            try
            {
                // Convert.ToSingle uses the current culture, so a comma decimal such as "0,5"
                // parses only under a culture that uses commas. A parse failure only paints the
                // box red.
                minPressure = Convert.ToSingle(tbUScaleLower.Text);
            }
            catch
            {
                tbUScaleLower.BackColor = Color.Red;
            }
            try
            {
                maxPressure = Convert.ToSingle(tbUScaleUpper.Text);
            }
            catch
            {
                tbUScaleUpper.BackColor = Color.Red;
            }

            float min = 0, max = 0;
            // output type
            if (cbUOutUnit.SelectedIndex == 0)
            {
                // Both boxes must pass CheckCopyFloatValue against the same bounds before either
                // value is accepted, so one out-of-range box blocks storing the other.
                if (CheckCopyFloatValue(ref tbUScaleLower, 1, deviceDataPresent, ScaleToUserD((float)-1.2 * Device.parameter.teach.range), ScaleToUserD((float)1.2 * Device.parameter.teach.range), ref min)
            && CheckCopyFloatValue(ref tbUScaleUpper, 1, deviceDataPresent, ScaleToUserD((float)-1.2 * Device.parameter.teach.range), ScaleToUserD((float)1.2 * Device.parameter.teach.range), ref max)
            && Convert.ToSingle(tbUScaleLower.Text) != Convert.ToSingle(tbUScaleUpper.Text))
                {
                    valid = true;
                    // When the cbUOutUnit handler calls this with a null sender, neither branch
                    // matches. Validity and errorValues are then updated, but no parameter is
                    // written.
                    if (sender == tbUScaleLower)
                    {
                        Device.parameter.user.scaleOutVoltage_Min = min;
                    }
                    else if (sender == tbUScaleUpper)
                    {
                        Device.parameter.user.scaleOutVoltage_Max = max;
                    }
                }
            }
            // pressure
            else if (cbUOutUnit.SelectedIndex == 1)
            {
                // Derived-value mode takes its bounds from Language, so they follow whatever range
                // Language currently holds.
                if (CheckCopyFloatValue(ref tbUScaleLower, 1, deviceDataPresent, Language.RangeRadMin, Language.RangeRadMax, ref min)
            && CheckCopyFloatValue(ref tbUScaleUpper, 1, deviceDataPresent, Language.RangeRadMin, Language.RangeRadMax, ref max)
            && Convert.ToSingle(tbUScaleLower.Text) != Convert.ToSingle(tbUScaleUpper.Text))
                {
                    valid = true;
                    if (sender == tbUScaleLower)
                    {
                        Device.parameter.user.scaleOutVoltage_Min = min;
                    }
                    else if (sender == tbUScaleUpper)
                    {
                        Device.parameter.user.scaleOutVoltage_Max = max;
                    }
                }
            }
            //temperature
            else if (cbUOutUnit.SelectedIndex == 2)
            {
                // The temperature limits -200 and 500 are converted by translateTemperature before
                // comparing, so the bounds follow the displayed temperature unit.
                if (CheckCopyFloatValue(ref tbUScaleLower, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref min)
            && CheckCopyFloatValue(ref tbUScaleUpper, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref max)
            && Convert.ToSingle(tbUScaleLower.Text) != Convert.ToSingle(tbUScaleUpper.Text))
                {
                    valid = true;
                    if (sender == tbUScaleLower)
                    {
                        Device.parameter.user.scaleOutVoltage_Min = min;
                    }
                    else if (sender == tbUScaleUpper)
                    {
                        Device.parameter.user.scaleOutVoltage_Max = max;
                    }
                }
            }
            // atmospheric pressure
            else if (cbUOutUnit.SelectedIndex == 3)
            {
                // Atmospheric pressure uses the fixed bounds 0 to 2000, with no unit conversion.
                if (CheckCopyFloatValue(ref tbUScaleLower, 1, deviceDataPresent, 0, 2000, ref min)
                    && CheckCopyFloatValue(ref tbUScaleUpper, 1, deviceDataPresent, 0, 2000, ref max)
                    && Convert.ToSingle(tbUScaleLower.Text) != Convert.ToSingle(tbUScaleUpper.Text))
                {
                    valid = true;
                    if (sender == tbUScaleLower)
                    {
                        Device.parameter.user.scaleOutVoltage_Min = min;
                    }
                    else if (sender == tbUScaleUpper)
                    {
                        Device.parameter.user.scaleOutVoltage_Max = max;
                    }
                }
            }

            // The pair's error state is tracked under tbUScaleLower's name only. The Find check
            // keeps the name from being added twice, and a hidden box is never added. On success
            // Remove clears it, which does nothing if the name was absent.
            if (!valid)
            {
                tbUScaleLower.BackColor = Color.Red;
                if (errorValues.Find(s => s == tbUScaleLower.Name) == null)
                {
                    if (tbUScaleLower.Visible)
                        errorValues.Add(tbUScaleLower.Name);
                }
            }
            else
            {
                errorValues.Remove(tbUScaleLower.Name);
            }
        }

        /// <summary>
        /// Mirrors tbUScale_TextChanged for the current output: the same four bound sets, chosen by
        /// cbIOutUnit, with results stored in scaleOutCurrent_Min/Max. Errors are tracked under
        /// tbIScaleLower's name. cbIOutUnit_SelectedIndexChanged calls it with null arguments,
        /// which revalidates without storing anything.
        /// </summary>
        private void tbIScale_Validating(object sender, EventArgs e)
        {
            // Stays false for a SelectedIndex outside 0–3, so the pair is then marked invalid.
            bool valid = false;

            float minPressure = 0, maxPressure = 0;

            //check for actual float values
            try
            {
                // Culture-dependent parse. A failure only colors the box red and does not change
                // the checks below.
                minPressure = Convert.ToSingle(tbIScaleLower.Text);
            }
            catch
            {
                tbIScaleLower.BackColor = Color.Red;
            }
            try
            {
                maxPressure = Convert.ToSingle(tbIScaleUpper.Text);
            }
            catch
            {
                tbIScaleUpper.BackColor = Color.Red;
            }

            float min = 0, max = 0;
            // output type
            if (cbIOutUnit.SelectedIndex == 0)
            {
                // Index 0 bounds are ±1.2 × teach.range, converted by ScaleToUserD. Lower and
                // upper must also differ.
                if (CheckCopyFloatValue(ref tbIScaleLower, 1, deviceDataPresent, ScaleToUserD((float)-1.2 * Device.parameter.teach.range), ScaleToUserD((float)1.2 * Device.parameter.teach.range), ref min)
            && CheckCopyFloatValue(ref tbIScaleUpper, 1, deviceDataPresent, ScaleToUserD((float)-1.2 * Device.parameter.teach.range), ScaleToUserD((float)1.2 * Device.parameter.teach.range), ref max)
            && Convert.ToSingle(tbIScaleLower.Text) != Convert.ToSingle(tbIScaleUpper.Text))
                {
                    valid = true;
                    // With a null sender neither assignment runs, so only the validity state
                    // changes.
                    if (sender == tbIScaleLower)
                    {
                        Device.parameter.user.scaleOutCurrent_Min = min;
                    }
                    else if (sender == tbIScaleUpper)
                    {
                        Device.parameter.user.scaleOutCurrent_Max = max;
                    }
                }
            }
            // pressure
            else if (cbIOutUnit.SelectedIndex == 1)
            {
                // Derived-value bounds come from Language.RangeRadMin/Max.
                if (CheckCopyFloatValue(ref tbIScaleLower, 1, deviceDataPresent, Language.RangeRadMin, Language.RangeRadMax, ref min)
            && CheckCopyFloatValue(ref tbIScaleUpper, 1, deviceDataPresent, Language.RangeRadMin, Language.RangeRadMax, ref max)
            && Convert.ToSingle(tbIScaleLower.Text) != Convert.ToSingle(tbIScaleUpper.Text))
                {
                    valid = true;
                    if (sender == tbIScaleLower)
                    {
                        Device.parameter.user.scaleOutCurrent_Min = min;
                    }
                    else if (sender == tbIScaleUpper)
                    {
                        Device.parameter.user.scaleOutCurrent_Max = max;
                    }
                }
            }
            //temperature
            else if (cbIOutUnit.SelectedIndex == 2)
            {
                // The temperature bounds -200 and 500 are converted through translateTemperature.
                if (CheckCopyFloatValue(ref tbIScaleLower, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref min)
            && CheckCopyFloatValue(ref tbIScaleUpper, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref max)
            && Convert.ToSingle(tbIScaleLower.Text) != Convert.ToSingle(tbIScaleUpper.Text))
                {
                    valid = true;
                    if (sender == tbIScaleLower)
                    {
                        Device.parameter.user.scaleOutCurrent_Min = min;
                    }
                    else if (sender == tbIScaleUpper)
                    {
                        Device.parameter.user.scaleOutCurrent_Max = max;
                    }
                }
            }
            // atm. pressure
            else if (cbIOutUnit.SelectedIndex == 3)
            {
                // Fixed bounds 0 to 2000, not converted.
                if (CheckCopyFloatValue(ref tbIScaleLower, 1, deviceDataPresent, 0, 2000, ref min)
                    && CheckCopyFloatValue(ref tbIScaleUpper, 1, deviceDataPresent, 0, 2000, ref max)
                    && Convert.ToSingle(tbIScaleLower.Text) != Convert.ToSingle(tbIScaleUpper.Text))
                {
                    valid = true;
                    if (sender == tbIScaleLower)
                    {
                        Device.parameter.user.scaleOutCurrent_Min = min;
                    }
                    else if (sender == tbIScaleUpper)
                    {
                        Device.parameter.user.scaleOutCurrent_Max = max;
                    }
                }
            }

            // The error entry is added at most once and only while tbIScaleLower is visible, and
            // it is removed once the pair validates.
            if (!valid)
            {
                tbIScaleLower.BackColor = Color.Red;
                if (errorValues.Find(s => s == tbIScaleLower.Name) == null)
                {
                    if (tbIScaleLower.Visible)
                        errorValues.Add(tbIScaleLower.Name);
                }
            }
            else
            {
                errorValues.Remove(tbIScaleLower.Name);
            }
        }

        /// <summary>
        /// The password is replaced only when the dialog returns OK, and the dialog is disposed in
        /// either case.
        /// </summary>
        private void bChangePassword_Click(object sender, EventArgs e)
        {
            fPasswordChange form = new fPasswordChange(Language.GetText("PasswordHeader"), Language.GetText("OKButtonText"), Language.GetText("PasswordText"));
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                Device.parameter.user.password = form.password;
            }
            form.Dispose();
        }

        #region user settings events
        /// <summary>
        /// Checking the box sets pwEntered as well as the protection bit. Unchecking clears only
        /// the bit and leaves pwEntered as it was.
        /// </summary>
        private void cPasswordProtection_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = (sender as CheckBox);
            if (cb.Checked == false)
            {
                Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.protection;
            }
            else
            {
                pwEntered = true;
                Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.protection;
            }
        }


        /// <summary>
        /// Each setting checkbox owns exactly one bit of configFlagsUser: &amp;= ~bit clears it, |=
        /// bit sets it, and all other bits are kept.
        /// </summary>
        private void cAutoLogout_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = (sender as CheckBox);
            if (cb.Checked == false)
            {
                Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.autoLogout;
            }
            else
            {
                Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.autoLogout;
            }
        }

        /// <summary>
        /// Same set/clear pattern, for the proofOut bit.
        /// </summary>
        private void cOverpressureProtection_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = (sender as CheckBox);
            if (cb.Checked == false)
            {
                Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.proofOut;
            }
            else
            {
                Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.proofOut;
            }
        }

        /// <summary>
        /// keySound is stored as 0 or 1, not as a bit of configFlagsUser.
        /// </summary>
        private void cButtonSound_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = (sender as CheckBox);
            if (cb.Checked == false)
            {
                Device.parameter.user.keySound = 0;
            }
            else
            {
                Device.parameter.user.keySound = 1;
            }
        }

        /// <summary>
        /// Encodes the voltage output selection in three bits of configFlagsUser. Index 0 clears
        /// all three, 1 sets only 0x0000001000000000, 2 only 0x0000002000000000, and 3 only
        /// 0x0000080000000000. Each branch then sets Language.VoltageOutputType, refreshes the unit
        /// labels and revalidates the scale boxes without storing values. If any flag actually
        /// changed, both scale boxes are colored orange and added to changed.
        /// </summary>
        private void cbUOutUnit_SelectedIndexChanged(object sender, EventArgs e)
        {

            // Snapshot used at the end to tell whether this selection changed any flag.
            // Re-selecting the same index leaves the boxes uncolored.
            ulong temp = Device.parameter.user.configFlagsUser;
            // if combobox select differential pressure
            if (cbUOutUnit.SelectedIndex == 0)
            {
                // The output-range group is shown for indexes 0 and 1 and hidden for 2 and 3.
                // Masking with UInt64.MaxValue leaves the complemented value unchanged.
                this.gbUOut0210.Visible = true;
                // configBits
                Device.parameter.user.configFlagsUser &= (~0x0000001000000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser &= (~0x0000002000000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser &= (~0x0000080000000000ul) & UInt64.MaxValue;
                // language 
                Language.VoltageOutputType = SelectedOutputType.DifferentialPressure;
                // display labels etc.
                displayUpdatePressureUnit();
                // check for valid values
                tbUScale_TextChanged(null, null);
            }
            // if combobox select derived value
            if (cbUOutUnit.SelectedIndex == 1)
            {
                this.gbUOut0210.Visible = true;
                // configBits
                Device.parameter.user.configFlagsUser |= 0x0000001000000000ul;
                Device.parameter.user.configFlagsUser &= (~0x0000002000000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser &= (~0x0000080000000000ul) & UInt64.MaxValue;
                // language 
                Language.VoltageOutputType = SelectedOutputType.DerivedValue;
                // display labels etc.
                displayUpdateRadUnit();
                // check for valid values
                tbUScale_TextChanged(null, null);
            }
            // if combobox select temperature
            if (cbUOutUnit.SelectedIndex == 2)
            {
                // configBits
                Device.parameter.user.configFlagsUser &= (~0x0000001000000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser |= 0x0000002000000000ul;
                Device.parameter.user.configFlagsUser &= (~0x0000080000000000ul) & UInt64.MaxValue;
                // language 
                Language.VoltageOutputType = SelectedOutputType.Temperature;
                // display labels etc.
                displayUpdateTemperatureUnit();
                // For temperature the radio buttons are set from bit 0x0000000800000000 before the
                // group is hidden, so the hidden buttons still match the stored flag.
                if ((Device.parameter.user.configFlagsUser & 0x0000000800000000ul) > 0)
                    rbUOut210.Checked = true;
                else
                    rbUOut010.Checked = true;
                this.gbUOut0210.Visible = false;

                // check for valid values
                tbUScale_TextChanged(null, null);
            }
            // if combobox select atmospheric pressure
            if (cbUOutUnit.SelectedIndex == 3)
            {
                // configBits
                Device.parameter.user.configFlagsUser &= (~0x0000001000000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser &= (~0x0000002000000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser |= 0x0000080000000000ul;
                // language 
                Language.VoltageOutputType = SelectedOutputType.AbsolutePressure;
                // display labels etc.
                displayUpdatePressureUnit();
                // Same radio-button sync as for temperature, before the group is hidden.
                if ((Device.parameter.user.configFlagsUser & 0x0000000800000000ul) > 0)
                    rbUOut210.Checked = true;
                else
                    rbUOut010.Checked = true;
                this.gbUOut0210.Visible = false;

                // check for valid values
                tbUScale_TextChanged(null, null);
            }
            // The orange marks are cleared by tbclearMark, which removes the box from changed.
            if (temp != Device.parameter.user.configFlagsUser)
            {
                changed.Add(tbUScaleLower);
                tbUScaleLower.BackColor = Color.Orange;
                changed.Add(tbUScaleUpper);
                tbUScaleUpper.BackColor = Color.Orange;
            }
        }

        /// <summary>
        /// Current-output counterpart of cbUOutUnit_SelectedIndexChanged. Index 0 clears
        /// 0x0000000100000000, 0x0000000200000000 and 0x0000100000000000, and indexes 1, 2 and 3
        /// each set exactly one of them. Each branch then updates Language.CurrentOutputType,
        /// refreshes the labels and revalidates through tbIScale_Validating.
        /// </summary>
        private void cbIOutUnit_SelectedIndexChanged(object sender, EventArgs e)
        {


            // Snapshot compared at the end to decide whether the scale boxes get marked as
            // changed.
            ulong temp = Device.parameter.user.configFlagsUser;
            // if combobox select differential pressure
            if (cbIOutUnit.SelectedIndex == 0)
            {
                this.gbIOut0420.Visible = true;
                // configBits
                Device.parameter.user.configFlagsUser &= (~0x0000000100000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser &= (~0x0000000200000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser &= (~0x0000100000000000ul) & UInt64.MaxValue;
                // language
                Language.CurrentOutputType = SelectedOutputType.DifferentialPressure;

                // display labels etc.
                displayUpdatePressureUnit();
                // check for valid values
                tbIScale_Validating(null, null);
            }

            // if combobox select derived value
            if (cbIOutUnit.SelectedIndex == 1)
            {
                this.gbIOut0420.Visible = true;
                // configBits
                Device.parameter.user.configFlagsUser &= (~0x0000000200000000ul) & UInt64.MaxValue;
                // The clear and set steps touch different bits, so their order does not affect the
                // result.
                Device.parameter.user.configFlagsUser |= (0x0000000100000000ul);
                Device.parameter.user.configFlagsUser &= (~0x0000100000000000ul) & UInt64.MaxValue;
                // language
                Language.CurrentOutputType = SelectedOutputType.DerivedValue;

                // display labels etc.
                displayUpdateRadUnit();
                // check for valid values
                tbIScale_Validating(null, null);
            }

            // if combobox select temperature
            if (cbIOutUnit.SelectedIndex == 2)
            {
                // configBits
                Device.parameter.user.configFlagsUser &= (~0x0000000100000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser |= 0x0000000200000000ul;
                Device.parameter.user.configFlagsUser &= (~0x0000100000000000ul) & UInt64.MaxValue;
                // A clear bit 0x0000000080000000 selects rbIOut020 and a set bit selects
                // rbIOut420. This is done before the group is hidden.
                if ((Device.parameter.user.configFlagsUser & 0x0000000080000000ul) == 0)
                    rbIOut020.Checked = true;
                else
                    rbIOut420.Checked = true;
                this.gbIOut0420.Visible = false;

                // language
                Language.CurrentOutputType = SelectedOutputType.Temperature;
                // display labels etc.
                displayUpdateTemperatureUnit();
                // check for valid values
                tbIScale_Validating(null, null);
            }

            // if combobox select atmospheric pressure
            if (cbIOutUnit.SelectedIndex == 3)
            {
                // configBits
                Device.parameter.user.configFlagsUser &= (~0x0000000100000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser &= (~0x0000000200000000ul) & UInt64.MaxValue;
                Device.parameter.user.configFlagsUser |= 0x0000100000000000ul;
                // Same radio sync as for temperature, before hiding the group.
                if ((Device.parameter.user.configFlagsUser & 0x0000000080000000ul) == 0)
                    rbIOut020.Checked = true;
                else
                    rbIOut420.Checked = true;
                this.gbIOut0420.Visible = false;

                // language
                Language.CurrentOutputType = SelectedOutputType.AbsolutePressure;

                // display labels etc.
                displayUpdatePressureUnit();
                // check for valid values
                tbIScale_Validating(null, null);
            }
            // Marking happens only when a flag really changed.
            if (temp != Device.parameter.user.configFlagsUser)
            {
                changed.Add(tbIScaleLower);
                changed.Add(tbIScaleUpper);
                tbIScaleLower.BackColor = Color.Orange;
                tbIScaleUpper.BackColor = Color.Orange;
            }
        }

        /// <summary>
        /// Skipped while autoUpdate is set, so text filled in by the form is not copied back into
        /// the parameters. Only a value accepted by CheckCopyFloatValue reaches
        /// staticPtCompPressure_hPa. Otherwise the previous value stays.
        /// </summary>
        private void tbStaticPAbs_TextChanged(object sender, EventArgs e)
        {
            if (!autoUpdate)
            {
                float tempScaled = 0;
                if (CheckCopyFloatValue(ref this.tbStaticPAbs, 0.01, true, 40000, 300000, ref tempScaled))
                    Device.parameter.user.staticPtCompPressure_hPa = tempScaled;
            }
        }

        /// <summary>
        /// Both conditions are needed. connectionActive is read only at the moment the checkbox
        /// changes.
        /// </summary>
        private void cbConfirmWarning_CheckedChanged(object sender, EventArgs e)
        {
            btUpdateFirmware.Enabled = (cbConfirmWarning.Checked && connectionActive);
        }

        #endregion user settings events
        /// <summary>
        /// If the sender was marked as changed, it is unmarked, and its protected OnTextChanged is
        /// called through reflection. This reruns its TextChanged handlers (such as validation)
        /// without editing the text. GetMethod with NonPublic|Instance finds the protected method
        /// inherited from the base control class.
        /// </summary>
        private void tbclearMark(object sender, EventArgs e)
        {
            if (changed.Remove(sender as Component))
            {

                MethodInfo mi = (sender as TextBox).GetType().GetMethod("OnTextChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                mi.Invoke(sender as TextBox, new object[] { EventArgs.Empty });
            }
        }




        #region i/o events

        /// <summary>
        /// Bit 0x4000 holds relay 1 inversion. The clear mask 0xFFFFFFFFFFFFBFFF is its exact
        /// complement, so only that bit changes.
        /// </summary>
        private void cbRelay1Inverted_CheckedChanged(object sender, EventArgs e)
        {
            if (cbRelay1Inverted.Checked)
            {
                Device.parameter.user.configFlagsUser |= 0x0000000000004000ul;
            }
            else
            {
                Device.parameter.user.configFlagsUser &= 0xFFFFFFFFFFFFBFFFul;
            }
        }

        /// <summary>
        /// Bit 0x8000 holds relay 2 inversion. 0xFFFFFFFFFFFF7FFF is its complement.
        /// </summary>
        private void cbRelay2Inverted_CheckedChanged(object sender, EventArgs e)
        {
            if (cbRelay2Inverted.Checked)
            {
                Device.parameter.user.configFlagsUser |= 0x0000000000008000ul;
            }
            else
            {
                Device.parameter.user.configFlagsUser &= 0xFFFFFFFFFFFF7FFFul;
            }
        }




        #endregion I/O events
        #region general events

        /// <summary>
        /// RadioButton raises CheckedChanged both for the button being checked and for the one
        /// being unchecked, so this can run twice per switch. The work is done only when the PTC
        /// grid has data and autoUpdate is off. Each of the three flow modes sets unitRad, the
        /// "NameRad" text and the unit list. Measured values are cleared and operatingModeChange is
        /// reset even when that condition fails.
        /// </summary>
        private void rbOperatingMode_CheckedChanged(object sender, EventArgs e)
        {
            // The non-short-circuit & evaluates both operands. For bools the result is the same as
            // &&.
            if (dgvPTCList.DataSource != null & !autoUpdate)
            {
                // Stays true for the rest of this handler, so code it triggers can tell a mode
                // switch is in progress.
                this.operatingModeChange = true;
                if (!rbRadPressure.Checked)
                    cbRad.Checked = true;
                else
                    cbRad.Checked = false;

                if (rbRadVS.Checked)
                {
                    Device.parameter.user.unitRad = (int)visoUnitRad.VolumeStream;
                    Language.Edit("NameRad", Language.GetTextArray("Volumenstrom"));
                    cbUnitRad.DataSource = Language.namesUnitVS;
                }
                if (rbRadMF.Checked)
                {
                    Device.parameter.user.unitRad = (int)visoUnitRad.MassStream;
                    Language.Edit("NameRad", Language.GetTextArray("Massenstrom"));
                    cbUnitRad.DataSource = Language.namesUnitMF;
                }
                if (rbRadSG.Checked)
                {
                    Device.parameter.user.unitRad = (int)visoUnitRad.SpeedStream;
                    Language.Edit("NameRad", Language.GetTextArray("Strömungssgeschwindigkeit"));
                    cbUnitRad.DataSource = Language.namesUnitSG;
                }
                colorOperatingModeRelatedValues();
                if (!rbRadPressure.Checked)
                {
                    // NormRad requires the normOutput flag and no MassStream bits in unitRad.
                    // NormRadOut requires both normOutput and normRadOut.
                    Language.NormRad = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.unitRad & (int)visoUnitRad.MassStream) == 0;
                    Language.NormRadOut = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0;

                    // Copies are edited, so appending suffixes leaves the arrays returned by
                    // GetTextArray unchanged. tempUnits is only read, so it is not cloned.
                    string[] kFactorText = (string[])Language.GetTextArray("RadKFactor").Clone(); // Richtungsfaktor (Q = k * √∆p)
                    string[] tempUnits = Language.GetTextArray("NameRad");
                    string[] scalTemp = (string[])Language.GetTextArray("RadScal").Clone();
                    // Walks each language entry in step. For example, an entry "k-factor" with
                    // unit name "Flow" becomes "k-factor (Flow = k * √∆p)". tempUnits and scalTemp
                    // need at least as many entries as kFactorText.
                    for (int i = 0; i < kFactorText.Length; i++)
                    {
                        kFactorText[i] += " (" + tempUnits[i] + " = k * √∆p)";
                        scalTemp[i] += tempUnits[i];
                    }
                    Language.Edit("rbRadKFactor", kFactorText);
                    Language.Edit("lRadScal", scalTemp);
                    Language.Edit("lIstwerteRadName", Language.GetTextArray("NameRad"));
                    Language.Edit("lbDerivedValue", Language.GetTextArray("NameRad"));

                    refreshChartRad();
                    RefreshObjects(this);
                }
            }
            bIstwerteClear_Click(null, null);
            operatingModeChange = false;
        }

        #endregion general events

        #region relay events
        /// <summary>
        /// Switches relay 1's controls between pulse mode (lvzActive) and normal switching.
        /// Entering pulse mode hides hysteresis, switching value and warning-sound duration, writes
        /// the fixed texts "0,0" and "0,5" into the hidden boxes, and reruns the pulse handlers so
        /// their values are checked. Switch-on/off, warning sound, inversion and filter are shown
        /// only when inactive. Pulse duration and pause are shown only when active.
        /// </summary>
        public void lvzRelay1(bool lvzActive)
        {
            if (lvzActive)
            {
                this.lRelay1Hyster.Visible = false;
                lbRelay1Hysteresis.Visible = false;

                this.tbRelay1Hyster.Visible = false;
                // These texts are written with a comma decimal while the boxes are hidden.
                this.tbRelay1Hyster.Text = "0,0";

                lRelay1Value.Visible = false;
                lbRelay1SwitchingValue.Visible = false;

                this.tbRelay1Value.Visible = false;
                this.tbRelay1Value.Text = "0,5";

                this.lbRelay1WarningSoundDuration.Visible = false;
                this.tbRelay1WarningSoundDuration.Visible = false;
                this.lRelay1WarningSoundDurationUnit.Visible = false;

                // Calling the pulse handlers with null arguments re-evaluates the current pulse
                // texts now that they are the relevant inputs.
                tbRelay1PulseDuration_TextChanged(null, null);
                tbRelay1PulsePause_TextChanged(null, null);
            }

            this.lRelay1SwitchOn.Visible = !lvzActive;
            this.tbRelay1SwitchOn.Visible = !lvzActive;
            this.lRelay1SwitchOnUnit.Visible = !lvzActive;

            this.lRelay1SwitchOff.Visible = !lvzActive;
            this.tbRelay1SwitchOff.Visible = !lvzActive;
            this.lRelay1SwitchOffUnit.Visible = !lvzActive;

            this.cbRelay1WarningSound.Visible = !lvzActive;

            // The duration controls are reshown only when leaving pulse mode with the sound box
            // checked. With it unchecked, their visibility is left unchanged.
            if (cbRelay1WarningSound.Checked && !lvzActive)
            {
                this.lbRelay1WarningSoundDuration.Visible = true;
                this.tbRelay1WarningSoundDuration.Visible = true;
                this.lRelay1WarningSoundDurationUnit.Visible = true;
            }

            this.cbRelay1Inverted.Visible = !lvzActive;
            this.cbRelay1FilterOn.Visible = !lvzActive;


            lbRelay1PulseDuration.Visible = lvzActive;
            lbRelay1PulseDurationUnit.Visible = lvzActive;
            tbRelay1PulseDuration.Visible = lvzActive;

            lbRelay1PulsePause.Visible = lvzActive;
            lbRelay1PulsePauseUnit.Visible = lvzActive;
            tbRelay1PulsePause.Visible = lvzActive;
        }

        /// <summary>
        /// Relay 2 copy of lvzRelay1, with the same visibility rules, the same fixed "0,0" and
        /// "0,5" texts and the same pulse-handler calls.
        /// </summary>
        public void lvzRelay2(bool lvzActive)
        {
            if (lvzActive)
            {
                this.lRelay2Hyster.Visible = false;
                lbRelay2Hysteresis.Visible = false;

                this.tbRelay2Hyster.Visible = false;
                this.tbRelay2Hyster.Text = "0,0";

                lRelay2Value.Visible = false;
                lbRelay2SwitchingValue.Visible = false;

                this.tbRelay2Value.Visible = false;
                this.tbRelay2Value.Text = "0,5";

                this.lbRelay2WarningSoundDuration.Visible = false;
                this.tbRelay2WarningSoundDuration.Visible = false;
                this.lRelay2WarningSoundDurationUnit.Visible = false;

                tbRelay2PulseDuration_TextChanged(null, null);
                tbRelay2PulsePause_TextChanged(null, null);
            }

            this.lRelay2SwitchOn.Visible = !lvzActive;
            this.tbRelay2SwitchOn.Visible = !lvzActive;
            this.lRelay2SwitchOnUnit.Visible = !lvzActive;

            this.lRelay2SwitchOff.Visible = !lvzActive;
            this.tbRelay2SwitchOff.Visible = !lvzActive;
            this.lRelay2SwitchOffUnit.Visible = !lvzActive;

            this.cbRelay2WarningSound.Visible = !lvzActive;

            // As for relay 1, the duration controls are reshown only when inactive and the warning
            // sound is checked.
            if (cbRelay2WarningSound.Checked && !lvzActive)
            {
                this.lbRelay2WarningSoundDuration.Visible = true;
                this.tbRelay2WarningSoundDuration.Visible = true;
                this.lRelay2WarningSoundDurationUnit.Visible = true;
            }

            this.cbRelay2Inverted.Visible = !lvzActive;
            this.cbRelay2FilterOn.Visible = !lvzActive;

            lbRelay2PulseDuration.Visible = lvzActive;
            lbRelay2PulseDurationUnit.Visible = lvzActive;
            tbRelay2PulseDuration.Visible = lvzActive;

            lbRelay2PulsePause.Visible = lvzActive;
            lbRelay2PulsePauseUnit.Visible = lvzActive;
            tbRelay2PulsePause.Visible = lvzActive;
        }


        #endregion relay events


    }
}
