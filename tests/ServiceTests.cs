/*
 * Runs the background ApplicationThread against a configuration saved to disk. The saved
 * configuration holds one direct printer on a loopback port that writes each job to a file, and
 * TCP connects to that port show whether the printer is running. One test prints through it, and
 * the other sets the trial start back in the registry and expects no printer to start. xUnit runs
 * tests of one collection one after another, which these tests need because they share the config
 * file, the log and the registry key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Model;
using Model.Actions;
using Model.Queues;
using Xunit;

namespace Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private static int SaveDirectPrinterConfiguration(string destination)
        {
            var port = ConfigurationTests.FreePort();
            var configuration = new Configuration();
            configuration.VirtualPrinters.Add(new DirectPrinterQueue { IPAddress = System.Net.IPAddress.Loopback, PortNumber = port, Children = { new WriteFile { Destination = destination } } });
            // A large leftover .tmp file next to the config file is planted first, so the save has
            // to cope with stale temporary content.
            File.WriteAllText(Paths.ConfigFile + ".tmp", new string(' ', 10000) + "<left from a failed save />");
            configuration.Save(false);
            return port;
        }

        [Fact]
        public void ApplicationThreadRunsTheSavedPrintersUntilStopped()
        {
            var output = Path.Combine(TestData.Directory, "service");
            var port = SaveDirectPrinterConfiguration(Path.Combine(output, "job.prn"));

            var thread = new ApplicationThread();
            try
            {
                // Polls up to 50 times at 100 ms, about five seconds, until the saved printer
                // accepts connections.
                for (var i = 0; i < 50 && !IsListening(port); i++)
                    Thread.Sleep(100);
                ConfigurationTests.Send(port, "service job");
                Assert.Equal("service job", File.ReadAllText(ConfigurationTests.WaitForFile(output)));
            }
            finally
            {
                thread.Stop();
            }
            // Stop must have closed the printer's listener by the time it returns.
            Assert.False(IsListening(port));
        }

        [Fact]
        public void ApplicationThreadStartsNoPrinterOnceTheTrialHasRunOut()
        {
            var port = SaveDirectPrinterConfiguration(Path.Combine(TestData.Directory, "expired", "job.prn"));
            // A start 31 days back must already count as expired. The returned value is kept so
            // that the finally block can restore it.
            var trialStart = SetTrialStart(DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            try
            {
                Assert.False(new KeyCodeManager().IsTrialActive());
                var thread = new ApplicationThread();
                Thread.Sleep(1000);
                Assert.False(IsListening(port));
                thread.Stop();
            }
            finally
            {
                SetTrialStart(trialStart);
            }
            // The expected log line is read only after the registry value has been put back.
            Assert.Contains("Trial has expired, unable to start printers", File.ReadAllText(Paths.ServiceLogFile));
        }

        /// <summary>
        /// Returns the previous value. Passing null deletes the value, and DeleteValue with false
        /// does not throw when the value is absent. Writing under LocalMachine needs an elevated
        /// process.
        /// </summary>
        private static string SetTrialStart(string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Print Distributor"))
            {
                var previous = key.GetValue("TrialStart") as string;
                if (value != null)
                    key.SetValue("TrialStart", value);
                else
                    key.DeleteValue("TrialStart", false);
                return previous;
            }
        }

        /// <summary>
        /// A connect succeeds only while something accepts on the port. A refused connection throws
        /// SocketException, which is read as not listening.
        /// </summary>
        internal static bool IsListening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
