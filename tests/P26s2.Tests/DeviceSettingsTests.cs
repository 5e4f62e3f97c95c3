/*
 * Drives the main window through the Ui and Input helpers against a running Transmitter. Display,
 * login and overpressure settings typed into controls reach the transmitter's current user set
 * only once bSendSettings_Click runs, while a changed password is stored in Device.parameter as
 * soon as its dialog is accepted. The password change and password entry dialogs are also checked
 * on their own: they must refuse input they cannot take and keep their password at zero.
 */
using System;
using System.Windows.Forms;
using Fertigungssoftware;
using Xunit;

namespace P26s2.Tests
{
    public class DeviceSettingsTests
    {
        [Fact]
        public void DisplayAndDeviceSettingsAndANewPasswordReachTheTransmitter()
        {
            using (var t = new Transmitter())
            using (var ui = new Ui())
            {
                ui.Connect();
                Input.Pick(ui, "cbDisplayColour", 2);
                ui.Get<TextBox>("tbBrightness").Text = "12";
                ui.Get<TextBox>("tbContrast").Text = "20";
                // Index 2 here is read back as dispLanguage 3, whereas the colour pick above is
                // read back as its index 2.
                Input.Pick(ui, "cbLanguage", 2);
                Input.Pick(ui, "cbColourChange", 3);
                ui.Get<RadioButton>("rbRadVS").Checked = true;
                ui.Get<RadioButton>("rbDisplayRad").Checked = true;
                Input.Click(ui.Get<CheckBox>("cPasswordProtection"));
                ui.Get<CheckBox>("cAutoLogout").Checked = true;
                // The delay is given in minutes: 15 × 60 × 1000 = 900000, the
                // inactivityThreshold_ms checked after sending.
                ui.Get<TextBox>("tbLogoutDelay").Text = "15";
                ui.Get<CheckBox>("cOverpressureProtection").Checked = true;
                // Accepts the change dialog with two equal entries, and Device.parameter already
                // holds 4711 before bSendSettings_Click is called.
                ui.OnDialog = f => Input.Ok(f, "tbPassword", "4711", "tbRepeat", "4711");
                ui.Call("bChangePassword_Click");
                Assert.Equal(4711u, Device.parameter.user.password);

                ui.Call("bSendSettings_Click");
                Assert.Equal("2", Input.User(t, "dispColor"));
                Assert.Equal("12", Input.User(t, "dispLum"));
                Assert.Equal("20", Input.User(t, "dispContrast"));
                Assert.Equal("3", Input.User(t, "dispLanguage"));
                Assert.Equal("23", Input.User(t, "dispValue"));
                Assert.Equal("900000", Input.User(t, "inactivityThreshold_ms"));
                Assert.Equal("4711", Input.User(t, "password"));
                Assert.All(new[] { 2, 3, 4, 20, 21 }, bit => Assert.True(Input.Flag(t, bit), "bit " + bit));
            }
        }

        [Theory]
        [InlineData("4711", "4712")]
        [InlineData("abc", "abc")]
        [InlineData("", "")]
        public void PasswordChangeDialogRefusesAMismatchOrANonNumber(string first, string repeat)
        {
            using (var form = new fPasswordChange("", "", ""))
            {
                // Each case must leave password at 0: a mismatch, letters and two empty boxes are
                // all refused.
                Assert.False(Input.Ok(form, "tbPassword", first, "tbRepeat", repeat));
                Assert.Equal(0u, form.password);
            }
        }

        [Fact]
        public void PasswordEntryDialogRefusesAnEmptyEntryAndGivesAConvertiblePassword()
        {
            using (var form = new fPasswordEntry("", "", "", "", "", true))
            {
                Assert.False(Input.Ok(form, "tbPassword", ""));
                Assert.Equal(0u, Convert.ToUInt32(form.password));
                Assert.True(Input.Ok(form, "tbPassword", "815"));
                Assert.Equal(815u, Convert.ToUInt32(form.password));
            }
        }
    }
}
