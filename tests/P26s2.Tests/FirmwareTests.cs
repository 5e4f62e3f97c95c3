/*
 * Packs random firmware images with version bounds into .hwu zip archives, picks them through the
 * firmware page of the main window and runs the update against the Transmitter. The tests check
 * that a sent image ends up byte for byte in the transmitter's image file, and that files outside
 * the tool's version bounds or cut short are refused and reset the selection. They also check how
 * the mandatory-update state of a device in its bootloader holds the settings back until an update
 * succeeds. Select must come before Update, which needs the confirm box checked so the update
 * button is enabled.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Fertigungssoftware;
using Xunit;

namespace P26s2.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// One fixed path for all tests: each WriteHwu overwrites the archive that Select then
        /// picks.
        /// </summary>
        static readonly string HwuPath = Path.Combine(Path.GetTempPath(), "FirmwareTests.hwu");

        // A *.hwu file as clsUpdater reads it: firmware.bin and the metadata XML of clsMetadata.
        static byte[] WriteHwu(int size, string minPC, string maxPC)
        {
            byte[] firmware = new byte[size];
            // Seeded with the size, so the bytes are random but the same on every run for a given
            // size.
            new System.Random(size).NextBytes(firmware);
            using (var zip = new ZipArchive(File.Create(HwuPath), ZipArchiveMode.Create))
            {
                using (Stream s = zip.CreateEntry("firmware.bin").Open())
                    s.Write(firmware, 0, firmware.Length);
                using (Stream s = zip.CreateEntry("metadata").Open())
                    new XmlSerializer(typeof(clsMetadata)).Serialize(s, new clsMetadata { minPCVersion = minPC, maxPCVersion = maxPC });
            }
            return firmware;
        }

        static void Select(Ui ui)
        {
            ui.AnswerFile("ofdFirmware", HwuPath);
            ui.Call("btSelectFirmware_Click");
        }

        // Confirms the warning and presses Update; returns the titles of the progress windows open meanwhile.
        static List<string> Update(Ui ui)
        {
            ui.Get<CheckBox>("cbConfirmWarning").Checked = true;
            Assert.True(ui.Get<Button>("btUpdateFirmware").Enabled);
            // Cleared so the caller sees only the messages raised by the update itself.
            ui.Messages.Clear();
            var titles = new List<string>();
            bool done = false;
            // Samples the open progress windows every 10 ms while the update handler blocks the
            // test thread; the catch lets sampling go on when the forms collection changes during
            // enumeration.
            var watch = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    try { titles.AddRange(Application.OpenForms.OfType<fProgressBar>().Select(f => f.Text)); }
                    catch (System.Exception) { }
                    Thread.Sleep(10);
                }
            });
            watch.Start();
            ui.Call("btUpdateFirmware_Click");
            Volatile.Write(ref done, true);
            // Joined before returning so the watcher no longer adds to titles while the caller
            // reads it.
            watch.Join();
            Assert.Empty(Application.OpenForms.OfType<fProgressBar>());
            return titles;
        }

        [Fact]
        public void UpdateLeavesTheSentImageInTheDevice()
        {
            byte[] firmware = WriteHwu(6000, "2.0.0", "2.0.0.0");
            using (var ui = new Ui())
            using (var t = new Transmitter())
            {
                ui.Connect();
                Select(ui);
                Assert.Equal(HwuPath, ui.Get<Label>("lbSelectedFilePath").Text);
                Assert.Contains("Firmware-Update", Update(ui));
                Assert.Empty(ui.Messages);
                // The transmitter keeps the received image beside its state file, and it must
                // equal the bytes packed into firmware.bin.
                Assert.Equal(firmware, File.ReadAllBytes(t.StateFile + ".img"));
                Assert.Contains("bootloader=0\n", t.State);
                File.Delete(t.StateFile + ".img");
            }
        }

        // Once the mandatory update is done, the next tick reads the settings that the bootloader held back.
        [Fact]
        public void AfterTheMandatoryUpdateTheSettingsAreRead()
        {
            WriteHwu(3000, null, null);
            using (var ui = new Ui())
            using (new Transmitter("bootloader=1\n"))
            {
                ui.Connect();
                // Still in the bootloader, so the settings are not read yet and filterMs is not
                // the 1000 seen after the update.
                Assert.NotEqual(1000u, Device.parameter.user.filterMs);
                Select(ui);
                Update(ui);
                ui.Tick();
                Assert.False(ui.Get<Label>("lMandatoryUpdate").Visible);
                Assert.True(ui.Get<GroupBox>("gbDeviceSettings").Enabled);
                Assert.Equal("1000", ui.Get<TextBox>("tbFilter").Text);
            }
        }

        [Theory]
        [InlineData("2.0.1", null, "This update requires a newer version of this tool. Minimum Version: 2.0.1")]
        [InlineData(null, "1.9", "This update is to old for this version of the tool. Maximum Version: 1.9")]
        [InlineData(null, null, "Invalid or corrupted firmware file")]
        public void FilesTheToolCannotTakeAreRefused(string minPC, string maxPC, string message)
        {
            using (var ui = new Ui())
            {
                // a good file chosen and its warning confirmed first: the refused one takes its place
                WriteHwu(3000, null, null);
                Select(ui);
                ui.Get<CheckBox>("cbConfirmWarning").Checked = true;
                WriteHwu(3000, minPC, maxPC);
                // With no bounds the metadata is acceptable, so the archive is halved instead,
                // which cuts off the zip's central directory at its end and makes it unreadable.
                if (minPC == null && maxPC == null)
                {
                    using (FileStream f = File.OpenWrite(HwuPath))
                        f.SetLength(f.Length / 2);
                }
                Select(ui);
                Assert.Equal(new[] { message }, ui.Messages);
                Assert.NotEqual(HwuPath, ui.Get<Label>("lbSelectedFilePath").Text);
                Assert.False(ui.Get<CheckBox>("cbConfirmWarning").Enabled);
                Assert.False(ui.Get<CheckBox>("cbConfirmWarning").Checked);
            }
        }

        // A device without valid firmware starts in its bootloader: the update is mandatory and the settings are
        // held back; a block it refuses stops the update and leaves it there.
        [Fact]
        public void ARefusedBlockLeavesTheDeviceInItsBootloader()
        {
            // refuseBlock=3 makes the transmitter refuse a block of the transfer, so the image
            // cannot be sent in full.
            WriteHwu(2048, null, null);
            using (var ui = new Ui())
            using (var t = new Transmitter("bootloader=1\nrefuseBlock=3\n"))
            {
                ui.Connect();
                Assert.True(ui.Get<Label>("lMandatoryUpdate").Visible);
                Assert.False(ui.Get<GroupBox>("gbDeviceSettings").Enabled);
                Select(ui);
                Update(ui);
                Assert.Equal(new[] { "Sending firmware failed" }, ui.Messages);
                Assert.Contains("bootloader=1\n", t.State);
                // A tick after the failure still finds the bootloader, so the settings stay held
                // back.
                ui.Tick();
                Assert.True(ui.Get<Label>("lMandatoryUpdate").Visible);
                Assert.False(ui.Get<GroupBox>("gbDisplaySettings").Enabled);
            }
        }
    }
}
