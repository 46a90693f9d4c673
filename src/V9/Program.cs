/*
 * Reads an optional first switch into Installer's shared InternalInstallation flag, then runs the
 * installer form. An exception escaping the form's message loop is logged to the event log and
 * shown in a message box before Main returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OBDAVIO.MyridasInstaller.V10;

namespace OBDAVIO.MyridasInstaller.V9
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] Switches)
        {
            if (Switches != null && Switches.Length > 0)
            {
                // Only an exact "/i" or "/I" sets the flag; any other first argument clears it,
                // and no arguments leave it unchanged.
                if (Switches[0] == "/i" || Switches[0] == "/I")
                {
                    Installer.InternalInstallation = true;
                }
                else
                {
                    Installer.InternalInstallation = false;
                }
            }
            
            Application.EnableVisualStyles();
            // Must run before any window is created, so it precedes Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                Application.Run(new frmInstaller());
            }
            catch (Exception ex)
            {
                // Inner message is left blank when absent or empty.
                Installer.WriteEventLogError(string.Format("Unhandled exception encountered: {0}{1} Inner Exception:{2}{1} Stack: {3}", ex.Message, Environment.NewLine, ex.InnerException == null || ex.InnerException.Message.Length == 0 ? "" : ex.InnerException.Message, ex.StackTrace));
                MessageBox.Show(string.Format("Unhandled exception encountered: {0}{1} Inner Exception:{2}{1} Stack: {3}", ex.Message, Environment.NewLine, ex.InnerException == null || ex.InnerException.Message.Length == 0 ? "" : ex.InnerException.Message, ex.StackTrace), "Unhandled Exception", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }
    }
}
