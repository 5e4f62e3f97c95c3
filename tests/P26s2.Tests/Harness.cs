using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace P26s2.Tests
{
    static class Repo
    {
        public static readonly string Root = FindRoot();

        /// <summary>
        /// Walks up from the output folder to the first folder holding "stubs". With no such
        /// folder, dir becomes null at the top and Path.Combine throws.
        /// </summary>
        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        // Starts a command under socat on a pseudo-terminal linked at the given port, as stubs/*/run.sh do.
        public static Process OnPty(string link, string command)
        {
            // A link left from an earlier run has to go first; otherwise WaitFor would return at
            // once, before socat has made the new one.
            if (File.Exists(link) || Directory.Exists(link)) File.Delete(link);
            // raw,echo=0 passes bytes through unchanged and does not echo the program's own writes
            // back to it.
            var psi = new ProcessStartInfo("socat", $"PTY,link={link},raw,echo=0 \"EXEC:{command}\"") { UseShellExecute = false };
            Process p = Process.Start(psi);
            WaitFor(link);
            return p;
        }

        // Waits up to 5 s for a file that a started program creates.
        public static void WaitFor(string path)
        {
            // 100 × 50 ms = 5 s. On timeout it returns silently, so a missing file only shows up
            // on first use.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
        }

        public static void Stop(Process p, string link)
        {
            if (p == null || p.HasExited) return;
            // TERM lets socat end on its own and remove its link.
            Process.Start("kill", "-TERM " + p.Id).WaitForExit();
            p.WaitForExit(5000);
            // Waits until the link is gone, so the next OnPty for the same port does not meet the
            // old link.
            for (int i = 0; i < 100 && File.Exists(link); i++) Thread.Sleep(50);
        }
    }

    // The transmitter stand-in of stubs/Transmitter on /dev/ttyACM0, with its values and state files.
    sealed class Transmitter : IDisposable
    {
        public const string Link = "/dev/ttyACM0";
        public readonly string ValuesFile = Path.GetTempFileName();
        public readonly string StateFile = Path.GetTempFileName();
        Process socat;

        public Transmitter(string values = "")
        {
            File.WriteAllText(ValuesFile, values);
            string exe = Path.Combine(Repo.Root, "stubs/Transmitter/bin/Debug/net48/Transmitter.exe");
            socat = Repo.OnPty(Link, "mono " + exe + " " + ValuesFile + " " + StateFile);
        }

        public void SetValues(string values) { File.WriteAllText(ValuesFile, values); }

        public string State { get { return File.ReadAllText(StateFile); } }

        public void Dispose()
        {
            Repo.Stop(socat, Link);
            Device.DeInit();
        }
    }

    // Answers the message boxes and dialogs that code on this thread opens, from a timer on the same thread:
    // a message box with OK, keeping its text; any other window but the main one through OnDialog, else cancelled.
    sealed class Dialogs : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        public Func<Form, bool> OnDialog;
        readonly Form main;
        /// <summary>
        /// A Windows Forms timer ticks on the thread that pumps messages, so it also fires inside a
        /// modal dialog's loop opened from this thread.
        /// </summary>
        readonly System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };

        public Dialogs(Form main = null)
        {
            this.main = main;
            closer.Tick += Answer;
            closer.Start();
        }

        void Answer(object sender, EventArgs e)
        {
            // Copied first, because setting DialogResult closes a modal form and changes OpenForms
            // during the loop.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == main || !f.Visible) continue;
                // A message box form is told apart from other dialogs by its private field
                // msgbox_text.
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(f));
                    f.DialogResult = DialogResult.OK;
                }
                else if (OnDialog == null || !OnDialog(f))
                {
                    f.DialogResult = DialogResult.Cancel;
                }
            }
        }

        public void Dispose()
        {
            closer.Stop();
        }
    }

    // fMain as Program starts it, with its private handlers and fields at hand; message boxes and
    // dialogs that its handlers open are answered by a timer on the same thread.
    sealed class Ui : IDisposable
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        public readonly fMain Form;
        readonly Dialogs dialogs;
        public List<string> Messages { get { return dialogs.Messages; } }
        public Func<Form, bool> OnDialog { set { dialogs.OnDialog = value; } }

        public Ui()
        {
            // a fresh program: no device data or ranges left from an earlier window
            Device.parameter = Device.device_parameter = new ParameterSet();
            Device.actualValues = new ActualValues();
            Device.actualInternalValues = new ActualInternalValues();
            Device.P26Status = new StatusValues();
            Device.lvzData = new LvzValues();
            Language.RangeD = double.NaN;
            Language.RangeRadMin = Language.RangeRadMax = float.NaN;
            Form = new fMain();
            dialogs = new Dialogs(Form);
            Form.Show();
            // Tests tick by hand through Tick; the real timer stays off so it never fires during
            // DoEvents.
            Get<System.Windows.Forms.Timer>("timer1").Enabled = false;
            // Lets the shown form handle its pending messages before the test goes on.
            Application.DoEvents();
        }

        // Answers the file dialog held in the given field of fMain as a user does: the file name typed into
        // its name box, then its open/save button (Mono's own FileDialog form; closing that form otherwise cancels).
        public void AnswerFile(string dialog, string fileName)
        {
            FileDialog d = Get<FileDialog>(dialog);
            // The dialog held in the field is the one answered, whichever form the timer passes
            // in.
            OnDialog = f =>
            {
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(d)).Text = fileName;
                ((Button)typeof(FileDialog).GetField("openSaveButton", Any).GetValue(d)).PerformClick();
                // True, so Dialogs does not cancel it as well.
                return true;
            };
        }

        public T Get<T>(string field) { return (T)typeof(fMain).GetField(field, Any).GetValue(Form); }

        public void Set(string field, object value) { typeof(fMain).GetField(field, Any).SetValue(Form, value); }

        // Calls a handler (sender and EventArgs where it takes them) or any other method of fMain.
        public object Call(string method, params object[] args)
        {
            // With arguments, the first method of that name is taken whatever its parameter count.
            // Without arguments, only one with 0 or 2 parameters is taken. If none matches, First
            // throws.
            MethodInfo m = typeof(fMain).GetMethods(Any).First(x => x.Name == method && (args.Length > 0 || x.GetParameters().Length == 0 || x.GetParameters().Length == 2));
            // A handler gets a null sender.
            if (args.Length == 0 && m.GetParameters().Length == 2) args = new object[] { null, EventArgs.Empty };
            try { return m.Invoke(Form, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        // One tick of the main timer, which connects, reads on connect and charts the values.
        public void Tick()
        {
            Call("timer1_Tick");
            // The handler may turn the timer back on.
            Get<System.Windows.Forms.Timer>("timer1").Enabled = false;
            Application.DoEvents();
        }

        public void Connect()
        {
            // Connecting then also reads the device.
            Get<CheckBox>("cbRefreshOnConnect").Checked = true;
            // Up to 10 ticks. Failing to connect is not reported here; only later assertions show
            // it.
            for (int i = 0; i < 10 && !Get<bool>("connectionActive"); i++) Tick();
        }

        public void Dispose()
        {
            dialogs.Dispose();
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
