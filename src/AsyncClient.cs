using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using Expand.Net.Sspi;

namespace Expand.Net
{
	/// <summary>Provides data for the Connected event.</summary>
	/// <remarks>
	/// <para>The <see cref="AsyncClient.Connected">Connected</see> event signals the state of the
	/// connection to an AsyncClient component.  It indicates that the connection to another computer on
	/// the Internet is open and then passes possible errors or other information as properties of an
	/// AsyncConnectEventArgs object.</para>
	/// <para>A Connected event handler is called after the connection is successfully established and the
	/// load/store data phase is entered.  It should be expected and is important that the Connected event
	/// will not occur, or will be put off indefinitely, until the application yields control to its
	/// components.</para>
	/// </remarks>
	/// <seealso cref="AsyncClient.Connected"/>
	public class AsyncConnectEventArgs : EventArgs
	{
		private NetworkStreamAction nextAction;

		/// <summary>Creates a new AsyncConnectEventArgs object.</summary>
		/// <param name="nextAction">
		/// Parameter containing an appropriate value from the NetworkStreamAction enum.
		/// </param>
		public AsyncConnectEventArgs(NetworkStreamAction nextAction) {
			this.nextAction = nextAction;
		}

		/// <summary>Informs the action the connection should perform after it is established.</summary>
		/// <remarks>
		/// <para>When using the FtpsClient or SmtpsClient classes for secure connections, this parameter
		/// should be NetworkStreamAction.Write.  Other implementations based on the AsyncClient and
		/// TlsNetworkStream classes should also follow this rule.</para>
		/// </remarks>
		public NetworkStreamAction NextAction {
			get { return nextAction; }
		}
	}

	/// <summary>Represents a specialized instance of the Connection class for asynchronous communication.</summary>
	public class AsyncConnection : Connection
	{
		private byte[] readBuffer;
		private int readBytes;

		private Stream writeData;
		private int writeBytes;
		private long totalWriteBytes;

		internal AsyncClient owner;

		/// <summary>
		/// Runs on a socket thread once the asynchronous connect finishes. It locks the connection
		/// so it cannot overlap the read and write callbacks or Dispose clearing owner. A null
		/// Socket means the connection was closed while the connect was pending, so the result is
		/// dropped.
		/// </summary>
		private void ConnectCallback(IAsyncResult ar) {
			lock (this) {
				if (Socket != null) {
					// A failed connect raises Disconnected instead of Connected, so Connected is
					// raised only for a connection that really opened. Close releases the socket.
					try {
						Socket.EndConnect(ar);
					} catch (SocketException) {
						if (owner != null) {
							owner.HandleClose();
						}
						return;
					}

					// Once Dispose has detached the owner, no reads start and no events are raised
					// for a component that no longer exists.
					if (owner != null) {
						// The connection is marked active before the first receive is posted and
						// before Connected fires, so Active already reads true inside the handler.
						SetActive(true);
						BeginRead();

						owner.HandleConnect(NetworkStream.NextAction);
					}
				}
			}
		}

		/// <summary>
		/// Completes one posted receive. The received bytes stay in readBuffer until
		/// NetworkStreamRead copies them out and posts the next receive, so only one receive is
		/// ever outstanding.
		/// </summary>
		private void ReadCallback(IAsyncResult ar) {
			lock (this) {
				if (Socket != null) {
					// get count of bytes read from socket
					readBytes = Socket.EndReceive(ar);

					if (owner != null) {
						// A zero-byte receive means the peer closed the stream, and Disconnected
						// is raised through HandleClose. No further receive is posted after it.
						if (readBytes == 0) {
							owner.HandleClose();
						} else if (readBytes > 0) {
							// Read only tells the owner that data is waiting. The owner must then
							// call ReadData, which drains readBuffer and posts the next receive;
							// otherwise reading stops.
							owner.OnRead(EventArgs.Empty);
						}
					}
				}
			}
		}

		/// <summary>
		/// Completes one send of a chunk that BeginWrite took from writeData. It advances the
		/// running total and either sends the next chunk or finishes the batch.
		/// </summary>
		private void WriteCallback(IAsyncResult ar) {
			lock (this) {
				// Stays 0 when the socket has gone, so the position rewind below moves back over
				// the whole chunk.
				int bytesSent = 0;

				if (Socket != null) {
					bytesSent = Socket.EndSend(ar);
					// Throttles by the number of bytes just sent, matching the DoSleep call on the
					// read side.
					DoSleep(bytesSent);
				}

				totalWriteBytes += bytesSent;

				// For a partial send, writeData.Position is moved back to just after the last byte
				// actually sent, so the remainder goes out in the next chunk. Example: writeBytes
				// 8192, bytesSent 5000, Position 8192 gives a seek to 5000.
				if (bytesSent < writeBytes) {
					writeData.Seek(writeData.Position - writeBytes + bytesSent, SeekOrigin.Begin);
				}

				NetworkStream.UpdateProgress(bytesSent);

				// Keeps sending until every buffered byte has been sent, unless NeedStop asks for
				// the transfer to end early.
				if (totalWriteBytes < writeData.Length && !NeedStop()) {
					BeginWrite();
				} else {
					// Resetting the counters and emptying writeData ends the batch. The next
					// NetworkStreamWrite sees Length 0 and starts a new send.
					totalWriteBytes = 0;
					writeBytes = 0;
					writeData.SetLength(0L);

					if (owner != null) {
						owner.OnWrite(EventArgs.Empty);
					}
				}
			}
		}

		/// <summary>
		/// Posts one receive sized by the batch size. A non-positive batch size posts nothing, so
		/// reading stops silently.
		/// </summary>
		private void BeginRead() {
			lock (this) {
				int batchSize = NetworkStream.GetBatchSize();
			
				if (batchSize <= 0) {
					return;
				}

				// A fresh buffer is allocated for each receive, so data held over from the
				// previous receive is never overwritten by a pending one.
				readBuffer = new byte[batchSize];
				readBytes = 0;

				Socket.BeginReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None,
					new AsyncCallback(ReadCallback), this);
			}
		}

		/// <summary>Once data is loaded in the InternalStream object, sends it to the communication channel.</summary>
		public void BeginWrite() {
			lock (this) {
				// The chunk size is the batch size, trimmed below to the unsent remainder.
				// Example: batch 8192, 20000 bytes queued and 16384 sent gives a 3616-byte chunk.
				writeBytes = NetworkStream.GetBatchSize();

				if (writeBytes <= 0) {
					return;
				}

				if (writeBytes > (writeData.Length - totalWriteBytes)) {
					writeBytes = (int)(writeData.Length - totalWriteBytes);
				}

				// A zero-length chunk or a closed socket sends nothing, and the Write event does
				// not fire for that call.
				if (writeBytes > 0 && Socket != null) {
					byte[] buffer = new byte[writeBytes];
					// Reads from writeData's current position, which WriteCallback keeps aligned
					// with the first unsent byte.
					writeData.Read(buffer, 0, writeBytes);

					Socket.BeginSend(buffer, 0, writeBytes, SocketFlags.None, 
						new AsyncCallback(WriteCallback), this);
				}
			}
		}

		/// <summary>Releases resources used by the AsyncConnection.</summary>
		protected override void Dispose(bool disposing) {
			// Only the managed buffer is released here. The socket is left to the base Dispose.
			if (disposing && writeData != null) {
				writeData.Close();
				writeData = null;
			}

			base.Dispose(disposing);
		}

		/// <summary>Implements an asynchronous connection method for a transport protocol.</summary>
		/// <remarks>
		/// <para>Methods such as ConnectTo or AcceptFrom and open handles should call this method.
		/// All exceptions that occur before this connection is made should be reported.</para>
		/// <para>Derived classes should provide an asynchronous connection method for the transport
		/// protocol being implemented.</para>
		/// <para>Protection methods, such as security handshake, should not be performed in this call.
		/// This point is the last for section independent call. Any protection method should be
		/// implemented as an attribute of this communication channel or overriding it.</para>
		/// </remarks>
		/// <returns>true if successful.</returns>
		/// <seealso cref="NetworkStreamAccept"/>
		protected internal override bool NetworkStreamConnect(System.Net.EndPoint endPoint) {
			// Returns before the connection exists. Success or failure surfaces in
			// ConnectCallback, so true here only means the attempt was started.
			Socket.BeginConnect(endPoint, new AsyncCallback(ConnectCallback), this);
			return true;
		}

		/// <summary>Implements an asynchronous accept connection method for a transport protocol.</summary>
		/// <seealso cref="NetworkStreamConnect"/>
		protected internal override void NetworkStreamAccept() {
		}

		/// <summary>Reads data asynchronously from the connection.</summary>
		/// <remarks>
		/// <para>Derived classes that need only to implement an asynchronous communication method
		/// should overwrite this call. It indicates that the component should retrieve a block of
		/// data and store it in the InternalStream object.</para>
		/// </remarks>
		/// <returns>true if successful.</returns>
		/// <seealso cref="NetworkStreamWrite"/>
		protected internal override bool NetworkStreamRead(Stream data) {
			// Copies out whatever the last receive delivered and then posts the next receive.
			// With no bytes pending, a receive is still outstanding, so none is posted.
			lock (this) {
				if (readBytes > 0) {
					data.Write(readBuffer, 0, readBytes);

					NetworkStream.UpdateProgress(readBytes);
					DoSleep(readBytes);

					// Cleared so the same bytes cannot be copied twice if this is called again
					// before the next receive completes.
					readBytes = 0;

					BeginRead();
				}
			}

			return true;
		}

		/// <summary>Writes data asynchronously for the connection.</summary>
		/// <remarks>
		/// <para>Derived classes that need only to implement an asynchronous communication method
		/// should overwrite this call. It indicates that the component should send a block of data
		/// already contained in the InternalStream object to the peer across the communication channel.</para>
		/// </remarks>
		/// <returns>true when successful</returns>
		/// <seealso cref="NetworkStreamRead"/>
		protected internal override bool NetworkStreamWrite(Stream data) {
			// Appends data to the pending send buffer. A send is started only if none is in
			// progress; otherwise the running callback chain picks up the appended bytes, because
			// it compares against writeData.Length.
			lock (this) {
				bool sending = (writeData.Length > 0);
				long pos = writeData.Position;

				// The append goes to the end, then the read position is restored so bytes still
				// waiting to be sent are not skipped.
				writeData.Seek(0, SeekOrigin.End);
				StreamUtils.Copy(data, writeData, 0);
				writeData.Position = pos;

				// An empty buffer means no send chain is running. Progress is reset and the first
				// chunk is started here.
				if (!sending) {
					InitProgress(0, 0);
					BeginWrite();
				}
			}

			return true;
		}

		/// <summary>Not available. Returns always a "false" value.</summary>
		/// <seealso cref="NetworkStreamWriteTo"/>
		protected internal override bool NetworkStreamReadFrom(Stream data, ref System.Net.EndPoint peerEP) {
			return false;
		}

		/// <summary>Not available. Returns always a "false" value.</summary>
		/// <seealso cref="NetworkStreamReadFrom"/>
		protected internal override bool NetworkStreamWriteTo(Stream data, System.Net.EndPoint peerEP) {
			return false;
		}

		/// <summary>Creates a new instance of a AsyncConnection class.</summary>
		/// <returns>A new instance of a AsyncConnection object.</returns>
		public AsyncConnection() : base() {
			// Owned by this connection for its whole lifetime and emptied after each completed
			// batch rather than replaced.
			writeData = new MemoryStream();
		}

		/// <summary>
		/// Get a block of data from the peer using the communication channel and store it in
		/// the InternalStream object.
		/// </summary>
		/// <remarks>
		/// <para>Derived classes that implement a new transport protocol should call this
		/// method instead of read from the stream directly.</para>
		/// </remarks>
		/// <returns>next network action to be performed once this function is complete.</returns>
		/// <seealso cref="WriteData"/>
		/// <seealso cref="NetworkStreamRead"/>
		public override NetworkStreamAction ReadData(Stream data) {
			NetworkStream.Read(data);
			return NetworkStream.NextAction;
		}

		/// <summary>
		/// Once data is loaded in the data object, sends it to the communication channel.
		/// </summary>
		/// <remarks>
		/// <para>Derived classes that implement a new transport protocol should call this
		/// method instead of the stream directly.</para>
		/// </remarks>
		/// <returns>next network action to be performed once this function is complete.</returns>
		/// <seealso cref="ReadData"/>
		/// <seealso cref="NetworkStreamWrite"/>
		public override NetworkStreamAction WriteData(Stream data) {
			NetworkStream.Write(data);
			return NetworkStream.NextAction;
		}
	}

	/// <summary>Encapsulates asynchronous client connections for different transport protocols.</summary>
	[ToolboxBitmap(typeof(AsyncClient), "AsyncClient.bmp")]
	public class AsyncClient : Component
	{
		private string server;
		private int port;
		private string localBinding;

		private int timeOut;
		private SocketType socketType;
		private ProtocolType socketProtocol;

		private bool useTLS;
		private CertificateVerifyFlags certificateFlags;
		private TlsFlags tlsFlags;

		private AsyncConnection connection;
		private bool isClosed;

		/// <summary>
		/// Forwards the TLS stream's events to the component's events so handlers are attached to
		/// the AsyncClient, not to a per-connection stream.
		/// </summary>
		private void DoGetCertificate(object sender, GetCertificateEventArgs e) {
			OnGetCertificate(e);
		}

		private void DoVerifyServer(object sender, VerifyPeerEventArgs e) {
			OnVerifyServer(e);
		}

		/// <summary>
		/// A new TLS stream is built on each Open, taking the current property values at that
		/// moment. Changes made after Open do not reach the running connection.
		/// </summary>
		private void AssignTlsStream(AsyncConnection connection) {
			TlsNetworkStream securityStream = new TlsNetworkStream();
			connection.NetworkStream = securityStream;

			securityStream.CertificateFlags = CertificateFlags;
			securityStream.TlsFlags = TlsFlags;
			// The server name is passed as the target name for certificate checks, so Server
			// should hold the host name rather than an IP address when certificates are verified.
			securityStream.TargetName = Server;
			securityStream.GetCertificate += new GetCertificateEventHandler(DoGetCertificate);
			securityStream.VerifyPeer += new VerifyPeerEventHandler(DoVerifyServer);
		}

		/// <summary>
		/// Sets up the connection before the BatchSize and BitsPerSec setters run, because those
		/// setters forward to Connection.
		/// </summary>
		private void Init() {
			connection = new AsyncConnection();
			connection.owner = this;
			BatchSize = 8192;
			BitsPerSec = 0;
			timeOut = 60000;
			socketType = SocketType.Stream;
			socketProtocol = ProtocolType.Tcp;
		}

		internal void HandleConnect(NetworkStreamAction nextAction) {
			OnConnected(new AsyncConnectEventArgs(nextAction));
		}

		/// <summary>
		/// Close, a zero-byte receive and a failed connect can end the connection. The isClosed
		/// flag makes Disconnected fire only once per Open.
		/// </summary>
		internal void HandleClose() {
			if (!isClosed) {
				isClosed = true;
				OnDisconnected(EventArgs.Empty);
			}
		}

		/// <summary>Releases resources used by the AsyncClient.</summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				// Close goes through the Connection property, so a second Dispose, which finds
				// it null, skips it.
				if (connection != null) {
					Close();

					// Clears owner under the same lock the socket callbacks take, so any callback
					// that has not yet run sees null and raises no events on a disposed component.
					lock (connection) {
						connection.owner = null;
					}

					connection.Dispose();
					connection = null;
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>Raises the Changed event.</summary>
		protected virtual void OnChanged(PropertyChangedEventArgs e) {
			PropertyChangedEventHandler evHandler = (PropertyChangedEventHandler) Events[changed];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Raises the Connected event.</summary>
		protected virtual void OnConnected(AsyncConnectEventArgs e) {
			AsyncConnectEventHandler evHandler = (AsyncConnectEventHandler) Events[connected];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Raises the Connecting event.</summary>
		protected virtual void OnConnecting(EventArgs e) {
			EventHandler evHandler = (EventHandler) Events[connecting];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Raises the Disconnected event.</summary>
		protected virtual void OnDisconnected(EventArgs e) {
			EventHandler evHandler = (EventHandler) Events[disconnected];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Raised after data was received from server.</summary>
		protected internal virtual void OnRead(EventArgs e) {
			EventHandler evHandler = (EventHandler) Events[read];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Raised after data was sent from the client.</summary>
		protected internal virtual void OnWrite(EventArgs e) {
			EventHandler evHandler = (EventHandler) Events[write];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Raises the GetCertificate event.</summary>
		protected virtual void OnGetCertificate(GetCertificateEventArgs e) {
			GetCertificateEventHandler evHandler = (GetCertificateEventHandler) Events[getCertificate];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Raises the VerifyServer event.</summary>
		protected virtual void OnVerifyServer(VerifyPeerEventArgs e) {
			VerifyPeerEventHandler evHandler = (VerifyPeerEventHandler) Events[verifyServer];

			if (evHandler != null) {
				evHandler(this, e);
			}
		}

		/// <summary>Creates a new instance of the AsyncClient class.</summary>
		/// <returns>A new instance of the AsyncClient class.</returns>
		/// <remarks>Object default properties are set as follows:
		/// <para>Port: 0</para>
		/// <para>BatchSize: 8192</para>
		/// <para>BitsPerSec: 0</para>
		/// <para>TimeOut: 60000</para>
		/// <para>SocketType: Stream</para>
		/// <para>SocketProtocol: Tcp</para>
		/// </remarks>
		public AsyncClient() : base() {
			Init();
		}

		/// <summary>
		/// Opens an asynchronous connection to a transport address for client applications.
		/// </summary>
		/// <remarks>
		/// <para>The <b>Server</b> property value must contain a valid IP address or host name,
		/// preferably the <b>host name</b>.  The <b>Port</b> property value must contain a valid
		/// service protocol port in the range <b>0</b> and <b>65535</b>.  The <b>Open</b> method
		/// may throw an exception if the <b>Server</b> property contains a badly formed host
		/// name or if the <b>Port</b> property contains a value outside the valid range.  The
		/// <b>Open</b> method will return immediately but no get/put message steps are allowed
		/// until the <b>Connected</b> event is fired.</para>
		/// </remarks>
		public void Open() {
			// Resets the closed flag so Disconnected can fire again for this new connection.
			isClosed = false;

			if (UseTLS) {
				AssignTlsStream(Connection);
			} else {
				Connection.NetworkStream = new NetworkStream();
			}

			// The socket is created after the stream is chosen, because the stream's Bind and
			// Connect calls below use it.
			Connection.CreateSocket(SocketType, SocketProtocol);

			if (!StringUtils.IsEmpty(LocalBinding)) {
				Connection.NetworkStream.Bind(Expand.Net.Connection.GetBindingIPAddress(LocalBinding), 0);
			}

			OnConnecting(EventArgs.Empty);
			// Returns right away. Connected is raised later from ConnectCallback on another
			// thread, and no data may be exchanged before then.
			Connection.NetworkStream.Connect(Expand.Net.Connection.GetIPAddress(server), Port);
		}

		/// <summary>
		/// Closes an asynchronous connection to a transport address for client applications.
		/// </summary>
		/// <remarks>
		/// <para>The asynchronous component is deactivated when this method is called.  The
		/// Disconnected event is fired when the connection is closed.</para>
		/// </remarks>
		public NetworkStreamAction Close() {
			NetworkStreamAction nextAction;

			// A result other than None means the stream still has closing steps to perform, such
			// as a TLS shutdown. CloseEnd and Disconnected are then left until those steps finish.
			nextAction = Connection.Close(true);
			if (nextAction == NetworkStreamAction.None) {
				Connection.CloseEnd();
				HandleClose();
			}

			return nextAction;
		}

		/// <summary>Determines the server owner of the TCP port to connect.</summary>
		[DefaultValue("")]
		public string Server {
			get {
				return server;
			}

			set {
				if (server != value) {
					server = value;
					OnChanged(new PropertyChangedEventArgs("Server"));
				}
			}
		}

		/// <summary>Determines the port of the server to connect.</summary>
		public int Port {
			get {
				return port;
			}

			set {
				if (port != value) {
					port = value;
					OnChanged(new PropertyChangedEventArgs("Port"));
				}
			}
		}

		/// <summary>Determines local bind address to use when connecting to the server.</summary>
		[DefaultValue("")]
		public string LocalBinding {
			get {
				return localBinding;
			}

			set {
				if (localBinding != value) {
					localBinding = value;
					OnChanged(new PropertyChangedEventArgs("LocalBinding"));
				}
			}
		}

		/// <summary>Determines the size of the buffer used when passing data synchronously in the peer application.</summary>
		[DefaultValue(8192)]
		public int BatchSize {
			get {
				return Connection.BatchSize;
			}

			set {
				// The comparison goes through the getter, so the value is stored on Connection and
				// survives across Open calls.
				if (BatchSize != value) {
					Connection.BatchSize = value;
					OnChanged(new PropertyChangedEventArgs("BatchSize"));
				}
			}
		}

		/// <summary>Determines the maximum speed allowed for the load/store data algorithm.</summary>
		[DefaultValue(0)]
		public int BitsPerSec {
			get {
				return Connection.BitsPerSec;
			}

			set {
				if (BitsPerSec != value) {
					Connection.BitsPerSec = value;
					OnChanged(new PropertyChangedEventArgs("BitsPerSec"));
				}
			}
		}

		/// <summary>Determines the maximum number of milliseconds before a connection times out.</summary>
		[DefaultValue(60000)]
		public int TimeOut {
			get {
				return timeOut;
			}

			set {
				if (timeOut != value) {
					timeOut = value;
					OnChanged(new PropertyChangedEventArgs("TimeOut"));
				}
			}
		}

		/// <summary>Determines the type of data communication to use.</summary>
		[DefaultValue(SocketType.Stream)]
		public SocketType SocketType {
			get {
				return socketType;
			}

			set {
				if (socketType != value) {
					socketType = value;
					OnChanged(new PropertyChangedEventArgs("SocketType"));
				}
			}
		}

		/// <summary>Determines the network layer protocol to use.</summary>
		[DefaultValue(ProtocolType.Tcp)]
		public ProtocolType SocketProtocol {
			get {
				return socketProtocol;
			}

			set {
				if (socketProtocol != value) {
					socketProtocol = value;
					OnChanged(new PropertyChangedEventArgs("SocketProtocol"));
				}
			}
		}

		/// <summary>Determines if encryption is done on the client side on the basis of TLS section.</summary>
		[DefaultValue(false)]
		public bool UseTLS {
			get {
				return useTLS;
			}

			set {
				if (useTLS != value) {
					useTLS = value;
					OnChanged(new PropertyChangedEventArgs("UseTLS"));
				}
			}
		}

		/// <summary>Determines rules for validation of all certificates sent by the server in client applications.</summary>
		/// <remarks>
		/// <para>When an SSL/TLS connection is made to a server machine, a set of certificates is
		/// sent with a three-step handshake.  The first certificate of this set is the server
		/// certificate, and if the validation of this first certificate fails then the connection
		/// will be closed before the load/store data phase is entered.  Following certificates may
		/// have other purposes, like signing the server certificate.</para>
		/// <para>The value of this property indicates how these certificates should be validated in
		/// client applications.</para>
		/// </remarks>
		[DefaultValue(CertificateVerifyFlags.None)]
		public CertificateVerifyFlags CertificateFlags {
			get {
				return certificateFlags;
			}

			set {
				if (CertificateFlags != value) {
					certificateFlags = value;
					OnChanged(new PropertyChangedEventArgs("CertificateFlags"));
				}
			}
		}

		/// <summary>Determines client-side TLS related options to be requested.</summary>
		[DefaultValue(TlsFlags.UseTLS)]
		public TlsFlags TlsFlags {
			get {
				return tlsFlags;
			}

			set {
				if (TlsFlags != value) {
					tlsFlags = value;
					OnChanged(new PropertyChangedEventArgs("TlsFlags"));
				}
			}
		}

		/// <summary>
		/// Determines connection object associated to the AsyncClient component.
		/// </summary>
		[Browsable(false)]
		public AsyncConnection Connection {
			get {
				return connection;
			}
		}

		/// <summary>
		/// Determines if the AsyncClient is in the load/store data phase of the connection.
		/// </summary>
		[Browsable(false)]
		public bool Active {
			get {
				return Connection.Active;
			}
		}

		/// <summary>
		/// Keys for the component's EventHandlerList. They are static so every instance uses the
		/// same key objects.
		/// </summary>
		private static readonly object changed = new object();
		private static readonly object connected = new object();
		private static readonly object connecting = new object();
		private static readonly object disconnected = new object();
		private static readonly object read = new object();
		private static readonly object write = new object();

		private static readonly object verifyServer = new object();
		private static readonly object getCertificate = new object();

		/// <summary>Indicates a property value of the component has changed.</summary>
		public event PropertyChangedEventHandler Changed {
			add {
				Events.AddHandler(changed, value);
			}

			remove {
				Events.RemoveHandler(changed, value);
			}
		}

		/// <summary>Indicates the connection to a client asynchronous communication channel is open.</summary>
		public event AsyncConnectEventHandler Connected {
			add {
				Events.AddHandler(connected, value);
			}

			remove {
				Events.RemoveHandler(connected, value);
			}
		}

		/// <summary>Indicates the connection to a client asynchronous communication channel is opening.</summary>
		public event EventHandler Connecting {
			add {
				Events.AddHandler(connecting, value);
			}

			remove {
				Events.RemoveHandler(connecting, value);
			}
		}

		/// <summary>Indicates the connection to a client asynchronous communication channel has been closed.</summary>
		public event EventHandler Disconnected {
			add {
				Events.AddHandler(disconnected, value);
			}

			remove {
				Events.RemoveHandler(disconnected, value);
			}
		}

		/// <summary>Indicates a set of data has arrived from the server application.</summary>
		public event EventHandler Read {
			add {
				Events.AddHandler(read, value);
			}

			remove {
				Events.RemoveHandler(read, value);
			}
		}

		/// <summary>Indicates the last set of data to be sent to the server has been delivered.</summary>
		public event EventHandler Write {
			add {
				Events.AddHandler(write, value);
			}

			remove {
				Events.RemoveHandler(write, value);
			}
		}

		/// <summary>Requests the certificate to be sent to the server in client applications.</summary>
		public event GetCertificateEventHandler GetCertificate {
			add {
				Events.AddHandler(getCertificate, value);
			}

			remove {
				Events.RemoveHandler(getCertificate, value);
			}
		}

		/// <summary>Determines custom validation of the server certificate in client applications.</summary>
		public event VerifyPeerEventHandler VerifyServer {
			add {
				Events.AddHandler(verifyServer, value);
			}

			remove {
				Events.RemoveHandler(verifyServer, value);
			}
		}
	}
}
