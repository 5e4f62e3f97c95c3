/*
 * Defines the transmitter's data groups as structs of properties and converts them to and from the
 * text form "name=value;name=value". ParameterSet holds the four groups as fields, so GetGroup,
 * CopyGroup and SetGroup pick one by index before reflection works on it. Format and FormatValue
 * write values in the invariant culture, with round-trip form for floating point, and Parse splits
 * text into pairs that Apply sets on a boxed copy through TrySet. A group is changed only if every
 * pair converts, and with requireAll only if every property is given. Crc32 checksums firmware
 * images for Device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace P26s2
{
    // The transmitter's data as Device and the transmitter stand-in (stubs/Transmitter) both hold it.

    public struct TeachGroup
    {
        /// <summary>
        /// Groups expose properties rather than fields because ParameterText works on
        /// typeof(T).GetProperties; a field would never be formatted or parsed.
        /// </summary>
        public UInt32 configFlags { get; set; }
        public UInt32 teachFlagsP { get; set; }
        public UInt32 teachFlagsOther { get; set; }
        public UInt32 teachFlagsOther2 { get; set; }
        public Int32 range { get; set; }
        public UInt16 dateCode { get; set; }
        public UInt16 serNo { get; set; }
        public UInt32 varNo { get; set; }
    }

    public struct UserGroup
    {
        public UInt64 configFlagsUser { get; set; }
        public UInt16 unit { get; set; }
        public UInt16 unitRad { get; set; }
        public Byte unitTemperature { get; set; }
        public Single pDiffCorrection { get; set; }
        public UInt32 filterMs { get; set; }
        public UInt32 zeroMs { get; set; }
        public Single scaleOutVoltage_Min { get; set; }
        public Single scaleOutVoltage_Max { get; set; }
        public Single scaleOutCurrent_Min { get; set; }
        public Single scaleOutCurrent_Max { get; set; }
        public Single kFactor { get; set; }
        public Byte radListValuesCnt { get; set; }
        public Single pDiffScale_0 { get; set; }
        public Single pDiffScale_1 { get; set; }
        public Single pDiffScale_2 { get; set; }
        public Single pDiffScale_3 { get; set; }
        public Single pDiffScale_4 { get; set; }
        public Single pDiffScale_5 { get; set; }
        public Single pDiffScale_6 { get; set; }
        public Single pDiffScale_7 { get; set; }
        public Single pDiffScale_8 { get; set; }
        public Single pDiffScale_9 { get; set; }
        public Single pDiffScale_10 { get; set; }
        public Single pDiffScale_11 { get; set; }
        public Single pDiffScale_12 { get; set; }
        public Single pDiffScale_13 { get; set; }
        public Single pDiffScale_14 { get; set; }
        public Single pDiffScale_15 { get; set; }
        public Single pDiffScale_16 { get; set; }
        public Single pDiffScale_17 { get; set; }
        public Single pDiffScale_18 { get; set; }
        public Single pDiffScale_19 { get; set; }
        public Single radScale_0 { get; set; }
        public Single radScale_1 { get; set; }
        public Single radScale_2 { get; set; }
        public Single radScale_3 { get; set; }
        public Single radScale_4 { get; set; }
        public Single radScale_5 { get; set; }
        public Single radScale_6 { get; set; }
        public Single radScale_7 { get; set; }
        public Single radScale_8 { get; set; }
        public Single radScale_9 { get; set; }
        public Single radScale_10 { get; set; }
        public Single radScale_11 { get; set; }
        public Single radScale_12 { get; set; }
        public Single radScale_13 { get; set; }
        public Single radScale_14 { get; set; }
        public Single radScale_15 { get; set; }
        public Single radScale_16 { get; set; }
        public Single radScale_17 { get; set; }
        public Single radScale_18 { get; set; }
        public Single radScale_19 { get; set; }
        public Single radNormT { get; set; }
        public Single radNormPAbs { get; set; }
        public Single staticPtCompPressure_hPa { get; set; }
        public Byte TempSensorType { get; set; }
        public Single extTemperatureScale_0 { get; set; }
        public Single extTemperatureScale_20 { get; set; }
        public Single tempOffset { get; set; }
        public Single warnLevel_R1 { get; set; }
        public Single warnHyst_R1 { get; set; }
        public UInt32 warnDelayOnMs_R1 { get; set; }
        public UInt32 warnDelayOffMs_R1 { get; set; }
        public UInt16 warnSoundLength_R1 { get; set; }
        public Single warnLevel_R2 { get; set; }
        public Single warnHyst_R2 { get; set; }
        public UInt32 warnDelayOnMs_R2 { get; set; }
        public UInt32 warnDelayOffMs_R2 { get; set; }
        public UInt16 warnSoundLength_R2 { get; set; }
        public Byte lvzMode { get; set; }
        public Single lvzPulsStep { get; set; }
        public Single lvzSupp { get; set; }
        public UInt32 lvzPulsOnDuration_MsRelay1 { get; set; }
        public UInt32 lvzPulsMinOffDuration_MsRelay1 { get; set; }
        public UInt32 lvzPulsOnDuration_MsRelay2 { get; set; }
        public UInt32 lvzPulsMinOffDuration_MsRelay2 { get; set; }
        public Byte dispColor { get; set; }
        public Byte dispLum { get; set; }
        public Byte dispContrast { get; set; }
        public Byte dispLanguage { get; set; }
        public Byte dispValue { get; set; }
        public Byte keySound { get; set; }
        public UInt32 password { get; set; }
        public UInt32 inactivityThreshold_ms { get; set; }
    }

    public struct LogGroup
    {
        public UInt32 operatingHours { get; set; }
        public UInt32 zeroCount { get; set; }
        public UInt32 resetCount { get; set; }
    }

    public struct SwVerGroup
    {
        public UInt32 swVersion { get; set; }
        public UInt32 bootloaderVersion { get; set; }
    }

    public struct ParameterSet
    {
        /// <summary>
        /// Fields, not properties, so ParameterText never walks ParameterSet itself; it reaches
        /// each group through the index helpers.
        /// </summary>
        public TeachGroup teach;
        public UserGroup user;
        public LogGroup log;
        public SwVerGroup swVer;
    }

    public struct ActualValues
    {
        public Single pressureDiffFilter_pa { get; set; }
        public Single pressureDiffFilter_rad { get; set; }
        public Single pressureAbsFilter_pa { get; set; }
        public Single temperatureExt_C { get; set; }
        public Single temperatureExt_C_Filter { get; set; }
        public Single currentTemperatureExt_mA { get; set; }
        public Single temperatureIntPcb_C_f { get; set; }
        public Single temperatureIntCpu_C { get; set; }
        public UInt16 voltageExt24V_mV { get; set; }
        public Single UOut_V { get; set; }
        public Single IOut_mA { get; set; }
    }

    public struct ActualInternalValues
    {
        public Single pDiff { get; set; }
        public Single pDiffOffsetAvg { get; set; }
        public Single pAbsSpOs { get; set; }
        public UInt16 temperatureExt { get; set; }
        public Single temperatureExtRLin { get; set; }
    }

    public struct StatusValues
    {
        public UInt64 status { get; set; }
    }

    public struct LvzValues
    {
        public Double flowSum { get; set; }
        public Double flowSum_nextPulse { get; set; }
        public Double flowSum_old { get; set; }
        public UInt32 operatingTime_hours { get; set; }
        public Byte operatingTime_min { get; set; }
        public UInt32 operatingTime_hours_old { get; set; }
        public Byte operatingTime_min_old { get; set; }
    }

    // One group as text: "name=value;name=value", numbers in the invariant culture.
    public static class ParameterText
    {
        // The groups of ParameterSet by index, as named on the wire and in the *.P26s2 file.
        public static readonly string[] GroupNames = { "TEACH", "USER", "LOG", "SWVER" };

        /// <summary>
        /// Index 0 to 2 select teach, user and log; every other index, 3 or out of range, selects
        /// swVer. The group comes back boxed.
        /// </summary>
        public static object GetGroup(ParameterSet set, int index)
        {
            switch (index)
            {
                case 0: return set.teach;
                case 1: return set.user;
                case 2: return set.log;
                default: return set.swVer;
            }
        }

        /// <summary>
        /// Copies a single group and leaves the other three of to as they were.
        /// </summary>
        public static void CopyGroup(ref ParameterSet to, ParameterSet from, int index)
        {
            switch (index)
            {
                case 0: to.teach = from.teach; break;
                case 1: to.user = from.user; break;
                case 2: to.log = from.log; break;
                default: to.swVer = from.swVer; break;
            }
        }

        // requireAll for a group as the device answers it; single values from SET or a file's lines.
        public static bool SetGroup(ref ParameterSet set, int index, string data, bool requireAll)
        {
            switch (index)
            {
                case 0: return Parse(data, ref set.teach, requireAll);
                case 1: return Parse(data, ref set.user, requireAll);
                case 2: return Parse(data, ref set.log, requireAll);
                default: return Parse(data, ref set.swVer, requireAll);
            }
        }

        /// <summary>
        /// Properties in the order reflection returns them, e.g. "swVersion=3;bootloaderVersion=1".
        /// An object without properties gives "".
        /// </summary>
        public static string Format(object group)
        {
            StringBuilder sb = new StringBuilder();
            foreach (PropertyInfo p in group.GetType().GetProperties())
            {
                if (sb.Length > 0)
                    sb.Append(';');
                sb.Append(p.Name).Append('=').Append(FormatValue(p.GetValue(group, null)));
            }
            return sb.ToString();
        }

        public static string FormatValue(object value)
        {
            // "R" formatting gives text that parses back to the same Single or Double.
            if (value is Single)
                return ((Single)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is Double)
                return ((Double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Reads "name=value;..." into group; every name must be one of its properties and,
        // with requireAll, every property must be given. group is unchanged on failure.
        public static bool Parse<T>(string text, ref T group, bool requireAll) where T : struct
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            // Empty items are skipped, so "a=1;;b=2;" is accepted. A repeated name keeps its last
            // value.
            foreach (string item in text.Split(';'))
            {
                if (item.Trim().Length == 0)
                    continue;
                int eq = item.IndexOf('=');
                // An item without '=' or with '=' first has no name and rejects the whole text.
                if (eq <= 0)
                    return false;
                pairs[item.Substring(0, eq).Trim()] = item.Substring(eq + 1).Trim();
            }
            return Apply(pairs, ref group, requireAll);
        }

        public static bool Apply<T>(IDictionary<string, string> pairs, ref T group, bool requireAll) where T : struct
        {
            // SetValue on the boxed copy changes that copy; setting on group directly would change
            // only a temporary. The caller's struct is assigned only at the end, so a failure
            // midway leaves it unchanged.
            object boxed = group;
            int found = 0;
            PropertyInfo[] props = typeof(T).GetProperties();
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                // Name lookup is case-sensitive; an unknown name fails the whole call.
                PropertyInfo p = typeof(T).GetProperty(pair.Key);
                if (p == null || !TrySet(boxed, p, pair.Value, CultureInfo.InvariantCulture))
                    return false;
                found++;
            }
            // Keys are distinct, so found equals the property count only when every property was
            // given. An empty text passes only without requireAll and then changes nothing.
            if (requireAll && found != props.Length)
                return false;
            group = (T)boxed;
            return true;
        }

        public static bool TrySet(object boxed, PropertyInfo p, string text, IFormatProvider culture)
        {
            try
            {
                // Conversion follows the given culture, e.g. "1.5" to Single under the invariant
                // culture; "300" for a Byte throws OverflowException and yields false.
                p.SetValue(boxed, Convert.ChangeType(text.Trim(), p.PropertyType, culture), null);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        // CRC-32 (IEEE) of a firmware image.
        public static UInt32 Crc32(byte[] data)
        {
            // Reflected bitwise form: start with all ones, take each byte low bit first, invert at
            // the end; empty data gives 0.
            UInt32 crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
