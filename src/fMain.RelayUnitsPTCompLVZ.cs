/*
 * Event handlers of the main form that turn selections in the relay unit, PT compensation and LVZ
 * controls into bits of Device.parameter.user.configFlagsUser, and that add or remove items in the
 * unit combo boxes. The relay handlers find the chosen unit by comparing SelectedIndex with the
 * position of a localized text from Language.GetText, so combo items and translations must match.
 * When autoUpdate is false, the handlers put the affected text boxes into changed and call
 * refreshAll. The key lists cbRelay1UnitElements and cbRelay2UnitElements are edited here by fixed
 * keys such as "LVZ" or "TemperatureSensor", not by localized text.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

using Oxy;

namespace P26s2
{
	/// <summary>
	/// Zusammenfassung für fMain.
	/// </summary>
	public partial class fMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Einheit geändert
		/// </summary>
		private void cbRelay1Unit_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// The first chain only sets which controls are visible, and the second chain writes
			// the flags. IndexOf returns -1 for a text that is not in the list, so with no
			// selection (SelectedIndex -1) any missing unit would also match.
			if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("ErrorOutput")))
			{
				lRelay1Hyster.Visible = false;
				lbRelay1Hysteresis.Visible = false;
				tbRelay1Hyster.Visible = false;
				// Switching value and hysteresis are hidden for the error output, so fixed texts
				// with a comma as decimal separator are written into the hidden boxes.
				tbRelay1Hyster.Text = "0,0";
				lRelay1Value.Visible = false;
				lbRelay1SwitchingValue.Visible = false;
				tbRelay1Value.Visible = false;
				tbRelay1Value.Text = "0,5";
				// lvzRelay1 gets true only for the LVZ unit; both other branches pass false.
				lvzRelay1(false);
				cbRelay1FilterOn.Visible = false;
			}
			else if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("LVZ")))
			{
				lvzRelay1(true);
			}
			else
			{
				// The fields come back only while the relay group box is visible, so a unit change
				// on a hidden relay leaves them hidden.
				if (gbRelay1.Visible)
				{
					lRelay1Hyster.Visible = true;
					lbRelay1Hysteresis.Visible = true;
					tbRelay1Hyster.Visible = true;
					lRelay1Value.Visible = true;
					lbRelay1SwitchingValue.Visible = true;
					tbRelay1Value.Visible = true;
					lvzRelay1(false);
				}
			}

			// Each branch writes the same group of bits, so at most one of 0x00040000, 0x04000000,
			// 0x00400000, 0x01000000 and 0x4000000000 stays set. Differential pressure clears all
			// five. The ifs are independent, so every branch whose text matches the selection
			// runs.
			if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("DifferentialPressure")))
			{
				Language.Relais1OutputType = SelectedOutputType.DifferentialPressure;
				// The cast to ulong makes the complement a 64-bit mask, so bits above 31, such as
				// 0x4000000000, survive the AND.
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00040000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x04000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00400000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x01000000;
				// Bit 0x10000000 is set only here, while cbRelay1 is checked; every other unit
				// branch clears it.
				if (cbRelay1.Checked)
				{
					Device.parameter.user.configFlagsUser |= 0x10000000;
				}
				Device.parameter.user.configFlagsUser &= ~(ulong)0x4000000000;

				if (autoUpdate == false)
				{
					changed.Add(tbRelay1Value);
					changed.Add(tbRelay1Hyster);
					refreshAll();
				}
			}
			if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("ErrorOutput")))
			{
				// The error output stores SelectedOutputType.DerivedValue like the derived value
				// unit; only bit 0x00400000 tells the two apart in the flags.
				Language.Relais1OutputType = SelectedOutputType.DerivedValue;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00040000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x04000000;
				Device.parameter.user.configFlagsUser |= 0x00400000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x01000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x10000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x4000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay1Value);
					changed.Add(tbRelay1Hyster);
					refreshAll();
				}
			}
			if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("DerivedValue")))
			{
				Language.Relais1OutputType = SelectedOutputType.DerivedValue;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x04000000;
				Device.parameter.user.configFlagsUser |= 0x00040000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00400000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x01000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x10000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x4000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay1Value);
					changed.Add(tbRelay1Hyster);
					refreshAll();
				}
			}
			if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("TemperatureSensor")))
			{
				Language.Relais1OutputType = SelectedOutputType.Temperature;
				Device.parameter.user.configFlagsUser |= 0x04000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00040000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00400000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x01000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x10000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x4000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay1Value);
					changed.Add(tbRelay1Hyster);
					refreshAll();
				}
			}
			if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("AbsolutePressure")))
			{
				Language.Relais1OutputType = SelectedOutputType.AbsolutePressure;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x04000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00040000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00400000;
				Device.parameter.user.configFlagsUser |= 0x01000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x10000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x4000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay1Value);
					changed.Add(tbRelay1Hyster);
					refreshAll();
				}
			}
			if (cbRelay1Unit.SelectedIndex == cbRelay1Unit.Items.IndexOf(Language.GetText("LVZ")))
			{
				// LVZ shares SelectedOutputType.AbsolutePressure with the absolute pressure unit;
				// its own bit 0x4000000000 tells them apart.
				Language.Relais1OutputType = SelectedOutputType.AbsolutePressure;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x04000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00040000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00400000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x01000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x10000000;
				Device.parameter.user.configFlagsUser |= 0x4000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay1Value);
					changed.Add(tbRelay1Hyster);
					refreshAll();
				}
			}
		}

		/// <summary>
		/// Appends the optional items of the voltage and current output unit combos, skipping texts
		/// that are already there. Items _1 need bit 0x20, items _2 need 0x20 plus bit 0x100 or
		/// 0x200, and items _3 need only 0x200. Example: flags 0x220 append _1, _2 and _3 in that
		/// order, and flags 0x200 append only _3, right after the existing items. No item is
		/// removed here.
		/// </summary>
		private void loadOutputConfiguration()
		{
			if ((Device.parameter.user.configFlagsUser & 0x00000020) == 0x00000020)
			{
				if (cbUOutUnit.Items.Contains(Language.GetText("cbUOutUnit_1")) == false)
				{
					cbUOutUnit.Items.Insert(cbUOutUnit.Items.Count, Language.GetText("cbUOutUnit_1"));
				}

				if (cbIOutUnit.Items.Contains(Language.GetText("cbIOutUnit_1")) == false)
				{
					cbIOutUnit.Items.Insert(cbIOutUnit.Items.Count, Language.GetText("cbIOutUnit_1"));
				}

				//== PT-Kompensation ==  
				if ((Device.parameter.user.configFlagsUser & 0x0000000100) == 0x0000000100 || (Device.parameter.user.configFlagsUser & 0x0000000200) == 0x0000000200)
				{
					if (cbUOutUnit.Items.Contains(Language.GetText("cbUOutUnit_2")) == false)
					{
						cbUOutUnit.Items.Insert(cbUOutUnit.Items.Count, Language.GetText("cbUOutUnit_2"));
					}

					if (cbIOutUnit.Items.Contains(Language.GetText("cbIOutUnit_2")) == false)
					{
						cbIOutUnit.Items.Insert(cbIOutUnit.Items.Count, Language.GetText("cbIOutUnit_2"));
					}
				}

			}
			//== PT-Kompensation ==
			if ((Device.parameter.user.configFlagsUser & 0x0000000200) == 0x0000000200)
			{
				if (cbUOutUnit.Items.Contains(Language.GetText("cbUOutUnit_3")) == false)
				{
					cbUOutUnit.Items.Insert(cbUOutUnit.Items.Count, Language.GetText("cbUOutUnit_3"));
				}

				if (cbIOutUnit.Items.Contains(Language.GetText("cbIOutUnit_3")) == false)
				{
					cbIOutUnit.Items.Insert(cbIOutUnit.Items.Count, Language.GetText("cbIOutUnit_3"));
				}
			}
		}

		/// <summary>
		/// ixdis is how many output unit items are kept when the index is 0 or 1: 2 for index 0 and
		/// 3 for index 1. The start value 4 never reaches the trimming block, because that block
		/// runs only for those two indexes.
		/// </summary>
		private void cbPTComp_SelectionChangeCommitted(object sender, System.EventArgs e)
		{
			int ixdis = 4;

			// Any index above 0 shows the compensation status box; only index 2 shows the absolute
			// pressure filter label.
			gbIstPTComp.Visible = cbPTComp.SelectedIndex > 0;

			lIstPAbsFilter.Visible = cbPTComp.SelectedIndex == 2;

            if (cbPTComp.SelectedIndex == 0)                        //PT-Kompensation deaktiviert
            {
                ixdis = 2;	//PT-Kompensation deaktiviert

				// Clearing both 0x100 and 0x200 leaves no compensation source bit set.
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00000100;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00000200;

                //== PT-Kompensation ==

                if (cbRelay1UnitElements.IndexOf("TemperatureSensor") != -1)
                {
                    // A relay set to TemperatureSensor or to any unit after it in the key list
                    // goes back to differential pressure before the keys are removed. The
                    // comparison relies on the combo items having the same order as the key list.
                    if (cbRelay1Unit.SelectedIndex >= cbRelay1UnitElements.IndexOf("TemperatureSensor"))
                        cbRelay1Unit.SelectedItem = Language.GetText("DifferentialPressure");
                }


                if (cbRelay2UnitElements.IndexOf("TemperatureSensor") != -1)
                {
                    if (cbRelay2Unit.SelectedIndex >= cbRelay2UnitElements.IndexOf("TemperatureSensor"))
                        cbRelay2Unit.SelectedItem = Language.GetText("DifferentialPressure");
                }

				// Only the key lists change here; the relay combo items themselves are not
				// touched.
				if (cbRelay1UnitElements.Contains("AbsolutePressure"))
				{
					cbRelay1UnitElements.Remove("AbsolutePressure");
				}
				if (cbRelay2UnitElements.Contains("AbsolutePressure"))
				{
					cbRelay2UnitElements.Remove("AbsolutePressure");
				}
				if (cbRelay1UnitElements.Contains("TemperatureSensor"))
				{
					cbRelay1UnitElements.Remove("TemperatureSensor");
				}
				if (cbRelay2UnitElements.Contains("TemperatureSensor"))
				{
					cbRelay2UnitElements.Remove("TemperatureSensor");
				}
			}

            else if (cbPTComp.SelectedIndex == 1)                        //== PT-Kompensation ==
            {
                ixdis = 3;

                Device.parameter.user.configFlagsUser |= 0x00000100;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00000200;

                //== PT-Kompensation ==
                if (cbRelay1UnitElements.IndexOf("AbsolutePressure") != -1)
                {
                    // Index 1 has no AbsolutePressure unit, so a relay on it, or on any later
                    // unit, first falls back to differential pressure.
                    if (cbRelay1Unit.SelectedIndex >= cbRelay1UnitElements.IndexOf("AbsolutePressure"))
                        cbRelay1Unit.SelectedItem = Language.GetText("DifferentialPressure");
                }


                if (cbRelay2UnitElements.IndexOf("AbsolutePressure") != -1)
                {
                    if (cbRelay2Unit.SelectedIndex >= cbRelay2UnitElements.IndexOf("AbsolutePressure"))
                        cbRelay2Unit.SelectedItem = Language.GetText("DifferentialPressure");
                }

				if (cbRelay1UnitElements.Contains("AbsolutePressure"))
				{
					cbRelay1UnitElements.Remove("AbsolutePressure");
				}
				if (cbRelay2UnitElements.Contains("AbsolutePressure"))
				{
					cbRelay2UnitElements.Remove("AbsolutePressure");
				}


			}


            // Trims both output combos to their first ixdis items, and first resets to index 0 any
            // selection that would be removed. Example: index 0 with four items keeps items 0 and
            // 1, and a selection of 3 becomes 0.
            if (cbPTComp.SelectedIndex == 0 || cbPTComp.SelectedIndex == 1)
            {
                gbPTComp.Visible = false;

                if (cbIOutUnit.SelectedIndex >= ixdis) cbIOutUnit.SelectedIndex = 0;
                if (cbUOutUnit.SelectedIndex >= ixdis) cbUOutUnit.SelectedIndex = 0;

                // RemoveAt(ixdis) keeps deleting the item that moves into that slot until only
                // ixdis items remain.
                while (cbIOutUnit.Items.Count > ixdis)
                    cbIOutUnit.Items.RemoveAt(ixdis);
                while (cbUOutUnit.Items.Count > ixdis)
                    cbUOutUnit.Items.RemoveAt(ixdis);

                if (autoUpdate == false)
                {
                    changed.Add(tbRadKFactor);
                    refreshAll();
                }
            }

            // Indexes 1 and 2 share this block. For index 1 the trimming above has already cut the
            // output combos to three items, so _2 is appended only if it was not among them.
            if (cbPTComp.SelectedIndex == 1 || cbPTComp.SelectedIndex == 2)
            {
                gbPTComp.Visible = true;

                if (autoUpdate == false)
                {
                    // cbTempsensor_SelectionChangeCommitted is called with null sender and
                    // arguments, and only when autoUpdate is false.
                    cbTempsensor_SelectionChangeCommitted(null, null);
                }

                //== PT-Kompensation ==
                if (cbUOutUnit.Items.Contains(Language.GetText("cbUOutUnit_2")) == false)
                {
                    cbUOutUnit.Items.Insert(cbUOutUnit.Items.Count, Language.GetText("cbUOutUnit_2"));
                }

                if (cbIOutUnit.Items.Contains(Language.GetText("cbIOutUnit_2")) == false)
                {
                    cbIOutUnit.Items.Insert(cbIOutUnit.Items.Count, Language.GetText("cbIOutUnit_2"));
                }

                // Keys are appended in a fixed order: DerivedValue, then TemperatureSensor, then
                // AbsolutePressure for index 2. The greater-or-equal index checks above depend on
                // this order.
                if (cbRelay1UnitElements.Contains("DerivedValue") == false)
                {
                    cbRelay1UnitElements.Insert(cbRelay1UnitElements.Count, "DerivedValue");
                }

                if (cbRelay2UnitElements.Contains("DerivedValue") == false)
                {
                    cbRelay2UnitElements.Insert(cbRelay2UnitElements.Count, "DerivedValue");
                }

                if (cbRelay1UnitElements.Contains("TemperatureSensor") == false)
                {
                    cbRelay1UnitElements.Insert(cbRelay1UnitElements.Count, "TemperatureSensor");
                }

                if (cbRelay2UnitElements.Contains("TemperatureSensor") == false)
                {
                    cbRelay2UnitElements.Insert(cbRelay2UnitElements.Count, "TemperatureSensor");
                }

                // Index 1 uses the static absolute pressure text box. Index 2 hides that box and
                // adds the _3 output items, the AbsolutePressure relay key and the absolute
                // pressure display option instead.
                if (cbPTComp.SelectedIndex == 1)    //== Absolutdruck für PT-Kompen via P-Sensor == 
                {
                    Device.parameter.user.configFlagsUser |= 0x00000100;
                    Device.parameter.user.configFlagsUser &= ~(ulong)0x00000200;

                    lStaticPAbs.Visible = true;
                    lbUnitStaticP.Visible = true;
                    tbStaticPAbs.Visible = true;
                }

                else if (cbPTComp.SelectedIndex == 2)       //Absolutdruck für PT-Kompen via AC-Sensor
                {
                    if (cbUOutUnit.Items.Contains(Language.GetText("cbUOutUnit_3")) == false)
                    {
                        cbUOutUnit.Items.Insert(cbUOutUnit.Items.Count, Language.GetText("cbUOutUnit_3"));
                    }

                    if (cbIOutUnit.Items.Contains(Language.GetText("cbIOutUnit_3")) == false)
                    {
                        cbIOutUnit.Items.Insert(cbIOutUnit.Items.Count, Language.GetText("cbIOutUnit_3"));
                    }

                    if (cbRelay1UnitElements.Contains("AbsolutePressure") == false)
                    {
                        cbRelay1UnitElements.Insert(cbRelay1UnitElements.Count, "AbsolutePressure");
                    }

                    if (cbRelay2UnitElements.Contains("AbsolutePressure") == false)
                    {
                        cbRelay2UnitElements.Insert(cbRelay2UnitElements.Count, "AbsolutePressure");
                    }

                    // Exactly one compensation source bit remains: 0x200 for index 2, 0x100 for
                    // index 1.
                    Device.parameter.user.configFlagsUser &= ~(ulong)0x00000100;
                    Device.parameter.user.configFlagsUser |= 0x00000200;

                    lStaticPAbs.Visible = false;
                    lbUnitStaticP.Visible = false;
                    tbStaticPAbs.Visible = false;
                    rbDisplayPressureAbsolute.Visible = true;
                }

                rbDisplayTemperature.Visible = true;

                if (autoUpdate == false)
                {
                    changed.Add(tbRadKFactor);
                    refreshAll();
                }
            }
            else
            {
                // For index 0 the temperature and absolute pressure display options are hidden,
                // and if either one was checked the display falls back to pressure, so no hidden
                // radio button stays selected.
                rbDisplayTemperature.Visible = false;
                rbDisplayPressureAbsolute.Visible = false;

                if (rbDisplayTemperature.Checked || rbDisplayPressureAbsolute.Checked)
                    rbDisplayPressure.Checked = true;
            }

        }

        /// <summary>
        /// Edits the combo items directly by position instead of through the key lists. Index 0
        /// keeps two output items and three relay items, and indexes 1 and 2 insert the _2 texts at
        /// index 2. SelectedIndexChanged also fires when code sets the index, while
        /// SelectionChangeCommitted fires only for a user selection. This handler calls
        /// cbTempsensor_SelectionChangeCommitted whatever the value of autoUpdate.
        /// </summary>
        private void cbPTComp_SelectedIndexChanged(object sender, EventArgs e)
		{
            if (cbPTComp.SelectedIndex == 0)
            {
                gbPTComp.Visible = false;

                // Selections on items that the loops below will delete are moved first: output
                // combos go to index 0, and relays at index 3 or higher go to differential
                // pressure.
                if (cbIOutUnit.SelectedIndex >= 2) cbIOutUnit.SelectedIndex = 0;
                if (cbUOutUnit.SelectedIndex >= 2) cbUOutUnit.SelectedIndex = 0;

                if (cbRelay1Unit.SelectedIndex >= 3)
                {
                    cbRelay1Unit.SelectedItem = Language.GetText("DifferentialPressure");
                }

                if (cbRelay2Unit.SelectedIndex >= 3)
                {
                    cbRelay2Unit.SelectedItem = Language.GetText("DifferentialPressure");
                }

                while (cbIOutUnit.Items.Count > 2)
                    cbIOutUnit.Items.RemoveAt(2);
                while (cbUOutUnit.Items.Count > 2)
                    cbUOutUnit.Items.RemoveAt(2);
                while (cbRelay1Unit.Items.Count > 3)
                    cbRelay1Unit.Items.RemoveAt(3);
                while (cbRelay2Unit.Items.Count > 3)
                    cbRelay2Unit.Items.RemoveAt(3);


                //== PT-Kompen ==
                Device.parameter.user.configFlagsUser &= ~(ulong)0x00000100;
                Device.parameter.user.configFlagsUser &= ~(ulong)0x00000200;

                if (autoUpdate == false)
                {
                    changed.Add(tbRadKFactor);
                    refreshAll();
                }
            }

            if (cbPTComp.SelectedIndex == 1 || cbPTComp.SelectedIndex == 2)
            {
                gbPTComp.Visible = true;

                cbTempsensor_SelectionChangeCommitted(null, null);

                //== PT-Kompensation ==
                cbUOutUnit.Items.Insert(2, Language.GetText("cbUOutUnit_2"));
                // Inserts go to the fixed index 2, right after the two base items that index 0
                // keeps.
                cbIOutUnit.Items.Insert(2, Language.GetText("cbIOutUnit_2"));
                cbRelay1Unit.Items.Insert(2, Language.GetText("cbRelay1Unit_2"));
                cbRelay2Unit.Items.Insert(2, Language.GetText("cbRelay2Unit_2"));

                if (cbPTComp.SelectedIndex == 1)
                {
                    Device.parameter.user.configFlagsUser |= 0x00000100;
                    Device.parameter.user.configFlagsUser &= ~(ulong)0x00000200;
                }
                else if (cbPTComp.SelectedIndex == 2)
                {
                    // Index 2 swaps the source bits to 0x200 and makes the absolute pressure
                    // display option visible.
                    Device.parameter.user.configFlagsUser &= ~(ulong)0x00000100;
                    Device.parameter.user.configFlagsUser |= 0x00000200;

                    rbDisplayPressureAbsolute.Visible = true;
                }

                rbDisplayTemperature.Visible = true;

                if (autoUpdate == false)
                {
                    changed.Add(tbRadKFactor);
                    refreshAll();
                }
            }
            else
            {
                // Same fallback as in the committed handler: hidden display options never stay
                // checked.
                rbDisplayTemperature.Visible = false;
                rbDisplayPressureAbsolute.Visible = false;

                if (rbDisplayTemperature.Checked || rbDisplayPressureAbsolute.Checked)
                    rbDisplayPressure.Checked = true;
            }
		}
        
		/// <summary>
		/// Einheit geändert
		/// </summary>
		private void cbRelay2Unit_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Mirrors the relay 1 handler for the second relay. Each relay 2 flag is the relay 1
			// bit shifted left by one, so 0x00040000 becomes 0x00080000, 0x10000000 becomes
			// 0x20000000 and 0x4000000000 becomes 0x8000000000.
			if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("ErrorOutput")))
			{
				lRelay2Hyster.Visible = false;
				lbRelay2Hysteresis.Visible = false;
				tbRelay2Hyster.Visible = false;
				tbRelay2Hyster.Text = "0,0";
				lRelay2Value.Visible = false;
				lbRelay2SwitchingValue.Visible = false;
				tbRelay2Value.Visible = false;
				tbRelay2Value.Text = "0,5";
				lvzRelay2(false);
				cbRelay2FilterOn.Visible = false;
			}
			else if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("LVZ")))
			{
				lvzRelay2(true);
			}
			else
			{
				// As for relay 1, the fields are shown again only while gbRelay2 is visible.
				if (gbRelay2.Visible)
				{
					lRelay2Hyster.Visible = true;
					lbRelay2Hysteresis.Visible = true;
					tbRelay2Hyster.Visible = true;
					lRelay2Value.Visible = true;
					lbRelay2SwitchingValue.Visible = true;
					tbRelay2Value.Visible = true;
					lvzRelay2(false);
				}
			}

			// Differential pressure clears all five relay 2 unit bits; 0x20000000 is set only
			// while cbRelay2 is checked.
			if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("DifferentialPressure")))
			{
				Language.Relais2OutputType = SelectedOutputType.DifferentialPressure;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00080000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x08000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00800000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x02000000;
				if (cbRelay2.Checked)
				{
					Device.parameter.user.configFlagsUser |= 0x20000000;
				}
				Device.parameter.user.configFlagsUser &= ~(ulong)0x8000000000;

				if (autoUpdate == false)
				{
					changed.Add(tbRelay2Value);
					changed.Add(tbRelay2Hyster);
					refreshAll();
				}
			}
			if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("ErrorOutput")))
			{
				// The error output again stores DerivedValue as output type, and bit 0x00800000
				// alone marks it.
				Language.Relais2OutputType = SelectedOutputType.DerivedValue;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00080000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x08000000;
				Device.parameter.user.configFlagsUser |= 0x00800000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x02000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x20000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x8000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay2Value);
					changed.Add(tbRelay2Hyster);
					refreshAll();
				}
			}
			if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("DerivedValue")))
			{
				Language.Relais2OutputType = SelectedOutputType.DerivedValue;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x08000000;
				Device.parameter.user.configFlagsUser |= 0x00080000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00800000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x02000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x20000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x8000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay2Value);
					changed.Add(tbRelay2Hyster);
					refreshAll();
				}
			}
			if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("TemperatureSensor")))
			{
				Language.Relais2OutputType = SelectedOutputType.Temperature;
				Device.parameter.user.configFlagsUser |= 0x08000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00080000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00800000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x02000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x20000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x8000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay2Value);
					changed.Add(tbRelay2Hyster);
					refreshAll();
				}
			}
			if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("AbsolutePressure")))
			{
				Language.Relais2OutputType = SelectedOutputType.AbsolutePressure;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x08000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00080000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00800000;
				Device.parameter.user.configFlagsUser |= 0x02000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x20000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x8000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay2Value);
					changed.Add(tbRelay2Hyster);
					refreshAll();
				}
			}
			if (cbRelay2Unit.SelectedIndex == cbRelay2Unit.Items.IndexOf(Language.GetText("LVZ")))
			{
				// LVZ on relay 2 stores AbsolutePressure as output type and is marked by bit
				// 0x8000000000.
				Language.Relais2OutputType = SelectedOutputType.AbsolutePressure;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x08000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00080000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x00800000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x02000000;
				Device.parameter.user.configFlagsUser &= ~(ulong)0x20000000;
				Device.parameter.user.configFlagsUser |= 0x8000000000;
				if (autoUpdate == false)
				{
					changed.Add(tbRelay2Value);
					changed.Add(tbRelay2Hyster);
					refreshAll();
				}
			}
		}

		private void label21_Click(object sender, EventArgs e)
		{

		}

		private void label19_Click(object sender, EventArgs e)
		{

		}
        private void textBox1_TextChanged(object sender, EventArgs e)
        {

        }

        private void label20_Click(object sender, EventArgs e)
        {

        }

        private void label18_Click(object sender, EventArgs e)
        {

        }
        private void textBox2_TextChanged(object sender, EventArgs e)
        {

        }

        private void groupBox2_Enter(object sender, EventArgs e)
        {

        }

		/// <summary>
		/// Accepts values from -20 to +20, converted by Language.translateTemperatureDeltaLimit. On
		/// success it stores the value passed through translateTemperatureDelta. Any exception
		/// colours the box red instead of passing the exception on.
		/// </summary>
		private void tbTempOffset_TextChanged(object sender, EventArgs e)
		{
			float x = 0;
			try
			{
				if (CheckCopyFloatValue(ref tbTempOffset, 1, 0, true, Language.translateTemperatureDeltaLimit(-20), Language.translateTemperatureDeltaLimit(+20), ref x, true) == true)
				{
					Device.parameter.user.tempOffset = Language.translateTemperatureDelta(x);
				}
			}
			catch
			{
				tbTempOffset.BackColor = Color.Red;
			}
		}

		/// <summary>
		/// Runs the same check when the box is shown, then writes back the tempOffset saved before
		/// the check, so showing the box never changes the stored offset.
		/// </summary>
		private void tbTempOffset_VisibleChanged(object sender, EventArgs e)
		{
			float x = 0;
			try
			{
				float tempOffs = Device.parameter.user.tempOffset;
				CheckCopyFloatValue(ref tbTempOffset, 1, 0, true, Language.translateTemperatureDeltaLimit(-20), Language.translateTemperatureDeltaLimit(+20), ref x, true);
				Device.parameter.user.tempOffset = tempOffs;
			}
			catch
			{
				tbTempOffset.BackColor = Color.Red;
			}
		}

		private void btResetLVZ_Click(object sender, EventArgs e)
		{
			// The message shown depends only on the boolean that Device.resetLVZZero returns.
			if (Device.resetLVZZero())
			{
				MessageBox.Show(Language.GetText("LVZZeroErfolgreich"));
			}
			else
			{
				MessageBox.Show(Language.GetText("LVZZeroFehlgeschlagen"));
			}
		}

		private void btRestoreLVZ_Click(object sender, EventArgs e)
		{
			// Same pattern for restoring: a success or failure text chosen from the result of
			// Device.restoreLVZ.
			if (Device.restoreLVZ())
			{
				MessageBox.Show(Language.GetText("LVZStoreErfolgreich"));
			}
			else
			{
				MessageBox.Show(Language.GetText("LVZStoreFehlgeschlagen"));
			}
		}

		/// <summary>
		/// Loads the LVZ controls from the device parameters and adds the LVZ relay key to match
		/// lvzMode or removes it. cbLVZ is visible only when teach flag 0x1000 is set, unitRad has
		/// no SpeedStream bit and user flag 0x20 is set. It is checked when the LVZ user bit is set
		/// or lvzMode is not zero.
		/// </summary>
		public void loadLVZ()
		{
			// lvzMode is used directly as the combo index, so the item order must match the mode
			// numbers; a value at or beyond the item count makes the assignment throw.
			cbModeLVZ.SelectedIndex = Device.parameter.user.lvzMode;
			tbPulseLVZ.Text = Device.parameter.user.lvzPulsStep.ToString();
			if (((Device.parameter.teach.configFlags & 0x00001000) == 0x00001000) && ((Device.parameter.user.unitRad & (int)visoUnitRad.SpeedStream) == 0) && ((Device.parameter.user.configFlagsUser & 0x00000020) == 0x00000020))
			{
				cbLVZ.Visible = true;
				if (((Device.parameter.user.configFlagsUser & Device.PC_CommandUserBits.LVZ) != 0) || (Device.parameter.user.lvzMode != 0))
				{
					cbLVZ.Checked = true;
					// The filter check box mirrors bit 0x10000000000, which
					// cbFilterLVZ_CheckedChanged writes.
					if ((Device.parameter.user.configFlagsUser & 0x10000000000) == 0x10000000000)
					{
						cbFilterLVZ.Checked = true;
					}
					else
					{
						cbFilterLVZ.Checked = false;
					}
				}
				else
				{
					cbLVZ.Checked = false;
					cbFilterLVZ.Checked = false;
				}
			}
			else
			{
				cbLVZ.Visible = false;
				gbLVZ.Visible = false;
				cbLVZ.Checked = false;
				cbLVZ.Checked = false;
				cbFilterLVZ.Checked = false;
			}
			// For PULS, LEVEL and TOTAL only relay 1 gets the LVZ key. Its selection goes back to
			// LVZ only when the key was just added and bit 0x4000000000 is set. gbRad is disabled
			// while one of these modes is active, and OFF removes the key from both relays.
			switch ((LVZ_ModeTypeDef)Device.parameter.user.lvzMode)
			{
				case LVZ_ModeTypeDef.OFF:
					if (cbRelay1UnitElements.Contains("LVZ"))
					{
						cbRelay1UnitElements.Remove("LVZ");
					}
					if (cbRelay2UnitElements.Contains("LVZ"))
					{
						cbRelay2UnitElements.Remove("LVZ");
					}
					gbRad.Enabled = true;
					break;
				case LVZ_ModeTypeDef.PULS:
				case LVZ_ModeTypeDef.LEVEL:
				case LVZ_ModeTypeDef.TOTAL:
					if (!cbRelay1UnitElements.Contains("LVZ"))
					{
						cbRelay1UnitElements.Insert(cbRelay1UnitElements.Count, "LVZ");
						RefreshRelayUnit(cbRelay1Unit, true);
						if ((Device.parameter.user.configFlagsUser & 0x4000000000) == 0x4000000000)
						{
							cbRelay1Unit.SelectedItem = Language.GetText("LVZ");
						}
					}
					gbRad.Enabled = false;
					break;
			}
		}

		private void cbModeLVZ_SelectionChangeCommitted(object sender, EventArgs e)
		{
			// The combo index is stored as the byte-sized lvzMode that loadLVZ reads back.
			Device.parameter.user.lvzMode = (byte)cbModeLVZ.SelectedIndex;
			switch (cbModeLVZ.SelectedIndex)
			{
				case (int)LVZ_ModeTypeDef.OFF:
					if (cbRelay1UnitElements.Contains("LVZ"))
					{
						cbRelay1UnitElements.Remove("LVZ");
					}
					// Here both relay combos are refreshed after OFF removes the key, while active
					// modes refresh only relay 1 and also make gbRad visible before disabling it.
					RefreshRelayUnit(cbRelay1Unit, true);
					if (cbRelay2UnitElements.Contains("LVZ"))
					{
						cbRelay2UnitElements.Remove("LVZ");
					}
					RefreshRelayUnit(cbRelay2Unit, true);
					gbRad.Enabled = true;
					break;
				case (int)LVZ_ModeTypeDef.PULS:
				case (int)LVZ_ModeTypeDef.LEVEL:
				case (int)LVZ_ModeTypeDef.TOTAL:
					if (!cbRelay1UnitElements.Contains("LVZ"))
					{
						cbRelay1UnitElements.Insert(cbRelay1UnitElements.Count, "LVZ");
					}
					RefreshRelayUnit(cbRelay1Unit, true);
					gbRad.Visible = true;
					gbRad.Enabled = false;
					break;
			}
		}

		private void cbFilterLVZ_CheckedChanged(object sender, EventArgs e)
		{
			// Keeps bit 0x10000000000 in step with the check state, so loadLVZ can restore the box
			// later.
			if (cbFilterLVZ.Checked)
			{
				Device.parameter.user.configFlagsUser |= 0x10000000000;
			}
			else
			{
				Device.parameter.user.configFlagsUser &= ~(ulong)0x10000000000;
			}
		}

		private void tbPulseLVZ_TextChanged(object sender, EventArgs e)
		{
			float value = 0;
			// Accepts values from 1 to 999999. lvzPulsStep changes only when CheckCopyFloatValue
			// returns true, so text that fails the check keeps the previous step.
			if (CheckCopyFloatValue(ref tbPulseLVZ, 1, true, 1, 999999, ref value))
			{
				Device.parameter.user.lvzPulsStep = value;
			}
		}
    }
}
