/*
 * Finds serially connected devices whose reply to "RV" contains "KAL", puts each into one of four
 * slots by its range value, and then drives them with text commands for the select_Kal, entlueften
 * and Nullieren sequences. Every command goes through Write_to_Kal, which points the shared static
 * Akt_Kal at the target slot, writes the command and calls read_Kal. read_Kal waits a short
 * WinForms timer interval while pumping messages, reads what the port holds and passes it to
 * KAL_Decode, which stores values and flags in Kal_Pars, Chk_Str and Komm_State. The higher-level
 * steps then poll with "?ST" until a wanted flag appears, a timer runs out or Abbruch is set.
 * set_Timer must run before any of this, and find_Kals before the slot-based methods, because it
 * fills Kal_Pars and Mess_Kal.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Collections;
using System.Threading;

namespace P26s2
{
    /// <summary>
    /// Much of the state is static, so every instance shares the timers, Akt_Kal, Chk_Str and
    /// Komm_State, while Kal_Pars and the four ports belong to one instance.
    /// </summary>
    public class cls_Kal
    {
        /// <summary>
        /// Positions inside each Chk_Str row; KAL_Decode maps characters of an ST reply onto them,
        /// and callers pass these numbers as B_Nummer, e.g. 0 for Entl, 1 for Druck, 4 for Null, 5
        /// for Druck_OK.
        /// </summary>
        private enum Chk_Bits : int
        {
            Entl = 0,
            Druck = 1,
            Test = 2,
            Soll = 3,
            Null = 4,
            Druck_OK = 5
        }
        /// <summary>
        /// Bit positions in Komm_State that KAL_Decode sets when a reply of the matching kind
        /// arrives; Send_Kal_Befehl clears all of them before each command.
        /// </summary>
        private enum Komm_Bits : int
        {
            new_U = 0,
            new_I = 1,
            new_P = 2,
            new_ST = 3,
            new_R = 4
        }
        private enum Kal_Bits : int
        {
            Druck_OK = 0,
            Entl = 1,
            Tast = 2,
            Druck = 3,
            Test = 4,
            Soll = 5,
            Null = 6,
            Teach = 7
        }
        /// <summary>
        /// Per-slot data: Com_Name stays null until find_Kals assigns a port, and Write_to_Kal and
        /// check_AllPModes skip slots whose Com_Name is null; Next_Cmd holds the last command
        /// written to the slot.
        /// </summary>
        public struct Kal_Parameter
        {
            public string Com_Name;
            public double MessB;
            public string Status;
            public double Druck;
            public double Spanng;
            public double Strom;
            public double Delta;
            public string Next_Cmd;
        }

        /// <summary>
        /// Indexed by range slot 0 to 3, not by discovery order, so two devices with the same range
        /// land in the same slot.
        /// </summary>
        public cls_Kal.Kal_Parameter[] Kal_Pars = new Kal_Parameter[4];
        /// <summary>
        /// Counts every device that answered in find_Kals, including one that landed in a slot
        /// already taken.
        /// </summary>
        public short Nr_of_Kals = 0;
        public string Last_Kal_Answer = "";
        /// <summary>
        /// Set by Close_Kals or by a timed-out select_Kal; every wait loop in the class checks it,
        /// and nothing in this class sets it back to false.
        /// </summary>
        public bool Abbruch = false;
        /// <summary>
        /// Holds the command history written by Write_to_Kal, which only overwrites rows that
        /// already exist.
        /// </summary>
        public ListBox test = new ListBox();
        /// <summary>
        /// Tells select_Kal whether to run entlueften before changing slots; entlueften clears it
        /// and select_Kal sets it again after a nonzero set pressure.
        /// </summary>
        public bool Not_Null = true;
        /// <summary>
        /// One row of six '0'/'1' characters per slot, indexed by Chk_Bits.
        /// </summary>
        public static char[][] Chk_Str = { new char[] { '0', '0', '0', '0', '0', '0' }, new char[] { '0', '0', '0', '0', '0', '0' }, new char[]  { '0', '0', '0', '0', '0', '0' }, new char[]      { '0', '0', '0', '0', '0', '0' }};
        public static System.Collections.BitArray Komm_State = new System.Collections.BitArray(6, false);
        public static short Akt_Kal = 0;    //Kal der gerade abgefragt/beschrieben wird
        public static short Kal_Idx = 0;    //Kal den die Messone hat, Anfang mit 0
        /// <summary>
        /// Each timer has a countdown and a done flag: a wait loop clears the flag, sets the count,
        /// starts the timer and spins until the tick handler sets the flag.
        /// </summary>
        public static bool T2_Flag = false;
        public static short T2_Cnt = 0;
        public static bool T3_Flag = false;
        public static short T3_Cnt = 0;
        public static bool T4_Flag = false;
        public static short T4_Cnt = 0;
        public static bool new_U_Value = false;
        public static bool new_I_Value = false;
        public static bool KAL_Aktiv = true;
        public static bool Timer_Aktiv = false;
        /// <summary>
        /// WinForms timers tick on the UI thread, so they only advance while a wait loop calls
        /// Application.DoEvents; the Thread.Sleep calls in entlueften hold them back.
        /// </summary>
        private static System.Windows.Forms.Timer timer4 = new System.Windows.Forms.Timer();
        private static System.Windows.Forms.Timer timer3 = new System.Windows.Forms.Timer();
        private static System.Windows.Forms.Timer timer2 = new System.Windows.Forms.Timer();
        /// <summary>
        /// ser1 serves slot 0 and also probes ports in find_Kals; ser2 to ser4 serve slots 1 to 3
        /// and are opened on first use by Write_to_Kal.
        /// </summary>
        private SerialPort ser1 = new SerialPort();
        private SerialPort ser2 = new SerialPort();
        private SerialPort ser3 = new SerialPort();
        private SerialPort ser4 = new SerialPort();
        /// <summary>
        /// Slot chosen by find_Kals as the measuring device, or -1 when none qualified;
        /// check_AllPModes returns false at once while it is negative.
        /// </summary>
        public short Mess_Kal;

        /// <summary>
        /// Each tick handler counts down once per tick and sets its flag on the tick after the
        /// count reaches zero, so a count of n waits n+1 intervals: T3_Cnt = 1 at 150 ms gives
        /// about 300 ms.
        /// </summary>
        public static void Timer3EventProcessor(Object myObject, EventArgs myEventArgs)
        {
            if (T3_Cnt <= 0)
            {
                T3_Cnt = 0;
                T3_Flag = true;
                timer3.Stop();
            }
            else
            {
                T3_Cnt--;
            }
        }
        public static void Timer4EventProcessor(Object myObject, EventArgs myEventArgs)
        {
            if (T4_Cnt <= 0)
            {
                T4_Cnt = 0;
                T4_Flag = true;
                timer4.Stop();
            }
            else
            {
                T4_Cnt--;
            }
        }
        public static void Timer2EventProcessor(Object myObject, EventArgs myEventArgs)
        {
            if (T2_Cnt <= 0)
            {
                T2_Cnt = 0;
                T2_Flag = true;
                timer2.Stop();
            }
            else
            {
                T2_Cnt--;
            }
        }
        /// <summary>
        /// Attaches the tick handlers and sets the intervals only once; until it has run no handler
        /// sets a flag, and the waits in read_Kal and elsewhere end only through Abbruch.
        /// </summary>
        public bool set_Timer()
        {
            if (!Timer_Aktiv)
            {
                timer4.Tick += new EventHandler(Timer4EventProcessor);
                timer3.Tick += new EventHandler(Timer3EventProcessor);
                timer2.Tick += new EventHandler(Timer2EventProcessor);
                timer4.Interval = 100;
                timer3.Interval = 150;
                timer2.Interval = 1000;
                Timer_Aktiv = true;
            }
            return Timer_Aktiv;
        }
        /// <summary>
        /// Sets all three done flags so any running wait ends, then detaches the handlers; the
        /// timers are not stopped and keep ticking without effect.
        /// </summary>
        public bool reset_Timer()
        {
            if (Timer_Aktiv)
            {
                T2_Flag = true;
                T3_Flag = true;
                T4_Flag = true;
                timer4.Tick -= new EventHandler(Timer4EventProcessor);
                timer3.Tick -= new EventHandler(Timer3EventProcessor);
                timer2.Tick -= new EventHandler(Timer2EventProcessor);
                Timer_Aktiv = false;
            }
            return Timer_Aktiv;
        }
        /// <summary>
        /// Probes every serial port on ser1: sends "RV", and only if the reply contains "KAL" asks
        /// "?PB" for the range value that picks the slot. Returns the count and the port names in
        /// slot order, e.g. "2;COM3 COM5 ", or an empty string when nothing answered.
        /// </summary>
        public string find_Kals()
        {
            string RES = "";
            string[] s = SerialPort.GetPortNames();
            double K1 = 0.0;
            string Kals = "";

            foreach (string xx in s)
            {
                RES = "";

                ser1.Close();    // Close connection
                ser1.PortName = xx.ToString();
                ser1.BaudRate = 9600;
                ser1.ReadTimeout = 1000;
                ser1.NewLine = "\n\r";
                ser1.Close();    // Close connection
                try
                {
                    if (!ser1.IsOpen)
                    {
                        ser1.Open();
                        // Discards whatever the port already buffered, so the next read holds only
                        // the RV reply.
                        RES = ser1.ReadExisting();
                        ser1.WriteLine("RV");       // Version vom KAL200 anfordern                
                        // read_Kal reads the port of slot Akt_Kal, so this reads ser1 only while
                        // Akt_Kal is 0, which holds because Akt_Kal starts at 0 and the code below
                        // resets it to 0.
                        RES = read_Kal();
                        if (RES.Contains("KAL"))
                        {
                            ser1.WriteLine("?PB");      // Status und Konfigbyte anfordern  
                            RES = read_Kal();
                            K1 = Convert.ToDouble(RES.Substring(RES.IndexOf(" ") + 1, RES.Length - (RES.IndexOf(" ") + 1)).Replace(".", ","));
                            // Bands by magnitude: up to 1.1 gives slot 0, up to 11 slot 1, up to
                            // 110 slot 2, up to 1100 slot 3, with the same bands for negatives;
                            // e.g. 10 or -10 gives slot 1. A value beyond ±1100 matches no band
                            // and leaves Kal_Idx as it was.
                            if ((K1 <= 1.1) && (K1 >= -1.1)) Kal_Idx = 0;
                            if (((K1 > 1.1) && (K1 <= 11)) || ((K1 < -1.1) && (K1 >= -11))) Kal_Idx = 1;
                            if (((K1 > 11) && (K1 <= 110)) || ((K1 < -11) && (K1 >= -110))) Kal_Idx = 2;
                            if (((K1 > 110) && (K1 <= 1100)) || ((K1 < -110) && (K1 >= -1100))) Kal_Idx = 3;
                            Kal_Pars[Kal_Idx].Com_Name = ser1.PortName;
                            Kal_Pars[Kal_Idx].MessB = K1;
                            Nr_of_Kals++;
                        }

                        RES = "";
                    }
                    ser1.Close();    // Close connection
                }
                catch (TimeoutException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            ser1.Close();    // Close connection (a port that timed out is still open)
            if (Nr_of_Kals == 0)
            {
                MessageBox.Show("kein angeschlossenes Kal200 gefunden\n\rProgramm wird geschlossen");
            }
            else
            {
                Kals = Nr_of_Kals.ToString() + ";";
                // Walks all four slots with Akt_Kal; Write_to_Kal saves and restores Akt_Kal, so
                // the loop counter is not disturbed.
                Mess_Kal = -1;
                Akt_Kal = 0;
                do
                {
                    if (Kal_Pars[Akt_Kal].Com_Name != null)
                    {
                        // Queries each found slot through its own port, which opens ser2 to ser4
                        // for the first time.
                        RES = Write_to_Kal(Akt_Kal, "?PB");
                        // With ',' as decimal separator, a range of 1 formats as "1,00" and 11 as
                        // "11,00", both containing "1,", while 110 gives "110,00", which does not;
                        // the last matching slot wins, and a lone device is always chosen.
                        if ((Kal_Pars[Akt_Kal].MessB.ToString("F2").Contains("1,")) || (Nr_of_Kals == 1))
                        {
                            Mess_Kal = Akt_Kal;                   // Kal auf dem gemessen wird
                        }
                        System.Console.WriteLine("KAL:" + Akt_Kal.ToString() + ";" + RES + ";" + Kal_Pars[Akt_Kal].Com_Name);
                        Kals += Kal_Pars[Akt_Kal].Com_Name + " ";
                    }
                    Akt_Kal++;

                } while (Akt_Kal < 4);
                Akt_Kal = 0;
            }
            return Kals;
        }
        /// <summary>
        /// Sets Abbruch first so any wait loop still running stops at its next check, then closes
        /// whichever ports are open.
        /// </summary>
        public bool Close_Kals()
        {
            Abbruch = true;
            if (ser1.IsOpen) ser1.Close();    // Close connection
            if (ser2.IsOpen) ser2.Close();    // Close connection
            if (ser3.IsOpen) ser3.Close();    // Close connection
            if (ser4.IsOpen) ser4.Close();    // Close connection
            return true;
        }
        /// <summary>
        /// Waits about 300 ms while pumping messages, then takes everything the slot's port has
        /// buffered; the reply is decoded before being returned unchanged.
        /// </summary>
        public string read_Kal()
        {
            string ERG = "";
            T3_Cnt = 1;
            T3_Flag = false;
            timer3.Start();

            while ((!T3_Flag) && (!Abbruch))
            {
                Application.DoEvents();
            }
            // Akt_Kal selects the port; a value outside 0 to 3 reads nothing and decodes an empty
            // string.
            switch (Akt_Kal)
            {
                case 0:
                    if (ser1.IsOpen) ERG = ser1.ReadExisting();
                    break;
                case 1:
                    if (ser2.IsOpen) ERG = ser2.ReadExisting();
                    break;
                case 2:
                    if (ser3.IsOpen) ERG = ser3.ReadExisting();
                    break;
                case 3:
                    if (ser4.IsOpen) ERG = ser4.ReadExisting();
                    break;
                default:
                    break;

            }
            KAL_Decode(ERG);
            return ERG;
        }
        /// <summary>
        /// Turns one raw reply into stored data for slot Akt_Kal by matching the keywords IP, IV,
        /// IA, PB and ST anywhere in the line; a line holding several keywords runs each matching
        /// branch.
        /// </summary>
        private void KAL_Decode(string indata)
        {
            char[] sstr = { '0', '0', '0', '0', '0', '0' };
            string ERG = "";
            string Val = "";

            // Keeps only the first line, through its '\r'; without a '\r' IndexOf gives -1 and the
            // line is empty, and lines of two characters or fewer are ignored.
            ERG = indata.Substring(0, indata.IndexOf("\r") + 1);
            Last_Kal_Answer = ERG;
            System.Console.WriteLine(ERG);
            if (ERG.Length > 2)
            {
                if (ERG.Contains("IP"))
                {
                    // The value is everything after the first space, including the trailing '\r';
                    // as in find_Kals, '.' becomes ',' before parsing.
                    Val = ERG.Substring(ERG.IndexOf(" ") + 1, ERG.Length - (ERG.IndexOf(" ") + 1));
                    Kal_Pars[Akt_Kal].Druck = Convert.ToDouble(Val.Replace(".", ","));
                    Komm_State.Set((int)Komm_Bits.new_P, true);
                }
                if (ERG.Contains("IV"))
                {
                    Val = ERG.Substring(ERG.IndexOf(" ") + 1, ERG.Length - (ERG.IndexOf(" ") + 1));
                    Kal_Pars[Akt_Kal].Spanng = Convert.ToDouble(Val.Replace(".", ","));
                    new_U_Value = true;
                    Komm_State.Set((int)Komm_Bits.new_U, true);
                }
                if (ERG.Contains("IA"))
                {
                    Val = ERG.Substring(ERG.IndexOf(" ") + 1, ERG.Length - (ERG.IndexOf(" ") + 1));
                    Kal_Pars[Akt_Kal].Strom = Convert.ToDouble(Val.Replace(".", ","));
                    new_I_Value = true;
                    Komm_State.Set((int)Komm_Bits.new_I, true);
                }
                // Only flags that a range reply arrived; the value is not stored here, MessB is
                // set by find_Kals.
                if (ERG.Contains("PB"))
                {
                    Val = ERG.Substring(ERG.IndexOf(" ") + 1, ERG.Length - (ERG.IndexOf(" ") + 1));
                    Komm_State.Set((int)Komm_Bits.new_R, true);  // Messbereich
                }
                if (ERG.Contains("ST"))
                {
                    Val = ERG.Substring(ERG.IndexOf(" ") + 1, ERG.Length - (ERG.IndexOf(" ") + 1));
                    string Status = Val;
                    Kal_Pars[Akt_Kal].Status = Status;
                    // Status characters map to Chk_Bits: position 0 to Druck_OK, 1 to Entl, 3 to
                    // Druck, 4 to Test, 5 to Soll, 6 to Null; position 2 is not read. Each reply
                    // builds a fresh all-'0' row that replaces the slot's row, so a flag falls
                    // back to '0' as soon as a status without it arrives.
                    if (Status.Length >= 6)
                    {
                        if (Status.Substring(3, 1) == "1") sstr[(int)Chk_Bits.Druck] = '1';    // Druck aufgebaut
                        if (Status.Substring(4, 1) == "1") sstr[(int)Chk_Bits.Test] = '1';     // test
                        if (Status.Substring(5, 1) == "1") sstr[(int)Chk_Bits.Soll] = '1';     // druck aufbauen
                        if (Status.Substring(1, 1) == "1") sstr[(int)Chk_Bits.Entl] = '1';     // entlueften
                        if (Status.Substring(6, 1) == "1") sstr[(int)Chk_Bits.Null] = '1';     // nullieren
                        if (Status.Substring(0, 1) == "1") sstr[(int)Chk_Bits.Druck_OK] = '1'; // Druck OK
                        Chk_Str[Akt_Kal] = sstr;
                        Komm_State.Set((int)Komm_Bits.new_ST, true);
                    }
                }
            }

        }

        /// <summary>
        /// Polls with "?ST" until position B_Nummer equals State on every slot that has a port, or
        /// only on Mess_Kal with a single device. There is no timeout: the loop ends only on
        /// success or Abbruch, and Akt_Kal is left at Mess_Kal.
        /// </summary>
        public bool check_AllPModes(short B_Nummer, char State)
        {
            bool erg = false;
            string res = "";
            Akt_Kal = Mess_Kal;
            while ((erg == false) && (!Abbruch) && (Akt_Kal >= 0))
            {
                if (Nr_of_Kals > 1)
                {
                    // Write_to_Kal skips slots without a port, so only found slots are actually
                    // queried.
                    for (short y = 0; y < 4; y++)
                    {
                        res = Write_to_Kal(y, "?ST");
                        System.Console.WriteLine(y.ToString() + ":" + res);
                        System.Windows.Forms.Application.DoEvents();
                    }
                }
                else
                {
                    res = Send_Kal_Befehl(Mess_Kal, "?ST");
                    System.Windows.Forms.Application.DoEvents();
                }
                // Assumes success, then any slot that disagrees resets it; each pass queries again
                // before checking.
                erg = true;
                if (Nr_of_Kals > 1)
                {
                    for (short x = 0; x < 4; x++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        if ((Kal_Pars[x].Com_Name != null) && (Chk_Str[x][B_Nummer] != State))
                        {
                            erg = false;
                        }
                    }
                }
                else
                {
                    if (Mess_Kal >= 0)
                    {
                        if (Chk_Str[Mess_Kal][B_Nummer] != State)
                        {
                            erg = false;
                        }
                    }
                }
            }
            return erg;
        }
        /// <summary>
        /// Picks the slot for the set pressure with the same bands as find_Kals, switches the
        /// devices to it and waits for Druck_OK. Returns the chosen slot, or 4 when the pressure
        /// lies beyond ±1100, in which case nothing is sent; with one device the bands are ignored
        /// and Mess_Kal is used.
        /// </summary>
        public short select_Kal(short Act_Kal, string Solldruck)
        {
            string res = "";
            bool erg = false;
            double Soll;
            short Set_Kal = 4;
            string PP = ">PP 100";
            // E.g. "25.5" becomes 25,5 and lands in slot 2 when more than one device is known.
            Soll = Convert.ToDouble(Solldruck.Replace(".", ","));
            if (Nr_of_Kals > 1)
            {
                if ((Soll <= 1.1) && (Soll >= -1.1)) Set_Kal = 0;
                if (((Soll > 1.1) && (Soll <= 11)) || ((Soll < -1.1) && (Soll >= -11))) Set_Kal = 1;
                if (((Soll > 11) && (Soll <= 110)) || ((Soll < -11) && (Soll >= -110))) Set_Kal = 2;
                if (((Soll > 110) && (Soll <= 1100)) || ((Soll < -110) && (Soll >= -1100))) Set_Kal = 3;
            }
            else Set_Kal = Mess_Kal;
            if (Set_Kal < 4)
            {
                // Only a change of slot triggers venting, and only while Not_Null is set; after
                // entlueften it waits about 2 s (T2_Cnt = 1 at 1000 ms).
                if (Act_Kal != Set_Kal)
                {
                    if (Not_Null == true)
                    {
                        entlueften();
                        T2_Cnt = 1;
                        timer2.Interval = 1000;
                        T2_Flag = false;
                        timer2.Start();
                        while ((!T2_Flag) && (!Abbruch))
                        {
                            Application.DoEvents();
                        }
                    }
                }
                // Assigns the parameter copy only; the caller's value stays unchanged.
                Act_Kal = Set_Kal;
                if (Nr_of_Kals > 1)
                {
                    // Sends "MB" to every found slot, then waits without timeout until the Druck
                    // flag is '0' everywhere before the new targets are written.
                    for (short x = 0; x < 4; x++)
                    {
                        Write_to_Kal(x, "MB");
                        System.Console.WriteLine(x.ToString() + ":MB");
                    }
                }
                else Write_to_Kal(Set_Kal, "MB");
                erg = check_AllPModes(1, '0');
                res = Write_to_Kal(Set_Kal, PP);
                // The set pressure is written with '.' as separator, e.g. 25,5 becomes ">PS 25.5".
                res = Write_to_Kal(Set_Kal, ">PS " + Convert.ToString(Soll).Replace(',', '.'));
                // T2_Cnt = 0 ends the wait on the first tick, about 1 s.
                T2_Cnt = 0;
                T2_Flag = false;
                timer2.Start();
                while ((!T2_Flag) && (!Abbruch))
                {
                    Application.DoEvents();
                }
            }
            else return Set_Kal;    // kein Kal fuer diesen Solldruck
            if (Soll != 0) Not_Null = true;
            res = Write_to_Kal(Set_Kal, "MS");
            // After "MS", waits up to about 11 s (T2_Cnt = 10 at 1000 ms) for Druck_OK on the
            // chosen slot; each check_PMode call polls for up to about 1.1 s itself.
            T2_Cnt = 10;
            T2_Flag = false;
            timer2.Start();
            erg = false;
            while ((!T2_Flag) && (erg == false) && (!Abbruch))
            {
                erg = check_PMode(5, '1', Set_Kal);
                Application.DoEvents();
            }
            // A timeout sets Abbruch, which stops this and every later wait loop in the class.
            if (T2_Flag) Abbruch = true;
            return Set_Kal;
        }
        /// <summary>
        /// Same check as check_AllPModes for one slot, but bounded: T4_Cnt = 10 at 100 ms gives up
        /// after about 1.1 s and returns false.
        /// </summary>
        public bool check_PMode(short B_Nummer, char State, short KAL_Idx)
        {
            bool erg = false;

            T4_Cnt = 10;
            T4_Flag = false;
            timer4.Start();
            while ((erg == false) && (!T4_Flag) && (!Abbruch))
            {
                Write_to_Kal(KAL_Idx, "?ST");
                Application.DoEvents();
                erg = true;
                Application.DoEvents();
                if (Chk_Str[KAL_Idx][B_Nummer] != State)
                {
                    erg = false;
                }
            }
            return erg;
        }
        /// <summary>
        /// Sends "MZ", then waits without timeout first for the Null flag to become '1' on all
        /// found slots and then for it to return to '0'; only the second result is returned.
        /// </summary>
        public bool Nullieren()
        {
            bool erg = false;
            string res = "";
            // Send_Kal_Befehl passes every index below 4, and Write_to_Kal drops slots without a
            // port.
            if (Nr_of_Kals > 1)
            {
                for (short y = 0; y < 4; y++)
                {
                    res = Send_Kal_Befehl(y, "MZ");
                    System.Console.WriteLine(y.ToString() + ",MZ:" + res);
                }
                erg = check_AllPModes(4, '1');
                erg = check_AllPModes(4, '0');
            }
            else
            {
                res = Send_Kal_Befehl(Mess_Kal, "MZ");
                erg = check_AllPModes(4, '1');
                erg = check_AllPModes(4, '0');
            }
            return erg;
        }
        /// <summary>
        /// Sends ME and the zero values for PS, PP and PZ to every found slot, highest slot first,
        /// or in the reverse command order to a single device, then waits without timeout until the
        /// Entl flag is '1' everywhere and clears Not_Null.
        /// </summary>
        public bool entlueften()
        {
            string res = "";
            bool erg = false;

            if (Nr_of_Kals > 1)
            {
                for (short s = 3; s >= 0; s--)
                {
                    Thread.Sleep(10);
                    res = Write_to_Kal(s, "ME");
                    // Slots above Mess_Kal get a 500 ms pause after "ME"; Thread.Sleep blocks the
                    // UI thread, so no timer ticks or UI updates happen meanwhile.
                    if (s > Mess_Kal)
                    {
                        Thread.Sleep(500);
                    }
                }
                for (short s = 3; s >= 0; s--)
                {
                    Thread.Sleep(10);
                    res = Write_to_Kal(s, ">PS 0");
                }
                for (short s = 3; s >= 0; s--)
                {
                    Thread.Sleep(10);
                    res = Write_to_Kal(s, ">PP 0");
                }
                for (short s = 3; s >= 0; s--)
                {
                    Thread.Sleep(10);
                    res = Write_to_Kal(s, ">PZ 0");
                }
            }
            else
            {
                Write_to_Kal(Mess_Kal, ">PZ 0");
                Thread.Sleep(10);
                Write_to_Kal(Mess_Kal, ">PP 0");
                Thread.Sleep(10);
                Write_to_Kal(Mess_Kal, ">PS 0");
                Thread.Sleep(10);
                res = Write_to_Kal(Mess_Kal, "ME");
            }
            erg = check_AllPModes(0, '1');
            Not_Null = false;
            return erg;
        }
        /// <summary>
        /// Clears Komm_State, so afterwards it shows only the reply kinds that arrived for this
        /// command, and returns Last_Kal_Answer; when nothing was written, an earlier command's
        /// answer comes back.
        /// </summary>
        public string Send_Kal_Befehl(short Act_Kal, string Befehl)
        {
            Komm_State.SetAll(false);
            // Indices below 4 always pass; higher ones only when exactly one device is known.
            if ((Act_Kal < 4) || (Nr_of_Kals == 1)) Write_to_Kal(Act_Kal, Befehl);
            return Last_Kal_Answer;

        }
        /// <summary>
        /// Temporarily points Akt_Kal at the target slot so read_Kal reads its port and KAL_Decode
        /// stores into its Kal_Pars entry, then restores the previous value. Negative indices and
        /// slots without a port send nothing and return an empty string.
        /// </summary>
        private string Write_to_Kal(short Act_Kal, string Befehl)
        {
            string erg = "";
            short KK = Akt_Kal;
            Akt_Kal = Act_Kal;
            if ((Act_Kal >= 0) && (Kal_Pars[Act_Kal].Com_Name != null))
            {
                // With more than 14 rows, a command that differs from the slot's previous one is
                // pushed into a history at rows Act_Kal+3, +6, +9 and +12, newest first; for slot
                // 3 the deepest row is 15, which the count check ensures exists.
                if ((test.Items.Count > (14)) && (Befehl != Kal_Pars[Act_Kal].Next_Cmd))
                {
                    test.Items[Act_Kal + 12] = test.Items[Act_Kal + 9];
                    test.Items[Act_Kal + 9] = test.Items[Act_Kal + 6];
                    test.Items[Act_Kal + 6] = test.Items[Act_Kal + 3];
                    test.Items[Act_Kal + 3] = Act_Kal.ToString() + "," + Befehl;
                }
                Kal_Pars[Act_Kal].Next_Cmd = Befehl;

                // Ports are opened on first use with the name from find_Kals; ser1 keeps the baud
                // rate, read timeout and "\n\r" line ending set there, while ser2 to ser4 only get
                // a port name here.
                switch (Act_Kal)
                {
                    case 0:
                        if (!ser1.IsOpen)
                        {
                            ser1.PortName = Kal_Pars[Act_Kal].Com_Name;
                            ser1.Open();    // Open connection
                        }
                        ser1.WriteLine(Befehl);
                        // Only slot 0 refreshes its newest history row after writing, and only
                        // when the list has more than 10 rows.
                        if (test.Items.Count > (10)) test.Items[Act_Kal + 3] = Act_Kal.ToString() + "," + Befehl;
                        erg = read_Kal();
                        break;
                    case 1:
                        if (!ser2.IsOpen)
                        {
                            ser2.PortName = Kal_Pars[Act_Kal].Com_Name;
                            ser2.Open();    // Open connection
                        }
                        ser2.WriteLine(Befehl);
                        erg = read_Kal();
                        break;
                    case 2:
                        if (!ser3.IsOpen)
                        {
                            ser3.PortName = Kal_Pars[Act_Kal].Com_Name;
                            ser3.Open();    // Open connection
                        }
                        ser3.WriteLine(Befehl);
                        erg = read_Kal();
                        break;
                    case 3:
                        if (!ser4.IsOpen)
                        {
                            ser4.PortName = Kal_Pars[Act_Kal].Com_Name;
                            ser4.Open();    // Open connection
                        }
                        ser4.WriteLine(Befehl);
                        erg = read_Kal();
                        break;
                    default:
                        erg = "";
                        break;

                }
            }
            // Restoring Akt_Kal lets callers such as find_Kals use it as a loop counter across
            // calls.
            Akt_Kal = KK;
            return erg;
        }
    }
}
