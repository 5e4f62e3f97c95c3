using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace P26s2.Tests
{
    public class KalTests
    {
        const string Link = "/dev/ttyUSB0";

        // cls_Kal as a caller drives it (examples/KalExample): de-DE, as it reads decimal commas; timers set;
        // the static calibrator index back at 0, where find_Kals reads its answers; a wait that does not end
        // within a minute is cancelled (Abbruch), as a caller does.
        static void WithKal(Action<cls_Kal> test)
        {
            // Saved so the thread's culture is put back for the tests that follow.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var kal = new cls_Kal();
            kal.set_Timer();
            // Akt_Kal is static and would carry over from an earlier test.
            cls_Kal.Akt_Kal = 0;
            try
            {
                // A System.Threading timer fires once, after 60000 ms, on a pool thread; leaving
                // the using stops it.
                using (new Timer(_ => kal.Abbruch = true, null, 60000, Timeout.Infinite))
                    test(kal);
            }
            finally
            {
                // In finally, so the ports close even when an assertion fails.
                kal.Close_Kals();
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        // A calibrator on Link that answers every command with one line, ended by "\r" as a KAL200 does.
        internal static Process Answering(string line)
        {
            string script = Path.GetTempFileName();
            // The line goes inside single shell quotes and into printf's format, so it must hold
            // no ' or %. "\\r" reaches the script as \r, which printf sends as a carriage return.
            File.WriteAllText(script, "while read c; do printf '" + line + "\\r'; done\n");
            return Repo.OnPty(Link, "sh " + script);
        }

        // The stand-in creates its log once it watches its port for opens; find_Kals needs it to by then.
        static Process Kal200(string link, string range, string log)
        {
            File.Delete(log);
            Process p = Repo.OnPty(link, "mono " + Path.Combine(Repo.Root, "stubs/Kal200/bin/Debug/net48/Kal200.exe") + " " + range + " " + log + " " + link);
            Repo.WaitFor(log);
            return p;
        }

        // A calibrator takes the slot of its range: range 1 slot 0, range 10 slot 1.
        [Theory]
        [InlineData("10", 1, "5.5")]
        [InlineData("1", 0, "0.5")]
        public void FindsTheCalibratorSetsAPressureZeroesAndVents(string range, short slot, string soll)
        {
            string log = Path.GetTempFileName();
            Process kal200 = Kal200(Link, range, log);
            try
            {
                WithKal(kal =>
                {
                    // Count, then each port followed by a space.
                    Assert.Equal("1;" + Link + " ", kal.find_Kals());
                    Assert.Equal(slot, kal.Mess_Kal);
                    Assert.Equal(Link, kal.Kal_Pars[slot].Com_Name);
                    Assert.Equal(double.Parse(range), kal.Kal_Pars[slot].MessB);

                    Assert.Equal(slot, kal.select_Kal(kal.Mess_Kal, soll));
                    Assert.False(kal.Abbruch);
                    // For example, a set point of 5.5 gives "IP 5.5000…".
                    Assert.StartsWith("IP " + soll + "000", kal.Send_Kal_Befehl(slot, "IP"));
                    Assert.Equal(double.Parse(soll, CultureInfo.InvariantCulture), kal.Kal_Pars[slot].Druck);
                    Assert.True(kal.Nullieren());
                    Assert.True(kal.entlueften());
                });
            }
            finally
            {
                Repo.Stop(kal200, Link);
            }
            // Each log line holds its command from character 13 up to " -> ".
            string[] cmds = File.ReadAllLines(log).Select(l => l.Substring(13, l.IndexOf(" -> ") - 13)).ToArray();
            // Drops "(opened)" entries and a command repeated right after itself, such as ?ST
            // polled while waiting. The previous entry is taken from the full log.
            cmds = cmds.Where((c, i) => c != "(opened)" && (i == 0 || c != cmds[i - 1])).ToArray();
            Assert.Equal("RV, ?PB, MB, ?ST, >PP 100, >PS " + soll + ", MS, ?ST, IP, MZ, ?ST, >PZ 0, >PP 0, >PS 0, ME, ?ST", string.Join(", ", cmds));
        }

        // Calibrators of range 1 and 100 (slots 0 and 2): a set point of 50 vents the first and drives the second;
        // zeroing and venting wait for both.
        [Fact]
        public void TwoCalibratorsInTheirRangeSlotsAreDrivenTogether()
        {
            string log1 = Path.GetTempFileName(), log100 = Path.GetTempFileName();
            Process kal1 = Kal200(Link, "1", log1);
            Process kal100 = Kal200("/dev/ttyUSB1", "100", log100);
            try
            {
                WithKal(kal =>
                {
                    Assert.StartsWith("2;", kal.find_Kals());
                    Assert.Equal(0, kal.Mess_Kal);
                    Assert.Equal("/dev/ttyUSB1", kal.Kal_Pars[2].Com_Name);

                    // A set point of 50 selects slot 2, the range 100 calibrator.
                    Assert.Equal(2, kal.select_Kal(kal.Mess_Kal, "50"));
                    Assert.False(kal.Abbruch);
                    Assert.True(kal.Nullieren());
                    Assert.True(kal.entlueften());
                });
            }
            finally
            {
                Repo.Stop(kal1, Link);
                Repo.Stop(kal100, "/dev/ttyUSB1");
            }
            Assert.Contains(" MZ -> ", File.ReadAllText(log100));
            Assert.Contains(" ME -> ", File.ReadAllText(log1));
        }

        [Fact]
        public void FindsNoneWithoutACalibrator()
        {
            // Without a main form, every shown message box is answered, including the one
            // find_Kals opens.
            using (var dialogs = new Dialogs())
            {
                WithKal(kal =>
                {
                    Assert.Equal("", kal.find_Kals());
                    Assert.Equal(0, kal.Nr_of_Kals);
                    Assert.All(kal.Kal_Pars, p => Assert.Null(p.Com_Name));
                });
                Assert.Equal(new[] { "kein angeschlossenes Kal200 gefunden\n\rProgramm wird geschlossen" }, dialogs.Messages);
            }
        }

        // ?ST places: 0 pressure OK, 1 venting, 3 pressure built, 4 test, 5 set point, 6 zeroing
        // go to Chk_Str as venting, built, test, set point, zeroing, pressure OK; a short status keeps the flags.
        [Theory]
        [InlineData("ST 10000000", "000001")]
        [InlineData("ST 01000000", "100000")]
        [InlineData("ST 00111000", "011000")]
        [InlineData("ST 00000111", "000110")]
        [InlineData("ST 0100", "111111")]
        public void StatusAnswerSetsTheFlags(string answer, string flags)
        {
            Process peer = Answering(answer);
            try
            {
                WithKal(kal =>
                {
                    kal.Kal_Pars[0].Com_Name = Link;
                    kal.Nr_of_Kals = 1;
                    // Preset to all ones, so a status too short to read shows as an unchanged
                    // "111111".
                    cls_Kal.Chk_Str[0] = "111111".ToCharArray();
                    Assert.Equal(answer + "\r", kal.Send_Kal_Befehl(0, "?ST"));
                    Assert.Equal(answer.Substring(3) + "\r", kal.Kal_Pars[0].Status);
                    // For example, "ST 00111000" has places 3 and 4 set, giving built and test:
                    // "011000".
                    Assert.Equal(flags, new string(cls_Kal.Chk_Str[0]));
                    // Flag 3 is set exactly when the status was read.
                    Assert.Equal(flags != "111111", cls_Kal.Komm_State[3]);
                });
            }
            finally
            {
                Repo.Stop(peer, Link);
            }
        }

        // Values come with a decimal point and are read as with a comma, each with its new-value flag.
        [Theory]
        [InlineData("IP -0.0035", 2, -0.0035)]
        [InlineData("IV 4.25", 0, 4.25)]
        [InlineData("IA 20.125", 1, 20.125)]
        public void ValueAnswerIsReadWithItsDecimals(string answer, int flag, double value)
        {
            Process peer = Answering(answer);
            try
            {
                WithKal(kal =>
                {
                    kal.Kal_Pars[0].Com_Name = Link;
                    kal.Nr_of_Kals = 1;
                    kal.Send_Kal_Befehl(0, answer.Substring(0, 2));
                    cls_Kal.Kal_Parameter p = kal.Kal_Pars[0];
                    // Flag 2 is pressure (Druck), 0 voltage (Spanng), 1 current (Strom).
                    Assert.Equal(value, flag == 2 ? p.Druck : flag == 0 ? p.Spanng : p.Strom);
                    Assert.True(cls_Kal.Komm_State[flag]);
                    // No other Komm_State flag is set.
                    Assert.Equal(1, cls_Kal.Komm_State.Cast<bool>().Count(b => b));
                });
            }
            finally
            {
                Repo.Stop(peer, Link);
            }
        }
    }
}
