using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Globalization;

namespace Expand.Net
{
	/// <summary>
	/// Provides client access to FTP servers.
	/// </summary>
	[ToolboxBitmap(typeof(Ftp), "Ftp.bmp")]
	public class Ftp : TcpCommandClient, ISupportInitialize
	{
		private static string[] Modes = new string[] {"B", "C", "S", "Z"};
		private static string[] Structures = new string[] {"F", "R", "P"};
		private static string[] TransferTypes = new string[] {"A", "I"};

		private int updateCount;

		private bool passiveMode;

		private FtpTransferMode transferMode;
		private FtpTransferStructure transferStructure;
		private FtpTransferType transferType;
		private TcpConnection dataConnection;
		private FtpProxySettings proxySettings;

		private long resourcePos;
		private int responsePos;

		private bool dataProtection;

		private int dataPortBegin;
		private int dataPortEnd;

		private static readonly object customFtpProxy = new object();
		private static readonly object directoryListing = new object();

		#region Helper methods

		private string GetFtpFileName(string fullName)
		{
			// The text after the last '/' is taken, or after the last '\' if there is no '/'. For
			// example "dir/a.txt" gives "a.txt". A name ending in a separator is returned whole.
			int delim = fullName.LastIndexOf('/');
			if (delim < 0) delim = fullName.LastIndexOf('\\');
			delim ++;
			if (delim >= fullName.Length) return fullName;
			return fullName.Substring(delim);
		}

		private long ParseFileSize()
		{
			// The text after the three-digit code is read as the size, e.g. "213 1024" gives 1024.
			// Text that does not parse gives -1.
			return StringUtils.StrToInt64Def(Response.ToString().Substring(3).Trim(), -1);
		}

		private string GetFtpHost()
		{
			// The port is appended only when it is not 21, e.g. "host:2121", for proxy commands
			// that name the target site.
			if (Port == FtpUtils.DefaultFtpPort) return Server;
			return Server + ':' + Port.ToString();
		}

		private static int GetChmodDigit(FtpFilePermissions permissions)
		{
			// The enum has Read=1 and Execute=4, the reverse of chmod's r=4 and x=1; Write=2 stays.
			return ((int) permissions & 2) | (((int) permissions & 1) << 2) | (((int) permissions & 4) >> 2);
		}

		/// <summary>
		/// Returns the password used to log in to the FTP server.
		/// </summary>
		private string GetLoginPassword()
		{
			return Password;
		}

		#endregion

		#region Event handlers

		private void DoDataProgress(object sender, SocketProgressEventArgs e)
		{
			OnProgress(e);
		}

		#endregion

		private void ParseDirectoryListing(ICollection list)
		{
			// One FtpFileInfo is reused for every line, so handlers must copy what they need
			// before returning.
			FtpFileInfo info = new FtpFileInfo();
			foreach (string s in list) {
				info.Parse(s);
				OnDirectoryListing(new DirectoryListingEventArgs(s, info));
			}
		}

		private void SetDataPortMode(string server, int dataPort)
		{
			// This always expects 200. The host and port are formatted by FtpUtils.
			SendCommandSync("PORT " + FtpUtils.GetFtpHostStr(server, dataPort), new int[] {200});
		}

		private void SetTransferParams()
		{
			// MODE and STRU also accept 500 so that servers which do not support them do not fail
			// the transfer. TYPE must succeed.
			SendSilentCommand("MODE {0}", new int[]{200, 500}, Modes[(int) TransferMode]);
			SendSilentCommand("STRU {0}", new int[]{200, 500}, Structures[(int) TransferStructure]);
			SendSilentCommand("TYPE {0}", new int[]{200}, TransferTypes[(int) TransferType]);
		}

		private void SetPositionIfNeed()
		{
			// REST is sent only for a nonzero offset and must be answered with 350.
			if (resourcePos > 0) SendCommandSync("REST {0}", new int[] {350}, resourcePos);
		}

		private void WaitMultipleResponses(int[] okResponses)
		{
			// Replies already buffered past responsePos are checked first, because a server can
			// send several replies in one read (e.g. 150 and 226 together on a short transfer).
			if (Response.Count > responsePos) {
				int index = ParseResponse(responsePos, okResponses);
				if (index > -1) {
					// responsePos moves just past the matched line, so the next wait starts after
					// it and never matches the same reply twice.
					responsePos = index + 1;
					return;
				}
				// A single expected code of 1 is treated as "accept anything", so only then does
				// an already buffered, non-matching final reply not raise FtpError; a code of 0
				// (continuation line) never raises here.
				if ((okResponses.Length != 1) || (okResponses[0] != 1))
					if (LastResponseCode != 0) throw new FtpError(Response.ToString(), LastResponseCode);
			}
			// Otherwise it blocks until a matching reply arrives after responsePos, then moves the
			// cursor past it the same way.
			responsePos = InternalWaitResponse(responsePos, okResponses) + 1;
			OnResponseReceived(new TcpListEventArgs(Response));
		}

		private void ClearResponse()
		{
			Response.Clear();
			responsePos = 0;
		}

		private void SetDataPassiveMode(ref string host, ref int dataPort)
		{
			SendCommandSync("PASV", new int[] {227});
			ParsePassiveModeResponse(ref host, ref dataPort);
		}

		private void ParsePassiveModeResponse(ref string host, ref int dataPort)
		{
			string responseText = Response.ToString().Trim();
			// The address is taken from between the parentheses, e.g. "227 Entering Passive Mode
			// (10,0,0,5,4,1)" gives "10,0,0,5,4,1". Without parentheses it falls back to the text
			// after the last space.
			int start = responseText.IndexOf('(');
			if (start < 0) start = responseText.LastIndexOf(' ');
			int end = responseText.IndexOf(')', start + 1);
			FtpUtils.ParseFtpHostStr(end > 0 ? responseText.Substring(start + 1, end - start - 1) : responseText.Substring(start + 1), ref host, ref dataPort);
		}

		private int OpenServerConnection(TcpServerConnection dataConnection)
		{
			// If either bound is 0 the listener takes any free port. Otherwise it is opened within
			// DataPortBegin..DataPortEnd.
			if ((DataPortBegin == 0) || (DataPortEnd == 0)) {
				return dataConnection.Open(0);
			}
			return dataConnection.Open(DataPortBegin, DataPortEnd);
		}

		private void InternalGetData(string command, Stream destination, long maxReadSize, long dataSize)
		{
			string host = string.Empty;
			int dataPort = 0;
			SetTransferParams();
			try
			{
				if (PassiveMode)
				{
					dataConnection = new TcpClientConnection();
					if (UseTls != ClientTlsMode.None) {
						SendSilentCommand("PBSZ 0", new int[] {200});
						SendSilentCommand("PROT " + (DataProtection ? "P" : "C"), new int[] {200});
					}
					SetDataPassiveMode(ref host, ref dataPort);
					InitPassiveConnection(dataConnection, maxReadSize, dataSize, host, dataPort);
					// REST must come after the data channel is set up and before the transfer
					// command, so the server starts sending from resourcePos.
					SetPositionIfNeed();
					// The response buffer is cleared right before the transfer command so that the
					// preliminary and completion waits index only replies to it.
					ClearResponse();
					// The command is sent before the client connects, because some servers only
					// begin listening on the passive port once the transfer command arrives.
					SendCommand(command);
					// When a firewall server is set, the TCP connection goes to the firewall, and
					// the real host and port were given to its stream in InitPassiveConnection.
					if (!StringUtils.IsEmpty(FirewallSettings.Server)) {
						((TcpClientConnection) dataConnection).Open(Expand.Net.Connection.GetIPAddress(FirewallSettings.Server), FirewallSettings.Port);
					} else {
						((TcpClientConnection) dataConnection).Open(Expand.Net.Connection.GetIPAddress(host), dataPort);
					}
					WaitMultipleResponses(new int[]{125, 150, 154});
				}
				else {
					dataConnection = new TcpServerConnection();
					InitPortConnection(dataConnection, maxReadSize, dataSize);
					dataPort = OpenServerConnection((TcpServerConnection) dataConnection);
					// In active mode the local listener must already be open so that PORT can
					// advertise its port, and Accept can only run after the server has replied
					// 1xx.
					SetDataPortMode(Connection.IP.ToString(), dataPort);
					SetPositionIfNeed();
					ClearResponse();
					SendCommand(command);
					WaitMultipleResponses(new int[]{125, 150, 154});
					((TcpServerConnection) dataConnection).Accept();
				}
				// HasReadData also covers a server that has already closed the connection while
				// unread data is still buffered.
				if (dataConnection.Active || dataConnection.NetworkStream.HasReadData) {
					lock (this) {
						// Writing starts at resourcePos. For a full download that is the stream's
						// own position, and for a ranged one it is the requested offset.
						destination.Position = resourcePos;
						dataConnection.ReadData(destination);
						// resourcePos is left at the end of what was written, so a later call with
						// the same stream can resume from there.
						resourcePos = destination.Position;
					}
				}
				// A positive maxReadSize is a ranged read. Once that many bytes have arrived the
				// transfer is cut with ABOR unless it was already aborted.
				if (!dataConnection.IsAborted && (maxReadSize > -1)) {
					SendCommand("ABOR");
				}
				if (dataConnection.Active) dataConnection.Close(true);
				// 426/450 report an interrupted transfer. 225/226/250 report completion.
				WaitMultipleResponses(new int[]{225, 226, 250, 426, 450});
				// After an abort, some servers send 226 for the transfer and then a second 225/226
				// for the ABOR. That second reply is consumed here so it does not surface on the
				// next command.
				if (dataConnection.IsAborted && (LastResponseCode == 226)) {
					WaitMultipleResponses(new int[]{225, 226});
					return;
				}
				// After a 426/450 the server still sends a closing 225/226, which is read before
				// returning.
				if ((LastResponseCode == 426) || (LastResponseCode == 450)) {
					WaitMultipleResponses(new int[]{225, 226});
					return;
				}
			}
			finally
			{
				// The data connection is always disposed and the field cleared, even on failure,
				// so Abort never sees a stale connection.
				dataConnection.Dispose();
				dataConnection = null;
			}
		}

		private void InternalPutData(string command, Stream source, long maxWriteSize)
		{
			string host = string.Empty;
			int dataPort = 0;
			SetTransferParams();
			try
			{
				if (PassiveMode)
				{
					dataConnection = new TcpClientConnection();
					if (UseTls != ClientTlsMode.None) {
						SendSilentCommand("PBSZ 0", new int[] {200});
						SendSilentCommand("PROT " + (DataProtection ? "P" : "C"), new int[] {200});
					}
					SetDataPassiveMode(ref host, ref dataPort);
					// The source's total length is passed as the progress size, and progress
					// starts at resourcePos.
					InitPassiveConnection(dataConnection, maxWriteSize, source.Length, host, dataPort);					
					SetPositionIfNeed();
					ClearResponse();
					SendCommand(command);
					if (!StringUtils.IsEmpty(FirewallSettings.Server)) {
						((TcpClientConnection) dataConnection).Open(Expand.Net.Connection.GetIPAddress(FirewallSettings.Server), FirewallSettings.Port);
					} else {
						((TcpClientConnection) dataConnection).Open(Expand.Net.Connection.GetIPAddress(host), dataPort);
					}
					WaitMultipleResponses(new int[]{110, 125, 150});
				}
				else {
					dataConnection = new TcpServerConnection();
					InitPortConnection(dataConnection, maxWriteSize, source.Length);
					dataPort = OpenServerConnection((TcpServerConnection) dataConnection);
					SetDataPortMode(Connection.IP.ToString(), dataPort);
					SetPositionIfNeed();
					ClearResponse();
					SendCommand(command);
					WaitMultipleResponses(new int[]{110, 125, 150});
					((TcpServerConnection) dataConnection).Accept();
				}
				// Writing starts at resourcePos, which is the remote offset for a ranged upload.
				// Closing the connection tells the server the upload is complete.
				if (dataConnection.Active) {
					lock (this) {
						source.Position = resourcePos;
						dataConnection.WriteData(source);
						resourcePos = source.Position;
					}
					dataConnection.Close(true);
				}
				WaitMultipleResponses(new int[]{225, 226, 250, 426, 450});
				if (dataConnection.IsAborted && (LastResponseCode == 226)) {
					WaitMultipleResponses(new int[]{225, 226});
					return;
				}
				if ((LastResponseCode == 426) || (LastResponseCode == 450)) {
					WaitMultipleResponses(new int[]{225, 226});
					return;
				}
			}
			finally
			{
				dataConnection.Dispose();
				dataConnection = null;
			}
		}

		private void InternalFxpOperation(string putMethod, string sourceFile, string destinationFile,
			Ftp sourceSite, Ftp destinationSite)
		{
			sourceSite.SetTransferParams();
			destinationSite.SetTransferParams();

			string host = string.Empty;
			int dataPort = 0;

			// For FXP one site listens and the other connects. In passive mode the source listens
			// (PASV) and the destination is told its address via PORT. Otherwise the roles are
			// swapped.
			if (PassiveMode) {
				sourceSite.SetDataPassiveMode(ref host, ref dataPort);
				destinationSite.SetDataPortMode(host, dataPort);
			}
			else {
				destinationSite.SetDataPassiveMode(ref host, ref dataPort);
				sourceSite.SetDataPortMode(host, dataPort);
			}

			// RETR must get its 1xx before the store command goes out, so that the source is ready
			// when the destination starts.
			sourceSite.ClearResponse();
			sourceSite.SendCommand("RETR " + sourceFile);
			sourceSite.WaitMultipleResponses(new int[]{125, 150, 154});
			string command = destinationFile;
			// STOU is sent without a name when destinationFile is empty, e.g. "STOU". Otherwise
			// the result is e.g. "STOR a.txt".
			if (!StringUtils.IsEmpty(command)) command = ' ' + command; command = putMethod + command;
			destinationSite.ClearResponse();
			destinationSite.SendCommand(command);
			destinationSite.WaitMultipleResponses(new int[]{110, 125, 150});

			// Completion replies are read from both sites, the source first, including the extra
			// 225/226 that follows a 426/450.
			sourceSite.WaitMultipleResponses(new int[]{225, 226, 250, 426, 450});
			if ((sourceSite.LastResponseCode == 426) || (sourceSite.LastResponseCode == 450)) {
				sourceSite.WaitMultipleResponses(new int[]{225, 226});
			}
			destinationSite.WaitMultipleResponses(new int[]{225, 226, 250, 426, 450});
			if ((destinationSite.LastResponseCode == 426) || (destinationSite.LastResponseCode == 450)) {
				destinationSite.WaitMultipleResponses(new int[]{225, 226});
			}
		}

		/// <summary>
		/// The size is fetched only when someone listens for progress. A failing SIZE gives 0
		/// instead of an exception.
		/// </summary>
		private long GetFileSizeIfNeed(string fileName)
		{
			if (HasProgressEventHandlers()) {
				try {
					return GetFileSize(fileName);
				} catch (SocketError) {
				}
			}
			return 0;
		}

		/// <summary>
		/// Initializes a passive data connection.
		/// </summary>
		/// <param name="dataConnection">The data transfer connection.</param>
		/// <param name="bytesToProceed">The amount of bytes to process, or 0 if all available data should be processed.</param>
		/// <param name="dataSize">The total size of data transfer.</param>
		/// <param name="targetServer">The address of the server to connect to.</param>
		/// <param name="targetPort">The port of the server to connect to.</param>
		protected virtual void InitPassiveConnection(TcpConnection dataConnection,
			long bytesToProceed, long dataSize, string targetServer, int targetPort)
		{
			NetworkStream stream;
			// TLS is used on the data channel only if the session uses TLS and data protection is
			// on, matching the PROT P sent earlier.
			if ((UseTls != ClientTlsMode.None) && DataProtection) stream = GetTlsStream();
			else stream = new NetworkStream();

			if (!StringUtils.IsEmpty(FirewallSettings.Server)) {
				dataConnection.NetworkStream = GetFirewallStream(stream, targetServer, targetPort);
			} else {
				dataConnection.NetworkStream = stream;
			}
			dataConnection.TimeOut = TimeOut;
			dataConnection.BatchSize = BatchSize;
			dataConnection.BitsPerSec = BitsPerSec;
			// The data connection reads until the peer closes it, and a BytesToProceed other than
			// 0 or -1 limits the size.
			dataConnection.IsReadUntilClose = true;
			dataConnection.BytesToProceed = bytesToProceed;
			dataConnection.Progress += DoDataProgress;
			dataConnection.InitProgress(resourcePos, dataSize);
			// The data socket is bound to the same local address as the control connection, which
			// is also the one sent with PORT.
			dataConnection.LocalBinding = Connection.IP.ToString();
		}

		/// <summary>
		/// Initializes an active data connection.
		/// </summary>
		/// <param name="dataConnection">The data transfer connection.</param>
		/// <param name="bytesToProceed">The amount of bytes to process, or 0 if all available data should be processed.</param>
		/// <param name="dataSize">The total size of data transfer.</param>
		protected virtual void InitPortConnection(TcpConnection dataConnection,
			long bytesToProceed, long dataSize)
		{
			dataConnection.NetworkStream = new NetworkStream();
			dataConnection.TimeOut = TimeOut;
			dataConnection.BatchSize = BatchSize;
			dataConnection.BitsPerSec = BitsPerSec;
			dataConnection.IsReadUntilClose = true;
			dataConnection.BytesToProceed = bytesToProceed;
			dataConnection.Progress += DoDataProgress;
			dataConnection.InitProgress(resourcePos, dataSize);
			dataConnection.LocalBinding = Connection.IP.ToString();
		}

		/// <summary>
		/// Returns default port for a network service.
		/// </summary>
		/// <returns>Returns 21.</returns>
		protected override int GetDefaultPort()
		{
			return FtpUtils.DefaultFtpPort;
		}

		/// <summary>
		/// Returns the response code for a response.
		/// </summary>
		/// <param name="response">The response text.</param>
		/// <returns>If the response extended (the char at position 3 is '-'), then returns 0. 
		/// If the response contains at least three chars, then returns three leftmost chars converted to integer.
		/// Otherwise returns 0.</returns>
		protected override int GetResponseCode(string response)
		{
			// "220-Welcome" is a continuation line and yields 0, so it never matches an expected
			// code. "220 Ready" yields 220, and text shorter than three characters yields 0.
			if (response.Length > 3 && response[3] == '-') return 0;
			if (response.Length > 2) return StringUtils.StrToIntDef(response.Substring(0, 3), 0);
			return 0;
		}
		
		/// <summary>
		/// Opens an FTP connection.
		/// </summary>
		/// <param name="server">The address of the server.</param>
		/// <param name="port">The port of the server.</param>
		protected override void OpenConnection(string server, int port)
		{
			// With a proxy type and proxy server set, the control connection goes to the proxy,
			// and OpenSession then names the real site.
			if ((ProxySettings.ProxyType != FtpProxyType.None) &&
				(!StringUtils.IsEmpty(ProxySettings.Server))) {
				base.OpenConnection(ProxySettings.Server, ProxySettings.Port);
			}
			else base.OpenConnection(server, port);
		}

		/// <summary>
		/// Opens an FTP session.
		/// </summary>
		protected override void OpenSession()
		{
			WaitResponse(new int[]{220});
			// TLS is started explicitly after the greeting and before any credentials are sent.
			ExplicitStartTls();
			switch (ProxySettings.ProxyType)
			{
				case FtpProxyType.None: // Standard, RFC 959
					SendCommandSync("USER {0}", new int[]{230, 232, 331}, UserName);
					// PASS is sent only when USER asks for it with 331. A 230 or 232 means the
					// user is already signed in.
					if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, Password);
					break;
				case FtpProxyType.UserSite: // USER user@site
					if (!StringUtils.IsEmpty(ProxySettings.UserName)) {
						SendCommandSync("USER {0}", new int[]{230, 331}, ProxySettings.UserName);
						if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, ProxySettings.Password);
					}
					SendCommandSync("USER {0}@{1}", new int[]{230, 232, 331}, UserName, GetFtpHost());
					if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, GetLoginPassword());
					break;
				case FtpProxyType.Site: // SITE site
					if (!StringUtils.IsEmpty(ProxySettings.UserName)) {
						SendCommandSync("USER {0}", new int[]{230, 331}, ProxySettings.UserName);
						if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, ProxySettings.Password);
					}
					SendCommandSync("SITE {0}", new int[]{220}, GetFtpHost());
					SendCommandSync("USER {0}", new int[]{230, 232, 331}, UserName);
					if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, GetLoginPassword());
					break;
				case FtpProxyType.Open: // OPEN site / USER user@site
					if (!StringUtils.IsEmpty(ProxySettings.UserName)) {
						SendCommandSync("USER {0}", new int[]{230, 331}, ProxySettings.UserName);
						if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, ProxySettings.Password);
					}
					SendCommandSync("OPEN {0}", new int[]{220}, GetFtpHost());
					SendCommandSync("USER {0}", new int[]{230, 232, 331}, UserName);
					if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, GetLoginPassword());
					break;
				case FtpProxyType.UserPass: // USER user@proxyuser@site / PASS pass@proxypass
					SendCommandSync("USER {0}@{1}@{2}", new int[]{230, 232, 331}, UserName, ProxySettings.UserName, GetFtpHost());
					if (LastResponseCode == 331) {
						if (!StringUtils.IsEmpty(ProxySettings.Password)) {
							SendCommandSync("PASS {0}@{1}", new int[]{230}, GetLoginPassword(), ProxySettings.Password);
						} else {
							SendCommandSync("PASS {0}", new int[]{230}, GetLoginPassword());
						}
					}
					break;
				case FtpProxyType.Transparent: // USER proxyuser, PASS proxypass / USER user / PASS pass
					if (!StringUtils.IsEmpty(ProxySettings.UserName)) {
						SendCommandSync("USER {0}", new int[]{230, 331}, ProxySettings.UserName);
						if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, ProxySettings.Password);
					}
					SendCommandSync("USER {0}", new int[]{230, 232, 331}, UserName);
					if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230}, GetLoginPassword());
					break;
				case FtpProxyType.Account: // USER user, PASS pass, ACCT account
					SendCommandSync("USER {0}", new int[]{230, 232, 331}, UserName);
					// 330 is accepted so that the following ACCT can finish the sign-in.
					// ProxySettings.Password holds the account name here.
					if (LastResponseCode == 331) SendCommandSync("PASS {0}", new int[]{230, 330}, Password);
					if (!StringUtils.IsEmpty(ProxySettings.Password)) SendCommandSync("ACCT {0}", new int[]{230}, ProxySettings.Password);
					break;
				case FtpProxyType.CustomProxy:
					OnCustomFtpProxy(EventArgs.Empty);
					break;
			}
		}

		/// <summary>
		/// Closes an FTP session.
		/// </summary>
		protected override void CloseSession()
		{
			SendSilentCommand("QUIT", new int[]{220, 221});
		}

		/// <summary>
		/// Internally sends command to the opened FTP session.
		/// </summary>
		/// <param name="command">The command to send.</param>
		/// <param name="okResponses">Array of responses that indicates successful completion of command.</param>
		protected override void InternalSendCommandSync(string command, int[] okResponses)
		{
			int[] preliminaryResponses = new int[okResponses.Length + 1];
			// 225 is accepted first and, if it arrives, the real reply is awaited next. A 225 can
			// be left over from a data connection that has just closed, and it would otherwise
			// fail the command that follows.
			preliminaryResponses[0] = 225;
			for (int i = 0; i < okResponses.Length; i++) preliminaryResponses[i + 1] = okResponses[i];
			// The buffer and cursor are reset before each command, so replies are searched only
			// from this command onward.
			ClearResponse();
			SendCommand(command);
			WaitMultipleResponses(preliminaryResponses);
			if (LastResponseCode == 225) WaitMultipleResponses(okResponses);
		}

		/// <summary>
		/// Sends a stub command to avoid the server time-out. 
		/// </summary>
		protected override void SendKeepAlive()
		{
			Noop();
		}

		/// <summary>
		/// Sets whether transport layer security should be used during transaction.
		/// </summary>
		/// <param name="theValue">New value.</param>
		protected override void SetUseTls(ClientTlsMode theValue)
		{
			if (UseTls == theValue) return;
			// Enabling TLS switches on passive mode and data protection, but not while
			// BeginInit/EndInit is in progress, so designer-loaded values are kept as loaded.
			if ((updateCount == 0) && (theValue != ClientTlsMode.None)) {
				PassiveMode = true;
				DataProtection = true;
			}
			base.SetUseTls(theValue);
		}

		/// <summary>
		/// CustomFtpProxy event occurs when there is a need to invoke a custom FTP proxy logic.
		/// </summary>
		protected virtual void OnCustomFtpProxy(EventArgs e)
		{
			EventHandler handler = (EventHandler) Events[customFtpProxy];
			// The custom proxy type requires a handler. Without one, sign-in fails with code -200.
			if (handler != null) handler(this, e);
			else throw new FtpError(FtpError.CustomFtpProxyRequired, FtpError.CustomFtpProxyRequiredCode);
		}


		protected virtual void OnDirectoryListing(DirectoryListingEventArgs e)
		{
			DirectoryListingEventHandler handler = (DirectoryListingEventHandler) Events[directoryListing];
			if (handler != null) handler(this, e);
		}

		protected void Init()
		{
			proxySettings = new FtpProxySettings();
			dataConnection = null;
			passiveMode = false;
			transferMode = FtpTransferMode.Stream;
			transferStructure = FtpTransferStructure.File;
			transferType = FtpTransferType.Binary;
			resourcePos = 0;
			updateCount = 0;
			dataPortBegin = 0;
			dataPortEnd = 0;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Ftp"/> class.
		/// </summary>
		public Ftp() : base()
		{
			Init();
		}

		/// <summary>
		/// Starts transport layer encryption.
		/// </summary>
		public override void StartTls()
		{
			SendCommandSync("AUTH TLS", new int[] {234});
			base.StartTls();
		}

		/// <summary>
		/// Returns the detailed list of files in the current directory.
		/// </summary>
		/// <returns>The list of files in the current directory.</returns>
		public string[] GetList()
		{
			return GetList(string.Empty, true);
		}

		/// <summary>
		/// Returns the detailed list of files in the specified directory or file.
		/// </summary>
		/// <param name="param">Required directory or file.</param>
		/// <returns>The list of files in the specified directory or file.</returns>
		public string[] GetList(string param)
		{
			return GetList(param, true);
		}

		/// <summary>
		/// Returns the list of files in the specified directory.
		/// </summary>
		/// <param name="param">Directory or file to list.</param>
		/// <param name="details">True to return directory listing details.</param>
		/// <returns>A string containing all files in the directory.</returns>
		public string[] GetList(string param, bool details)
		{
			// Listings always start at offset 0. They go into an in-memory stream that is then
			// split into lines.
			resourcePos = 0;
			using (StringStream stream = new StringStream(string.Empty)) {
				if (details) InternalGetData(string.Format("LIST {0}", param), stream, -1, 0);
				else InternalGetData(string.Format("NLST {0}", param), stream, -1, 0);
				return StringUtils.GetStringArray(stream.DataString);
			}
		}

		/// <summary>
		/// Fills the current directory listing.
		/// </summary>
		public void GetDirectoryListing()
		{
			GetDirectoryListing(string.Empty);
		}

		/// <summary>
		/// Fills the directory listing of specified directory.
		/// </summary>
		/// <param name="param">Directory to list.</param>
		public void GetDirectoryListing(string param)
		{
			string[] list = GetList(param, true);
			ParseDirectoryListing(list);
		}

		/// <summary>
		/// Returns help.
		/// </summary>
		/// <returns>Help lines.</returns>
		public string[] GetHelp()
		{
			return GetHelp(string.Empty);
		}

		/// <summary>
		/// Returns help about specified command.
		/// </summary>
		/// <param name="command">Command to get help about. If this argument is not specified, then
		/// the function returns the list of all available commands.</param>
		public string[] GetHelp(string command)
		{
			SendCommandSync("HELP {0}", new int[] {211, 214}, command);
			// The final line is dropped if it mentions HELP, so only the help body is returned.
			if (Response.Count > 0)
				if (Response[Response.Count-1].IndexOf("HELP") >= 0) Response.RemoveAt(Response.Count-1);
			return Response.ToArray();
		}

		/// <summary>
		/// Returns the size of specified file.
		/// </summary>
		/// <param name="fileName">The file to get size.</param>
		/// <returns>File size.</returns>
		public long GetFileSize(string fileName)
		{
			// TYPE is sent first because SIZE results can depend on the transfer type.
			SendCommandSync("TYPE {0}", new int[] {200}, TransferTypes[(int) TransferType]);
			SendCommandSync("SIZE {0}", new int[] {213}, fileName);
			return ParseFileSize();
		}

		/// <summary>
		/// Checks existence of the specified file.
		/// </summary>
		/// <param name="fileName">The file to check existence.</param>
		/// <returns>True if the specified file's existence has been confirmed or False otherwise.</returns>
		public bool FileExists(string fileName)
		{
			try {
				SendCommandSync("TYPE {0}", new int[] {200}, TransferTypes[(int) TransferType]);
				// 550 is accepted as "not found". If SIZE is not supported, an NLST of the name is
				// compared case-insensitively by file name instead.
				SendCommandSync("SIZE {0}", new int[] {213, 550}, fileName);
				return LastResponseCode != 550;
			}
			catch (SocketError) {
				string[] list = GetList(fileName, false);
				return (list != null) && (list.Length >= 1) && (string.Compare(GetFtpFileName(list[0].Trim()),
					GetFtpFileName(fileName.Trim()), true, CultureInfo.InvariantCulture) == 0);
			}
		}

		/// <summary>
		/// Downloads the specified file from the server to local filesystem.
		/// </summary>
		/// <param name="sourceFile">The file to download</param>
		/// <param name="destinationFile">The local filename to save downloaded file to.</param>
		public void GetFile(string sourceFile, string destinationFile)
		{
			// The local file is created or truncated. Downloading always starts at its beginning.
			using (Stream stream = new FileStream(destinationFile, FileMode.Create, FileAccess.Write, FileShare.Read)) {				
				GetFile(sourceFile, stream);
			}
		}

		/// <summary>
		/// Downloads the specified file and write data to the specified stream.
		/// </summary>
		/// <param name="fileName">The file to download.</param>
		/// <param name="destination">The stream to write data to.</param>
		public void GetFile(string fileName, Stream destination)
		{
			lock (this) {
				// A full download resumes at the destination stream's current position.
				resourcePos = destination.Position;
			}
			InternalGetData(string.Format("RETR {0}", fileName), destination, -1, GetFileSizeIfNeed(fileName));
		}

		/// <summary>
		/// Downloads the specified part of the file and write data to the specified stream.
		/// </summary>
		/// <param name="fileName">The file to download.</param>
		/// <param name="destination">The stream to write data to.</param>
		/// <param name="position">Desired position in the remote file.</param>
		/// <param name="size">Count of bytes to download.</param>
		public void GetFile(string fileName, Stream destination, long position, long size)
		{
			lock (this) {
				// The destination is grown to hold the requested range, e.g. position 100 and size
				// 50 need at least 150 bytes.
				if (destination.Length < position + size) destination.SetLength(position + size);
				resourcePos = position;
			}
			InternalGetData(string.Format("RETR {0}", fileName), destination, size, GetFileSizeIfNeed(fileName));
		}
		
		/// <summary>
		/// Uploads the specified file from local filesystem to the server.
		/// </summary>
		/// <param name="sourceFile">The local file to upload.</param>
		/// <param name="destinationFile">Filename to save the file to.</param>
		public void PutFile(string sourceFile, string destinationFile)
		{
			using (Stream stream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				PutFile(destinationFile, stream);
			}
		}

		/// <summary>
		/// Uploads the specified file from a stream to the server.
		/// </summary>
		/// <param name="fileName">File to save the data to.</param>
		/// <param name="source">Stream to read the data to be written from.</param>
		public void PutFile(string fileName, Stream source)
		{
			resourcePos = 0;
			InternalPutData("STOR " + fileName, source, -1);
		}

		/// <summary>
		/// Uploads certain part of the file from a stream to the server.
		/// </summary>
		/// <param name="fileName">File to save the data to.</param>
		/// <param name="source">Stream to read the data to be written from.</param>
		/// <param name="position">Desired position in the remote file.</param>
		/// <param name="size">Count of bytes to upload.</param>
		public void PutFile(string fileName, Stream source, long position, long size)
		{
			resourcePos = position;
			// With an offset above 0 the data is appended with APPE, and reading starts at that
			// offset in source. With offset 0 the remote file is replaced with STOR.
			InternalPutData((position > 0 ? "APPE " : "STOR ") + fileName, source, size);
		}

		/// <summary>
		/// Appends the specified file in the server with the data from specified stream.
		/// </summary>
		/// <param name="fileName">File to save the data to.</param>
		/// <param name="source">Stream to read the data to be written from.</param>
		public void AppendFile(string fileName, Stream source)
		{
			resourcePos = 0;
			InternalPutData("APPE " + fileName, source, -1);
		}

		/// <summary>
		/// Uploads a file into the server directory, using a unique name.
		/// </summary>
		/// <param name="source">Stream to read the data to be written from.</param>
		public void PutUniqueFile(Stream source)
		{
			resourcePos = 0;
			InternalPutData("STOU", source, -1);
		}

		/// <summary>
		/// Uploads file from the current host to the specified site using FXP.
		/// </summary>
		/// <param name="sourceFile">File on the current site to be uploaded.</param>
		/// <param name="destinationFile">file to save data to.</param>
		/// <param name="destinationSite">The host to upload the file to.</param>
		public void FxpGetFile(string sourceFile, string destinationFile, Ftp destinationSite)
		{
			InternalFxpOperation("STOR", sourceFile, destinationFile, this, destinationSite);
		}

		/// <summary>
		/// Downloads the specified file from the specified site to the current host using FXP.
		/// </summary>
		/// <param name="sourceFile">File on another site to be uploaded.</param>
		/// <param name="destinationFile">file on the current site to save data to.</param>
		/// <param name="sourceSite">The host to download the file from.</param>
		public void FxpPutFile(string sourceFile, string destinationFile, Ftp sourceSite)
		{
			InternalFxpOperation("STOR", sourceFile, destinationFile, sourceSite, this);
		}

		/// <summary>
		/// Appends the specified file on the current host with data from file on the specified
		/// site using FXP.
		/// </summary>
		public void FxpAppendFile(string sourceFile, string destinationFile, Ftp sourceSite)
		{
			InternalFxpOperation("APPE", sourceFile, destinationFile, sourceSite, this);
		}

		/// <summary>
		/// Uploads the specified file from the specified site to the current host to a unique file
		/// name using FXP.
		/// </summary>
		public void FxpPutUniqueFile(string sourceFile, Ftp sourceSite)
		{
			InternalFxpOperation("STOU", sourceFile, string.Empty, sourceSite, this);
		}

		/// <summary>
		/// Renames a file on a server.
		/// </summary>
		/// <param name="currentName">The current filename.</param>
		/// <param name="newName">The new filename.</param>
		public void Rename(string currentName, string newName)
		{
			SendCommandSync("RNFR {0}", new int[]{350}, currentName);
			SendCommandSync("RNTO {0}", new int[]{250}, newName);
		}

		/// <summary>
		/// Deletes a file from the server filesystem.
		/// </summary>
		/// <param name="fileName">File to delete.</param>
		public void Delete(string fileName)
		{
			SendCommandSync("DELE {0}", new int[]{250}, fileName);
		}

		/// <summary>
		/// Changes the current directory on the server.
		/// </summary>
		/// <param name="newDir">The new current directory.</param>
		public void ChangeCurrentDir(string newDir)
		{
			SendCommandSync("CWD {0}", new int[] {200, 250}, newDir);
		}

		/// <summary>
		/// Changes the current directory to its parent.
		/// </summary>
		public void ChangeToParentDir()
		{
			SendCommandSync("CDUP", new int[] {200, 250});
		}

		/// <summary>
		/// Creates new directory on the server.
		/// </summary>
		/// <param name="newDir">Name of the new directory.</param>
		public void MakeDir(string newDir)
		{
			SendCommandSync("MKD {0}", new int[]{257, 250}, newDir);
		}

		/// <summary>
		/// Deletes the specified directory from the server.
		/// </summary>
		/// <param name="dir">Directory to delete.</param>
		public void RemoveDir(string dir)
		{
			SendCommandSync("RMD {0}", new int[]{250}, dir);
		}

		/// <summary>
		/// Aborts the current file transfer.
		/// </summary>
		public void Abort()
		{
			// This only acts during a transfer. ABOR is sent before the data connection is aborted
			// so that the server expects the close.
			if (Active && (dataConnection != null)) {
				SendCommand("ABOR");
				dataConnection.Abort();
			}
		}

		/// <summary>
		/// Tests the connection with server. Does nothing but unconditionally returns 200 response.
		/// </summary>
		public void Noop()
		{
			SendCommandSync("NOOP", new int[]{200});
		}

		/// <summary>
		/// Sets owner, group and others permissions on the file in placed in current directory.
		/// </summary>
		/// <param name="fileName">Name of the file which permissions should be sent.</param>
		/// <param name="owner">Permissions for the owner of file.</param>
		/// <param name="group">Permissions for group.</param>
		/// <param name="other">Permissions for other users.</param>
		public void SetFilePermissions(string fileName, FtpFilePermissions owner, FtpFilePermissions group,
			FtpFilePermissions other)
		{
			// Each value is written as one chmod digit (r=4, w=2, x=1), e.g. Read|Write, Read and
			// Read give "644".
			string modString = string.Format("{0}{1}{2}", GetChmodDigit(owner), GetChmodDigit(group), GetChmodDigit(other));
			SendCommandSync("SITE CHMOD {0} {1}", new int[]{200}, modString, fileName);
		}

		#region Properties

		/// <summary>
		/// Gets the current working directory.
		/// </summary>
		[Browsable(false)]
		public string CurrentDir
		{
			get
			{
				// The directory is read from the quoted part of the 257 reply, e.g. "257 \"/pub\"
				// is current" gives "/pub". With no quotes the result is empty.
				SendCommandSync("PWD", new int[]{257});
				string s = Response.ToString();
				int start = s.IndexOf('"');
				if (start >= 0) {
					int end = s.IndexOf('"', start + 1);
					if (end > start) return s.Substring(start + 1, end - start - 1);
				}
				return string.Empty;
			}
		}
		
		/// <summary>
		/// Gets or sets transfer mode for file transfers.
		/// </summary>
		[DefaultValue(FtpTransferMode.Stream)]
		public FtpTransferMode TransferMode
		{
			get
			{
				return transferMode;
			}
			set
			{
				// While TLS is on, new transfer modes are ignored and the current mode is kept.
				if ((UseTls == ClientTlsMode.None) && (transferMode != value))
				{
					transferMode = value;
					OnChanged(new PropertyChangedEventArgs("TransferMode"));
				}
			}
		}

		/// <summary>
		/// Gets or sets data structure using during file transfers.
		/// </summary>
		[DefaultValue(FtpTransferStructure.File)]
		public FtpTransferStructure TransferStructure
		{
			get
			{
				return transferStructure;
			}
			set
			{
				if (transferStructure != value)
				{
					transferStructure = value;
					OnChanged(new PropertyChangedEventArgs("TransferStructure"));
				}
			}
		}

		/// <summary>
		/// Gets or sets value that indicates whether passive data connection should be used between server
		/// and client.
		/// </summary>
		[DefaultValue(false)]
		public bool PassiveMode
		{
			get
			{
				return passiveMode;
			}
			set
			{
				if (passiveMode != value)
				{
					passiveMode = value;
					OnChanged(new PropertyChangedEventArgs("PassiveMode"));
				}
			}
		}

		/// <summary>
		/// Gets or sets data type using during file transfers.
		/// </summary>
		[DefaultValue(FtpTransferType.Binary)]
		public FtpTransferType TransferType
		{
			get
			{
				return transferType;
			}
			set
			{
				if (transferType != value)
				{
					transferType = value;
					OnChanged(new PropertyChangedEventArgs("TransferType"));
				}
			}
		}

		/// <summary>
		/// Gets proxy server settings.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public FtpProxySettings ProxySettings
		{
			get
			{
				return proxySettings;
			}
		}

		[DefaultValue(false)]
		public bool DataProtection
		{
			get
			{
				return dataProtection;
			}
			set
			{
				if (dataProtection != value)
				{
					dataProtection = value;
					OnChanged(new PropertyChangedEventArgs("DataProtection"));
				}
			}
		}

		[DefaultValue(0)]
		public int DataPortBegin
		{
			get
			{
				return dataPortBegin;
			}
			set
			{
				if (dataPortBegin != value)
				{
					dataPortBegin = value;
					OnChanged(new PropertyChangedEventArgs("DataPortBegin"));
				}
			}
		}

		[DefaultValue(0)]
		public int DataPortEnd
		{
			get
			{
				return dataPortEnd;
			}
			set
			{
				if (dataPortEnd != value)
				{
					dataPortEnd = value;
					OnChanged(new PropertyChangedEventArgs("DataPortEnd"));
				}
			}
		}
		#endregion

		#region Events

		public event EventHandler CustomFtpProxy
		{
			add {Events.AddHandler(customFtpProxy, value);}
			remove {Events.RemoveHandler(customFtpProxy, value);}
		}

		public event DirectoryListingEventHandler DirectoryListing
		{
			add {Events.AddHandler(directoryListing, value);}
			remove {Events.RemoveHandler(directoryListing, value);}
		}

		#endregion

		/// <summary>
		/// Signals the object that initialization is starting.
		/// </summary>
		public void BeginInit()
		{
			updateCount ++;
		}

		/// <summary>
		/// Signals the object that initialization is complete.
		/// </summary>
		public void EndInit()
		{
			if (updateCount > 0) updateCount --;
			// Change notification with an empty property name is raised only when the outermost
			// EndInit completes. Extra EndInit calls never make the count negative.
			if (updateCount == 0) OnChanged(new PropertyChangedEventArgs(string.Empty));
		}
	}
}
