/*
 * Keeps the program's text table and the unit settings as static state shared by the whole UI. The
 * static constructor loads the embedded Language.txt into index and Lang through Edit. It then
 * adds the pressure and temperature unit names as the entries cbUnitD_i and cbUnitTemp_i. GetText
 * takes the current language's column from GetTextArray. For unit keys and unit labels,
 * GetTextArray builds the text from UnitD, UnitRad, NormRad, NormRadOut and UnitTemperature on
 * every call instead of reading the table. The conversion methods move temperatures between °C, K
 * and the unit that is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace P26s2
{
    // The program's texts (table Language.txt: name, then German, English, French, Italian) and its units.
    public static class Language
    {
        /// <summary>
        /// Text holds one string per language column, indexed by the integer value of LangType.
        /// </summary>
        public class Entry
        {
            public string Name;
            public string[] Text;
        }

        public static LangType CurrentLang = LangType.D;
        public static List<Entry> Lang = new List<Entry>();
        /// <summary>
        /// Holds the same Entry objects as Lang, keyed by name. Edit keeps the two in step, so a
        /// repeated name replaces the text in place and adds no second item to Lang.
        /// </summary>
        private static Dictionary<string, Entry> index = new Dictionary<string, Entry>();

        /// <summary>
        /// An index into namesUnitD; a value out of range gives an empty unit name and a ScaleD of
        /// 1.
        /// </summary>
        public static int UnitD = 0;
        /// <summary>
        /// Counts over namesUnitVS, then namesUnitMF, then namesUnitSG (indices 0 to 9), and
        /// indexes namesUnitLVZ in the same order.
        /// </summary>
        public static int UnitRad = 0;
        public static int UnitTemperature = 0;
        public static bool NormRad = false;
        public static bool NormRadOut = false;

        public static double RangeD = double.NaN;
        public static float RangeRadMin = float.NaN;
        public static float RangeRadMax = float.NaN;

        public static SelectedOutputType Relais1OutputType = SelectedOutputType.DifferentialPressure;
        public static SelectedOutputType Relais2OutputType = SelectedOutputType.DifferentialPressure;
        public static SelectedOutputType VoltageOutputType = SelectedOutputType.DifferentialPressure;
        public static SelectedOutputType CurrentOutputType = SelectedOutputType.DifferentialPressure;

        // cbUnitD order: the index the device keeps in user.unit; factors from Pa
        private static readonly string[] namesUnitD = { "Pa", "kPa", "mbar", "bar", "hPa", "mmH2O", "inH2O", "psi" };
        /// <summary>
        /// Each factor is the amount of that unit in 1 Pa. For example, 1 mbar = 100 Pa gives 1e-2,
        /// and 1 mmH2O = 9.80665 Pa gives 1/9.80665.
        /// </summary>
        private static readonly double[] factorsUnitD = { 1.0, 1e-3, 1e-2, 1e-5, 1e-2, 1.0 / 9.80665, 1.0 / 249.08891, 1.0 / 6894.757293 };
        // cbUnitTemp order: unitTemp
        private static readonly string[] namesUnitTemp = { "°C", "K", "°F" };

        // derived-value units in unitList order: volume flow, mass flow, flow speed
        public static string[] namesUnitVS = { "m³/s", "m³/h" };
        public static string[] namesUnitMF = { "kg/s", "kg/min", "kg/h" };
        public static string[] namesUnitSG = { "m/s", "mph", "ft/s", "ft/min", "km/h" };
        // the totaliser's unit for each derived-value unit (same order)
        private static readonly string[] namesUnitLVZ = { "m³", "m³", "kg", "kg", "kg", "m", "mi", "ft", "ft", "km" };

        // names whose text is the current unit: the unit keys and the unit labels beside the values
        private static readonly Dictionary<string, scaleType> unitKeys = new Dictionary<string, scaleType>
        {
            { "EinheitDruck", scaleType.D },
            { "EinheitRad", scaleType.Rad },
            { "EinheitRadOut", scaleType.RadOut },
            { "EinheitTemperature", scaleType.Temperature },
            { "EinheitLVZ", scaleType.LVZ },
        };
        /// <summary>
        /// These are trimmed, unlike unitKeys. A unit key yields " [Pa]" with its leading blank,
        /// while a label yields "[Pa]".
        /// </summary>
        private static readonly Dictionary<string, scaleType> unitLabels = new Dictionary<string, scaleType>
        {
            { "lbUnitCurrentPress", scaleType.D },
            { "lbUnitDerivedValue", scaleType.Rad },
            { "lbUnitTemperature", scaleType.Temperature },
            { "lbUnitDerivedTemp", scaleType.Temperature },
            { "lbUnitPTCTempL", scaleType.Temperature },
            { "lbUnitPTCTempH", scaleType.Temperature },
            { "lbUnitNormT", scaleType.Temperature },
            { "lbLVZUnit", scaleType.LVZ },
            { "lbPulseAmountUnit", scaleType.LVZ },
            { "lbOldLVZUnit", scaleType.LVZ },
        };

        /// <summary>
        /// If the resource is missing or a line is malformed, this throws, and every later use of
        /// Language then fails with TypeInitializationException.
        /// </summary>
        static Language()
        {
            using (Stream stream = typeof(Language).Assembly.GetManifestResourceStream("P26s2.Language.txt"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                Load(reader);
            }
            // These entries are the same in all four languages. Because they are added after Load,
            // they overwrite any table line with the same name.
            for (int i = 0; i < namesUnitD.Length; i++)
            {
                Edit("cbUnitD_" + i, new string[] { namesUnitD[i], namesUnitD[i], namesUnitD[i], namesUnitD[i] });
            }
            for (int i = 0; i < namesUnitTemp.Length; i++)
            {
                Edit("cbUnitTemp_" + i, new string[] { namesUnitTemp[i], namesUnitTemp[i], namesUnitTemp[i], namesUnitTemp[i] });
            }
        }

        // Lines: name<TAB>German<TAB>English<TAB>French<TAB>Italian, taken verbatim ("\n" is a line break); '#' starts a comment line.
        private static void Load(TextReader reader)
        {
            string line;
            int lineNo = 0;
            while ((line = reader.ReadLine()) != null)
            {
                lineNo++;
                // Only empty lines and lines whose very first character is '#' are skipped; a line
                // with only blanks goes on to the field check.
                if (line.Length == 0 || line[0] == '#')
                    continue;
                string[] fields = line.Split('\t');
                // An empty text still counts as a field, so every line needs exactly four tabs,
                // and a text that contains a tab makes the load fail.
                if (fields.Length != 5)
                    throw new InvalidDataException("Language.txt line " + lineNo + ": " + fields.Length + " fields, 5 expected");
                string[] texts = new string[4];
                for (int i = 0; i < 4; i++)
                {
                    // The two characters backslash and n in the file become a real line break, so
                    // "a\nb" is shown on two lines.
                    texts[i] = fields[i + 1].Replace("\\n", "\n");
                }
                // If a name appears again later in the file, its texts replace the earlier ones.
                Edit(fields[0], texts);
            }
        }

        public static string GetText(string name)
        {
            string[] texts = GetTextArray(name);
            // A LangType whose value is beyond the array gives an empty string instead of
            // throwing.
            int lang = Convert.ToInt32(CurrentLang);
            return lang < texts.Length ? texts[lang] : "";
        }

        public static string[] GetTextArray(string name)
        {
            string unit = null;
            // null is answered before the dictionary lookup, which would throw on a null key.
            if (name == null)
                unit = "";
            else if (unitKeys.ContainsKey(name))
                unit = GetScaleUnitName(unitKeys[name], false);
            else if (unitLabels.ContainsKey(name))
                unit = GetScaleUnitName(unitLabels[name], false).Trim();
            if (unit != null)
                return new string[] { unit, unit, unit, unit };

            Entry entry;
            if (index.TryGetValue(name, out entry))
                return entry.Text;
            // An unknown name gives four empty strings rather than an exception.
            return new string[] { "", "", "", "" };
        }

        public static void Edit(string name, string[] texts)
        {
            Entry entry;
            if (!index.TryGetValue(name, out entry))
            {
                entry = new Entry { Name = name };
                index.Add(name, entry);
                Lang.Add(entry);
            }
            // The cloned array is what GetTextArray returns for this name, so later changes to the
            // caller's array do not reach the table.
            entry.Text = (string[])texts.Clone();
        }

        public static string GetTooltip(Control control)
        {
            // For a control named bOK the key is "bOK_Tooltip"; a key that is missing gives "".
            return GetText(control.Name + "_Tooltip");
        }

        // Factor from Pa (the device's unit) to the pressure unit UnitD.
        public static double ScaleD
        {
            // With UnitD 2 (mbar) the factor is 0.01, so 500 Pa shows as 5 mbar.
            get { return UnitD >= 0 && UnitD < factorsUnitD.Length ? factorsUnitD[UnitD] : 1.0; }
        }

        // The unit of a quantity: bare ("m³/h") when plain, else " [m³/h]"; "" when the unit index is unknown.
        public static string GetScaleUnitName(scaleType type, bool plain)
        {
            string name = "";
            switch (type)
            {
                case scaleType.D:
                    name = Pick(namesUnitD, UnitD);
                    break;
                case scaleType.Rad:
                    name = RadUnit(NormRad);
                    break;
                case scaleType.RadOut:
                    name = RadUnit(NormRadOut);
                    break;
                case scaleType.Temperature:
                    name = Pick(namesUnitTemp, UnitTemperature);
                    break;
                case scaleType.LVZ:
                    name = Pick(namesUnitLVZ, UnitRad);
                    // With UnitRad 1 and NormRad set, the result is "Nm³"; a mass unit (UnitRad 2
                    // to 4) stays "kg". NormRadOut does not affect this unit.
                    if (name != "" && NormRad && UnitRad < namesUnitVS.Length)
                        name = "N" + name;
                    break;
            }
            // When not plain, "Nm³" becomes " [Nm³]". An unknown index stays "" without brackets.
            if (plain || name == "")
                return name;
            return " [" + name + "]";
        }

        // UnitRad counts over namesUnitVS, then namesUnitMF, then namesUnitSG; a norm volume flow is marked "N" (Nm³/h).
        private static string RadUnit(bool norm)
        {
            // UnitRad 4 becomes 4 - 2 = 2 in namesUnitMF, which is "kg/h". UnitRad 5 becomes 5 - 2
            // - 3 = 0 in namesUnitSG, which is "m/s". 10 and above give "".
            int i = UnitRad;
            if (i >= 0 && i < namesUnitVS.Length)
                return (norm ? "N" : "") + namesUnitVS[i];
            i -= namesUnitVS.Length;
            if (i >= 0 && i < namesUnitMF.Length)
                return namesUnitMF[i];
            i -= namesUnitMF.Length;
            return Pick(namesUnitSG, i);
        }

        private static string Pick(string[] names, int i)
        {
            return i >= 0 && i < names.Length ? names[i] : "";
        }

        // The device measures in °C; UnitTemperature (unitTemp) is the shown unit.
        public static float translateTemperature(float celsius)
        {
            // Any value other than Kelvin or Fahrenheit is treated as °C; for example, 20 °C is 20
            // * 9 / 5 + 32 = 68 °F.
            switch ((unitTemp)UnitTemperature)
            {
                case unitTemp.Kelvin: return celsius + 273.15f;
                case unitTemp.Fahrenheit: return celsius * 9f / 5f + 32f;
                default: return celsius;
            }
        }

        // A difference in the shown unit to °C.
        public static float translateTemperatureDelta(float delta)
        {
            // A difference has no offset. A step of 9 °F is 5 °C, and a step in K is the same
            // number in °C.
            return (unitTemp)UnitTemperature == unitTemp.Fahrenheit ? delta * 5f / 9f : delta;
        }

        // A difference in °C to the shown unit.
        public static float translateTemperatureDeltaLimit(float deltaCelsius)
        {
            return (unitTemp)UnitTemperature == unitTemp.Fahrenheit ? deltaCelsius * 9f / 5f : deltaCelsius;
        }

        // A temperature in the shown unit to K.
        public static float translateToKelvin(float temperature)
        {
            switch ((unitTemp)UnitTemperature)
            {
                case unitTemp.Kelvin: return temperature;
                // For example, 32 °F is (32 - 32) * 5 / 9 + 273.15 = 273.15 K.
                case unitTemp.Fahrenheit: return (temperature - 32f) * 5f / 9f + 273.15f;
                default: return temperature + 273.15f;
            }
        }

        // A temperature in K to the shown unit.
        public static float translateFromKelvin(float kelvin)
        {
            // Goes by way of °C, so 300 K in Fahrenheit is 26.85 * 9 / 5 + 32 = 80.33 °F.
            return translateTemperature(kelvin - 273.15f);
        }
    }
}
