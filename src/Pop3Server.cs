using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Principal;

using Expand.Net.Sspi;

namespace Expand.Net
{
	/// <summary>
	/// POP3 server component (RFC 1939, with AUTH of RFC 1734 and STLS of RFC 2595).
	/// </summary>
	/// <remarks>
	/// The server keeps each connection's state and marks; the mailbox itself comes from the
	/// GetMailBoxInfo, Retrieve and Delete events, which a Pop3FileHandler answers from disk.
	/// </remarks>
	[ToolboxBitmap(typeof(Pop3Server), "Pop3Server.bmp")]
	public class Pop3Server : TcpCommandServer
	{
		private Pop3AuthMode useAuth;
		private MailUserAccountList userAccounts;
		private ServerSaslFlags saslFlags;
		private string hostName;

		private static readonly object authenticate = new object();
		private static readonly object stateChanged = new object();
		private static readonly object getMailBoxInfo = new object();
		private static readonly object retrieve = new object();
		private static readonly object delete = new object();

		/* Command handlers */

		private void HandleNullCommand(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			RaisePop3Error(command, "Invalid command: " + command);
		}

		private void HandleUSER(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckPop3Auth(connection, command);

			string userName = parameters.Parameters.Trim();
			if (StringUtils.IsEmpty(userName))
				RaiseParseError(command);

			connection.userName = userName;
			SendResponse(connection, command, "+OK " + userName + " selected");
		}

		private void HandlePASS(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckPop3Auth(connection, command);

			// PASS only completes a USER command; the whole rest of the line is the password.
			if (StringUtils.IsEmpty(connection.userName))
				RaisePop3Error(command, "USER first");

			bool isAuthorized = DoLoginAuthenticate(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName, parameters.Parameters);
			CheckAuthorized(connection, command, isAuthorized);

			EnterTransaction(connection, command);
		}

		private void HandleAPOP(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckPop3Auth(connection, command);

			string[] words = StringUtils.ExtractWords(parameters.Parameters, ' ');
			if (words.Length != 2)
				RaiseParseError(command);

			connection.userName = words[0];
			bool isAuthorized = DoApopAuthenticate(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName, connection.timeStamp, words[1]);
			CheckAuthorized(connection, command, isAuthorized);

			EnterTransaction(connection, command);
		}

		private void HandleAUTH(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckTlsMode(connection, command);
			CheckConnectionState(connection, command, Pop3ConnectionState.Authorization);
			if (UseAuth == Pop3AuthMode.UsePOPAuth)
				RaisePop3Error(command, "Unrecognized authentication type");

			string authType = parameters.Parameters.Trim().ToUpper(CultureInfo.InvariantCulture);

			if (StringUtils.IsEmpty(authType))
			{
				// AUTH with no mechanism lists the mechanisms, one a line, ended by "."; the Pop3
				// client picks its method from this list.
				StringCollectionEx list = new StringCollectionEx();
				if ((SaslFlags & ServerSaslFlags.UseCramMD5) != 0)
					list.Add("CRAM-MD5");
				if ((SaslFlags & ServerSaslFlags.UseNTLM) != 0)
					list.Add("NTLM");

				SendResponse(connection, command, "+OK list of SASL mechanisms follows");
				SendMultipleLines(connection, list, ".");
			}
			else if (authType == "CRAM-MD5" && (SaslFlags & ServerSaslFlags.UseCramMD5) != 0)
			{
				connection.cramMD5Key = GenCramMD5Key();
				string authData = Encoder.EncodeToString(connection.cramMD5Key, EncodeMethod.Base64);

				AcceptLines(connection, new Pop3CommandInfo(command, new Pop3CommandHandler(HandleCramMD5)));
				SendResponse(connection, command, "+ " + authData);
			}
			else if (authType == "NTLM" && (SaslFlags & ServerSaslFlags.UseNTLM) != 0)
			{
				connection.AssignNtlm(new NtAuthServerSspi());
				AcceptLines(connection, new Pop3CommandInfo(command, new Pop3CommandHandler(HandleNtlm)));
				SendResponse(connection, command, "+");
			}
			else
			{
				RaisePop3Error(command, "Unrecognized authentication type");
			}
		}

		private void HandleSTLS(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Authorization);
			if (UseTls == ServerTlsMode.None || UseTls == ServerTlsMode.Implicit || connection.IsTls)
				RaisePop3Error(command, "STLS not allowed");

			// The greeting's timestamp stays valid for APOP after the negotiation.
			SendResponse(connection, command, "+OK Begin TLS negotiation");
			StartTls(connection);
		}

		private void HandleSTAT(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Transaction);

			SendResponse(connection, command, "+OK {0} {1}", new object[] { connection.MailBox.ActiveCount, connection.MailBox.ActiveSize });
		}

		private void HandleLIST(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			InternalHandleList(connection, command, parameters, false);
		}

		private void HandleUIDL(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			InternalHandleList(connection, command, parameters, true);
		}

		private void HandleRETR(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Transaction);

			int messageNo = GetMessageNo(connection, command, parameters);
			DataStringCollection message = RetrieveMessage(connection, command, messageNo);

			SendResponse(connection, command, "+OK {0} octets", new object[] { connection.MailBox[messageNo - 1].Size });
			SendMultipleData(connection, message, ".");
		}

		private void HandleTOP(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Transaction);

			string[] words = StringUtils.ExtractWords(parameters.Parameters, ' ');
			int lineCount = words.Length == 2 ? StringUtils.StrToIntDef(words[1], -1) : -1;
			if (lineCount < 0)
				RaiseParseError(command);

			int messageNo = GetMessageNo(connection, command, parameters);
			DataStringCollection message = RetrieveMessage(connection, command, messageNo);

			// The header, the blank line after it, then lineCount lines of the body.
			int headerEnd = message.IndexOf(string.Empty);
			if (headerEnd < 0)
				headerEnd = message.Count;

			SendResponse(connection, command, "+OK");
			SendMultipleData(connection, message, Translator.GetBytes(".", DefaultCharSet), headerEnd + 1 + lineCount);
		}

		private void HandleDELE(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Transaction);

			int messageNo = GetMessageNo(connection, command, parameters);

			Pop3DeleteEventArgs execArgs = new Pop3DeleteEventArgs(connection, messageNo, true);
			OnDelete(execArgs);
			if (!execArgs.CanDelete)
				RaisePop3Error(command, "message " + messageNo.ToString() + " cannot be deleted");

			// The file stays until QUIT moves the connection to the Update state.
			connection.MailBox.MarkDeleted(messageNo);
			SendResponse(connection, command, "+OK message " + messageNo.ToString() + " deleted");
		}

		private void HandleRSET(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Transaction);

			connection.MailBox.Reset();
			SendResponse(connection, command, "+OK maildrop has {0} messages ({1} octets)", new object[] { connection.MailBox.ActiveCount, connection.MailBox.ActiveSize });
		}

		private void HandleNOOP(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Transaction);

			SendResponse(connection, command, "+OK");
		}

		private void HandleQUIT(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			// Only a session that reached Transaction enters Update, where the marked messages
			// are removed by the StateChanged handlers.
			if (connection.ConnectionState == Pop3ConnectionState.Transaction)
				ChangeState(connection, Pop3ConnectionState.Update);

			SendResponseAndClose(connection, command, "+OK " + ServerName + " signing off");
		}

		/* Continuation handlers */

		private void HandleCramMD5(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			try
			{
				string authData = GetAuthData(command, parameters);

				string[] words = StringUtils.ExtractWords(authData, ' ');
				if (words.Length != 2)
					RaiseAuthAbort(command);

				connection.userName = words[0];
				bool isAuthorized = DoCramMD5Authenticate(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName, connection.cramMD5Key, words[1]);
				CheckAuthorized(connection, command, isAuthorized);

				AcceptCommands(connection);
				EnterTransaction(connection, command);
			}
			catch
			{
				AcceptCommands(connection);
				throw;
			}
		}

		private void HandleNtlm(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			try
			{
				if (parameters.Parameters.Trim() == "*")
					RaiseAuthAbort(command);

				Stream stream = new MemoryStream();
				try
				{
					Encoder.Decode(parameters.Parameters, stream, EncodeMethod.Base64);
					stream.Position = 0;
					if (connection.ntlmAuth.GenChallenge("NTLM", stream))
					{
						connection.ntlmAuth.ImpersonateUser();
						try
						{
							connection.userName = WindowsIdentity.GetCurrent().Name;
							bool isAuthorized = DoNtlmAuthenticate(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName);
							CheckAuthorized(connection, command, isAuthorized);
						}
						finally
						{
							connection.ntlmAuth.RevertUser();
						}

						AcceptCommands(connection);
						EnterTransaction(connection, command);
						return;
					}

					SendResponse(connection, command, "+ " + Encoder.EncodeToString(stream, EncodeMethod.Base64));
				}
				catch (EncoderError)
				{
					RaiseAuthAbort(command);
				}
				catch (SspiError)
				{
					RaiseAuthAbort(command);
				}
				finally
				{
					stream.Close();
				}
			}
			catch
			{
				AcceptCommands(connection);
				throw;
			}
		}

		/* Helpers */

		private void InternalHandleList(Pop3CommandConnection connection, string command, TcpCommandParams parameters, bool useUid)
		{
			CheckConnectionState(connection, command, Pop3ConnectionState.Transaction);

			if (StringUtils.IsNotEmpty(parameters.Parameters.Trim()))
			{
				int messageNo = GetMessageNo(connection, command, parameters);
				SendResponse(connection, command, "+OK " + GetListLine(connection.MailBox[messageNo - 1], messageNo, useUid));
				return;
			}

			// Messages marked for deletion are left out, the others keep their numbers.
			StringCollectionEx list = new StringCollectionEx();
			for (int i = 1; i <= connection.MailBox.Count; i++)
			{
				if (connection.MailBox.MessageExists(i))
					list.Add(GetListLine(connection.MailBox[i - 1], i, useUid));
			}

			if (useUid)
				SendResponse(connection, command, "+OK");
			else
				SendResponse(connection, command, "+OK {0} messages ({1} octets)", new object[] { connection.MailBox.ActiveCount, connection.MailBox.ActiveSize });
			SendMultipleLines(connection, list, ".");
		}

		private string GetListLine(Pop3MessageItem item, int messageNo, bool useUid)
		{
			return messageNo.ToString() + " " + (useUid ? item.UID : item.Size.ToString());
		}

		private string GetAuthData(string command, TcpCommandParams parameters)
		{
			string authData = String.Empty;
			try
			{
				// A line with a single "*" cancels the exchange (RFC 1734).
				if (parameters.Parameters.Trim() == "*")
					RaiseAuthAbort(command);

				authData = Encoder.Decode(parameters.Parameters, EncodeMethod.Base64);
			}
			catch (EncoderError)
			{
				RaiseAuthAbort(command);
			}

			return authData;
		}

		private int GetMessageNo(Pop3CommandConnection connection, string command, TcpCommandParams parameters)
		{
			string[] words = StringUtils.ExtractWords(parameters.Parameters, ' ');
			int messageNo = words.Length > 0 ? StringUtils.StrToIntDef(words[0], 0) : 0;

			// Numbers outside the mailbox and messages marked for deletion both count as absent.
			if (!connection.MailBox.MessageExists(messageNo))
				RaisePop3Error(command, "no such message");

			return messageNo;
		}

		private DataStringCollection RetrieveMessage(Pop3CommandConnection connection, string command, int messageNo)
		{
			Pop3RetrieveEventArgs execArgs = new Pop3RetrieveEventArgs(connection, messageNo, new DataStringCollection(DefaultCharSet), false);
			OnRetrieve(execArgs);
			if (!execArgs.Success)
				RaisePop3Error(command, "cannot retrieve message " + messageNo.ToString());

			return execArgs.Message;
		}

		private void EnterTransaction(Pop3CommandConnection connection, string command)
		{
			// The mailbox is listed before the state changes, so StateChanged handlers see it
			// filled.
			OnGetMailBoxInfo(new Pop3MailBoxEventArgs(connection, connection.MailBox));
			ChangeState(connection, Pop3ConnectionState.Transaction);

			SendResponse(connection, command, "+OK maildrop has {0} messages ({1} octets)", new object[] { connection.MailBox.ActiveCount, connection.MailBox.ActiveSize });
		}

		private void CheckPop3Auth(Pop3CommandConnection connection, string command)
		{
			CheckTlsMode(connection, command);
			CheckConnectionState(connection, command, Pop3ConnectionState.Authorization);
			if (UseAuth == Pop3AuthMode.UseSASL)
				RaisePop3Error(command, "Unrecognized authentication type");
		}

		private void CheckTlsMode(Pop3CommandConnection connection, string command)
		{
			if (UseTls == ServerTlsMode.ExplicitRequire && !connection.IsTls)
				RaisePop3Error(command, "Must issue a STLS command first");
		}

		private void CheckConnectionState(Pop3CommandConnection connection, string command, Pop3ConnectionState state)
		{
			if (connection.ConnectionState != state)
				RaisePop3Error(command, "Bad state for " + command);
		}

		private void CheckAuthorized(Pop3CommandConnection connection, string command, bool isAuthorized)
		{
			if (Guard != null)
				isAuthorized = Guard.Login(connection.userName, isAuthorized, connection.PeerIP, Port);

			// The greeting's timestamp is kept, so the client may try again on this connection.
			if (!isAuthorized)
			{
				connection.userName = String.Empty;
				RaisePop3Error(command, "authentication failed");
			}
		}

		private bool DoLoginAuthenticate(Pop3CommandConnection connection, MailUserAccountItem account, string userName, string password)
		{
			Pop3AuthenticateEventArgs execArgs = new Pop3AuthenticateEventArgs(connection, account, userName);
			OnAuthenticate(execArgs);
			if (!execArgs.Handled && execArgs.Account != null)
				return execArgs.Account.Authenticate(password);

			return execArgs.IsAuthorized;
		}

		private bool DoApopAuthenticate(Pop3CommandConnection connection, MailUserAccountItem account, string userName, string timeStamp, string digest)
		{
			Pop3AuthenticateEventArgs execArgs = new Pop3AuthenticateEventArgs(connection, account, userName);
			OnAuthenticate(execArgs);
			if (!execArgs.Handled && execArgs.Account != null)
				return (CryptHash.MD5(timeStamp + execArgs.Account.Password) == digest);

			return execArgs.IsAuthorized;
		}

		private bool DoCramMD5Authenticate(Pop3CommandConnection connection, MailUserAccountItem account, string userName, string key, string hash)
		{
			Pop3AuthenticateEventArgs execArgs = new Pop3AuthenticateEventArgs(connection, account, userName);
			OnAuthenticate(execArgs);
			if (!execArgs.Handled && execArgs.Account != null)
				return (CryptHash.HMAC_MD5(key, execArgs.Account.Password) == hash);

			return execArgs.IsAuthorized;
		}

		private bool DoNtlmAuthenticate(Pop3CommandConnection connection, MailUserAccountItem account, string userName)
		{
			Pop3AuthenticateEventArgs execArgs = new Pop3AuthenticateEventArgs(connection, account, userName);
			OnAuthenticate(execArgs);

			// Windows has already checked the credentials.
			if (!execArgs.Handled)
				return true;

			return execArgs.IsAuthorized;
		}

		private string GetHostName()
		{
			if (StringUtils.IsEmpty(HostName))
				return System.Net.Dns.GetHostName();

			return HostName;
		}

		private void ChangeState(Pop3CommandConnection connection, Pop3ConnectionState newState)
		{
			if (connection.ConnectionState != newState)
			{
				connection.connectionState = newState;
				OnStateChanged(new Pop3ConnectionEventArgs(connection));
			}
		}

		private void RaisePop3Error(string command, string message)
		{
			throw new Pop3ServerError(command, "-ERR " + message, -1);
		}

		private void RaiseAuthAbort(string command)
		{
			RaisePop3Error(command, "Authentication aborted");
		}

		private void RaiseParseError(string command)
		{
			RaisePop3Error(command, command + " parse error");
		}

		/* Default settings */

		/// <summary>
		/// Assigns default settings.
		/// </summary>
		protected void Init()
		{
			userAccounts = new MailUserAccountList();
			userAccounts.CaseInsensitive = true;
			Port = MailUtils.DefaultPop3Port;
			ServerName = "Contoso Mail POP3 service";
			useAuth = Pop3AuthMode.UseBoth;
			saslFlags = ServerSaslFlags.UseCramMD5 | ServerSaslFlags.UseNTLM;
			hostName = String.Empty;
		}

		/* Overriden */

		/// <summary>
		/// Sends the greeting, whose timestamp is the one APOP digests are checked against.
		/// </summary>
		protected internal override void OnConnectionAccepted(ConnectionEventArgs e)
		{
			base.OnConnectionAccepted(e);

			Pop3CommandConnection connection = (Pop3CommandConnection)e.Connection;
			connection.timeStamp = GenCramMD5Key();
			SendResponse(connection, String.Empty, "+OK " + ServerName + " ready " + connection.timeStamp);
		}

		/// <summary>
		/// Handles all unhandled exceptions within TCP server commands processing
		/// and sends response about it.
		/// </summary>
		protected override void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, System.Exception ex)
		{
			SendResponse(connection, parameters.Command, "-ERR " + ex.Message.Trim());
		}

		/// <summary>
		/// Creates client connection object.
		/// </summary>
		protected override UserConnection CreateDefaultConnection()
		{
			return new Pop3CommandConnection();
		}

		/// <summary>
		/// Allows to configure the list of commands that TCP server can handle.
		/// </summary>
		protected override void GetCommands()
		{
			Commands.Add(new Pop3CommandInfo("USER", new Pop3CommandHandler(HandleUSER)));
			Commands.Add(new Pop3CommandInfo("PASS", new Pop3CommandHandler(HandlePASS)));
			Commands.Add(new Pop3CommandInfo("APOP", new Pop3CommandHandler(HandleAPOP)));
			Commands.Add(new Pop3CommandInfo("AUTH", new Pop3CommandHandler(HandleAUTH)));
			Commands.Add(new Pop3CommandInfo("STLS", new Pop3CommandHandler(HandleSTLS)));
			Commands.Add(new Pop3CommandInfo("STAT", new Pop3CommandHandler(HandleSTAT)));
			Commands.Add(new Pop3CommandInfo("LIST", new Pop3CommandHandler(HandleLIST)));
			Commands.Add(new Pop3CommandInfo("UIDL", new Pop3CommandHandler(HandleUIDL)));
			Commands.Add(new Pop3CommandInfo("RETR", new Pop3CommandHandler(HandleRETR)));
			Commands.Add(new Pop3CommandInfo("TOP", new Pop3CommandHandler(HandleTOP)));
			Commands.Add(new Pop3CommandInfo("DELE", new Pop3CommandHandler(HandleDELE)));
			Commands.Add(new Pop3CommandInfo("RSET", new Pop3CommandHandler(HandleRSET)));
			Commands.Add(new Pop3CommandInfo("NOOP", new Pop3CommandHandler(HandleNOOP)));
			Commands.Add(new Pop3CommandInfo("QUIT", new Pop3CommandHandler(HandleQUIT)));
		}

		/// <summary>
		/// Creates information about unhandled command.
		/// </summary>
		protected override TcpCommandInfo GetNullCommand(TcpCommandParams parameters)
		{
			return new Pop3CommandInfo(parameters.Command, new Pop3CommandHandler(HandleNullCommand));
		}

		/// <summary>
		/// Generates the key for CRAM-MD5 authentication; the greeting's APOP timestamp has the
		/// same form.
		/// </summary>
		protected virtual string GenCramMD5Key()
		{
			return MailUtils.GenerateCramMD5Key(GetHostName());
		}

		/// <summary>
		/// Raises Authenticate event.
		/// </summary>
		protected virtual void OnAuthenticate(Pop3AuthenticateEventArgs e)
		{
			Pop3AuthenticateEventHandler handler = (Pop3AuthenticateEventHandler)Events[Pop3Server.authenticate];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises StateChanged event.
		/// </summary>
		protected virtual void OnStateChanged(Pop3ConnectionEventArgs e)
		{
			Pop3ConnectionEventHandler handler = (Pop3ConnectionEventHandler)Events[Pop3Server.stateChanged];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises GetMailBoxInfo event.
		/// </summary>
		protected virtual void OnGetMailBoxInfo(Pop3MailBoxEventArgs e)
		{
			Pop3MailBoxEventHandler handler = (Pop3MailBoxEventHandler)Events[Pop3Server.getMailBoxInfo];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises Retrieve event.
		/// </summary>
		protected virtual void OnRetrieve(Pop3RetrieveEventArgs e)
		{
			Pop3RetrieveEventHandler handler = (Pop3RetrieveEventHandler)Events[Pop3Server.retrieve];
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Raises Delete event.
		/// </summary>
		protected virtual void OnDelete(Pop3DeleteEventArgs e)
		{
			Pop3DeleteEventHandler handler = (Pop3DeleteEventHandler)Events[Pop3Server.delete];
			if (handler != null)
				handler(this, e);
		}

		/* Public */

		/// <summary>
		/// Creates an instance of Pop3Server with default settings: port 110, USER/PASS, APOP
		/// and SASL logins checked against UserAccounts, which is empty at first.
		/// </summary>
		public Pop3Server() : base()
		{
			Init();
		}

		/// <summary>
		/// Gets or sets which logins the server accepts: USER/PASS and APOP, AUTH, or both.
		/// </summary>
		[DefaultValue(Pop3AuthMode.UseBoth)]
		public Pop3AuthMode UseAuth
		{
			get { return useAuth; }
			set { useAuth = value; }
		}

		/// <summary>
		/// Gets or sets the mechanisms offered through AUTH.
		/// </summary>
		[DefaultValue(ServerSaslFlags.UseCramMD5 | ServerSaslFlags.UseNTLM)]
		public ServerSaslFlags SaslFlags
		{
			get { return saslFlags; }
			set { saslFlags = value; }
		}

		/// <summary>
		/// Gets the POP3 user accounts.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MailUserAccountList UserAccounts
		{
			get { return userAccounts; }
		}

		/// <summary>
		/// Gets or sets the host name used in the greeting's timestamp and the CRAM-MD5 key.
		/// If empty, Dns.GetHostName is used.
		/// </summary>
		[DefaultValue("")]
		public string HostName
		{
			get { return hostName; }
			set { hostName = value; }
		}

		/// <summary>
		/// Occurs when a client logs in; without a handler the login is checked against UserAccounts.
		/// </summary>
		public event Pop3AuthenticateEventHandler Authenticate
		{
			add { Events.AddHandler(authenticate, value); }
			remove { Events.RemoveHandler(authenticate, value); }
		}

		/// <summary>
		/// Occurs when a connection enters the Transaction or Update state.
		/// </summary>
		public event Pop3ConnectionEventHandler StateChanged
		{
			add { Events.AddHandler(stateChanged, value); }
			remove { Events.RemoveHandler(stateChanged, value); }
		}

		/// <summary>
		/// Occurs on entering the Transaction state, to fill the connection's mailbox.
		/// </summary>
		public event Pop3MailBoxEventHandler GetMailBoxInfo
		{
			add { Events.AddHandler(getMailBoxInfo, value); }
			remove { Events.RemoveHandler(getMailBoxInfo, value); }
		}

		/// <summary>
		/// Occurs when a client retrieves a message (RETR or TOP).
		/// </summary>
		public event Pop3RetrieveEventHandler Retrieve
		{
			add { Events.AddHandler(retrieve, value); }
			remove { Events.RemoveHandler(retrieve, value); }
		}

		/// <summary>
		/// Occurs when a client marks a message for deletion.
		/// </summary>
		public event Pop3DeleteEventHandler Delete
		{
			add { Events.AddHandler(delete, value); }
			remove { Events.RemoveHandler(delete, value); }
		}
	}
}
