/*
 * Checks Language's unit scaling, unit names, temperature conversion and text lookup, all of which
 * are static and shared with the whole program. The fields capture the language and unit settings,
 * and Dispose writes them back, so a test may change them freely. Texts changed through Edit are
 * not restored that way, so the test that edits HelpText restores it itself. The assembly disables
 * test parallelization, so no other test sees the changed values meanwhile.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace P26s2.Tests
{
    // Language's units and texts keep static state: each test puts it back.
    public class LanguageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these initializers take a fresh snapshot
        /// before each one.
        /// </summary>
        readonly LangType lang = Language.CurrentLang;
        readonly int unitD = Language.UnitD, unitRad = Language.UnitRad, unitTemperature = Language.UnitTemperature;
        readonly bool normRad = Language.NormRad;

        public void Dispose()
        {
            Language.CurrentLang = lang;
            Language.UnitD = unitD;
            Language.UnitRad = unitRad;
            Language.UnitTemperature = unitTemperature;
            Language.NormRad = normRad;
        }

        [Fact]
        public void HelpTextComesInTheChosenLanguage()
        {
            using (var ui = new Ui())
            {
                // The menu item's own text is switched at once; clicking it opens a message box
                // that Ui's dialog timer answers and records in Messages.
                ui.Get<ToolStripMenuItem>("tsmiLangI").PerformClick();
                ToolStripMenuItem help = ui.Get<ToolStripMenuItem>("tsmiHelpText");
                Assert.Equal("Guida", help.Text);
                help.PerformClick();
                Assert.StartsWith("Start-Up Tool P2x.2 configura i trasmettitori", ui.Messages.Single());
            }
        }

        // cbUnitD's items and the factor from Pa; an unknown unit index shows Pa unscaled and no name.
        [Theory]
        [InlineData(0, "Pa", 1000)]
        [InlineData(1, "kPa", 1)]
        [InlineData(2, "mbar", 10)]
        [InlineData(3, "bar", 0.01)]
        [InlineData(4, "hPa", 10)]
        [InlineData(5, "mmH2O", 101.97162)]
        [InlineData(6, "inH2O", 4.014631)]
        [InlineData(7, "psi", 0.1450377)]
        [InlineData(8, "", 1000)]
        public void PressureUnitScalesFromPa(int unit, string name, double of1000Pa)
        {
            Language.UnitD = unit;
            // Compared to five decimal places; for unit 3 (bar), 1000 Pa gives 0.01.
            Assert.Equal(of1000Pa, 1000 * Language.ScaleD, 5);
            // Index 8 has no entry, so its name comes back as "", as for any unknown name.
            Assert.Equal(name, Language.GetText("cbUnitD_" + unit));
            Assert.Equal(name, Language.GetScaleUnitName(scaleType.D, true));
        }

        // 20 °C shown in the unit and back to K; differences scale only for °F.
        [Theory]
        [InlineData(0, "°C", 20f, 9f)]
        [InlineData(1, "K", 293.15f, 9f)]
        [InlineData(2, "°F", 68f, 5f)]
        public void TemperatureConvertsToTheShownUnitAndBack(int unit, string name, float shown20C, float delta9InC)
        {
            Language.UnitTemperature = unit;
            Assert.Equal(" [" + name + "]", Language.GetText("EinheitTemperature"));
            // 20 °C is 293.15 K and 20 * 9/5 + 32 = 68 °F; both conversions through kelvin must
            // return the same figures.
            Assert.Equal(shown20C, Language.translateTemperature(20f), 3);
            Assert.Equal(293.15f, Language.translateToKelvin(shown20C), 3);
            Assert.Equal(shown20C, Language.translateFromKelvin(293.15f), 3);
            // For °F, translateTemperatureDelta maps 9 to 5 (factor 5/9), and
            // translateTemperatureDeltaLimit maps 5 back to 9; for °C and K both leave 9
            // unchanged.
            Assert.Equal(delta9InC, Language.translateTemperatureDelta(9f), 4);
            Assert.Equal(9f, Language.translateTemperatureDeltaLimit(delta9InC), 4);
        }

        [Fact]
        public void UnknownNamesGiveNoTextAndEditReplacesOrAdds()
        {
            Language.CurrentLang = LangType.F;
            Assert.Equal("", Language.GetText("LanguageTestsEntry"));
            int count = Language.Lang.Count;
            // The second Edit of the same name replaces the texts instead of adding an entry, so
            // Lang grows by one; LangType.F takes the third text.
            Language.Edit("LanguageTestsEntry", new[] { "de", "en", "fr", "it" });
            Language.Edit("LanguageTestsEntry", new[] { "de2", "en2", "fr2", "it2" });
            Assert.Equal("fr2", Language.GetText("LanguageTestsEntry"));
            Assert.Equal(count + 1, Language.Lang.Count);
            string[] texts = Language.GetTextArray("HelpText");
            Language.Edit("HelpText", new[] { "D", "E", "F", "I" });
            Assert.Equal("F", Language.GetText("HelpText"));
            Language.Edit("HelpText", texts);
        }

        // A volume flow (m³/s, m³/h) under norm conditions is marked N, and so is its totaliser; others never.
        [Theory]
        [InlineData(1, true, "Nm³/h", "Nm³")]
        [InlineData(1, false, "m³/h", "m³")]
        [InlineData(3, true, "kg/min", "kg")]
        [InlineData(9, true, "km/h", "km")]
        [InlineData(10, true, "", "")]
        public void NormVolumeFlowIsMarked(int unit, bool norm, string rad, string lvz)
        {
            Language.UnitRad = unit;
            Language.NormRad = norm;
            // Unit 10 has no name, so no bracketed unit is given at all.
            Assert.Equal(rad == "" ? "" : " [" + rad + "]", Language.GetText("EinheitRad"));
            Assert.Equal(lvz, Language.GetScaleUnitName(scaleType.LVZ, true));
        }
    }
}
