/*
 * Listens on a configurable address and TCP port for raw print jobs, buffers each connection's
 * bytes in a HybridStream and hands the finished document to a WaitablesRunner built from the
 * child actions. Start creates the runner and the listening socket. AcceptConnection builds a
 * ConnectionState with default context values, and Read keeps appending data until the peer stops
 * sending, then runs the job and starts the next accept. Connections are served one at a time,
 * because a new BeginAccept is issued only once the current connection ends or fails. Stop clears
 * _socket and closes the listener; the callbacks see that change and set _stopped, which Stop
 * waits on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Model.Actions;
using Model.Logging;
using Model.Properties;


namespace Model.Queues
{
    /// <summary>
    /// A virtual printer that listens on a TCP port for incoming
    /// raw print jobs, and acts on then by passing them through the child actions.
    /// </summary>
    [TabGroup(TabGroup.Internet), DisplayName("Direct Virtual Printer"), Description("Virtual printer accepting raw print jobs on a TCP/IP port."),
    XmlType("DirectPrinterPort")]
    public class DirectPrinterQueue : PersistentObject, ITreeObject, IObjectWithIcon, IParent, IQueue, ITestableQueue, IValidate
    {
        [XmlIgnore, Browsable(false)]
        public Image Icon32 => Resources.directprinterqueue32;

        [Browsable(false), XmlIgnore]
        public Image Icon64 => Resources.directprinterqueue64;

        [Browsable(false), ReadOnly(true)]
        public string Title
        {
            // Derived from the port, so PortNumber 9100 shows as "Direct TCP/IP Printer (Port:
            // 9100)"; the empty setter discards any value assigned from the editor or
            // deserialization.
            get { return $"Direct TCP/IP Printer (Port: {PortNumber})"; }
            set { }
        }

        /// <summary>
        /// Not serialized itself: it is stored as text in IPAddressString and parsed again on every
        /// read, so an unparseable stored string throws when this getter runs.
        /// </summary>
        [XmlIgnore, DisplayName("IP Address"),
        Description("Use the address 0.0.0.0 to listen on all addresses."),
        DefaultValue("0.0.0.0"),
        TypeConverter(typeof(IPAddressTypeConverter))]
        public IPAddress IPAddress { get { return IPAddress.Parse(IPAddressString); } set { IPAddressString = value.ToString(); } }

        [XmlAttribute, Browsable(false)]
        public string IPAddressString { get; set; }

        [Browsable(false)]
        public List<PersistentObject> Children { get; set; }

        [XmlIgnore, Browsable(false)]
        public bool FixedChildren => false;

        /// <summary>
        /// A direct queue exposes exactly one printer name, its Title.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public IEnumerable<string> PrinterNames => new[] { Title };

        /// <summary>
        /// Raw jobs default to port 9100 unless configured otherwise.
        /// </summary>
        [XmlAttribute, DisplayName("Port Number")]
        public int PortNumber { get; set; } = 9100;

        /// <summary>
        /// Passed to Socket.Listen as the backlog; the 0 to 255 range is enforced only by Validate.
        /// </summary>
        [XmlAttribute, DisplayName("Pending Connections"),
        Description("Maximum number of pending connections."),
        DefaultValue(255)]
        public int MaximumPendingConnections { get; set; } = 255;

        /// <summary>
        /// Set by Start on failure and by the callbacks when they find the listener gone; Stop
        /// blocks on it.
        /// </summary>
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private WaitablesRunner _waitablesRunner;
        private Configuration _config;

        public DirectPrinterQueue()
        {
            Children = new List<PersistentObject>();
            IPAddress = IPAddress.Any;
        }

        public Type GetChildType(int index)
        {
            return typeof(IAction);
        }

        public void Delete(string printerName)
        {
        }

        /// <summary>
        /// The runner is created before listening so the first accept callback can use it. If
        /// binding fails, the runner is stopped and _stopped is set, so a later Stop does not wait
        /// out its timeout.
        /// </summary>
        public void Start(Configuration configuration, SemaphoreSlim semaphore)
        {
            _waitablesRunner = new WaitablesRunner(semaphore, Children, configuration);
            _config = configuration;
            try
            {
                _stopped.Reset();
                _socket = CreateSocketBindListenAndAccept();
            }
            catch (Exception)
            {
                _waitablesRunner.Stop();
                _stopped.Set();
                throw;
            }
        }

        /// <summary>
        /// The address family follows IPAddress, so an IPv6 address creates an IPv6 socket. The
        /// listener is passed as the async state so AcceptConnection can call EndAccept on it.
        /// </summary>
        private Socket CreateSocketBindListenAndAccept()
        {
            // Listen
            var serverSocket = new Socket(IPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            serverSocket.Bind(new IPEndPoint(IPAddress, PortNumber));
            serverSocket.Listen(MaximumPendingConnections);
            serverSocket.BeginAccept(AcceptConnection, serverSocket);
            return serverSocket;
        }

        /// <summary>
        /// Completes one accept and starts reading from the accepted connection. It never posts
        /// another accept on success; Read does that when the job ends.
        /// </summary>
        private void AcceptConnection(IAsyncResult ar)
        {
            Socket childSocket = null;
            try
            {
                // Complete the connection
                childSocket = ((Socket)ar.AsyncState).EndAccept(ar);

                // Set up the connection state
                var connectionState = new ConnectionState
                {
                    HybridStream = new HybridStream(),
                    Buffer = new byte[1024 * 1024],
                    ChildSocket = childSocket,
                    Context = new Context()
                };
                // The configuration fills the context first, then fixed placeholders are recorded,
                // since a raw TCP stream supplies no document or user name here.
                _config.FillContext(connectionState.Context);
                connectionState.Context.SetValue("PrinterName", "PN", Title); 
                connectionState.Context.SetValue("DocumentName", "DN", "Unknown"); 
                connectionState.Context.SetValue("UserName", "UN", "Anonymous"); 
                // The 1 MiB buffer is reused for every receive on this connection, so a 3 MiB job
                // needs at least three Read callbacks.
                childSocket.BeginReceive(connectionState.Buffer, 0, connectionState.Buffer.Length, SocketFlags.None, Read, connectionState);
            }
            catch (ObjectDisposedException)
            {
                // Closing the server socket is not fatal, it is only called on app shutdown
                _stopped.Set();
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) // An existing connection was forcibly closed by the remote host. 
            {
                // The listener is closed and rebuilt, unless Stop has already cleared _socket, in
                // which case RestartSocket only signals _stopped.
                Logger.LogError($"SocketException {ex.ErrorCode} in {nameof(DirectPrinterQueue)}:{nameof(AcceptConnection)}. {ex.Message}");
                RestartSocket((Socket)ar.AsyncState);
            }
            catch (Exception ex)
            {
                // Any other failure closes the half-accepted connection if there is one and keeps
                // accepting.
                Logger.LogError(ex.Message);
                childSocket?.Close();
                AcceptNextConnection();
            }
        }

        /// <summary>
        /// A null _socket means Stop has run, so no new listener is created.
        /// </summary>
        private void RestartSocket(Socket listeningSocket)
        {
            listeningSocket?.Close();
            if (_socket != null) _socket = CreateSocketBindListenAndAccept();
            else _stopped.Set();
        }

        /// <summary>
        /// _socket is copied once so a concurrent Stop that nulls it cannot change the value
        /// between the check and BeginAccept.
        /// </summary>
        private void AcceptNextConnection()
        {
            var serverSocket = _socket;
            if (serverSocket != null) serverSocket.BeginAccept(AcceptConnection, serverSocket);
            else _stopped.Set();
        }

        private void Read(IAsyncResult ar)
        {
            try
            {
                var state = (ConnectionState) ar.AsyncState;
                var bytesRead = state.ChildSocket.EndReceive(ar);
                // Zero bytes means the sender has finished, so the whole job is now in the stream.
                if (bytesRead == 0)
                {
                    if (state.HybridStream.Length > 0)
                    {
                        // MachineName is null if the remote endpoint is not an IPEndPoint.
                        state.Context.SetValue("MachineName", "MN", (state.ChildSocket.RemoteEndPoint as IPEndPoint)?.Address?.ToString()); 
                        state.Context.SetValue("Size", "SI", state.HybridStream.Position);
                        // The empty port name passed to Run is what separates direct jobs from
                        // StandardQueue jobs, which pass PortName.
                        _waitablesRunner.Run(state.Context, state.HybridStream, "");
                    }
                    else
                    {
                        Logger.LogError("Ignored empty document on printer " + Title);
                    }
                    state.HybridStream.Dispose();
                    state.ChildSocket.Close();
                    state.ChildSocket.Dispose();
                    // Only after the stream and socket are released is the next connection
                    // accepted.
                    AcceptNextConnection();
                }
                else
                {
                    // The received bytes are copied into the stream before the next receive
                    // overwrites the same buffer.
                    state.HybridStream.Write(state.Buffer, 0, bytesRead);
                    state.ChildSocket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, Read,
                        state);
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)  // An existing connection was forcibly closed by the remote host.
            {
                // A reset in mid-job drops the partial data and rebuilds the listener.
                Logger.LogError($"SocketException {ex.ErrorCode} in {nameof(DirectPrinterQueue)}:{nameof(Read)}. {ex.Message}");
                var state = (ConnectionState)ar.AsyncState;
                state.ChildSocket.Close();
                state.HybridStream.Close();
                RestartSocket(_socket);
            }
            catch (Exception ex)
            {
                // Other errors drop this job, but the listener is kept and the next accept is
                // posted.
                Logger.LogError("Exception in DirectPrinterQueue:Read: " + ex.Message);
                var state = (ConnectionState)ar.AsyncState;
                state.ChildSocket.Close();
                state.HybridStream.Close();
                AcceptNextConnection();
            }
        }

        /// <summary>
        /// Nulling this is the signal the callbacks use to stop re-arming accepts.
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// The listener is closed only after _socket is cleared, so the ObjectDisposedException in
        /// the pending accept sets _stopped instead of restarting. A 30-second timeout is logged,
        /// and Stop then returns anyway.
        /// </summary>
        public void Stop()
        {
            Socket serverSocket = _socket;
            _socket = null;
            serverSocket?.Close();
            _waitablesRunner.Stop();
            if (!_stopped.WaitOne(30000))
            {
                Logger.LogError("Timeout waiting for DirectPrinterQueue to stop");
            }
        }

        public void TestPrint(string printer, IntPtr hwnd)
        {
            try
            {
                // The wildcard address cannot be connected to, so the test connects to loopback
                // instead.
                var ip = Equals(IPAddress, IPAddress.Any) ? IPAddress.Loopback : IPAddress;
                var encoding = System.Text.Encoding.ASCII;
                using (var socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
                {
                    socket.Connect(new IPEndPoint(ip, PortNumber));
                    // A small PostScript page is sent as raw bytes and goes through the same
                    // accept and read path as a real job.
                    socket.Send(encoding.GetBytes("%!PS-Adobe\r\n/Palatino-Roman 20 selectfont\r\n100 400 moveto\r\n(Print Distributor Test Print) show\r\nshowpage"));
                    socket.Disconnect(false);
                }
                Logger.LogInfo($"Test print sent to {Title}, address {IPAddress}.");
            }
            catch (SocketException)
            {
                Logger.LogError("Unable to connect to direct printer, check the service is running.");
            }
        }

        public IEnumerable<string> Validate(ITreeObject root)
        {
            // Zero is accepted; only values outside 0 to 255 produce a message.
            if(MaximumPendingConnections < 0 || MaximumPendingConnections > 255) yield return "The number of pending connections must be in the range 0 to 255";
        }
    }
}
