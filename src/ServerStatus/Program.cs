using System;
using System.Windows.Forms;

namespace ServerStatus
{
    /// <summary>
    /// Starts the status monitor. The form runs its own checks from its timers; closing it by the
    /// user only hides it to the tray, and the tray menu's Exit ends the run.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
