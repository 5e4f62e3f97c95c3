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
        // the static calibrator index back at 0, where find_Kals reads its answers.
        static void WithKal(Action<cls_Kal> test)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var kal = new cls_Kal();
            kal.set_Timer();
            cls_Kal.Akt_Kal = 0;
            try
            {
                test(kal);
            }
            finally
            {
                kal.Close_Kals();
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        // A calibrator on Link that answers every command with one line, ended by "\r" as a KAL200 does.
        internal static Process Answering(string line)
        {
            string script = Path.GetTempFileName();
            File.WriteAllText(script, "while read c; do printf '" + line + "\\r'; done\n");
            return Repo.OnPty(Link, "sh " + script);
        }

        [Fact]
        public void FindsTheCalibratorSetsAPressureZeroesAndVents()
        {
            string log = Path.GetTempFileName();
            Process kal200 = Repo.OnPty(Link, "mono " + Path.Combine(Repo.Root, "stubs/Kal200/bin/Debug/net48/Kal200.exe") + " 10 " + log + " " + Link);
            try
            {
                WithKal(kal =>
                {
                    Assert.Equal("1;" + Link + " ", kal.find_Kals());
                    Assert.Equal(1, kal.Mess_Kal);
                    Assert.Equal(Link, kal.Kal_Pars[1].Com_Name);
                    Assert.Equal(10.0, kal.Kal_Pars[1].MessB);

                    Assert.Equal(1, kal.select_Kal(kal.Mess_Kal, "5.5"));
                    Assert.False(kal.Abbruch);
                    Assert.StartsWith("IP 5.5000", kal.Send_Kal_Befehl(1, "IP"));
                    Assert.Equal(5.5, kal.Kal_Pars[1].Druck);
                    Assert.True(kal.Nullieren());
                    Assert.True(kal.entlueften());
                });
            }
            finally
            {
                Repo.Stop(kal200, Link);
            }
            string[] cmds = File.ReadAllLines(log).Select(l => l.Substring(13, l.IndexOf(" -> ") - 13)).ToArray();
            cmds = cmds.Where((c, i) => c != "(opened)" && (i == 0 || c != cmds[i - 1])).ToArray();
            Assert.Equal("RV, ?PB, MB, ?ST, >PP 100, >PS 5.5, MS, ?ST, IP, MZ, ?ST, >PZ 0, >PP 0, >PS 0, ME, ?ST", string.Join(", ", cmds));
        }

        [Fact]
        public void FindsNoneWithoutACalibrator()
        {
            WithKal(kal =>
            {
                Assert.Equal("0;", kal.find_Kals());
                Assert.Equal(0, kal.Nr_of_Kals);
                Assert.All(kal.Kal_Pars, p => Assert.Null(p.Com_Name));
            });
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
                    cls_Kal.Chk_Str[0] = "111111".ToCharArray();
                    Assert.Equal(answer + "\r", kal.Send_Kal_Befehl(0, "?ST"));
                    Assert.Equal(answer.Substring(3) + "\r", kal.Kal_Pars[0].Status);
                    Assert.Equal(flags, new string(cls_Kal.Chk_Str[0]));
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
                    Assert.Equal(value, flag == 2 ? p.Druck : flag == 0 ? p.Spanng : p.Strom);
                    Assert.True(cls_Kal.Komm_State[flag]);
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
