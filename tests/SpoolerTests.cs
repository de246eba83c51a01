/*
 * Checks printing through the real Windows spooler. The spooltool process from the test's output
 * folder adds, pauses and resumes printers, prints files and lists printers, ports and jobs as
 * text that the tests search. Standard virtual printers get their own TCP/IP port and printer, and
 * their StandardQueue listens on that port number. The action tests build a job Context by hand
 * and check where reprints land, how failover and load balancing skip paused or busy printers, and
 * what Ghostscript writes. Tests share the Spooler collection, so xUnit runs them one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Model;
using Model.Actions;
using Model.Queues;
using Model.Transactions;
using Model.Triggers;
using Xunit;

namespace Tests
{
    [Collection("Spooler")]
    public class SpoolerTests
    {
        /// <summary>
        /// Wraps each argument in double quotes so names with spaces stay one argument. Standard
        /// output is read to the end before WaitForExit, so a child that fills the pipe cannot
        /// block both processes.
        /// </summary>
        internal static string SpoolTool(params string[] args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spooltool"),
                string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static string Log()
        {
            // ReadWrite sharing lets the log be read while the service still writes it.
            // OpenOrCreate turns a missing log into an empty string.
            using (var log = new StreamReader(File.Open(Paths.ServiceLogFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                return log.ReadToEnd();
        }

        /// <summary>
        /// Builds the context a spooled job would give: a name, a user and a page count, each with
        /// an alias, plus _stream holding the job's bytes. The reprint test expects exactly those
        /// bytes in the spooled file.
        /// </summary>
        private static Context Job(string data, string user = "carol")
        {
            var context = new Context();
            context.SetValue("DocumentName", "DN", "Invoice");
            context.SetValue("UserName", "UN", user);
            context.SetValue("TotalPages", "TP", 2);
            context.SetValue("_stream", new MemoryStream(Encoding.ASCII.GetBytes(data)));
            return context;
        }

        /// <summary>
        /// The port has to exist before a printer can be created on it. The returned queue uses the
        /// same name and number, so it listens where that printer sends.
        /// </summary>
        private static StandardQueue StandardPrinter(string name)
        {
            var portNumber = ConfigurationTests.FreePort();
            var portName = "com.printdistributor.port_" + portNumber;
            new TcpipPortCreator { PortName = portName, PortNumber = portNumber }.Do();
            new PrinterCreator { PrinterName = name, PrinterDriver = "Microsoft PS Class Driver", PortName = portName }.Do();
            return new StandardQueue { PortName = portName, PortNumber = portNumber };
        }

        [Fact]
        public void StandardVirtualPrinterRunsAJobPrintedToItsPrinter()
        {
            var output = Path.Combine(TestData.Directory, "standard");
            var queue = StandardPrinter("Accounts");
            queue.Children.Add(new Accumulate { Children = { new FileSizeTrigger { Size = 20 }, new ActionGroup { Children = {
                new WriteFile { Destination = Path.Combine(output, "?? DocumentName ??-?? UserName ??-?? TotalPages ??.prn") } } } } });
            var configuration = new Configuration { VirtualPrinters = { queue } };
            Assert.Equal(new[] { "Accounts" }, queue.PrinterNames);

            configuration.StartAll(new SemaphoreSlim(1));
            try
            {
                var file = Path.Combine(TestData.Directory, "job.ps");
                File.WriteAllText(file, "%!PS-Adobe-3.0 accounts job");
                // The -d, -u and -p options set the document, user and page count. WriteFile's
                // template turns these into the file name checked below.
                SpoolTool("print", "Accounts", file, "-d", "Quarterly", "-u", "bob", "-p", "3");
                var written = ConfigurationTests.WaitForFile(output);
                Assert.Equal("Quarterly-bob-3.prn", Path.GetFileName(written));
                Assert.Equal("%!PS-Adobe-3.0 accounts job", File.ReadAllText(written));
            }
            finally
            {
                configuration.StopAll();
            }

            ((IQueue)queue).Delete();
            Assert.Empty(queue.PrinterNames);
            Assert.DoesNotContain(SafePrinter.EnumPorts(), port => port.Name == queue.PortName);
        }

        [Fact]
        public void StandardVirtualPrinterListensAgainAfterAClientResetsItsConnection()
        {
            var portNumber = ConfigurationTests.FreePort();
            var portName = "com.printdistributor.port_" + portNumber;
            // the spooler sends to a port where nothing listens, so its job stays printing while the test's client takes its place
            new TcpipPortCreator { PortName = portName, PortNumber = ConfigurationTests.FreePort() }.Do();
            new PrinterCreator { PrinterName = "Dispatch", PrinterDriver = "Microsoft PS Class Driver", PortName = portName }.Do();
            var configuration = new Configuration { VirtualPrinters = { new StandardQueue { PortName = portName, PortNumber = portNumber } } };
            var file = Path.Combine(TestData.Directory, "dispatch.ps");
            File.WriteAllText(file, "%!PS-Adobe-3.0 dispatch job");
            using (var spooler = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spooltool"), $"print Dispatch \"{file}\"") { UseShellExecute = false }))
            {
                // Waits up to five seconds for the job listing to show the status the following
                // steps rely on.
                for (var i = 0; i < 50 && !SpoolTool("jobs", "Dispatch").Contains("status=0x10"); i++)
                    Thread.Sleep(100);
                configuration.StartAll(new SemaphoreSlim(1));
                // The client takes the spooler's place, sends three bytes and then resets the
                // connection. The queue's read is expected to log that as an exception.
                using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    client.Connect("127.0.0.1", portNumber);
                    client.Send(new byte[] { 1, 2, 3 });
                    client.LingerState = new LingerOption(true, 0); // closing resets the connection
                }
                for (var i = 0; i < 100 && !Log().Contains("Exception in StandardQueue:Read"); i++)
                    Thread.Sleep(100);
                var listening = false;
                // The loop condition is tested before each sleep, so this gives at most 50 checks
                // about 100 ms apart.
                for (var i = 0; i < 50 && !listening; i++, Thread.Sleep(100))
                    listening = ServiceTests.IsListening(portNumber);
                // StopAll runs on a task with a 20 second limit, so a hung stop fails the
                // assertion instead of blocking the run. The spooler process is killed before the
                // asserts so that it is cleaned up either way.
                var stopped = Task.Run(() => configuration.StopAll()).Wait(20000);
                spooler.Kill();
                Assert.True(listening);
                Assert.True(stopped);
            }
        }

        [Fact]
        public void RestoreBringsBackTheBackedUpStandardPrinter()
        {
            var queue = StandardPrinter("Payroll");
            var backup = Path.Combine(TestData.Directory, "backup.zip");
            // The log is held open for writing, as a running service would hold it, while the
            // backup is taken.
            using (File.Open(Paths.ServiceLogFile, FileMode.Append, FileAccess.Write, FileShare.Read)) // as the running service holds it
                BackupHelper.Backup(backup, new Configuration { VirtualPrinters = { queue } }, true);
            ((IQueue)queue).Delete();

            // Restoring into an empty configuration must recreate the deleted printer with its
            // port and driver and give back one StandardQueue.
            var restored = BackupHelper.Restore(backup, new Configuration(), new Manager.UI.SelectAlternateDriverFormPresenter(null));

            Assert.Contains($"Payroll\tport={queue.PortName}\tdriver=Microsoft PS Class Driver", SpoolTool("printers"));
            Assert.Contains(queue.PortName, SpoolTool("ports"));
            Assert.Equal(new[] { "Payroll" }, ((StandardQueue)restored.VirtualPrinters.Single()).PrinterNames);
        }

        [Fact]
        public void ReprintPrintsToAWindowsPrinterAsTheJobsUser()
        {
            SpoolTool("add-printer", "carol-Office");
            // The printer name is a template, and the job's default user plus "-Office" resolves
            // to the printer added above.
            new Reprint { PrinterName = "?? UserName ??-Office" }.Run(Job("reprinted data"));

            var job = SpoolTool("jobs", "carol-Office").Split('\n').Last(line => line.Contains("document=Invoice"));
            Assert.Contains("user=carol", job);
            Assert.Contains("pages=2", job);
            // The path after the "data=" key, whose length is 5, names the spooled file, which
            // must hold the job's bytes.
            var data = job.Substring(job.IndexOf("data=", StringComparison.Ordinal) + 5).Trim();
            Assert.Equal("reprinted data", File.ReadAllText(data));
        }

        [Fact]
        public void PausedOrBusyPrintersLeaveThePool()
        {
            SpoolTool("add-printer", "Left");
            SpoolTool("add-printer", "Right");
            var left = new Reprint { PrinterName = "Left" };
            var right = new Reprint { PrinterName = "Right" };
            Assert.True(left.GetStatus(null).Available);

            SpoolTool("pause", "Left");
            Assert.False(left.GetStatus(null).Available);
            var failover = new Failover { Children = { left, right } };
            var context = Job("failover");
            // With Left paused, failover has to skip it, and it records the printer it used under
            // LastPrinter.
            failover.Run(context);
            Assert.Equal("Right", context.GetValue("LastPrinter"));

            Assert.True(left.HasJobs() == false);
            // SpoolPausedJob lets this reprint spool onto Left while Left is paused. After the
            // resume Left has a waiting job, so load balancing picks Right.
            new Reprint { PrinterName = "Left", SpoolPausedJob = true }.Run(Job("held"));
            SpoolTool("resume", "Left");
            Assert.True(left.HasJobs());
            var balancer = new LoadBalancing { Children = { left, right } };
            var balanced = Job("balanced");
            balancer.Run(balanced);
            Assert.Equal("Right", balanced.GetValue("LastPrinter"));
        }

        [Fact]
        public void GhostscriptReprintPrintsAPostScriptJobToAPrinter()
        {
            SpoolTool("add-printer", "Plotter");
            var file = Path.Combine(TestData.Directory, "page.ps");
            File.WriteAllText(file, "%!PS\n/Helvetica findfont 20 scalefont setfont 72 720 moveto (Hello) show showpage\n");
            var job = Job(File.ReadAllText(file));
            job.SetValue("PrintFilePath", "PF", file);
            // FillContext puts the Ghostscript path into the job context, where the Ghostscript
            // actions look for it. The file path goes in under PrintFilePath.
            new Options { GhostscriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gs") }.FillContext(job);

            new GhostScriptReprint { PrinterName = "Plotter" }.Run(job);
            // Splitting on "data=" and taking the last piece yields the data path of the last
            // listed job.
            var data = SpoolTool("jobs", "Plotter").Split(new[] { "data=" }, StringSplitOptions.None).Last().Trim();
            Assert.StartsWith("%!PS-Adobe", File.ReadAllText(data));
        }

        [Fact]
        public void GhostscriptConvertsAPostScriptJobToPdf()
        {
            var file = Path.Combine(TestData.Directory, "pdf.ps");
            File.WriteAllText(file, "%!PS\n/Helvetica findfont 20 scalefont setfont 72 720 moveto (Hello) show showpage\n");
            var job = Job(File.ReadAllText(file));
            job.SetValue("PrintFilePath", "PF", file);
            new Options { GhostscriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gs"), GhostscriptTimeoutSeconds = 0 }.FillContext(job);

            var pdf = Path.Combine(TestData.Directory, "pdf", "Invoice.pdf");
            // The destination template resolves the job's document name, which gives Invoice.pdf.
            new GhostScript { DestinationFile = Path.Combine(TestData.Directory, "pdf", "?? DocumentName ??.pdf") }.Run(job);
            var written = File.ReadAllText(pdf);
            Assert.StartsWith("%PDF", written);
            Assert.EndsWith("%%EOF\n", written);
        }

        [Fact]
        public void NoPrintingJobGivesNoContext()
        {
            SpoolTool("add-printer", "Idle");
            Assert.Null(Jobs.GetContextFromJobInformation(new[] { "Idle" }, new MemoryStream()));
            Assert.Contains("Idle", new PrinterTypeConverter().GetStandardValues(null).Cast<string>());
            Assert.Contains("Idle", CachingLocalPrintServer.GetPrinters().Select(p => p.pPrinterName));
            // A printer added this way is expected to sit on the LPT1: port.
            Assert.Equal("LPT1:", new PrinterMapping("Idle").PortNames.Single());
        }
    }
}
