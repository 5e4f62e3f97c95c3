// Stand-in for the P26/P29 differential pressure transmitter on its USB serial port: its firmware
// (parameter sets, measured values, commands) and its bootloader (firmware update). It talks the line
// protocol of src/Device.cs on stdin/stdout; run.sh puts it on a pseudo-terminal.
//
// usage: mono Transmitter.exe <valuesfile> [<statefile>]
// valuesfile, read afresh for each request, "name=value" lines ('#' starts a comment):
//   pressure_pa     measured differential pressure in Pa; a list "10,12,11" gives one value per ACT request, cycling
//   pressureAbs_pa  absolute pressure (101325)      temperature_C  external temperature (20)
//   keyState        the device key (0)              status         status bits forced on (e.g. 0x200000000)
//   refuseBlock     index of a firmware block the bootloader refuses (-1)
//   bootloader=1    (or status bit 8 when it starts) starts it in its bootloader, without a valid firmware
//   any property name of ActualValues, ActualInternalValues or LvzValues gives that value as it is
// statefile, when given, is rewritten after each request that changes something: its sets and image
// checksum as text; a completed firmware image goes to <statefile>.img.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace P26s2.Stubs
{
    /// <summary>
    /// Answers one request line at a time for the simulated transmitter: Main trims each stdin
    /// line, and Answer rereads the values file and recomputes the measured values and status
    /// through Measure, where only ACT moves on to the next pressure in a list; WHO, STATUS and
    /// RESET are handled directly, and any other command goes to Bootloader or Application
    /// depending on the bootloader flag. A format, overflow or index error from a short or
    /// malformed request becomes "ERR bad request", and each reply starts with the command name.
    /// Parameter commands edit current, SAVE copies named groups into saved, and RESET copies the
    /// teach, user and software-version groups back from saved, leaving the bootloader only while
    /// appValid is set. A firmware update needs ERASE, then BLOCK requests whose offsets continue
    /// the image without gaps, then COMPLETE with the matching length and CRC32 before appValid is
    /// set again. The state file is rewritten after a request that returned OK and may change
    /// something, except BLOCK.
    /// </summary>
    class Transmitter
    {
        const int FlashSize = 512 * 1024;
        const int MaxBlock = 1024;
        const double PasswordWindowS = 30;

        readonly string valuesPath;
        readonly string statePath;
        Dictionary<string, string> values = new Dictionary<string, string>();

        ParameterSet current;
        ParameterSet saved;
        UserGroup defaultUser;

        bool bootloader;
        bool appValid = true;
        bool erased;
        MemoryStream image;

        float zeroOffset;
        bool valveOff;
        bool alarm1;
        bool alarm2;
        int blocks;
        bool passwordReleased;
        DateTime resetTime = DateTime.Now;
        DateTime lastTick = DateTime.Now;
        double operatingMinutes;
        double operatingMinutesOld;
        double flowSum;
        double flowSumOld;
        int pressureIndex;
        float pRaw;

        ActualValues act;
        ActualInternalValues intern;
        UInt64 status;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Transmitter.exe <valuesfile> [<statefile>]");
                return 2;
            }
            Transmitter t = new Transmitter(args[0], args.Length > 1 && args[1] != "" ? args[1] : null);
            StreamReader input = new StreamReader(Console.OpenStandardInput(), Encoding.ASCII);
            StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            output.NewLine = "\n";
            output.AutoFlush = true;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                string answer = t.Answer(line);
                output.WriteLine(answer);
                Console.Error.WriteLine(Shorten(line) + " -> " + Shorten(answer));
            }
            return 0;
        }

        static string Shorten(string s)
        {
            return s.Length <= 100 ? s : s.Substring(0, 100) + "...";
        }

        Transmitter(string valuesPath, string statePath)
        {
            this.valuesPath = valuesPath;
            this.statePath = statePath;
            current = Factory();
            saved = current;
            defaultUser = current.user;
            ReadValues();
            if (Number("bootloader", 0) != 0 || (ForcedStatus() & 0x100) != 0)
            {
                bootloader = true;
                appValid = false;
            }
            WriteState();
        }

        // A P26 for 1000 Pa with relays, display, LVZ and both PT compensations.
        static ParameterSet Factory()
        {
            ParameterSet p = new ParameterSet();
            p.teach.configFlags = (1u << 4) | (1u << 5) | (1u << 7) | (1u << 8) | (1u << 12) | (1u << 13) | (1u << 15) | (1u << 16);
            p.teach.range = 1000;
            p.teach.dateCode = 1124;
            p.teach.serNo = 4711;
            p.teach.varNo = 10203;
            p.user.configFlagsUser = (1UL << 0) | (1UL << 12) | (1UL << 13) | (1UL << 28) | (1UL << 29) | (1UL << 30) | (1UL << 31) | (1UL << 34);
            p.user.unitRad = 0x1000;
            p.user.filterMs = 1000;
            p.user.scaleOutVoltage_Max = 1000;
            p.user.scaleOutCurrent_Max = 1000;
            p.user.kFactor = 1;
            p.user.radListValuesCnt = 2;
            p.user.pDiffScale_19 = 1000;
            p.user.radScale_19 = 100;
            p.user.radNormT = 273.15f;
            p.user.radNormPAbs = 101325;
            p.user.staticPtCompPressure_hPa = 101325;
            p.user.extTemperatureScale_0 = -50;
            p.user.extTemperatureScale_20 = 150;
            p.user.warnLevel_R1 = 500;
            p.user.warnHyst_R1 = 50;
            p.user.warnLevel_R2 = 800;
            p.user.warnHyst_R2 = 50;
            p.user.lvzPulsStep = 1;
            p.user.lvzPulsOnDuration_MsRelay1 = 100;
            p.user.lvzPulsMinOffDuration_MsRelay1 = 100;
            p.user.lvzPulsOnDuration_MsRelay2 = 100;
            p.user.lvzPulsMinOffDuration_MsRelay2 = 100;
            p.user.dispLum = 8;
            p.user.dispContrast = 16;
            p.user.dispValue = 20;
            p.user.keySound = 1;
            p.user.inactivityThreshold_ms = 300000;
            p.swVer.swVersion = 1023;
            p.swVer.bootloaderVersion = 1002;
            return p;
        }

        string Answer(string line)
        {
            ReadValues();
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string command = a[0];
            bool changes = true;
            string result;
            try
            {
                Measure(command == "ACT");
                switch (command)
                {
                    case "WHO":
                        changes = false;
                        result = bootloader ? "OK P2x.2 BOOTLOADER" : "OK P2x.2 " + ((current.teach.configFlags & (1u << 11)) != 0 ? "P29 " : "P26 ") + current.teach.serNo;
                        break;
                    case "STATUS":
                        changes = false;
                        result = "OK " + status + " " + (Byte)Number("keyState", 0);
                        break;
                    case "RESET":
                        result = Reset();
                        break;
                    default:
                        result = bootloader ? Bootloader(command, a) : Application(command, a, ref changes);
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                result = "ERR bad request";
            }
            if (changes && command != "BLOCK" && result.StartsWith("OK"))
                WriteState();
            return command + " " + result;
        }

        string Application(string command, string[] a, ref bool changes)
        {
            int g;
            switch (command)
            {
                case "VERSION":
                    changes = false;
                    return "OK " + current.swVer.swVersion;
                case "READ":
                    changes = false;
                    g = Array.IndexOf(ParameterText.GroupNames, a[1]);
                    return g < 0 ? "ERR unknown group" : "OK " + ParameterText.Format(ParameterText.GetGroup(current, g));
                case "WRITE":
                    g = Array.IndexOf(ParameterText.GroupNames, a[1]);
                    if (g < 0 || a.Length != 4 || !ParameterText.SetGroup(ref current, g, a[3], true))
                        return "ERR bad set";
                    if (a[2] == "1" && g == 1)
                        defaultUser = current.user;
                    return "OK";
                case "SAVE":
                    return Save(a);
                case "LOADDEFAULT":
                    current.user = defaultUser;
                    return "OK";
                case "SET":
                    return Set(a[1], a[2]);
                case "ACT":
                    changes = false;
                    return "OK " + ParameterText.Format(act);
                case "INT":
                    changes = false;
                    return "OK " + ParameterText.Format(intern);
                case "LVZ":
                    changes = false;
                    return "OK " + ParameterText.Format(Lvz());
                case "ZERO":
                    zeroOffset = pRaw;
                    current.log.zeroCount++;
                    return "OK";
                case "LVZRESET":
                    if ((current.teach.configFlags & (1u << 12)) == 0)
                        return "ERR no LVZ";
                    flowSumOld = flowSum;
                    operatingMinutesOld = operatingMinutes;
                    flowSum = 0;
                    operatingMinutes = 0;
                    return "OK";
                case "LVZRESTORE":
                    if ((current.teach.configFlags & (1u << 12)) == 0)
                        return "ERR no LVZ";
                    flowSum = flowSumOld;
                    operatingMinutes = operatingMinutesOld;
                    return "OK";
                case "VALVE":
                    valveOff = a[1] == "1";
                    return "OK";
                case "TEACHP":
                    return Teach(a, 23, false, point => current.teach.teachFlagsP |= 1u << (1 + point));
                case "TEACHU":
                    return Teach(a, 2, true, point => current.teach.teachFlagsOther |= 1u << (4 + point));
                case "TEACHI":
                    return Teach(a, 3, true, point => current.teach.teachFlagsOther |= 1u << point);
                case "TEACHRTD":
                    return Teach(a, 7, false, point => current.teach.teachFlagsOther2 |= 1u << point);
                case "BOOT":
                    bootloader = true;
                    return "OK";
                case "ERASE":
                case "BLOCK":
                case "COMPLETE":
                case "VERIFY":
                    return "ERR not in bootloader";
            }
            return "ERR unknown command";
        }

        string Bootloader(string command, string[] a)
        {
            switch (command)
            {
                case "ERASE":
                    image = new MemoryStream();
                    blocks = 0;
                    erased = true;
                    appValid = false;
                    return "OK";
                case "BLOCK":
                    long offset = Int64.Parse(a[1], CultureInfo.InvariantCulture);
                    string hex = a[2];
                    if (!erased || offset != image.Length || hex.Length == 0 || hex.Length % 2 != 0 || hex.Length / 2 > MaxBlock
                        || offset + hex.Length / 2 > FlashSize || blocks == (int)Number("refuseBlock", -1))
                        return "ERR block refused";
                    blocks++;
                    for (int i = 0; i < hex.Length; i += 2)
                        image.WriteByte(Byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    return "OK " + offset;
                case "COMPLETE":
                    if (!erased || image.Length != Int64.Parse(a[1], CultureInfo.InvariantCulture) || ParameterText.Crc32(image.ToArray()).ToString("X8") != a[2])
                        return "ERR image incomplete";
                    appValid = true;
                    erased = false;
                    if (statePath != null)
                        File.WriteAllBytes(statePath + ".img", image.ToArray());
                    return "OK";
                case "VERIFY":
                    if (image == null)
                        return "ERR no image";
                    return "OK " + image.Length + " " + ParameterText.Crc32(image.ToArray()).ToString("X8");
            }
            return "ERR bootloader";
        }

        // The device restarts: the saved sets come back; out of the bootloader if the firmware is valid.
        string Reset()
        {
            if (appValid)
                bootloader = false;
            current.teach = saved.teach;
            current.user = saved.user;
            current.swVer = saved.swVer;
            current.log.resetCount++;
            valveOff = false;
            passwordReleased = false;
            resetTime = DateTime.Now;
            return "OK";
        }

        string Save(string[] a)
        {
            if (a.Length < 2)
                return "ERR nothing to save";
            for (int i = 1; i < a.Length; i++)
            {
                int g = Array.IndexOf(ParameterText.GroupNames, a[i]);
                if (g >= 0)
                    ParameterText.CopyGroup(ref saved, current, g);
                else if (a[i] == "USERDEFAULT")
                    defaultUser = current.user;
                else
                    return "ERR unknown group";
            }
            return "OK";
        }

        string Set(string name, string text)
        {
            for (int g = 0; g < ParameterText.GroupNames.Length; g++)
            {
                object group = ParameterText.GetGroup(current, g);
                PropertyInfo p = group.GetType().GetProperty(name);
                if (p != null)
                    return ParameterText.SetGroup(ref current, g, name + "=" + text, false) ? "OK" : "ERR bad value";
            }
            return "ERR unknown parameter";
        }

        // A teach point (with its DAC value for the outputs) is taken; done marks it in the teach flags.
        static string Teach(string[] a, int points, bool withValue, Action<int> done)
        {
            int point = Int32.Parse(a[1], CultureInfo.InvariantCulture);
            if (point < 0 || point >= points || (withValue && UInt32.Parse(a[2], CultureInfo.InvariantCulture) > 4095))
                return "ERR bad teach point";
            done(point);
            return "OK";
        }

        #region measured values

        void Measure(bool next)
        {
            UserGroup u = current.user;
            string[] list = Text("pressure_pa", "0").Split(',');
            if (!Single.TryParse(list[pressureIndex % list.Length].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out pRaw))
                pRaw = 0;
            if (next)
                pressureIndex++;
            float p = (pRaw - zeroOffset) * (1 + u.pDiffCorrection / 100f);
            float pAbs = (float)Number("pressureAbs_pa", 101325);
            float t = (float)Number("temperature_C", 20) + u.tempOffset;
            float rad = Rad(p, u);

            act = new ActualValues();
            act.pressureDiffFilter_pa = p;
            act.pressureDiffFilter_rad = rad;
            act.pressureAbsFilter_pa = pAbs;
            act.temperatureExt_C = t;
            act.temperatureExt_C_Filter = t;
            act.temperatureIntPcb_C_f = 31.5f;
            act.temperatureIntCpu_C = 35;
            act.voltageExt24V_mV = 24000;
            bool mA = u.TempSensorType >= 2;
            float r0 = u.TempSensorType == 1 ? 1000 : 100;
            float ohm = mA ? 0 : r0 * (1 + 3.9083e-3f * t - 5.775e-7f * t * t);
            if (mA && u.extTemperatureScale_20 != u.extTemperatureScale_0)
                act.currentTemperatureExt_mA = 20 * (t - u.extTemperatureScale_0) / (u.extTemperatureScale_20 - u.extTemperatureScale_0);
            Language.UnitD = u.unit;
            Language.UnitTemperature = u.unitTemperature;
            float vOut = Fraction(Source(u, 36, 37, 43, p, rad, t, pAbs), u.scaleOutVoltage_Min, u.scaleOutVoltage_Max);
            float iOut = Fraction(Source(u, 32, 33, 44, p, rad, t, pAbs), u.scaleOutCurrent_Min, u.scaleOutCurrent_Max);
            float vLow = Flag(u, 35) ? 2 : 0;
            float iLow = Flag(u, 31) ? 4 : 0;
            act.UOut_V = Flag(u, 34) ? vLow + vOut * (10 - vLow) : 0;
            act.IOut_mA = Flag(u, 30) ? iLow + iOut * (20 - iLow) : 0;

            intern = new ActualInternalValues();
            intern.pDiff = pRaw;
            intern.pDiffOffsetAvg = zeroOffset;
            intern.pAbsSpOs = pAbs;
            intern.temperatureExtRLin = ohm;
            intern.temperatureExt = (UInt16)Math.Max(0, Math.Min(65535, mA ? act.currentTemperatureExt_mA / 20 * 65535 : ohm * 16));
            ParameterText.Apply(Known(act), ref act, false);
            ParameterText.Apply(Known(intern), ref intern, false);

            status = ForcedStatus() & ~0x100UL;
            if (bootloader)
                status |= 0x100;
            if (valveOff)
                status |= 1UL << 21;
            if ((DateTime.Now - resetTime).TotalSeconds < PasswordWindowS && Number("keyState", 0) != 0 && !passwordReleased)
            {
                passwordReleased = true;
                current.user.configFlagsUser &= ~(1UL << 3);
                saved.user.configFlagsUser &= ~(1UL << 3);
            }
            if (passwordReleased)
                status |= 1UL << 26;
            if (act.pressureDiffFilter_pa < -1.2f * current.teach.range)
                status |= 1UL << 29;
            if (act.pressureDiffFilter_pa > 1.2f * current.teach.range)
                status |= 1UL << 30;
            if (Relay(ref alarm1, u, 12, 14, 18, 26, 24, 22, u.warnLevel_R1, u.warnHyst_R1))
                status |= 1UL << 53;
            if (Relay(ref alarm2, u, 13, 15, 19, 27, 25, 23, u.warnLevel_R2, u.warnHyst_R2))
                status |= 1UL << 54;

            double minutes = (DateTime.Now - lastTick).TotalMinutes;
            lastTick = DateTime.Now;
            if (!bootloader && Flag(u, 41))
            {
                operatingMinutes += minutes;
                if (rad > 0)
                    flowSum += rad * minutes / 60;
            }
        }

        // The derived value, in whatever mode (flag 5) the device is: from the table (flag 6) or k * sqrt(dp).
        static float Rad(float p, UserGroup u)
        {
            if (Math.Abs(p) < u.lvzSupp / 100 * Math.Abs(u.pDiffScale_19 - u.pDiffScale_0))
                return 0;
            if (!Flag(u, 6))
                return (float)(Math.Sign(p) * u.kFactor * Math.Sqrt(Math.Abs(p)));
            object boxed = u;
            int n = Math.Max(2, Math.Min(20, (int)u.radListValuesCnt));
            float[] x = new float[n];
            float[] y = new float[n];
            for (int k = 0; k < n; k++)
            {
                int index = k == n - 1 ? 19 : k;
                x[k] = (float)typeof(UserGroup).GetProperty("pDiffScale_" + index).GetValue(boxed, null);
                y[k] = (float)typeof(UserGroup).GetProperty("radScale_" + index).GetValue(boxed, null);
            }
            for (int k = 1; k < n; k++)
            {
                if (p >= Math.Min(x[k - 1], x[k]) && p <= Math.Max(x[k - 1], x[k]))
                    return x[k] == x[k - 1] ? y[k] : y[k - 1] + (p - x[k - 1]) * (y[k] - y[k - 1]) / (x[k] - x[k - 1]);
            }
            return Math.Abs(p - x[0]) < Math.Abs(p - x[n - 1]) ? y[0] : y[n - 1];
        }

        // An output's source in the unit in which the program sends its scale: the shown pressure unit
        // (Language.UnitD), hPa for the absolute pressure, the shown temperature unit, the derived value as it is.
        static float Source(UserGroup u, int radBit, int tempBit, int absBit, float p, float rad, float t, float pAbs)
        {
            if (Flag(u, radBit))
                return rad;
            if (Flag(u, tempBit))
                return Language.translateTemperature(t);
            return Flag(u, absBit) ? pAbs / 100 : (float)(p * Language.ScaleD);
        }

        static float Fraction(float value, float min, float max)
        {
            if (max == min || float.IsNaN(value))
                return 0;
            return Math.Max(0, Math.Min(1, (value - min) / (max - min)));
        }

        // A warning relay with hysteresis on its value (pressure, derived value, temperature,
        // absolute pressure, or any error bit), inverted on request.
        bool Relay(ref bool alarm, UserGroup u, int activeBit, int invertBit, int radBit, int tempBit, int absBit, int errorBit, float level, float hyst)
        {
            if (!Flag(u, activeBit))
            {
                alarm = false;
                return false;
            }
            if (Flag(u, errorBit))
                alarm = (status & 0x1FFFE0000000UL) != 0;
            else
            {
                float value = Flag(u, radBit) ? act.pressureDiffFilter_rad : Flag(u, tempBit) ? act.temperatureExt_C : Flag(u, absBit) ? act.pressureAbsFilter_pa : act.pressureDiffFilter_pa;
                alarm = alarm ? value > level - hyst : value >= level;
            }
            return alarm != Flag(u, invertBit);
        }

        LvzValues Lvz()
        {
            LvzValues l = new LvzValues();
            l.flowSum = flowSum;
            l.flowSum_old = flowSumOld;
            float step = current.user.lvzPulsStep;
            l.flowSum_nextPulse = step > 0 ? step - flowSum % step : 0;
            l.operatingTime_hours = (UInt32)(operatingMinutes / 60);
            l.operatingTime_min = (Byte)(operatingMinutes % 60);
            l.operatingTime_hours_old = (UInt32)(operatingMinutesOld / 60);
            l.operatingTime_min_old = (Byte)(operatingMinutesOld % 60);
            ParameterText.Apply(Known(l), ref l, false);
            return l;
        }

        static bool Flag(UserGroup u, int bit)
        {
            return (u.configFlagsUser & (1UL << bit)) != 0;
        }

        #endregion

        #region values file and state file

        void ReadValues()
        {
            Dictionary<string, string> read = new Dictionary<string, string>();
            try
            {
                foreach (string raw in File.ReadAllLines(valuesPath))
                {
                    string line = raw.Split('#')[0].Trim();
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        read[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
            values = read;
        }

        string Text(string name, string fallback)
        {
            string text;
            return values.TryGetValue(name, out text) && text.Length > 0 ? text : fallback;
        }

        double Number(string name, double fallback)
        {
            double value;
            return Double.TryParse(Text(name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        UInt64 ForcedStatus()
        {
            string text = Text("status", "0");
            UInt64 value;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return UInt64.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) ? value : 0;
            return UInt64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        // The values file's entries named like a property of T.
        Dictionary<string, string> Known<T>(T group)
        {
            Dictionary<string, string> known = new Dictionary<string, string>();
            foreach (PropertyInfo p in typeof(T).GetProperties())
            {
                if (values.ContainsKey(p.Name))
                    known[p.Name] = values[p.Name];
            }
            return known;
        }

        void WriteState()
        {
            if (statePath == null)
                return;
            StringBuilder sb = new StringBuilder();
            sb.Append("bootloader=").Append(bootloader ? 1 : 0).Append('\n');
            sb.Append("firmwareValid=").Append(appValid ? 1 : 0).Append('\n');
            byte[] data = image == null ? new byte[0] : image.ToArray();
            sb.Append("imageLength=").Append(data.Length).Append('\n');
            sb.Append("imageCrc32=").Append(ParameterText.Crc32(data).ToString("X8")).Append('\n');
            for (int g = 0; g < ParameterText.GroupNames.Length; g++)
                Section(sb, "current." + ParameterText.GroupNames[g], ParameterText.GetGroup(current, g));
            for (int g = 0; g < ParameterText.GroupNames.Length; g++)
                Section(sb, "saved." + ParameterText.GroupNames[g], ParameterText.GetGroup(saved, g));
            Section(sb, "default.USER", defaultUser);
            try
            {
                File.WriteAllText(statePath + ".tmp", sb.ToString());
                File.Copy(statePath + ".tmp", statePath, true);
                File.Delete(statePath + ".tmp");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("state file: " + e.Message);
            }
        }

        static void Section(StringBuilder sb, string name, object group)
        {
            sb.Append('[').Append(name).Append("]\n").Append(ParameterText.Format(group).Replace(';', '\n')).Append('\n');
        }

        #endregion
    }
}
