/*
 * Implements the client side of a line-based command protocol on top of TcpClient. A command is
 * encoded in DefaultCharSet and sent with CR LF. Its reply is read into the shared Response
 * collection until a line gets a final code from the subclass's GetResponseCode. An accepted code
 * ends the wait, and in normal waits any other final code raises TcpClientError. Multi-line
 * payloads go out in BatchSize chunks with optional dot stuffing and a trailer, while multi-line
 * replies are completed by a dot terminator, un-stuffed and stripped. InProgress is set during
 * sync exchanges and batched transfers, and InternalClose skips CloseSession while it is set.
 */
namespace Expand.Net {
	using System;
	using System.ComponentModel;
	using System.IO;

	public abstract class TcpCommandClient: TcpClient {
		/// <summary>
		/// When SOCKET_DOT_RESPONSE is the only element of okResponses, InternalWaitResponse enters
		/// dot-wait mode: final codes other than this one do not throw, and reading continues.
		/// SOCKET_WAIT_RESPONSE equals the code GetResponseCode returns for a non-final line.
		/// </summary>
		public const int SOCKET_WAIT_RESPONSE = 0;
		public const int SOCKET_DOT_RESPONSE = 1;

		/// <summary>
		/// Keys into the inherited Events list for the three events declared at the end of the
		/// class. They are static, so all instances share them, but only as lookup keys.
		/// </summary>
		private static readonly object responseReceived = new object();
		private static readonly object commandSent = new object();
		private static readonly object progress = new object();
		private string userName;
		private string password;
		/// <summary>
		/// Shared reply buffer: WaitResponse clears it, ReceiveResponse appends to it, and
		/// ParseResponse and the multi-line helpers read and edit it in place.
		/// </summary>
		private DataStringCollection response;
		/// <summary>
		/// Last nonzero code seen by ParseResponse. It is reset to 0 before each parse pass in
		/// InternalWaitResponse.
		/// </summary>
		private int lastResponseCode;

		//--------------------------

		protected TcpCommandClient() {
			this.userName = String.Empty;
			this.password = String.Empty;
			this.response = new DataStringCollection();
			this.lastResponseCode = 0;
		}

		public void SendCommand(string command) {
			this.CheckConnected();

			// Resets the progress counters to zero before the write, because a single command
			// reports no byte total.
			this.Connection.InitProgress(0, 0);

			string s = command + EOL;

			using(var stream = new MemoryStream()) {
				var data = Translator.GetBytes(s, DefaultCharSet);

				stream.Write(data, 0, data.Length);
				stream.Seek(0, SeekOrigin.Begin);
				this.Connection.WriteData(stream);
			}

			// The event receives the text with EOL appended, exactly as it was encoded and
			// written.
			this.OnCommandSent(new TcpTextEventArgs(s));
		}

		/// <exception cref="Expand.Net.Sspi.SspiError"/>
		/// <exception cref="System.UnauthorizedAccessException"/>
		/// <exception cref="Expand.Net.SocketError"/>
		/// <exception cref="Expand.Net.TcpClientError"/>
		public void SendCommandSync(string command, int[] okResponses) {
			// InProgress stays set for the whole send-and-wait, so a close during the exchange
			// skips CloseSession. The finally block clears it even when the wait throws.
			this.InProgress = true;

			try {
				this.InternalSendCommandSync(command, okResponses);
			}
			finally {
				this.InProgress = false;
			}
		}

		/// <exception cref="Expand.Net.Sspi.SspiError"/>
		/// <exception cref="System.UnauthorizedAccessException"/>
		/// <exception cref="Expand.Net.SocketError"/>
		/// <exception cref="Expand.Net.TcpClientError"/>
		public void SendCommandSync(string command, int[] okResponses, params object[] args) {
			// Arguments are substituted with String.Format, so literal braces in command must be
			// doubled.
			this.SendCommandSync(String.Format(command, args), okResponses);
		}

		public void SendSilentCommand(string command, int[] okResponses) {
			// Only SocketError and SspiError are swallowed. TcpClientError for a rejected code and
			// UnauthorizedAccessException still reach the caller.
			try {
				this.SendCommandSync(command, okResponses);
			}
			catch(SocketError) {
			}
			catch(Expand.Net.Sspi.SspiError) {
			}
		}

		public void SendSilentCommand(string command, int[] okResponses, params object[] args) {
			try {
				// Same filtering as the overload above, applied after command is formatted with
				// args.
				this.SendCommandSync(command, okResponses, args);
			}
			catch(SocketError) {
			}
			catch(Expand.Net.Sspi.SspiError) {
			}
		}

		/// <exception cref="Expand.Net.SocketError"/>
		public void SendMultipleLines(System.Collections.IList lines, string linesTrailer) {
			var data = new DataStringCollection();

			data.CharSet = this.DefaultCharSet;

			foreach(string line in lines) {
				data.Add(line);
			}

			// The trailer string is encoded with the same charset as the lines.
			this.SendMultipleData(data, Translator.GetBytes(linesTrailer, this.DefaultCharSet));
		}

		/// <exception cref="Expand.Net.SocketError"/>
		public void SendMultipleData(DataStringCollection lines, string linesTrailer) {
			this.SendMultipleData(lines, Translator.GetBytes(linesTrailer, this.DefaultCharSet));
		}

		/// <exception cref="Expand.Net.SocketError"/>
		public void SendMultipleData(DataStringCollection lines, byte[] linesTrailer) {
			// A batch must hold at least one byte, so a BatchSize below 1 fails with error code -4
			// before any write.
			if(this.BatchSize < 1) {
				throw new SocketError("Invalid Batch Size", -4);
			}

			// A trailer that does not end in LF gets CR LF appended. A null or empty trailer is
			// left as is, and then nothing is sent after the lines.
			byte[] trailer = this.GetLinesTrailer(linesTrailer);

			using(var stream = new MemoryStream()) {
				// DataProgress relays connection progress to this client's Progress subscribers
				// only while the transfer runs. Removal in finally works with a new delegate
				// instance because delegates compare by target and method.
				this.Connection.Progress += new SocketProgressEventHandler(DataProgress);
				this.InProgress = true;

				try {
					int line = 0;
					// The total counts each line plus EOL, plus the trailer. GetTotalBytes also
					// throws when a single line could never fit in a batch, which keeps the
					// flush-and-retry loop below from repeating forever.
					long totalBytes = this.GetTotalBytes(lines);

					if(trailer != null) {
						totalBytes += trailer.Length;
					}

					this.Connection.InitProgress(0, totalBytes);

					while(line < lines.Count) {
						var data = lines.GetData(line);

						// The +1 reserves room for a possible stuffed dot. When the next line does
						// not fit, the buffer is flushed and emptied, and the same line is tried
						// again. Example: with BatchSize 100, 95 bytes buffered and a 10-byte
						// line, 95+2+1+10 = 108 > 100, so the 95 bytes are sent and the line
						// starts the fresh buffer.
						if(stream.Length + TcpCommandClient.EOL.Length + 1 + data.Length > this.BatchSize) {
							stream.Seek(0, SeekOrigin.Begin);
							this.Connection.WriteData(stream);
							stream.SetLength(0);

							continue;
						}

						if(data.Length > 0) {
							// Dot stuffing applies only when the trailer is exactly three bytes
							// starting with '.', as "." becomes after GetLinesTrailer. A line ".x"
							// then goes out as "..x".
							if( trailer != null &&
								trailer.Length == TcpCommandClient.EOL.Length + 1 &&
								trailer[0]  == 0x2E &&
								data[0]     == 0x2E) {
								stream.WriteByte(0x2E);
							}

							stream.Write(data, 0, data.Length);
						}

						// An empty line is still sent as a bare CR LF.
						stream.WriteByte(0x0D);
						stream.WriteByte(0x0A);

						line++;
					}

					// Sends whatever the last batch holds. The trailer follows in a separate
					// write.
					if(stream.Length > 0) {
						stream.Seek(0, SeekOrigin.Begin);
						this.Connection.WriteData(stream);
					}

					if(trailer != null && trailer.Length > 0) {
						stream.SetLength(0);
						stream.Write(trailer, 0, trailer.Length);
						stream.Seek(0, SeekOrigin.Begin);
						this.Connection.WriteData(stream);
					}
				}
				finally {
					this.InProgress = false;
					this.Connection.Progress -= new SocketProgressEventHandler(DataProgress);
				}
			}
		}

		/// <exception cref="Expand.Net.SocketError" />
		/// <exception cref="Expand.Net.TcpClientError" />
		public virtual void WaitMultipleLines(long totalBytes) {
			this.Connection.Progress += new SocketProgressEventHandler(DataProgress);
			this.InProgress = true;

			try {
				if(totalBytes > 0) {
					// With a known total, progress starts from the byte size already held in
					// Response.
					this.Connection.InitProgress(this.Response.StringsSize, totalBytes);
				}
				else {
					this.Connection.InitProgress(0, 0);
				}

				// The first line, the status reply, is dropped so that only body lines remain.
				this.RemoveResponseLine(this.Response);

				// If the body already ends with a lone ".", no more reading is needed. Otherwise
				// reading continues in dot-wait mode and appends to Response.
				if(CheckForDotTerminator(this.Response) == false) {
					this.InternalWaitResponse(0, new int[] {TcpCommandClient.SOCKET_DOT_RESPONSE});
				}

				// Un-stuffing runs before the terminator is removed; "..x" becomes ".x".
				this.ReplaceLeadingDotTerminator(this.Response);
				this.RemoveDotTerminatorLine(this.Response);
			}
			finally {
				this.InProgress = false;
				this.Connection.Progress -= new SocketProgressEventHandler(DataProgress);
			}

			// A final event reports totalBytes of totalBytes after the connection subscription has
			// been detached.
			if(totalBytes > 0) {
				this.OnProgress(new SocketProgressEventArgs(totalBytes, totalBytes));
			}
		}

		/// <exception cref="Expand.Net.SocketError" />
		/// <exception cref="Expand.Net.TcpClientError" />
		public virtual void WaitResponse(int[] okResponses) {
			// Clearing first means Response and the ResponseReceived event hold only this reply;
			// lines from earlier exchanges are dropped.
			this.Response.Clear();
			this.InternalWaitResponse(0, okResponses);
			this.OnResponseReceived(new TcpListEventArgs(this.Response));
		}

		/// <exception cref="Expand.Net.SocketError" />
		protected abstract void OpenSession();

		/// <exception cref="Expand.Net.SocketError" />
		protected abstract void CloseSession();

		/// <exception cref="Expand.Net.SocketError" />
		/// <returns>0 if not the last response line</returns>
		protected abstract int GetResponseCode(string response);

		/// <exception cref="Expand.Net.SocketError" />
		private bool ReceiveResponse(bool addToLastString) {
			bool result = false;

			using(var mem = new MemoryStream()) {
				this.Connection.ReadData(mem);
				mem.Seek(0, SeekOrigin.Begin);
				// A positive count from LoadFromStream is returned and passed back in as
				// addToLastString, so the next read continues the last stored line.
				// InternalWaitResponse parses only after a read where the count is zero.
				result = Response.LoadFromStream(mem, 0, addToLastString) > 0;
			}

			return result;
		}

		/// <summary>
		/// Linear scan. An empty okResponses accepts no code.
		/// </summary>
		private bool IsOkResponse(int responseCode, int[] okResponses) {
			for(int i = 0; i < okResponses.Length; i++) {
				if(responseCode == okResponses[i]) {
					return true;
				}
			}

			return false;
		}

		/// <exception cref="Expand.Net.SocketError" />
		protected override void InternalOpen() {
			// The base open runs before OpenSession, so the session exchange has a connected
			// socket.
			base.InternalOpen();
			this.OpenSession();
		}

		/// <exception cref="Expand.Net.SocketError" />
		protected override void InternalClose() {
			try {
				// CloseSession is skipped when the client is inactive or while a transfer holds
				// InProgress. The base close runs in finally, even if CloseSession throws.
				if(this.Active && !this.InProgress) {
					this.CloseSession();
				}
			}
			finally {
				base.InternalClose();
			}
		}

		/// <exception cref="Expand.Net.SocketError" />
		/// <exception cref="Expand.Net.TcpClientError" />
		protected int InternalWaitResponse(int startFrom, int[] okResponses) {
			// Returns the index in Response of the accepted final line, or -1 when the wait ends
			// with nothing new and no codes requested.
			int result = -1;
			bool addToLastString = false;

			while(true) {
				addToLastString = this.ReceiveResponse(addToLastString);

				if(addToLastString == false) {
					this.lastResponseCode = 0;

					// With an empty okResponses and no lines after startFrom, the wait ends at
					// once with -1.
					if((this.Response.Count == startFrom) && (okResponses.Length == 0)) {
						break;
					}

					result = this.ParseResponse(startFrom, okResponses);

					if(result > -1) {
						break;
					}

					// In dot-wait mode, other final codes are ignored and reading continues until
					// a line yields SOCKET_DOT_RESPONSE.
					if(okResponses.Length == 1 && okResponses[0] == TcpCommandClient.SOCKET_DOT_RESPONSE) {
						continue;
					}

					// A final code outside okResponses ends the wait with TcpClientError, which
					// carries the whole reply text and that code. A zero code means no final line
					// has arrived yet, so the loop reads again.
					if(this.LastResponseCode != 0) {
						throw new TcpClientError(this.Response.ToString(), this.LastResponseCode);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Scans from startFrom, and each nonzero code overwrites lastResponseCode. After a miss it
		/// therefore holds the last final code in the reply. Example: lines coded 0 and 250 with
		/// okResponses {250} return 1.
		/// </summary>
		protected int ParseResponse(int startFrom, int[] okResponses) {
			for(int i = startFrom; i < this.Response.Count; i++) {
				int responseCode = this.GetResponseCode(this.Response[i]);

				if(responseCode != 0) {
					this.lastResponseCode = responseCode;

					if(this.IsOkResponse(this.LastResponseCode, okResponses)) {
						return i;
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// Sums line length plus EOL for each line. A line is rejected with code -100 when it plus
		/// EOL plus a stuffed dot would exceed BatchSize; with BatchSize 100, lines of up to 97
		/// bytes pass.
		/// </summary>
		private long GetTotalBytes(DataStringCollection data) {
			long result = 0;

			for(int i = 0; i < data.Count; i++) {
				byte[] buf = data.GetData(i);

				if(buf.Length + TcpCommandClient.EOL.Length + 1 > this.BatchSize) {
					throw new TcpClientError("The data line length must be lower than BatchSize", -100);
				}

				result += buf.Length + TcpCommandClient.EOL.Length;
			}

			return result;
		}

		private void RemoveResponseLine(DataStringCollection response) {
			if(response.Count > 0) {
				response.RemoveAt(0);
			}
		}

		private bool CheckForDotTerminator(System.Collections.IList response) {
			// Only a last line consisting of exactly "." counts as the terminator.
			return (response.Count > 0) && ((string)response[response.Count-1] == ".");
		}

		private void ReplaceLeadingDotTerminator(DataStringCollection response) {
			string line;

			for(int i = 0; i < response.Count; i++) {
				line = response[i];

				// Only lines that begin with ".." are changed, and only their first dot is
				// removed.
				if(line.IndexOf("..") == 0) {
					response[i] = line.Substring(1);
				}
			}
		}

		private void RemoveDotTerminatorLine(DataStringCollection response) {
			response.RemoveAt(response.Count-1);
		}

		/// <summary>
		/// Example: "." becomes ".\r\n" (3 bytes), while ".\r\n" is returned unchanged because it
		/// already ends with LF.
		/// </summary>
		private byte[] GetLinesTrailer(byte[] linesTrailer) {
			if( linesTrailer != null                 &&
				linesTrailer.Length != 0             &&
				linesTrailer[linesTrailer.Length-1] != 0x0A) {
				var result = new byte[linesTrailer.Length + 2];

				Array.Copy(linesTrailer, 0, result, 0, linesTrailer.Length);

				result[result.Length - 2] = 0x0D;
				result[result.Length - 1] = 0x0A;

				return result;
			}

			return linesTrailer;
		}

		/// <exception cref="Expand.Net.SocketError" />
		protected virtual void OnCommandSent(TcpTextEventArgs e) {
			// Handlers live in the inherited Events list under the static keys; with no subscriber
			// nothing is raised.
			var handler = this.Events[TcpCommandClient.commandSent] as TcpTextEventHandler;

			if(handler != null) {
				handler(this, e);
			}
		}

		/// <exception cref="Expand.Net.SocketError" />
		protected virtual void OnResponseReceived(TcpListEventArgs e) {
			var handler = this.Events[TcpCommandClient.responseReceived] as TcpListEventHandler;

			if(handler != null) {
				handler(this, e);
			}
		}

		/// <exception cref="Expand.Net.SocketError" />
		protected virtual void OnProgress(SocketProgressEventArgs e) {
			var handler = this.Events[TcpCommandClient.progress] as SocketProgressEventHandler;

			if(handler != null) {
				handler(this, e);
			}
		}

		/// <exception cref="Expand.Net.Sspi.SspiError"/>
		/// <exception cref="System.UnauthorizedAccessException"/>
		/// <exception cref="Expand.Net.SocketError"/>
		/// <exception cref="Expand.Net.TcpClientError"/>
		/// <remarks>Синхронный метод можно вызывать только из фонового потока.</remarks>
		protected virtual void InternalSendCommandSync(string command, int[] okResponses) {
			// Locking this instance keeps each command paired with its own reply when several
			// threads call the sync methods.
			lock(this) {
				this.SendCommand(command);
				this.WaitResponse(okResponses);
			}
		}

		/// <exception cref="Expand.Net.SocketError" />
		protected bool HasProgressEventHandlers() {
			// True when at least one Progress handler is attached.
			return this.Events[TcpCommandClient.progress] != null;
		}

		private void DataProgress(object sender, SocketProgressEventArgs e) {
			// Reports past the total are dropped, so subscribers never see BytesProceed above
			// TotalBytes.
			if(e.BytesProceed <= e.TotalBytes) {
				this.OnProgress(e);
			}
		}

		//--------------------------

		[Browsable(false)]
		public DataStringCollection Response {
			get {
				return this.response;
			}
		}

		[Browsable(false)]
		public int LastResponseCode {
			get {
				return this.lastResponseCode;
			}
		}

		[DefaultValue("")]
		public string UserName {
			get {
				return this.userName;
			}

			set {
				// Changed is raised only when the value really differs, using ordinal string
				// comparison.
				if(this.userName != value) {
					this.userName = value;
					this.OnChanged(new PropertyChangedEventArgs("UserName"));
				}
			}
		}

		[DefaultValue("")]
		public string Password {
			get {
				return this.password;
			}

			set {
				if(this.password != value) {
					this.password = value;
					this.OnChanged(new PropertyChangedEventArgs("Password"));
				}
			}
		}

		//--------------------------

		public event TcpTextEventHandler CommandSent {
			add {
				this.Events.AddHandler(TcpCommandClient.commandSent, value);
			}

			remove {
				this.Events.RemoveHandler(TcpCommandClient.commandSent, value);
			}
		}

		public event TcpListEventHandler ResponseReceived {
			add {
				this.Events.AddHandler(TcpCommandClient.responseReceived, value);
			}

			remove {
				this.Events.RemoveHandler(TcpCommandClient.responseReceived, value);
			}
		}

		public event SocketProgressEventHandler Progress {
			add {
				this.Events.AddHandler(TcpCommandClient.progress, value);
			}

			remove {
				this.Events.RemoveHandler(TcpCommandClient.progress, value);
			}
		}
	}

	[Serializable]
	public class TcpCommandServerError: TcpServerError {
		public const string MaxDataSizeError = "Data size limit is exceeded";
		public const int MaxDataSizeErrorCode = -350;

		private string command;
		private bool needClose;

		/// <summary>
		/// NeedClose stays false here and Command is empty.
		/// </summary>
		public TcpCommandServerError(string message, int errorCode)
			: base(message, errorCode) {
			this.command = String.Empty;
		}

		public TcpCommandServerError(string command, string message, int errorCode)
			: base(message, errorCode) {
			this.command = command;
		}

		/// <summary>
		/// With needClose true, ProcessCommand sends the message with SendResponseAndClose.
		/// </summary>
		public TcpCommandServerError(
			string command,
			string message,
			int errorCode,
			bool needClose)
			: base(message, errorCode) {
			this.command = command;
			this.needClose = needClose;
		}

		public TcpCommandServerError(
			string command, string message, int errorCode, Exception exception)
			: base(message, errorCode, exception) {
			this.command = command;
		}

		public TcpCommandServerError(
			string command, string message, int errorCode, Exception exception, bool needClose)
			: base(message, errorCode, exception) {
			this.command = command;
			this.needClose = needClose;
		}

		public string Command {
			get {
				return this.command;
			}
		}

		public bool NeedClose {
			get {
				return this.needClose;
			}
		}
	}
}
