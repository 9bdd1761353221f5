/*
 * Handles the server side of a line-based command protocol. Each CommandConnection holds one
 * ProcessDataHandler at a time. ReadConnection appends incoming bytes to the connection's RawData,
 * lets that handler extract a complete unit, keeps any unconsumed tail, rearms reading, and then
 * passes the result to the handler's delegate. The command handler turns complete lines into
 * TcpCommandParams dispatched through the TcpCommandList, while line, multi-line and fixed-byte
 * handlers, installed by the Accept methods, deliver one payload to a chosen TcpCommandInfo.
 * Multi-line replies go out batch by batch, and each write completion triggers the next batch.
 */
namespace Expand.Net {
	using System;
	using System.IO;

	/// <summary>
	/// Base for the values that a handler's ExtractData returns and its ProcessData delegate
	/// receives.
	/// </summary>
	public abstract class ProcessDataContext {
		protected ProcessDataContext() {
		}
	}

	/// <summary>
	/// ExtractData consumes buffered bytes and reports the tail to keep. ProcessData then forwards
	/// the result, together with Connection, to the delegate given at construction.
	/// </summary>
	public abstract class ProcessDataHandler {
		private CommandConnection connection;
		private ProcessDataEventHandler handler;

		protected ProcessDataHandler(ProcessDataEventHandler handler) {
			this.handler = handler;
		}

		/// <summary>
		/// Set by CommandConnection.SetDataHandler when the handler is installed, and passed to the
		/// delegate by ProcessData.
		/// </summary>
		public CommandConnection Connection {
			get {
				return this.connection;
			}

			set {
				this.connection = value;
			}
		}

		/// <summary>
		/// Implementations set unprocessedBytes to the number of trailing bytes ReadConnection must
		/// keep; 0 clears the buffer.
		/// </summary>
		public abstract ProcessDataContext ExtractData(Stream data, ref long unprocessedBytes, long maxDataSize);

		public virtual void ProcessData(ProcessDataContext context) {
			this.handler(this.Connection, context);
		}

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public void CheckMaxDataSize(long dataSize, long maxDataSize) {
			// A limit below 1 disables the check; the server default MaxDataSize is -1.
			if(maxDataSize < 1) {
				return;
			}

			// The whole buffered size is checked. With a limit of 1000, a 1001-byte buffer throws
			// code -350, and ReadConnection then closes the connection.
			if(dataSize > maxDataSize) {
				throw new TcpCommandServerError(TcpCommandServerError.MaxDataSizeError, TcpCommandServerError.MaxDataSizeErrorCode);
			}
		}
	}

	/// <summary>
	/// Context that carries the TcpCommandInfo the extracted data belongs to.
	/// </summary>
	public abstract class ProcessSingleCommandContext: ProcessDataContext {
		private TcpCommandInfo command;

		protected ProcessSingleCommandContext(TcpCommandInfo command) {
			this.command = command;
		}

		public TcpCommandInfo Command {
			get {
				return this.command;
			}
		}
	}

	/// <summary>
	/// Base for handlers bound to one command, which the Accept methods install for the next data
	/// on a connection.
	/// </summary>
	public abstract class ProcessSingleCommandHandler: ProcessDataHandler {
		private TcpCommandInfo command;

		protected ProcessSingleCommandHandler(TcpCommandInfo command, ProcessDataEventHandler handler)
			: base(handler) {
			this.command = command;
		}

		public TcpCommandInfo Command {
			get {
				return this.command;
			}
		}
	}

	/// <summary>
	/// Line is null while the closing CR LF has not arrived, and HandleLineData then does nothing.
	/// </summary>
	public class ProcessLineContext: ProcessSingleCommandContext {
		private byte[] line;

		public ProcessLineContext(TcpCommandInfo command, byte[] line): base(command) {
			this.line = line;
		}

		public byte[] Line {
			get {
				return this.line;
			}
		}
	}

	/// <summary>
	/// Выделяет строку из потока.
	/// <para>Строка - это все, что до комбинации \r\n.</para>
	/// </summary>
	public class ProcessLineHandler: ProcessSingleCommandHandler {
		public ProcessLineHandler(TcpCommandInfo command, ProcessDataEventHandler handler)
			: base(command, handler) {}

		/// <summary>
		/// Only the last two bytes are examined. The read moves the stream position, which
		/// ExtractData and ReadConnection set again afterwards.
		/// </summary>
		private bool CheckEof(Stream data) {
			if(data.Length > 1) {
				// в конце строки должно быть \r\n

				data.Seek(-TcpCommandServer.EOL.Length, SeekOrigin.End);

				if(data.ReadByte() == 0x0D) {
					if(data.ReadByte() == 0x0A) {
						return true;
					}
				}
			}

			return false;
		}

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public override ProcessDataContext ExtractData(Stream data, ref long unprocessedBytes, long maxDataSize) {
			this.CheckMaxDataSize(data.Length, maxDataSize);

			// Example: the 9-byte buffer "LOGIN x\r\n" gives the 7-byte line "LOGIN x". Everything
			// before the final CR LF, including any earlier CR LF, becomes this one line.
			if(this.CheckEof(data)) {
				data.Seek(0, SeekOrigin.Begin);

				var buf = new byte[data.Length - TcpCommandServer.EOL.Length];
				data.Read(buf, 0, buf.Length);
				unprocessedBytes = 0;

				return new ProcessLineContext(this.Command, buf);
			}

			// The whole buffer is kept and checked again after the next read.
			unprocessedBytes = data.Length;

			return new ProcessLineContext(this.Command, null);
		}
	}

	public class ProcessMultiLineContext: ProcessSingleCommandContext {
		private DataStringCollection data;

		public ProcessMultiLineContext(TcpCommandInfo command, DataStringCollection data)
			: base(command) {
			this.data = data;
		}

		public DataStringCollection Data {
			get {
				return this.data;
			}
		}
	}

	public class ProcessMultiLineHandler: ProcessSingleCommandHandler {
		public ProcessMultiLineHandler(TcpCommandInfo command, ProcessDataEventHandler handler)
			: base(command, handler) {}

		/// <summary>
		/// bytesToSeek is capped at 5, and only two buffer shapes end a block. The first is exactly
		/// ".\r\n", 3 bytes with an empty body. The second is 5 or more bytes ending in
		/// "\r\n.\r\n". Buffers of 1, 2 or 4 bytes never match.
		/// </summary>
		private bool CheckEof(Stream data) {
			long bytesToSeek = data.Length;

			if(bytesToSeek > 5) {
				bytesToSeek = 5;
			}

			if( (bytesToSeek != 3) &&
				(bytesToSeek != 5)) {
				return false;
			}

			data.Seek(-bytesToSeek, SeekOrigin.End);

			var buf = new byte[(int)bytesToSeek];
			data.Read(buf, 0, buf.Length);

			if(buf.Length == 5) {
				return (
					buf[0] == 0x0D && buf[1] == 0x0A &&
					buf[2] == 0x2E &&
					buf[3] == 0x0D && buf[4] == 0x0A);
			}

			if(buf.Length == 3) {
				return (
					buf[0] == 0x2E &&
					buf[1] == 0x0D && buf[2] == 0x0A);
			}

			return false;
		}

		/// <summary>
		/// Drops the first byte of every line that starts with '.'. Example: "..x" becomes ".x" and
		/// ".x" becomes "x"; empty lines stay.
		/// </summary>
		internal static void RemoveDoubleDot(DataStringCollection data) {
			for(int i = 0; i < data.Count; i++) {
				var buf = data.GetData(i);

				if( buf.Length > 0 &&
					buf[0] == 0x2E) {
					var result = new byte[buf.Length - 1];
					Array.Copy(buf, 1, result, 0, result.Length);
					data.SetData(i, result);
				}
			}
		}
		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public override ProcessDataContext ExtractData(Stream data, ref long unprocessedBytes, long maxDataSize) {
			this.CheckMaxDataSize(data.Length, maxDataSize);

			if(this.CheckEof(data)) {
				data.Seek(0, SeekOrigin.Begin);

				var result = new DataStringCollection();
				// Loads all but the final ".\r\n", so the CR LF before the dot still ends the last
				// body line.
				result.LoadFromStream(
					data,
					data.Length - 3,
					false);
				RemoveDoubleDot(result);
				unprocessedBytes = 0;

				return new ProcessMultiLineContext(this.Command, result);
			}

			// Incomplete block: the buffer is kept whole and Data is null, so HandleMultiLineData
			// ignores this pass.
			unprocessedBytes = data.Length;

			return new ProcessMultiLineContext(this.Command, null);
		}
	}

	public class ProcessFixedBytesHandler: ProcessSingleCommandHandler {
		private long size;

		public ProcessFixedBytesHandler(TcpCommandInfo command, ProcessDataEventHandler handler, long size)
			: base(command, handler) {
			this.size = size;
		}

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public override ProcessDataContext ExtractData(Stream data, ref long unprocessedBytes, long maxDataSize) {
			this.CheckMaxDataSize(data.Length, maxDataSize);

			// Only the first size bytes are loaded; bytes that arrived after them are left
			// unprocessed for the next handler.
			if(data.Length >= this.size) {
				data.Seek(0, SeekOrigin.Begin);

				var result = new DataStringCollection();
				result.LoadFromStream(data, this.size, false);

				// Example: with size 10 and 25 bytes buffered, the first 10 are returned and
				// ReadConnection keeps the other 15.
				unprocessedBytes = data.Length - this.size;

				// Returned as a ProcessMultiLineContext, which is why AcceptFixedBytes reuses
				// HandleMultiLineData.
				return new ProcessMultiLineContext(this.Command, result);
			}

			unprocessedBytes = data.Length;

			return new ProcessMultiLineContext(this.Command, null);
		}
	}

	public class ProcessCommandContext: ProcessDataContext {
		/// <summary>
		/// Lines decoded from the buffer, which ParseCommands turns into parsedCommands.
		/// </summary>
		protected DataStringCollection rawcommands = new DataStringCollection();
		protected System.Collections.Generic.List<TcpCommandParams> parsedCommands = new System.Collections.Generic.List<TcpCommandParams>();

		public ProcessCommandContext() {
		}

		/// <summary>
		/// Write-only; it is applied to rawcommands before loading.
		/// </summary>
		public String CharSet {
			set {
				this.rawcommands.CharSet = value;
			}
		}

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		/// <returns>Количество обработанных байт</returns>
		public virtual long LoadFromStream(Stream data) {
			// The count returned from the collection becomes unprocessedBytes in
			// ProcessCommandHandler.ExtractData, which is the number of bytes ReadConnection
			// keeps. When the count is 0 or no line was loaded, 0 is returned and the buffer is
			// cleared.
			int result = this.rawcommands.LoadFromStream(data);

			if(result > 0) {
				if(this.rawcommands.Count > 0) {
					this.rawcommands.RemoveAt(this.rawcommands.Count - 1); // последняя строка может быть неполной, требуется дальнейшее чтение
					return result;
				}
			}

			return 0;
		}

		public virtual void ParseCommands(CommandConnection connection, CreateCommandParameterHandler parameterCreator) {
			foreach(string s in this.rawcommands) {
				// Whitespace is trimmed and blank lines produce no command. Each command gets
				// fresh parameters from parameterCreator, in arrival order.
				string cmdline = s.Trim();

				if( cmdline.Length > 0) {
					TcpCommandParams p = parameterCreator(connection);
					p.FromRawCommand(cmdline);
					this.parsedCommands.Add(p);
				}
			}
		}

		public System.Collections.Generic.IEnumerable<TcpCommandParams> Commands {
			get {
				return this.parsedCommands;
			}
		}
	}

	/// <summary>
	/// Выделяет команду из потока.
	/// <para>Команда - это все, что до строки, содержащей комбинацию \r\n</para>
	/// </summary>
	public class ProcessCommandHandler: ProcessDataHandler {
		/// <summary>
		/// Copied into each new context before loading.
		/// </summary>
		private string charSet;
		private CreateCommandParameterHandler _parameterCreator;

		/// <exception cref="System.ArgumentNullException"/>
		public ProcessCommandHandler(ProcessDataEventHandler handler, CreateCommandParameterHandler parameterCreator)
			: base(handler) {
			if(parameterCreator == null) {
				throw new ArgumentNullException("parameterCreator");
			}

			this._parameterCreator = parameterCreator;
		}

		public string CharSet {
			get {
				return this.charSet;
			}

			set {
				this.charSet = value;
			}
		}

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public override ProcessDataContext ExtractData(Stream data, ref long unprocessedBytes, long maxDataSize) {
			this.CheckMaxDataSize(data.Length, maxDataSize);

			// CreateCommandContext is virtual, so subclasses can supply their own context type.
			var result = this.CreateCommandContext();

			result.CharSet = this.CharSet;
			data.Seek(0, SeekOrigin.Begin);
			// Reads from the start of the buffer. A context always comes back, possibly with no
			// commands when no complete line has arrived.
			unprocessedBytes = result.LoadFromStream(data);

			result.ParseCommands(this.Connection, this._parameterCreator);

			return result;
		}

		protected virtual ProcessCommandContext CreateCommandContext() {
			return new ProcessCommandContext();
		}
	}

	/// <summary>
	/// A command the server can run, registered in TcpCommandList under Name.
	/// </summary>
	public abstract class TcpCommandInfo {
		private string name;
		private bool isOOB;
		/// <summary>
		/// Set by TcpCommandList.Add and cleared by Remove and Clear; read through Server.
		/// </summary>
		internal TcpCommandServer server;

		protected TcpCommandInfo(string name, bool isOOB) {
			this.name = name;
			this.isOOB = isOOB;
		}

		protected TcpCommandInfo(string name) {
			this.name = name;
			this.isOOB = false;
		}

		public string Name {
			get {
				return this.name;
			}

			set {
				this.name = value;
			}
		}

		/// <summary>
		/// OOB commands run in ProcessCommand without taking the connection's cmdLock, so they do
		/// not wait behind a running command.
		/// </summary>
		public bool IsOOB {
			get {
				return this.isOOB;
			}

			set {
				this.isOOB = value;
			}
		}

		public TcpCommandServer Server {
			get {
				return this.server;
			}
		}

		/// <exception cref="Expand.Net.TcpServerError" />
		public abstract void Execute(CommandConnection connection, TcpCommandParams parameters);
	}

	/// <summary>
	/// Список команд, который поддерживает сервер.
	/// </summary>
	public class TcpCommandList: System.Collections.ICollection {
		/// <summary>
		/// Keyed by TcpCommandInfo.Name with the default, case-sensitive comparer. FromRawCommand
		/// upper-cases the verb, so command-mode lookups only match names stored in upper case.
		/// </summary>
		private System.Collections.Hashtable list;
		private TcpCommandServer server;

		/// <exception cref="Expand.Net.SocketError"/>
		public TcpCommandList(TcpCommandServer server) {
			this.list = new System.Collections.Hashtable();
			this.server = server;
		}

		public TcpCommandInfo this[string name] {
			get {
				// Unknown names yield null, and HandleCommandData then falls back to
				// GetNullCommand.
				return this.list[name] as TcpCommandInfo;
			}
		}

		public void Add(TcpCommandInfo info) {
			// Hashtable.Add throws ArgumentException for a duplicate name before the server link
			// is set.
			this.list.Add(info.Name, info);
			info.server = this.Server;
		}

		/// <summary>
		/// The name must be registered, because for an unknown name the indexer yields null.
		/// </summary>
		public void Remove(string name) {
			this[name].server = null;
			this.list.Remove(name);
		}

		public void Clear() {
			foreach(TcpCommandInfo e in this.list.Values) {
				e.server = null;
			}
			this.list.Clear();
		}

		public TcpCommandServer Server {
			get {
				return this.server;
			}
		}

		/// <summary>
		/// Enumeration yields the Hashtable's DictionaryEntry pairs of name and info, in no fixed
		/// order.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator() {
			return this.list.GetEnumerator();
		}

		public int Count {
			get {
				return this.list.Count;
			}
		}

		public bool IsSynchronized {
			get {
				return this.list.IsSynchronized;
			}
		}

		public object SyncRoot {
			get {
				return this.list.SyncRoot;
			}
		}

		public void CopyTo(Array array, int index) {
			this.list.CopyTo(array, index);
		}
	}

	/// <summary>
	/// A parsed command: the verb, the parameter text and, depending on the source, the raw line or
	/// the raw multi-line data.
	/// </summary>
	public class TcpCommandParams {
		private string command;
		private string parameters;
		private string rawCommand;
		private DataStringCollection rawData;

		//////////////////////////////////////////
		// Конструкторы
		public TcpCommandParams(string command, string parameters) {
			this.command = command;
			this.parameters = parameters;
			this.rawCommand = String.Empty;
			this.rawData = null;
		}

		public TcpCommandParams() {
			this.command = String.Empty;
			this.parameters = String.Empty;
			this.rawCommand = String.Empty;
			this.rawData = null;
		}

		//////////////////////////////////////////
		// Методы

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public virtual void FromRawCommand(String rawCommand) {
			this.rawCommand = rawCommand;
			this.rawData = null;

			// Splits at the first space: "user bob smith" gives Command "USER" and Parameters "bob
			// smith", and "noop" gives "NOOP" with empty Parameters. Any spaces after the first
			// stay in Parameters.
			int index = rawCommand.IndexOf(' ');

			if(index > -1) {
				// The invariant culture keeps the upper-casing independent of the current thread
				// culture.
				this.command = rawCommand.Substring(0, index).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				this.parameters = rawCommand.Substring(index + 1);
			}
			else {
				this.command = rawCommand.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				this.parameters = string.Empty;
			}
		}

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public virtual void FromRawLine(ProcessLineContext context, string charSet) {
			// The verb comes from the command that installed the line handler, not from the data,
			// and the whole decoded line becomes Parameters.
			this.command = context.Command.Name;
			this.parameters = Translator.GetString(context.Line, charSet);
			this.rawCommand = String.Empty;
			this.rawData = null;
		}

		/// <exception cref="Expand.Net.TcpCommandServerError"/>
		public virtual void FromRawMultiLine(ProcessMultiLineContext context, string charSet) {
			// The context's own collection receives the charset and is stored as RawData.
			context.Data.CharSet = charSet;
			this.command = context.Command.Name;
			this.parameters = string.Empty;
			this.rawCommand = String.Empty;
			this.rawData = context.Data;
		}

		//////////////////////////////////////////
		// Свойства
		public string Command {
			get {
				return this.command;
			}

			set {
				this.command = value;
			}
		}

		public string Parameters {
			get {
				return this.parameters;
			}

			set {
				this.parameters = value;
			}
		}

		/// <summary>
		/// Сырые данные команды
		/// </summary>
		public string RawCommand {
			get {
				return this.rawCommand;
			}

			set {
				this.rawCommand = value;
			}
		}

		/// <summary>
		/// Сырые данные команды
		/// </summary>
		public DataStringCollection RawData {
			get {
				return this.rawData;
			}

			set {
				this.rawData = value;
			}
		}
	}

	/// <summary>
	/// Raised by ProcessCommand just before Execute.
	/// </summary>
	public class CommandReceivedEventArgs: ConnectionEventArgs {
		private TcpCommandParams commandParams;

		public CommandReceivedEventArgs(CommandConnection connection, TcpCommandParams commandParams)
			: base(connection) {
			this.commandParams = commandParams;
		}

		public TcpCommandParams CommandParams {
			get {
				return this.commandParams;
			}
		}
	}

	/// <summary>
	/// CommandParams starts null. A CreateCommandParams handler may set an instance of a subclass;
	/// otherwise DoCreateCommandParams falls back to TcpCommandParams.
	/// </summary>
	public class CreateCommandParamsEventArgs: ConnectionEventArgs {
		private TcpCommandParams commandParams;

		public CreateCommandParamsEventArgs(CommandConnection connection): base(connection) {
			this.commandParams = null;
		}

		public TcpCommandParams CommandParams {
			get {
				return this.commandParams;
			}

			set {
				this.commandParams = value;
			}
		}
	}

	/// <summary>
	/// Response holds the text without EOL.
	/// </summary>
	public class ResponseSentEventArgs: ConnectionEventArgs {
		private string command;
		private string response;

		public ResponseSentEventArgs(CommandConnection connection, string command, string response)
		: base(connection) {
			this.command = command;
			this.response = response;
		}

		public string Command {
			get {
				return this.command;
			}
		}

		public string Response {
			get {
				return this.response;
			}
		}
	}

	/// <summary>
	/// Обеспечивает работу с соединениями в рамках сессии - см. ProcessData
	/// </summary>
	public class CommandConnection: UserConnection {
		/// <summary>
		/// Current handler for incoming bytes. ReadConnection calls it, and the Accept methods
		/// replace it under the connection lock.
		/// </summary>
		internal ProcessDataHandler		dataHandler         = null;

		/// <summary>
		/// ProcessCommand holds this lock around non-OOB commands, so those run one at a time per
		/// connection.
		/// </summary>
		internal object cmdLock = new object();

		// Данные о многостроковом запросе.
		// При окончании отправки многостроковой команды сбрасываются
		private DataStringCollection lines;
		/// <summary>
		/// State of the single multi-line send that may be active; lines is null when none is.
		/// </summary>
		private byte[] linesTrailer;
		private int linesCount;
		private int currentLine;

		/// <summary>
		/// Same rule as the client: "." becomes ".\r\n", which turns on dot stuffing in
		/// NextMultipleLines.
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

		internal void SetDataHandler(ProcessDataHandler handler) {
			this.dataHandler = handler;

			if(this.dataHandler != null) {
				this.dataHandler.Connection = this;
			}
		}

		/// <exception cref="Expand.Net.SocketError"/>
		/// <exception cref="Expand.Net.SocketThreadError"/>
		/// <param name="lines">Строки для отправки</param>
		/// <param name="linesTrailer">Финишная комбинация в конце отправки</param>
		/// <param name="linesCount">Сколько строк требуется отправить. 0 или больше размера lines - сколько есть</param>
		internal void BeginMultipleLines(DataStringCollection lines, byte[] linesTrailer, int linesCount) {
			// Uses the same monitor that ReadConnection and AcceptData lock.
			lock(this) {
				// A call made while an earlier send is still active is ignored, lines and all.
				if(this.lines == null) {
					this.lines = lines;
					this.linesTrailer = this.GetLinesTrailer(linesTrailer);
					this.linesCount = linesCount;

					// Example: with 10 lines, a linesCount of 0 or 15 sends all 10, and a
					// linesCount of 4 sends the first 4.
					if( (this.linesCount == 0) ||
						(this.linesCount > lines.Count)) {
						this.linesCount = lines.Count;
					}

					this.currentLine = 0;

					// Sends the first batch now; later batches follow from OnConnectionWrite.
					this.NextMultipleLines();
				}
			}
		}

		/// <exception cref="Expand.Net.SocketError"/>
		internal void NextMultipleLines() {
			// Called after every completed write, and does nothing when no send is active.
			lock(this) {
				if(this.lines != null) {
					using(Stream stream = new MemoryStream()) {
						while(this.currentLine < this.linesCount) {
							byte[] data = this.lines.GetData(this.currentLine);

							// Each call sends at most one batch: one more line and its possible
							// stuffed dot must still fit, or the loop stops here. A line that is
							// longer than BatchSize goes out alone in a batch of its own.
							if(stream.Length > 0 && stream.Length + TcpCommandServer.EOL.Length + 1 + data.Length > this.BatchSize) {
								break;
							}

							if(data.Length > 0) {
								// Dot stuffing applies only with a three-byte trailer starting
								// with '.', so a body line ".x" goes out as "..x".
								if( this.linesTrailer != null                        &&
									this.linesTrailer.Length == TcpCommandServer.EOL.Length + 1 &&
									this.linesTrailer[0] == 0x2E                     &&
									data[0] == 0x2E) {
									stream.WriteByte(0x2E);
								}

								stream.Write(data, 0, data.Length);
							}

							stream.WriteByte(0x0D);
							stream.WriteByte(0x0A);

							this.currentLine++;
						}

						// A non-empty batch is written now, and the trailer waits for a later
						// call, so it always goes in a write of its own.
						if(stream.Length > 0) {
							stream.Position = 0;
							this.WriteData(stream);
						}
						else {
							// All lines are sent, so the trailer is written, or an empty stream
							// when there is none. The state is cleared before WriteData, so the
							// completion callback that follows finds lines null and does not send
							// the trailer again.
							if(this.currentLine >= this.linesCount) {
								if(this.linesTrailer != null) {
									stream.Write(this.linesTrailer, 0, this.linesTrailer.Length);
								}

								stream.Position = 0;
								this.lines = null;
								this.linesTrailer = null;
								this.currentLine = 0;
								this.WriteData(stream);
							}
						}
					}
				}
			}
		}

		//////////////////////////////////////////
		// Конструкторы

		/// <exception cref="Expand.Net.SocketError"/>
		public CommandConnection(): base() {}
	}
}

namespace Expand.Net
{
  using System;
  using System.IO;
  using System.Collections;
  using System.ComponentModel;

  /// <summary>
  /// Implements a tcp command server
  /// </summary>
  public abstract class TcpCommandServer: TcpServer
  {
    /// <summary>
    /// Line terminator of the command protocols.
    /// </summary>
    public const string EOL = "\r\n";

    /// <summary>
    /// Registered commands, filled by GetCommands from the constructor.
    /// </summary>
    private TcpCommandList commands; // available commands
    /// <summary>
    /// Charset used to encode responses and multi-line data and to decode incoming commands.
    /// </summary>
    private string defaultCharSet;
    /// <summary>
    /// Buffer limit passed to ExtractData; values below 1 mean no limit.
    /// </summary>
    private int maxDataSize;

    #region Process

    /// <summary>
    /// This routine process command data
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="context">Process context</param>
    private void HandleMultiLineData(CommandConnection connection, ProcessDataContext context)
    {
      // The cast holds because only multi-line and fixed-byte handlers are built with this
      // delegate.
      ProcessMultiLineContext ctx = (ProcessMultiLineContext)context;

      // Null Data means the block is incomplete. The handler stays installed, so the data is
      // checked again after the next read.
      if (ctx.Data != null)
      {
        TcpCommandParams parameters = DoCreateCommandParams(connection);
        
        parameters.FromRawMultiLine(ctx, DefaultCharSet);
        ProcessCommand(connection, ctx.Command, parameters);
      }
    }
    
    /// <summary>
    /// This routine process command data
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="context">Process context</param>
    private void HandleLineData(CommandConnection connection, ProcessDataContext context)
    {
      // The cast holds because only AcceptLines builds a handler with this delegate.
      ProcessLineContext ctx = (ProcessLineContext)context;

      if (ctx.Line != null)
      {
        TcpCommandParams parameters = DoCreateCommandParams(connection);
        
        parameters.FromRawLine(ctx, DefaultCharSet);
        ProcessCommand(connection, ctx.Command, parameters);
      }
    }
    
    /// <summary>
    /// This routine process command data
    /// </summary>
    /// <param name="connection">Connection</param>
    /// <param name="context">Process context</param>
    protected void HandleCommandData(CommandConnection connection, ProcessDataContext context)
    {
      ProcessCommandContext ctx = (ProcessCommandContext)context;

      foreach (TcpCommandParams cmdParams in ctx.Commands)
      {
        // Lookup uses the upper-cased verb. A missing entry is replaced by GetNullCommand, whose
        // result ProcessCommand dereferences.
        TcpCommandInfo cmd = Commands[cmdParams.Command];

        if (cmd == null)
        {
          cmd = GetNullCommand(cmdParams);
        }

        // Commands from one read run in order. An exception rethrown by ProcessCommand stops the
        // ones after it.
        ProcessCommand(connection, cmd, cmdParams);
      }
    }

    protected TcpCommandParams DoCreateCommandParams(CommandConnection connection)
    {
      CreateCommandParamsEventArgs args = new CreateCommandParamsEventArgs(connection);
      
      OnCreateCommandParams(args);
      // Falls back to a plain TcpCommandParams when no handler supplied one.
      return args.CommandParams != null ? args.CommandParams : new TcpCommandParams();
    }

    /// <summary>
    /// The default wires command-mode data to HandleCommandData and parameter creation to
    /// DoCreateCommandParams.
    /// </summary>
    protected virtual ProcessCommandHandler DoCreateCommandHandler(CommandConnection connection)
    {
      return new ProcessCommandHandler(
        new ProcessDataEventHandler(HandleCommandData),
        new CreateCommandParameterHandler(DoCreateCommandParams)
        );
    }
    
    #endregion

    #region TcpServer

    #region Protected
    
    /// <summary>
    /// This routine reads data from connection and
    /// process it.
    /// </summary>
    /// <param name="connection">User connection</param>
    protected internal override void ReadConnection(UserConnection connection)
    {
      CommandConnection cmdConnection = (CommandConnection)connection;
      ProcessDataContext context = null;
  
      try
      {
        // Locking the connection keeps buffer handling apart from AcceptData and multi-line sends,
        // which lock the same object.
        lock (cmdConnection)
        {
          cmdConnection.ReadData(cmdConnection.RawData);
          OnConnectionRead(new ConnectionDataEventArgs(cmdConnection, cmdConnection.RawData));
          
          long unprocessedBytes = 0;
  
          try
          {
            // unprocessedBytes is the count of trailing bytes not consumed by the handler and kept
            // for the next read.
            context = cmdConnection.dataHandler.ExtractData(cmdConnection.RawData, ref unprocessedBytes, MaxDataSize);
          }
          catch
          {
            // A failure during extraction, such as exceeding MaxDataSize, closes the connection
            // before the exception propagates, and ProcessData is not reached.
            CloseConnection(cmdConnection);
            throw;
          }

          // A value of 0 or less means everything was consumed. When unprocessedBytes is at least
          // the buffer length, the buffer is kept unchanged.
          if (unprocessedBytes <= 0)
          {
            cmdConnection.RawData.SetLength(0);
          }
          else if (unprocessedBytes < cmdConnection.RawData.Length)
          {
            // Only the unconsumed tail is kept. For example, with 100 buffered bytes and
            // unprocessedBytes 30, the last 30 bytes move to the start and the length becomes 30.
            cmdConnection.RawData.Seek(-unprocessedBytes, SeekOrigin.End);
            byte[] memBuffer = new byte[unprocessedBytes];
          
            cmdConnection.RawData.Read(memBuffer, 0, memBuffer.Length);
            cmdConnection.RawData.SetLength(0);
            cmdConnection.RawData.Write(memBuffer, 0, memBuffer.Length);
          }

          // Handlers seek inside RawData, so the position is moved back to the end and the next
          // read follows the kept bytes.
          cmdConnection.RawData.Seek(0, SeekOrigin.End);
        }
      }
      finally
      {
        // Reading is rearmed in finally, even after a failure.
        BeginRead(connection);
      }
      
      // Processing runs outside the connection lock and after the next read has been started.
      cmdConnection.dataHandler.ProcessData(context);
    }
  
    /// <summary>
    /// This routine sends "commands" response
    /// </summary>
    protected internal override void OnConnectionWrite(ConnectionEventArgs e)
    {
      // Base handling runs first. The connection then sends its next batch, its trailer or
      // nothing.
      base.OnConnectionWrite(e);
      ((CommandConnection)e.Connection).NextMultipleLines();
    }

    /// <summary>
    /// This routine creates and accept command connection
    /// </summary>
    protected internal override UserConnection CreateNewConnection()
    {
      // Every new connection starts in command mode.
      CommandConnection res = (CommandConnection)base.CreateNewConnection();
    
      AcceptCommands(res);
      return res;
    }

    #endregion
    
    #region Events
  
    #region CommandReceived Event
    private static readonly object commandReceived = new Object();

    /// <summary>
    /// This event is raised when new command received
    /// </summary>
    protected virtual void OnCommandReceived(CommandReceivedEventArgs e)
    {  
      CommandReceivedEventHandler handler = 
        (CommandReceivedEventHandler)Events[commandReceived];
    
      if (handler != null)
      {
        handler(this, e);
      }
    }
    #endregion

    #region ResponseSent Event
    private static readonly object responseSent = new Object();

    /// <summary>
    /// This event is raised after successful response send on commands
    /// input stream.
    /// </summary>
    protected virtual void OnResponseSent(ResponseSentEventArgs e)
    {  
      ResponseSentEventHandler handler = 
        (ResponseSentEventHandler)Events[responseSent];
    
      if (handler != null)
      {
        handler(this, e);
      }
    }
    #endregion

    #region CreateCommandParams Event
    private static readonly object createCommandParams = new Object();

    /// <summary>
    /// This event is raised before new commands arrived
    /// </summary>
    protected virtual void OnCreateCommandParams(CreateCommandParamsEventArgs e)
    {  
      CreateCommandParamsEventHandler handler = 
        (CreateCommandParamsEventHandler)Events[createCommandParams];
    
      if (handler != null)
      {
        handler(this, e);
      }
    }
    #endregion

    #endregion
    #endregion

    #region Constructor
    /// <summary>
    /// GetCommands runs inside this constructor, before defaultCharSet and maxDataSize get their
    /// defaults and before any derived constructor body. Overrides therefore cannot rely on those
    /// values.
    /// </summary>
    protected TcpCommandServer()
    {
      commands = new TcpCommandList(this);
      GetCommands();
      defaultCharSet = "ASCII";
      maxDataSize = -1;
    }
    #endregion

    public event CommandReceivedEventHandler CommandReceived
    {
      add
      {
        Events.AddHandler(commandReceived, value);
      }

      remove
      {
        Events.RemoveHandler(commandReceived, value);
      }
    }

    public event ResponseSentEventHandler ResponseSent
    {
      add
      {
        Events.AddHandler(responseSent, value);
      }

      remove
      {
        Events.RemoveHandler(responseSent, value);
      }
    }

    public event CreateCommandParamsEventHandler CreateCommandParams
    {
      add
      {
        Events.AddHandler(createCommandParams, value);
      }

      remove
      {
        Events.RemoveHandler(createCommandParams, value);
      }
    }

    #region Public
    
    /// <summary>
    /// This routine sends response to connection.
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command line</param>
    /// <param name="response">Response line</param>
    public void SendResponse(CommandConnection connection, string command, string response)
    {
      using (MemoryStream memStream = new MemoryStream())
      {
        // The response is encoded in DefaultCharSet with EOL added, while the ResponseSent event
        // gets the text without it.
        byte[] buffer = Translator.GetBytes(response + EOL, DefaultCharSet);
        
        memStream.Write(buffer, 0, buffer.Length);
        memStream.Seek(0, SeekOrigin.Begin);
        connection.WriteData(memStream);
      }

      OnResponseSent(new ResponseSentEventArgs(connection, command, response));
    }
    
    /// <summary>
    /// This routine sends response to connection.
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command line</param>
    /// <param name="response">Response line</param>
    /// <param name="args">Response args</param>
    public void SendResponse(CommandConnection connection, string command, string response, object[] args)
    {
      // Arguments are substituted with String.Format before sending.
      SendResponse(connection, command, String.Format(response, args));
    }

    /// <summary>
    /// This routine sends response to connection and close connection after that.
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command line</param>
    /// <param name="response">Response line</param>
    public void SendResponseAndClose(CommandConnection connection, string command, string response)
    {
      using (MemoryStream memStream = new MemoryStream())
      {
        byte[] buffer = Translator.GetBytes(response + EOL, DefaultCharSet);
        
        memStream.Write(buffer, 0, buffer.Length);
        memStream.Seek(0, SeekOrigin.Begin);
        // Same encoding as SendResponse, but the connection is closed after this write.
        connection.WriteDataAndClose(memStream);
      }

      OnResponseSent(new ResponseSentEventArgs(connection, command, response));
    }

    /// <summary>
    /// This routine sends multiple lines
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines</param>
    /// <param name="linesTrailer">Lines trailer</param>
    public void SendMultipleLines(CommandConnection connection, IList lines, string linesTrailer)
    {
      // A linesCount of 0 sends every line.
      SendMultipleLines(connection, lines, linesTrailer, 0);
    }

    /// <summary>
    /// This routine sends multiple lines
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines</param>
    /// <param name="linesTrailer">Lines trailer</param>
    /// <param name="linesCount">Lines count</param>
    public void SendMultipleLines(CommandConnection connection, IList lines, string linesTrailer, int linesCount)
    {
      DataStringCollection dataLines = new DataStringCollection();

      dataLines.CharSet = DefaultCharSet;

      foreach (string item in lines)
      {
        dataLines.Add(item);
      }

      // The trailer string is encoded with the same charset as the lines.
      SendMultipleData(
        connection, 
        dataLines, 
        Translator.GetBytes(linesTrailer, DefaultCharSet),
        linesCount);
    }
    
    /// <summary>
    /// This routine sends multiple data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines collection</param>
    /// <param name="linesTrailer">Lines trailer</param>
    public void SendMultipleData(CommandConnection connection, DataStringCollection lines, string linesTrailer)
    {
      // BeginMultipleLines appends CR LF to the trailer when needed and returns after the first
      // batch is queued.
      connection.BeginMultipleLines(lines, Translator.GetBytes(linesTrailer, DefaultCharSet), 0);
    }

    /// <summary>
    /// This routine sends multiple data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines collection</param>
    /// <param name="linesTrailer">Lines trailer</param>
    public void SendMultipleData(CommandConnection connection, DataStringCollection lines, byte[] linesTrailer)
    {
      connection.BeginMultipleLines(lines, linesTrailer, 0);
    }

    /// <summary>
    /// This routine sends multiple data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="lines">Lines collection</param>
    /// <param name="linesTrailer">Lines trailer</param>
    /// <param name="linesCount">Lines count</param>
    public void SendMultipleData(CommandConnection connection, DataStringCollection lines, byte[] linesTrailer, int linesCount)
    {
      connection.BeginMultipleLines(lines, linesTrailer, linesCount);
    }
    
    /// <summary>
    /// This routine sets handler for next command data
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="handler">Data handler</param>
    public void AcceptData(CommandConnection connection, ProcessDataHandler handler)
    {
      // Locking the connection makes a handler swap wait for any extraction in progress in
      // ReadConnection.
      lock (connection)
      {
        connection.SetDataHandler(handler);
      }
    }
    
    /// <summary>
    /// This routine sets handler for next commands.
    /// </summary>
    /// <param name="connection">Command connection</param>
    public void AcceptCommands(CommandConnection connection)
    {
      ProcessCommandHandler handler = DoCreateCommandHandler(connection);

      // The command handler decodes incoming lines with the server's current DefaultCharSet.
      handler.CharSet = DefaultCharSet;
      AcceptData(connection, handler);
    }
    
    /// <summary>
    /// This routine sets handler to accept command line argument
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command info</param>
    public void AcceptLines(CommandConnection connection, TcpCommandInfo command)
    {
      // The next data on this connection is treated as one CR-LF-terminated line for command.
      AcceptData(
        connection,
        new ProcessLineHandler(
          command,
          new ProcessDataEventHandler(HandleLineData)
        )
      );
    }
    
    /// <summary>
    /// This routine sets handler to accept multi-line command
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command info</param>
    public void AcceptMultipleLines(CommandConnection connection, TcpCommandInfo command)
    {
      // The next data is collected until a dot terminator and delivered to command as lines.
      AcceptData(
        connection,
        new ProcessMultiLineHandler(
          command,
          new ProcessDataEventHandler(HandleMultiLineData)
          )
        );
    }
    
    /// <summary>
    /// This routine sets handler to accept fixed bytes data of specified length
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command info</param>
    /// <param name="size">Data size</param>
    public void AcceptFixedBytes(CommandConnection connection, TcpCommandInfo command, long size)
    {
      // Reuses HandleMultiLineData because ProcessFixedBytesHandler returns a
      // ProcessMultiLineContext.
      AcceptData(
        connection,
        new ProcessFixedBytesHandler(
        command,
        new ProcessDataEventHandler(HandleMultiLineData),
        size)
      );
    }
    
    /// <summary>
    /// This routine executes command with own command params
    /// </summary>
    /// <param name="connection">Command connection</param>
    /// <param name="command">Command handler</param>
    /// <param name="parameters">Command parameters</param>
    public void ProcessCommand(CommandConnection connection, TcpCommandInfo command, TcpCommandParams parameters)
    {
      try
      {
        // OOB commands skip cmdLock, so they can run while another command on this connection
        // holds it.
        if (command.IsOOB)
        {
          OnCommandReceived(new CommandReceivedEventArgs(connection, parameters));
          command.Execute(connection, parameters);
        }
        else
        {
          // CommandReceived and Execute run together under cmdLock, so events and execution stay
          // in the same order.
          lock (connection.cmdLock)
          {
            OnCommandReceived(new CommandReceivedEventArgs(connection, parameters));
            command.Execute(connection, parameters);
          }
        }
      }
      catch(TcpCommandServerError exc)
      {
        // A TcpCommandServerError is answered with its message as a response line; with NeedClose
        // the connection closes after it.
        if (exc.NeedClose)
        {
          SendResponseAndClose(connection, exc.Command, exc.Message);
        }
        else
        {
          SendResponse(connection, exc.Command, exc.Message);
        }
      }
      catch(Exception exc)
      {
        // Other exceptions go to ProcessUnhandledError and are then rethrown to the caller.
        ProcessUnhandledError(connection, parameters, exc);
        throw;
      }
    }
    #endregion

    #region Virtuals
      
    /// <summary>
    /// This routine called to create command server commands
    /// </summary>
    protected abstract void GetCommands();
      
    /// <summary>
    /// This routine called when command processing error is detected
    /// </summary>
    protected abstract void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, Exception ex);
      
    /// <summary>
    /// This routine called when command is unknown
    /// </summary>
    protected abstract TcpCommandInfo GetNullCommand(TcpCommandParams parameters);

    #endregion

    #region Properties

    [DefaultValue("ASCII")]
    public string DefaultCharSet
    {
      get
      {
        return defaultCharSet;
      }

      set
      {
        defaultCharSet = value;
      }
    }

    /// <summary>
    /// Values below 1 turn off the buffer size check in CheckMaxDataSize.
    /// </summary>
    [DefaultValue(-1)]
    public int MaxDataSize
    {
      get
      {
        return maxDataSize;
      }

      set
      {
        maxDataSize = value;
      }
    }

    [Browsable(false)]
    public TcpCommandList Commands
    {
      get
      {
        return commands;
      }
    }

    #endregion
  }
}
