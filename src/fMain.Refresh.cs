/*
 * Connects the main window to the device: its buttons send, write or read parameter groups, it
 * switches the UI language, and it copies the parameters read from the device into the form's
 * controls. getDeviceData reads the teach, user and software-version groups into Device.parameter,
 * shows a status-bar identity string and fills the flag check lists. refreshAll then calls
 * RefreshDataFields, which decodes bit flags from user.configFlagsUser and teach.configFlags into
 * checkboxes, radio buttons, combo selections and visibility. The shared state is Device.parameter
 * plus static values on Language that later text lookups and handlers read. Relay unit lists must
 * be rebuilt in the current language before they are matched by translated text.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Globalization;
using System.Management;
using System.Diagnostics.Eventing.Reader;

namespace P26s2
{
    public partial class fMain : Form
    {
        /// <summary>
        /// Releases the device connection through Device.DeInit when the window is closing; the
        /// close itself is never cancelled here.
        /// </summary>
        private void fMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            Device.DeInit();
        }

        /// <summary>
        /// Builds a bit mask from the four parameter-group checkboxes, where an unchecked box adds
        /// 0, and passes it to SendConfig with true; a false result shows a generic error box.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // The mask is the OR of the group constants, so ticking only teach and log sends
            // PAR_TEACH | PAR_LOG.
            if (!Device.SendConfig((cbParParTeach.Checked ? Device.PAR_TEACH : 0) | (cbParParUser.Checked ? Device.PAR_USER : 0) | (cbParParLog.Checked ? Device.PAR_LOG : 0) | (cbParSwVer.Checked ? Device.PAR_SW_VER : 0), true))
                MessageBox.Show("Error");
        }

        /// <summary>
        /// Reads the device again and refreshes the parameter lists and flag boxes through
        /// getDeviceData.
        /// </summary>
        private void button7_Click(object sender, EventArgs e)
        {
            getDeviceData();
        }

        /// <summary>
        /// Same mask as button1_Click, but SendConfig gets false as its second argument; the only
        /// difference between the two buttons is that flag.
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {
            if (!Device.SendConfig((cbParParTeach.Checked ? Device.PAR_TEACH : 0) | (cbParParUser.Checked ? Device.PAR_USER : 0) | (cbParParLog.Checked ? Device.PAR_LOG : 0) | (cbParSwVer.Checked ? Device.PAR_SW_VER : 0), false))
                MessageBox.Show("Error");
        }

        /// <summary>
        /// Writes parameter groups through SaveParameter. Unlike the two send buttons, the mask can
        /// also include PAR_USER_DEFAULT from its own checkbox.
        /// </summary>
        private void button10_Click(object sender, EventArgs e)
        {
            if (!Device.SaveParameter((cbParParTeach.Checked ? Device.PAR_TEACH : 0) | (cbParParUserDefault.Checked ? Device.PAR_USER_DEFAULT : 0) | (cbParParUser.Checked ? Device.PAR_USER : 0) | (cbParParLog.Checked ? Device.PAR_LOG : 0) | (cbParSwVer.Checked ? Device.PAR_SW_VER : 0)))
                MessageBox.Show("Error");
        }

        #region Sprachumschaltung der Oberfläche

        /// <summary>
        /// Stores the chosen language on Language, sets the matching culture on the UI thread, and
        /// then relabels every control through RefreshObjects.
        /// </summary>
        private void SetCulture(LangType L)
        {
            // Language.CurrentLang is set before the culture switch, so the relabelling at the end
            // of this method already sees the new language.
            Language.CurrentLang = L;
            CultureInfo culture;

            // Four languages have a culture of their own; any other LangType value falls back to
            // en-GB, the same culture as E.
            switch (L)
            {
                case LangType.D:
                    culture = new CultureInfo("de-DE");
                    break;
                case LangType.E:
                    culture = new CultureInfo("en-GB");
                    break;
                case LangType.F:
                    culture = new CultureInfo("fr-FR");
                    break;
                case LangType.I:
                    culture = new CultureInfo("it-IT");
                    break;
                default:
                    culture = new CultureInfo("en-GB");
                    break;
            }

            // Both cultures are set. CurrentCulture controls number formatting for the later
            // ToString calls on this thread, for example a comma decimal separator under de-DE,
            // fr-FR and it-IT. CurrentUICulture controls resource lookup.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            // Relabelling runs last, so it uses the culture set just above.
            RefreshObjects(this);
        }

		/// <summary>
		/// Turns a numeric production code into text: the value is padded to at least four digits,
		/// and each of the first two digits is replaced by the letter at that digit's position in
		/// the table. For example, 1234 becomes "1234", then digit 1 gives 'A' and digit 2 gives
		/// 'B', so the result is "AB34".
		/// </summary>
		private string ConvertProdDateToString (UInt16 ProdDate) {
			// D4 only pads with zeros and never truncates, so 5 gives "0005" and 65535 keeps all
			// five digits; only the first two characters are replaced.
			StringBuilder sb = new StringBuilder(ProdDate.ToString("D4"));
			char[] Month = new char[10] {'J','A','B','C','D','E','F','G','H','I' };
			// Each character is a digit from 0 to 9, so it always indexes inside the ten-entry
			// table; 0 maps to 'J'.
			sb[0] = Month[Convert.ToInt32(sb[0].ToString())];
			sb[1] = Month[Convert.ToInt32(sb[1].ToString())];

			return sb.ToString();
		}

        #endregion

        #region Gerätedaten auslesen und Daten aktualisieren

        /// <summary>
        /// Reads the teach, user and software-version groups from the device and refreshes the
        /// parameter view. The lists and flag boxes are refreshed even when the read fails, and the
        /// log-error list box is reset at the end.
        /// </summary>
        private void getDeviceData()
        {
            // deviceDataPresent keeps whether the read succeeded; only the status-bar block below
            // depends on it.
            deviceDataPresent = Device.ReadParameterList(Device.PAR_TEACH | Device.PAR_USER | Device.PAR_SW_VER);
            // device_parameter is assigned from parameter whether or not the read succeeded.
            Device.device_parameter = Device.parameter;

            if (deviceDataPresent)
            {
                // Messbereich für die Sprache setzen
                Language.RangeD = Device.parameter.teach.range;

                // The type label starts as P26 and becomes P29 only when the isP2x20 bit is set in
                // teach.configFlags.
                string sensorTypeString = "P26";
                int swVer = 0;

				if ((Device.parameter.teach.configFlags & Device.PC_TeachConfigFlagsBits.isP2x20) != 0)      //Check if P29
				{
					sensorTypeString = "P29";
				}

                // The status text is written only when the version query also succeeds; otherwise
                // tsslMainRight keeps its previous text.
                if (Device.GetSwVersion(ref swVer))
                {
                    // Splits the version number at the thousands: 1234 gives 1 and 234, shown as
                    // "V 1.234"; 12005 gives 12 and 5, shown as "V 12.005" because of the D3
                    // padding.
                    int versionLarge = swVer / 1000;
                    int versionSmall = swVer % 1000;
                    // varNo is divided by 10000 and shown with four decimals, so 12345 becomes
                    // "1.2345". Replace forces a dot even when the current culture formats with a
                    // comma. The date code and serial number are each padded to four digits and
                    // joined with no separator.
                    tsslMainRight.Text = sensorTypeString + " / " + (Convert.ToDouble(Device.parameter.teach.varNo) / 10000).ToString("F4").Replace(',', '.') + " / " + Device.parameter.teach.dateCode.ToString("D4") + Device.parameter.teach.serNo.ToString("D4") + " / V " + Convert.ToInt16(versionLarge).ToString("D1") + "." + Convert.ToInt16(versionSmall).ToString("D3");
                }
            }

            // These list and check-box refreshes run outside the success branch, so after a failed
            // read they show whatever Device.parameter holds at that point.
            RefreshParameterList();
            SetChkLstBox(ref clbTeachFlags, Device.parameter.teach.configFlags);
            SetChkLstBox(ref clbUserFlags, Device.parameter.user.configFlagsUser);
            SetChkLstBox(ref clbTeachFlagsP, Device.parameter.teach.teachFlagsP);
            SetChkLstBox(ref clbTeachFlagsOther, Device.parameter.teach.teachFlagsOther);
            SetChkLstBox(ref clbTeachFlagsOther2, Device.parameter.teach.teachFlagsOther2);


            //Leeren des LogErrors-Bereiches
            string trennStrich = "------------------------------------------------------------------------------------------------";

            // The log-error box is emptied and then seeded with two separator lines and a heading,
            // so later entries appear below the heading.
            lbLogErrors.Items.Clear();
            lbLogErrors.Items.Add(trennStrich);
            lbLogErrors.Items.Add(trennStrich);
            lbLogErrors.Items.Add("Fehlerliste:");
        }

        /// <summary>
        /// Full refresh of the form from Device.parameter: it fills the data fields, relabels in
        /// the current language, and then re-runs the relay value checks.
        /// </summary>
        private void refreshAll()
        {
            // autoUpdate is true only while these three calls run, so handlers that read it can
            // tell this bulk refresh apart from user edits.
            autoUpdate = true;
            RefreshDataFields();
            // RefreshObjects runs after the fields are filled, so labels that depend on units or
            // modes stored on Language during RefreshDataFields get their new text.
            RefreshObjects(this);
            CheckDataFields();
            autoUpdate = false;
        }

        /// <summary>
        /// Re-runs the TextChanged handlers of both relays' value and hysteresis boxes so their
        /// checks apply to the refreshed text. Because EventArgs is passed as null, those handlers
        /// must not read their event argument.
        /// </summary>
        private void CheckDataFields()
        {
            tbRelay1Value_TextChanged(this, null);
            tbRelay1Hyster_TextChanged(this, null);
            tbRelay2Value_TextChanged(this, null);
            tbRelay2Hyster_TextChanged(this, null);
        }

        /// <summary>
        /// Copies the colour-inversion, password, auto-logout, logout-delay and overpressure flags
        /// from user.configFlagsUser into the device-settings controls.
        /// </summary>
        private void refreshDeviceSettings()
        {
            // Flag für Farbwechsel way
            if (((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertOutOfBounds) == 0) && ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertWarning) == 0))
            {
                // Two independent bits select one of four entries: neither bit gives 0, only
                // OutOfBounds gives 1, only Warning gives 2, and both give 3. The four branches
                // cover every combination, so exactly one of them runs.
                cbColourChange.SelectedIndex = 0;
            }
            else if (((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertOutOfBounds) != 0) && ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertWarning) == 0))
            {
                cbColourChange.SelectedIndex = 1;
            }
            else if (((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertOutOfBounds) == 0) && ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertWarning) != 0))
            {
                cbColourChange.SelectedIndex = 2;
            }
            else if (((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertOutOfBounds) != 0) && ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.colourInvertWarning) != 0))
            {
                cbColourChange.SelectedIndex = 3;
            }

            //Flag für Passwort zum Ändern der Einstellungen
            if ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.protection) == 0)
            {
                // The protection bit drives both the combo box and the checkbox, so the two
                // controls always agree after this refresh.
                cbPasswordProtection.SelectedIndex = 0;
                cPasswordProtection.Checked = false;
            }
            else
            {
                cbPasswordProtection.SelectedIndex = 1;
                cPasswordProtection.Checked = true;
            }

            // Flag für Autom. Logout
            if ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.autoLogout) == 0)
            {
                // The auto-logout bit is mirrored into both controls in the same way as the
                // protection bit above.
                cbAutoLogout.SelectedIndex = 0;
                cAutoLogout.Checked = false;
            }
            else
            {
                cbAutoLogout.SelectedIndex = 1;
                cAutoLogout.Checked = true;
            }

            // The delay is stored in milliseconds and shown in minutes, so 300000 ms is shown as
            // 5.
            tbLogoutDelay.Text = ((Device.parameter.user.inactivityThreshold_ms) / 60000).ToString();

            //Flag für Überdruckschutz
            if ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.proofOut) == 0)
            {
                // The proofOut bit is mirrored into both the overpressure combo and its checkbox.
                cbOverpressureProtection.SelectedIndex = 0;
                cOverpressureProtection.Checked = false;
            }
            else
            {
                cbOverpressureProtection.SelectedIndex = 1;
                cOverpressureProtection.Checked = true;
            }
        }

        /// <summary>
        /// Shows the display-settings group and fills it from the user parameters only if bit 13 of
        /// teach.configFlags is set or bit 37 of the live status word is clear; in every other case
        /// the group is hidden and its controls are left as they are.
        /// </summary>
        private void refreshDisplaySettings()
        {
            if (((Device.parameter.teach.configFlags & (1 << 13)) != 0) || ((Device.P26Status.status & (0x1L << 37)) == 0))
            {
                gbDisplaySettings.Visible = true;

                // Only colour codes 0 to 2 are applied; any other value leaves the previous
                // selection in place.
                switch (Device.parameter.user.dispColor)
                {
                    case 0:
                    case 1:
                    case 2:
                        cbDisplayColour.SelectedIndex = Device.parameter.user.dispColor;
                        break;
                }

                tbBrightness.Text = Device.parameter.user.dispLum.ToString();
                tbContrast.Text = Device.parameter.user.dispContrast.ToString();

                // Device codes 2 and 3 are swapped when mapped to combo positions, because code 2
                // selects entry 3 and code 3 selects entry 2. Codes above 3 change nothing.
                switch (Device.parameter.user.dispLanguage)
                {
                    case 0:
                        cbLanguage.SelectedIndex = 0;
                        break;

                    case 1:
                        cbLanguage.SelectedIndex = 1;
                        break;
                    case 2:
                        cbLanguage.SelectedIndex = 3;
                        break;
                    case 3:
                        cbLanguage.SelectedIndex = 2;
                        break;
                }

                // Several device value codes select one radio button. 23, 25 and 27 all select the
                // derived-value button, and any code not listed leaves the radio group unchanged.
                switch (Device.parameter.user.dispValue)
                {
                    case 20: //P_DIFF_KPA
                        rbDisplayPressure.Checked = true;
                        break;
                    case 23: //MBAR
                    case 25:
                    case 27:
                        rbDisplayRad.Checked = true;
                        break;
                    case 29: //TEMP
                        rbDisplayTemperature.Checked = true;
                        break;
                    case 1: //LVZ
                        rbDisplayLVZ.Checked = true;
                        break;
                    case 3: //P_ABS
                        rbDisplayPressureAbsolute.Checked = true;
                        break;
                }
            }
            else
            {
                gbDisplaySettings.Visible = false;
            }
        }

        /// <summary>
        /// Copies the user and teach parameters into the main data controls: units, analogue
        /// outputs, pressure compensation, relay sources, the derived-value mode, the temperature
        /// sensor and both relays. It ends by updating unit labels and the dependent groups. Many
        /// steps below depend on relay lists that have been rebuilt and on Language values that are
        /// set here.
        /// </summary>
        private void RefreshDataFields()
        {
            //Einheit Druck
            cbUnitD.SelectedIndex = Device.parameter.user.unit;

            // The pressure unit index is also stored on Language before any unit text is fetched
            // further down. The SelectedIndex on the line above must be a valid combo position,
            // otherwise WinForms throws.
            Language.UnitD = Device.parameter.user.unit;

            //Korrekturwert
            tbSpanCorrection.Text = Device.parameter.user.pDiffCorrection.ToString();

            #region Spannungsausgang

            //Flag Spannungsausgangsfunktion vorhanden
            cbUOut.Checked = ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 34)) != 0);
            // The voltage-output group box is visible only while bit 34 marks the function as
            // present.
            gbUOut.Visible = cbUOut.Checked;

            //Richtige Auswahl der möglichen Einheiten treffen
            loadOutputConfiguration();

            //Flag Spannungsausgangseinheit
            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 36)) != 0)           //unit.unit_Pa_Abs
            {
                // Abs unit

                if (cbUOutUnit.Items.Count >= 2)
                {
                    // Bits 36, 37 and 43 are checked in that order, so the first one set wins.
                    // Each choice is applied only if loadOutputConfiguration created enough
                    // entries; if it did not, the selection stays as that call left it.
                    cbUOutUnit.SelectedIndex = 1;
                }
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 37)) != 0)      //unit.unit_MBar
            {
                //mBar unit

                if (cbUOutUnit.Items.Count >= 3)
                {
                    cbUOutUnit.SelectedIndex = 2;
                }
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 43)) != 0)      //unit.debuOhneEinheit
            {
                //No unit

                if (cbUOutUnit.Items.Count >= 4)
                {
                    cbUOutUnit.SelectedIndex = 3;
                }
            }
            else
            {
                // Default -> Pa unit (unit.unit_Pa)
                cbUOutUnit.SelectedIndex = 0;
            }

            //Flag Spannungsausgangsbereich
            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 35)) == 0)           //configFlagsUser.scaleOutVoltage_Max_5V
                rbUOut010.Checked = true;
            else
                rbUOut210.Checked = true;

            //Skalierung Spannungsausgang
            tbUScaleLower.Text = Device.parameter.user.scaleOutVoltage_Min.ToString();
            // The scale limits are shown as raw parameter values, without any unit conversion.
            tbUScaleUpper.Text = Device.parameter.user.scaleOutVoltage_Max.ToString();
            #endregion

            #region Stromausgang
            //Flag Stromausgangsfunktion vorhanden
            cbIOut.Checked = ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 30)) != 0);
            // The current-output block follows the voltage block: bit 30 means present, bits 32,
            // 33 and 44 pick the unit in that priority order, and bit 31 picks the range.
            gbIOut.Visible = cbIOut.Checked;

            //Flag Stromausgangseinheit
            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 32)) != 0)           //configFlagsUser.scaleOutCurrent_Unit_Abs
            {
                // Abs unit

                if (cbIOutUnit.Items.Count >= 2)
                {
                    cbIOutUnit.SelectedIndex = 1;
                }
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 33)) != 0)      //configFlagsUser.scaleOutCurrent_Unit_MBar
            {
                //mBar unit

                if (cbIOutUnit.Items.Count >= 3)
                {
                    cbIOutUnit.SelectedIndex = 2;
                }
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 44)) != 0)      //configFlagsUser.scaleOutCurrent_Unit_Kein
            {
                //No unit

                if (cbIOutUnit.Items.Count >= 4)
                {
                    cbIOutUnit.SelectedIndex = 3;
                }
            }
            else
            {
                // Default -> Pa unit (unit.unit_Pa)
                cbIOutUnit.SelectedIndex = 0;
            }

            //Flag Stromausgangsbereich
            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 31)) == 0)
                rbIOut020.Checked = true;
            else
                rbIOut420.Checked = true;

            //Skalierung Stromausgang
            tbIScaleLower.Text = Device.parameter.user.scaleOutCurrent_Min.ToString();
            tbIScaleUpper.Text = Device.parameter.user.scaleOutCurrent_Max.ToString();
            #endregion

            #region Druckkompensation

            //Flags Druckkompensation
            if ((Device.parameter.teach.configFlags & (1 << 16)) != 0)
            {
                //Dynamische Kompensation
                cbPTComp.Visible = true;
                // Teach bit 16 is checked before bit 15. With bit 16 set, the combo is given a
                // third entry at index 2 if it has only two; with bit 15 only, that third entry is
                // removed. The list therefore has three entries in the first case and two in the
                // second.
                lbPTComp.Visible = true;
                if (cbPTComp.Items.Count == 2)
                {
                    // The inserted text comes from Language, so it is in the language that is
                    // current when this refresh runs.
                    cbPTComp.Items.Insert(2, Language.GetText("cbPTComp_2"));
                }
            }
            else if ((Device.parameter.teach.configFlags & (1 << 15)) != 0)
            {
                //Statische Kompensation
                cbPTComp.Visible = true;
                lbPTComp.Visible = true;
                // With exactly three entries, the dynamic option at index 2 is removed; any other
                // count is left alone.
                if (cbPTComp.Items.Count == 3)
                {
                    cbPTComp.Items.RemoveAt(2);
                }
            }
            else
            {
                //Drucker kompensation wird nicht verwendet
                cbPTComp.SelectedIndex = 0;
                // Without either teach bit the combo is reset and hidden, but the user bits below
                // still set its SelectedIndex.
                cbPTComp.Visible = false;
                lbPTComp.Visible = false;
            }

            // User bit 9 takes precedence over bit 8. The Math.Min clamp keeps the index valid
            // when the list has only two entries: with static-only teaching, a set bit 9 selects
            // index 1.
            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 9)) != 0)
            {
                //Dynamische Druckkompensation wird verwendet

                cbPTComp.SelectedIndex = Math.Min(2, cbPTComp.Items.Count - 1);
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 8)) != 0)
            {
                //Statische Druckkompensation wird verwendet

                cbPTComp.SelectedIndex = 1;
            }
            else
            {
                //Druckkompensation wird nicht verwendet

                cbPTComp.SelectedIndex = 0;
            }
            // The selection handler is called directly with null arguments so that controls
            // depending on the compensation mode update as they would after a user choice.
            cbPTComp_SelectionChangeCommitted(null, null);

            #endregion

            // Both relay source lists are rebuilt in the current language without restoring their
            // index, so the SelectedItem assignments below match items by the translated text.
            RefreshRelayUnit(cbRelay1Unit, false);
            RefreshRelayUnit(cbRelay2Unit, false);

            #region CurentPress
            if (((Device.parameter.user.configFlagsUser & ((UInt64)1 << 18)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 26)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 22)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 38)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 24)) == 0))
            {
                // Relay 1 uses bits 18, 22, 24, 26 and 38. With none of them set it is on
                // differential pressure; otherwise the first set bit in the order 22, 18, 26, 24,
                // 38 decides the selection.
                cbRelay1Unit.SelectedItem = Language.GetText("DifferentialPressure");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 22)) != 0)      //ErrorOut
            {
                cbRelay1Unit.SelectedItem = Language.GetText("ErrorOutput");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 18)) != 0)      //Rad
            {
                cbRelay1Unit.SelectedItem = Language.GetText("DerivedValue");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 26)) != 0)      //Temp
            {
                cbRelay1Unit.SelectedItem = Language.GetText("TemperatureSensor");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 24)) != 0)      //P_abs
            {
                cbRelay1Unit.SelectedItem = Language.GetText("AbsolutePressure");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 38)) != 0)      //PTC
            {
                cbRelay1Unit.SelectedItem = Language.GetText("LVZ");
            }

            if (((Device.parameter.user.configFlagsUser & ((UInt64)1 << 19)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 27)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 23)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 39)) == 0)
                && ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 25)) == 0))
            {
                // Relay 2 uses bits 19, 23, 25, 27 and 39, with priority 23, 19, 27, 25. Bit 39
                // has no branch of its own here, so when it is the only bit set, none of these
                // assignments runs and the rebuilt list has no selection.
                cbRelay2Unit.SelectedItem = Language.GetText("DifferentialPressure");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 23)) != 0)      //ErrorOut
            {
                cbRelay2Unit.SelectedItem = Language.GetText("ErrorOutput");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 19)) != 0)      //Rad
            {
                cbRelay2Unit.SelectedItem = Language.GetText("DerivedValue");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 27)) != 0)      //Temp
            {
                cbRelay2Unit.SelectedItem = Language.GetText("TemperatureSensor");
            }
            else if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 25)) != 0)      //P_Abs
            {
                cbRelay2Unit.SelectedItem = Language.GetText("AbsolutePressure");
            }
            #endregion

            #region Derived value
            // Bit 5 switches the derived-value view on or off. The same checkbox state collapses
            // the second panel of the actual-value splitter and hides the derived-value label,
            // text box and unit.
            cbRad.Checked = ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 5)) != 0);

            scIstwerte.Panel2Collapsed = !cbRad.Checked;

            lbDerivedValue.Visible = cbRad.Checked;
            tbDerivedValue.Visible = cbRad.Checked;
            lbUnitDerivedValue.Visible = cbRad.Checked;

            #region RadMode
            // unitRad combines a family bit (volume stream, mass stream or speed stream) with a
            // unit index in its low 12 bits, which the mask 4095 isolates. The families are tested
            // in that order, and the first family bit set decides.
            if ((Device.parameter.user.unitRad & (int)visoUnitRad.VolumeStream) != 0)            //RadUnit_VS
            {
                //Volume speed
                if (!operatingModeChange)
                {
                    // The radio buttons for the mode are updated only while operatingModeChange is
                    // false; cbMode and the unit data source are updated in every case.
                    rbRadVS.Checked = true;
                }
                cbMode.SelectedIndex = 1;
                // Language.UnitRad is one running index across all three unit tables;
                // volume-stream units come first with no offset.
                Language.UnitRad = (4095 & Device.parameter.user.unitRad); // VS
                cbUnitRad.DataSource = Language.namesUnitVS;
                Language.Edit("NameRad", Language.GetTextArray("Volumenstrom"));
            }
            else if ((Device.parameter.user.unitRad & (int)visoUnitRad.MassStream) != 0)       //RadUnit_MF
            {
                //Mass flow
                if (!operatingModeChange)
                {
                    rbRadMF.Checked = true;
                }
                cbMode.SelectedIndex = 2;
                // Mass-flow units come after the volume-stream table. For example, low bits 2 with
                // 5 volume-stream names give a Language.UnitRad of 7.
                Language.UnitRad = ((4095 & Device.parameter.user.unitRad) + Language.namesUnitVS.Length); //MF
                cbUnitRad.DataSource = Language.namesUnitMF;
                Language.Edit("NameRad", Language.GetTextArray("Massenstrom"));
            }
            else if ((Device.parameter.user.unitRad & (int)visoUnitRad.SpeedStream) != 0)       //RadUnit_SG
            {
                //Flow speed
                if (!operatingModeChange)
                {
                    rbRadSG.Checked = true;
                }
                cbMode.SelectedIndex = 3;
                // Speed units come after both earlier tables, so their offset is the length of the
                // volume-stream table plus the length of the mass-flow table.
                Language.UnitRad = ((4095 & Device.parameter.user.unitRad) + (Language.namesUnitVS.Length + Language.namesUnitMF.Length)); //SG
                cbUnitRad.DataSource = Language.namesUnitSG;
                Language.Edit("NameRad", Language.GetTextArray("Strömungssgeschwindigkeit"));
            }
            // When bit 5 is clear, the mode is forced to pressure (index 0) whatever family bit
            // unitRad holds.
            if (!cbRad.Checked) //wenn RAD-Flag = 0
            {
                cbMode.SelectedIndex = 0;
                if (!operatingModeChange)
                {
                    rbRadPressure.Checked = true;
                }
            }
            #endregion

            // The same low 12 bits select the unit within the family's data source. They must be a
            // valid index in the list bound above.
            cbUnitRad.SelectedIndex = (Device.parameter.user.unitRad & 4095);

            // Both relay lists are rebuilt again after the mode texts were edited, this time
            // keeping each current position, clamped to the last entry.
            RefreshRelayUnit(cbRelay1Unit);
            RefreshRelayUnit(cbRelay2Unit);

            // Both derived-value captions are copied from the NameRad entry, which the mode
            // branches above have just replaced.
            Language.Edit("lIstwerteRadName", Language.GetTextArray("NameRad"));
            Language.Edit("lbDerivedValue", Language.GetTextArray("NameRad"));

            lbUnitCurrentPress.Text = Language.GetText("EinheitDruck");
            lbUnitDerivedValue.Text = Language.GetText("EinheitRad");
            lbLVZUnit.Text = Language.GetText("EinheitLVZ");
            lbPulseAmountUnit.Text = Language.GetText("EinheitLVZ");
            lbOldLVZUnit.Text = Language.GetText("EinheitLVZ");

            // Bit 6 selects the point-list method; when it is clear, the K-factor method is
            // selected.
            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 6)) != 0)
            {
                rbRadList.Checked = true;
            }
            else
            {
                rbRadKFactor.Checked = true;
            }

            loadLVZ();
            CheckUpdateTextBox(ref tbRadKFactor, Device.parameter.user.kFactor);
            // NumericUpDown throws if radListValuesCnt lies outside the control's Minimum and
            // Maximum.
            nudRadList.Value = Device.parameter.user.radListValuesCnt;



            // The chart axis titles use the same unit texts as the labels above, so they follow
            // the current pressure and derived units.
            cRad.ChartAreas[0].AxisX.Title = Language.GetText("EinheitDruck");
            cRad.ChartAreas[0].AxisY.Title = Language.GetText("EinheitRad");
            #endregion

            #region Volume speed

            tbSMU.Text = Device.parameter.user.lvzSupp.ToString();
            #endregion

            #region Temperatursensorbetrieb

            // TempSensorType 1 selects the 0–20 button and its scale label; every other value
            // selects the 4–20 button.
            if (Device.parameter.user.TempSensorType == 1) //Temp_RTD is selectet
            {
                rbPTCTemp020.Checked = true;
                Language.Edit("lPTCTempScalL", Language.GetTextArray("lPTCTempScalL0"));
            }
            else //Temp_RTD is not selectet -> PTC selecteted
            {
                rbPTCTemp420.Checked = true;
                Language.Edit("lPTCTempScalL", Language.GetTextArray("lPTCTempScalL4"));
            }

            // The sensor type is passed on as well, so the dependent temperature controls follow
            // the value read from the device.
            updateTempsensor(Device.parameter.user.TempSensorType);

            tbPTCTempScalL.Text = Device.parameter.user.extTemperatureScale_0.ToString();
            tbPTCTempScalH.Text = Device.parameter.user.extTemperatureScale_20.ToString();

            // NormRad needs the normOutput flag and also requires that the mass-stream family bit
            // is clear. NormRadOut needs both normOutput and normRadOut, while the checkbox
            // reflects normRadOut alone.
            Language.NormRad = ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0) && ((Device.parameter.user.unitRad & (int)visoUnitRad.MassStream) == 0); //Norm an flag 9 und unit bit 13
            cbPTCNorm.Checked = ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0);
            Language.NormRadOut = ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normOutput) != 0) && ((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.normRadOut) != 0); //flag 9 && flag 10

            CheckUpdateTextBox(ref tbPTCNormT, Language.translateFromKelvin(Device.parameter.user.radNormT));
            // Both absolute pressures are stored scaled by 100 and shown as fractions, so 101325
            // is shown as 1013.25.
            tbPTCNormPAbs.Text = (Device.parameter.user.radNormPAbs / 100.0f).ToString();

            tbStaticPAbs.Text = (Device.parameter.user.staticPtCompPressure_hPa / 100.0f).ToString();

            #endregion

            tbTempOffset.Text = Device.parameter.user.tempOffset.ToString();
            CheckUpdateTextBox(ref tbFilter, Device.parameter.user.filterMs);

            // An auto-zero time of 0 means off. The time is shown in minutes, rounded by
            // Convert.ToInt32 to the nearest even value on a tie: 90000 ms gives 2 and 150000 ms
            // also gives 2.
            cbAutoNull.Checked = (Device.parameter.user.zeroMs != 0);
            CheckUpdateTextBox(ref tbAutoNull, Convert.ToInt32(Device.parameter.user.zeroMs / 60000.0));
            tbAutoNull.Visible = cbAutoNull.Checked;

            #region RelayOne
            // Teach bit 7 chooses which of the two caption texts the relay 1 checkbox gets.
            if ((Device.parameter.teach.configFlags & (1 << 7)) == 0)           //Statusausgang (CfG_LAMP)
            {
                Language.Edit("cbRelay1", Language.GetTextArray("Relay1_L"));
            }
            else
            {

                Language.Edit("cbRelay1", Language.GetTextArray("Relay1_R"));
            }


            cbRelay1.Checked = ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 12)) != 0); //0x1uL << 12
            // Bit 12 enables relay 1 and shows its settings group.
            gbRelay1.Visible = cbRelay1.Checked;

            // Every branch loads the same level and hysteresis values; only the output type stored
            // on Language differs. A selection that matches none of the five texts, such as the
            // LVZ entry, leaves the type and both text boxes unchanged.
            if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("DifferentialPressure")))
            {
                Language.Relais1OutputType = SelectedOutputType.DifferentialPressure;
                tbRelay1Value.Text = (Device.parameter.user.warnLevel_R1).ToString();
                tbRelay1Hyster.Text = (Device.parameter.user.warnHyst_R1).ToString();
            }
            else if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("ErrorOutput")))
            {
                Language.Relais1OutputType = SelectedOutputType.ErrorOutput;
                tbRelay1Value.Text = (Device.parameter.user.warnLevel_R1).ToString();
                tbRelay1Hyster.Text = (Device.parameter.user.warnHyst_R1).ToString();
            }
            else if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("DerivedValue")))
            {
                Language.Relais1OutputType = SelectedOutputType.DerivedValue;
                tbRelay1Value.Text = (Device.parameter.user.warnLevel_R1).ToString();
                tbRelay1Hyster.Text = (Device.parameter.user.warnHyst_R1).ToString();
            }
            else if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("TemperatureSensor")))
            {
                Language.Relais1OutputType = SelectedOutputType.Temperature;
                tbRelay1Value.Text = (Device.parameter.user.warnLevel_R1).ToString();
                tbRelay1Hyster.Text = (Device.parameter.user.warnHyst_R1).ToString();
            }
            else if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("AbsolutePressure")))
            {
                Language.Relais1OutputType = SelectedOutputType.AbsolutePressure;
                tbRelay1Value.Text = (Device.parameter.user.warnLevel_R1).ToString();
                tbRelay1Hyster.Text = (Device.parameter.user.warnHyst_R1).ToString();
            }



            tbRelay1SwitchOn.Text = Device.parameter.user.warnDelayOnMs_R1.ToString();
            tbRelay1SwitchOff.Text = Device.parameter.user.warnDelayOffMs_R1.ToString();
            tbRelay1WarningSoundDuration.Text = Device.parameter.user.warnSoundLength_R1.ToString();
            // The sound-duration text is compared with "0" as a string: a stored zero hides the
            // duration controls and clears the checkbox, and any other value shows them.
            if (tbRelay1WarningSoundDuration.Text != "0")
            {
                cbRelay1WarningSound.Checked = true;
                tbRelay1WarningSoundDuration.Visible = true;
                lRelay1WarningSoundDurationUnit.Visible = true;
                lbRelay1WarningSoundDuration.Visible = true;
            }
            else
            {
                cbRelay1WarningSound.Checked = false;
                tbRelay1WarningSoundDuration.Visible = false;
                lRelay1WarningSoundDurationUnit.Visible = false;
                lbRelay1WarningSoundDuration.Visible = false;
            }

            // Bit 14 sets the inverted state of relay 1, and bit 16 on the filter line sets its
            // filter.
            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 14)) != 0) cbRelay1Inverted.Checked = true;
            else cbRelay1Inverted.Checked = false;

            cbRelay1FilterOn.Checked = ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 16)) != 0);
            #endregion

            #region Relais 1 und Relais 2

            //Pulsdauer bzw. Pulsisolierung für Relais 1
            tbRelay1PulseDuration.Text = Device.parameter.user.lvzPulsOnDuration_MsRelay1.ToString();
            // Pulse length and minimum pause are loaded for both relays together, in milliseconds
            // as stored.
            tbRelay1PulsePause.Text = Device.parameter.user.lvzPulsMinOffDuration_MsRelay1.ToString();

            //Pulsdauer bzw. Pulsisolierung für Relais 2
            tbRelay2PulseDuration.Text = Device.parameter.user.lvzPulsOnDuration_MsRelay2.ToString();
            tbRelay2PulsePause.Text = Device.parameter.user.lvzPulsMinOffDuration_MsRelay2.ToString();

            #endregion

            #region RelayTwo
            // Relay 2 mirrors relay 1: teach bit 8 chooses the caption, user bit 13 enables the
            // relay, and bit 15 inverts it.
            if ((Device.parameter.teach.configFlags & (1 << 8)) == 0)           //FunktionPin4 (1 << 8) | (cfgLampL2)
            {
                //Statusausgang
                Language.Edit("cbRelay2", Language.GetTextArray("Relay2_L"));
            }
            else
            {
                Language.Edit("cbRelay2", Language.GetTextArray("Relay2_R"));
            }
            cbRelay2.Checked = ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 13)) != 0);
            gbRelay2.Visible = cbRelay2.Checked;


            // As for relay 1, a selection outside the five matched texts leaves Relais2OutputType
            // and both boxes as they were.
            if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("DifferentialPressure")))
            {
                Language.Relais2OutputType = SelectedOutputType.DifferentialPressure;
                tbRelay2Value.Text = Device.parameter.user.warnLevel_R2.ToString();
                tbRelay2Hyster.Text = Device.parameter.user.warnHyst_R2.ToString();
            }
            else if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("ErrorOutput")))
            {
                Language.Relais2OutputType = SelectedOutputType.ErrorOutput;
                tbRelay2Value.Text = Device.parameter.user.warnLevel_R2.ToString();
                tbRelay2Hyster.Text = Device.parameter.user.warnHyst_R2.ToString();
            }
            else if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("DerivedValue")))
            {
                Language.Relais2OutputType = SelectedOutputType.DerivedValue;
                tbRelay2Value.Text = Device.parameter.user.warnLevel_R2.ToString();
                tbRelay2Hyster.Text = Device.parameter.user.warnHyst_R2.ToString();
            }
            else if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("TemperatureSensor")))
            {
                Language.Relais2OutputType = SelectedOutputType.Temperature;
                tbRelay2Value.Text = Device.parameter.user.warnLevel_R2.ToString();
                tbRelay2Hyster.Text = Device.parameter.user.warnHyst_R2.ToString();
            }
            else if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("AbsolutePressure")))
            {
                Language.Relais2OutputType = SelectedOutputType.AbsolutePressure;
                tbRelay2Value.Text = Device.parameter.user.warnLevel_R2.ToString();
                tbRelay2Hyster.Text = Device.parameter.user.warnHyst_R2.ToString();
            }


            tbRelay2SwitchOn.Text = Device.parameter.user.warnDelayOnMs_R2.ToString();
            tbRelay2SwitchOff.Text = Device.parameter.user.warnDelayOffMs_R2.ToString();
            tbRelay2WarningSoundDuration.Text = Device.parameter.user.warnSoundLength_R2.ToString();
            // The same string test on "0" decides whether relay 2's warning-sound controls are
            // shown.
            if (tbRelay2WarningSoundDuration.Text != "0")
            {
                cbRelay2WarningSound.Checked = true;
                tbRelay2WarningSoundDuration.Visible = true;
                lRelay2WarningSoundDurationUnit.Visible = true;
                lbRelay2WarningSoundDuration.Visible = true;
            }
            else
            {
                cbRelay2WarningSound.Checked = false;
                tbRelay2WarningSoundDuration.Visible = false;
                lRelay2WarningSoundDurationUnit.Visible = false;
                lbRelay2WarningSoundDuration.Visible = false;
            }


            if ((Device.parameter.user.configFlagsUser & ((UInt64)1 << 15)) != 0) cbRelay2Inverted.Checked = true;
            else cbRelay2Inverted.Checked = false;

            // Unlike the other relay bits, the relay 2 filter is tested through the named
            // PC_ConfigFlagsBits constant.
            cbRelay2FilterOn.Checked = ((Device.parameter.user.configFlagsUser & Device.PC_ConfigFlagsBits.filterRelay2) != 0);
            #endregion

            #region Einheiten Update
            // The unit labels are updated after every unit and mode value above has been set on
            // Language and the controls.
            displayUpdatePressureUnit();
            displayUpdateRadUnit();
            displayUpdateTemperatureUnit();

            #endregion

            #region RefreshGroupBox
            // The dependent groups refresh last, because the point list and the display and device
            // settings read state that this method has just set.
            refreshDisplaySettings();
            refreshDeviceSettings();
            RefreshPTCList();
            dgvRadListCheckRefresh();
            #endregion



        }

        /// <summary>
        /// Rebuilds the table of pressure and derived-value pairs from the 20 scale fields. The
        /// first radListValuesCnt − 1 pairs are added in order, and the last array element (index
        /// 19) always becomes the final row.
        /// </summary>
        private void RefreshPTCList()
        {

            // Both arrays hold 20 values in the same order, so equal indices form one pair.
            float[] diffpressure = new float[20] {Device.parameter.user.pDiffScale_0, Device.parameter.user.pDiffScale_1, Device.parameter.user.pDiffScale_2, Device.parameter.user.pDiffScale_3, Device.parameter.user.pDiffScale_4,
                                            Device.parameter.user.pDiffScale_5, Device.parameter.user.pDiffScale_6, Device.parameter.user.pDiffScale_7, Device.parameter.user.pDiffScale_8, Device.parameter.user.pDiffScale_9,
                                            Device.parameter.user.pDiffScale_10, Device.parameter.user.pDiffScale_11, Device.parameter.user.pDiffScale_12, Device.parameter.user.pDiffScale_13, Device.parameter.user.pDiffScale_14,
                                            Device.parameter.user.pDiffScale_15, Device.parameter.user.pDiffScale_16, Device.parameter.user.pDiffScale_17, Device.parameter.user.pDiffScale_18, Device.parameter.user.pDiffScale_19};

            float[] im = new float[20] {Device.parameter.user.radScale_0, Device.parameter.user.radScale_1, Device.parameter.user.radScale_2, Device.parameter.user.radScale_3, Device.parameter.user.radScale_4,
                                    Device.parameter.user.radScale_5, Device.parameter.user.radScale_6, Device.parameter.user.radScale_7, Device.parameter.user.radScale_8, Device.parameter.user.radScale_9,
                                    Device.parameter.user.radScale_10, Device.parameter.user.radScale_11, Device.parameter.user.radScale_12, Device.parameter.user.radScale_13, Device.parameter.user.radScale_14,
                                    Device.parameter.user.radScale_15, Device.parameter.user.radScale_16, Device.parameter.user.radScale_17, Device.parameter.user.radScale_18, Device.parameter.user.radScale_19};
            int rows = 0;

            // Clearing both rows and columns lets the headers be re-created in the current
            // language, including the derived unit.
            PTCList.Clear();
            PTCList.Columns.Clear();
            PTCList.Columns.Add(Language.GetText("Druck"), typeof(float));
            PTCList.Columns.Add(Language.GetText("NameRad") + Language.GetText("EinheitRad"), typeof(float));

            // For a count of 5, indices 0 to 3 are added and then index 19, which gives 5 rows.
            // For a count of 0 or 1, only the index 19 row is added. The loop reads indices up to
            // count − 2.
            while (rows < (Device.parameter.user.radListValuesCnt - 1))
            {
                // Each stored value is converted to the user's pressure and derived units before
                // it is shown.
                PTCList.Rows.Add(ScaleToUserD(diffpressure[rows]), ScaleToUserRad(im[rows]));
                rows++;
            }
            PTCList.Rows.Add(ScaleToUserD(diffpressure[diffpressure.Length - 1]), ScaleToUserRad(im[im.Length - 1]));
            // Sorting is turned off so that the rows keep the order of the stored pairs.
            dgvPTCList.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;
            dgvPTCList.Columns[1].SortMode = DataGridViewColumnSortMode.NotSortable;
            // Row 0 always exists because the final pair is always added, so clearing the default
            // selection on it cannot fail.
            dgvPTCList.Rows[0].Cells[0].Selected = false;
        }

        /// <summary>
        /// Refills a relay source combo with the translated names from that relay's element list.
        /// Any control other than cbRelay1Unit receives relay 2's elements.
        /// </summary>
        private void RefreshRelayUnit(Control tmp, bool setIndex = true)
        {
            // The index is saved before Items.Clear, which resets the selection to -1.
            int index = ((ComboBox)tmp).SelectedIndex;

            ((ComboBox)tmp).Items.Clear();

            if (tmp == cbRelay1Unit)
            {
                foreach (string element in cbRelay1UnitElements)
                {
                    ((ComboBox)tmp).Items.Add(Language.GetText(element));
                }
            }
            else
            {
                foreach (string element in cbRelay2UnitElements)
                {
                    ((ComboBox)tmp).Items.Add(Language.GetText(element));
                }
            }

            // The saved position is clamped to the last entry: 5 with a four-item list gives 3. A
            // saved -1, or an empty list, leaves no selection.
            if (setIndex)
            {
                ((ComboBox)tmp).SelectedIndex = Math.Min(index, ((ComboBox)tmp).Items.Count - 1);
            }
        }

        #endregion
    }
}
