using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;

namespace Expand.Net
{
    /// <summary>
    /// Represents the exception that is thrown when an UDP server error occurs.
    /// </summary>
    [Serializable()]
    public class UdpServerError : SocketError
    {
        /// <summary>
        /// Error message for ServerStarted exception.
        /// </summary>
        public const string ServerStartedError = "The server is already started";
        /// <summary>
        /// Error message for ServerStopped exception.
        /// </summary>
        public const string ServerStoppedError = "The server is not started";
        /// <summary>
        /// Error message for ConnectionBlocked exception.
        /// </summary>
        public const string ConnectionBlocked = "Connection is blocked";
        /// <summary>
        /// Error code for ServerStarted exception.
        /// </summary>
        public const int ServerStartedErrorCode = -300;
        /// <summary>
        /// Error code for ServerStopped exception.
        /// </summary>
        public const int ServerStoppedErrorCode = -301;
        /// <summary>
        /// Error code for ConnectionBlocked exception.
        /// </summary>
        public const int ConnectionBlockedCode = -302;
        /// <summary>
        /// Initializes a new instance of the <see cref="UdpServerError"/> class with
        /// a specified error message and error code.
        /// </summary>
        /// <param name="message">A <see cref="string"/> that describes the error.</param>
        /// <param name="errorCode">A <b>int</b> that represents the error code.</param>
        public UdpServerError(string message, int errorCode) : base(message, errorCode) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="UdpServerError"/> class with
        /// a specified error message, error code, and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A <see cref="string"/> that describes the error.</param>
        /// <param name="errorCode">A <b>int</b> that represents the error code.</param>
        /// <param name="exception">An <see cref="Exception"/> that represents the exception.</param>
        public UdpServerError(string message, int errorCode, Exception exception) : base(message, errorCode, exception) { }
    }

    /// <summary>
    /// Provides data for the ServerError event.
    /// </summary>
    public class UdpServerErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="exception">An exception.</param>
        public UdpServerErrorEventArgs(Exception exception)
        {
            this.exception = exception;
        }

        /// <summary>
        /// Gets the exception
        /// </summary>
        public Exception Exception
        {
            get { return exception; }
        }

        private Exception exception;
    }

    /// <summary>
    /// Provides data for the CreateConnection event.
    /// </summary>
    public class UdpCreateConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        public UdpCreateConnectionEventArgs()
        {
            // Leaving Connection null tells CreateNewConnection to fall back to
            // CreateDefaultConnection.
            this.connection = null;
        }

        /// <summary>
        /// <para>
        /// Gets or sets the new user connection.
        /// </para>
        /// </summary>
        public UdpUserConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        private UdpUserConnection connection;
    }

    /// <summary>
    /// PacketRead event 
    /// </summary>
    public class UdpConnectionDataEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UdpConnectionDataEventArgs"/> class.
        /// </summary>
        /// <param name="connection"> Instance of UdpUserConnection that is occur event.</param>
        /// <param name="data">Data that is getted by occurred connection.</param>
        public UdpConnectionDataEventArgs(UdpUserConnection connection, Stream data)
        {
            // The stream is whatever the raiser passes; for PacketRead it is disposed as soon as
            // the handlers return.
            this.connection = connection;
            this.data = data;
        }

        /// <summary>
        /// Gets instance of current UdpUserConnection.
        /// </summary>
        public UdpUserConnection Connection { get { return connection; } }

        /// <summary>
        /// Gets received data.
        /// </summary>
        public Stream Data { get { return data; } }

        /// <summary>
        /// current occurred connection.
        /// </summary>
        private UdpUserConnection connection;
        /// <summary>
        /// Received data for current event.
        /// </summary>
        private Stream data;
    }

    /// <summary>
    /// UdpUserConnection class
    /// </summary>
    public class UdpUserConnection : UdpConnection
    {
        /// <summary>
        /// <para>
        /// Default constructor.
        /// </para>
        /// </summary>
        public UdpUserConnection()
            : base()
        {
        }

        /// <summary>
        /// <para>
        /// Virtually opens a new connection.
        /// </para>
        /// </summary>
        /// <param name="localBindingIP"> Local computer IP address.</param>
        /// <param name="port"> Local computer port number.</param>
        /// <param name="peerIP">Remote computer IP address.</param>
        /// <param name="peerPort">Remote computer port number.</param>
        public void Open(IPAddress localBindingIP, int port, IPAddress peerIP, int peerPort)
        {
            // The sender of the received datagram is recorded as this connection's peer. No socket
            // is created: the server hands over its listening socket, so replies leave from the
            // port the client sent to, and no second socket on that port takes the peer's next
            // datagram.
            NetworkStream.SetPeerInfo(peerIP, peerPort);
            SetActive(true);
            NetworkStream.StreamReady();
        }

        /// <summary>
        /// <para>
        /// Override <see cref="UdpConnection.WriteData(Stream)"/> instance's base
        /// class method.
        /// </para>
        /// </summary>
        /// <param name="data"><see cref="Stream"/> instance that holds Data
        /// that needs to be sent.</param>
        /// <returns> <see cref="NetworkStreamAction"/> As defined by UdpUserConnection base class.</returns>
        public override NetworkStreamAction WriteData(Stream data)
        {
            // The base write runs first, so PacketWrite is raised only after it returns without
            // throwing.
            NetworkStreamAction result = base.WriteData(data);
            // owner is assigned only by UdpServer.CreateNewConnection; a connection created any
            // other way has no owner to raise PacketWrite on, so none is raised.
            if (owner != null)
            {
                owner.OnPacketWrite(new UdpConnectionDataEventArgs(this, data));
            }
            return result;
        }

        /// <summary>
        /// The socket is the server's listening socket; it is left open for the next datagram.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Socket = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Instance of current UdpServer class.
        /// </summary>
        internal UdpServer owner;
    }

    /// <summary>
    /// PacketRead delegate/method.
    /// </summary>
    /// <param name="invoker"> Instance of object that is invoke current event.</param>
    /// <param name="e"> Arguments that needs to be sent for current event.</param>
    public delegate void UdpConnectionDataEventHandler(object invoker, UdpConnectionDataEventArgs e);
    /// <summary>
    /// Created new connection delegate/method.
    /// </summary>
    /// <param name="invoker"> Instance of object that is invoke current event.</param>
    /// <param name="e"> Arguments that needs to be sent for current event.</param>
    public delegate void UdpCreateConnectionEventHandler(object invoker, UdpCreateConnectionEventArgs e);

    /// <summary>
    /// Error delegate.
    /// </summary>
    /// <param name="invoker"> Instance of object that is invoke current event.</param>
    /// <param name="e"> Arguments that needs to be sent for current event.</param>
    public delegate void UdpServerErrorEventHandler(object invoker, UdpServerErrorEventArgs e);

    /// <summary>
    /// The UdpListenConnection class is used by the UdpServerThread class to
    /// be able to maintain a single Udp based server listen loop that
    /// will wait for datagrams sent to the server's bind point by a remote client.
    /// </summary>
    internal class UdpListenConnection : Connection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UdpListenConnection"/> class
        /// for the given server thread.
        /// </summary>
        public UdpListenConnection(UdpServerThread owner)
            : base()
        {
            this.owner = owner;
        }
        /// <summary>
        /// Reads the last received datagram into the given stream and
        /// remembers the sender's end point.
        /// </summary>
        public override NetworkStreamAction ReadData(Stream data)
        {
            NetworkStream.ReadFrom(data, ref peerEP);
            return NetworkStream.NextAction;
        }

        /// <summary>
        /// Writing is not supported by the listen connection; nothing is sent.
        /// </summary>
        public override NetworkStreamAction WriteData(Stream data)
        {
            // The listen socket only receives; replies go through a separate UdpUserConnection
            // created per datagram.
            return NetworkStreamAction.None;
        }
        /// <summary>
        /// Opens a new connection.
        /// </summary>
        /// <param name="localBindingIP"> Local computer host IP address.</param>
        /// <param name="port"> Local computer port number.</param>
        public void Open(IPAddress localBindingIP, int port)
        {
            CreateSocket(SocketType.Dgram, ProtocolType.Udp);
            NetworkStream.Bind(localBindingIP, port);
            SetActive(true);
            NetworkStream.StreamReady();
        }
        /// <summary>
        /// Starts an asynchronous receive of the next datagram from any
        /// remote end point.
        /// </summary>
        public void BeginRead(AsyncCallback readCallback)
        {
            lock (owner)
            {
                // The end point is reset to any address and port 0 before every receive so a
                // datagram from any sender is accepted.
                peerEP = new IPEndPoint(IPAddress.Any, 0);
            }
            Socket soc = null;
            lock (this)
            {
                InitProgress(0, 0);
                if (Socket != null)
                {
                    // A fresh buffer per receive means a callback still holding the old buffer
                    // never sees the next datagram's bytes.
                    readBuffer = new byte[NetworkStream.GetBatchSize()];
                    readBytes = 0;
                    // The socket is captured under the lock and the receive is started outside it;
                    // when the socket is already gone no receive is posted.
                    soc = Socket;
                }
            }
            if (soc != null)
                soc.BeginReceiveFrom(readBuffer, 0, readBuffer.Length, SocketFlags.None, ref peerEP, readCallback, this);
        }
        /// <summary>
        /// Method that is initialize ends of asynch reading operation.
        /// </summary>
        /// <param name="ar"> The result of executing asynch operation.</param>
        /// <returns> True if reading is success.</returns>
        public bool EndRead(IAsyncResult ar)
        {
            lock (this)
            {
                readBytes = 0;
                if (Socket != null)
                    readBytes = Socket.EndReceiveFrom(ar, ref peerEP);
            }
            // Zero bytes, whether from an empty datagram or a missing socket, counts as no data.
            return readBytes > 0;
        }

        /// <summary>
        /// NetworkStreamConnect
        /// </summary>
        /// <param name="endPoint">End point.</param>
        protected internal override bool NetworkStreamConnect(EndPoint endPoint)
        {
            // The listen connection never connects, reads or writes through these hooks; only the
            // read-from path does any work.
            return false;
        }
        /// <summary>
        /// NetworkStreamAccept
        /// </summary>
        protected internal override void NetworkStreamAccept()
        {
        }
        /// <summary>
        /// NetworkStreamRead
        /// </summary>
        /// <param name="data">The <see cref="Stream"/>.</param>
        protected internal override bool NetworkStreamRead(Stream data)
        {
            return false;
        }
        /// <summary>
        /// NetworkStreamWrite
        /// </summary>
        /// <param name="data">The <see cref="Stream"/>.</param>
        protected internal override bool NetworkStreamWrite(Stream data)
        {
            return false;
        }
        /// <summary>
        /// NetworkStreamReadFrom
        /// </summary>
        /// <param name="data">The <see cref="Stream"/>.</param>
        /// <param name="peerEP">The <see cref="EndPoint"/>.</param>
        protected internal override bool NetworkStreamReadFrom(Stream data, ref EndPoint peerEP)
        {
            lock (this)
            {
                // The bytes held since EndRead are copied into the caller's stream once; readBytes
                // is cleared so a repeated call adds nothing.
                if (readBytes > 0)
                {
                    data.Write(readBuffer, 0, readBytes);
                    NetworkStream.UpdateProgress(readBytes);
                    DoSleep(readBytes);
                    readBytes = 0;
                }
            }
            // True is returned even when there was nothing to copy.
            return true;
        }
        /// <summary>
        /// NetworkStreamWriteTo
        /// </summary>
        /// <param name="data">The <see cref="Stream"/>.</param>
        /// <param name="peerEP">The <see cref="EndPoint"/>.</param>
        protected internal override bool NetworkStreamWriteTo(Stream data, EndPoint peerEP)
        {
            return false;
        }

        /// <summary>
        /// Instance of current Udp server.
        /// </summary>
        private UdpServerThread owner;
        private EndPoint peerEP;
        /// <summary>
        /// readBuffer and readBytes are filled by BeginRead and EndRead and drained by
        /// NetworkStreamReadFrom, all under lock(this).
        /// </summary>
        private byte[] readBuffer;
        private int readBytes;
    }

    /// <summary>
    /// The UdpServerThread class is used by the UdpServer class to
    /// setup the server UDP listen connection, start the server read loop,
    /// and setup the client end points.
    /// </summary>
    internal class UdpServerThread : IDisposable
    {
        /// <summary>
        /// Initializes a new instance with no listen connection for the given server.
        /// </summary>
        public UdpServerThread(UdpServer server)
        {
            serverConnection = null;
            this.server = server;
        }
        /// <summary>
        /// default destructor to clean up all memory usage.
        /// </summary>
        ~UdpServerThread()
        {
            // The finalizer path does nothing, because stopping touches the managed listen
            // connection, which may already have been finalized.
            Dispose(false);
        }
        /// <summary>
        /// Stops the listen connection when disposing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }
        /// <summary>
        /// asynchronous read callback that is invoked when the server has
        /// received a datagram; it raises the server's PacketRead event
        /// using a new server to client connection.
        /// </summary>
        /// <param name="ar">The result of executing asynch operation.</param>
        internal void ReadCallback(IAsyncResult ar)
        {
            try
            {
                // AsyncState is the listen connection, passed as the state argument of
                // BeginReceiveFrom in BeginRead.
                UdpListenConnection conn = (UdpListenConnection)ar.AsyncState;
                bool received = false;
                try
                {
                    received = conn.EndRead(ar);
                }
                finally
                {
                    // An empty datagram or a failed receive still posts the next receive; once
                    // Stop has closed the socket, none is posted.
                    if (!received)
                    {
                        conn.BeginRead(ReadCallback);
                    }
                }
                if (received)
                {
                    using (MemoryStream stData = new MemoryStream())
                    {
                        // The sender is taken before the next receive is posted, because the
                        // next datagram's callback overwrites the listen connection's peer.
                        IPAddress peerIP = null;
                        int peerPort = 0;
                        try
                        {
                            conn.ReadData(stData);
                            peerIP = conn.PeerIP;
                            peerPort = conn.PeerPort;
                        }
                        finally
                        {
                            // The next receive is posted in finally so the loop keeps going even
                            // when copying the datagram fails, and it is posted before any handler
                            // runs, so the next callback can run on another thread while
                            // PacketRead handlers are still executing.
                            ReadConnection();
                        }

                        // Without a Guard every sender is accepted; otherwise Guard.Connect
                        // decides from the sender's IP and the server port.
                        if ((server.Guard == null) || (server.Guard.Connect(peerIP, server.Port)))
                        {
                            // Copying left the position at the end; handlers read the datagram
                            // from its first byte.
                            stData.Position = 0;
                            // The user connection lives only for the PacketRead call and is
                            // disposed when it returns, so handlers must send replies from inside
                            // the handler and keep neither the connection nor the stream.
                            using (UdpUserConnection userConn = server.CreateNewConnection())
                            {
                                // Replies go through the listening socket, so they leave from
                                // the port the client sent to.
                                userConn.Socket = conn.Socket;
                                userConn.Open(server.LocalBindingIP, server.Port, peerIP, peerPort);
                                server.OnPacketRead(new UdpConnectionDataEventArgs(userConn, stData));
                            }
                        }
                        else
                        {
                            // A blocked sender is reported through ServerError as UdpServerError
                            // code -302; the datagram is discarded and no user connection is
                            // created.
                            throw new UdpServerError(UdpServerError.ConnectionBlocked, UdpServerError.ConnectionBlockedCode);
                        }
                    }
                }
            } catch (Exception ex)
            {
                // Every exception, including those thrown by Guard and by event handlers, ends up
                // in ServerError; an exception escaping an asynchronous callback would terminate
                // the process. With no ServerError handler the exception is dropped.
                server.OnServerError(new UdpServerErrorEventArgs(ex));
            }
        }
        /// <summary>
        /// begin a read on the listen connection to let the
        /// server wait for the next datagram.
        /// </summary>
        private void ReadConnection()
        {
            serverConnection.BeginRead(ReadCallback);
        }
        /// <summary>
        /// Opens the listen connection with the server's settings
        /// and begins reading.
        /// </summary>
        private void OpenServerConnection()
        {
            // Port defaults to 0, so Start fails here with code -3 until a positive Port is set.
            if (server.Port <= 0)
                throw new SocketError("Invalid port number", -3);
            serverConnection = new UdpListenConnection(this);
            // Size and rate are copied once at start; changing DatagramSize or BitsPerSec on the
            // server while it runs does not affect the listen connection until the next Start.
            serverConnection.BatchSize = server.DatagramSize;
            serverConnection.BitsPerSec = server.BitsPerSec;
            serverConnection.NetworkStream = new NetworkStream();
            serverConnection.Open(server.LocalBindingIP, server.Port);
            // The first receive is posted last; each callback then posts the next.
            ReadConnection();
        }
        /// <summary>
        /// Closes the listen connection.
        /// </summary>
        private void CloseServerConnection()
        {
            lock (server)
            {
                if (serverConnection != null)
                {
                    // Nulling the field makes a second Stop, such as the one from Dispose, do
                    // nothing.
                    serverConnection.Dispose();
                    serverConnection = null;
                }
            }
        }
        /// <summary>
        /// manage the connection to the client and begin reading the
        /// listener of an incoming request to the server.
        /// </summary>
        public void Start()
        {
            OpenServerConnection();
        }
        /// <summary>
        /// signal to close the listen connection and stop the read loop.
        /// </summary>
        public void Stop()
        {
            CloseServerConnection();
        }

        /// <summary>
        /// <para>
        /// Releases a managed resource.
        /// </para>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose already closed the connection, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// instance of owner server.
        /// </summary>
        private UdpServer server;
        /// <summary>
        /// listener connection instance.
        /// </summary>
        private UdpListenConnection serverConnection;
    }

    /// <summary>
    /// Provides common functionality for Udp servers.
    /// </summary>
    public abstract class UdpServer : Component
    {
        /// <summary>
        /// Abstract method that returned new udp user connection.
        /// </summary>
        protected abstract UdpUserConnection CreateDefaultConnection();
        /// <summary>
        /// Stops the server and releases its resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stop does nothing when the server is not running, so disposing a stopped server
                // is harmless.
                Stop();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Raises the Started event.
        /// </summary>
        protected virtual void OnStarted(EventArgs e)
        {
            EventHandler eh = (EventHandler)Events[started];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// Raises the Stopped event.
        /// </summary>
        protected virtual void OnStopped(EventArgs e)
        {
            EventHandler eh = (EventHandler)Events[stopped];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// OnServerError invokes server event "ServerError"
        /// </summary>
        protected internal virtual void OnServerError(UdpServerErrorEventArgs e)
        {
            UdpServerErrorEventHandler eh = (UdpServerErrorEventHandler)Events[serverError];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// OnCreateConnection invokes server event "CreateConnection"
        /// </summary>
        protected internal virtual void OnCreateConnection(UdpCreateConnectionEventArgs e)
        {
            UdpCreateConnectionEventHandler eh = (UdpCreateConnectionEventHandler)Events[createConnection];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// OnPacketRead invokes server event "PacketRead"
        /// </summary>
        protected internal virtual void OnPacketRead(UdpConnectionDataEventArgs e)
        {
            UdpConnectionDataEventHandler eh = (UdpConnectionDataEventHandler)Events[packetRead];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// OnPacketWrite invokes server event "PacketWrite"
        /// </summary>
        protected internal virtual void OnPacketWrite(UdpConnectionDataEventArgs e)
        {
            UdpConnectionDataEventHandler eh = (UdpConnectionDataEventHandler)Events[packetWrite];
            if (eh != null)
            {
                eh(this, e);
            }
        }
        /// <summary>
        /// Method CreateNewConnection that is virtually create new Udp connection.
        /// </summary>
        protected internal virtual UdpUserConnection CreateNewConnection()
        {
            UdpCreateConnectionEventArgs args = new UdpCreateConnectionEventArgs();
            OnCreateConnection(args);
            // A CreateConnection handler may supply its own connection; otherwise the derived
            // class's default is used.
            if (args.Connection == null)
            {
                args.Connection = CreateDefaultConnection();
            }
            // These assignments override anything a CreateConnection handler set: every connection
            // gets this server as owner, its own NetworkStream, and the server's DatagramSize and
            // BitsPerSec as read now, so changes apply from the next datagram.
            args.Connection.owner = this;
            args.Connection.BatchSize = DatagramSize;
            args.Connection.BitsPerSec = BitsPerSec;
            args.Connection.NetworkStream = new NetworkStream();
            return args.Connection;
        }

        /// <summary>
        /// <para>
        /// Initialize by default.
        /// </para>
        /// </summary>
        protected UdpServer()
        {
            // port stays 0, so Start throws until Port is set.
            serverThread = null;
            DatagramSize = 8192;
            BitsPerSec = 0;
            localBinding = string.Empty;
        }

        /// <summary>
        /// start the listen/read process and accept data from client(s).
        /// </summary>
        public void Start()
        {
            // Active only tells whether serverThread is set.
            if (Active)
            {
                // Code -300; a running server must be stopped before it can be started again.
                throw new UdpServerError(UdpServerError.ServerStartedError, UdpServerError.ServerStartedErrorCode); 
            }
            serverThread = new UdpServerThread(this);
            try
            {
                serverThread.Start();
            }
            catch
            {
                serverThread.Dispose();
                serverThread = null;
                throw;
            }
            // Started is raised only after the listen connection is bound and the first receive is
            // posted; a failure there closes the listen connection, leaves the server inactive,
            // throws and raises no event.
            OnStarted(EventArgs.Empty);
        }
        /// <summary>
        /// stop the listen/read/write process and end client socket/ peer socket
        /// connections on this server.
        /// </summary>
        public void Stop()
        {
            // Does nothing when not started; Stopped is raised only when a thread was actually
            // running.
            if (serverThread != null)
            {
                serverThread.Stop();
                // Dispose calls Stop once more; the second close finds the connection already
                // null.
                serverThread.Dispose();
                serverThread = null;
                OnStopped(EventArgs.Empty);
            }
        }

        /// <summary>
        /// <para>
        /// Gets a value that specifies whether the server is started.
        /// </para>
        /// <para>
        /// Type: <see cref="System.Boolean"/>.
        /// </para>
        /// <para>
        /// Default: <b>false</b>.
        /// </para>
        /// </summary>
        [Browsable(false)]
        public bool Active
        {
            get { return serverThread != null; }
        }

        /// <summary>
        /// <para>
        /// Gets local host IP address to bind server to.
        /// </para>
        /// <para>
        /// Type: <see cref="IPAddress"/>.
        /// </para>
        /// </summary>
        [Browsable(false)]
        public IPAddress LocalBindingIP
        {
            get
            {
                // An empty LocalBinding binds the server to all local interfaces.
                if (StringUtils.IsEmpty(LocalBinding))
                {
                    return IPAddress.Any;
                }
                else if (!Connection.IsHostIP(LocalBinding))
                {
                    // Code -2 when Connection.IsHostIP rejects the string. The property is
                    // evaluated on every read, which happens at Start and again for each datagram.
                    throw new SocketError("Invalid host address", -2);
                }
                return Connection.GetIPAddress(LocalBinding);
            }
        }

        /// <summary>
        /// <para>
        /// Gets or sets server name.
        /// </para>
        /// <para>
        /// Type: <see cref="string"/>.
        /// </para>
        /// </summary>
        public string ServerName
        {
            get { return serverName; }
            set { serverName = value; }
        }
        /// <summary>
        /// <para>
        /// Gets or sets server local port number.
        /// </para>
        /// <para>
        /// Type: <see cref="int"/>.
        /// </para>
        /// </summary>
        public int Port
        {
            get { return port; }
            // No check happens here; Start is the only place that requires Port to be positive.
            set { port = value; }
        }
        /// <summary>
        /// <para>
        /// Gets or sets server datagram size.
        /// </para>
        /// <para>
        /// Type: <see cref="int"/>.
        /// Default: 8192.
        /// </para>
        /// </summary>
        [DefaultValue(8192)]
        public int DatagramSize
        {
            get { return datagramSize; }
            set { datagramSize = value; }
        }
        /// <summary>
        /// <para>
        /// Gets or sets server bit-rate operations.
        /// </para>
        /// <para>
        /// Type: <see cref="int"/>.
        /// </para>
        /// </summary>
        [DefaultValue(0)]
        public int BitsPerSec
        {
            get { return bitsPerSec; }
            set { bitsPerSec = value; }
        }
        /// <summary>
        /// <para>
        /// Gets or sets server local binding.
        /// </para>
        /// <para>
        /// Type: <see cref="string"/>.
        /// Default: empty string.
        /// </para>
        /// </summary>
        [DefaultValue("")]
        public string LocalBinding
        {
            get { return localBinding; }
            set { localBinding = value; }
        }
        /// <summary>
        /// <para>
        /// Gets or sets custom server guard.
        /// </para>
        /// <para>
        /// Type: <see cref="ServerGuard"/>.
        /// Default: null.
        /// </para>
        /// </summary>
        [DefaultValue(null)]
        public ServerGuard Guard
        {
            get { return guard; }
            set { guard = value; }
        }

        /// <summary>
        /// The event is raised AFTER the server has started executing (i.e. is ready to accept requests).
        /// </summary>
        public event EventHandler Started
        {
            add { Events.AddHandler(started, value); }
            remove { Events.RemoveHandler(started, value); }
        }
        /// <summary>
        /// The event is raised AFTER the server has stopped.
        /// </summary>
        public event EventHandler Stopped
        {
            add { Events.AddHandler(stopped, value); }
            remove { Events.RemoveHandler(stopped, value); }
        }
        /// <summary>
        /// The event is raised when a error occur 
        /// </summary>
        public event UdpServerErrorEventHandler ServerError
        {
            add { Events.AddHandler(serverError, value); }
            remove { Events.RemoveHandler(serverError, value); }
        }
        /// <summary>
        /// The event occurs when a new udp connection has to be created.
        /// </summary>
        public event UdpCreateConnectionEventHandler CreateConnection
        {
            add { Events.AddHandler(createConnection, value); }
            remove { Events.RemoveHandler(createConnection, value); }
        }
        /// <summary>
        /// The event is raised AFTER the server has received requests.
        /// </summary>
        public event UdpConnectionDataEventHandler PacketRead
        {
            add { Events.AddHandler(packetRead, value); }
            remove { Events.RemoveHandler(packetRead, value); }
        }
        /// <summary>
        /// The event is raised AFTER the server has sent responses.
        /// </summary>
        public event UdpConnectionDataEventHandler PacketWrite
        {
            add { Events.AddHandler(packetWrite, value); }
            remove { Events.RemoveHandler(packetWrite, value); }
        }

        private static readonly object started = new object();
        private static readonly object stopped = new object();
        private static readonly object serverError = new object();
        private static readonly object createConnection = new object();
        private static readonly object packetRead = new object();
        private static readonly object packetWrite = new object();

        private UdpServerThread serverThread;
        private string serverName;
        private int port;
        private int datagramSize;
        private int bitsPerSec;
        private ServerGuard guard;
        private string localBinding;
	}
}
