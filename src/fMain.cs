/*
 * The main window of the device tool; its fields hold session flags, pending changes, chart values
 * and the PTC table. The constructor connects the language menu items to SetCulture. fMain_Load
 * builds the two-column PTC table and binds it to the grid. It then sets a default derived-value
 * unit and list length in Device.parameter.user, and applies German. autoUpdate stays true from
 * construction until the form is first shown. Each pulse text box writes its number into the
 * matching relay field of Device.parameter.user when CheckCopyInt32Value accepts the text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Windows.Forms;

namespace P26s2
{
    public partial class fMain : Form
    {
        private bool autoUpdate = true;
        private bool deviceDataPresent = false;
        private bool connectionActive = false;
        private bool pwEntered = false;
        private bool operatingModeChange = false;
        private bool expanded = false;
        private bool ModeUser = true;
        private int LogTime = 0;
        private float ScaleRad = 1f;
        /// <summary>
        /// 273.15 is the offset between °C and K.
        /// </summary>
        private const float CKFaktor = 273.15f;

        private List<Component> changed = new List<Component>();
        private List<string> errorValues = new List<string>();
        private List<string> cbRelay1UnitElements = new List<string> { "DifferentialPressure", "ErrorOutput" };
        private List<string> cbRelay2UnitElements = new List<string> { "DifferentialPressure", "ErrorOutput" };
        private List<decimal> pressureValues = new List<decimal>();
        private List<decimal> derivedValues = new List<decimal>();
        private DataTable PTCList = new DataTable();
        private clsUpdater update = new clsUpdater();

        public fMain()
        {
            InitializeComponent();
            // Each item passes its own LangType to SetCulture.
            tsmiLangD.Click += (s, e) => SetCulture(LangType.D);
            tsmiLangE.Click += (s, e) => SetCulture(LangType.E);
            tsmiLangF.Click += (s, e) => SetCulture(LangType.F);
            tsmiLangI.Click += (s, e) => SetCulture(LangType.I);
        }

        private void fMain_Load(object sender, EventArgs e)
        {
            PTCList.Columns.Add("Druck", typeof(float));
            PTCList.Columns.Add("NameRad", typeof(float));
            dgvPTCList.DataSource = PTCList;
            // Mono's DataView drops the list events after a Clear while the grid edits one of its rows (EditOnEnter), so the grid would miss rows: end that edit first.
            PTCList.TableClearing += (s, e) => dgvPTCList.EndEdit();
            // These defaults are in place before RefreshPTCList and SetCulture are called just
            // below.
            Device.parameter.user.unitRad = (UInt16)visoUnitRad.VolumeStream;
            Device.parameter.user.radListValuesCnt = 2;
            RefreshPTCList();
            SetCulture(LangType.D);
            // Shown fires only after Load has finished, so autoUpdate is still true during all of
            // the Load handler, including the SetCulture call above.
            Shown += (s, a) => autoUpdate = false;
            // ToString(3) gives major.minor.build, for example "Version 1.2.3".
            tsmiVersionSoftware.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        private void toolStripMenuItem2_Click(object sender, EventArgs e)
        {
            // The HelpText table entry in the current language, with the help menu item's caption
            // as the title.
            MessageBox.Show(Language.GetText("HelpText"), tsmiHelpText.Text);
        }

        private void tbRelay1PulseDuration_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            // The device field changes only when CheckCopyInt32Value returns true; otherwise the
            // last accepted pulse duration of relay 1 stays.
            if (CheckCopyInt32Value(ref tbRelay1PulseDuration, 1.0, true, 0, 30000, ref value, false))
            {
                Device.parameter.user.lvzPulsOnDuration_MsRelay1 = (UInt32)value;
            }
        }

        private void tbRelay1PulsePause_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            // Same pattern for lvzPulsMinOffDuration_MsRelay1: a rejected text leaves the stored
            // pause as it was.
            if (CheckCopyInt32Value(ref tbRelay1PulsePause, 1.0, true, 0, 30000, ref value, false))
            {
                Device.parameter.user.lvzPulsMinOffDuration_MsRelay1 = (UInt32)value;
            }
        }

        private void tbRelay2PulseDuration_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            // Same pattern for relay 2's pulse duration.
            if (CheckCopyInt32Value(ref tbRelay2PulseDuration, 1.0, true, 0, 30000, ref value, false))
            {
                Device.parameter.user.lvzPulsOnDuration_MsRelay2 = (UInt32)value;
            }
        }

        private void tbRelay2PulsePause_TextChanged(object sender, EventArgs e)
        {
            Int32 value = 0;
            // Same pattern for relay 2's minimum off time.
            if (CheckCopyInt32Value(ref tbRelay2PulsePause, 1.0, true, 0, 30000, ref value, false))
            {
                Device.parameter.user.lvzPulsMinOffDuration_MsRelay2 = (UInt32)value;
            }
        }
    }
}
