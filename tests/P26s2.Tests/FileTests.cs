/*
 * Round-trips configuration files through the main window's File menu handlers, with the save and
 * open dialogs answered by the Ui helper. A saved filter value comes back into both the text box
 * and Device.parameter. Saved files carry only the [USER] section, and on opening neither another
 * section nor a file without any section changes anything. Both tests share one temporary path and
 * delete it before and after.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace P26s2.Tests
{
    public class FileTests
    {
        [Fact]
        public void ASavedConfigurationOpensAgain()
        {
            string path = Path.Combine(Path.GetTempPath(), "FileTests.P26s2");
            // Removed first so that File.Exists below proves this save wrote the file.
            File.Delete(path);
            using (var ui = new Ui())
            using (new Transmitter())
            {
                ui.Connect();
                TextBox filter = ui.Get<TextBox>("tbFilter");
                filter.Text = "2000";
                ui.AnswerFile("sfdMain", path);
                ui.Call("tsmiFileSave_Click");
                Assert.True(File.Exists(path));

                // Changed but not sent, so only the open can bring 2000 back.
                filter.Text = "3000";
                ui.AnswerFile("ofdMain", path);
                ui.Call("tsmiFileOpen_Click");
                Assert.Equal("2000", filter.Text);
                Assert.Equal(2000u, Device.parameter.user.filterMs);
            }
            File.Delete(path);
        }

        // The tool runs in user mode: a file holds the user group only, and opening one changes nothing else;
        // a file that is no configuration changes nothing.
        [Fact]
        public void FilesCarryTheUserGroupOnly()
        {
            string path = Path.Combine(Path.GetTempPath(), "FileTests.P26s2");
            File.Delete(path);
            using (var ui = new Ui())
            using (new Transmitter())
            {
                ui.Connect();
                ui.AnswerFile("sfdMain", path);
                ui.Call("tsmiFileSave_Click");
                string saved = File.ReadAllText(path);
                Assert.Contains("[USER]", saved);
                Assert.DoesNotContain("[TEACH]", saved);

                File.WriteAllText(path, "[TEACH]\nrange=2000\n[USER]\nfilterMs=3000\n");
                ui.AnswerFile("ofdMain", path);
                ui.Call("tsmiFileOpen_Click");
                Assert.Equal("3000", ui.Get<TextBox>("tbFilter").Text);
                // range stays at 1000 although the file's [TEACH] section says 2000.
                Assert.Equal(1000, Device.parameter.teach.range);

                File.WriteAllText(path, "filterMs=4000\n");
                ui.Call("tsmiFileOpen_Click");
                Assert.Equal(3000u, Device.parameter.user.filterMs);
            }
            File.Delete(path);
        }
    }
}
