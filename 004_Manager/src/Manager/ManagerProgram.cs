/*
 * Starts the Manager's Windows Forms UI. It adds a log file target, loads the configuration into
 * the static Configuration property that the windows read and replace, and builds the main window,
 * whose log pane becomes a second log target. A background thread listens on a named pipe and
 * passes what arrives to that same pane, one message at a time. With --install-service on the
 * command line, the install command runs once the window is first shown.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Manager.UI;
using Model;
using Model.Logging;

namespace Manager
{
    public static class ManagerProgram
    {
        public static Configuration Configuration { get; set; }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The file target is added before Configuration.Load, so anything logged while loading
            // has somewhere to go.
            Logger.AddTarget(new FileLogger(Paths.ConsoleLogFile));
            Configuration = Configuration.Load();

            var mainWindow = new MainWindow();
            Logger.AddTarget(mainWindow.LogTextBox);
            // IsBackground is set because the listener loops forever; without it, that thread
            // would keep the process alive after the window closes.
            new Thread(() => ReceiveServiceLog(mainWindow.LogTextBox)) { IsBackground = true, Name = "Service log" }.Start();
            if (args.Contains("--install-service"))
                mainWindow.Shown += (sender, eventArgs) => UICommand.InstallService(mainWindow);
            Application.Run(mainWindow);
        }

        /// <summary>Shows in the log pane what the service's PipeLogger sends.</summary>
        private static void ReceiveServiceLog(ILogTarget logTarget)
        {
            var buffer = new byte[65536];
            while (true)
            {
                try
                {
                    // A new pipe instance is made for each connection. When the client
                    // disconnects, Read returns 0, the pipe is disposed, and the outer loop waits
                    // for the next client.
                    using (var pipe = new NamedPipeServerStream("com.printdistributor.com.logging", PipeDirection.In))
                    {
                        pipe.WaitForConnection();
                        int read;
                        // The lookahead splits just before each date-time followed by " [" without
                        // consuming it, so every piece keeps its stamp. Where drops the empty
                        // piece that comes before the first stamp.
                        while ((read = pipe.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // messages written close together can arrive as one: each starts with its time stamp
                            foreach (var message in Regex.Split(Encoding.UTF8.GetString(buffer, 0, read), @"(?=\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \[)").Where(m => m.Length > 0))
                                logTarget.LogMessage(message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure is traced and retried a second later, so the listener thread
                    // never ends.
                    Logger.LogTrace("Service log pipe: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
