/*
 * Runs a tray-only foreground process unless the Windows service is installed, and allows one
 * instance at a time through a global named mutex. It keeps a notify icon and an ApplicationThread
 * alive while a hidden form's message loop runs, then stops the thread once that loop ends.
 */
using System;
using System.Windows.Forms;

using Model;
using System.Threading;

namespace ForegroundService
{
    public static class ForegroundProgram
    {
        [STAThread]
        static void Main()
        {
            try
            {
                if (WindowsServiceInstaller.IsServiceInstalled()) { return; }

                bool canOpen;

                // The mutex is held until this using block ends, so a second launch gets canOpen
                // false.
                using (Mutex mutex = new Mutex(true, "Global\\com.alrinix.printdistributorng.foreground-service", out canOpen))
                {
                    if (!canOpen) { throw new ApplicationException(String.Format("An instance of the {0} Foreground Service is already running.", "Print Distributor")); }

                    using (var notifyIcon = new ServiceNotifyIcon())
                    {
                        // Application.Exit ends the Application.Run loop below, so shutdown then
                        // reaches applicationThread.Stop.
                        ApplicationThread applicationThread = new ApplicationThread() { OnStopAction = () => { Application.Exit(); } };

                        Application.Run(CreateHiddenForm());

                        applicationThread.Stop();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                // Other failures, including the duplicate-instance exception, appear in a warning
                // box, while access errors were dropped silently above.
                MessageBox.Show(ex.Message, "Print Distributor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static Form CreateHiddenForm()
        {
            // Placing the window at -400,-400 keeps it off screen until the Shown handler hides
            // it.
            Form hiddenForm = new Form() { ShowInTaskbar = false, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.Manual, Left = -400, Top = -400 };
            hiddenForm.Shown += delegate(object sender, EventArgs args)
            {
                hiddenForm.WindowState = FormWindowState.Minimized;
                hiddenForm.Visible = false;
                hiddenForm.Hide();
            };
            return hiddenForm;
        }
    }
}
