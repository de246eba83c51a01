using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using Model.Actions;
using Model.Logging;
using Model.Properties;

namespace Model.Queues
{
    [TabGroup(TabGroup.Standard), DisplayName("Standard Virtual Printer"), Description("Virtual printer using Windows printer driver and loopback port."),
    XmlType("AppDirectPort")]
    public class StandardQueue : PersistentObject, IQueue, ITreeObject, IObjectWithIcon, IParent, ITestableQueue, IWin32Queue
    {
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private string _title;
        private Configuration _config;
        private WaitablesRunner _waitablesRunner;

        [Category("Internals"), XmlAttribute, Browsable(false), ReadOnly(true)]
        public string PortName { get; set; }

        [Category("Internals"), XmlAttribute, Browsable(false), ReadOnly(true)]
        public int PortNumber { get; set; }

        /// <summary>
        /// This returns the printers that are listening on this port (including the generic named printer).
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public IEnumerable<string> PrinterNames
        {
            // A printer's port field can list several comma-separated ports, and it matches if any
            // entry equals PortName exactly: "P1,P2" matches PortName "P2". The query runs again
            // on every enumeration.
            get
            {
                return from queue in CachingLocalPrintServer.GetPrinters()
                    where queue.pPortName != null && queue.pPortName.Split(',').Contains(PortName)
                    select queue.pPrinterName;
            }
        }

        /// <summary>
        /// Note that this overrides the inherited title.
        /// </summary>
        [XmlIgnore, Browsable(false), ReadOnly(true)]
        public string Title
        {
            // Whitespace counts as unset, so two printers named A and B give the title "A,B".
            get { return !string.IsNullOrWhiteSpace(_title) ? _title : string.Join(",", PrinterNames); }
            set { _title = value; }
        }

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; }

        [Browsable(false)]
        public bool FixedChildren => false;

        [XmlIgnore, Browsable(false)]
        public Image Icon32 => Resources.printer32;

        [Browsable(false), XmlIgnore]
        public Image Icon64 => Resources.printer64;

        public StandardQueue()
        {
            Children = new List<PersistentObject>();
        }

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }
        
        public void Start(Configuration config, SemaphoreSlim semaphore)
        {
            Logger.LogTrace("Starting printer " + Title + ".");

            _waitablesRunner = new WaitablesRunner(semaphore, Children, config);
            try
            {
                _config = config;
                // Set before StartSocket because the retry loop's continue predicate reads it.
                _continue = true;
                StartSocket();
            }
            catch (Exception)
            {
                _waitablesRunner.Stop();
                _stopped.Set();
                throw;
            }
            Logger.LogTrace("Printer " + Title + " has started.");
        }

        private readonly object _serverSocketLock = new object();
        private volatile Socket _serverSocket;

        private void StartSocket()
        {
            // The first delegate builds the listener under the lock. The second logs and dumps the
            // port's owners after a failed attempt, and the third returns _continue so that Stop
            // can end the retries. The warning text computes 1000*2, the same value passed here as
            // 2000.
            Retryable.Retry(213, 2000, ()=>
            {
                lock (_serverSocketLock)
                {
                    // IPv4 loopback only, so only local spooler connections can reach it.
                    _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                    {
                        LingerState = new LingerOption(true, 125)
                    };
                    try
                    {
                        _serverSocket.Bind(new IPEndPoint(IPAddress.Loopback, PortNumber));
                        // A backlog of 1 matches the one-connection-at-a-time design.
                        _serverSocket.Listen(1);
                        _serverSocket.BeginAccept(AcceptConnection, _serverSocket);
                    }
                    catch (Exception)
                    {
                        // A failed bind or listen leaves _serverSocket null rather than
                        // half-built, then rethrows so the retry runs.
                        _serverSocket.Dispose();
                        _serverSocket = null;
                        throw;
                    }
                }
                Logger.LogTrace("New socket for printer " + Title + " has started listening.");
            }, ()=>
            {
                Logger.LogWarning($"{Title} Unable to listen on socket, will retry in {1000*2} milliseconds.");
                LogPortStatus();
            }, () => _continue);
        }

        /// <summary>
        /// Volatile because the retry predicate and the socket callbacks read it on other threads.
        /// </summary>
        private volatile bool _continue;
        /// <summary>
        /// The flag is cleared and the listener closed under the same lock StartSocket uses, so no
        /// new listener can appear between the two steps. Unlike DirectPrinterQueue, it keeps
        /// waiting indefinitely and logs a warning every 30 seconds.
        /// </summary>
        public void Stop()
        {
            Logger.LogTrace("Stopping printer " + Title + ".");

            lock (_serverSocketLock)
            {
                _continue = false;
                _serverSocket?.Close();
            }
            _waitablesRunner.Stop();

            while(!_stopped.WaitOne(30000))
            {
                    Logger.LogWarning("Timeout waiting for " + Title + " to stop");
            }

            Logger.LogTrace("Printer " + Title + " has stopped.");
        }

        /// <summary>
        /// Takes one connection, closes the listener so no second client can connect mid-job,
        /// resolves the job context and starts reading. RestartSocket later opens a new listener.
        /// </summary>
        private void AcceptConnection(IAsyncResult ar)
        {
            Socket childSocket = null;
            try
            {
                lock (_serverSocketLock)
                {
                    // Complete the connection and start listening on the server socket
                    childSocket = _serverSocket.EndAccept(ar);
                    WaitForSocketToEnterListeningState(); // necessary delay or we get a zero byte document
                    // This is now the first and only child socket.
                    // Well need to listen again once we've accepted the connection
                    _serverSocket.Close();
                    _serverSocket = null; // keep this so we know when the port has been closed
                }

                // Set up the connection state
                var state = new ConnectionState
                {
                    HybridStream = new HybridStream(),
                    Buffer = new byte[1024 * 1024],
                    ChildSocket = childSocket
                };

                // Try and get context (member may be certain printers)
                state.Context = Jobs.GetContextFromJobInformation(PrinterNames, state.HybridStream);
                // Without spooler job information the connection is shut down unread and a new
                // listener is opened.
                if (state.Context == null)
                {
                    Logger.LogError("See http://www.support.example/faq/unable_to_read_job_information.html");
                    Logger.LogWarning("Restarting socket in StandardQueue");
                    state.HybridStream.Dispose();
                    childSocket.Shutdown(SocketShutdown.Both);
                    childSocket.Close();
                    // accept connection will fail since we already told it we would take the connection
                    RestartSocket();
                    return;
                }
                // Configuration values are added after the spooler-derived context has been
                // created.
                _config.FillContext(state.Context);

                // Read from the connection
                childSocket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, Read, state);
            }
            catch (ObjectDisposedException)
            {
                // Closing the server socket is not fatal, it is only called on app shutdown
                _stopped.Set();
            }
            catch (SocketException ex)
            {
                // The listener in the async state may already be closed; it is closed again before
                // a new one is started.
                Logger.LogError("An unexpected socket exception occured in AcceptConnection");
                Logger.LogError("Error code: " + ex.ErrorCode);
                Logger.LogError(ex.Message);
                ((Socket)ar.AsyncState).Close();
                RestartSocket();
            }
            catch (Exception ex)
            {
                Logger.LogError("An unexpected exception occured in AcceptConnection");
                Logger.LogError(ex.Message);
                childSocket?.Close();
                RestartSocket();
            }
        }

        /// <summary>
        /// Chooses between signalling _stopped, when Stop has cleared _continue, and opening a new
        /// listener. If StartSocket throws, _stopped is set so that Stop cannot wait forever.
        /// </summary>
        private void RestartSocket()
        {
            try
            {
                if (!_continue)
                {
                    _stopped.Set();
                }
                else
                {
                    StartSocket();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("An exception occured when starting next socket: " + ex.Message);
                _stopped.Set();
            }           
        }

        /// <summary>
        /// Buffers the job until the sender closes, then runs it and reopens the listener.
        /// </summary>
        private void Read(IAsyncResult ar)
        {
            try
            {
                var state = (ConnectionState)ar.AsyncState;
                var bytesRead = state.ChildSocket.EndReceive(ar);

                if (bytesRead != 0)
                {
                    state.HybridStream.Write(state.Buffer, 0, bytesRead);
                    // Keep reading on child socket
                    state.ChildSocket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, Read, state);
                }
                else
                {
                    try
                    {
                        if (state.HybridStream.Length > 0)
                        {
                            // PortName identifies the source of the job to the runner.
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
                        // Runs even if the job throws, so the listener is reopened before the
                        // outer handler releases the connection.
                        RestartSocket();
                    }
                }
            }
            catch (SocketException ex)
            {
                // A socket error drops the partial job and reopens the listener.
                Logger.LogError("Exception in StandardQueue:Read: " + ex.Message);
                var state = (ConnectionState)ar.AsyncState;
                state.ChildSocket.Close();
                state.HybridStream.Dispose();
                RestartSocket();
            }
            catch (Exception ex)
            {
                // When the failure came from the end-of-stream branch, its finally has already
                // reopened the listener; this handler only releases the connection.
                Logger.LogError("Exception in StandardQueue:Read: " + ex.Message);
                var state = (ConnectionState)ar.AsyncState;
                state.ChildSocket.Close();
                state.HybridStream.Dispose();
            }
        }

        /// <summary>
        /// A null printer means every printer on the port; each is purged, then deleted, one at a
        /// time. PrinterNames is queried again afterwards, so the port is removed only when no
        /// printer still uses it.
        /// </summary>
        public void Delete(string printer)
        {
            if(printer == null)
            {
                // If none specified we delete all printers.
                // Do not do this in a parallel foreach we get Win32Exception
                foreach (var printerName in PrinterNames)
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

            // Only try to delete the port if all the printers in it are also being deleted
            if (!PrinterNames.Any())
            {
                PrinterDeleter.DeleteWin32Port(PortName);
            }
        }

        public void TestPrint(string printer, IntPtr hwnd)
        {
            // A null printer sends a test page to every printer on this port.
            foreach (var printerName in printer != null ? new[] {printer} : PrinterNames)
            {
                SafePrinter.TestPrint(printerName, hwnd);
                Logger.LogInfo("Test print sent to " + printerName + ".");
            }
        }

        public IEnumerable<string> GetDrivers()
        {
            // Lazy: every enumeration opens each printer again.
            return PrinterNames.Select(GetDriver);
        }

        private static string GetDriver(string printerName)
        {
            // Opened with use access and RAW datatype just to read the driver name; the handle is
            // released by the using block.
            var defaults = new PRINTER_DEFAULTS { DesiredPrinterAccess = PRINTER_ACCESS_MASK.PRINTER_ACCESS_USE, pDatatype = "RAW" };
            using (var printer = SafePrinter.OpenPrinter(printerName, ref defaults))
                return printer.GetPrinter().pDriverName;
        }

        /// <summary>
        /// Polls at most 30 times, 1 second apart, so it waits about 30 seconds at most. It leaves
        /// early once the port shows LISTEN, and any error reading the table is logged and ignored.
        /// </summary>
        private void WaitForSocketToEnterListeningState()
        {
            // Normally succeeds in ~100, max 30 secs
            try
            {
                for (int i = 0; i < 30; i++)
                {
                    if (IsLocalConnectionListening()) break;
                    Logger.LogInfo("Waiting for socket to enter listening state.");
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                // Problem calling GetConnections, log the error but carry on anyway
                Logger.LogError("Unable to enumerate ports.");
                Logger.LogInfo(ex.Message);
            }
        }

        private void LogPortStatus()
        {
            // Every loopback row on PortNumber is logged with its state and owning process, to
            // show what is holding the port.
            foreach (var connection in GetConnections().Where(connection =>
                IPAddress.IsLoopback(new IPAddress(connection.LocalAddress)) &&
                connection.LocalPort == PortNumber))
            {
                var local = new IPAddress(connection.LocalAddress) + ":" + connection.LocalPort;
                var remote = new IPAddress(connection.RemoteAddress) + ":" + connection.RemotePort;
                Logger.LogInfo(string.Join(Environment.NewLine,
                    $"TCP  Local:{local}  Remote:{remote}",
                    $"     State:{connection.State}  Offload:{connection.OffloadState}",
                    $"     PID:{connection.OwningPid}  Name: {ProcessName(connection.OwningPid)}"
                ));
            }
        }

        private bool IsLocalConnectionListening()
        {
            // A listener is a loopback row on our port with remote address 0 in the LISTEN state.
            return GetConnections().Any(connection =>
                IPAddress.IsLoopback(new IPAddress(connection.LocalAddress)) &&
                connection.LocalPort == PortNumber &&
                connection.RemoteAddress == 0 &&
                connection.State == State.LISTEN);
        }

        /// <summary>
        /// Uses the usual two-call pattern: the first call with no buffer returns the needed size,
        /// and the loop reallocates while the table is still too small, since it can grow between
        /// calls. As an iterator, it frees the buffer only when enumeration finishes or is
        /// disposed.
        /// </summary>
        private static IEnumerable<Connection> GetConnections()
        {
            var bufferSize = 0U;
            var tcpTable = IntPtr.Zero;
            try
            {
                // Receive the required buffer size
                var result = NativeMethods.GetTcpTable2(tcpTable, ref bufferSize, false);

                if (result != 0 && result != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                {
                    throw new Win32Exception((int)result);
                }

                // Allocate memory for the buffer
                while (result == NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                {
                    if (tcpTable != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tcpTable);
                    }

                    tcpTable = Marshal.AllocHGlobal((int)bufferSize);
                    result = NativeMethods.GetTcpTable2(tcpTable, ref bufferSize, false);
                    if (result != 0 && result != NativeMethods.ERROR_INSUFFICIENT_BUFFER)
                    {
                        throw new Win32Exception((int)result);
                    }
                }
                
                // The table starts with a 32-bit row count, followed by packed Connection rows.
                var count = Marshal.ReadInt32(tcpTable);
                var ptr = tcpTable + Marshal.SizeOf(typeof(UInt32)); // Skip past the table length
                for (var i = 0; i < count; i++)
                {
                    var connection = Marshal.PtrToStructure<Connection>(ptr);
                    // Ports are in network byte order in the low 16 bits. On a little-endian
                    // machine, port 9100 (0x238C) reads as 0x8C23; the swap restores 0x238C, and
                    // the mask drops the sign extension from the short cast.
                    connection.LocalPort = (uint)((IPAddress.NetworkToHostOrder((short)connection.LocalPort)) & 0xFFFF);
                    connection.RemotePort = (uint)((IPAddress.NetworkToHostOrder((short)connection.RemotePort)) & 0xFFFF);
                    yield return connection;

                    ptr += Marshal.SizeOf(typeof(Connection));
                }
            }
            finally
            {
                if (tcpTable != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tcpTable);
                }
            }
        }

        private static string ProcessName(uint pid)
        {
            try
            {
                // Returns "Unknown" when the process has exited or cannot be queried.
                return Process.GetProcessById((int)pid).ProcessName ?? "";
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }
    }

    /// <summary>
    /// Per-connection state passed as the async state through the accept and receive callbacks of
    /// both queues; each connection owns its stream, buffer and socket.
    /// </summary>
    public class ConnectionState
    {
        public Context Context;
        public HybridStream HybridStream;
        public byte[] Buffer;
        public Socket ChildSocket;
    }
}
