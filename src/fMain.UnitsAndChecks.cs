/*
 * Converts settings between the units the user sees and the values kept in Device.parameter,
 * checks text-box input, and keeps unit lists, labels and bits of configFlagsUser in step with the
 * form's check boxes and radio buttons. The CheckCopy helpers parse a box. On failure they paint
 * it red and record its name in errorValues; on success they restore its color, using orange when
 * the box is listed in changed. The color* methods fill changed with boxes whose meaning shifts
 * after a unit or mode change. Handlers write to Device.parameter only while autoUpdate is false,
 * and code that sets a control itself raises autoUpdate around the change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO.Compression;
using System.Management;

namespace P26s2
{
    public partial class fMain : Form
    {
        /// <summary>
        /// Turns a pressure in the user's unit into the device value by dividing by Language.ScaleD
        /// in double and narrowing to float; with ScaleD 2, an entry of 10 gives 5.
        /// </summary>
        private float ScaleToDeviceD(double value)
        {
            return (float)(value / Language.ScaleD);
        }

        /// <summary>
        /// Divides by the form's ScaleRad in float arithmetic, with no rounding.
        /// </summary>
        private float ScaleToDeviceRad(float value)
        {
            return (value / ScaleRad);
        }

        /// <summary>
        /// Maps each listed unitList member to its position 0 to 9 in the order of the cases. Any
        /// other value falls through to 0, so the result cannot tell it apart from m3_s.
        /// </summary>
        private UInt16 UnitRadToUser(unitList value)
        {
            switch (value)
            {
                case unitList.m3_s:         return 0;
                case unitList.m3_h:         return 1;
                case unitList.kg_s:         return 2;
                case unitList.kg_min:       return 3;
                case unitList.kg_h:         return 4;
                case unitList.m_s:          return 5;
                case unitList.mph:          return 6;
                case unitList.f_s:          return 7;
                case unitList.f_min:        return 8;
                case unitList.km_h:         return 9;
            }
            return 0;
        }

        /// <summary>
        /// Converts a device temperature, on the same scale as the Celsius setting, into the unit
        /// in Device.parameter.user.unitTemperature. An unknown setting is handled as Celsius
        /// through the default label. Kelvin adds CKFaktor; Fahrenheit turns 25 into 25 * 9 / 5 +
        /// 32 = 77.
        /// </summary>
        private float ScaleToUserTemp(float temperature_dC, bool truncate)
        {
            float temperature;
            switch (Device.parameter.user.unitTemperature)
            {
                default:
                case (int)unitTemp.Celsius: temperature = temperature_dC; break;
                case (int)unitTemp.Kelvin: temperature = temperature_dC + CKFaktor; break;
                case (int)unitTemp.Fahrenheit: temperature = temperature_dC * 9f / 5f + 32f; break;
            }

            // Optional rounding to two decimals, done on the value widened to double, so 21.4567
            // becomes 21.46; Math.Round's default midpoint rule rounds ties to even.
            if (truncate) temperature = Convert.ToSingle(Math.Round(temperature, 2));

            return temperature;
        }

        /// <summary>
        /// Inverse of ScaleToUserTemp, reading the same unitTemperature setting, so the two
        /// switches must change together. Kelvin subtracts CKFaktor; Fahrenheit turns 77 into (77 -
        /// 32) / 9 * 5 = 25.
        /// </summary>
        private float ScaleToDeviceTemp(float temperature, bool truncate)
        {
            float temperature_dC;
            switch (Device.parameter.user.unitTemperature)
            {
                default:
                case (int)unitTemp.Celsius: temperature_dC = temperature; break;
                case (int)unitTemp.Kelvin: temperature_dC = temperature - CKFaktor; break;
                case (int)unitTemp.Fahrenheit: temperature_dC = (temperature - 32f) / 9f * 5f; break;
            }

            // Rounding comes after the conversion, so a Fahrenheit entry of 70 gives 21.111… and
            // is returned as 21.11.
            if (truncate) temperature_dC = Convert.ToSingle(Math.Round(temperature_dC, 2));

            return temperature_dC;
        }

        /// <summary>
        /// Parses the box through CheckCopyFloatValue with scale 1 and no range check. A box whose
        /// text does not parse is painted red and left as it is, not overwritten.
        /// </summary>
        private void CheckUpdateTextBox(ref TextBox tb, float fValue)
        {
            float f_tbvalue = 0;
            if (CheckCopyFloatValue(ref tb, 1, false, 0, 0, ref f_tbvalue))
            {
                // Exact float comparison: any difference, however small, replaces the text with
                // fValue.ToString() in the current culture, while an equal value keeps the text as
                // the user typed it.
                if (fValue != f_tbvalue) tb.Text = fValue.ToString();
            }
        }

        /// <summary>
        /// Shorthand for the full overload with offset 0, so the result is the parsed number
        /// divided by scale.
        /// </summary>
        private bool CheckCopyFloatValue(ref TextBox tb, double scale, bool checkMinMax,
            double min, double max, ref float fValue)
        {
            return CheckCopyFloatValue(ref tb, scale, 0, checkMinMax, min, max, ref fValue);
        }

        /// <summary>
        /// Parses tb.Text, applies scale and offset, can range-check the result, and writes fValue
        /// only on success; on failure fValue keeps its previous value. With scale 10, offset 5 and
        /// text 150, the default order gives 150 / 10 + 5 = 20, while OffsetFirst gives (150 + 5) /
        /// 10 = 15.5.
        /// </summary>
        private bool CheckCopyFloatValue(ref TextBox tb, double scale, float offset, bool checkMinMax,
            double min, double max, ref float fValue, bool OffsetFirst = false)
        {
            bool ret = true;
            double tbvalue = 0;
            float f_tbvalue = 0;
            try
            {
                tbvalue = Convert.ToDouble(tb.Text);
                if (OffsetFirst)
                {
                    tbvalue += offset;
                }
                tbvalue /= scale;
                if (!OffsetFirst)
                {
                    tbvalue += offset;
                }
                f_tbvalue = (float)tbvalue;
                // min and max bound the converted value, not the typed text, and both ends are
                // inclusive.
                if (checkMinMax)
                {
                    if (f_tbvalue < min) ret = false;
                    if (f_tbvalue > max) ret = false;
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            // On success the box returns to the window color and its name leaves errorValues.
            if (ret)
            {
                fValue = f_tbvalue;
                tb.BackColor = SystemColors.Window;
                // A box listed in changed stays orange after a valid entry, so the change mark
                // survives validation.
                if (changed.Contains(tb)) { tb.BackColor = Color.Orange; }
                errorValues.Remove(tb.Name);
            }
            else
            {
                // On failure the box turns red and its name is recorded only once. Hidden boxes
                // are painted but not added, so errors in invisible fields stay out of
                // errorValues.
                tb.BackColor = Color.Red;
                string tbName = tb.Name;
                if (errorValues.Find(s => s == tbName) == null)
                    if (tb.Visible) errorValues.Add(tb.Name);
            }
            return ret;
        }

        /// <summary>
        /// Integer counterpart of CheckCopyFloatValue. Convert.ToInt32 on a string accepts only
        /// whole numbers, so text with decimals fails. The division by scale is rounded back to int
        /// with ties to even: with scale 10, 25 gives 2 and 35 gives 4. checkMinMaxBeforeScale
        /// decides whether min and max bound the typed number or the scaled one.
        /// </summary>
        private bool CheckCopyInt32Value(ref TextBox tb, double scale, bool checkMinMax,
            int min, int max, ref Int32 iValue, bool checkMinMaxBeforeScale = false)
        {
            bool ret = true;
            Int32 tbvalue = 0;
            try
            {
                tbvalue = Convert.ToInt32(tb.Text);
                if (!checkMinMaxBeforeScale) tbvalue = Convert.ToInt32(tbvalue / scale);
                if (checkMinMax)
                {
                    if (tbvalue < min) ret = false;
                    if (tbvalue > max) ret = false;
                }
                // Scaling after the check means that text 1000, with range 0 to 1000 and scale 10,
                // passes and stores 100.
                if (checkMinMaxBeforeScale) tbvalue = Convert.ToInt32(tbvalue / scale);
            }
            catch (Exception)
            {
                // Format errors and overflow of Int32 both end here and mark the box as invalid.
                ret = false;
            }
            if (ret)
            {
                iValue = tbvalue;
                tb.BackColor = SystemColors.Window;
                if (changed.Contains(tb)) { tb.BackColor = Color.Orange; }
                errorValues.Remove(tb.Name);
            }
            else
            {
                // Unlike the float variant, the name goes into errorValues whether or not the box
                // is visible.
                tb.BackColor = Color.Red;
                string tbName = tb.Name;
                if (errorValues.Find(s => s == tbName) == null) errorValues.Add(tb.Name);
            }
            return ret;
        }

        /// <summary>
        /// Packs the check states into a bit mask, putting item x into bit x: with three items
        /// where the first and third are checked, the result is 0b101 = 5. After 64 items the mask
        /// has shifted out to zero, so later items add nothing.
        /// </summary>
        private UInt64 GetChkLstBox(CheckedListBox chkLstBox)
        {
            UInt64 mask = 1;
            UInt64 result = 0;
            for (int x = 0; x < chkLstBox.Items.Count; x++)
            {
                // Only CheckState.Checked sets the bit; Indeterminate counts as clear.
                if (chkLstBox.GetItemCheckState(x) == CheckState.Checked) result |= mask;
                mask <<= 1;
            }
            return result;
        }

        /// <summary>
        /// Inverse of GetChkLstBox. Every item is overwritten, checked exactly when its bit is set,
        /// so items past the 64th always end unchecked because the mask has become zero.
        /// </summary>
        private void SetChkLstBox(ref CheckedListBox chkLstBox, UInt64 value)
        {
            UInt64 mask = 1;
            for (int x = 0; x < chkLstBox.Items.Count; x++)
            {
                if ((value & mask) != 0) chkLstBox.SetItemCheckState(x, CheckState.Checked);
                else chkLstBox.SetItemCheckState(x, CheckState.Unchecked);
                mask <<= 1;
            }
        }

        /// <summary>
        /// Computes k * √|Δp| and gives it the sign of Δp, so a reversed pressure yields a negative
        /// value: Δp = -16 with k = 2 gives -8. Taking the absolute value first keeps Math.Sqrt
        /// from returning NaN.
        /// </summary>
        private float DeltaPtoRad(float deltaP, float kFactor)
        {
            float rad = kFactor * Convert.ToSingle(Math.Sqrt(Math.Abs(deltaP)));
            if (deltaP < 0) rad *= -1;
            return rad;
        }

        /// <summary>
        /// Adds the scale or switch-point boxes of every enabled output whose unit is differential
        /// pressure to changed. The boxes are not repainted here; colorTemperatureRelatedValues or
        /// the next CheckCopy call paints them. Entries are found by their translated text, and
        /// IndexOf gives -1 when that text is absent, which also matches a SelectedIndex of -1 when
        /// nothing is selected.
        /// </summary>
        private void colorPressureRelatedValues()
        {
            if (cbUOut.Checked &&
                cbUOutUnit.SelectedIndex == cbUOutUnit.Items.IndexOf(Language.GetText("DifferentialPressure")))
            {
                changed.Add(tbUScaleLower);
                changed.Add(tbUScaleUpper);
            }

            if (cbIOut.Checked &&
                cbIOutUnit.SelectedIndex == cbIOutUnit.Items.IndexOf(Language.GetText("DifferentialPressure")))
            {
                changed.Add(tbIScaleLower);
                changed.Add(tbIScaleUpper);
            }

            if (cbRelay1.Checked &&
                cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("DifferentialPressure")))
            { changed.Add(tbRelay1Value); changed.Add(tbRelay1Hyster); }

            if (cbRelay2.Checked &&
                cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("DifferentialPressure")))
            { changed.Add(tbRelay2Value); changed.Add(tbRelay2Hyster); }
        }

        /// <summary>
        /// Same marking for values that depend on the operating mode: the K-factor box while it is
        /// visible, plus the boxes of every enabled output whose unit is the derived value.
        /// </summary>
        private void colorOperatingModeRelatedValues()
        {
            if (tbRadKFactor.Visible) { changed.Add(tbRadKFactor); }

            if (cbUOut.Checked &&
                cbUOutUnit.SelectedIndex == cbUOutUnit.Items.IndexOf(Language.GetText("DerivedValue")))
            {
                changed.Add(tbUScaleLower);
                changed.Add(tbUScaleUpper);
            }

            if (cbIOut.Checked &&
                cbIOutUnit.SelectedIndex == cbIOutUnit.Items.IndexOf(Language.GetText("DerivedValue")))
            {
                changed.Add(tbIScaleLower);
                changed.Add(tbIScaleUpper);
            }

            if (cbRelay1.Checked &&
                cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("DerivedValue")))
            { changed.Add(tbRelay1Value); changed.Add(tbRelay1Hyster); }

            if (cbRelay2.Checked &&
                cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("DerivedValue")))
            { changed.Add(tbRelay2Value); changed.Add(tbRelay2Hyster); }
        }

        /// <summary>
        /// Marks the boxes that hold temperatures: outputs set to the temperature sensor, the
        /// temperature offset for sensor choices 0 and 1, and always tbPTCNormT. It then paints
        /// every box in changed orange, including boxes added by the other two color methods, but
        /// skips red ones so an input error stays visible over the change mark.
        /// </summary>
        private void colorTemperatureRelatedValues()
        {
            if (cbUOut.Checked &&
              cbUOutUnit.SelectedIndex == cbUOutUnit.Items.IndexOf(Language.GetText("TemperatureSensor")))
            {
                changed.Add(tbUScaleLower);
                changed.Add(tbUScaleUpper);
            }

            if (cbIOut.Checked &&
              cbIOutUnit.SelectedIndex == cbIOutUnit.Items.IndexOf(Language.GetText("TemperatureSensor")))
            {
                changed.Add(tbIScaleLower);
                changed.Add(tbIScaleUpper);
            }

            if (cbRelay1.Checked &&
                cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("TemperatureSensor")))
            { changed.Add(tbRelay1Value); changed.Add(tbRelay1Hyster); }

            if (cbRelay2.Checked &&
                cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("TemperatureSensor")))
            { changed.Add(tbRelay2Value); changed.Add(tbRelay2Hyster); }

            if (cbTempsensor.SelectedIndex == 0 || cbTempsensor.SelectedIndex == 1) { changed.Add(tbTempOffset); }

            changed.Add(tbPTCNormT);

            foreach (TextBox tb in changed)
            {
                if (tb.BackColor != Color.Red)
                {
                    tb.BackColor = Color.Orange;
                }
            }
        }

        /// <summary>
        /// Language.UnitD follows the combo even during automatic updates. Marking, storing the
        /// unit and refreshAll run only for user changes. The comparison must come before the
        /// assignment on the next lines, otherwise the stored unit would always equal the new index
        /// and nothing would be marked.
        /// </summary>
        private void cbUnitD_SelectedIndexChanged(object sender, EventArgs e)
        {
            Language.UnitD = cbUnitD.SelectedIndex;
            if (!autoUpdate)
            {
                if (Device.parameter.user.unit != (UInt16)cbUnitD.SelectedIndex)
                {
                    this.colorPressureRelatedValues();
                }

                Device.parameter.user.unit = (UInt16)cbUnitD.SelectedIndex;
                refreshAll();
            }

            // Runs on every change, automatic ones included, through the bIstwerteClear_Click
            // handler.
            bIstwerteClear_Click(null, null);
        }

        /// <summary>
        /// Shows gbUOut only while checked and keeps bit 34 of configFlagsUser equal to the check
        /// state. When the box is enabled, tbUScale_TextChanged is called so the scale boxes are
        /// checked again.
        /// </summary>
        private void cbUOut_CheckedChanged(object sender, EventArgs e)
        {
            gbUOut.Visible = cbUOut.Checked;
            if (cbUOut.Checked)
            {
                tbUScale_TextChanged(null, null);
                Device.parameter.user.configFlagsUser |= (UInt64)1 << 34;
            }
            else
            {
                Device.parameter.user.configFlagsUser &= ~((UInt64)1 << 34);
            }
        }

        /// <summary>
        /// Refreshes every temperature unit label from the stored user setting. The output combos
        /// use fixed positions, with index 2 meaning temperature, while relay combos are searched
        /// by translated text because their item order changes when entries are inserted.
        /// </summary>
        public void displayUpdateTemperatureUnit()
        {
            cbUnitTemp.SelectedIndex = Device.parameter.user.unitTemperature;
            if (cbUOutUnit.SelectedIndex == 2)
            {
                lbUScaleLowerUnit.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
                lbUScaleUpperUnit.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            }
            if (cbIOutUnit.SelectedIndex == 2)
            {
                lbIScaleLowerUnit.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
                lbIScaleUpperUnit.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            }
            if (cbRelay1Unit.SelectedIndex == (cbRelay1Unit.Items.IndexOf(Language.GetText("TemperatureSensor"))))
            {
                lbRelay1SwitchingValue.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
                lbRelay1Hysteresis.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            }
            if (cbRelay2Unit.SelectedIndex == (cbRelay2Unit.Items.IndexOf(Language.GetText("TemperatureSensor"))))
            {
                lbRelay2SwitchingValue.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
                lbRelay2Hysteresis.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            }
            // The PTC captions are reloaded from the Language.Lang entry of the current language
            // before the [°C] marker is replaced, so repeated calls still find the marker. Single
            // throws unless exactly one entry has that name.
            lPTCTempScalL.Text = Language.Lang.Single(x => x.Name.Equals("lPTCTempScalL")).Text[Convert.ToInt32(Language.CurrentLang)];
            lPTCTempScalH.Text = Language.Lang.Single(x => x.Name.Equals("lPTCTempScalH")).Text[Convert.ToInt32(Language.CurrentLang)];
            lPTCTempScalL.Text = lPTCTempScalL.Text.Replace("[°C]", Language.GetText("EinheitTemperature").Replace(" ", ""));
            lbUnitPTCTempH.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            lbUnitPTCTempL.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            lbUnitNormT.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            lPTCTempScalH.Text = lPTCTempScalH.Text.Replace("[°C]", Language.GetText("EinheitTemperature").Replace(" ", ""));
            // lPTCNormT is not reloaded, so this replacement acts only while its text still
            // contains [°C].
            lPTCNormT.Text = lPTCNormT.Text.Replace("[°C]", Language.GetText("EinheitTemperature").Replace(" ", ""));
            lbUScaleLower.Text = Language.GetText("lbUScaleLower");
            lbUScaleUpper.Text = Language.GetText("lbUScaleUpper");
            lbIScaleLower.Text = Language.GetText("lbIScaleLower");
            lbIScaleUpper.Text = Language.GetText("lbIScaleUpper");
            lRelay1Value.Text = Language.GetText("lRelay1Value");
            lRelay2Value.Text = Language.GetText("lRelay2Value");
            lRelay1Hyster.Text = Language.GetText("lRelay1Hyster");
            lRelay2Hyster.Text = Language.GetText("lRelay2Hyster");
            lbUnitTemperature.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
            lbUnitDerivedTemp.Text = Language.GetText("EinheitTemperature").Replace(" ", "");
        }

        /// <summary>
        /// Puts the derived-value unit text on outputs whose unit is at index 1 and on relays set
        /// to the derived value, stripping spaces as the other display updates do, then resets the
        /// four scale captions.
        /// </summary>
        public void displayUpdateRadUnit()
        {
            if (cbUOutUnit.SelectedIndex == 1)
            {
                lbUScaleLowerUnit.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
                lbUScaleUpperUnit.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
            }
            if (cbIOutUnit.SelectedIndex == 1)
            {
                lbIScaleLowerUnit.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
                lbIScaleUpperUnit.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
            }
            if (cbRelay1Unit.SelectedIndex == (cbRelay1Unit.Items.IndexOf(Language.GetText("DerivedValue"))))
            {
                lbRelay1SwitchingValue.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
                lbRelay1Hysteresis.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
            }
            if (cbRelay2Unit.SelectedIndex == (cbRelay2Unit.Items.IndexOf(Language.GetText("DerivedValue"))))
            {
                lbRelay2SwitchingValue.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
                lbRelay2Hysteresis.Text = Language.GetText("EinheitRadOut").Replace(" ", "");
            }

            lbUScaleLower.Text = Language.GetText("lbUScaleLower");
            lbUScaleUpper.Text = Language.GetText("lbUScaleUpper");
            lbIScaleLower.Text = Language.GetText("lbIScaleLower");
            lbIScaleUpper.Text = Language.GetText("lbIScaleUpper");
        }

        /// <summary>
        /// Labels pressure-based outputs. Index 0 and the differential pressure relay entry get the
        /// user's pressure unit. Index 3 and the absolute pressure entry always get the fixed text
        /// [hPa], whatever pressure unit or language is selected.
        /// </summary>
        public void displayUpdatePressureUnit()
        {
            if (cbUOutUnit.SelectedIndex == 0)
            {
                lbUScaleLowerUnit.Text = Language.GetText("EinheitDruck").Replace(" ", "");
                lbUScaleUpperUnit.Text = Language.GetText("EinheitDruck").Replace(" ", "");
            }
            if (cbIOutUnit.SelectedIndex == 0)
            {
                lbIScaleLowerUnit.Text = Language.GetText("EinheitDruck").Replace(" ", "");
                lbIScaleUpperUnit.Text = Language.GetText("EinheitDruck").Replace(" ", "");
            }
            if (cbRelay1Unit.SelectedIndex == (cbRelay1Unit.Items.IndexOf(Language.GetText("DifferentialPressure"))))
            {
                lbRelay1SwitchingValue.Text = Language.GetText("EinheitDruck").Replace(" ", "");
                lbRelay1Hysteresis.Text = Language.GetText("EinheitDruck").Replace(" ", "");
            }
            if (cbRelay2Unit.SelectedIndex == (cbRelay2Unit.Items.IndexOf(Language.GetText("DifferentialPressure"))))
            {
                lbRelay2SwitchingValue.Text = Language.GetText("EinheitDruck").Replace(" ", "");
                lbRelay2Hysteresis.Text = Language.GetText("EinheitDruck").Replace(" ", "");
            }

            string EinheitAbsDruck = "[hPa]";

            if (cbUOutUnit.SelectedIndex == 3)
            {
                lbUScaleLowerUnit.Text = EinheitAbsDruck;
                lbUScaleUpperUnit.Text = EinheitAbsDruck;
            }
            if (cbIOutUnit.SelectedIndex == 3)
            {
                lbIScaleLowerUnit.Text = EinheitAbsDruck;
                lbIScaleUpperUnit.Text = EinheitAbsDruck;
            }
            if (cbRelay1Unit.SelectedIndex == (cbRelay1Unit.Items.IndexOf(Language.GetText("AbsolutePressure"))))
            {
                lbRelay1SwitchingValue.Text = EinheitAbsDruck;
                lbRelay1Hysteresis.Text = EinheitAbsDruck;
            }
            if (cbRelay2Unit.SelectedIndex == (cbRelay2Unit.Items.IndexOf(Language.GetText("AbsolutePressure"))))
            {
                lbRelay2SwitchingValue.Text = EinheitAbsDruck;
                lbRelay2Hysteresis.Text = EinheitAbsDruck;
            }

            lbUScaleLower.Text = Language.GetText("lbUScaleLower");
            lbUScaleUpper.Text = Language.GetText("lbUScaleUpper");
            lbIScaleLower.Text = Language.GetText("lbIScaleLower");
            lbIScaleUpper.Text = Language.GetText("lbIScaleUpper");
        }

        /// <summary>
        /// rbUOut010 and rbUOut210 share bit 35. CheckedChanged fires on the button that becomes
        /// checked and on the one that becomes unchecked, so each acts only when checked: rbUOut010
        /// clears the bit and rbUOut210 sets it.
        /// </summary>
        private void rbUOut010_CheckedChanged(object sender, EventArgs e)
        {
            if (rbUOut010.Checked)
            {
                Device.parameter.user.configFlagsUser &= ~((UInt64)1 << 35);
            }
        }

        private void rbUOut210_CheckedChanged(object sender, EventArgs e)
        {
            if (rbUOut210.Checked)
            {
                Device.parameter.user.configFlagsUser |= ((UInt64)1 << 35);
            }
        }

        /// <summary>
        /// Shows gbIOut only while checked and mirrors the state in bit 30. When the box is
        /// enabled, tbIScale_Validating is called with null arguments to check the scale boxes
        /// again.
        /// </summary>
        private void cbIOut_CheckedChanged(object sender, EventArgs e)
        {
            gbIOut.Visible = cbIOut.Checked;
            if (cbIOut.Checked)
            {
                tbIScale_Validating(null, null);
                Device.parameter.user.configFlagsUser |= ((UInt64)1 << 30);

            }
            else
            {
                Device.parameter.user.configFlagsUser &= ~((UInt64)1 << 30);
            }
        }

        /// <summary>
        /// Radio pair on bit 31: rbIOut020 clears it and rbIOut420 sets it, each only when it
        /// becomes checked.
        /// </summary>
        private void rbIOut020_CheckedChanged(object sender, EventArgs e)
        {
            if (rbIOut020.Checked)
            {
                Device.parameter.user.configFlagsUser &= ~((UInt64)1 << 31);
            }
        }

        private void rbIOut420_CheckedChanged(object sender, EventArgs e)
        {
            
            if (rbIOut420.Checked)
            {
                Device.parameter.user.configFlagsUser |= ((UInt64)1 << 31);
            }
        }

        /// <summary>
        /// Switches the derived-value feature on or off. This sets bit 5, the unit entries offered
        /// by both outputs and both relays, the second actual-value panel, the display choices and
        /// the PTC list.
        /// </summary>
        private void cbRad_CheckedChanged(object sender, EventArgs e)
        {
            gbRad.Visible = cbRad.Checked;
            if (cbRad.Checked) Device.parameter.user.configFlagsUser |= ((UInt64)1 << 5);

            if (cbRad.Checked)
            {
                // Appends the entry to the end of both output unit lists only if it is missing, so
                // repeated checking does not add it twice.
                if (!cbUOutUnit.Items.Contains(Language.GetText("cbUOutUnit_1")))
                {
                    cbUOutUnit.Items.Insert(cbUOutUnit.Items.Count, Language.GetText("cbUOutUnit_1"));
                }
                if (!cbIOutUnit.Items.Contains(Language.GetText("cbIOutUnit_1")))
                {
                    cbIOutUnit.Items.Insert(cbIOutUnit.Items.Count, Language.GetText("cbIOutUnit_1"));
                }
                // Relay combos are built from key lists. DerivedValue is inserted as a key at
                // position 2, and RefreshRelayUnit is called with the combo. If bit 18 (bit 19 for
                // relay 2) is set, the relay selects the derived value. Otherwise the previous
                // index is restored while autoUpdate is true, the flag other handlers here test
                // before writing to Device.parameter.
                if (!cbRelay1UnitElements.Contains("DerivedValue"))
                {
                    int? bufferedValue = cbRelay1Unit.SelectedIndex;
                    cbRelay1UnitElements.Insert(2, "DerivedValue");
                    RefreshRelayUnit(cbRelay1Unit);
                    if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 18)) != 0)
                    {
                        cbRelay1Unit.SelectedItem = Language.GetText("DerivedValue");
                    }
                    else if (bufferedValue != null)
                    {
                        autoUpdate = true;
                        cbRelay1Unit.SelectedIndex = (int)bufferedValue;
                        autoUpdate = false;
                    }
                }
                if (!cbRelay2UnitElements.Contains("DerivedValue"))
                {
                    int? bufferedValue = cbRelay2Unit.SelectedIndex;
                    cbRelay2UnitElements.Insert(2, "DerivedValue");
                    RefreshRelayUnit(cbRelay2Unit);
                    if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 19)) != 0)
                    {
                        cbRelay2Unit.SelectedItem = Language.GetText("DerivedValue");
                    }
                    else if (bufferedValue != null)
                    {
                        autoUpdate = true;
                        cbRelay2Unit.SelectedIndex = (int)bufferedValue;
                        autoUpdate = false;
                    }
                }
            }
            else
            {
                // Removes every optional entry from both output combos by translated text and from
                // both relay key lists by key, including the Placeholder item, then clears bits 8
                // and 9.
                if (cbUOutUnit.Items.Contains(Language.GetText("AbsolutePressure"))) //absolute Kanal 1 entfernen
                {
                    cbUOutUnit.Items.Remove(Language.GetText("AbsolutePressure"));
                }
                if (cbUOutUnit.Items.Contains(Language.GetText("TemperatureSensor"))) //Temperatur Kanal 1 entfernen
                {
                    cbUOutUnit.Items.Remove(Language.GetText("TemperatureSensor"));
                }
                if (cbUOutUnit.Items.Contains(Language.GetText("DerivedValue"))) //LV / Radizierung Kanal 1 entfernen
                {
                    cbUOutUnit.Items.Remove(Language.GetText("DerivedValue"));
                }
                if (cbUOutUnit.Items.Contains("Placeholder"))                   //erstelltes Feld bei Entfernung löschen
                {
                    cbUOutUnit.Items.Remove("Placeholder");
                }
                if (cbIOutUnit.Items.Contains(Language.GetText("AbsolutePressure")))//absolute Kanal 2 entfernen
                {
                    cbIOutUnit.Items.Remove(Language.GetText("AbsolutePressure"));
                }
                if (cbIOutUnit.Items.Contains(Language.GetText("TemperatureSensor"))) //Temperatur Kanal 2 entfernen
                {
                    cbIOutUnit.Items.Remove(Language.GetText("TemperatureSensor"));
                }
                if (cbIOutUnit.Items.Contains(Language.GetText("DerivedValue"))) //LV / Radizierung Kanal 2 entfernen
                {
                    cbIOutUnit.Items.Remove(Language.GetText("DerivedValue"));
                }
                if (cbIOutUnit.Items.Contains("Placeholder"))                   //erstelltes Feld bei Entfernung löschen
                {
                    cbIOutUnit.Items.Remove("Placeholder");
                }
                if (cbRelay1UnitElements.Contains("AbsolutePressure")) //absolute Kanal 1 entfernen
                {
                    cbRelay1UnitElements.Remove("AbsolutePressure");
                }
                if (cbRelay1UnitElements.Contains("TemperatureSensor")) //Temperatur Kanal 1 entfernen
                {
                    cbRelay1UnitElements.Remove("TemperatureSensor");
                }
                if (cbRelay1UnitElements.Contains("DerivedValue")) //LV / Radizierung Kanal 1 entfernen
                {
                    cbRelay1UnitElements.Remove("DerivedValue");
                }
                if (cbRelay1UnitElements.Contains("Placeholder")) //erstelltes Feld bei Entfernung löschen
                {
                    cbRelay1UnitElements.RemoveAt(cbRelay1UnitElements.IndexOf("Placeholder"));
                }
                if (cbRelay2UnitElements.Contains("AbsolutePressure")) //absolute Kanal 2 entfernen
                {
                    cbRelay2UnitElements.Remove("AbsolutePressure");
                }
                if (cbRelay2UnitElements.Contains("TemperatureSensor")) //Temperatur Kanal 2 entfernen
                {
                    cbRelay2UnitElements.Remove("TemperatureSensor");
                }
                if (cbRelay2UnitElements.Contains("DerivedValue")) //LV / Radizierung Kanal 2 entfernen
                {
                    cbRelay2UnitElements.Remove("DerivedValue");
                }
                if (cbRelay2UnitElements.Contains("Placeholder")) //erstelltes Feld bei Entfernung löschen
                {
                    cbRelay2UnitElements.RemoveAt(cbRelay2UnitElements.IndexOf("Placeholder"));
                }
                Device.parameter.user.configFlagsUser &= ~((UInt64)1 << 8);
                Device.parameter.user.configFlagsUser &= ~((UInt64)1 << 9);
            }
            // The second panel of scIstwerte is visible only while the feature is on.
            scIstwerte.Panel2Collapsed = !cbRad.Checked;

            if (cbRad.Checked)
            {
                Device.parameter.user.configFlagsUser |= ((UInt64)1 << 5);

                rbDisplayRad.Visible = true;
            }
            else
            {
                Device.parameter.user.configFlagsUser &= ~((UInt64)1 << 5);
                // Disabling by the user moves all four outputs back to pressure; during automatic
                // updates the loaded selections are kept.
                if (!autoUpdate)
                {
                    cbUOutUnit.SelectedIndex = 0;
                    cbIOutUnit.SelectedIndex = 0;
                    cbRelay1Unit.SelectedItem = Language.GetText("DifferentialPressure");
                    cbRelay2Unit.SelectedItem = Language.GetText("DifferentialPressure");
                }
                rbDisplayRad.Visible = false;
                rbDisplayTemperature.Visible = false;
                rbDisplayLVZ.Visible = false;
                rbDisplayPressureAbsolute.Visible = false;
                // A hidden radio button can still be checked, so the display falls back to
                // pressure in that case.
                if (rbDisplayRad.Checked || rbDisplayTemperature.Checked || rbDisplayLVZ.Checked || rbDisplayPressureAbsolute.Checked)
                {
                    rbDisplayPressure.Checked = true;
                }

                // WinForms raises SelectionChangeCommitted only for user selections, so the
                // handler is called directly after the index is reset to 0.
                cbPTComp.SelectedIndex = 0;
                cbPTComp_SelectionChangeCommitted(null, null);
            }

            // The PTC list and derived-value list are refreshed only once the grid has a data
            // source.
            if (dgvPTCList.DataSource != null)
            {
                this.RefreshPTCList();
                dgvRadListCheckRefresh();
            }

            RefreshObjects(this);
        }

        /// <summary>
        /// Selects visoUnitRad.VolumeStream, storing it only for user changes. It recomputes the
        /// two norm flags: NormRad needs the normOutput bit and no MassStream bit in unitRad, and
        /// NormRadOut needs both normOutput and normRadOut. It then sets NameRad and binds the
        /// matching unit names to cbUnitRad.
        /// </summary>
        private void rbRadVS_CheckedChanged(object sender, EventArgs e)
        {
            if (rbRadVS.Checked)
            {
                if(!autoUpdate) Device.parameter.user.unitRad = (int)visoUnitRad.VolumeStream;
                Language.NormRad  = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.unitRad & (int)visoUnitRad.MassStream) == 0;
                Language.NormRadOut = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0;
                Language.Edit("NameRad", Language.GetTextArray("Volumenstrom"));
                cbUnitRad.DataSource = Language.namesUnitVS;
            }
            // This part runs whether the button became checked or unchecked. The arrays are cloned
            // so the appended text goes into copies, and RadNames is only read. For each language
            // index, the K-factor caption gets " (" + name + " = k * √∆p)" appended and the scale
            // caption gets the name, so RadNames and RadScale must be at least as long as
            // RadKFactors.
            string[] RadKFactors = (string[])Language.GetTextArray("RadKFactor").Clone();
            string[] RadNames = Language.GetTextArray("NameRad");
            string[] RadScale = (string[])Language.GetTextArray("RadScal").Clone();
            for (int Vari = 0; Vari < RadKFactors.Length; Vari++)
            {
                RadKFactors[Vari] += " (" + RadNames[Vari] + " = k * √∆p)";
                RadScale[Vari] += RadNames[Vari];
            }
            Language.Edit("rbRadKFactor", RadKFactors);
            Language.Edit("lRadScal", RadScale);
            Language.Edit("lIstwerteRadName", Language.GetTextArray("NameRad"));
            Language.Edit("lbDerivedValue", Language.GetTextArray("NameRad"));
            Language.Edit("lbUnitCurrentPress", Language.GetTextArray("EinheitDruck"));

            RefreshObjects(this);
        }

        /// <summary>
        /// Selects visoUnitRad.MassStream with the same steps as rbRadVS_CheckedChanged, and also
        /// unchecks and hides cbPTCNorm. Once unitRad holds MassStream, NormRad comes out false.
        /// </summary>
        private void rbRadMF_CheckedChanged(object sender, EventArgs e)
        {
            if (rbRadMF.Checked)
            {
                if (!autoUpdate)Device.parameter.user.unitRad = (int)visoUnitRad.MassStream;
                Language.NormRad  = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.unitRad & (int)visoUnitRad.MassStream) == 0;
                Language.NormRadOut = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0;
                Language.Edit("NameRad", Language.GetTextArray("Massenstrom"));
                cbUnitRad.DataSource = Language.namesUnitMF;

                cbPTCNorm.Checked = false;
                cbPTCNorm.Visible = false;
            }
            // Captions are rebuilt as in rbRadVS_CheckedChanged, using the NameRad text set just
            // above when the button is checked.
            string[] RadKFactors = (string[])Language.GetTextArray("RadKFactor").Clone();
            string[] RadNames = Language.GetTextArray("NameRad");
            string[] RadScale = (string[])Language.GetTextArray("RadScal").Clone();
            for (int Vari = 0; Vari < RadKFactors.Length; Vari++)
            {
                RadKFactors[Vari] += " (" + RadNames[Vari] + " = k * √∆p)";
                RadScale[Vari] += RadNames[Vari];
            }
            Language.Edit("rbRadKFactor", RadKFactors);
            Language.Edit("lRadScal", RadScale);
            Language.Edit("lIstwerteRadName", Language.GetTextArray("NameRad"));
            Language.Edit("lbDerivedValue", Language.GetTextArray("NameRad"));
            Language.Edit("lbUnitCurrentPress", Language.GetTextArray("EinheitDruck"));

            RefreshObjects(this);
        }

        /// <summary>
        /// Selects visoUnitRad.SpeedStream with the same steps and caption rebuild as
        /// rbRadVS_CheckedChanged.
        /// </summary>
        private void rbRadSG_CheckedChanged(object sender, EventArgs e)
        {
            if (rbRadSG.Checked)
            {
                if (!autoUpdate)Device.parameter.user.unitRad = (int)visoUnitRad.SpeedStream;
                Language.NormRad  = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.unitRad & (int)visoUnitRad.MassStream) == 0;
                Language.NormRadOut = (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0 && (Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0;
                Language.Edit("NameRad", Language.GetTextArray("Strömungssgeschwindigkeit"));
                cbUnitRad.DataSource = Language.namesUnitSG;
            }
            string[] RadKFactors = (string[])Language.GetTextArray("RadKFactor").Clone();
            string[] RadNames = Language.GetTextArray("NameRad");
            string[] RadScale = (string[])Language.GetTextArray("RadScal").Clone();
            for (int Vari = 0; Vari < RadKFactors.Length; Vari++)
            {
                RadKFactors[Vari] += " (" + RadNames[Vari] + " = k * √∆p)";
                RadScale[Vari] += RadNames[Vari];
            }
            Language.Edit("rbRadKFactor", RadKFactors);
            Language.Edit("lRadScal", RadScale);
            Language.Edit("lIstwerteRadName", Language.GetTextArray("NameRad"));
            Language.Edit("lbDerivedValue", Language.GetTextArray("NameRad"));
            Language.Edit("lbUnitCurrentPress", Language.GetTextArray("EinheitDruck"));

            RefreshObjects(this);
        }
    }
}
