/*
 * Provides a virtual printer whose port is a named pipe, where each client connection delivers one
 * print job. The job is buffered, given a context from job information and the configuration, and
 * passed to a WaitablesRunner that runs the child actions. Start creates the runner and the first
 * pipe instance, and each connection callback opens the next instance unless a stop was requested.
 * Stop sets _stop, closes an idle pipe and blocks until a callback signals _stopped. Printers are
 * found by matching PortName, and deleting removes them and then the port.
 */
using Model.Actions;
using Model.Logging;
using Model.Properties;
using Model.Triggers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;

namespace Model.Queues
{
    [TabGroup(TabGroup.Advanced)]
    [DisplayName("Named Pipe Virtual Printer")]
    [Description("Virtual printer using named pipes for transport.")]
    [XmlType(TypeName = "NamedPipePort")]
    public class NamedPipeQueue : PersistentObject, IQueue, ITestableQueue, IParent, ITreeObject, IObjectWithIcon, IWin32Queue
    {
        /// <summary>
        /// Set by Stop; callbacks read it to decide whether to open another pipe instance.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// Signalled when the current listening instance has finished or failed after a stop;
        /// StartNewPipe resets it, so it always refers to the newest instance.
        /// </summary>
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private Configuration _config;
        private Mutex _mutex;
        private string _title;
        /// <summary>
        /// Replaced on callback threads and read by Stop and the error path, hence volatile.
        /// </summary>
        private volatile NamedPipeServerStream _stream;
        private WaitablesRunner _waitablesRunner;

        [Browsable(false)]
        public bool FixedChildren => false;

        [XmlIgnore]
        [Browsable(false)]
        public Image Icon32 => Resources.namedpipe32;

        [Browsable(false)]
        [XmlIgnore]
        public Image Icon64 => Resources.namedpipe64;

        [ReadOnly(true)]
        [XmlIgnore]
        [Browsable(false)]
        public string Title
        {
            // Without a title, falls back to the comma-joined printer names on this port, e.g.
            // "A,B".
            get => !string.IsNullOrWhiteSpace(_title) ? _title : string.Join(",", PrinterNames);
            set => _title = value;
        }        

        [Category("Internals")]
        [ReadOnly(true)]
        [XmlAttribute]
        [Browsable(false)]
        public string PortName { get; set; }

        [XmlIgnore]
        [Browsable(false)]
        public IEnumerable<string> PrinterNames =>
            CachingLocalPrintServer.GetPrinters()
                .Where(queue => queue.pPortName.Split(',').Contains(PortName))
                .Select(queue => queue.pPrinterName);

        public void TestPrint(string printer, IntPtr hwnd)
        {
            foreach (var testPrinterName in printer != null ? new[] { printer } : PrinterNames)
            {
                SafePrinter.TestPrint(testPrinterName, hwnd);
                Logger.LogInfo($"Test print sent to {testPrinterName}.");
            }
        }

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; } = new List<PersistentObject>();

        public void Delete(string printer)
        {
            // A null printer deletes every printer on this port, each purged of jobs before
            // removal.
            if (printer == null)
            {
                foreach(var printerName in PrinterNames)
                {
                    PrinterDeleter.PurgeWin32Printer(printerName);
                    PrinterDeleter.DeleteWin32Printer(printerName);
                }
            }
            else
            {
                PrinterDeleter.PurgeWin32Printer(printer);
                PrinterDeleter.DeleteWin32Printer(printer);                    
            }
            // The port itself goes only once no printer remains attached.
            if (!PrinterNames.Any())
            {
                PrinterDeleter.DeleteWin32Port(PortName);
            }            
        }

        public void Start(Configuration config, SemaphoreSlim semaphore)
        {
            _config = config;
            _waitablesRunner = new WaitablesRunner(semaphore, Children, config);
            _mutex = new Mutex();
            _stop.Reset();
            StartNewPipe();
            Logger.LogTrace($"Printer {Title} has started.");
        }

        private void StartNewPipe()
        {
            _stopped.Reset();
            _stream = CreatePipeStream();
            // The stream is passed as state so the callback works on the instance that connected
            // even after _stream has moved on.
            _stream.BeginWaitForConnection(HandleConnection, _stream);
        }

        public void Stop()
        {
            Logger.LogTrace($"Stopping printer {Title}.");
            _stop.Set();
            // _stop is already set, so a callback triggered by closing the pipe will not open a
            // new one.
            _waitablesRunner.Stop();
            var stream = _stream;
            // Only an idle pipe is closed; a connected one finishes its job, and its callback then
            // signals _stopped.
            if (!stream.IsConnected)
            {
                stream.Close();
            }
            // Waits without limit, logging a warning every 30 seconds.
            while (!_stopped.WaitOne(30000))
            {
                Logger.LogWarning("Timeout waiting for NamedPipeQueue to stop");
            }            
            Logger.LogTrace($"Printer {Title} has stopped.");
        }

        private NamedPipeServerStream CreatePipeStream()
        {
            var sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // create pipe access rule for "authenticated users" allowing them to connect and send data
            var sec = new PipeSecurity();
            sec.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));

            // PortName carries the \\.\pipe\ prefix, which is stripped, so "\\.\pipe\abc" gives
            // pipe name "abc". Multiple instances are allowed because the next one opens while the
            // previous job is still being read.
            return new NamedPipeServerStream(
                PortName.Substring(@"\\.\pipe\".Length),
                PipeDirection.In,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                1000000,
                1000000,
                sec);
        }

        private void HandleConnection(IAsyncResult asyncResult)
        {
            try
            {
                _mutex.Do(() =>
                {
                    using (var stream = asyncResult.AsyncState as NamedPipeServerStream)
                    {
                        if (stream == null)
                        {
                            Logger.LogError("No state on async result on NamedPipeQueue");
                            throw new ApplicationException("No state on async result on NamedPipeQueue");
                        }
                        stream.EndWaitForConnection(asyncResult);
                        if (!stream.IsConnected)
                        {
                            throw new ApplicationException("NamedPipeServerStream not connected");
                        }
                        
                        var printfile = new HybridStream();
                        // Falls back to an empty Context when no job information is found, then
                        // adds configuration values.
                        var context = Jobs.GetContextFromJobInformation(PrinterNames, printfile) ?? new Context();
                        _config.FillContext(context);

                        // Read once so the same answer decides both whether to reopen and whether
                        // to signal _stopped at the end.
                        bool stopped = _stop.WaitOne(0);
                        if (!stopped)
                        {
                            // Opening the next instance before reading keeps the port accepting
                            // clients while this job is copied and run.
                            StartNewPipe();
                        }

                        // Reads until the client closes its end, so the whole job is buffered
                        // before any action runs.
                        stream.CopyTo(printfile);

                        if (printfile.Length > 0)
                        {
                            _waitablesRunner.Run(context, printfile, PortName);
                        }
                        else
                        {
                            Logger.LogError($"Ignored empty document on port {PortName}");
                            Logger.LogInfo("See: https://docs.vendor.example/2020/08/19/windows-update.html");
                        }
                        
                        if (stopped)
                        {
                            _stopped.Set();
                        }
                    }
                });
            }
            catch (ObjectDisposedException)
            {
                // Reached when the pipe was closed before a client connected, as Stop does to an
                // idle pipe.
                _stopped.Set();
            }
            catch (Exception e)
            {
                Logger.LogError($"Handling connection exception: {e.Message}");
                try
                {
                    // On failure, either completes the stop or opens a replacement so the port
                    // keeps listening. Comparing with AsyncState avoids a second instance when
                    // StartNewPipe had already run for this connection.
                    if (_stop.WaitOne(0))
                    {
                        _stopped.Set();
                    }
                    else if (_stream == asyncResult.AsyncState) // the next pipe is not yet started
                    {
                        StartNewPipe();
                    }
                }
                catch (Exception restartException)
                {
                    Logger.LogError($"Unable to start the next pipe: {restartException.Message}");
                    // Without a replacement pipe nothing else would signal, so Stop would wait
                    // forever.
                    _stopped.Set();
                }
            }
            

        }

        public IEnumerable<string> GetDrivers()
        {
            return PrinterNames.Select(GetDriver);
        }

        private static string GetDriver(string printerName)
        {
            // Use access with the RAW datatype is enough to read PRINTER_INFO_2 and its driver
            // name.
            var defaults = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE,
                pDatatype = "RAW"
            };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
            {
                var printerInfo2 = printer.GetPrinter();
                return printerInfo2.pDriverName;
            }
        }
    }
}
