/*
 * Talks to the transmitter over a serial port, one ASCII request line and one answer line per
 * exchange, and holds the static state the rest of the program reads and fills. UsbDeviceConnected
 * must run first: it keeps an open port that still answers WHO with the expected identity, or else
 * probes each port in turn and keeps the first that does. The device calls then go through Request
 * or Command, which use Exchange and accept only answers that start with the request's command
 * word and OK. Parameter groups travel as ParameterText strings into parameter, and
 * device_parameter changes only after the device confirms a WRITE or SET.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Fertigungssoftware;

namespace P26s2
{
    // The link to the P26/P29 transmitter on its USB serial port.
    // Wire: one request line "<CMD> [args]", one answer line "<CMD> OK [data]" or "<CMD> ERR <reason>".
    static class Device
    {
        /// <summary>
        /// Group masks for ReadParameterList, SendConfig, SaveParameter and the file methods; they
        /// can be OR-ed, e.g. PAR_USER | PAR_LOG = 0x06 selects USER and LOG.
        /// </summary>
        public const UInt32 PAR_TEACH = 0x01;
        public const UInt32 PAR_USER = 0x02;
        public const UInt32 PAR_LOG = 0x04;
        public const UInt32 PAR_SW_VER = 0x10;
        /// <summary>
        /// Not in groupMasks, so the group loops ignore it; only SaveParameter turns it into the
        /// extra word USERDEFAULT.
        /// </summary>
        public const UInt32 PAR_USER_DEFAULT = 0x20;

        /// <summary>
        /// Each constant is a single-bit UInt64 mask, e.g. LVZ is bit 41, the bit number
        /// BitIsSet_int64 takes.
        /// </summary>
        public static class PC_CommandUserBits
        {
            public const UInt64 proofOut = 1UL << 2;
            public const UInt64 protection = 1UL << 3;
            public const UInt64 autoLogout = 1UL << 4;
            public const UInt64 normOutput = 1UL << 9;
            public const UInt64 normRadOut = 1UL << 10;
            public const UInt64 colourInvertOutOfBounds = 1UL << 20;
            public const UInt64 colourInvertWarning = 1UL << 21;
            public const UInt64 LVZ = 1UL << 41;
        }

        public static class PC_ConfigFlagsBits
        {
            public const UInt64 filterRelay2 = 1UL << 17;
        }

        public static class PC_TeachConfigFlagsBits
        {
            public const UInt64 isP2x20 = 1UL << 11;
        }

        public const string Identity = "P2x.2";
        public const int BaudRate = 115200;
        /// <summary>
        /// Used for the WHO probe, so a silent port costs at most this long during a search.
        /// </summary>
        public const int ProbeTimeoutMs = 300;
        /// <summary>
        /// Default wait for an answer, also the write timeout of each opened port.
        /// </summary>
        public const int AnswerTimeoutMs = 1000;
        /// <summary>
        /// Only the ERASE command waits this long.
        /// </summary>
        public const int EraseTimeoutMs = 10000;
        public const int FirmwareBlockSize = 256;

        /// <summary>
        /// The program's working copy: reads from the device and from files land here, and writes
        /// to the device are taken from here.
        /// </summary>
        public static ParameterSet parameter;
        /// <summary>
        /// Follows the device: a group is copied in after a confirmed WRITE, a single value after a
        /// confirmed SET.
        /// </summary>
        public static ParameterSet device_parameter;
        public static ActualValues actualValues;
        public static ActualInternalValues actualInternalValues;
        public static StatusValues P26Status;
        public static LvzValues lvzData;
        public static Byte KeyState;

        private static SerialPort port;
        /// <summary>
        /// Ports that gave an answer without the transmitter identity; Find skips them. A port that
        /// stays silent is not added, so it is probed again on the next search.
        /// </summary>
        private static readonly HashSet<string> foreignPorts = new HashSet<string>();
        /// <summary>
        /// Set only after every block of an image was acknowledged; updateComplete needs it.
        /// </summary>
        private static byte[] sentFirmware;

        private static readonly string[] groupNames = ParameterText.GroupNames;
        /// <summary>
        /// Index-aligned with groupNames (TEACH, USER, LOG, SWVER), so groupMasks[i] selects group
        /// i.
        /// </summary>
        private static readonly UInt32[] groupMasks = { PAR_TEACH, PAR_USER, PAR_LOG, PAR_SW_VER };

        #region connection

        public static bool UsbDeviceConnected()
        {
            if (port != null)
            {
                // A port that has left the system's list is closed without a probe; one that is
                // listed must still answer WHO within ProbeTimeoutMs to be kept.
                if (Array.IndexOf(SerialPort.GetPortNames(), port.PortName) >= 0 && IsTransmitter(Exchange("WHO", ProbeTimeoutMs)))
                    return true;
                Close();
            }
            return Find();
        }

        public static void DeInit()
        {
            Close();
        }

        private static bool Find()
        {
            string[] names = SerialPort.GetPortNames();
            // Drops names of ports that no longer exist, so a port that comes back later is probed
            // afresh.
            foreignPorts.IntersectWith(names);
            List<string> order = new List<string>(names);
            // ACM ports come first, the rest in ordinal order, e.g. ttyS0, ttyACM1, ttyACM0 are
            // tried as ttyACM0, ttyACM1, ttyS0, and COM10 comes before COM3.
            order.Sort((a, b) => a.Contains("ACM") != b.Contains("ACM") ? (a.Contains("ACM") ? -1 : 1) : string.CompareOrdinal(a, b));

            foreach (string name in order)
            {
                if (foreignPorts.Contains(name) || !Open(name))
                    continue;

                string answer = Exchange("WHO", ProbeTimeoutMs);
                if (IsTransmitter(answer))
                    return true;
                // Only a wrong answer marks the port as foreign; a timeout (null) does not.
                if (answer != null)
                    foreignPorts.Add(name);
                Close();
            }
            return false;
        }

        private static bool IsTransmitter(string answer)
        {
            return answer != null && answer.StartsWith("WHO OK " + Identity + " ");
        }

        /// <summary>
        /// On success port is the new open port; on the listed failures port is null and the name
        /// is simply skipped by Find.
        /// </summary>
        private static bool Open(string name)
        {
            try
            {
                port = new SerialPort(name, BaudRate);
                port.WriteTimeout = AnswerTimeoutMs;
                port.Open();
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is ArgumentException)
            {
                port = null;
                return false;
            }
        }

        /// <summary>
        /// Always leaves port null, even when closing throws an IOException, so the next
        /// UsbDeviceConnected searches again.
        /// </summary>
        private static void Close()
        {
            if (port == null)
                return;
            try
            {
                port.Close();
            }
            catch (IOException)
            {
            }
            port = null;
        }

        // Sends one request line and returns the answer line, or null when none comes in time.
        private static string Exchange(string request, int timeoutMs)
        {
            // No open port means no answer; callers then see the same null as for a timeout.
            if (port == null)
                return null;
            try
            {
                // Drops stale bytes, such as a late answer to an earlier timed-out request, so
                // they are not read as this request's answer.
                port.DiscardInBuffer();
                byte[] data = Encoding.ASCII.GetBytes(request + "\n");
                port.Write(data, 0, data.Length);

                List<byte> line = new List<byte>();
                byte[] buffer = new byte[4096];
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < timeoutMs)
                {
                    // Each read waits only for the time left, but at least 1 ms, so the whole
                    // exchange stays within timeoutMs.
                    port.ReadTimeout = Math.Max(1, timeoutMs - (int)watch.ElapsedMilliseconds);
                    int n;
                    try
                    {
                        n = port.Read(buffer, 0, buffer.Length);
                    }
                    catch (TimeoutException)
                    {
                        break;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        // The first newline ends the answer; Trim also removes a carriage return
                        // before it. Bytes after it in the same read are dropped.
                        if (buffer[i] == '\n')
                            return Encoding.ASCII.GetString(line.ToArray()).Trim();
                        line.Add(buffer[i]);
                    }
                }
                return null;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is UnauthorizedAccessException || e is TimeoutException)
            {
                // A failing port is closed, so the next UsbDeviceConnected finds the transmitter
                // anew.
                Close();
                return null;
            }
        }

        // Sends a request; returns the answer's data (maybe "") if the device confirmed it, else null.
        private static string Request(string request, int timeoutMs = AnswerTimeoutMs)
        {
            // The command word is the first word, e.g. "WRITE" for "WRITE USER 1 ...". For "READ
            // USER", answer "READ OK a=1" gives "a=1", "READ OK" gives "", and "READ ERR x" or
            // "READ OKAY" give null.
            string command = request.Split(' ')[0];
            string answer = Exchange(request, timeoutMs);
            string ok = command + " OK";
            if (answer == null || !answer.StartsWith(ok))
                return null;
            if (answer.Length == ok.Length)
                return "";
            return answer[ok.Length] == ' ' ? answer.Substring(ok.Length + 1) : null;
        }

        private static bool Command(string request, int timeoutMs = AnswerTimeoutMs)
        {
            return Request(request, timeoutMs) != null;
        }

        #endregion

        #region parameter

        /// <summary>
        /// Each selected group must come back complete (requireAll), else that group in parameter
        /// is unchanged and the result is false; the other groups are still read.
        /// </summary>
        public static bool ReadParameterList(UInt32 mask)
        {
            bool ok = true;
            for (int i = 0; i < groupNames.Length; i++)
            {
                if ((mask & groupMasks[i]) == 0)
                    continue;
                string data = Request("READ " + groupNames[i]);
                if (data == null || !ParameterText.SetGroup(ref parameter, i, data, true))
                    ok = false;
            }
            return ok;
        }

        // asDefault: the device takes the sent groups as its default set as well.
        public static bool SendConfig(UInt32 mask, bool asDefault)
        {
            bool ok = true;
            for (int i = 0; i < groupNames.Length; i++)
            {
                if ((mask & groupMasks[i]) == 0)
                    continue;
                // The group goes out as "WRITE USER 1 name=value;..." and only a confirmed group
                // is copied into device_parameter.
                if (!Command("WRITE " + groupNames[i] + " " + (asDefault ? "1" : "0") + " " + ParameterText.Format(ParameterText.GetGroup(parameter, i))))
                    ok = false;
                else
                    ParameterText.CopyGroup(ref device_parameter, parameter, i);
            }
            return ok;
        }

        public static bool SaveParameter(UInt32 mask)
        {
            // E.g. mask PAR_USER | PAR_USER_DEFAULT gives "SAVE USER USERDEFAULT"; a mask of 0
            // sends plain "SAVE".
            StringBuilder request = new StringBuilder("SAVE");
            for (int i = 0; i < groupNames.Length; i++)
            {
                if ((mask & groupMasks[i]) != 0)
                    request.Append(' ').Append(groupNames[i]);
            }
            if ((mask & PAR_USER_DEFAULT) != 0)
                request.Append(" USERDEFAULT");
            return Command(request.ToString());
        }

        public static bool ReadDefaultUserParameter()
        {
            return Command("LOADDEFAULT");
        }

        // One property by name, in any group: the text is converted to the property's type and sent.
        public static bool WriteParameter(string name, string text)
        {
            for (int i = 0; i < groupNames.Length; i++)
            {
                // GetGroup returns a boxed copy, so TrySet changes only that copy; parameter
                // changes only after the device has confirmed the SET.
                object group = ParameterText.GetGroup(parameter, i);
                // The first group holding a property of this name wins; a name found in none
                // returns false.
                PropertyInfo p = group.GetType().GetProperty(name);
                if (p == null)
                    continue;
                // The current culture is tried first, then the invariant one, so under de-DE both
                // "1,5" and "1.5" are read as 1.5.
                if (!ParameterText.TrySet(group, p, text, CultureInfo.CurrentCulture) && !ParameterText.TrySet(group, p, text, CultureInfo.InvariantCulture))
                    return false;
                // The value is re-formatted in the invariant culture, so "1,5" is sent as "SET
                // name 1.5".
                string value = ParameterText.FormatValue(p.GetValue(group, null));
                if (!Command("SET " + name + " " + value))
                    return false;
                // requireAll is false here, so only this one property changes in each set.
                ParameterText.SetGroup(ref parameter, i, name + "=" + value, false);
                ParameterText.SetGroup(ref device_parameter, i, name + "=" + value, false);
                return true;
            }
            return false;
        }

        public static bool GetSwVersion(ref int version)
        {
            string data = Request("VERSION");
            int value;
            if (data == null || !int.TryParse(data, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return false;
            // version is changed only when the answer is a valid integer.
            version = value;
            return true;
        }

        // The *.P26s2 file: one "[group]" line per group, then one "name=value" line per property.
        public static bool WriteParameterFile(string path, bool userOnly)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < groupNames.Length; i++)
            {
                // With userOnly only the USER section is written.
                if (userOnly && groupMasks[i] != PAR_USER)
                    continue;
                sb.Append('[').Append(groupNames[i]).Append(']').AppendLine();
                // Format joins properties with ';'; each becomes a line of its own, e.g. "a=1;b=2"
                // turns into two lines.
                sb.Append(ParameterText.Format(ParameterText.GetGroup(parameter, i)).Replace(';', '\n').Replace("\n", Environment.NewLine)).AppendLine();
            }
            try
            {
                File.WriteAllText(path, sb.ToString());
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Reads the groups of a *.P26s2 file into parameter (only the user group with userOnly);
        // parameter is unchanged when the file is not one.
        public static bool ReadParameterFile(string path, bool userOnly)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }

            // A copy of parameter collects the file's values, so an error anywhere leaves
            // parameter as it was.
            ParameterSet read = parameter;
            int group = -1;
            bool any = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names match in any case, e.g. "[user]" selects USER; an unknown
                    // section rejects the whole file.
                    group = Array.IndexOf(groupNames, line.Substring(1, line.Length - 2).ToUpperInvariant());
                    if (group < 0)
                        return false;
                    continue;
                }
                // Lines before any section, lines without a name before '=', and values that do
                // not fit the property all reject the file. Each line sets one property, so a file
                // may give only some of them.
                if (group < 0 || line.IndexOf('=') <= 0 || !ParameterText.SetGroup(ref read, group, line, false))
                    return false;
                // With userOnly, lines of other groups are still checked but do not count and are
                // not taken.
                any |= !userOnly || groupMasks[group] == PAR_USER;
            }
            // A file with no usable value line, such as an empty one, is rejected.
            if (!any)
                return false;
            if (userOnly)
                parameter.user = read.user;
            else
                parameter = read;
            return true;
        }

        #endregion

        #region values and commands

        public static bool ReadActualValues()
        {
            string data = Request("ACT");
            return data != null && ParameterText.Parse(data, ref actualValues, true);
        }

        public static bool ReadActualInternalValues()
        {
            string data = Request("INT");
            return data != null && ParameterText.Parse(data, ref actualInternalValues, true);
        }

        public static bool ReadLVZData()
        {
            string data = Request("LVZ");
            return data != null && ParameterText.Parse(data, ref lvzData, true);
        }

        // Reads the status bits and the key state.
        public static bool ReadStatus()
        {
            string data = Request("STATUS");
            if (data == null)
                return false;
            string[] parts = data.Split(' ');
            UInt64 status;
            Byte key;
            // The data must be exactly two numbers, e.g. "STATUS OK 5 0" gives status 5 and key
            // state 0; anything else leaves both unchanged.
            if (parts.Length != 2 || !UInt64.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out status)
                || !Byte.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
                return false;
            P26Status.status = status;
            KeyState = key;
            return true;
        }

        public static bool StartZero()
        {
            return Command("ZERO");
        }

        public static bool resetLVZZero()
        {
            return Command("LVZRESET");
        }

        public static bool restoreLVZ()
        {
            return Command("LVZRESTORE");
        }

        public static bool SetValveStateToOff(bool off)
        {
            return Command("VALVE " + (off ? "1" : "0"));
        }

        public static bool TeachPDiffSt(byte point)
        {
            return Command("TEACHP " + point);
        }

        public static bool TeachUOutSt(byte point, UInt32 value)
        {
            return Command("TEACHU " + point + " " + value);
        }

        public static bool TeachIOutSt(byte point, UInt32 value)
        {
            return Command("TEACHI " + point + " " + value);
        }

        public static bool TeachRtdSt(byte point)
        {
            return Command("TEACHRTD " + point);
        }

        // The device restarts (and leaves its bootloader if it holds a complete image).
        public static bool reset()
        {
            return Command("RESET");
        }

        /// <summary>
        /// E.g. bit 41 with PC_CommandUserBits.LVZ set in value gives true.
        /// </summary>
        public static bool BitIsSet_int64(int bit, UInt64 value)
        {
            return (value & (1UL << bit)) != 0;
        }

        #endregion

        #region firmware

        public static bool rebootInBootloader()
        {
            return Command("BOOT");
        }

        public static bool eraseFlash()
        {
            return Command("ERASE", EraseTimeoutMs);
        }

        // Sends the image in blocks, each acknowledged with its offset; shows the progress meanwhile.
        public static bool SendFirmware(byte[] data, string title, string warning, Point location)
        {
            // Cleared first, so updateComplete fails unless this send finishes.
            sentFirmware = null;
            fProgressBar bar = new fProgressBar(title, warning);
            bar.StartPosition = FormStartPosition.Manual;
            bar.Location = location;
            bar.Show();
            try
            {
                StringBuilder hex = new StringBuilder(FirmwareBlockSize * 2);
                // A 600-byte image goes out as blocks at offsets 0, 256 and 512 with 256, 256 and
                // 88 bytes, as two uppercase hex digits per byte.
                for (int offset = 0; offset < data.Length; offset += FirmwareBlockSize)
                {
                    int count = Math.Min(FirmwareBlockSize, data.Length - offset);
                    hex.Clear();
                    for (int i = 0; i < count; i++)
                        hex.Append(data[offset + i].ToString("X2"));
                    // The device must answer with the block's offset; any other answer or none
                    // stops the send with false.
                    if (Request("BLOCK " + offset + " " + hex) != offset.ToString(CultureInfo.InvariantCulture))
                        return false;
                    // Progress in percent of bytes sent, computed in long so large images do not
                    // overflow; for 600 bytes it shows 42, 85, 100.
                    bar.setProgress((int)((long)(offset + count) * 100 / data.Length));
                }
                sentFirmware = data;
                return true;
            }
            finally
            {
                // The progress window is closed on every way out, failure and exceptions included.
                bar.Close();
                bar.Dispose();
            }
        }

        // The device confirms that it holds the whole image just sent.
        public static bool updateComplete()
        {
            if (sentFirmware == null)
                return false;
            // Sends the length and the CRC-32 as eight uppercase hex digits of the image last sent
            // in full.
            return Command("COMPLETE " + sentFirmware.Length + " " + ParameterText.Crc32(sentFirmware).ToString("X8"));
        }

        // Compares the device's length and checksum of its image with data.
        public static bool verifyFlash(byte[] data)
        {
            // The answer data must be the length, a space and the CRC-32 as eight uppercase hex
            // digits, e.g. "600 " followed by the checksum.
            return Request("VERIFY") == data.Length + " " + ParameterText.Crc32(data).ToString("X8");
        }

        #endregion
    }
}
