/*
 * Implements an abstract TCP server component and the TLS stream it can attach to connections.
 * TcpServer holds settings and starts and stops a ServerThread; Active is true whenever that
 * thread is set. Its events live in the Component event list, keyed by private static objects, and
 * the thread calls back into the protected internal On* methods and ReadConnection.
 * AssignTlsStream gives a connection a TlsNetworkStream whose certificate and peer-verification
 * callbacks lead back to the server's GetCertificate and VerifyClient events. TlsNetworkStream
 * drives an SSPI context through handshake, decryption and encryption. The last SspiReturnCode,
 * kept in sspiResult, decides what Read, Write and Authenticate do next and which action
 * SetNextAction requests.
 */
namespace Expand.Net {
	using System;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Collections;
	using System.ComponentModel;
	using Expand.Net.Sspi;

  /// <summary>
  /// Subclasses only have to supply CreateDefaultConnection. Everything else, including the
  /// connection lifecycle events, works through the ServerThread created in Start.
  /// </summary>
  public abstract class TcpServer : Component {
    /// <summary>
    /// Lowest non-zero session timeout in milliseconds accepted by SessionTimeOut.
    /// </summary>
    public const         int                         MinSessionTimeout         = 5000;

    /// <summary>
    /// Non-null exactly while the server runs. Active, Connections, CloseConnection and BeginRead
    /// all go through it, so the last two need a started server.
    /// </summary>
    private              ServerThread                serverThread              = null;
    private              string                      serverName;
    private              int                         port;
	  private              int                         batchSize;
	  private              int                         bitsPerSec;
	  private              int                         maxConnectionQueue;
	  private              ServerTlsMode               useTls;
	  private              TlsFlags                    tlsFlags;
	  private              bool                        requireClientCertificate;
    private              int                         sessionTimeOut;
	  private              ServerGuard                 guard;
    private              string                      localBinding;

    /// <summary>
    /// Keys for the Component Events list. Each event's add and remove accessors and its On* raiser
    /// use the same object, so a handler is found only under its own key.
    /// </summary>
    private              static readonly object      started                   = new object ();
    private              static readonly object      stopped                   = new object ();
    private              static readonly object      serverError               = new object ();
    private              static readonly object      createConnection          = new object ();
    private              static readonly object      connectionAccepted        = new object ();
    private              static readonly object      connectionClosed          = new object ();
    private              static readonly object      connectionRead            = new object ();
    private              static readonly object      connectionWrite           = new object ();
    private              static readonly object      getCertificate            = new object ();
    private              static readonly object      verifyClient              = new object ();

    /// <summary>
    /// Called by CreateNewConnection only when no CreateConnection handler supplied a connection.
    /// </summary>
    protected abstract UserConnection CreateDefaultConnection ();

    /// <summary>
    /// Hands the stream's certificate request to the GetCertificate event using the same args
    /// object, so a certificate a handler sets reaches the stream's Authenticate.
    /// </summary>
    private void DoGetCertificate (object sender, GetCertificateEventArgs e) {
      OnGetCertificate (e);
    }

    /// <summary>
    /// Wraps the stream's result in VerifyClientEventArgs with the owning UserConnection and raises
    /// VerifyClient. It then copies Verified back, so the handler's decision is what DoVerifyPeer
    /// sees. The sender must be a NetworkStream attached to a UserConnection, or the casts throw.
    /// </summary>
    private void DoVerifyClient (object sender, VerifyPeerEventArgs e) {
      VerifyClientEventArgs verifyClientArgs = new VerifyClientEventArgs ((UserConnection) ((NetworkStream) sender).Connection, e.Certificate, e.StatusText, e.StatusCode, e.Verified);
      OnVerifyClient (verifyClientArgs);
      e.Verified = verifyClientArgs.Verified;
    }

    protected void CloseConnection (UserConnection connection) {
      serverThread.CloseConnection (connection);
    }

    /// <summary>
    /// Queues the next asynchronous read with the server thread's ReadCallback. A socket failure
    /// closes the connection before the exception is rethrown, so the connection is not left open
    /// after a failed read request.
    /// </summary>
    protected void BeginRead (UserConnection connection) {
      try {
        connection.BeginRead (new AsyncCallback (serverThread.ReadCallback));
      } catch (SocketException) {
        serverThread.CloseConnection (connection);
        throw;
      }
    }

    /// <summary>
    /// Reads the available data into a fresh buffer and rewinds it so handlers see it from the
    /// start. It then raises ConnectionRead and queues the next read in finally, even if a handler
    /// throws. If ReadData itself throws, no new read is queued. The buffer is disposed after the
    /// event, so handlers must copy whatever they keep.
    /// </summary>
    protected internal virtual void ReadConnection (UserConnection connection) {
      using (MemoryStream buffer = new MemoryStream ()) {
        connection.ReadData (buffer);
        try {
          buffer.Position = 0;
          OnConnectionRead (new ConnectionDataEventArgs (connection, buffer));
        } finally {
          BeginRead (connection);
        }
      }
    }

    /// <summary>
    /// Disposing the component stops a running server first, which also raises Stopped.
    /// </summary>
    protected override void Dispose (bool disposing) {
      if (disposing)
        Stop ();
      base.Dispose (disposing);
    }

	  protected virtual void OnGetCertificate (GetCertificateEventArgs e) {
      GetCertificateEventHandler handler = (GetCertificateEventHandler) Events [getCertificate];
		  if (handler != null)
        handler (this, e);
	  }

    protected virtual void OnVerifyClient (VerifyClientEventArgs e) {
      VerifyClientEventHandler handler = (VerifyClientEventHandler) Events [verifyClient];
      if (handler != null)
        handler (this, e);
    }

    protected virtual void OnStarted (EventArgs e) {
      EventHandler handler = (EventHandler) Events [started];
      if (handler != null) handler (this, e);
    }

    protected virtual void OnStopped (EventArgs e) {
      EventHandler handler = (EventHandler) Events [stopped];
      if (handler != null) handler (this, e);
    }

    protected internal virtual void OnServerError (ServerErrorEventArgs e) {
      ServerErrorEventHandler handler = (ServerErrorEventHandler) Events [serverError];
      if (handler != null) handler (this, e);
    }

    protected internal virtual void OnCreateConnection (CreateConnectionEventArgs e) {
      CreateConnectionEventHandler handler = (CreateConnectionEventHandler) Events [createConnection];
      if (handler != null) handler (this, e);
    }

    protected internal virtual void OnConnectionAccepted (ConnectionEventArgs e) {
      ConnectionEventHandler handler = (ConnectionEventHandler) Events [connectionAccepted];
      if (handler != null) handler (this, e);
    }

    protected internal virtual void OnConnectionClosed (ConnectionEventArgs e) {
      ConnectionEventHandler handler = (ConnectionEventHandler) Events [connectionClosed];
      if (handler != null) handler (this, e);
    }

    protected internal virtual void OnConnectionRead (ConnectionDataEventArgs e) {
      ConnectionDataEventHandler handler = (ConnectionDataEventHandler) Events [connectionRead];
      if (handler != null) handler (this, e);
    }

    protected internal virtual void OnConnectionWrite (ConnectionEventArgs e) {
      ConnectionEventHandler handler = (ConnectionEventHandler) Events [connectionWrite];
      if (handler != null) handler (this, e);
    }

    /// <summary>
    /// CreateConnection handlers get the first chance to supply a connection. Only when none is set
    /// does the subclass default apply.
    /// </summary>
    protected internal virtual UserConnection CreateNewConnection () {
      CreateConnectionEventArgs e = new CreateConnectionEventArgs ();
      OnCreateConnection (e);
      if (e.Connection == null)
        e.Connection = CreateDefaultConnection ();
      return e.Connection;
    }

    /// <summary>
    /// The defaults match the DefaultValue attributes: 8192-byte batches, BitsPerSec 0, a queue of
    /// 100, no TLS, and a session timeout of 600000 ms (10 × 60 × 1000).
    /// </summary>
    protected TcpServer () : base () {
      BatchSize = 8192;
      BitsPerSec = 0;
      MaxConnectionQueue = 100;
      serverThread = null;
      useTls = ServerTlsMode.None;
      tlsFlags = TlsFlags.UseTLS;
      requireClientCertificate = false;
      sessionTimeOut = 10 * 60 * 1000;
      localBinding = string.Empty;
    }

    /// <summary>
    /// Replaces the connection's stream with a new TlsNetworkStream and routes its callbacks to
    /// this server's events. The stream takes the server's TlsFlags and RequireClientCertificate as
    /// they are now, so later changes on the server do not reach it.
    /// </summary>
    public void AssignTlsStream (UserConnection connection) {
      TlsNetworkStream networkStream = new TlsNetworkStream ();
      connection.NetworkStream = networkStream;
      networkStream.GetCertificate += new GetCertificateEventHandler (DoGetCertificate);
      networkStream.VerifyPeer += new VerifyPeerEventHandler (DoVerifyClient);
      networkStream.TlsFlags = TlsFlags;
      networkStream.RequireClientCertificate = RequireClientCertificate;
    }

    /// <summary>
    /// Installs the TLS stream and then opens the session on the connection at once.
    /// </summary>
    public void StartTls (UserConnection connection) {
      AssignTlsStream (connection);
      connection.OpenSession ();
    }

    /// <summary>
    /// Started is raised only after the server thread has been started; calling Start twice throws.
    /// A thread that fails to start is disposed, so the server stays inactive and can start again.
    /// </summary>
    public void Start () {
      if (Active)
        throw new TcpServerError (TcpServerError.ServerStartedError, TcpServerError.ServerStartedErrorCode);

      // The field is set before the thread starts, so Active already reports true while
      // ServerThread.Start runs.
      serverThread = new ServerThread (this);
      try {
        serverThread.Start ();
      } catch {
        serverThread.Dispose ();
        serverThread = null;
        throw;
      }

      OnStarted (EventArgs.Empty);
    }

    /// <summary>
    /// Has no effect when the server is not running. Otherwise it stops, disposes and clears the
    /// thread before raising Stopped, so handlers see Active as false.
    /// </summary>
    public void Stop () {
      if (serverThread != null) {
        serverThread.Stop ();
        serverThread.Dispose ();
        serverThread = null;

        OnStopped (EventArgs.Empty);
      }
    }

    [Browsable(false)]
    public ArrayList Connections {
      get {
        if (!Active)
          throw new TcpServerError (TcpServerError.ServerStoppedError, TcpServerError.ServerStoppedErrorCode);

        return serverThread.Connections;
      }
    }

    [Browsable(false)]
    public bool Active {
      get { return (serverThread != null); }
    }

    [Browsable(false)]
    public IPAddress LocalBindingIP {
      // Worked out again on each read from the LocalBinding string by
      // Connection.GetBindingIPAddress.
      get { return Connection.GetBindingIPAddress (LocalBinding); }
    }

    public string ServerName {
      get { return serverName; }
      set { serverName = value; }
    }

    public int Port {
      get { return port; }
      set { port = value; }
    }

    [DefaultValue(8192)]
    public int BatchSize {
      get { return batchSize; }
      set { batchSize = value; }
    }

    [DefaultValue(100)]
    public int MaxConnectionQueue {
      get { return maxConnectionQueue; }
      set { maxConnectionQueue = value; }
    }

    [DefaultValue(0)]
    public int BitsPerSec {
      get { return bitsPerSec; }
      set { bitsPerSec = value; }
    }

    [DefaultValue(ServerTlsMode.None)]
    public ServerTlsMode UseTls {
      get { return useTls; }
      set { useTls = value; }
    }

    [DefaultValue(TlsFlags.UseTLS)]
    public TlsFlags TlsFlags {
      get { return tlsFlags; }
      set { tlsFlags = value; }
    }

    [DefaultValue("")]
    public string LocalBinding {
      get { return localBinding; }
      set { localBinding = value; }
    }

    [DefaultValue(false)]
    public bool RequireClientCertificate {
      get { return requireClientCertificate; }
      set { requireClientCertificate = value; }
    }
    
    [DefaultValue(600000)]
    public int SessionTimeOut {
      get { return sessionTimeOut; }
      set {
        // Values of 5000 or more, and values below 1, are stored; values from 1 through 4999 are
        // ignored and the old value stays. Examples: 3000 is dropped, while 0, -1 and 5000 are
        // accepted.
        if (value >= MinSessionTimeout || value < 1)
          sessionTimeOut = value;
      }
    }

    [DefaultValue(null)]
    public ServerGuard Guard {
      get { return guard; }
      set { guard = value; }
    }

    /// <summary>
    /// Each event stores its handlers in the Component Events list under its static key instead of
    /// in a delegate field.
    /// </summary>
    public event             EventHandler                Started {
      add { Events.AddHandler (started, value); }
      remove { Events.RemoveHandler (started, value); }
    }

    public event             EventHandler                Stopped {
      add { Events.AddHandler (stopped, value); }
      remove { Events.RemoveHandler (stopped, value); }
    }

    public event             ServerErrorEventHandler     ServerError {
      add { Events.AddHandler (serverError, value); }
      remove { Events.RemoveHandler (serverError, value); }
    }

    public event             CreateConnectionEventHandler CreateConnection {
      add { Events.AddHandler (createConnection, value); }
      remove { Events.RemoveHandler (createConnection, value); }
    }
    public event             ConnectionEventHandler      ConnectionAccepted {
      add { Events.AddHandler (connectionAccepted, value); }
      remove { Events.RemoveHandler (connectionAccepted, value); }
    }
    public event             ConnectionEventHandler      ConnectionClosed {
      add { Events.AddHandler (connectionClosed, value); }
      remove { Events.RemoveHandler (connectionClosed, value); }
    }

    public event             ConnectionDataEventHandler  ConnectionRead {
      add { Events.AddHandler (connectionRead, value); }
      remove { Events.RemoveHandler (connectionRead, value); }
    }

    public event             ConnectionEventHandler      ConnectionWrite {
      add { Events.AddHandler (connectionWrite, value); }
      remove { Events.RemoveHandler (connectionWrite, value); }
    }

    public event             GetCertificateEventHandler  GetCertificate {
      add { Events.AddHandler (getCertificate, value); }
      remove { Events.RemoveHandler (getCertificate, value); }
    }

    public event             VerifyClientEventHandler    VerifyClient {
      add { Events.AddHandler (verifyClient, value); }
      remove { Events.RemoveHandler (verifyClient, value); }
    }
  }

  /// <summary>
  /// Carries the SSPI certificate check to VerifyPeer handlers. Only Verified is writable, and
  /// DoVerifyPeer uses its final value to decide whether to throw.
  /// </summary>
  public class VerifyPeerEventArgs : EventArgs {
    private   Certificate   certificate;
    private   string        statusText;
    private   int           statusCode;
    private   bool          verified;

    public    VerifyPeerEventArgs (Certificate certificate, string statusText, int statusCode, bool verified) : base () {
      this.certificate = certificate;
      this.statusText = statusText;
      this.statusCode = statusCode;
      this.verified = verified;
    }

    public Certificate Certificate {
      get { return certificate; }
    }

    public string StatusText {
      get { return statusText; }
    }

    public int StatusCode {
      get { return statusCode; }
    }

    public bool Verified {
      get { return verified; }
      set { verified = value; }
    }
  }

  /// <summary>
  /// Layers TLS over the base NetworkStream. Incoming raw bytes pass through AfterRead, which
  /// either advances the handshake or decrypts; outgoing data is encrypted chunk by chunk in
  /// WriteBuffer.
  /// </summary>
  public class TlsNetworkStream : NetworkStream {
    /// <summary>
    /// Holds decrypted bytes when Read is called with a null destination; the next Read with a
    /// destination hands them out.
    /// </summary>
    private     Stream                  readData;
    /// <summary>
    /// Encrypted or handshake bytes not yet fully sent. While it is non-empty, WriteBuffer resends
    /// it instead of encoding anything new.
    /// </summary>
    private     Stream                  writeData;
    /// <summary>
    /// Working buffer for SSPI. It holds received ciphertext or handshake tokens waiting to be
    /// processed, and the output of Encrypt, GenContext or EndSession waiting to be sent.
    /// </summary>
    private     Stream                  sspiBuffer;
    private     TlsSspi                 sspi;
    /// <summary>
    /// Last SSPI result. It selects the branch that Read, Write, AfterRead, WriteBuffer and
    /// Authenticate take next.
    /// </summary>
    private     SspiReturnCode          sspiResult;
    /// <summary>
    /// Record header plus trailer size, computed lazily in GetBatchSize and reset to 0 at each
    /// handshake step.
    /// </summary>
    private     int                     packetSize;
    /// <summary>
    /// Set when the next Write must run a handshake step instead of sending data.
    /// </summary>
    private     bool                    needAuthenticate;
    /// <summary>
    /// Plain-text length of the chunk now held in writeData, so a resend moves the source forward
    /// by the right amount.
    /// </summary>
    private     int                     writeSize;
    /// <summary>
    /// Caches a positive verification so VerifyPeer is raised only once per SSPI context.
    /// </summary>
    private     bool                    peerVerified;
    private     CertificateVerifyFlags  certificateFlags;
    private     string                  targetName;
    private     TlsFlags                tlsFlags;
    private     bool                    requireClientCertificate;

    protected   TlsSspi                 Sspi {
      get { return sspi; }
    }

    /// <summary>
    /// Public delegate fields that Authenticate and DoVerifyPeer call directly.
    /// </summary>
    public      GetCertificateEventHandler  GetCertificate;
    public      VerifyPeerEventHandler      VerifyPeer;

    /// <summary>
    /// Runs one handshake step on the token in sspiBuffer. When GenContext asks for credentials,
    /// the GetCertificate handler may supply certificates and GenContext is tried again. Once the
    /// context is OK or has leftover application data (EncodeNeeded), the peer is verified. Then a
    /// pending token is sent, leftover data is decrypted into destination, or a server sends what
    /// GenContext produced. TlsStreamReady fires once the result is OK.
    /// </summary>
    private void Authenticate (Stream destination) {
      try {
        packetSize = 0;
        sspiResult = Sspi.GenContext (sspiBuffer, new CertificateList (false), false);
        if (sspiResult == SspiReturnCode.CredentialNeeded) {
          GetCertificateEventArgs e = new GetCertificateEventArgs ();
          if (GetCertificate != null)
            GetCertificate (this, e);

          if (e.Certificate != null)
            e.ExtraCerts.Add (e.Certificate);

          sspiResult = Sspi.GenContext (sspiBuffer, e.ExtraCerts, e.Handled);
        }

        // Still needing credentials after the handler ran means no usable local certificate was
        // supplied.
        if (sspiResult == SspiReturnCode.CredentialNeeded)
          throw new SspiError ("Error querying local certificate", -1);

        if (sspiResult == SspiReturnCode.OK || sspiResult == SspiReturnCode.EncodeNeeded)
          DoVerifyPeer ();

        switch (sspiResult) {
          // A token was produced. WriteBuffer sees AuthContinueNeeded and sends sspiBuffer
          // unencrypted, queueing a Write if the send is incomplete. The state then waits for the
          // peer's reply.
          case SspiReturnCode.AuthContinueNeeded:
            if (!WriteBuffer (null, 0))
              SetNextAction (NetworkStreamAction.Write);
            sspiResult = SspiReturnCode.AuthDataNeeded;
            break;

          // The handshake ended with extra bytes in sspiBuffer. AfterRead decrypts them into
          // destination right away, and unless more ciphertext is needed the state becomes OK.
          case SspiReturnCode.EncodeNeeded:
            AfterRead (sspiBuffer, destination);
            if (sspiResult != SspiReturnCode.MoreDataNeeded)
              sspiResult = SspiReturnCode.OK;
            break;

          case SspiReturnCode.OK:
            // On the server side, whatever GenContext left in sspiBuffer is sent. The state is
            // AuthContinueNeeded only during WriteBuffer, so the bytes go out unencrypted, and
            // then it returns to OK.
            if (Sspi is TlsServerSspi) {
              sspiResult = SspiReturnCode.AuthContinueNeeded;
              if (!WriteBuffer (null, 0))
                SetNextAction (NetworkStreamAction.Write);
              sspiResult = SspiReturnCode.OK;
            }
            break;
        }
      } finally {
          // Runs even when a step throws. It keeps sspiBuffer only in states that still need its
          // contents and empties it in all others.
          if (sspiResult != SspiReturnCode.OK && sspiResult != SspiReturnCode.AuthContinueNeeded && sspiResult != SspiReturnCode.AuthMoreDataNeeded && sspiResult != SspiReturnCode.MoreDataNeeded)
            sspiBuffer.SetLength (0);
      }
      if (sspiResult == SspiReturnCode.OK)
        TlsStreamReady ();
    }

    /// <summary>
    /// Stores newly received bytes in sspiBuffer according to the state. OK and AuthDataNeeded
    /// replace the buffer; the partial-message states append while keeping the position at the
    /// unread data. Handshake states hand off to Authenticate, and any other state decrypts into
    /// destination. Example: with the position at 20 of a 30-byte buffer and 50 new bytes, the
    /// buffer grows to 80 and decryption starts again at 20.
    /// </summary>
    private void AfterRead (Stream buffer, Stream destination) {
      switch (sspiResult) {
        case SspiReturnCode.OK:
        case SspiReturnCode.AuthDataNeeded:
          sspiBuffer.SetLength (0);
          StreamUtils.Copy (buffer, sspiBuffer, buffer.Length);
          sspiBuffer.Position = 0;
          if (sspiResult == SspiReturnCode.AuthDataNeeded) {
            Authenticate (destination);
            return;
          }
          break;

        case SspiReturnCode.AuthMoreDataNeeded:
        case SspiReturnCode.MoreDataNeeded:
          long position = sspiBuffer.Position;
          sspiBuffer.Position = sspiBuffer.Length;
          StreamUtils.Copy (buffer, sspiBuffer, buffer.Length);
          sspiBuffer.Position = position;
          if (sspiResult == SspiReturnCode.AuthMoreDataNeeded) {
            Authenticate (destination);
            return;
          }
          break;
      }
      // OK and ReAuthNeeded empty the buffer, and ReAuthNeeded also makes the next Write run
      // Authenticate. ContinueAndMoreDataNeeded becomes MoreDataNeeded, so the next read appends
      // to the partial record.
      sspiResult = Sspi.Decrypt (sspiBuffer, destination, sspiBuffer);
      switch (sspiResult) {
        case SspiReturnCode.OK:
          sspiBuffer.SetLength (0);
          break;

        case SspiReturnCode.ReAuthNeeded:
          sspiBuffer.SetLength (0);
          needAuthenticate = true;
          break;

        case SspiReturnCode.ContinueAndMoreDataNeeded:
          sspiResult = SspiReturnCode.MoreDataNeeded;
          break;
      }
    }

    /// <summary>
    /// Refills writeData only when it is empty. In data states it encrypts the next bufferSize
    /// bytes of buffer. Under CompleteNeeded or AuthContinueNeeded, sspiBuffer already holds a
    /// token and is copied as it is. If base.Write returns false, writeData is kept so the next
    /// call resends it; it is cleared only on success.
    /// </summary>
    private bool WriteBuffer (Stream buffer, int bufferSize) {
      if (writeData.Length == 0) {
        if (sspiResult != SspiReturnCode.CompleteNeeded && sspiResult != SspiReturnCode.AuthContinueNeeded) {
          sspiBuffer.SetLength (0);
          Sspi.Encrypt (buffer, sspiBuffer, bufferSize);
          StreamUtils.Copy (sspiBuffer, writeData, sspiBuffer.Length);
          sspiBuffer.Position = 0;
        } else {
          StreamUtils.Copy (sspiBuffer, writeData, sspiBuffer.Length);
          sspiBuffer.SetLength (0);
        }
        writeData.Position = 0;
      }
      bool result = base.Write (writeData);
      if (result)
        writeData.SetLength (0);
      return result;
    }

    /// <summary>
    /// TlsUpdateProgress and TlsStreamReady reach the base implementations, because this class
    /// overrides UpdateProgress and StreamReady with empty bodies.
    /// </summary>
    private void TlsUpdateProgress (int bytesProceed) {
      base.UpdateProgress (bytesProceed);
    }

    private void TlsStreamReady () {
      base.StreamReady ();
    }

    /// <summary>
    /// Also clears peerVerified, so a new context raises VerifyPeer again.
    /// </summary>
    private void FreeSspi () {
      if (sspi != null) {
        sspi.Dispose ();
        sspi = null;
      }
      peerVerified = false;
    }

    /// <summary>
    /// Starts the args with the SSPI verdict and lets the handler override it. If the final answer
    /// is false, it throws SspiError with the SSPI status text and code.
    /// </summary>
    private void DoVerifyPeer () {
      if (peerVerified)
        return;

      peerVerified = Sspi.Certified;
      string statusText = SspiError.GetSspiErrorMessage (Sspi.StatusCode);

      VerifyPeerEventArgs e = new VerifyPeerEventArgs (Sspi.PeerCertificate, statusText, Sspi.StatusCode, peerVerified);
      if (VerifyPeer != null)
        VerifyPeer (this, e);

      peerVerified = e.Verified;
      if (!peerVerified)
        throw new SspiError (statusText, Sspi.StatusCode);
    }

    /// <summary>
    /// The constructor creates readData, writeData and sspiBuffer together, so one null check
    /// covers all three.
    /// </summary>
    protected override void Dispose (bool disposing) {
      if (disposing) {
        if (readData != null) {
          readData.Close ();
          readData = null;
          writeData.Close ();
          writeData = null;
          sspiBuffer.Close ();
          sspiBuffer = null;
        }

        FreeSspi ();
      }
      base.Dispose (disposing);
    }

    /// <summary>
    /// Left empty; this class reports progress itself through TlsUpdateProgress, counted in
    /// plain-text bytes.
    /// </summary>
    protected internal override void UpdateProgress (int bytesProceed) {
    }

    public TlsNetworkStream () : base () {
      readData = new MemoryStream ();
      writeData = new MemoryStream ();
      sspiBuffer = new MemoryStream ();
      TlsFlags = TlsFlags.UseTLS;
    }

    /// <summary>
    /// Left empty; readiness is reported only through TlsStreamReady once the handshake result is
    /// OK.
    /// </summary>
    public override void StreamReady () {
    }

    /// <summary>
    /// Sets the destination's fields directly instead of through its properties, so any SSPI
    /// context the destination already has is not updated.
    /// </summary>
    public override void CopyTo (NetworkStream destination) {
      base.CopyTo (destination);
      if (destination is TlsNetworkStream) {
        TlsNetworkStream networkStream = (TlsNetworkStream) destination;
        networkStream.targetName  = TargetName;
        networkStream.certificateFlags  = CertificateFlags;
        networkStream.tlsFlags = TlsFlags;
        networkStream.requireClientCertificate = RequireClientCertificate;
      }
    }

    /// <summary>
    /// Asks SSPI for a shutdown token and ignores an SspiError so closing continues. When
    /// notifyPeer is set and a token was produced (CompleteNeeded), WriteBuffer sends it
    /// unencrypted and queues a Write if the send is incomplete. Socket error code 10053 during
    /// that send is ignored; any other is rethrown. The stream ends in the ReAuthNeeded state.
    /// </summary>
    public override void Close (bool notifyPeer) {
      ClearNextAction ();
      sspiResult = SspiReturnCode.OK;
      sspiBuffer.SetLength (0);
      try {
        sspiResult = Sspi.EndSession (sspiBuffer);
      } catch (SspiError) {
      }
      try {
        if (notifyPeer && sspiResult == SspiReturnCode.CompleteNeeded && !WriteBuffer (null, 0))
          SetNextAction (NetworkStreamAction.Write);
      } catch (SocketError e) {
        if (e.ErrorCode != 10053)
          throw;
      }
      needAuthenticate = false;
      sspiResult = SspiReturnCode.ReAuthNeeded;
    }

    /// <summary>
    /// With a destination and plain text already buffered, the buffered data is returned without
    /// reading the socket. Otherwise raw bytes are read and passed to AfterRead; a null destination
    /// decrypts into readData for later. ReAuthNeeded schedules a Write, and any state other than
    /// OK, Error or ClosingNeeded schedules another Read. Progress counts the bytes appended to the
    /// caller's stream.
    /// </summary>
    public override bool Read (Stream data) {
      bool result = true;
      long position = -1;
      if (data != null)
        position = data.Position;

      try {
        ClearNextAction ();

        if (readData.Length > 0 && data != null) {
          StreamUtils.Copy (readData, data, 0);
          readData.SetLength (0);
        } else {
          if (data == null)
            data = readData;
          using (Stream rawData = new MemoryStream ()) {
            result = base.Read (rawData);
            if (rawData.Length > 0) {
              rawData.Position = 0;
              AfterRead (rawData, data);
            }
          }
        }
        HasReadData = (readData.Length > 0);

        if (sspiResult == SspiReturnCode.ReAuthNeeded) {
          SetNextAction (NetworkStreamAction.Write);
        } else if (sspiResult != SspiReturnCode.OK && sspiResult != SspiReturnCode.Error && sspiResult != SspiReturnCode.ClosingNeeded) {
          SetNextAction (NetworkStreamAction.Read);
        }
      } finally {
        if (position > -1)
          TlsUpdateProgress ((int) (data.Length - position));
      }
      return result;
    }

    /// <summary>
    /// A pending handshake step comes first, and the caller's data is not sent on that call.
    /// Otherwise data goes out in chunks of at most Connection.BatchSize plain-text bytes, and the
    /// position moves only after a chunk is fully sent. A null stream just flushes writeData.
    /// Example: 20000 bytes with BatchSize 8192 go out as 8192, 8192 and 3616.
    /// </summary>
    public override bool Write (Stream data) {
      ClearNextAction ();
      bool result = true;

      if (needAuthenticate) {
        needAuthenticate = false;
        Authenticate (null);
      } else if (data != null) {
        while (result && data.Position < data.Length) {
          if (writeData.Length == 0) {
            writeSize = (int) (data.Length - data.Position);
            if (writeSize > Connection.BatchSize)
              writeSize = Connection.BatchSize;
            result = WriteBuffer (data, writeSize);
            if (result) {
              TlsUpdateProgress (writeSize);
              data.Position += writeSize;
            }
          } else {
            result = WriteBuffer (null, 0);
            if (result) {
              TlsUpdateProgress (writeSize);
              data.Position += writeSize;
            }
          }
        }
      } else {
        result = WriteBuffer (null, 0);
        if (!result)
          SetNextAction (NetworkStreamAction.Write);
      }

      // Any state other than OK after writing means more handshake or peer data is expected, so a
      // Read is scheduled.
      if (sspiResult != SspiReturnCode.OK)
        SetNextAction (NetworkStreamAction.Read);
      return result;
    }

    /// <summary>
    /// Once the session is OK, adds the SSPI record header and trailer sizes and caches them in
    /// packetSize. An SspiError leaves 0, so the next call tries again.
    /// </summary>
    public override int GetBatchSize () {
      if (packetSize == 0 && sspiResult == SspiReturnCode.OK) {
        try {
          packetSize = Sspi.StreamSizes.cbHeader + Sspi.StreamSizes.cbTrailer;
        } catch (SspiError) {
        }
      }

      return base.GetBatchSize () + packetSize;
    }

    /// <summary>
    /// Creates a new client context with the stored settings. needAuthenticate makes the next Write
    /// send the first handshake token.
    /// </summary>
    public override void OpenClientSession () {
      FreeSspi ();

      TlsClientSspi clientSspi = new TlsClientSspi ();
      sspi = clientSspi;

      clientSspi.TargetName = TargetName;
      Sspi.CertificateFlags = CertificateFlags;
      Sspi.TlsFlags = TlsFlags;

      sspiBuffer.SetLength (0);
      needAuthenticate = true;

      SetNextAction (NetworkStreamAction.Write);
    }

    /// <summary>
    /// Creates a new server context that waits for the client's first token. AuthDataNeeded makes
    /// AfterRead pass the incoming bytes to Authenticate, and the next action is a Read.
    /// </summary>
    public override void OpenServerSession () {
      FreeSspi ();

      TlsServerSspi serverSspi = new TlsServerSspi ();
      sspi = serverSspi;

      serverSspi.RequireClientCertificate = RequireClientCertificate;
      Sspi.CertificateFlags = CertificateFlags;
      Sspi.TlsFlags = TlsFlags;

      sspiBuffer.SetLength (0);
      sspiResult = SspiReturnCode.AuthDataNeeded;
      needAuthenticate = false;

      SetNextAction (NetworkStreamAction.Read);
    }

    /// <summary>
    /// These setters store the value and also push it into a live SSPI context of the matching
    /// kind, so an already opened session picks up the change.
    /// </summary>
    public string TargetName {
      get { return targetName; }
      set {
        targetName = value;
        if (sspi != null && sspi is TlsClientSspi)
          ((TlsClientSspi) sspi).TargetName = targetName;
      }
    }

    public CertificateVerifyFlags CertificateFlags {
      get { return certificateFlags; }
      set {
        certificateFlags = value;
        if (sspi != null)
          sspi.CertificateFlags = certificateFlags;
      }
    }

    public TlsFlags TlsFlags {
      get { return tlsFlags; }
      set {
        tlsFlags = value;
        if (sspi != null)
          sspi.TlsFlags = tlsFlags;
      }
    }

    public bool RequireClientCertificate {
      get { return requireClientCertificate; }
      set {
        requireClientCertificate = value;
        if (sspi != null && sspi is TlsServerSspi)
          ((TlsServerSspi) sspi).RequireClientCertificate = requireClientCertificate;
      }
    }
  }
}
