/*
 * Receives print jobs over TCP on the loopback address at PortNumber and runs the child actions
 * once for each job. Start builds the WaitablesRunner and calls StartSocket to listen.
 * AcceptConnection closes the listener as soon as a client connects, so only one job is handled at
 * a time, then builds the job context and begins receiving. Read appends each chunk to a
 * HybridStream until the client closes, runs the actions and calls StartSocket to listen again.
 * Stop clears _continue under _serverSocketLock, closes the listener and blocks until _stopped is
 * set by whichever path ends the listening.
 */
using Model.Actions;
using Model.Actions.Support;
using Model.Logging;
using Model.Properties;
using Model.Triggers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using Templates;

namespace Model.VirtualPrinters
{
    [TabGroup(TabGroup.Standard),
    DisplayName("Standard Virtual Printer"),
    Description("Virtual printer using Windows printer driver and loopback port.")]
    public class AppDirectPort : PersistentObject, IVirtualPort, ITreeObject, IObjectWithIcon, IParent, ITestablePrinter, IWin32Printer
    {
        /// <summary>
        /// When not blank, Title shows this value instead of the joined queue names; XmlIgnore
        /// keeps it out of the saved configuration.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public string NewPrinterName; // For new printers, override the printer name with the name of the printer
        /// <summary>
        /// Matched against each print queue's comma-separated port list in PrinterNames, and passed
        /// to the actions and to DeleteWin32Port.
        /// </summary>
        [Category("Internals"),
        ReadOnly(true),
        XmlAttribute]
        public string PortName { get; set; }
        /// <summary>
        /// TCP port that StartSocket binds on the loopback address each time it starts listening.
        /// </summary>
        [ReadOnly(true),
        XmlAttribute, Category("Internals")]
        public int PortNumber { get; set; }

        [XmlIgnore, Browsable(false)]
        public IEnumerable<string> PrinterNames
        {
            get
            {
                // Re-queried on every access; splitting on ',' lets a queue with port list "A,B"
                // match a PortName of "B", and each entry must match exactly.
                return CachingLocalPrintServer.GetPrintQueues().
                    Where(queue => queue.pPortName.Split(',').Contains(PortName)).
                    Select(queue => queue.pPrinterName);
            }
        }
        [XmlIgnore, Browsable(false), ReadOnly(true)]
        public string Title { get { return JoinedPrinterNames(); } set { } }
        [Browsable(false)]
        public List<PersistentObject> Children { get; set; }
        [Browsable(false)]
        public bool FixedChildren { get { return false; } }

        [XmlIgnore, Browsable(false)]
        public Image Icon { get { return Resources.Reprint; } }

        private Configuration _config;
        /// <summary>
        /// Set once listening has ended for good; Stop waits on it.
        /// </summary>
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private WaitablesRunner _waitablesRunner;
        /// <summary>
        /// Per-connection state carried as AsyncState from BeginReceive to each Read callback.
        /// </summary>
        private class ConnectionState
        {
            public IContext Context;
            public HybridStream HybridStream;
            /// <summary>
            /// One 1 MiB buffer, reused for every receive on the connection.
            /// </summary>
            public byte[] Buffer;
            public Socket ChildSocket;
        }
        public AppDirectPort() 
        {
            // Starts empty so an object built in code has a list to add actions to.
            Children = new List<PersistentObject>();
        }
        public string GetAddNodeMessage()
        {
            return "Click to add an action to run for every print.";
        }

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        private string JoinedPrinterNames()
        {
            return string.IsNullOrWhiteSpace(NewPrinterName) ? string.Join(", ", PrinterNames) : NewPrinterName;
        }

        /// <summary>
        /// Guards replacing and closing _serverSocket across StartSocket, AcceptConnection and
        /// Stop, which run on different threads.
        /// </summary>
        private readonly object _serverSocketLock = new object();
        /// <summary>
        /// Once Stop clears this, StartSocket sets _stopped instead of listening again.
        /// </summary>
        private volatile bool _continue;
        private volatile Socket _serverSocket;

        public void Start(Configuration config, object lck)
        {
            // Created before the try so the catch block can stop it.
            _waitablesRunner = new WaitablesRunner(lck, Children, config);
            try
            {
                _config = config;
                _continue = true;
                StartSocket();
            }
            catch (Exception)
            {
                _waitablesRunner.Stop();
                _stopped.Set();
                throw;
            }
        }

        private void StartSocket()
        {
            lock (_serverSocketLock)
            {
                if (!_continue)
                {
                    _stopped.Set();
                    return;
                }

                _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _serverSocket.LingerState = new LingerOption(true, 65535);
                // Binds to the loopback address only, so just local clients can connect.
                _serverSocket.Bind(new IPEndPoint(IPAddress.Loopback, PortNumber));
                _serverSocket.Listen(1);
				// Only one accept is ever outstanding; the next one starts only after the current
				// job ends.
				_serverSocket.BeginAccept(AcceptConnection, _serverSocket);
            }
            Logger.LogTrace("New socket for printer " + Title + " has started listening.");
		}

        public void Stop()
        {
            Logger.LogTrace("Stopping printer " + Title + ".");
            lock (_serverSocketLock)
            {
                _continue = false;
                // Closing the listener completes a pending BeginAccept, whose EndAccept then
                // throws ObjectDisposedException and sets _stopped. If a job is in progress
                // instead, its final StartSocket sees _continue cleared and sets _stopped.
                _serverSocket?.Close();
            }
			_waitablesRunner.Stop();
            // Waits with no upper bound, logging a warning every 30 seconds.
            while (!_stopped.WaitOne(30000))
            {
                Logger.LogWarning("Waiting for printer " + Title + " to stop.");
            }
            Logger.LogTrace("Printer " + Title + " has stopped.");
        }

		private void AcceptConnection(IAsyncResult ar)
        {
            Socket childSocket = null;
            try
            {
                
                // Closing the listener right after accepting means further clients are refused
                // until StartSocket binds again.
                lock (_serverSocketLock)
                {
                    childSocket = _serverSocket.EndAccept(ar);
                    _serverSocket.Close();
                    _serverSocket = null;
                }

		        var state = new ConnectionState
		        {
		            HybridStream = new HybridStream(),
		            Buffer = new byte[1024 * 1024],
		            ChildSocket = childSocket,
		        };

		        // A null context means the job information could not be read; the connection is
		        // dropped and listening restarts.
		        state.Context = Jobs.GetContextFromJobInformation(PrinterNames, state.HybridStream);
		        if (state.Context == null)
		        {
		            Logger.LogError("See http://www.vendor.example/faq/unable_to_read_job_information.html");
		            Logger.LogWarning("Restarting socket in AppDirectPort");
		            state.HybridStream.Dispose();
		            childSocket.Shutdown(SocketShutdown.Both);
		            childSocket.Close();
		            StartSocket();
		            return;
		        }
		        // The context is filled from the configuration before any data is received.
		        _config.FillContext(state.Context);
                childSocket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, Read, state);
            }
            catch (ObjectDisposedException)
            {
				_stopped.Set();
            }
            catch (SocketException ex)
            {
                Logger.LogError("An unexpected socket exception occured in AcceptConnection");
                Logger.LogError($"Error code: {ex.ErrorCode}");
                Logger.LogError(ex.Message);
                ((Socket)ar.AsyncState).Close();
                StartSocket();
            }
            catch (Exception e)
            {
                Logger.LogError("An unexpected exception occured in AcceptConnection");
                Logger.LogError(e.Message);
                childSocket?.Close();
                StartSocket();
            }
        }

        private void Read(IAsyncResult ar)
        {
            try
            {
                var state = (ConnectionState)ar.AsyncState;
                // A zero-byte receive means the client closed its side, so the document is
                // complete.
                var read = state.ChildSocket.EndReceive(ar);
                if (read != 0)
                {
                    // Appends the chunk and keeps receiving; a 2.5 MiB job arrives in at least
                    // three receives of up to 1 MiB each.
                    state.HybridStream.Write(state.Buffer, 0, read);
                    state.ChildSocket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, Read, state);
                    return;
                }
                try
                {
	                // Empty jobs are logged and not passed to the actions.
	                if (state.HybridStream.Length > 0)
	                {
		                _waitablesRunner.Run(state.Context, state.HybridStream, PortName);
	                }
					else
	                {
		                Logger.LogError("Ignored empty document on port " + PortName);
	                }
		            state.HybridStream.Dispose();
		            state.ChildSocket.Close();
				} 
                finally
                {
                    // Listening restarts in finally, so it happens even if running the actions or
                    // closing the socket throws.
                    StartSocket();
                }
			}
            catch (SocketException e)
            {
                Logger.LogError("Exception in AppDirectPort:Read: " + e.Message);
                var state = (ConnectionState)ar.AsyncState;
                state.ChildSocket.Close();
                state.HybridStream.Dispose();
                StartSocket();
            }
            catch (Exception e)
            {
                // Closes the connection and disposes the buffered job.
                Logger.LogError("Exception in AppDirectPort:Read: " + e.Message);
                var state = (ConnectionState)ar.AsyncState;
                state.ChildSocket.Close();
                state.HybridStream.Dispose();
            }
        }

        /// <summary>
        /// A null name deletes every queue on this port; the port itself is deleted only when
        /// PrinterNames, re-queried afterwards, is empty.
        /// </summary>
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
            if (!PrinterNames.Any())
            {
                PrinterDeleter.DeleteWin32Port(PortName);
            }
        }

        public void TestPrint(string printer)
        {
            // A null name tests every printer on this port.
            foreach(var p in printer != null ? new[] { printer } : PrinterNames)
            {
                SafePrinter.TestPrint(p);
            }
        }

        public IEnumerable<string> GetDrivers()
        {
            // One driver name per queue on this port, read lazily as the sequence is enumerated.
            return PrinterNames.Select(GetDriver);
        }

        private static string GetDriver(string printerName)
        {
            // Opened with use access only, to read the driver name; the handle is disposed by the
            // using statement.
            var defaults = new PRINTER_DEFAULTS
            {
                DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE,
                pDatatype = "RAW"
            };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
                return printer.GetPrinter().pDriverName;
        }
    }
}
