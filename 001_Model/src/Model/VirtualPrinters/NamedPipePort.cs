/*
 * Receives print jobs through a named pipe and runs the child actions once for each job. Start
 * builds the runner and the first pipe. Each HandleConnection, inside _mutex.Do, completes the
 * connection, builds the job context, opens the next pipe unless a stop was requested, copies the
 * client's data into a HybridStream and runs the actions. Stop sets _stop, stops the runner,
 * closes the waiting pipe if no client is connected, and waits up to 30 seconds on _stopped, which
 * the handler sets once it sees the stop request or the closed pipe.
 */
using Model.Actions;
using Model.Actions.Support;
using Model.Logging;
using Model.Properties;
using Model.Triggers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;
using Templates;

namespace Model.VirtualPrinters
{
    [DisplayName("Legacy Virtual Printer"),
    Description("Legacy printer using named pipes for upgrades from version 6."),
    TabGroup(TabGroup.Legacy)]
    public class NamedPipePort : PersistentObject, IVirtualPort, ITestablePrinter, IParent, ITreeObject, IObjectWithIcon, IWin32Printer
    {
        [XmlIgnore, Browsable(false)]
        public string NewPrinterName; // For new printers, override the printer name with the name of the printer

        [Browsable(false)]
        public bool FixedChildren { get { return false; } }

        [XmlIgnore, Browsable(false)]
        public Image Icon { get { return Resources.NamedPipePort; } }

        [Category("Description"), XmlIgnore, Browsable(false), ReadOnly(true)]
        public string Title { get { return JoinedPrinterNames(); } set { } }

        /// <summary>
        /// Full pipe path; CreatePipeStream strips the \\.\pipe\ prefix, so \\.\pipe\abc becomes
        /// the pipe name abc.
        /// </summary>
        [Category("Internals"),
        ReadOnly(true),
        XmlAttribute]
        public string PortName { get; set; }

        [XmlIgnore, Browsable(false)]
        public IEnumerable<string> PrinterNames
        {
            get
            {
                // Re-queried on every access; a queue matches if any comma-separated entry of its
                // port list equals PortName.
                return CachingLocalPrintServer.GetPrintQueues().
                    Where(queue => queue.pPortName.Split(',').Contains(PortName)).
                    Select(queue => queue.pPrinterName);
            }
        }

        private string JoinedPrinterNames()
        {
            return string.IsNullOrWhiteSpace(NewPrinterName) ? string.Join(", ", PrinterNames) : NewPrinterName;
        }

        public string GetAddNodeMessage()
        {
            return "Click to add an action to run for every print.";
        }

        public void TestPrint(string printer)
        {
            foreach (var p in printer != null ? new[] { printer } : PrinterNames)
            {
                SafePrinter.TestPrint(p);
            }
        }

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        public void Delete(string printer)
        {
            if (printer == null)
            {
                foreach (var printerName in PrinterNames)
                {
                    PrinterDeleter.DeleteWin32Printer(printerName);
                }
            }
            else
            {
                PrinterDeleter.DeleteWin32Printer(printer);
            }
            // The port is deleted only when no queue still references it after the deletions
            // above.
            if (!PrinterNames.Any())
            {
                PrinterDeleter.DeleteWin32Port(PortName);
            }
        }

        /// <summary>
        /// Current waiting pipe, replaced from the callback thread by StartNewPipe and read by
        /// Stop.
        /// </summary>
        private volatile NamedPipeServerStream _stream;
        private Configuration _config;
        private WaitablesRunner _waitablesRunner;
        private Mutex _mutex;

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; } = new List<PersistentObject>();

        /// <summary>
        /// Set by Stop to request shutdown; _stopped acknowledges it.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        public void Start(Configuration config, object lck)
        {
            _config = config;
            _waitablesRunner = new WaitablesRunner(lck, Children, config);
            _mutex = new Mutex();
            // Cleared so that a Start after an earlier Stop accepts connections again.
            _stop.Reset();
            StartNewPipe();
        }

        private void StartNewPipe()
        {
            // Reset for every new pipe, so Stop waits on the handler of the latest pipe.
            _stopped.Reset();
            _stream = CreatePipeStream();
            // The pipe is passed as state so the handler works on the pipe that connected, even
            // after _stream has moved on to the next one.
            _stream.BeginWaitForConnection(HandleConnection, _stream);
        }

        public void Stop()
        {
            _stop.Set();
                _waitablesRunner.Stop();
            var tempPipe = _stream;
            
            // Closing a pipe that is still waiting ends its wait; EndWaitForConnection then throws
            // ObjectDisposedException, which sets _stopped. A connected pipe is left to finish its
            // job and set _stopped itself.
            if (!tempPipe.IsConnected)
            {
                tempPipe.Close();
            }
            // Gives up after 30 seconds and only logs the timeout.
            if (!_stopped.WaitOne(30000))
            {
                Logger.LogError("Timeout waiting for NamedPipePort to stop");
            }
        }

        private NamedPipeServerStream CreatePipeStream()
        {
            var sec = new PipeSecurity();
            var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // Grants authenticated users full control; the pipe is inbound only, allows the
            // maximum number of instances, and uses byte mode, asynchronous I/O and 1,000,000-byte
            // buffers.
            sec.AddAccessRule(new PipeAccessRule(authenticatedUsers, PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(PortName.Substring(@"\\.\pipe\".Length), PipeDirection.In, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1000000, 1000000, sec);
        }

        private void HandleConnection(IAsyncResult asyncResult)
        {
            try
            {
                _mutex.Do(() =>
                {
                // The using block disposes the connected pipe once the job has been handled.
                using (var pipe = asyncResult.AsyncState as NamedPipeServerStream)
                {
                    if (pipe == null)
                    {
                        Logger.LogError("No state on async result on NamedPipePort");
                        throw new ApplicationException("No state on async result on NamedPipePort");
                    }
                    pipe.EndWaitForConnection(asyncResult);
                    if (!pipe.IsConnected)
                    {
                        throw new ApplicationException("NamedPipeServerStream not connected");
                    }
                    var stream = new HybridStream();
                    // Falls back to an empty Context when the job information cannot be read, so
                    // the job still runs.
                    var context = Jobs.GetContextFromJobInformation(PrinterNames, stream) ?? new Context();
                    _config.FillContext(context);
                    // Checked before opening the next pipe; when a stop is pending, no new pipe is
                    // created and this handler signals _stopped at the end.
                    var stop = _stop.WaitOne(0); // Does not block
                        if (!stop)
                    {
                        // The next pipe is opened before this job is read, so another client can
                        // connect while this one is being copied.
                        StartNewPipe();
                    }
                        // Reads until the client closes its end of the pipe.
                        pipe.CopyTo(stream);
                    if (stream.Length > 0)
                    {
                        _waitablesRunner.Run(context, stream, PortName);
                    }
                    else
                    {
                        Logger.LogError("Ignored empty document on port " + PortName);
                    }
                        if (stop) // Signal
                            _stopped.Set();
                    }
                    return;
                });
            }
            catch (ObjectDisposedException)
            {
                _stopped.Set();
            }
            catch (Exception ex)
            {
                Logger.LogError("Handling connection exception: " + ex.Message);
                try
                {
                    // If a stop was requested, the failure is acknowledged; otherwise a new pipe
                    // is started only while _stream is still the failed pipe, so a pipe already
                    // opened for the next job is not replaced.
                    if (_stop.WaitOne(0)) // Does not block
                        _stopped.Set();
                    else if (_stream == asyncResult.AsyncState) // the next pipe is not yet started
                        StartNewPipe();
                }
                catch (Exception restartException)
                {
                    // If even the restart fails, _stopped is set so Stop does not wait for a pipe
                    // that will never exist.
                    Logger.LogError("Unable to start the next pipe: " + restartException.Message);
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
            var defaults = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE,
                pDatatype = "RAW"
            };
            // Opened with use access only, to read the driver name; the handle is disposed by the
            // using statement.
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
                return printer.GetPrinter().pDriverName;
        }
    }
}
