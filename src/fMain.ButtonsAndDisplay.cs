/*
 * Event handlers for the main form that move values between the controls and Device.parameter.user
 * and run device commands: reading, sending and saving settings, parameter files, zeroing,
 * teaching and logging. Numeric text boxes are checked by CheckCopyInt32Value, CheckCopyFloatValue
 * or an inline try/convert, and a value is stored only when that check passes. Option combo boxes
 * set or clear bits in configFlagsUser or write small codes into single fields. Several handlers
 * skip their work while autoUpdate is set, so that filling the controls from device data does not
 * write back or refresh again. Text boxes that fail are turned red and their names are kept in
 * errorValues.
 */
using System;
using System.Windows.Forms;

namespace P26s2 {
	public partial class fMain : Form {
		/// <summary>
		/// Stores the relay 2 switch-off delay only when the text passes the integer check for the
		/// range 0 to 30000; otherwise the stored value stays as it was.
		/// </summary>
		private void tbRelay2SwitchOff_TextChanged(Object sender, System.EventArgs e) {
			Int32 i32val = 0;
			if (CheckCopyInt32Value(ref tbRelay2SwitchOff, 1, true, 0, 30000, ref i32val)) {
				Device.parameter.user.warnDelayOffMs_R2 = (UInt32) i32val;
			}
		}

		private void cbRelay2FilterOn_CheckedChanged(Object sender, System.EventArgs e) {
			// Each state of the check box touches only the filterRelay2 bit, so the other flags in
			// configFlagsUser are kept.
			if (cbRelay2FilterOn.Checked) Device.parameter.user.configFlagsUser |= Device.PC_ConfigFlagsBits.filterRelay2; else Device.parameter.user.configFlagsUser &= ~Device.PC_ConfigFlagsBits.filterRelay2;
		}

		private void bParSend_Click(Object sender, System.EventArgs e) {
			// The selected parameter name and the raw text go to WriteParameter; on failure the
			// value box is overwritten with "Error" so the failed send can be seen.
			if (!Device.WriteParameter(cbParSelect.Text, tbParValue.Text)) tbParValue.Text = "Error";
		}

		private void bZero_Click(Object sender, System.EventArgs e) {
			Device.StartZero();
		}

		private void bTeachPAbs_Click(Object sender, System.EventArgs e) {
			// Only shows a message; nothing is sent to the device.
			MessageBox.Show("Funktion noch nicht implementiert!");
		}

		/// <summary>
		/// Parameters are read from the chosen file with the current ModeUser, then refreshAll
		/// redraws every control from the loaded values; a cancelled dialog changes nothing.
		/// </summary>
		private void tsmiFileOpen_Click(Object sender, System.EventArgs e) {
			if (ofdMain.ShowDialog() == DialogResult.OK) {
				Device.ReadParameterFile(ofdMain.FileName, ModeUser);
				refreshAll();
			}
		}

		/// <summary>
		/// Builds a suggested file name from the teach data before the dialog opens; the prefix is
		/// "P26" unless the isP2x20 teach flag is set, which makes it "P29".
		/// </summary>
		private void tsmiFileSave_Click(Object sender, System.EventArgs e) {
			String SensBez = "P26";
			if ((Device.parameter.teach.configFlags & Device.PC_TeachConfigFlagsBits.isP2x20) != 0) {
				SensBez = "P29";
			}

			// The default name is set only when a serial number is present. varNo is divided by
			// 10000 with four decimals and any comma becomes a dot so the name does not depend on
			// the culture; for example varNo 12345 and serNo 42 give "P261.2345_" + dateCode +
			// "0042".
			if (Device.parameter.teach.serNo != 0) sfdMain.FileName = SensBez + (Convert.ToDouble(Device.parameter.teach.varNo) / 10000).ToString("F4").Replace(',', '.') + "_" + Device.parameter.teach.dateCode.ToString() + Device.parameter.teach.serNo.ToString("D4");

			if (sfdMain.ShowDialog() == DialogResult.OK) {
				Device.WriteParameterFile(sfdMain.FileName, ModeUser);
			}
		}

		/// <summary>
		/// Clears the two value charts and both buffers of measured and derived values together, so
		/// the charts and the stored data stay in step.
		/// </summary>
		private void bIstwerteClear_Click(Object sender, System.EventArgs e) {
			pcIstwert.Clear();
			pcIstwertRad.Clear();
			pressureValues.Clear();
			derivedValues.Clear();
		}

		/// <summary>
		/// The follow-up work runs only when deviceDataPresent is set after getDeviceData.
		/// </summary>
		private void bReadSettings_Click(Object sender, System.EventArgs e) {

			getDeviceData();

			if (deviceDataPresent) {
				refreshAll();
				// Calls the mode handler directly so that the labels and units that depend on the
				// mode are rebuilt for the mode just read.
				cbMode_SelectedValueChanged(null, null);
				// Removes any marking from the scaling and relay boxes, since they now hold values
				// read from the device.
				tbclearMark(tbRadKFactor, null);
				tbclearMark(tbUScaleLower, null);
				tbclearMark(tbUScaleUpper, null);
				tbclearMark(tbIScaleLower, null);
				tbclearMark(tbIScaleUpper, null);
				tbclearMark(tbRelay1Hyster, null);
				tbclearMark(tbRelay1Value, null);
				tbclearMark(tbRelay2Hyster, null);
				tbclearMark(tbRelay2Value, null);
				MessageBox.Show(Language.GetText("ParameterGelesenOK"));
			} else MessageBox.Show(Language.GetText("ParameterGelesenErr"));
		}

		private void bSendSettings_Click(Object sender, System.EventArgs e) {
			// The && means SaveParameter runs only after SendConfig has succeeded; either failure
			// gives the same error message.
			if (Device.SendConfig(Device.PAR_USER, false) && Device.SaveParameter(Device.PAR_USER)) {
				MessageBox.Show(Language.GetText("ParameterGeschriebenOK"));
			} else MessageBox.Show(Language.GetText("ParameterGeschriebenErr"));
		}

		private void bReadDefaultSettings_Click(Object sender, System.EventArgs e) {
			// Both the default read and the read of the teach, user and software-version lists
			// must succeed before anything is shown.
			if (Device.ReadDefaultUserParameter() && Device.ReadParameterList(Device.PAR_TEACH | Device.PAR_USER | Device.PAR_SW_VER)) {
				// device_parameter is set from parameter so that it matches the values just read.
				Device.device_parameter = Device.parameter;
				refreshAll();
				MessageBox.Show(Language.GetText("DefaultParameterGelesenOK"));
			} else MessageBox.Show(Language.GetText("DefaultParameterGelesenErr"));
		}

		private void cbValveOffCmd_CheckedChanged(Object sender, System.EventArgs e) {
			Device.SetValveStateToOff(cbValveOffCmd.Checked);
		}

		/// <summary>
		/// Sets or clears the normRadOut bit in configFlagsUser.
		/// </summary>
		private void cbPTCNorm_CheckedChanged(Object sender, EventArgs e) {
			if (cbPTCNorm.Checked) {
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.normRadOut;
			}
			else {
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.normRadOut;
			}

			// NormRadOut is true only when both normOutput and normRadOut are set, so this box on
			// its own does not turn it on.
			Language.NormRadOut = ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0);
			// The redraw is skipped during autoUpdate, because the form is already being filled
			// then.
			if (!autoUpdate) refreshAll();
		}

		private void tbSpanCorrection_TextChanged(Object sender, EventArgs e) {
			// Edits are ignored while autoUpdate fills the form; a typed value is stored only when
			// it lies between -5 and 5.
			if (!autoUpdate) {
				float val = 0f;
				if (CheckCopyFloatValue(ref tbSpanCorrection, 1, true, -5, 5, ref val)) {
					Device.parameter.user.pDiffCorrection = val;
				}
			}
		}

		private void tbPTCNormT_TextChanged(Object sender, EventArgs e) {

			if (!autoUpdate) {

				float val = 0f;
				// The limits -50 and 100 are converted into the current display unit so the check
				// matches what the user types, and the accepted value is turned into Kelvin for
				// storage; for example, typing 20 with Celsius shown stores about 293.15.
				if (CheckCopyFloatValue(ref tbPTCNormT, 1, 0f, true, Language.translateTemperature(-50), Language.translateTemperature(100), ref val, false))
					Device.parameter.user.radNormT = (float) Language.translateToKelvin(val);
			}
		}

		private void tbPTCNormPAbs_TextChanged(Object sender, EventArgs e) {
			if (!autoUpdate) {

				float val = 0f;
				// Accepts values from 40000 to 300000 only; outside autoUpdate a valid entry goes
				// straight into radNormPAbs.
				if (CheckCopyFloatValue(ref tbPTCNormPAbs, .01, true, 40000f, 300000f, ref val))
					Device.parameter.user.radNormPAbs = val;
			}
		}

		/// <summary>
		/// The grid is restyled on every cell paint according to its visibility: when visible it is
		/// editable with window colours, when hidden it is grey and read-only.
		/// </summary>
		private void dgvPTCList_CellPainting(Object sender, DataGridViewCellPaintingEventArgs e) {

			if (dgvPTCList.Visible) {
				dgvPTCList.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
				dgvPTCList.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
				dgvPTCList.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
				dgvPTCList.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
				dgvPTCList.ReadOnly = false;
				dgvPTCList.EnableHeadersVisualStyles = true;
			}
			else {
				dgvPTCList.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
				dgvPTCList.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.GrayText;
				dgvPTCList.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.SystemColors.Control;
				dgvPTCList.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.SystemColors.GrayText;

				// Clearing the current cell means no cell stays selected or in edit mode while the
				// grid is read-only.
				dgvPTCList.CurrentCell = null;

				dgvPTCList.ReadOnly = true;
				dgvPTCList.EnableHeadersVisualStyles = false;
			}
		}

		private void bLogClear_Click(Object sender, System.EventArgs e) {
			lbLog.Items.Clear();
		}

		private void bLogSave_Click(Object sender, System.EventArgs e) {
			// Writes the log list to a text file, one line per entry, using each item's ToString.
			sfd.Filter = "*.txt|*.txt";
			if (sfd.ShowDialog() == DialogResult.OK) {
				System.IO.StreamWriter sw = new System.IO.StreamWriter(sfd.FileName);
				foreach (Object item in lbLog.Items) sw.WriteLine(item.ToString());
				sw.Close();
			}
		}

		private void cbLogActive_CheckedChanged(Object sender, EventArgs e) {
			// Copies the numeric up-down value into LogTime each time the check box changes; the
			// cast to int drops any fractional part.
			LogTime = (int) nudLogTime.Value;
		}

		private void label1_Click(Object sender, EventArgs e) {

		}

		private void label2_Click(Object sender, EventArgs e) {

		}

		private void label3_Click(Object sender, EventArgs e) {

		}

		private void label4_Click(Object sender, EventArgs e) {

		}

		private void label5_Click(Object sender, EventArgs e) {

		}

		private void label6_Click(Object sender, EventArgs e) {

		}

		private void listBox1_SelectedIndexChanged(Object sender, EventArgs e) {

		}

		private void lbActValues_SelectedIndexChanged(Object sender, EventArgs e) {

		}

		private void checkBox1_CheckedChanged(Object sender, EventArgs e) {

		}

		private void lbLogErrors_SelectedIndexChanged(Object sender, EventArgs e) {

		}

		private void button1_Click_1(Object sender, EventArgs e) {
			// The index of the selected list entry is passed as the byte argument to TeachRtdSt.
			Device.TeachRtdSt((byte)this.cobTeachRTD.SelectedIndex);
		}

		private void cobTeachRTD_SelectedIndexChanged(Object sender, EventArgs e) {

		}

		private void lbLog_SelectedIndexChanged(Object sender, EventArgs e) {
		}

		private void nudLogTime_ValueChanged(Object sender, EventArgs e) {

		}

		private void checkBox1_CheckedChanged_1(Object sender, EventArgs e) {}

		private void comboBox6_SelectedIndexChanged(Object sender, EventArgs e) {}

		/// <summary>
		/// Everything below is skipped until dgvPTCList has a data source, so a mode change made
		/// while the form is still loading has no effect.
		/// </summary>
		private void cbMode_SelectedValueChanged(Object sender, EventArgs e) {

			if (dgvPTCList.DataSource != null) {

				// Mode index 0 clears cbRad and any other mode sets it.
				if (cbMode.SelectedIndex != 0) {
					cbRad.Checked = true;
				}
				else {
					cbRad.Checked = false;
				}

				// Indexes 1, 2 and 3 each choose a display name for the derived value and the unit
				// list for cbUnitRad; index 0 keeps both as they are.
				if (cbMode.SelectedIndex == 1) {
					Language.Edit("NameRad", Language.GetTextArray("Volumenstrom"));
					cbUnitRad.DataSource = Language.namesUnitVS;
				}

				if (cbMode.SelectedIndex == 2) {
					Language.Edit("NameRad", Language.GetTextArray("Massenstrom"));
					cbUnitRad.DataSource = Language.namesUnitMF;
				}

				if (cbMode.SelectedIndex == 3) {
					Language.Edit("NameRad", Language.GetTextArray("Strömungssgeschwindigkeit"));
					cbUnitRad.DataSource = Language.namesUnitSG;
				}

				// Recolours the values that depend on the mode before the texts are rebuilt.
				colorOperatingModeRelatedValues();

				if (cbMode.SelectedIndex != 0) {
					// set special texts according to mode and configured rad string
					Language.NormRad = ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.unitRad & (int)visoUnitRad.MassStream) == 0);
					Language.NormRadOut = ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0);

					// The two arrays that get text appended are cloned, so the += below works on
					// fresh arrays; radName is only read.
					String[] radKFactorText = ((String[]) Language.GetTextArray("RadKFactor").Clone());
					String[] radName = Language.GetTextArray("NameRad");
					String[] radScal = ((String[]) Language.GetTextArray("RadScal").Clone());

					// Each language entry gets the derived-value name for the same index. For
					// example, a k-factor text "k factor" and the name "flow" become "k factor
					// (flow = k * √∆p)".
					for (Int32 i = 0; i < radKFactorText.Length; i++) {
						radKFactorText[i] += " (" + radName[i] + " = k * √∆p)";
						radScal[i] += radName[i];
					}

					Language.Edit("rbRadKFactor", radKFactorText);
					Language.Edit("lRadScal", radScal);
					Language.Edit("lIstwerteRadName", Language.GetTextArray("NameRad"));
					Language.Edit("lbDerivedValue", Language.GetTextArray("NameRad"));

					refreshChartRad();

					// After the language entries have been edited, the form's controls are
					// refreshed to show the new texts.
					RefreshObjects(this);
				}
			}
		}

		/// <summary>
		/// Toggles the chart area. Rotating by 90 degrees and later by 270 degrees returns the
		/// arrow image to where it started, and the height cRad.Height + 5 is added and later
		/// removed, so a pair of clicks leaves the layout unchanged.
		/// </summary>
		private void pbExpand_Click(Object sender, EventArgs e) {
			if (!expanded) {
				pbExpand.Image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
				pbExpand.Refresh();
				// gbRad grows by the chart height plus a 5 pixel gap, and the LVZ controls below
				// it move down by the same amount so they do not overlap.
				gbRad.Size = new System.Drawing.Size(gbRad.Width, gbRad.Height + cRad.Height + 5);
				cbLVZ.Top = cbLVZ.Top + cRad.Height + 5;
				gbLVZ.Top = gbLVZ.Top + cRad.Height + 5;
				expanded = true;
			}
			else {
				pbExpand.Image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
				pbExpand.Refresh();
				gbRad.Size = new System.Drawing.Size(gbRad.Width, gbRad.Height - cRad.Height - 5);
				cbLVZ.Top = cbLVZ.Top - cRad.Height - 5;
				gbLVZ.Top = gbLVZ.Top - cRad.Height - 5;
				expanded = false;
			}
		}

		private void tbRelay1WarningSoundDuration_TextChanged(Object sender, EventArgs e) {
			Int32 i32val = 0;
			// Durations from 0 to 1000 are accepted and stored as a UInt16, which holds that
			// range.
			if (CheckCopyInt32Value(ref tbRelay1WarningSoundDuration, 1, true, 0, 1000, ref i32val)) {
				
				Device.parameter.user.warnSoundLength_R1 = (UInt16) i32val;
			}
		}

		private void tbRelay2WarningSoundDuration_TextChanged(Object sender, EventArgs e) {
			Int32 i32val = 0;
			if (CheckCopyInt32Value(ref tbRelay2WarningSoundDuration, 1, true, 0, 1000, ref i32val)) {
				Device.parameter.user.warnSoundLength_R2 = (UInt16) i32val;
			}
		}
		/// <summary>
		/// Shows or hides every LVZ control together with setting or clearing the LVZ bit, so what
		/// is visible matches the flag that will be sent.
		/// </summary>
		private void cbLVZ_CheckedChanged(object sender, EventArgs e)
		{
			if (cbLVZ.Checked)
			{
				lbCurrentLVZ.Visible = true;
				tbCurrentLVZ.Visible = true;
				lbLVZUnit.Visible = true;
				gbLVZ.Visible = true;
				rbDisplayLVZ.Visible = true;
				lbLVZOperatingTime.Visible = true;
				tbLVZOperatingTime.Visible = true;
				lbLVZOperatingTimeUnit.Visible = true;
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.LVZ;
			}
			else
			{
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.LVZ;
				lbCurrentLVZ.Visible = false;
				tbCurrentLVZ.Visible = false;
				lbLVZUnit.Visible = false;
				gbLVZ.Visible = false;
				rbDisplayLVZ.Visible = false;
				lbLVZOperatingTime.Visible = false;
				tbLVZOperatingTime.Visible = false;
				lbLVZOperatingTimeUnit.Visible = false;
				// If the hidden LVZ radio button was the selected display value, the selection
				// moves to pressure so that dispValue does not keep the LVZ code.
				if (rbDisplayLVZ.Checked)
				{
					rbDisplayPressure.Checked = true;
				}
				// Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the
				// handler is called by hand to apply the reset mode.
				cbModeLVZ.SelectedIndex = 0;
				cbModeLVZ_SelectionChangeCommitted(null, null);
			}
		}
		/// <summary>
		/// The two colour-invert bits encode four choices: index 0 clears both, 1 sets only
		/// colourInvertOutOfBounds, 2 sets only colourInvertWarning and 3 sets both.
		/// </summary>
		private void cbColourChange_SelectionChangeCommitted(object sender, EventArgs e)
		{
			var temp = sender as ComboBox;
			if (temp.SelectedIndex == 0)
			{
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.colourInvertOutOfBounds;
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.colourInvertWarning;
			}
			else if (temp.SelectedIndex == 1)
			{
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.colourInvertOutOfBounds;
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.colourInvertWarning;
			}
			else if (temp.SelectedIndex == 2)
			{
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.colourInvertOutOfBounds;
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.colourInvertWarning;
			}
			else if (temp.SelectedIndex == 3)
			{
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.colourInvertOutOfBounds;
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.colourInvertWarning;
			}
		}
		/// <summary>
		/// Index 0 clears the protection bit. Index 1 sets it and also sets pwEntered.
		/// </summary>
		private void cbPasswordProtection_SelectionChangeCommitted(object sender, EventArgs e)
		{
			var temp = sender as ComboBox;
			if (temp.SelectedIndex == 0)
			{
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.protection;
			}
			else if (temp.SelectedIndex == 1)
			{
				pwEntered = true;
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.protection;
			}
		}
		/// <summary>
		/// Index 0 clears the proofOut bit and index 1 sets it; other bits are not touched.
		/// </summary>
		private void cbOverpressureProtection_SelectionChangeCommitted(object sender, EventArgs e)
		{
			var temp = sender as ComboBox;
			if (temp.SelectedIndex == 0)
			{
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.proofOut;
			}
			else if (temp.SelectedIndex == 1)
			{
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.proofOut;
			}
		}

		/// <summary>
		/// The selected index, 0 or 1, is stored directly as keySound.
		/// </summary>
		private void cbButtonSound_SelectionChangeCommitted(object sender, EventArgs e)
		{
			var temp = sender as ComboBox;
			if (temp.SelectedIndex == 0)
			{
				Device.parameter.user.keySound = 0;
			}
			else if (temp.SelectedIndex == 1)
			{
				Device.parameter.user.keySound = 1;
			}
		}

		/// <summary>
		/// Indexes 0 to 2 are stored as the same dispColor code.
		/// </summary>
		private void cbDisplayColour_SelectionChangeCommitted(object sender, EventArgs e)
		{
			var temp = sender as ComboBox;
			if (temp.SelectedIndex == 0)
			{
				Device.parameter.user.dispColor = 0;
			}
			else if (temp.SelectedIndex == 1)
			{
				Device.parameter.user.dispColor = 1;
			}
			else if (temp.SelectedIndex == 2)
			{
				Device.parameter.user.dispColor = 2;
			}
		}

		/// <summary>
		/// The list order differs from the code order for two entries: indexes 0 and 1 map straight
		/// across, but index 2 stores 3 and index 3 stores 2.
		/// </summary>
		private void cbLanguage_SelectionChangeCommitted(object sender, EventArgs e)
		{
			var temp = sender as ComboBox;
			if (temp.SelectedIndex == 0)
			{
				Device.parameter.user.dispLanguage = 0;
			}
			else if (temp.SelectedIndex == 1)
			{
				Device.parameter.user.dispLanguage = 1;
			}
			else if (temp.SelectedIndex == 2)
			{
				Device.parameter.user.dispLanguage = 3;
			}
			else if (temp.SelectedIndex == 3)
			{
				Device.parameter.user.dispLanguage = 2;
			}
		}

		private void cbDisplayedValue_SelectionChangeCommitted(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Index 0 clears the autoLogout bit and index 1 sets it.
		/// </summary>
		private void cbAutoLogout_SelectionChangeCommitted(object sender, EventArgs e)
		{
			var temp = sender as ComboBox;
			if (temp.SelectedIndex == 0)
			{
				Device.parameter.user.configFlagsUser &= ~Device.PC_CommandUserBits.autoLogout;
			}
			else if (temp.SelectedIndex == 1)
			{
				Device.parameter.user.configFlagsUser |= Device.PC_CommandUserBits.autoLogout;
			}
		}
		private void tbLogoutDelay_TextChanged(Object sender, EventArgs e) {
			Int32 i32val = 0;
			// The delay is entered in minutes, from 0 up to 60*24*7 = 10080. It is multiplied by
			// 60000 to get milliseconds, and the largest value, 604,800,000, fits in both Int32
			// and UInt32.
			if (CheckCopyInt32Value(ref tbLogoutDelay, 1, true, 0, 60*24*7, ref i32val)) {
				Device.parameter.user.inactivityThreshold_ms = (UInt32) (i32val * 60000);
				tbLogoutDelay.BackColor = System.Drawing.Color.White;
				errorValues.Remove(tbLogoutDelay.Name);
			}
		}

		/// <summary>
		/// Convert.ToByte throws on text that is not a number or is above 255; that exception is
		/// caught, so such input, like any value above 16, leaves ok false.
		/// </summary>
		private void tbBrightness_TextChanged(Object sender, EventArgs e)
		{
			Boolean ok = false;
			try
			{
				if (Convert.ToByte(tbBrightness.Text) <= 16)
				{
					Device.parameter.user.dispLum = Convert.ToByte(tbBrightness.Text);
					tbBrightness.BackColor = System.Drawing.Color.White;
					ok = true;
					errorValues.Remove(tbBrightness.Name);
				}
			}
			catch { }
			if (!ok)
			{
				tbBrightness.BackColor = System.Drawing.Color.Red;
				String name = tbBrightness.Name;
				// The name is added to errorValues only if it is not already there, so repeated
				// bad edits leave one entry.
				if (errorValues.Find(s=>s==name)==null) errorValues.Add(tbBrightness.Name);
			}
		}

		/// <summary>
		/// Same pattern as the brightness box, with an upper limit of 32.
		/// </summary>
		private void tbContrast_TextChanged(Object sender, EventArgs e)
		{
			Boolean ok = false;
			try
			{
				if (Convert.ToByte(tbContrast.Text) <= 32)
				{
					Device.parameter.user.dispContrast = Convert.ToByte(tbContrast.Text);
					tbContrast.BackColor = System.Drawing.Color.White;
					ok = true;
					errorValues.Remove(tbContrast.Name);
				}
			}
			catch { }
			if (!ok)
			{
				tbContrast.BackColor = System.Drawing.Color.Red;
				String name = tbContrast.Name;
				if (errorValues.Find(s => s == name) == null) errorValues.Add(tbContrast.Name);
			}
		}

		/// <summary>
		/// Each display radio button stores its own fixed dispValue code only when it becomes
		/// checked, so the unchecking event of the previous button writes nothing.
		/// </summary>
		private void rbDisplayPressure_CheckedChanged(Object sender, EventArgs e)
		{
			if (rbDisplayPressure.Checked)
			{
				Device.parameter.user.dispValue = 20;
			}
		}

		private void rbDisplayRad_CheckedChanged(Object sender, EventArgs e)
		{
			if (rbDisplayRad.Checked)
			{
				// The code depends on the operating mode; with mode index 0 no case matches and
				// dispValue is left unchanged.
				switch (cbMode.SelectedIndex)
				{
					case 1:
						Device.parameter.user.dispValue = 23;
						break;
					case 2:
						Device.parameter.user.dispValue = 25;
						break;
					case 3:
						Device.parameter.user.dispValue = 27;
						break;
				}
				
			}
		}

		private void rbDisplayTemperature_CheckedChanged(Object sender, EventArgs e)
		{
			if (rbDisplayTemperature.Checked)
			{
				Device.parameter.user.dispValue = 29;
			}
		}

		private void rbDisplayLVZ_CheckedChanged(Object sender, EventArgs e)
		{
			if (rbDisplayLVZ.Checked)
			{
				Device.parameter.user.dispValue = 1;
			}
		}

		private void rbDisplayPressureAbsolute_CheckedChanged(Object sender, EventArgs e)
		{
			if (rbDisplayPressureAbsolute.Checked)
			{
				Device.parameter.user.dispValue = 3;
			}
		}

		/// <summary>
		/// Maps the sensor type byte to the combo box index; a value that matches no case leaves
		/// the current selection as it is.
		/// </summary>
		private void updateTempsensor(Byte TempsensorType)
		{
			switch ((TempSensor)TempsensorType)
			{
				case TempSensor.PT100:
					cbTempsensor.SelectedIndex = 0;
					break;
				case TempSensor.PT1000:
					cbTempsensor.SelectedIndex = 1;
					break;
				case TempSensor.mA0_20:
					cbTempsensor.SelectedIndex = 2;
					break;
				case TempSensor.mA4_20:
					cbTempsensor.SelectedIndex = 3;
					break;
			}
		}

		private void cbTempsensor_SelectionChangeCommitted(object sender, EventArgs e)
		{
			switch (cbTempsensor.SelectedIndex)
			{
				// The two RTD choices hide the scale fields and show the temperature offset
				// instead.
				case 0:
					tbPTCTempScalH.Visible = false;
					lbUnitPTCTempL.Visible = false;
					lbUnitPTCTempH.Visible = false;
					tbPTCTempScalL.Visible = false;
					lPTCTempScalH.Visible = false;
					lPTCTempScalL.Visible = false;
					lbUnitDerivedTemp.Visible = true;
					tbTempOffset.Visible = true;
					lbTempOffset.Visible = true;
					Device.parameter.user.TempSensorType = (byte)TempSensor.PT100;
					break;
				case 1:
					tbPTCTempScalH.Visible = false;
					tbPTCTempScalL.Visible = false;
					lbUnitPTCTempL.Visible = false;
					lbUnitPTCTempH.Visible = false;
					lPTCTempScalH.Visible = false;
					lPTCTempScalL.Visible = false;
					lbUnitDerivedTemp.Visible = true;
					tbTempOffset.Visible = true;
					lbTempOffset.Visible = true;
					Device.parameter.user.TempSensorType = (byte)TempSensor.PT1000;
					break;
				// The current-input choices show the low/high scale fields and hide the offset.
				// The low-scale label text is chosen per range, then read back into the label.
				case 2:
					tbPTCTempScalH.Visible = true;
					tbPTCTempScalL.Visible = true;
					lbUnitPTCTempL.Visible = true;
					lbUnitPTCTempH.Visible = true;
					lPTCTempScalH.Visible = true;
					lPTCTempScalL.Visible = true;
					lbUnitDerivedTemp.Visible = false;
					tbTempOffset.Visible = false;
					lbTempOffset.Visible = false;
					Language.Edit("lPTCTempScalL", Language.GetTextArray("lPTCTempScalL0"));
					lPTCTempScalL.Text = Language.GetText("lPTCTempScalL");
					Device.parameter.user.TempSensorType = (byte)TempSensor.mA0_20;
					break;
				case 3:
					tbPTCTempScalH.Visible = true;
					tbPTCTempScalL.Visible = true;
					lbUnitPTCTempL.Visible = true;
					lbUnitPTCTempH.Visible = true;
					lPTCTempScalH.Visible = true;
					lPTCTempScalL.Visible = true;
					lbUnitDerivedTemp.Visible = false;
					tbTempOffset.Visible = false;
					lbTempOffset.Visible = false;
					Language.Edit("lPTCTempScalL", Language.GetTextArray("lPTCTempScalL4"));
					lPTCTempScalL.Text = Language.GetText("lPTCTempScalL");
					Device.parameter.user.TempSensorType = (byte)TempSensor.mA4_20;
					break;
			}
		}

		/// <summary>
		/// Checks both scale boxes, not only the one that lost focus, because the rule that low and
		/// high must differ involves both. Nothing is stored here.
		/// </summary>
		private void tbPTCTempScal_Validate(object sender, EventArgs e)
		{
			float val = 0f;
			try
			{
				// Passes only when the value is in range (-200 to 500, converted to the display
				// unit) and differs from the high value; if either text cannot be converted, the
				// catch below marks the box red.
				if (CheckCopyFloatValue(ref tbPTCTempScalL, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref val) && Convert.ToSingle(tbPTCTempScalL.Text) != Convert.ToSingle(tbPTCTempScalH.Text))
				{
					errorValues.Remove(tbPTCTempScalL.Name);
				}
				else if (Convert.ToSingle(tbPTCTempScalL.Text) == Convert.ToSingle(tbPTCTempScalH.Text))
				{
					tbPTCTempScalL.BackColor = System.Drawing.Color.Red;
					if (errorValues.Find(s => s == tbPTCTempScalL.Name) == null)
					{
						// The name goes into errorValues only while the box is visible, so hidden
						// current-input fields do not count as errors for RTD sensors.
						if (tbPTCTempScalL.Visible)
						{
							errorValues.Add(tbPTCTempScalL.Name);
						}
					}
				}
			}
			catch
			{
				tbPTCTempScalL.BackColor = System.Drawing.Color.Red;
				if (errorValues.Find(s => s == tbPTCTempScalL.Name) == null)
				{
					if (tbPTCTempScalL.Visible)
					{
						errorValues.Add(tbPTCTempScalL.Name);
					}
				}
			}

			val = 0f;
			try
			{
				if (CheckCopyFloatValue(ref tbPTCTempScalH, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref val) && Convert.ToSingle(tbPTCTempScalL.Text) != Convert.ToSingle(tbPTCTempScalH.Text))
				{
					errorValues.Remove(tbPTCTempScalH.Name);
				}
				else if (Convert.ToSingle(tbPTCTempScalL.Text) == Convert.ToSingle(tbPTCTempScalH.Text))
				{
					tbPTCTempScalH.BackColor = System.Drawing.Color.Red;
					if (errorValues.Find(s => s == tbPTCTempScalH.Name) == null)
					{
						if (tbPTCTempScalH.Visible)
						{
							errorValues.Add(tbPTCTempScalH.Name);
						}
					}
				}
			}
			catch
			{
				tbPTCTempScalH.BackColor = System.Drawing.Color.Red;
				if (errorValues.Find(s => s == tbPTCTempScalH.Name) == null)
				{
					if (tbPTCTempScalH.Visible)
					{
						errorValues.Add(tbPTCTempScalH.Name);
					}
				}
			}
		}

		/// <summary>
		/// Both boxes are checked again on each edit, but only the box that raised the event has
		/// its value stored. The other is only re-marked, so making the values differ in one box
		/// clears the error on both.
		/// </summary>
		private void tbPTCTempScal_TextChanged(object sender, EventArgs e)
		{
			float val = 0f;
			try
			{
				if (CheckCopyFloatValue(ref tbPTCTempScalL, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref val) && Convert.ToSingle(tbPTCTempScalL.Text) != Convert.ToSingle(tbPTCTempScalH.Text))
				{
					if (sender == tbPTCTempScalL)
					{
						// The low box is stored in extTemperatureScale_0, and the high box below
						// in extTemperatureScale_20.
						Device.parameter.user.extTemperatureScale_0 = val;
					}
					errorValues.Remove(tbPTCTempScalL.Name);
				}
				else if (Convert.ToSingle(tbPTCTempScalL.Text) == Convert.ToSingle(tbPTCTempScalH.Text))
				{
					tbPTCTempScalL.BackColor = System.Drawing.Color.Red;
					if (errorValues.Find(s => s == tbPTCTempScalL.Name) == null)
					{
						if (tbPTCTempScalL.Visible)
						{
							errorValues.Add(tbPTCTempScalL.Name);
						}
					}
				}
			}
			catch
			{
				tbPTCTempScalL.BackColor = System.Drawing.Color.Red;
				if (errorValues.Find(s => s == tbPTCTempScalL.Name) == null)
				{
					if (tbPTCTempScalL.Visible)
					{
						errorValues.Add(tbPTCTempScalL.Name);
					}
				}
			}

			val = 0f;
			try
			{
				if (CheckCopyFloatValue(ref tbPTCTempScalH, 1, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref val) && Convert.ToSingle(tbPTCTempScalL.Text) != Convert.ToSingle(tbPTCTempScalH.Text))
				{
					if (sender == tbPTCTempScalH)
					{
						Device.parameter.user.extTemperatureScale_20 = val;
					}
					errorValues.Remove(tbPTCTempScalH.Name);
				}
				else if (Convert.ToSingle(tbPTCTempScalL.Text) == Convert.ToSingle(tbPTCTempScalH.Text))
				{
					tbPTCTempScalH.BackColor = System.Drawing.Color.Red;
					if (errorValues.Find(s => s == tbPTCTempScalH.Name) == null)
					{
						if (tbPTCTempScalH.Visible)
						{
							errorValues.Add(tbPTCTempScalH.Name);
						}
					}
				}
			}
			catch
			{
				tbPTCTempScalH.BackColor = System.Drawing.Color.Red;
				if (errorValues.Find(s => s == tbPTCTempScalH.Name) == null)
				{
					if (tbPTCTempScalH.Visible)
					{
						errorValues.Add(tbPTCTempScalH.Name);
					}
				}
			}
		}

		/// <summary>
		/// The unit is stored only outside autoUpdate, and the related values are recoloured only
		/// when the index really changes. The check runs before the store, so the old unit can
		/// still be compared.
		/// </summary>
		private void cbUnitTemp_SelectionChangeCommitted(object sender, EventArgs e)
		{
			if (!autoUpdate)
			{
				if (Device.parameter.user.unitTemperature != (byte)cbUnitTemp.SelectedIndex)
				{
					colorTemperatureRelatedValues();
				}
				Device.parameter.user.unitTemperature = (byte)cbUnitTemp.SelectedIndex;
			}
			// The language unit and the displayed unit are updated even during autoUpdate, so
			// values loaded from the device show in the right unit.
			Language.UnitTemperature = cbUnitTemp.SelectedIndex;
			displayUpdateTemperatureUnit();
		}

		/// <summary>
		/// Outside autoUpdate, the duration controls are shown or hidden with the check box. The
		/// text is set to 30 or 0, and its TextChanged handler then stores that duration, so
		/// clearing the box writes a zero length.
		/// </summary>
		private void cbRelay2WarningSound_CheckedChanged(object sender, EventArgs e)
		{
			if (!autoUpdate)
			{
				lRelay2WarningSoundDurationUnit.Visible = cbRelay2WarningSound.Checked;
				tbRelay2WarningSoundDuration.Visible = cbRelay2WarningSound.Checked;
				lbRelay2WarningSoundDuration.Visible = cbRelay2WarningSound.Checked;
				if (cbRelay2WarningSound.Checked) tbRelay2WarningSoundDuration.Text = "30";
				else tbRelay2WarningSoundDuration.Text = "0";
			}
		}

		/// <summary>
		/// Same pattern for relay 1: checking sets the duration to 30 and unchecking sets it to 0,
		/// and the relay 1 text handler stores the new length.
		/// </summary>
		private void cbRelay1WarningSound_CheckedChanged(object sender, EventArgs e)
		{
			if (!autoUpdate)
			{
				lRelay1WarningSoundDurationUnit.Visible = cbRelay1WarningSound.Checked;
				tbRelay1WarningSoundDuration.Visible = cbRelay1WarningSound.Checked;
				lbRelay1WarningSoundDuration.Visible = cbRelay1WarningSound.Checked;
				if (cbRelay1WarningSound.Checked) tbRelay1WarningSoundDuration.Text = "30";
				else tbRelay1WarningSoundDuration.Text = "0";
			}
		}
	}
}
