/*
 * Event handlers for one part of the main form that copy user edits into Device.parameter.user and
 * keep the chart cRad and the error list in step. The derived value ("Rad") is set either by one
 * K-factor or by the table PTCList, shown in dgvPTCList, of x/y pairs. dgvRadListCheckRefresh
 * checks that table and, only if every check passes, writes it into the twenty pDiffScale_n and
 * radScale_n fields. refreshChartRad replots from those fields and the table, and stores
 * Language.RangeRadMin and RangeRadMax, which the relay handlers use as bounds for derived-value
 * thresholds. Several handlers skip device writes or refreshAll while autoUpdate is set, and
 * single switches are kept as bits in configFlagsUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Media;
using System.Data;
using System.Drawing;


namespace P26s2
{
    public partial class fMain : Form
    {

        #region Rad

        #region Events

        /// <summary>
        /// Keeps two unit indices. Language.UnitRad is one flat index over three name lists laid
        /// end to end (VS, then MF, then SG). Device unitRad is an enum base for the selected group
        /// plus the combo index. Example: if namesUnitVS held 4 names and MF is selected with index
        /// 2, UnitRad becomes 6.
        /// </summary>
        private void cbUnitRad_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (rbRadVS.Checked) Language.UnitRad = cbUnitRad.SelectedIndex;
            else if (rbRadMF.Checked) Language.UnitRad = cbUnitRad.SelectedIndex + Language.namesUnitVS.Length;
            else if (rbRadSG.Checked) Language.UnitRad = cbUnitRad.SelectedIndex + Language.namesUnitVS.Length + Language.namesUnitMF.Length;


            // Only a change made while autoUpdate is clear reaches the device and triggers
            // recolouring and a full refresh.
            if (!autoUpdate)
            {
                if (rbRadVS.Checked) Device.parameter.user.unitRad = (ushort)((int)visoUnitRad.VolumeStream + cbUnitRad.SelectedIndex);
                else if (rbRadMF.Checked) Device.parameter.user.unitRad = (ushort)((int)visoUnitRad.MassStream + cbUnitRad.SelectedIndex);
                else if (rbRadSG.Checked) Device.parameter.user.unitRad = (ushort)((int)visoUnitRad.SpeedStream + cbUnitRad.SelectedIndex);

                colorOperatingModeRelatedValues();

                refreshAll();
            }
        }

        /// <summary>
        /// Switches the view to K-factor mode. The K-factor text box and btDynamicPressure are
        /// shown, and the table and its row counter are hidden.
        /// </summary>
        private void rbRadKFactor_CheckedChanged(object sender, EventArgs e)
        {
            if (rbRadKFactor.Checked)
            {
                tbRadKFactor.Visible = true;
                btDynamicPressure.Visible = true;
                dgvPTCList.Visible = false;
                dgvPTCList.Enabled = false;
                nudRadList.Visible = false;
                

                // Clearing the grid selection means a later row-count change in
                // nudRadList_ValueChanged inserts and removes next to the last row instead of next
                // to a stale selection.
                if (dgvPTCList.SelectedCells.Count != 0) dgvPTCList.SelectedCells[0].Selected = false;

                if (!autoUpdate)
                {
                    refreshAll();
                }
            }
        }

        /// <summary>
        /// Accepts a K-factor between 0 and 999999 and redraws the chart at once, because
        /// refreshChartRad's K-factor branch passes kFactor to DeltaPtoRad for every plotted point.
        /// </summary>
        private void tbRadKFactor_TextChanged(object sender, EventArgs e)
        {
            float value = 0;

            if (CheckCopyFloatValue(ref tbRadKFactor, 1, true, 0, 999999, ref value))
            {
                // A zero that passes the range check is ignored, so kFactor keeps its previous
                // value.
                if (value != 0)// avoid division by zero
                {
                    Device.parameter.user.kFactor = value;
                    refreshChartRad();

                    if (!autoUpdate)
                    {
                        refreshAll();
                    }
                }
            }
        }

        /// <summary>
        /// Selecting table mode sets bit 0x40, and leaving it clears the bit.
        /// dgvRadListCheckRefresh enforces ascending or descending rows only while this bit and bit
        /// 0x20 are both set.
        /// </summary>
        private void rbRadList_CheckedChanged(object sender, EventArgs e)
        {
            if (rbRadList.Checked)
            {
                Device.parameter.user.configFlagsUser |= 0x40UL;
                tbRadKFactor.Visible = false;
                btDynamicPressure.Visible = false;
                dgvPTCList.Visible = true;
                dgvPTCList.Enabled = true;
                nudRadList.Visible = true;

                // Re-checks the table with the bit now set, so valid rows are written to the
                // device before the chart is drawn from them.
                if (!autoUpdate)
                {
                    dgvRadListCheckRefresh();
                    refreshChartRad();
                }
            }
            else
            {
                Device.parameter.user.configFlagsUser &= ~0x40UL;
            }
        }

        /// <summary>
        /// Resizes PTCList to the counter value and stores that value as radListValuesCnt. New rows
        /// start as (0, 0). The first and last rows hold the end points of the curve, so insertion
        /// and removal aim at the rows between them.
        /// </summary>
        private void nudRadList_ValueChanged(object sender, EventArgs e)
        {
            if (!autoUpdate)
            {
                Device.parameter.user.radListValuesCnt = Convert.ToByte(nudRadList.Value);

                // Without a selection, or with the last row selected, the new row goes just before
                // the last row. Otherwise it goes right after the selected row. The new row's
                // first cell is then selected and put into edit mode, which makes it the anchor
                // for the next insert.
                while (PTCList.Rows.Count < nudRadList.Value)
                {
                    DataRow row = PTCList.NewRow();
                    row[0] = 0f;
                    row[1] = 0f;
                    if (dgvPTCList.SelectedCells.Count == 0)
                    {
                        PTCList.Rows.InsertAt(row, PTCList.Rows.Count - 1);
                        dgvPTCList.Rows[PTCList.Rows.Count - 2].Cells[0].Selected = true;
                        dgvPTCList.BeginEdit(true);
                    }
                    else if (dgvPTCList.SelectedCells[0].RowIndex == PTCList.Rows.Count - 1)
                    {
                        PTCList.Rows.InsertAt(row, PTCList.Rows.Count - 1);
                        dgvPTCList.Rows[PTCList.Rows.Count - 2].Cells[0].Selected = true;
                        dgvPTCList.BeginEdit(true);
                    }
                    else
                    {
                        PTCList.Rows.InsertAt(row, dgvPTCList.SelectedCells[0].RowIndex + 1);
                        dgvPTCList.Rows[dgvPTCList.SelectedCells[0].RowIndex + 1].Cells[0].Selected = true;
                        dgvPTCList.BeginEdit(true);
                    }
                }
                // Removal keeps the end rows where it can. With no selection the second-to-last
                // row goes. If row 0 is selected, row 1 goes. If the last row is selected, the one
                // before it goes. Any other selected row is removed itself. Example: 5 rows,
                // counter set to 3, nothing selected: row 3 is removed, then row 2.
                while (PTCList.Rows.Count > nudRadList.Value)
                {
                    if (dgvPTCList.SelectedCells.Count == 0)
                    {
                        PTCList.Rows.RemoveAt(PTCList.Rows.Count - 2);
                    }
                    else
                    {
                        if (dgvPTCList.SelectedCells[0].RowIndex == 0) PTCList.Rows.RemoveAt(1);
                        else if (dgvPTCList.SelectedCells[0].RowIndex == PTCList.Rows.Count - 1) PTCList.Rows.RemoveAt(PTCList.Rows.Count - 2);
                        else PTCList.Rows.RemoveAt(dgvPTCList.SelectedCells[0].RowIndex);
                    }
                }
                // Re-checks the resized table. Added (0, 0) rows usually break the required order
                // and show up red.
                dgvRadListCheckRefresh();
            }
        }

        /// <summary>
        /// Every committed cell edit re-runs the table check, so the device fields and the error
        /// list follow the grid.
        /// </summary>
        private void dgvPTCList_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            dgvRadListCheckRefresh();
        }

        #endregion

        #region Functions

        /// <summary>
        /// Checks PTCList and, if it passes, writes it to the device. Column 0 is the x value,
        /// which goes to pDiffScale_n through ScaleToDeviceD; column 1 is the y value, which goes
        /// to radScale_n through ScaleToDeviceRad. Rejected cells turn red, accepted ones return to
        /// the default colour. The outcome is recorded under "RadListValue" in errorValues. The
        /// method indexes Rows.Count - 2, so the table needs at least two rows.
        /// </summary>
        private void dgvRadListCheckRefresh()
        {

            #region Check inputted values

            bool error = false;
            float[] scaleValues = new float[20];
            float[] radScaleValues = new float[20];
            double check; // only for writing warnings

            //only rising (1. case) OR falling (2. case) values are accepted
            bool increasing = (Device.parameter.user.configFlagsUser & 0x20UL) != 0 &&
                            (Device.parameter.user.configFlagsUser & 0x40UL) != 0 &&
                            Device.parameter.user.pDiffScale_0 < Device.parameter.user.pDiffScale_19;

            // The direction is taken from the device values already stored, before this run writes
            // new ones. If bit 0x20 or 0x40 is clear, neither direction applies and no ordering
            // check fails.
            bool decreasing = (Device.parameter.user.configFlagsUser & 0x20UL) != 0 &&
                            (Device.parameter.user.configFlagsUser & 0x40UL) != 0 &&
                            Device.parameter.user.pDiffScale_0 > Device.parameter.user.pDiffScale_19;

            for (int i = 0; i < PTCList.Rows.Count; i++)
            {
                try // checks if Table-Values have a valid nummeric-format
                {
                    check = Convert.ToDouble(PTCList.Rows[i][0]);
                }
                catch
                {
                    dgvPTCList.Rows[i].Cells[0].Style.BackColor = Color.Red;
                    error = true;
                }
                try // checks if Table-Values have a valid nummeric-format
                {
                    check = Convert.ToDouble(PTCList.Rows[i][1]);
                }
                catch
                {
                    dgvPTCList.Rows[i].Cells[1].Style.BackColor = Color.Red;
                    error = true;
                }
            }

            //finetuning of the value-validation (not only in iconvertible warnings)
            if (!error)
            {
                // startvalues must be grater than limit
                if (ScaleToDeviceD((float)PTCList.Rows[0][0]) < ((-1.2) * Device.parameter.teach.range))
                {
                    dgvPTCList.Rows[0].Cells[0].Style.BackColor = Color.Red;
                    error = true;
                }
                else
                {
                    scaleValues[0] = ((float)PTCList.Rows[0][0]);
                    radScaleValues[0] = ((float)PTCList.Rows[0][1]);
                    dgvPTCList.Rows[0].Cells[0].Style.BackColor = Color.Empty;
                }
                // Row i is compared with row i-1 in each column. A valid row i is stored at array
                // index i, so with 5 rows indices 0 to 3 are filled from rows 0 to 3.
                for (int i = 1; i < PTCList.Rows.Count - 1; i++) // endvalues are extrapolated, if necessary a limit is given 
                {
                    //at the current (i) row, the previous (i - 1) dataset will be confirmed.
                    if ((increasing && (float)PTCList.Rows[i - 1][0] >= (float)PTCList.Rows[i][0]) ||
                        (decreasing && (float)PTCList.Rows[i - 1][0] <= (float)PTCList.Rows[i][0]))
                    {
                        dgvPTCList.Rows[i].Cells[0].Style.BackColor = Color.Red;
                        error = true;
                    }
                    else
                    {
                        dgvPTCList.Rows[i].Cells[0].Style.BackColor = Color.Empty;
                        scaleValues[i] = ((float)PTCList.Rows[i][0]);
                    }
                    if ((increasing && (float)PTCList.Rows[i - 1][1] >= (float)PTCList.Rows[i][1]) ||
                        (decreasing && (float)PTCList.Rows[i - 1][1] <= (float)PTCList.Rows[i][1]))
                    {
                        dgvPTCList.Rows[i].Cells[1].Style.BackColor = Color.Red;
                        error = true;
                    }
                    else
                    {
                        dgvPTCList.Rows[i].Cells[1].Style.BackColor = Color.Empty;
                        radScaleValues[i] = ((float)PTCList.Rows[i][1]);
                    }
                }
                // The last row is always stored at index 19, whatever the row count. With 5 rows,
                // indices 4 to 18 keep their initial 0, and those zeros are written to the device
                // too.
                if ((increasing && (float)PTCList.Rows[PTCList.Rows.Count - 2][0] >= (float)PTCList.Rows[PTCList.Rows.Count - 1][0]) ||
                    (decreasing && (float)PTCList.Rows[PTCList.Rows.Count - 2][0] <= (float)PTCList.Rows[PTCList.Rows.Count - 1][0]))
                {
                    dgvPTCList.Rows[PTCList.Rows.Count - 1].Cells[0].Style.BackColor = Color.Red;
                    error = true;
                }
                else
                {
                    // The last x value is compared with 1.2 times teach.range as it stands,
                    // without a ScaleToDeviceD conversion.
                    if ((float)PTCList.Rows[PTCList.Rows.Count - 1][0] > (1.2 * Device.parameter.teach.range))
                    {
                        dgvPTCList.Rows[PTCList.Rows.Count - 1].Cells[0].Style.BackColor = Color.Red;
                        error = true;
                    }
                    else
                    {
                        dgvPTCList.Rows[PTCList.Rows.Count - 1].Cells[0].Style.BackColor = Color.Empty;
                        scaleValues[scaleValues.Length - 1] = ((float)PTCList.Rows[PTCList.Rows.Count - 1][0]);
                    }
                }
                if ((increasing && (float)PTCList.Rows[PTCList.Rows.Count - 2][1] >= (float)PTCList.Rows[PTCList.Rows.Count - 1][1]) ||
                    (decreasing && (float)PTCList.Rows[PTCList.Rows.Count - 2][1] <= (float)PTCList.Rows[PTCList.Rows.Count - 1][1]))
                {
                    dgvPTCList.Rows[PTCList.Rows.Count - 1].Cells[1].Style.BackColor = Color.Red;
                    error = true;
                }
                else
                {
                    dgvPTCList.Rows[PTCList.Rows.Count - 1].Cells[1].Style.BackColor = Color.Empty;
                    radScaleValues[radScaleValues.Length - 1] = ((float)PTCList.Rows[PTCList.Rows.Count - 1][1]);
                }
            }

            #endregion
            #region transfer Datatable to float-arrays
            //If no error has occured, then transfer the values into device.parameter
            if (!error)
            {

                // All twenty fields are written even when the table is shorter, which puts the
                // table's end points into pDiffScale_0 and pDiffScale_19. Those are the two values
                // that refreshChartRad and the next direction check read.
                Device.parameter.user.pDiffScale_0 = ScaleToDeviceD(scaleValues[0]);
                Device.parameter.user.pDiffScale_1 = ScaleToDeviceD(scaleValues[1]);
                Device.parameter.user.pDiffScale_2 = ScaleToDeviceD(scaleValues[2]);
                Device.parameter.user.pDiffScale_3 = ScaleToDeviceD(scaleValues[3]);
                Device.parameter.user.pDiffScale_4 = ScaleToDeviceD(scaleValues[4]);
                Device.parameter.user.pDiffScale_5 = ScaleToDeviceD(scaleValues[5]);
                Device.parameter.user.pDiffScale_6 = ScaleToDeviceD(scaleValues[6]);
                Device.parameter.user.pDiffScale_7 = ScaleToDeviceD(scaleValues[7]);
                Device.parameter.user.pDiffScale_8 = ScaleToDeviceD(scaleValues[8]);
                Device.parameter.user.pDiffScale_9 = ScaleToDeviceD(scaleValues[9]);
                Device.parameter.user.pDiffScale_10 = ScaleToDeviceD(scaleValues[10]);
                Device.parameter.user.pDiffScale_11 = ScaleToDeviceD(scaleValues[11]);
                Device.parameter.user.pDiffScale_12 = ScaleToDeviceD(scaleValues[12]);
                Device.parameter.user.pDiffScale_13 = ScaleToDeviceD(scaleValues[13]);
                Device.parameter.user.pDiffScale_14 = ScaleToDeviceD(scaleValues[14]);
                Device.parameter.user.pDiffScale_15 = ScaleToDeviceD(scaleValues[15]);
                Device.parameter.user.pDiffScale_16 = ScaleToDeviceD(scaleValues[16]);
                Device.parameter.user.pDiffScale_17 = ScaleToDeviceD(scaleValues[17]);
                Device.parameter.user.pDiffScale_18 = ScaleToDeviceD(scaleValues[18]);
                Device.parameter.user.pDiffScale_19 = ScaleToDeviceD(scaleValues[19]);

                Device.parameter.user.radScale_0 = ScaleToDeviceRad(radScaleValues[0]);
                Device.parameter.user.radScale_1 = ScaleToDeviceRad(radScaleValues[1]);
                Device.parameter.user.radScale_2 = ScaleToDeviceRad(radScaleValues[2]);
                Device.parameter.user.radScale_3 = ScaleToDeviceRad(radScaleValues[3]);
                Device.parameter.user.radScale_4 = ScaleToDeviceRad(radScaleValues[4]);
                Device.parameter.user.radScale_5 = ScaleToDeviceRad(radScaleValues[5]);
                Device.parameter.user.radScale_6 = ScaleToDeviceRad(radScaleValues[6]);
                Device.parameter.user.radScale_7 = ScaleToDeviceRad(radScaleValues[7]);
                Device.parameter.user.radScale_8 = ScaleToDeviceRad(radScaleValues[8]);
                Device.parameter.user.radScale_9 = ScaleToDeviceRad(radScaleValues[9]);
                Device.parameter.user.radScale_10 = ScaleToDeviceRad(radScaleValues[10]);
                Device.parameter.user.radScale_11 = ScaleToDeviceRad(radScaleValues[11]);
                Device.parameter.user.radScale_12 = ScaleToDeviceRad(radScaleValues[12]);
                Device.parameter.user.radScale_13 = ScaleToDeviceRad(radScaleValues[13]);
                Device.parameter.user.radScale_14 = ScaleToDeviceRad(radScaleValues[14]);
                Device.parameter.user.radScale_15 = ScaleToDeviceRad(radScaleValues[15]);
                Device.parameter.user.radScale_16 = ScaleToDeviceRad(radScaleValues[16]);
                Device.parameter.user.radScale_17 = ScaleToDeviceRad(radScaleValues[17]);
                Device.parameter.user.radScale_18 = ScaleToDeviceRad(radScaleValues[18]);
                Device.parameter.user.radScale_19 = ScaleToDeviceRad(radScaleValues[19]);
                refreshChartRad();
                if (!autoUpdate) BeginInvoke((MethodInvoker)refreshAll); // once the grid has ended a typed edit: refreshAll refills PTCList, whose row the grid is still committing

                // Success clears the entry. Failure adds it only if absent, so repeated failures
                // leave a single entry.
                errorValues.Remove("RadListValue");
            }
            else
            {
                string tbName = "RadListValue";
                if (errorValues.Find(s => s == tbName) == null) errorValues.Add(tbName);
            }

            #endregion
        }

        /// <summary>
        /// Redraws the derived-value curve with 1000 steps across a chosen x span. Points whose x
        /// lies inside a dead band are drawn at 0. The dead band is lvzSupp percent of the distance
        /// between pDiffScale_0 and pDiffScale_19, converted to user units. Example: lvzSupp 2 and
        /// a span of 500 give 10 device units before ScaleToUserD.
        /// </summary>
        private void refreshChartRad()
        {
            double nullRange = ScaleToUserD(Device.parameter.user.lvzSupp * Math.Abs(Device.parameter.user.pDiffScale_19 - Device.parameter.user.pDiffScale_0) / 100);
            int Punkte = 1000;


            cRad.Series[0].Points.Clear();


            // In K-factor mode the x span is always minus to plus 1.2 times teach.range in device
            // units. The y axis runs from DeltaPtoRad at one end to DeltaPtoRad at the other, and
            // those two values become the limits the relay handlers use.
            if (rbRadKFactor.Checked)
            {
                float start = Device.parameter.teach.range * -1.2F;
                float end = Device.parameter.teach.range * 1.2F;
                #region X-Axis
                cRad.ChartAreas["ChartArea1"].AxisX.Minimum = ScaleToUserD(start);
                cRad.ChartAreas["ChartArea1"].AxisX.Maximum = ScaleToUserD(end);

                #endregion
                #region Y-Axis
                if (Device.parameter.user.pDiffScale_0 != 0) Punkte += 1;
                cRad.ChartAreas["ChartArea1"].AxisY.Minimum = DeltaPtoRad(Convert.ToSingle(start), Device.parameter.user.kFactor);
                cRad.ChartAreas["ChartArea1"].AxisY.Maximum = DeltaPtoRad(Convert.ToSingle(end), Device.parameter.user.kFactor);

                Language.RangeRadMin = (float)cRad.ChartAreas["ChartArea1"].AxisY.Minimum;
                Language.RangeRadMax = (float)cRad.ChartAreas["ChartArea1"].AxisY.Maximum;


                // If the span is zero the step falls back to 1, so the loop still ends.
                for (double i = start; i <= end; i += (end - start) / Punkte == 0 ? 1 : (end - start) / Punkte)
                {
                    if (Math.Abs(ScaleToUserD((float)i)) <= nullRange)
                        cRad.Series[0].Points.AddXY(ScaleToUserD((float)i), 0);
                    else
                        cRad.Series[0].Points.AddXY(ScaleToUserD((float)i), DeltaPtoRad(Convert.ToSingle(i), Device.parameter.user.kFactor));
                }

                #endregion
            }
            // In table mode the x span comes from the stored end points. A positive lower end is
            // pulled down to 0, a negative one is stretched by 1.2, and the upper end is stretched
            // by 1.2. Both are clamped to plus or minus 1.2 times teach.range. Example: ends -50
            // and 400 with range 500 give -60 to 480.
            if (rbRadList.Checked)
            {
                #region X-Area

                float start = Device.parameter.user.pDiffScale_0 < Device.parameter.user.pDiffScale_19 ? Device.parameter.user.pDiffScale_0 : Device.parameter.user.pDiffScale_19;
                float end = Device.parameter.user.pDiffScale_0 > Device.parameter.user.pDiffScale_19 ? Device.parameter.user.pDiffScale_0 : Device.parameter.user.pDiffScale_19;

                if (start > 0)
                {
                    start = 0;
                }
                else
                {
                    start *= 1.2F;
                }
                if (start < -Device.parameter.teach.range * 1.2F)
                {
                    start = -Device.parameter.teach.range * 1.2F;
                }

                end *= 1.2F;
                if (end > Device.parameter.teach.range * 1.2F)
                {
                    end = Device.parameter.teach.range * 1.2F;
                }

                cRad.ChartAreas["ChartArea1"].AxisX.Minimum = ScaleToUserD(start);
                cRad.ChartAreas["ChartArea1"].AxisX.Maximum = ScaleToUserD(end);
                #endregion
                #region Y-Area
                // The y axis is set by extending the last segment's slope to the right edge and
                // the first segment's slope to the left edge. RangeRadMin and RangeRadMax extend
                // the same slopes to plus or minus 1.2 times teach.range. Example: a first segment
                // from (0, 0) to (100, 50) has slope 0.5, so x = -60 gives y = -30.
                float StartYValue = (float)PTCList.Rows[0][1] < (float)PTCList.Rows[PTCList.Rows.Count - 1][1] ?
                                         (float)PTCList.Rows[0][1] :
                                         (float)PTCList.Rows[PTCList.Rows.Count - 1][1];
                float EndYValue = (float)PTCList.Rows[0][1] > (float)PTCList.Rows[PTCList.Rows.Count - 1][1] ?
                                         (float)PTCList.Rows[0][1] :
                                         (float)PTCList.Rows[PTCList.Rows.Count - 1][1];
                float lastSlope = ((float)PTCList.Rows[PTCList.Rows.Count - 1][1] - (float)PTCList.Rows[PTCList.Rows.Count - 2][1]) / ((float)PTCList.Rows[PTCList.Rows.Count - 1][0] - (float)PTCList.Rows[PTCList.Rows.Count - 2][0]);
                EndYValue = (float)PTCList.Rows[PTCList.Rows.Count - 1][1] + (ScaleToUserD(end) - (float)PTCList.Rows[PTCList.Rows.Count - 1][0]) * lastSlope;
                // tempSlope and tempOffset describe the line through rows rowCounter - 1 and
                // rowCounter. The drawing loop advances them segment by segment.
                int rowCounter = 1;
                float tempSlope = ((float)PTCList.Rows[rowCounter][1] - (float)PTCList.Rows[rowCounter - 1][1]) / ((float)PTCList.Rows[rowCounter][0] - (float)PTCList.Rows[rowCounter - 1][0]);
                float tempOffset = (float)PTCList.Rows[rowCounter - 1][1] - tempSlope * (float)PTCList.Rows[rowCounter - 1][0];
                StartYValue = (float)PTCList.Rows[0][1] + (ScaleToUserD(start) - (float)PTCList.Rows[0][0]) * tempSlope;

                cRad.ChartAreas["ChartArea1"].AxisY.Maximum = EndYValue;
                cRad.ChartAreas["ChartArea1"].AxisY.Minimum = StartYValue;

                Language.RangeRadMin = (float)PTCList.Rows[0][1] - ((float)PTCList.Rows[0][0] - ScaleToUserD(Device.parameter.teach.range) * -1.2F) * tempSlope;
                Language.RangeRadMax = (float)PTCList.Rows[PTCList.Rows.Count - 1][1] + ((ScaleToUserD(Device.parameter.teach.range) * 1.2F) - (float)PTCList.Rows[PTCList.Rows.Count - 1][0]) * lastSlope;
                #endregion

                //the table, the dead band and the axis are in the shown unit
                start = ScaleToUserD(start);
                // The loop draws a piecewise-linear curve. When x reaches the next row's x value,
                // that step only moves to the next segment and adds no point. Past the last row,
                // the last segment is extended.
                end = ScaleToUserD(end);
                for (double i = start; i <= end; i = i + ((end - start) / Punkte == 0 ? 1 : (end - start) / Punkte))
                {
                    //next dataset if i is grater or equal the current point of the list
                    if (i < (float)PTCList.Rows[rowCounter][0] || rowCounter == PTCList.Rows.Count - 1)
                    {
                        if (Math.Abs(i) < nullRange)
                            cRad.Series[0].Points.AddXY(i, 0);
                        else
                            cRad.Series[0].Points.AddXY(i, (tempSlope * i) + tempOffset);
                    }
                    else
                    {
                        if (rowCounter < PTCList.Rows.Count - 1) rowCounter++;
                        tempSlope = ((float)PTCList.Rows[rowCounter][1] - (float)PTCList.Rows[rowCounter - 1][1]) / ((float)PTCList.Rows[rowCounter][0] - (float)PTCList.Rows[rowCounter - 1][0]);
                        tempOffset = (float)PTCList.Rows[rowCounter - 1][1] - tempSlope * (float)PTCList.Rows[rowCounter - 1][0];
                    }
                }
            }
        }

        #endregion

        #endregion

        #region PTC / PID / Filter

        #region Events

        /// <summary>
        /// Switches the external temperature input to the 0-20 variant. Bit 0x200000000 is cleared,
        /// the label text for the lower scale changes, and the lower scale is stored as entered.
        /// </summary>
        private void rbPTCTemp020_CheckedChanged(object sender, EventArgs e)
        {
            if (!autoUpdate)
            {
                float value = 0;


                if (rbPTCTemp020.Checked)
                {
                    Device.parameter.user.configFlagsUser &= ~0x200000000UL;

                    Language.Edit("lPTCTempScalL", Language.GetTextArray("lPTCTempScalL0"));
                    lPTCTempScalL.Text = Language.GetText("lPTCTempScalL");

                    if (CheckCopyFloatValue(ref tbPTCTempScalL, 1.0, false, 0.0, 0.0, ref value))
                    {
                        Device.parameter.user.extTemperatureScale_0 = value;
                    }
                    if ((Device.parameter.user.configFlagsUser & 0x200000000UL) != 0) rbIOut020.Checked = true;
                }
            }
        }
        /// <summary>
        /// Switches to the 4-20 variant. Bit 0x200000000 is set, and the stored lower scale is
        /// moved a quarter of the span below the entered value. Example: entered 0 with
        /// extTemperatureScale_20 at 100 stores -25. The bit was just set, so rbIOut420 is then
        /// checked.
        /// </summary>
        private void rbPTCTemp420_CheckedChanged(object sender, EventArgs e)
        {
            if (!autoUpdate)
            {
                float value = 0;

                if (rbPTCTemp420.Checked)
                {
                    Device.parameter.user.configFlagsUser |= 0x200000000UL;

                    Language.Edit("lPTCTempScalL", Language.GetTextArray("lPTCTempScalL4"));
                    lPTCTempScalL.Text = Language.GetText("lPTCTempScalL");

                    if (CheckCopyFloatValue(ref tbPTCTempScalL, 1.0, false, 0.0, 0.0, ref value))
                    {
                        Device.parameter.user.extTemperatureScale_0 = (value - (Device.parameter.user.extTemperatureScale_20 - value) / 4F);
                    }

                    if ((Device.parameter.user.configFlagsUser & 0x200000000UL) != 0) rbIOut420.Checked = true;

                }

            }
        }

        /// <summary>
        /// Stores the lower scale, then re-checks the upper scale with a minimum just above the new
        /// lower value. This keeps extTemperatureScale_20 greater than extTemperatureScale_0
        /// whenever it is accepted.
        /// </summary>
        private void tbPTCTempScalL_TextChanged(object sender, EventArgs e)
        {
            if (!autoUpdate)
            {
                float value = 0;

                if (CheckCopyFloatValue(ref tbPTCTempScalL, 1.0, false, 0.0, 0.0, ref value))
                {
                    Device.parameter.user.extTemperatureScale_0 = value;
                }
                if (CheckCopyFloatValue(ref tbPTCTempScalH, 1.0, true, Device.parameter.user.extTemperatureScale_0 + 1e-6, 9999999999.0, ref value))
                {
                    Device.parameter.user.extTemperatureScale_20 = value;
                }
            }
            
        }

        /// <summary>
        /// Filter time is accepted between 25 and 60000 and stored in filterMs.
        /// </summary>
        private void tbFilter_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;

            if (CheckCopyInt32Value(ref tbFilter, 1.0, true, 25, 60000, ref value, false))
            {
                Device.parameter.user.filterMs = (uint)value;
            }
        }

        /// <summary>
        /// Turning the option on or off rewrites the text box ("30" or "0"). Because
        /// tbAutoNull_TextChanged has no autoUpdate guard, that rewrite passes the new text through
        /// its check and into zeroMs.
        /// </summary>
        private void cbAutoNull_CheckedChanged(object sender, EventArgs e)
        {
            if (!autoUpdate)
            {
                tbAutoNull.Visible = cbAutoNull.Checked;

                if (cbAutoNull.Checked) tbAutoNull.Text = "30";
                else tbAutoNull.Text = "0";

            }
            
        }
        /// <summary>
        /// The text is checked with a factor of 1/60000. The lower bound is 1 while the option is
        /// on and 0 while it is off, so "0" is accepted only when the option is off.
        /// </summary>
        private void tbAutoNull_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            if (CheckCopyInt32Value(ref tbAutoNull, 1.0 / 60000.0, true, cbAutoNull.Checked ? 1 : 0, 2999, ref value, true))
            {
                Device.parameter.user.zeroMs = (uint)value;
            }
        }

        /// <summary>
        /// Accepts 0 to 10 as lvzSupp and redraws at once, because the chart's dead band is
        /// computed from this value.
        /// </summary>
        private void tbSMU_TextChanged(object sender, EventArgs e)
        {
            if (!autoUpdate)
            {
                float value = 0;

                if (CheckCopyFloatValue(ref tbSMU, 1.0, true, 0.0, 10.0, ref value))
                {
                    Device.parameter.user.lvzSupp = value;
                    refreshChartRad();
                }

            }
        }

        #endregion

        #endregion

        #region Outputs

        #region Relay 1

        #region Events

        /// <summary>
        /// The group box follows the check box even during autoUpdate. Enabling the relay re-runs
        /// each field handler with null arguments, so the values already in the text boxes are
        /// checked and written again; those handlers do not use their arguments. Disabling clears
        /// bit 0x1000 together with six other relay 1 bits.
        /// </summary>
        private void cbRelay1_CheckedChanged(object sender, EventArgs e)
        {
            gbRelay1.Visible = cbRelay1.Checked;

            if (!autoUpdate)
            {
                if (cbRelay1.Checked)
                {
                    tbRelay1Value_TextChanged(null, null);
                    tbRelay1Hyster_TextChanged(null, null);
                    tbRelay1SwitchOn_TextChanged(null, null);
                    tbRelay1SwitchOff_TextChanged(null, null);
                    tbRelay1WarningSoundDuration_TextChanged(null, null);


                    Device.parameter.user.configFlagsUser |= 0x1000UL;
                }
                else
                {


                    Device.parameter.user.configFlagsUser &= ~0x1000UL;
                    Device.parameter.user.configFlagsUser &= ~0x40000UL;
                    Device.parameter.user.configFlagsUser &= ~0x4000000UL;
                    Device.parameter.user.configFlagsUser &= ~0x400000UL;
                    Device.parameter.user.configFlagsUser &= ~0x1000000UL;
                    Device.parameter.user.configFlagsUser &= ~0x10000000UL;
                    Device.parameter.user.configFlagsUser &= ~0x4000000000UL;
                }

            }
            
        }

        /// <summary>
        /// Threshold bounds depend on the relay's output type. DerivedValue uses RangeRadMin and
        /// RangeRadMax, which refreshChartRad last computed, so those bounds follow the current
        /// curve. Temperature bounds are -200 and 500 passed through Language.translateTemperature.
        /// </summary>
        private void tbRelay1Value_TextChanged(object sender, EventArgs e)
        {
            float value = 0;

            switch (Language.Relais1OutputType)
            {
                case SelectedOutputType.DifferentialPressure:

                    if (CheckCopyFloatValue(ref tbRelay1Value, 1.0, deviceDataPresent, -1.2 * Device.parameter.teach.range, 1.2 * Device.parameter.teach.range, ref value))
                    {
                        Device.parameter.user.warnLevel_R1 = value;
                    }
                    break;

                case SelectedOutputType.DerivedValue:

                    if (CheckCopyFloatValue(ref tbRelay1Value, 1.0, deviceDataPresent, Language.RangeRadMin, Language.RangeRadMax, ref value))
                    {
                        Device.parameter.user.warnLevel_R1 = value;
                    }
                    break;

                case SelectedOutputType.Temperature:

                    if (CheckCopyFloatValue(ref tbRelay1Value, 1.0, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref value))
                    {
                        Device.parameter.user.warnLevel_R1 = value;
                    }
                    break;

                case SelectedOutputType.AbsolutePressure:

                    if (CheckCopyFloatValue(ref tbRelay1Value, 1.0, deviceDataPresent, 0, 2000, ref value))
                    {
                        Device.parameter.user.warnLevel_R1 = value;
                    }
                    break;
            }

            
        }

        /// <summary>
        /// Hysteresis has a lower bound of 0 for every output type. Its upper bound matches the
        /// upper bound of the threshold for the same type.
        /// </summary>
        private void tbRelay1Hyster_TextChanged(object sender, EventArgs e)
        {
            float value = 0;

            switch (Language.Relais1OutputType)
            {
                case SelectedOutputType.DifferentialPressure:

                    if (CheckCopyFloatValue(ref tbRelay1Hyster, 1.0, deviceDataPresent, 0, 1.2 * Device.parameter.teach.range, ref value))
                    {
                        Device.parameter.user.warnHyst_R1 = value;
                    }
                    break;

                case SelectedOutputType.DerivedValue:

                    if (CheckCopyFloatValue(ref tbRelay1Hyster, 1.0, deviceDataPresent, 0, Language.RangeRadMax, ref value))
                    {
                        Device.parameter.user.warnHyst_R1 = value;
                    }
                    break;

                case SelectedOutputType.Temperature:

                    if (CheckCopyFloatValue(ref tbRelay1Hyster, 1.0, deviceDataPresent, 0, Language.translateTemperature(500), ref value))
                    {
                        Device.parameter.user.warnHyst_R1 = value;
                    }
                    break;

                case SelectedOutputType.AbsolutePressure:

                    if (CheckCopyFloatValue(ref tbRelay1Hyster, 1.0, deviceDataPresent, 0, 2000, ref value))
                    {
                        Device.parameter.user.warnHyst_R1 = value;
                    }
                    break;
            }
        }

        /// <summary>
        /// Bit 0x10000 follows the check box directly, with no autoUpdate guard.
        /// </summary>
        private void cbRelay1FilterOn_CheckedChanged(object sender, EventArgs e)
        {
            if (cbRelay1FilterOn.Checked) Device.parameter.user.configFlagsUser |= 0x10000UL;
            else Device.parameter.user.configFlagsUser &= ~0x10000UL;

        }

        /// <summary>
        /// Switch-on delay is accepted between 0 and 30000 and stored in warnDelayOnMs_R1.
        /// </summary>
        private void tbRelay1SwitchOn_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            if (CheckCopyInt32Value(ref tbRelay1SwitchOn, 1.0, true, 0, 30000, ref value, false))
            {
                Device.parameter.user.warnDelayOnMs_R1 = (uint)value;
            }
        }

        /// <summary>
        /// Switch-off delay uses the same 0 to 30000 bounds and is stored in warnDelayOffMs_R1.
        /// </summary>
        private void tbRelay1SwitchOff_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            if (CheckCopyInt32Value(ref tbRelay1SwitchOff, 1.0, true, 0, 30000, ref value, false))
            {
                Device.parameter.user.warnDelayOffMs_R1 = (uint)value;
            }
        }

        #endregion

        #endregion

        #region Relay 2

        #region Events

        /// <summary>
        /// Mirrors relay 1 with the relay 2 controls and fields. Enabling sets bit 0x2000.
        /// Disabling clears it together with six relay 2 bits, each twice the matching relay 1 bit.
        /// </summary>
        private void cbRelay2_CheckedChanged(object sender, EventArgs e)
        {
            gbRelay2.Visible = cbRelay2.Checked;

            if (!autoUpdate)
            {
                if (cbRelay2.Checked)
                {
                    tbRelay2Value_TextChanged(null, null);
                    tbRelay2Hyster_TextChanged(null, null);
                    tbRelay2SwitchOn_TextChanged(null, null);
                    tbRelay2SwitchOff_TextChanged(null, null);
                    tbRelay2WarningSoundDuration_TextChanged(null, null);

                    Device.parameter.user.configFlagsUser |= 0x2000UL;
                }
                else
                {


                    Device.parameter.user.configFlagsUser &= ~0x2000UL;
                    Device.parameter.user.configFlagsUser &= ~0x80000UL;
                    Device.parameter.user.configFlagsUser &= ~0x8000000UL;
                    Device.parameter.user.configFlagsUser &= ~0x800000UL;
                    Device.parameter.user.configFlagsUser &= ~0x2000000UL;
                    Device.parameter.user.configFlagsUser &= ~0x20000000UL;
                    Device.parameter.user.configFlagsUser &= ~0x8000000000UL;
                }

            }

        }

        /// <summary>
        /// Same type-dependent bounds as the relay 1 threshold, read from Relais2OutputType and
        /// written to warnLevel_R2.
        /// </summary>
        private void tbRelay2Value_TextChanged(object sender, EventArgs e)
        {
            float value = 0;

            switch (Language.Relais2OutputType)
            {
                case SelectedOutputType.DifferentialPressure:

                    if (CheckCopyFloatValue(ref tbRelay2Value, 1.0, deviceDataPresent, -1.2 * Device.parameter.teach.range, 1.2 * Device.parameter.teach.range, ref value))
                    {
                        Device.parameter.user.warnLevel_R2 = value;
                    }
                    break;

                case SelectedOutputType.DerivedValue:

                    if (CheckCopyFloatValue(ref tbRelay2Value, 1.0, deviceDataPresent, Language.RangeRadMin, Language.RangeRadMax, ref value))
                    {
                        Device.parameter.user.warnLevel_R2 = value;
                    }
                    break;

                case SelectedOutputType.Temperature:

                    if (CheckCopyFloatValue(ref tbRelay2Value, 1.0, deviceDataPresent, Language.translateTemperature(-200), Language.translateTemperature(500), ref value))
                    {
                        Device.parameter.user.warnLevel_R2 = value;
                    }
                    break;

                case SelectedOutputType.AbsolutePressure:

                    if (CheckCopyFloatValue(ref tbRelay2Value, 1.0, deviceDataPresent, 0, 2000, ref value))
                    {
                        Device.parameter.user.warnLevel_R2 = value;
                    }
                    break;
            }


        }

        /// <summary>
        /// Same bounds as the relay 1 hysteresis, written to warnHyst_R2.
        /// </summary>
        private void tbRelay2Hyster_TextChanged(object sender, EventArgs e)
        {
            float value = 0;

            switch (Language.Relais2OutputType)
            {
                case SelectedOutputType.DifferentialPressure:

                    if (CheckCopyFloatValue(ref tbRelay2Hyster, 1.0, deviceDataPresent, 0, 1.2 * Device.parameter.teach.range, ref value))
                    {
                        Device.parameter.user.warnHyst_R2 = value;
                    }
                    break;

                case SelectedOutputType.DerivedValue:

                    if (CheckCopyFloatValue(ref tbRelay2Hyster, 1.0, deviceDataPresent, 0, Language.RangeRadMax, ref value))
                    {
                        Device.parameter.user.warnHyst_R2 = value;
                    }
                    break;

                case SelectedOutputType.Temperature:

                    if (CheckCopyFloatValue(ref tbRelay2Hyster, 1.0, deviceDataPresent, 0, Language.translateTemperature(500), ref value))
                    {
                        Device.parameter.user.warnHyst_R2 = value;
                    }
                    break;

                case SelectedOutputType.AbsolutePressure:

                    if (CheckCopyFloatValue(ref tbRelay2Hyster, 1.0, deviceDataPresent, 0, 2000, ref value))
                    {
                        Device.parameter.user.warnHyst_R2 = value;
                    }
                    break;
            }
        }


        /// <summary>
        /// Switch-on delay for relay 2, 0 to 30000, stored in warnDelayOnMs_R2.
        /// </summary>
        private void tbRelay2SwitchOn_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            if (CheckCopyInt32Value(ref tbRelay2SwitchOn, 1.0, true, 0, 30000, ref value, false))
            {
                Device.parameter.user.warnDelayOnMs_R2 = (uint)value;
            }
        }

        #endregion

        #endregion

        #endregion

    }
}
