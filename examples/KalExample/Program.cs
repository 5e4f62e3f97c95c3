// Example: drive the KAL200 calibrators through cls_Kal.
// Usage: mono KalExample.exe [<set pressure>]   (default 5, in the calibrator's unit)
// cls_Kal makes a ListBox and waits on WinForms timers, so it needs a display (xvfb-run -a); ports on
// pseudo-terminals (stubs/Kal200/run.sh) open under Mono with LD_PRELOAD=stubs/ptyfix/libptyfix.so.
using System;
using System.Globalization;
using System.Threading;
using P26s2;

namespace KalExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            // cls_Kal reads numbers with a decimal comma, as under the program's German culture
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            string soll = args.Length > 0 ? args[0] : "5";
            var kal = new cls_Kal();
            kal.set_Timer();
            string found = kal.find_Kals();
            Console.WriteLine("find_Kals: " + found + " (" + kal.Nr_of_Kals + " found)");
            // Every exit path undoes set_Timer with reset_Timer; after calibrators were found,
            // Close_Kals comes first.
            if (kal.Nr_of_Kals == 0)
            {
                Console.WriteLine("no calibrator");
                kal.reset_Timer();
                return 1;
            }
            for (int i = 0; i < kal.Kal_Pars.Length; i++)
            {
                if (kal.Kal_Pars[i].Com_Name != null) Console.WriteLine("KAL " + i + ": " + kal.Kal_Pars[i].Com_Name + ", range " + kal.Kal_Pars[i].MessB);
            }
            Console.WriteLine("measuring calibrator: " + kal.Mess_Kal);

            // select_Kal returns a calibrator index; anything at or beyond Kal_Pars.Length means
            // no calibrator covers this set point, so it must not be used to index Kal_Pars.
            short set = kal.select_Kal(kal.Mess_Kal, soll);
            if (set >= kal.Kal_Pars.Length)
            {
                Console.WriteLine("select_Kal(" + soll + ") -> " + set + ", no calibrator for this set point");
                kal.Close_Kals();
                kal.reset_Timer();
                return 1;
            }
            // Abbruch is read right after select_Kal, before the commands below, and alone decides
            // the exit code.
            bool reached = !kal.Abbruch;
            Console.WriteLine("select_Kal(" + soll + ") -> " + set + ", status " + kal.Kal_Pars[set].Status?.Trim() + (reached ? "" : ", set point not reached"));
            kal.Send_Kal_Befehl(set, "IP");
            Console.WriteLine("pressure: " + kal.Kal_Pars[set].Druck);

            Console.WriteLine("Nullieren: " + kal.Nullieren());
            Console.WriteLine("entlueften: " + kal.entlueften());
            kal.Send_Kal_Befehl(set, "IP");
            Console.WriteLine("pressure: " + kal.Kal_Pars[set].Druck + ", status " + kal.Send_Kal_Befehl(set, "?ST").Trim());

            kal.Close_Kals();
            kal.reset_Timer();
            // Exit code 0 only when the set point was reached; no calibrator or no matching range
            // also gives 1.
            return reached ? 0 : 1;
        }
    }
}
