namespace Expand.Net {
	using System;
	using System.ComponentModel;
	using System.Threading;
	using Expand.Net.Sspi;

	/// <summary>
	/// Base of the TCP client components: a blocking connection to Server and Port, optionally
	/// secured by TLS (implicit, or explicit through StartTls), with a keep-alive that calls
	/// SendKeepAlive once the connection has been idle for KeepAliveInactivityTimeout.
	/// </summary>
	public abstract class TcpClient: Component {
		public const string EOL = "\r\n";

		private static readonly object changed = new object();
		private static readonly object getCertificate = new object();
		private static readonly object verifyServer = new object();

		private TcpClientConnection connection;
		private FirewallSettings firewallSettings;
		private string server;
		private int port;
		private string defaultCharSet;
		private bool inProgress;
		private ClientTlsMode useTls;
		private CertificateVerifyFlags certificateFlags;
		private TlsFlags tlsFlags;
		private int keepAliveInactivityTimeout;
		private Timer keepAliveTimer;
		private int lastActivity;

		protected TcpClient() {
			this.connection = new TcpClientConnection();
			this.connection.NetworkStream = new NetworkStream();
			this.connection.Progress += new SocketProgressEventHandler(DoConnectionProgress);
			this.firewallSettings = new FirewallSettings();
			this.server = String.Empty;
			this.BatchSize = 8192;
			this.TimeOut = 60000;
			this.defaultCharSet = "ASCII";
			this.tlsFlags = TlsFlags.UseTLS;
			// A virtual call from the base constructor: the overrides return constants.
			this.port = this.GetDefaultPort();
		}

		/// <summary>
		/// Every byte read or written counts as activity for the keep-alive.
		/// </summary>
		private void DoConnectionProgress(object sender, SocketProgressEventArgs e) {
			this.lastActivity = Environment.TickCount;
		}

		private void DoGetCertificate(object sender, GetCertificateEventArgs e) {
			var handler = this.Events[TcpClient.getCertificate] as GetCertificateEventHandler;

			if(handler != null) {
				handler(this, e);
			}
		}

		private void DoVerifyServer(object sender, VerifyPeerEventArgs e) {
			var handler = this.Events[TcpClient.verifyServer] as VerifyPeerEventHandler;

			if(handler != null) {
				handler(this, e);
			}
		}

		/// <summary>
		/// Calls SendKeepAlive once the connection has been idle for the whole timeout, unless a
		/// command is in progress; otherwise the timer is set for the rest of the idle time.
		/// </summary>
		private void KeepAliveCallback(object state) {
			int timeOut = this.keepAliveInactivityTimeout;
			int idle = Environment.TickCount - this.lastActivity;

			try {
				if(idle >= timeOut && this.Active && !this.InProgress) {
					this.SendKeepAlive();
					idle = 0;
				}
			}
			catch(SocketError) {
			}
			catch(SspiError) {
			}

			lock(this) {
				if(this.keepAliveTimer != null) {
					this.keepAliveTimer.Change(Math.Max(timeOut - idle, 1000), Timeout.Infinite);
				}
			}
		}

		private void StartKeepAlive() {
			lock(this) {
				this.lastActivity = Environment.TickCount;

				if(this.keepAliveInactivityTimeout > 0) {
					this.keepAliveTimer = new Timer(new TimerCallback(KeepAliveCallback), null,
						this.keepAliveInactivityTimeout, Timeout.Infinite);
				}
			}
		}

		private void StopKeepAlive() {
			lock(this) {
				if(this.keepAliveTimer != null) {
					this.keepAliveTimer.Dispose();
					this.keepAliveTimer = null;
				}
			}
		}

		protected abstract int GetDefaultPort();

		/// <summary>
		/// Called after the connection has been idle for KeepAliveInactivityTimeout; clients send
		/// a command the server answers without side effects.
		/// </summary>
		protected virtual void SendKeepAlive() {
		}

		/// <summary>
		/// Connects the connection; with implicit TLS the handshake runs before this returns.
		/// </summary>
		protected virtual void OpenConnection(string server, int port) {
			this.Connection.NetworkStream = (this.UseTls == ClientTlsMode.Implicit) ? this.GetTlsStream() : new NetworkStream();
			this.Connection.Open(Expand.Net.Connection.GetIPAddress(server), port);
		}

		protected virtual void InternalOpen() {
			this.OpenConnection(this.Server, this.Port);
		}

		protected virtual void InternalClose() {
			this.StopKeepAlive();
			this.Connection.Close(true);
		}

		protected virtual void OnChanged(PropertyChangedEventArgs e) {
			var handler = this.Events[TcpClient.changed] as PropertyChangedEventHandler;

			if(handler != null) {
				handler(this, e);
			}
		}

		protected virtual void SetUseTls(ClientTlsMode value) {
			if(this.useTls != value) {
				this.useTls = value;
				this.OnChanged(new PropertyChangedEventArgs("UseTls"));
			}
		}

		/// <summary>
		/// Raises error 10057 (WSAENOTCONN) when the client is not connected.
		/// </summary>
		protected void CheckConnected() {
			if(!this.Active) {
				throw new SocketError("The connection is not open", 10057);
			}
		}

		/// <summary>
		/// A new TLS stream with the client's current settings; the server name is the target
		/// name its certificate is checked against.
		/// </summary>
		protected NetworkStream GetTlsStream() {
			var stream = new TlsNetworkStream();

			stream.TargetName = this.Server;
			stream.CertificateFlags = this.CertificateFlags;
			stream.TlsFlags = this.TlsFlags;
			stream.GetCertificate += new GetCertificateEventHandler(DoGetCertificate);
			stream.VerifyPeer += new VerifyPeerEventHandler(DoVerifyServer);

			return stream;
		}

		/// <summary>
		/// A stream that makes the FirewallSettings' SOCKS server connect to host and port, then
		/// goes on with the given stream.
		/// </summary>
		protected NetworkStream GetFirewallStream(NetworkStream stream, string host, int port) {
			return new SocksNetworkStream(stream, this.FirewallSettings, host, port);
		}

		/// <summary>
		/// Returns true when TLS was started: with UseTls Explicit, or Automatic when the server
		/// accepts it.
		/// </summary>
		protected bool ExplicitStartTls() {
			if(this.UseTls == ClientTlsMode.Explicit) {
				this.StartTls();
				return true;
			}

			if(this.UseTls == ClientTlsMode.Automatic) {
				try {
					this.StartTls();
					return true;
				}
				catch(TcpClientError) {
				}
			}

			return false;
		}

		/// <summary>
		/// Secures the open connection: the subclasses first ask the server for it, then call
		/// this to run the client handshake.
		/// </summary>
		public virtual void StartTls() {
			this.CheckConnected();
			this.Connection.NetworkStream = this.GetTlsStream();
			this.Connection.NetworkStream.OpenClientSession();
			this.Connection.ProcessNextAction();
		}

		/// <summary>
		/// Does nothing when already connected. A failed open closes the connection again.
		/// </summary>
		public void Open() {
			if(this.Active) {
				return;
			}

			try {
				this.InternalOpen();
			}
			catch {
				this.Connection.Abort();
				throw;
			}

			this.StartKeepAlive();
		}

		public void Close() {
			this.InternalClose();
		}

		protected override void Dispose(bool disposing) {
			if(disposing && this.connection != null) {
				this.Close();
				this.connection.Dispose();
				this.connection = null;
			}

			base.Dispose(disposing);
		}

		[Browsable(false)]
		public TcpClientConnection Connection {
			get {
				return this.connection;
			}
		}

		[Browsable(false)]
		public bool Active {
			get {
				return this.Connection.Active;
			}
		}

		/// <summary>
		/// Set while a command exchange runs; it holds back the keep-alive and the closing
		/// exchange.
		/// </summary>
		[Browsable(false)]
		public bool InProgress {
			get {
				return this.inProgress;
			}

			set {
				this.inProgress = value;
			}
		}

		[DefaultValue("")]
		public string Server {
			get {
				return this.server;
			}

			set {
				if(this.server != value) {
					this.server = value;
					this.OnChanged(new PropertyChangedEventArgs("Server"));
				}
			}
		}

		/// <summary>
		/// Defaults to the protocol's port.
		/// </summary>
		public int Port {
			get {
				return this.port;
			}

			set {
				if(this.port != value) {
					this.port = value;
					this.OnChanged(new PropertyChangedEventArgs("Port"));
				}
			}
		}

		[DefaultValue(60000)]
		public int TimeOut {
			get {
				return this.Connection.TimeOut;
			}

			set {
				if(this.TimeOut != value) {
					this.Connection.TimeOut = value;
					this.OnChanged(new PropertyChangedEventArgs("TimeOut"));
				}
			}
		}

		[DefaultValue(8192)]
		public int BatchSize {
			get {
				return this.Connection.BatchSize;
			}

			set {
				if(this.BatchSize != value) {
					this.Connection.BatchSize = value;
					this.OnChanged(new PropertyChangedEventArgs("BatchSize"));
				}
			}
		}

		[DefaultValue(0)]
		public int BitsPerSec {
			get {
				return this.Connection.BitsPerSec;
			}

			set {
				if(this.BitsPerSec != value) {
					this.Connection.BitsPerSec = value;
					this.OnChanged(new PropertyChangedEventArgs("BitsPerSec"));
				}
			}
		}

		[DefaultValue("ASCII")]
		public string DefaultCharSet {
			get {
				return this.defaultCharSet;
			}

			set {
				if(this.defaultCharSet != value) {
					this.defaultCharSet = value;
					this.OnChanged(new PropertyChangedEventArgs("DefaultCharSet"));
				}
			}
		}

		/// <summary>
		/// Milliseconds of inactivity after which SendKeepAlive is called; 0 turns it off. It takes
		/// effect from the next Open.
		/// </summary>
		[DefaultValue(0)]
		public int KeepAliveInactivityTimeout {
			get {
				return this.keepAliveInactivityTimeout;
			}

			set {
				if(this.keepAliveInactivityTimeout != value) {
					this.keepAliveInactivityTimeout = value;
					this.OnChanged(new PropertyChangedEventArgs("KeepAliveInactivityTimeout"));
				}
			}
		}

		[DefaultValue(ClientTlsMode.None)]
		public ClientTlsMode UseTls {
			get {
				return this.useTls;
			}

			set {
				this.SetUseTls(value);
			}
		}

		[DefaultValue(CertificateVerifyFlags.None)]
		public CertificateVerifyFlags CertificateFlags {
			get {
				return this.certificateFlags;
			}

			set {
				if(this.certificateFlags != value) {
					this.certificateFlags = value;
					this.OnChanged(new PropertyChangedEventArgs("CertificateFlags"));
				}
			}
		}

		[DefaultValue(TlsFlags.UseTLS)]
		public TlsFlags TlsFlags {
			get {
				return this.tlsFlags;
			}

			set {
				if(this.tlsFlags != value) {
					this.tlsFlags = value;
					this.OnChanged(new PropertyChangedEventArgs("TlsFlags"));
				}
			}
		}

		/// <summary>
		/// The SOCKS server that data connections, such as FTP's, are made through.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public FirewallSettings FirewallSettings {
			get {
				return this.firewallSettings;
			}
		}

		public event PropertyChangedEventHandler Changed {
			add {
				this.Events.AddHandler(TcpClient.changed, value);
			}

			remove {
				this.Events.RemoveHandler(TcpClient.changed, value);
			}
		}

		/// <summary>
		/// Asks for the client certificate that the TLS server requests.
		/// </summary>
		public event GetCertificateEventHandler GetCertificate {
			add {
				this.Events.AddHandler(TcpClient.getCertificate, value);
			}

			remove {
				this.Events.RemoveHandler(TcpClient.getCertificate, value);
			}
		}

		/// <summary>
		/// Lets the application decide on the server certificate of a TLS connection.
		/// </summary>
		public event VerifyPeerEventHandler VerifyServer {
			add {
				this.Events.AddHandler(TcpClient.verifyServer, value);
			}

			remove {
				this.Events.RemoveHandler(TcpClient.verifyServer, value);
			}
		}
	}
}
