// Stand-in for a KAL200 pressure calibrator on a serial port, as cls_Kal drives it.
// It reads commands on stdin (ended by "\r" or "\n") and answers on stdout, each answer ended by "\r";
// run.sh links it with socat to a pseudo-terminal /dev/ttyUSB<n>. It simulates the pressure moving to the
// set point, venting and zeroing over time, and logs each command with its answer.
// Modes MB hold, MS control to >PS (speed >PP in %), ME vent, MZ vent 2 s and take that as zero (>PZ, taken off IP).
// Usage: mono Kal200.exe <range> <logfile> [<port link to watch>]
// Mono's SerialPort.ReadExisting waits ReadTimeout and throws when nothing is pending, and find_Kals calls it
// right after Open: so when its port is first opened and nothing comes within 100 ms, it announces itself with its RV line.
// The log file is created once the port is watched, so a caller that waits for it opens the port only then.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Kal200
{
    public class Calibrator
    {
        const string Version = "KAL200 stand-in 1.0";
        const double RampTime = 2.0;    // s for the full range at >PP 100
        const double VentTau = 0.2;     // s time constant of venting
        const double ZeroTime = 2.0;    // s a zeroing (MZ) lasts
        const double HoldTime = 0.5;    // s at the set point before "pressure OK"
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly double range;
        readonly double tol;
        readonly Stopwatch clock = Stopwatch.StartNew();
        StreamWriter log;
        readonly Stream output = Console.OpenStandardOutput();
        string mode = "MB";
        double p, ps, pp = 100, pz;
        double last, zeroEnd, inTolSince = -1, lastRx = -1;

        public Calibrator(double range)
        {
            this.range = range;
            tol = Math.Abs(range) * 0.001;
        }

        static string F(double v)
        {
            return v.ToString("0.####", Inv);
        }

        void Update()
        {
            double t = clock.Elapsed.TotalSeconds;
            double dt = t - last;
            last = t;
            if (mode == "MS")
            {
                double step = Math.Abs(range) * pp / 100 / RampTime * dt;
                p = Math.Abs(ps - p) <= step ? ps : p + Math.Sign(ps - p) * step;
            }
            else if (mode == "ME" || mode == "MZ")
            {
                p *= Math.Exp(-dt / VentTau);
                if (Math.Abs(p) < tol / 100) p = 0;
                if (mode == "MZ" && t >= zeroEnd)
                {
                    pz = p;
                    mode = "MB";
                }
            }
            if (mode == "MS" && Math.Abs(p - ps) <= tol)
            {
                if (inTolSince < 0) inTolSince = t;
            }
            else inTolSince = -1;
        }

        // Places as KAL_Decode reads them: 0 pressure OK, 1 venting, 3 pressure built, 5 set point reached, 6 zeroing
        string Status()
        {
            char[] s = "00000000".ToCharArray();
            bool reached = inTolSince >= 0;
            if (reached && last - inTolSince >= HoldTime) s[0] = '1';
            if (mode == "ME") s[1] = '1';
            if (mode == "MS" && Math.Abs(p) > tol) s[3] = '1';
            if (reached) s[5] = '1';
            if (mode == "MZ") s[6] = '1';
            return new string(s);
        }

        public string Answer(string cmd)
        {
            Update();
            switch (cmd)
            {
                case "RV": return "RV " + Version;
                case "?PB": return "PB " + F(range);
                case "?ST": return "ST " + Status();
                case "IP": return "IP " + (p - pz).ToString("F4", Inv);
                case "MB":
                case "MS":
                case "ME":
                    mode = cmd;
                    inTolSince = -1;
                    Update();
                    return cmd;
                case "MZ":
                    mode = cmd;
                    zeroEnd = last + ZeroTime;
                    return cmd;
            }
            double v;
            if (cmd.Length < 5 || cmd[0] != '>' || cmd[3] != ' '
                || !double.TryParse(cmd.Substring(4), NumberStyles.Float, Inv, out v)) return "ER";
            switch (cmd.Substring(1, 2))
            {
                case "PS":
                    if (Math.Abs(v) > Math.Abs(range)) return "ER";
                    ps = v;
                    inTolSince = -1;
                    Update();
                    break;
                case "PP":
                    if (v < 0 || v > 100) return "ER";
                    pp = v;
                    break;
                case "PZ":
                    pz = v;
                    break;
                default:
                    return "ER";
            }
            return cmd.Substring(1, 3) + F(v);
        }

        void Send(string cmd, string answer)
        {
            byte[] b = Encoding.ASCII.GetBytes(answer + "\r");
            output.Write(b, 0, b.Length);
            output.Flush();
            log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", Inv) + " " + cmd + " -> " + answer);
        }

        public void Serve(Stream input)
        {
            var line = new StringBuilder();
            var buf = new byte[256];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                lock (this)
                {
                    lastRx = clock.Elapsed.TotalSeconds;
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)buf[i];
                        if (c != '\r' && c != '\n')
                        {
                            line.Append(c);
                        }
                        else if (line.Length > 0)
                        {
                            string cmd = line.ToString();
                            line.Clear();
                            Send(cmd, Answer(cmd));
                        }
                    }
                }
            }
        }

        [DllImport("libc")]
        static extern int inotify_init();

        [DllImport("libc")]
        static extern int inotify_add_watch(int fd, string path, uint mask);

        [DllImport("libc")]
        static extern IntPtr read(int fd, byte[] buf, IntPtr count);

        const uint IN_OPEN = 0x20;
        const uint IN_CLOSE = 0x18;
        int opens;
        double openedAt;
        Timer announce;

        // Counts the opens of the port; 100 ms after a first open, if nothing came since, sends the RV line
        public void WatchOpens(string port, EventWaitHandle watching)
        {
            int fd = inotify_init();
            bool watched = fd >= 0 && inotify_add_watch(fd, port, IN_OPEN | IN_CLOSE) >= 0;
            watching.Set();
            if (!watched)
            {
                Console.Error.WriteLine("cannot watch " + port + " for opens");
                return;
            }
            announce = new Timer(_ =>
            {
                lock (this)
                {
                    if (opens > 0 && lastRx < openedAt - 0.05) Send("(opened)", Answer("RV"));
                }
            });
            var buf = new byte[4096];
            int n;
            while ((n = (int)read(fd, buf, (IntPtr)buf.Length)) > 0)
            {
                lock (this)
                {
                    for (int i = 0; i + 16 <= n; i += 16 + BitConverter.ToInt32(buf, i + 12))
                    {
                        if ((BitConverter.ToUInt32(buf, i + 4) & IN_OPEN) != 0)
                        {
                            if (opens++ > 0) continue;
                            openedAt = clock.Elapsed.TotalSeconds;
                            announce.Change(100, Timeout.Infinite);
                        }
                        else if (opens > 0) opens--;
                    }
                }
            }
        }

        public static int Main(string[] args)
        {
            double range;
            if (args.Length < 2 || !double.TryParse(args[0], NumberStyles.Float, Inv, out range))
            {
                Console.Error.WriteLine("usage: mono Kal200.exe <range> <logfile> [<port link>]");
                return 2;
            }
            var kal = new Calibrator(range);
            var watching = new ManualResetEvent(args.Length < 3);
            if (args.Length > 2) new Thread(() => kal.WatchOpens(args[2], watching)) { IsBackground = true }.Start();
            watching.WaitOne();
            kal.log = new StreamWriter(args[1], true) { AutoFlush = true };
            kal.Serve(Console.OpenStandardInput());
            return 0;
        }
    }
}
