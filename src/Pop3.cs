using System;
using System.IO;
using System.Collections;
using System.Drawing;
using SSPI = Expand.Net.Sspi;

namespace Expand.Net
{
	#region Pop3
	/// <summary>
	/// Summary description for Pop3.
	/// </summary>
	[ToolboxBitmap(typeof(Pop3), "Pop3.bmp")]
	public class Pop3 : CustomMail
	{

		/// <summary>
		/// Method successful code
		/// </summary>
		public const int POP3_OK = 10;

		/// <summary>
		/// Method error code
		/// </summary>
		public const int POP3_ERR = 20;

		/// <summary>
		/// Authentication response, input is needed from client to procceed authentication
		/// </summary>
		public const int POP3_CONTINUE = 30;

		/// <summary>
		/// Multiline Line terminator is a line containing only a single period '.'
		/// </summary>
		public const int POP3_DOT = 1;

		/* Private */

		int messageCount;
		int currentMessage;
		string timeStamp;

		/// <summary>
		/// Keeps the bracketed part of the greeting, brackets included, for the APOP digest. For
		/// example, "+OK ready &lt;1.2@host&gt;" gives "&lt;1.2@host&gt;". If no such part is
		/// found, timeStamp stays empty.
		/// </summary>
		void GetTimeStamp()
		{
			timeStamp = string.Empty;

			string greeting = Response.ToString();

			int start = greeting.IndexOf('<');
			int end = greeting.IndexOf('>');

			// A '<' at position 0 is not accepted, and a '>' that comes before the first '<'
			// yields no timestamp.
			if (start > 0 && end > 0 && start < end)
			{
				timeStamp = greeting.Substring(start, end - start + 1);
			}
		}

		int GetMsgCount()
		{
			string[] words = StringUtils.ExtractWords(Response.ToString(),' ');
			// A STAT reply such as "+OK 2 320" splits into exactly three words, and the count is
			// the second one. Any other shape, or a count that does not parse, gives 0.
			if (words.Length == 3)
			{
				return StringUtils.StrToIntDef(words[1], 0);
			}

			return 0;
		}

		void GetUIDLs(IList UIDLs)
		{

			UIDLs.Clear();

			foreach (string line in Response)
			{
				string[] words = StringUtils.ExtractWords(line,' ');
				// Only two-word lines such as "1 abc" are taken, and the id is the second word.
				if (words.Length == 2)
					UIDLs.Add(words[1]);
			}
		}


		string GetDigest()
		{
			// With no greeting timestamp the digest is empty, so APOP is sent with an empty second
			// argument.
			if (!StringUtils.IsEmpty(timeStamp))
			{
				return CryptHash.MD5(timeStamp + Password);

			}
			return string.Empty;
		}

		/* Commands */

		void USER()
		{
			SendCommandSync("USER {0}",new int[] {POP3_OK}, new object[] {UserName});
		}

		void PASS()
		{
			SendCommandSync("PASS {0}",new int[] {POP3_OK}, new object[] {Password});
		}

		void QUIT()
		{
			SendSilentCommand("QUIT",new int[] {POP3_OK});
		}

		void RETR()
		{
			SendCommandSync("RETR {0}",new int[] {POP3_OK}, new object[] {currentMessage});
		}

		void STAT()
		{
			SendCommandSync("STAT",new int[] {POP3_OK});
		}

		void DELE()
		{
			SendCommandSync("DELE {0}",new int[] {POP3_OK}, new object[] {currentMessage});
		}

		void UIDL()
		{
			SendCommandSync("UIDL",new int[] {POP3_OK});
		}

		void APOP()
		{
			SendCommandSync("APOP {0} {1}",new int[] {POP3_OK}, new object[] {UserName, GetDigest()});
		}

		void TOP()
		{
			SendCommandSync("TOP {0} 0",new int[] {POP3_OK}, new object[] {currentMessage});
		}

		void LIST()
		{
			SendCommandSync("LIST {0}",new int[] {POP3_OK}, new object[] {currentMessage});
		}

		void InternalRetrieve(MailMessage message, long totalBytes)
		{
			/* WaitResponse already waits for POP3_DOT */
			WaitMultipleLines(totalBytes);
		
			if (message != null)
				message.LoadMessage(Response);
		}

		/* Authentication */

		void Authenticate()
		{
			// -ERR is accepted here so that a server without AUTH falls through to APOP instead of
			// raising an error.
			SendCommandSync("AUTH",new int[] {POP3_OK, POP3_ERR});

			if (LastResponseCode == POP3_OK)
			{
				/* Read next lines to accomodate supported authentication mechanisms  */
				WaitMultipleLines(0);

				// NTLM is chosen over CRAM-MD5 when the server lists both.
				if (Response.Contains("NTLM", true))
					NtlmAuthenticate();
				else if (Response.Contains("CRAM-MD5", true))
					CramMD5Authenticate();
				else
				{
					// When SaslOnly is set, the fallback to APOP is refused.
					if (SaslOnly)
						throw new TcpClientError(MailClientError.AuthMethodInvalid, MailClientError.AuthMethodInvalidCode);

					/* Connection was successful but found not supported Authentication Mechanism */
					APOP();
				}
			}
			else
			{
				if (SaslOnly)
					throw new TcpClientError(MailClientError.AuthMethodInvalid, MailClientError.AuthMethodInvalidCode);

				/* Not supported authentication method. Lets try something else. */
				APOP();
			}
		}

		void NtlmAuthenticate()
		{
			/* Send AUTH NTLM */
			SendCommandSync("AUTH NTLM",new int[] {POP3_OK, POP3_CONTINUE});

			SSPI.NtAuthClientSspi auth = new SSPI.NtAuthClientSspi();
			try
			{
				/* Encoder that writes to the response the encoded message */
				using (Encoder encoder = new Encoder())
				{
					encoder.SuppressCrlf = true;
					encoder.EncodeMethod = EncodeMethod.Base64;

					/* Got to closed blocks in case we have an exception */
					using (MemoryStream inputMS = new MemoryStream())
					{
						// Each round produces the next client token into inputMS. GenChallenge
						// returning true ends the exchange, and any final token left in inputMS is
						// sent after the loop.
						while (true)
						{
							// A non-empty UserName logs on with explicit credentials; otherwise
							// the current Windows logon is used.
							if (!StringUtils.IsEmpty(UserName))
							{
								/* We are using local credentials */
								SSPI.AuthIdentity credentials = new
									SSPI.AuthIdentity(UserName,Password);
								if (auth.GenChallenge("NTLM", inputMS, Server, credentials))
									break;

							}
							else
							{
								if (auth.GenChallenge("NTLM", inputMS, Server))
									break;
							}

							// The stream must be rewound after GenChallenge writes it, or Encode
							// would read nothing.
							inputMS.Position = 0;

							string challenge = encoder.Encode(inputMS);
			
							SendCommandSync(challenge, new int[] {POP3_CONTINUE});

							/* strip the status code from the response - first 2 chars */
							challenge = Response.ToString();
							// The server's continuation line starts with "+ ", and only the text
							// after it is the base64 challenge.
							challenge = challenge.Substring(2);

							// Truncating first stops bytes from the previous token from trailing
							// the decoded challenge.
							inputMS.SetLength(0);
							encoder.Decode(challenge, inputMS);

							//move to the beginning of the stream
							inputMS.Position = 0;
						}

						//if there's an answer - send it
						if (inputMS.Length > 0)
						{
							inputMS.Position = 0;
							string response = encoder.Encode(inputMS);

							SendCommandSync(response, new int[] {POP3_OK});
						}
					}
				}
			}
			finally
			{
				auth.Dispose();
			}
		}


		void CramMD5Authenticate()
		{
			/* Send AUTH CRAM-MD5*/
			SendCommandSync("AUTH CRAM-MD5",new int[] {POP3_OK, POP3_CONTINUE});

			// The first two characters are the "+ " continuation prefix; the rest is the base64
			// challenge.
			string key = Response.ToString().Substring(2);

			key = Encoder.Decode(key, EncodeMethod.Base64);

			key = CryptHash.HMAC_MD5(key, Password);

			// The reply is the user name, a space and the HMAC of the challenge keyed with the
			// password, all base64 encoded before sending.
			string answer = UserName + " " + key;

			answer = Encoder.EncodeToString(answer, EncodeMethod.Base64);

			SendCommandSync(answer, new int[] {POP3_OK});

		}
  

		/* Overriden */

		/// <summary>
		/// Gets the pop3 assigned port
		/// </summary>
		protected override int GetDefaultPort() 
		{ return MailUtils.DefaultPop3Port; }

		/// <summary>
		/// Analyzes the response and return a known response code
		/// </summary>
		/// <returns>the known response code. 0 for unknown response</returns>
		protected override int GetResponseCode(string response)
		{
			if (!StringUtils.IsEmpty(response))
			{
				// A continuation is "+ " followed by text, or a bare "+". "+OK" never matches
				// either form, so it still maps to POP3_OK.
				if (response.IndexOf("+ ") == 0 || response.Trim() == "+")
				{
					return POP3_CONTINUE;
				}
			}
		
			if (response.IndexOf("+OK") == 0)
			{
				return POP3_OK;
			}

			if (response.IndexOf("-ERR") == 0)
			{
				return POP3_ERR;
			}

			// Only a line holding nothing but "." marks the end of a multiline reply.
			if (response == ".")
			{
				return POP3_DOT;
			}

			return 0;
		}

		/// <summary>
		/// Opens the session
		/// </summary>
		protected override void OpenSession()
		{
			// Forces the next MessageCount read to issue STAT for this session.
			messageCount = -1;

			/* Wait for the initial OK response */
			WaitResponse(new int[] {POP3_OK});

			/* Capture the TimeStamp for further authentication */
			GetTimeStamp();

			/* Explicitily try STARTTLS  */
			ExplicitStartTls();

			if (UseSasl)
			{
				/* Explicit Sasl Authentication requested */
				Authenticate();
			}
			else
			{
				// USER must come before PASS; both throw unless the server answers +OK.
				USER();
				PASS();
			}
		}


		/// <summary>
		/// Ends the pop3 session
		/// </summary>
		protected override void CloseSession()
		{
			QUIT();
		}

		/// <summary>
		/// Sends the Nope to keep the server connection alive
		/// </summary>
		protected override void SendKeepAlive()
		{
			Noop();	
		}



		/* Public */

		/// <summary>
		/// Creates an instance of Pop3
		/// </summary>
		public Pop3()
		{
			messageCount = -1;
			currentMessage = -1;
			timeStamp = string.Empty;
		}

		/// <summary>
		/// Implements the Pop3 STLS command (use SSL port 995 for direct POP3 connections)
		/// </summary>
		public override void StartTls()
		{
			// The server must accept STLS before the TLS handshake in the base class starts.
			SendCommandSync("STLS",new int[] {POP3_OK});
			base.StartTls();
		}

		/// <summary>
		/// Downloads a message in the MailMessage property. 
		/// </summary>
		/// <param name="index">the index of the message (starts at 1)</param>
		public void Retrieve(int index)
		{
			Retrieve(index, MailMessage);
		}

		/// <summary>
		/// Downloads a message in the specified message. 
		/// </summary>
		/// <param name="index">the index of the message (starts at 1)</param>
		/// <param name="message">A MailMessage instance</param>
		public void Retrieve(int index, MailMessage message)
		{
			currentMessage = index;
			long size = 0;

			// The size is only needed for progress reporting, so the extra LIST round trip is
			// skipped otherwise and 0 is passed.
			if (HasProgressEventHandlers())
				size = GetSize(currentMessage);

			RETR();
			
			// A null message still reads the whole reply off the connection, so the next command
			// starts clean.
			InternalRetrieve(message, size);
		}

		/// <summary>
		/// Downloads a message header in the MailMessage property. 
		/// </summary>
		/// <param name="index">the index of the message (starts at 1)</param>
		public void RetrieveHeader(int index)
		{
			RetrieveHeader(index, MailMessage);
		}

		/// <summary>
		/// Downloads a message header in the specified message.
		/// </summary>
		/// <param name="index">the index of the message (starts at 1)</param>
		/// <param name="message">A MailMessage instance</param>
		public void RetrieveHeader(int index, MailMessage message)
		{
			currentMessage = index;
			// "TOP n 0" asks for the headers with zero body lines.
			TOP();
			
			InternalRetrieve(message, 0);
		}

		/// <summary>
		/// Deletes the specified message
		/// </summary>
		/// <param name="index">the index of the message (starts at 1)</param>
		public void Delete(int index)
		{
			currentMessage = index;
			DELE();
			// The cached count is adjusted locally rather than re-queried. If it was never loaded,
			// -1 becomes -2, which still triggers STAT on the next read.
			messageCount --;
		}

		/// <summary>
		/// resets the deletion mark on all messages
		/// </summary>
		public void Reset()
		{
			// RSET restores deleted messages, so the cached count is invalidated.
			messageCount = -1;
			SendCommandSync("RSET",new int[] {POP3_OK});
		}

	
		/// <summary>
		/// No comand. Usefull when user has a ReadTimeout set to force Keep Alive 
		/// once no data is comming from the server. 
		/// </summary>
		public void Noop()
		{
			SendCommandSync("NOOP",new int[] {POP3_OK});
		}

		/// <summary>
		/// Gets the size of the message.
		/// </summary>
		/// <param name="index">the index of the message (starts at 1)</param>
		public long GetSize(int index)
		{
			currentMessage = index;
			LIST();

			string reply = Response.ToString();

			reply = reply.Replace("\n", "").Replace("\r", "");

			// For "+OK 2 320", this keeps the text after the second space, "320". If a space is
			// missing, the whole line is kept, fails to parse and yields 0.
			reply = reply.Substring(reply.IndexOf(' ', reply.IndexOf(' ')+1) + 1);

			return StringUtils.StrToInt64Def(reply, 0);
		}

		/// <summary>
		/// Retrieves the unique Id for each message
		/// </summary>
		public string[] GetUIDList()
		{
			UIDL();
			
			/* continue to read the remaining lines */
			WaitMultipleLines(0);

			StringCollectionEx strings = new StringCollectionEx();
			GetUIDLs(strings);

			return strings.ToArray();
		}
	
		/// <summary>
		/// Retrieves the unique Id of the given message
		/// </summary>
		public string GetUID(int index)
		{
			SendCommandSync("UIDL {0}",new int[] {POP3_OK}, new object[] {index});
			
			// A single-message reply "+OK 1 abc" splits into three words, and the id is the third.
			// Any other shape gives an empty string.
			string[] words = StringUtils.ExtractWords(Response.ToString().Trim(), ' ');
			if (words.Length == 3)
				return words[2];
			else
				return string.Empty;
		}

		/// <summary>
		/// Gets the messages count
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public int MessageCount
		{
			get
			{
				// A negative value means not yet known, so STAT runs once and the result is cached
				// until Delete, Reset or a new session changes it.
				if (messageCount < 0)
				{
					STAT();
					messageCount = GetMsgCount();
				}
			
				return messageCount;

			}
		}

		/// <summary>
		/// Gets the index of the message being retrieved or deleted
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public int CurrentMessage
		{ 	get {return currentMessage;} }
	}

	#endregion

	#region Pop3LoadMessageEventArgs
	/// <summary>
	/// Describes a message file about to be loaded into a mailbox.
	/// </summary>
	public class Pop3LoadMessageEventArgs : Pop3ConnectionEventArgs
	{
		private string mailBoxPath;
		private string messageFile;
		private bool canLoad;

		/// <summary>
		/// Creates an instance of Pop3LoadMessageEventArgs
		/// </summary>
		public Pop3LoadMessageEventArgs(Pop3CommandConnection connection, string mailBoxPath, string messageFile, bool canLoad) : base(connection)
		{
			this.mailBoxPath = mailBoxPath;
			this.messageFile = messageFile;
			this.canLoad = canLoad;
		}

		/// <summary>
		/// Gets the path of the mailbox directory
		/// </summary>
		public string MailBoxPath
		{
			get { return mailBoxPath; }
		}

		/// <summary>
		/// Gets the name of the message file
		/// </summary>
		public string MessageFile
		{
			get { return messageFile; }
		}

		/// <summary>
		/// True if the message can be added to the mailbox
		/// </summary>
		public bool CanLoad
		{
			get { return canLoad; }
			set { canLoad = value; }
		}
	}
	#endregion

	#region Pop3FileMessageItem
	/// <summary>
	/// Defines an item for the Mailbox messages list.
	/// </summary>
	public class Pop3FileMessageItem : Pop3MessageItem
	{
		private string path;

		public Pop3FileMessageItem(string uid, long size, string path):
			base(uid, size)
		{
			this.path = path;
		}

		/// <summary>
		/// Gets the actual path of the message
		/// </summary>
		public string Path
		{
			get { return path; }
			set { path = value; }
		}
	}
	#endregion

	#region Pop3FileHandler
	/// <summary>
	/// Summary description for Pop3FileHandler.
	/// </summary>
	/// 
	[ToolboxBitmap(typeof(Pop3FileHandler),"Pop3FileHandler.bmp")]
	public class Pop3FileHandler : System.ComponentModel.Component
	{
		private Pop3Server server;
		private string mailBoxDir;

		/// <summary>
		/// A shared key that identifies MessageLoading handlers in the component's Events list.
		/// </summary>
		private static readonly object messageLoading = new object();

		private void DoStateChanged(object sender, Pop3ConnectionEventArgs e)
		{
			// Files are removed only when the connection reaches the Update state. Marks made
			// earlier can still be undone until then.
			if (e.Connection.ConnectionState != Pop3ConnectionState.Update)
				return;

			foreach (Pop3FileMessageItem item in e.Connection.MailBox)
			{
				if (item.IsDeleted)
					File.Delete(item.Path);
			}
		}

		private void DoGetMailBoxInfo(object sender, Pop3MailBoxEventArgs e)
		{
			string mailBoxPath = GetMailBoxPath(e.Connection.UserName);

			e.MailBox.Clear();

			// An account that has never received mail has no folder yet: its mailbox is empty.
			if (!Directory.Exists(mailBoxPath))
				return;

			// Only entries matching *.MSG are listed. Directories with that pattern are skipped
			// just below.
			foreach( string path in Directory.GetFileSystemEntries(mailBoxPath, "*.MSG"))
			{
				FileInfo fi = new FileInfo(path);

				// is it a file
				if ((fi.Attributes & FileAttributes.Directory) != 0)
					continue;

				// Tell the event we're adding a item from this file directory.
				Pop3LoadMessageEventArgs loadArgs = 
					new Pop3LoadMessageEventArgs(e.Connection, mailBoxPath, fi.Name, true);

				// Handlers may clear CanLoad to leave a file out of the mailbox; it is loaded by
				// default.
				OnMessageLoading(loadArgs);

				if (loadArgs.CanLoad)
				{
					// mailBoxPath + fi.Name forms a valid path because GetMailBoxPath ends the folder
					// with a trailing backslash.
					e.MailBox.Add(new Pop3FileMessageItem(GetMessageUid(fi.Name, fi.Length), 
						fi.Length, mailBoxPath + fi.Name));

				}
			}
		}

		private void DoRetrieve(object sender, Pop3RetrieveEventArgs e)
		{
			// Open and Load dmessage from a file in the disk
			try
			{
				// We need to open the file with shared access
				using (Stream s = new FileStream(((Pop3FileMessageItem)e.Connection.MailBox[e.MessageNo-1]).Path,
					FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					e.Message.Clear();
					e.Message.LoadFromStream(s);

				}

				e.Success = true;
			}
			catch
			{
				e.Message.Clear();
				e.Success = false;
			}
		}

		private string GetMailBoxPath(string userName)
		{
			string root = FileUtils.AddTrailingBackSlash(MailBoxDir);
			string result = root + FileUtils.AddTrailingBackSlash(userName);

			// An empty MailBoxDir resolves against the current directory.
			string rootFull = System.IO.Path.GetFullPath(StringUtils.IsEmpty(root) ? "." : root);
			// Both paths get a trailing separator so that a root such as "mail" does not
			// prefix-match a sibling such as "mail2".
			if (!rootFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				rootFull += System.IO.Path.DirectorySeparatorChar;

			string resultFull = System.IO.Path.GetFullPath(result);
			if (!resultFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
				resultFull += System.IO.Path.DirectorySeparatorChar;

			// Rejects user names that resolve outside the root or onto the root itself, such as
			// "..\x" or an empty name. The unnormalized path is still what gets returned.
			if (!resultFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ||
				resultFull.Length <= rootFull.Length)
				throw new UnauthorizedAccessException("Invalid mailbox name: " + userName);

			return result;
		}


		// Retrives a uniqueid for a given file
		private string GetMessageUid(string fileName, long fileSize)
		{
			// The id is built from the name and size. For example, "a b.msg" of 120 bytes gives
			// "A_B:MSG:120". The same file name with a new size gets a new id.
			return (fileName.Replace('.', ':').ToUpper(System.Globalization.CultureInfo.InvariantCulture)+ ":" 
				+ fileSize.ToString()).Replace(' ', '_');
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				// Detaches from the server so that a disposed handler no longer receives its
				// events.
				CleanEventHandlers();
			}

			base.Dispose (disposing);
		}

		/// <summary>
		/// Cleans all event handlers delegates
		/// </summary>
		protected virtual void CleanEventHandlers()
		{
			if (server != null)
			{
				server.StateChanged -= new Pop3ConnectionEventHandler(DoStateChanged);
				server.GetMailBoxInfo -= new Pop3MailBoxEventHandler(DoGetMailBoxInfo);
				server.Retrieve -= new Pop3RetrieveEventHandler(DoRetrieve);
			}
		}

		/// <summary>
		/// Initializes all event handler delegates
		/// </summary>
		protected virtual void InitEventHandlers()
		{
			if (server != null)
			{
				server.StateChanged += new Pop3ConnectionEventHandler(DoStateChanged);
				server.GetMailBoxInfo += new Pop3MailBoxEventHandler(DoGetMailBoxInfo);
				server.Retrieve += new Pop3RetrieveEventHandler(DoRetrieve);
			}
		}

		/// <summary>
		/// Fires the MessageLoading event.
		/// </summary>
		protected virtual void OnMessageLoading(Pop3LoadMessageEventArgs e)
		{
			Pop3LoadMessageEventHandler handler = (Pop3LoadMessageEventHandler)(Events[messageLoading]);
			if (handler != null) handler(this, e);
		}




		/// <summary>
		/// Creates an instance of Pop3FileHandler
		/// </summary>
		public Pop3FileHandler()
		{
			
		}

		/// <summary>
		/// Identifies the Pop3Server to be handled with a file persistency
		/// </summary>
		public Pop3Server Server
		{
			get { return server; }
			set 
			{ 
				// Unhooks from the old server before attaching, so reassigning the same server
				// does not register the handlers twice.
				CleanEventHandlers();
				server = value; 
				InitEventHandlers();
			}
		}

		/// <summary>
		/// Root directory that holds a mailbox directory per user
		/// </summary>
		[System.ComponentModel.DefaultValue("")]
		public string MailBoxDir
		{
			get { return mailBoxDir; }
			set { mailBoxDir = value; }
		}

		/* Events */

		/// <summary>
		/// Fires before a message file is added to a mailbox
		/// </summary>
		public event Pop3LoadMessageEventHandler MessageLoading
		{
			add { Events.AddHandler(messageLoading, value); }
			remove { Events.RemoveHandler(messageLoading, value); }
		}


	}
	#endregion

	#region Pop3 Server

	/// <summary>
	/// Summary description for Pop3ServerError.
	/// </summary>
	[Serializable]
	public class Pop3ServerError : TcpCommandServerError
	{
		/// <summary>
		/// Creates an instance of Pop3ServerError
		/// </summary>
		public Pop3ServerError(string message , int errorCode) : base (message, errorCode)
		{
		}

		/// <summary>
		/// Creates an instance of Pop3ServerError
		/// </summary>
		public Pop3ServerError(string command, string message , int errorCode) : base (command, message, errorCode)
		{
		}

		/// <summary>
		/// Creates an instance of Pop3ServerError
		/// </summary>
		public Pop3ServerError(string command, string message , int errorCode, bool needClose) : base (command, message, errorCode, needClose)
		{
		}

		/// <summary>
		/// Creates an instance of Pop3ServerError
		/// </summary>
		public Pop3ServerError(string command, string message, int errorCode, Exception exception) : base (command, message, errorCode,exception)
		{
		}

		/// <summary>
		/// Creates an instance of Pop3ServerError
		/// </summary>
		public Pop3ServerError(string command, string message, int errorCode, Exception exception, bool needClose) : base (command, message, errorCode,exception, needClose)
		{
		}

	}

	/// <summary>
	/// Summary description for Pop3ConnectionEventArgs.
	/// </summary>
	public class Pop3ConnectionEventArgs : EventArgs
	{
		private Pop3CommandConnection connection;

		/// <summary>
		/// Creates an instance of Pop3ConnectionEventArgs
		/// </summary>
		public Pop3ConnectionEventArgs(Pop3CommandConnection connection)
		{
			this.connection = connection;
		}

		/// <summary>
		/// Identifies the Pop3CommandConnection associated to e.g.
		/// </summary>
		public Pop3CommandConnection Connection
		{
			get { return connection; }
		}

	}


	/// <summary>
	/// Summary description for Pop3AuthenticateEventArgs.
	/// </summary>
	public class Pop3AuthenticateEventArgs : Pop3ConnectionEventArgs
	{
		private MailUserAccountItem account;
		private string userName;
		private bool isAuthorized;
		private bool handled;

		/// <summary>
		/// Creates an instance of Pop3AuthenticateEventArgs
		/// </summary>
		public Pop3AuthenticateEventArgs(Pop3CommandConnection connection, MailUserAccountItem account, string userName) : base(connection)
		{
			this.account = account;
			this.userName = userName;
			this.isAuthorized = false;
			this.handled = false;
		}

		/// <summary>
		/// Gets or returns the authenticated account associated with the UserName. 
		/// This may not apply if UserName does not have same account username (as domains)
		/// </summary>
		public MailUserAccountItem Account
		{
			get { return account; }
			set { account = value; }
		}

		/// <summary>
		/// Username for validation.
		/// </summary>
		public string UserName
		{
			get { return userName; }
		}

		/// <summary>
		/// The authentication is valid for this user name
		/// </summary>
		public bool IsAuthorized
		{
			get { return isAuthorized; }
			set { isAuthorized = value; }
		}

		/// <summary>
		/// The authentication event is handled and framework 
		/// assumes that will do nothing else.
		/// </summary>
		public bool Handled
		{
			get { return handled; }
			set { handled = value; }
		}
	}

	/// <summary>
	/// Summary description for Pop3MailBoxEventArgs.
	/// </summary>
	public class Pop3MailBoxEventArgs : Pop3ConnectionEventArgs
	{
		private Pop3MessageList mailBox;

		/// <summary>
		/// Creates an instance of Pop3MailBoxEventArgs
		/// </summary>
		public Pop3MailBoxEventArgs(Pop3CommandConnection connection, Pop3MessageList mailBox) : base(connection)
		{
			this.mailBox = mailBox;
		}
		
		/// <summary>
		/// Identifies the Mailbox of the connection
		/// </summary>
		public Pop3MessageList MailBox
		{
			get { return mailBox; }
		}
	}

	/// <summary>
	/// Summary description for Pop3RetrieveEventArgs.
	/// </summary>
	public class Pop3RetrieveEventArgs : Pop3ConnectionEventArgs
	{
		private int messageNo;
        private DataStringCollection message;
		private bool success;

		/// <summary>
		/// Creates an instance of Pop3RetrieveEventArgs
		/// </summary>
		public Pop3RetrieveEventArgs(Pop3CommandConnection connection, int messageNo, DataStringCollection message, bool success) : base(connection)
		{
			this.messageNo = messageNo;
			this.message = message;
			this.success = success;
		}
		
		/// <summary>
		/// Identifies the index for the Message being retreived
		/// </summary>
		public int MessageNo
		{
			get { return messageNo; }
		}

		/// <summary>
		/// The plain text message
		/// </summary>
		public DataStringCollection Message
		{
			get { return message; }
		}

		/// <summary>
		/// True if the message was successfully retrieved. 
		/// </summary>
		public bool Success
		{
			get { return success; }
			set { success = value; }
		}
	
	}

	/// <summary>
	/// Summary description for Pop3DeleteEventArgs.
	/// </summary>
	public class Pop3DeleteEventArgs : Pop3ConnectionEventArgs
	{
		private int messageNo;
		private bool canDelete;

		/// <summary>
		/// Creates an instance of Pop3DeleteEventArgs
		/// </summary>
		public Pop3DeleteEventArgs(Pop3CommandConnection connection, int messageNo, bool canDelete) : base(connection)
		{
			this.messageNo = messageNo;
			this.canDelete = canDelete;
		}
		
		/// <summary>
		/// Identifies the messag number to mark it as deleted
		/// </summary>
		public int MessageNo
		{
			get { return messageNo; }
		}

		/// <summary>
		/// True if the message can be marked as deleted
		/// </summary>
		public bool CanDelete
		{
			get { return canDelete; }
			set { canDelete = value; }
		}
	}

	/// <summary>
	/// Summary description for Pop3CommandConnection.
	/// </summary>
	public class Pop3CommandConnection : CommandConnection
	{
        	internal Pop3ConnectionState connectionState;
		internal string timeStamp;
		internal string userName;
		internal string cramMD5Key;
		internal Expand.Net.Sspi.NtAuthServerSspi ntlmAuth;
		private Pop3MessageList mailBox;

		internal void AssignNtlm(Expand.Net.Sspi.NtAuthServerSspi ntlmAuth)
		{
			// Any previous NTLM context is disposed before being replaced, so AssignNtlm(null)
			// simply releases it.
			if (this.ntlmAuth != null)
				this.ntlmAuth.Dispose();

			this.ntlmAuth = ntlmAuth;
		}

		internal void InitParams()
		{
			// Resets the connection for a new session: back to Authorization, with credentials
			// cleared and the mailbox emptied.
			connectionState = Pop3ConnectionState.Authorization;
			timeStamp = string.Empty;
			userName = string.Empty;
			cramMD5Key = string.Empty;
			mailBox.Clear();
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				AssignNtlm(null);
			}

			base.Dispose (disposing);
		}

		/// <summary>
		/// Creates an instance of Pop3CommandConnection
		/// </summary>
        public Pop3CommandConnection()
        {
			// The mailbox must exist before InitParams, which clears it.
			mailBox = new Pop3MessageList();
			InitParams();
        }

		/// <summary>
		/// Gets the current state of the Connection
		/// </summary>
		public Pop3ConnectionState ConnectionState
		{
			get { return connectionState; }
		}

		/// <summary>
		/// Gets the timestamp of the connection
		/// </summary>
		public string TimeStamp
		{	get	{ return timeStamp; } }

		/// <summary>
		/// The usernames that used to validate the MailBox
		/// </summary>
		public string UserName
		{	
			get { return userName; } 
		}

		/// <summary>
		/// describes the mailbox associated with the connection
		/// </summary>
		public Pop3MessageList MailBox
		{
			get {return mailBox;}
		}
	}

	/// <summary>
	/// Summary description for Pop3MessageItem.
	/// </summary>
	public class Pop3MessageItem
	{

		private string uid;
		private long size;
		private bool isDeleted;

		/// <summary>
		/// Creates an instance of Pop3MessageItem
		/// </summary>
		public Pop3MessageItem(string uid, long size)
		{
			this.uid = uid;
			this.size = size;
		}

		/// <summary>
		/// Gets or setst the unique Id of the message
		/// </summary>
		public string UID
		{
			get { return uid; }
			set { uid = value; }
		}

		/// <summary>
		/// Gets or sets the sise of the message
		/// </summary>
		public long Size
		{
			get { return size; }
			set { size = value; }
		}

		/// <summary>
		/// Gets or sets if the message is marked for deletion
		/// </summary>
		public bool IsDeleted
		{
			get { return isDeleted; }
			set { isDeleted = value; }
		}
	}

	/// <summary>
	/// Summary description for Pop3MessageList.
	/// </summary>
	[System.ComponentModel.ListBindable(false)]
	public class Pop3MessageList : System.Collections.CollectionBase
	{
		/// <summary>
		/// Adds an item to the end of the list
		/// </summary>
		public void Add(Pop3MessageItem item)
		{
			List.Add(item); 
		}


		/// <summary>
		/// Access Pop3MessageItem at a specified position.
		/// </summary>
		public Pop3MessageItem this[int index]  
		{
			get
			{
				return (Pop3MessageItem)InnerList[index];
			}
		}

		/// <summary>
		/// Determines wether the message exists for the given index
		/// </summary>
		public bool MessageExists(int messageNo)
		{
			// Message numbers are 1-based, and a message marked deleted counts as absent.
			return messageNo > 0 && messageNo <= Count && !this[messageNo-1].IsDeleted;
		}

		/// <summary>
		/// Marks a message for deletion
		/// </summary>
		public void MarkDeleted(int messageNo)
		{
			// No range check here; callers are expected to check with MessageExists first.
			this[messageNo-1].IsDeleted = true;
		}

		/// <summary>
		/// Resets Pop3MessageItem.IsDeleted to false on all messages.
		/// </summary>
		public void Reset()
		{
			// Clears deletion marks only; the items stay in the list.
			foreach (Pop3MessageItem item in this)
				item.IsDeleted = false;
		}


		/// <summary>
		/// Actual mailbox size
		/// </summary>
		public long ActiveSize
		{
			get
			{
				long result = 0;
				foreach (Pop3MessageItem item in this)
				{
					if (!item.IsDeleted)
						result += item.Size;
				}

				return result;
			}

		}

		/// <summary>
		/// Actual message count. Includes all messages not flagged for deletion.
		/// </summary>
		public int ActiveCount
		{
			get
			{
				int i = 0;

				foreach (Pop3MessageItem item in this)
				{
					if (!item.IsDeleted)
						i += 1;
				}

				return i;
			}

		}

	}

	/// <summary>
	/// Internal
	/// </summary>
	public class Pop3CommandInfo : TcpCommandInfo
	{
		private Pop3CommandHandler handler;

		/// <summary>
		/// Internal
		/// </summary>
		public Pop3CommandInfo(string name, Pop3CommandHandler handler) : base(name)
		{
			this.handler = handler;
		}

		/// <summary>
		/// Internal
		/// </summary>
		public override void Execute(CommandConnection connection, TcpCommandParams parameters)
		{
			// The cast assumes the server only runs Pop3 commands on a Pop3CommandConnection.
			handler((Pop3CommandConnection)connection, Name, parameters);
		}

	}

	#endregion
}
