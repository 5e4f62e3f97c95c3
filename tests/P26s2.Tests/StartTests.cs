/*
 * Checks the main window right after it is built and how its status bar follows the connection.
 * The window opens with German texts, and choosing English from the menu changes both the static
 * current language and the button texts. The first status field shows the connection state. The
 * second shows the device data while a Transmitter exists and is emptied once it is disposed and a
 * Tick has run.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace P26s2.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowComesUpWithTextsAndJoinedMenus()
        {
            using (var ui = new Ui())
            {
                Assert.Equal("Start-Up Tool P2x.2", ui.Form.Text);
                TabControl tabs = ui.Get<TabControl>("tcMain");
                Assert.Equal(6, tabs.TabPages.Count);
                // Only the first four tab pages are expected to carry texts that differ from their
                // control names.
                Assert.All(tabs.TabPages.Cast<TabPage>().Take(4), p => Assert.NotEqual(p.Name, p.Text));
                Assert.Equal("Einstellungen lesen", ui.Get<Button>("bReadSettings").Text);

                ui.Get<ToolStripMenuItem>("tsmiLangE").PerformClick();
                // CurrentLang is read through the type, so the switch is shared by all code in the
                // process and not only by this window.
                Assert.Equal(LangType.E, Language.CurrentLang);
                Assert.Equal("Read settings", ui.Get<Button>("bReadSettings").Text);
                Assert.StartsWith("Version ", ui.Get<ToolStripMenuItem>("tsmiVersionSoftware").Text);
            }
        }

        [Fact]
        public void StatusBarFollowsTheTransmitter()
        {
            using (var ui = new Ui())
            {
                ToolStripItemCollection status = ui.Get<StatusStrip>("statusStrip1").Items;
                ui.Tick();
                Assert.Equal("Getrennt", status[0].Text);
                using (new Transmitter())
                {
                    ui.Connect();
                    Assert.Equal("Verbunden", status[0].Text);
                    // The device line has the shape "P26 / d.dddd / dddddddd / V d.ddd" with
                    // exactly these digit counts.
                    Assert.Matches(@"^P26 / \d\.\d{4} / \d{8} / V \d\.\d{3}$", status[1].Text);
                    Assert.True(ui.Get<bool>("deviceDataPresent"));
                }
                // The Tick after the transmitter is disposed is what notices the lost connection
                // and clears the device line.
                ui.Tick();
                Assert.Equal("Getrennt", status[0].Text);
                Assert.Equal("", status[1].Text);
            }
        }
    }
}
