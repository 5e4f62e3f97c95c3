/*
 * Entry point: runs the WinForms message loop on the main form fMain.
 */
using System;
using System.Windows.Forms;

namespace P26s2
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new fMain());
        }
    }
}
