/*
 * Implements the receiving side of SMTP on top of a TCP command server. GetCommands binds each
 * command word to a handler. Mail-related handlers first check the TLS mode and whether the
 * connection's state allows the command. They then update the per-connection SmtpCommandConnection
 * (state, greeted host, login, sender, recipients) and raise an event through which the
 * application can accept, reject or redirect. AUTH and DATA span several lines: they install a
 * follow-up handler with AcceptLines or AcceptMultipleLines and return to normal parsing with
 * AcceptCommands, also when they fail. Handlers stop by throwing an SmtpServerError whose message
 * begins with the SMTP reply code.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Principal;

using Expand.Net.Sspi;

namespace Expand.Net {
[Serializable]
public class SmtpServerError: TcpCommandServerError
{
    public SmtpServerError(string message, int errorCode) :
        base(message, errorCode)
    {
    }

    public SmtpServerError(string command, string message, int errorCode) :
        base(command, message, errorCode)
    {
    }

    public SmtpServerError(string command, string message, int errorCode,
        bool needClose) :
        base(command, message, errorCode, needClose)
    {
    }

    public SmtpServerError(string command, string message, int errorCode,
        Exception exception) :
        base (command, message, errorCode, exception)
    {
    }

    public SmtpServerError(string command, string message, int errorCode,
        Exception exception, bool needClose) :
        base (command, message, errorCode, exception, needClose)
    {
    }
}

public class SmtpConnectionEventArgs: EventArgs
{
    private SmtpCommandConnection connection;

    public SmtpConnectionEventArgs(SmtpCommandConnection connection)
    {
        this.connection = connection;
    }

    public SmtpCommandConnection Connection
    {
        get {return this.connection;}
    }
}

/// <summary>
/// Raised to let the application authenticate a user. It starts unauthorized and unhandled; unless
/// a handler sets Handled, the server checks the login against Account.
/// </summary>
public class SmtpAuthenticateEventArgs: SmtpConnectionEventArgs
{
    private MailUserAccountItem account;
    private string userName;
    private bool isAuthorized;
    private bool handled;

    public SmtpAuthenticateEventArgs(SmtpCommandConnection connection, MailUserAccountItem account,
        string userName) : base(connection)
    {
        // Account starts as the lookup of userName in UserAccounts and is null when no account
        // matches.
        this.account = account;
        this.userName = userName;
        this.isAuthorized = false;
        this.handled = false;
    }

    public MailUserAccountItem Account
    {
        get {return this.account;}
        // A handler may replace Account; when it leaves Handled false, the LOGIN and CRAM-MD5
        // paths check the credentials against whatever Account holds then.
        set {this.account = value;}
    }
    
    public string UserName
    {
        get {return this.userName;}
    }
    
    public bool IsAuthorized
    {
        get {return this.isAuthorized;}
        set {this.isAuthorized = value;}
    }

    /// <summary>
    /// For NTLM an unhandled event lets the Windows login alone decide; once Handled is set,
    /// IsAuthorized decides.
    /// </summary>
    public bool Handled
    {
        get {return this.handled;}
        set {this.handled = value;}
    }
}

public class SmtpMailFromEventArgs: SmtpConnectionEventArgs
{
    private string mailFrom;
    private SmtpMailFromAction action;

    public SmtpMailFromEventArgs(SmtpCommandConnection connection, string mailFrom, SmtpMailFromAction action): base(connection)
    {
        this.mailFrom = mailFrom;
        this.action = action;
    }

    public string MailFrom
    {
        get {return this.mailFrom;}
    }

    public SmtpMailFromAction Action
    {
        get {return this.action;}
        // HandleMAIL refuses the sender only for Reject; any other value accepts it.
        set {this.action = value;}
    }
}

public class SmtpRecipientToEventArgs: SmtpConnectionEventArgs
{
    private string rcptTo;
    private string forwardTo;
    private SmtpRcptToAction action;
    
    public SmtpRecipientToEventArgs(SmtpCommandConnection connection, string rcptTo, string forwardTo, SmtpRcptToAction action): base(connection)
    {
        this.rcptTo = rcptTo;
        this.forwardTo = forwardTo;
        this.action = action;
    }

    public string RcptTo
    {
        get {return this.rcptTo;}
    }

    public string ForwardTo
    {
        get {return this.forwardTo;}
        // With Forward this address is stored in the recipient list instead of RcptTo; it also
        // fills the address in the 251 and 551 replies.
        set {this.forwardTo = value;}
    }

    public SmtpRcptToAction Action
    {
        get {return this.action;}
        // The value indexes rcptToResponses and so picks the reply line; only AddressOk and
        // Forward keep the recipient.
        set {this.action = value;}
    }
}

public class SmtpMessageReceivedEventArgs: SmtpConnectionEventArgs
{
    private string mailFrom;
    private string recipient;
    private bool isFinalDelivery;
    private DataStringCollection message;
    private SmtpMailDataAction action;
    
    public SmtpMessageReceivedEventArgs(SmtpCommandConnection connection, string mailFrom, string recipient,
        bool isFinalDelivery, DataStringCollection message, SmtpMailDataAction action): base (connection)
    {
        this.mailFrom = mailFrom;
        this.recipient = recipient;
        this.isFinalDelivery = isFinalDelivery;
        this.message = message;
        this.action = action;
    }

    public string MailFrom
    {
        get {return this.mailFrom;}
    }

    public string Recipient
    {
        get {return this.recipient;}
    }

    /// <summary>
    /// True when the recipient matches the Email of an account in UserAccounts.
    /// </summary>
    public bool IsFinalDelivery
    {
        get {return this.isFinalDelivery;}
    }

    public DataStringCollection Message
    {
        get {return this.message;}
    }

    public SmtpMailDataAction Action
    {
        get {return this.action;}
        // Starts as Ok; the first non-Ok value across the recipients picks the DATA reply.
        set {this.action = value;}
    }
}

//
// SMTP server command connection

public class SmtpCommandConnection: CommandConnection
{
    /// <summary>
    /// ChangeState sets the state and raises StateChanged; InitParams resets it to Connect without
    /// the event.
    /// </summary>
    internal SmtpConnectionState connectionState;
    internal string hostName;
    internal string userName;
    internal bool isEHLO;
    internal bool isAuthorized;
    /// <summary>
    /// Holds the challenge sent in the AUTH CRAM-MD5 reply until HandleCramMD5 checks the answer
    /// against it.
    /// </summary>
    internal string cramMD5Key;
    internal string mailFrom;
    /// <summary>
    /// SSPI context for the NTLM exchange, owned by the connection; replace it only through
    /// AssignNtlm so the previous one is disposed.
    /// </summary>
    internal NtAuthServerSspi ntlmAuth;
    private StringCollectionEx rcptToList;
    
    /// <summary>
    /// Ends the mail transaction only: sender and recipients go, but greeting, login and state
    /// stay; callers change the state themselves.
    /// </summary>
    internal void Reset()
    {
        this.mailFrom = string.Empty;
        this.rcptToList.Clear();
    }

    internal void AssignNtlm(NtAuthServerSspi ntlmAuth)
    {
        if (this.ntlmAuth != null)
        {
            this.ntlmAuth.Dispose();
        }
        this.ntlmAuth = ntlmAuth;
    }
    
    /// <summary>
    /// Returns to the fresh-connection state with no login and state Connect, as STARTTLS needs;
    /// hostName and isEHLO are left as they were.
    /// </summary>
    internal void InitParams()
    {
        this.isAuthorized = false;
        this.userName = string.Empty;
        this.cramMD5Key = string.Empty;
        this.connectionState = SmtpConnectionState.Connect;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Passing null disposes the current SSPI context.
            AssignNtlm(null);
        }
        base.Dispose(disposing);
    }
    
    public SmtpCommandConnection()
    {
        this.rcptToList = new StringCollectionEx();
        this.hostName = string.Empty;
        InitParams();
    }
    
    public SmtpConnectionState ConnectionState
    {
        get {return this.connectionState;}
    }

    public string UserName
    {
        get {return this.userName;}
    }

    public string HostName
    {
        get {return this.hostName;}
    }

    public bool IsEHLO
    {
        get {return this.isEHLO;}
    }

    public bool IsAuthorized
    {
        get {return this.isAuthorized;}
    }

    public string MailFrom
    {
        get {return this.mailFrom;}
    }

    public StringCollectionEx RcptToList
    {
        get {return this.rcptToList;}
    }
}

//
// SMTP server command info
//

public class SmtpCommandInfo: TcpCommandInfo
{
    private SmtpCommandHandler handler;

    public SmtpCommandInfo(string name, SmtpCommandHandler handler): base(name)
    {
        this.handler = handler;
    }

    public override void Execute(CommandConnection connection, TcpCommandParams parameters)
    {
        // The cast holds because CreateDefaultConnection makes each connection an
        // SmtpCommandConnection; Name is passed as the command so replies and errors name it.
        this.handler((SmtpCommandConnection)connection, Name, parameters);
    }
}

//
// SMTP server
//

/// <summary>
/// SMTP server component. It accepts mail for the addresses of UserAccounts and, from clients that
/// have logged in, for any other address, and hands each message to MessageReceived once for every
/// recipient.
/// </summary>
[
ToolboxBitmap(typeof(SmtpServer), "SmtpServer.bmp")
]
public class SmtpServer: TcpCommandServer
{
    // RCPT TO replies in the order of SmtpRcptToAction: {0} is the recipient, {1} the forward address.
    private static readonly string[] rcptToResponses = {
        "250 <{0}> Recipient ok",
        "550 <{0}> Relaying denied",
        "553 <{0}> Mailbox name not allowed",
        "251 User not local; will forward to <{1}>",
        "551 User not local; please try <{1}>",
        "452 Too many recipients",
        "550 <{0}> Mailbox disabled" };

    // DATA replies in the order of SmtpMailDataAction.
    private static readonly string[] mailDataResponses = {
        "250 Message accepted for delivery",
        "552 Mailbox full",
        "452 Insufficient system storage",
        "451 Local error in processing",
        "554 Transaction failed" };

    /// <summary>
    /// Logins for AUTH and, by Email, the mailboxes that count as local in RCPT and DATA.
    /// </summary>
    private MailUserAccountList userAccounts;
    private ServerSaslFlags saslFlags;
    private string hostName;

    /// <summary>
    /// Keys into the inherited Events list, one per public event.
    /// </summary>
    private static readonly object authenticate = new object();
    private static readonly object stateChanged = new object();
    private static readonly object mailFrom = new object();
    private static readonly object recipientTo = new object();
    private static readonly object messageReceived = new object();

    // command handlers

    private void HandleNullCommand(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        // Reached through GetNullCommand for any word not registered in GetCommands.
        RaiseSmtpError(command, 500, "Command unrecognized");
    }

    private void HandleHELO(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        InternalHandleHelo(connection, command, parameters, false);
    }

    private void HandleEHLO(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        InternalHandleHelo(connection, command, parameters, true);
    }

    private void HandleAUTH(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        // AUTH is allowed only in state Helo: after a greeting and outside a mail transaction.
        CheckTlsMode(connection, command);
        CheckConnectionState(connection, command, SmtpConnectionState.Helo, SmtpConnectionState.Helo);
        if(connection.isAuthorized)
        {
            RaiseSmtpError(command, 503, "Already authenticated");
        }

        // The mechanism is the first word; an initial response may follow it (RFC 4954, 4).
        string[] words = parameters.Parameters.Trim().Split(new char[] { ' ' }, 2);
        // Example: "login dXNlcg==" splits into "login" and "dXNlcg==", and the mechanism is
        // uppercased to LOGIN. A known mechanism whose flag is off in SaslFlags falls through to
        // 504 like an unknown one.
        string authType = words[0].ToUpper(CultureInfo.InvariantCulture);
        if(authType == "LOGIN" && 0 != (SaslFlags & ServerSaslFlags.UseLogin))
        {
            // An initial response is the user name, so the password is asked for next.
            if(words.Length > 1)
            {
                HandleLoginUser(connection, command, new TcpCommandParams(command, words[1]));
                return;
            }
            // The follow-up handler is installed before the 334 prompt goes out, so it is in place
            // by the time the client answers; the prompt is base64 as SASL requires.
            AcceptLines(connection, new SmtpCommandInfo(command, new SmtpCommandHandler(HandleLoginUser)));
            SendResponse(connection, command, "334 " + Encoder.EncodeToString("Username:", EncodeMethod.Base64));
        }
        else if(authType == "CRAM-MD5" && 0 != (SaslFlags & ServerSaslFlags.UseCramMD5))
        {
            // The challenge is kept on the connection because HandleCramMD5 needs the same value
            // to check the client's digest.
            connection.cramMD5Key = GenCramMD5Key();
            AcceptLines(connection, new SmtpCommandInfo(command, new SmtpCommandHandler(HandleCramMD5)));
            SendResponse(connection, command, "334 " + Encoder.EncodeToString(connection.cramMD5Key, EncodeMethod.Base64));
        }
        else if(authType == "NTLM" && 0 != (SaslFlags & ServerSaslFlags.UseNTLM))
        {
            // A fresh SSPI context replaces any left from an earlier attempt; the empty 334 asks
            // the client for its first NTLM message.
            connection.AssignNtlm(new NtAuthServerSspi());
            AcceptLines(connection, new SmtpCommandInfo(command, new SmtpCommandHandler(HandleNtlm)));
            SendResponse(connection, command, "334 ");
        }
        else
        {
            RaiseSmtpError(command, 504, "Unrecognized authentication type");
        }
    }

    private void HandleSTARTTLS(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        // Refused when TLS is not in an explicit mode or the connection already runs TLS.
        if(!IsStartTlsAllowed(connection))
        {
            RaiseSmtpError(command, 454, "TLS not available");
        }
        // The 220 goes out in clear before the handshake, and InitParams then drops any login and
        // resets the state to Connect, so the client must greet again over TLS.
        SendResponse(connection, command, "220 Ready to start TLS");
        connection.InitParams();

        StartTls(connection);
    }

    private void HandleMAIL(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        CheckTlsMode(connection, command);
        // Only in state Helo, so a second MAIL inside a transaction gets 503 until RSET or the end
        // of DATA.
        CheckConnectionState(connection, command, SmtpConnectionState.Helo, SmtpConnectionState.Helo);
        // Unlike RCPT, an empty address is accepted here, so the null sender "<>" passes as an
        // empty string.
        string address = GetPathAddress(command, parameters, "FROM:");

        SmtpMailFromEventArgs execArgs = new SmtpMailFromEventArgs(connection, address, SmtpMailFromAction.Accept);
        OnMailFrom(execArgs);
        if(execArgs.Action == SmtpMailFromAction.Reject)
        {
            RaiseSmtpError(command, 550, "<" + address + "> Sender rejected");
        }

        connection.mailFrom = address;
        // The sender is stored on the connection for DATA, which hands it to MessageReceived.
        ChangeState(connection, SmtpConnectionState.Mail);
        SendResponse(connection, command, "250 <" + address + "> Sender ok");
    }

    private void HandleRCPT(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        CheckTlsMode(connection, command);
        // Allowed after MAIL and after earlier RCPTs, which lets one transaction collect several
        // recipients.
        CheckConnectionState(connection, command, SmtpConnectionState.Mail, SmtpConnectionState.Rcpt);
        string address = GetPathAddress(command, parameters, "TO:");
        if(StringUtils.IsEmpty(address))
        {
            RaiseSyntaxError(command, "TO:");
        }

        //  local mailboxes take mail from anyone, other addresses are relayed for logged in clients only
        SmtpRcptToAction action = SmtpRcptToAction.RelayDenied;
        if(connection.isAuthorized || UserAccounts.AccountByEmail(address) != null)
        {
            action = SmtpRcptToAction.AddressOk;
        }
        // The event starts with the default decision and an empty ForwardTo; a handler can change
        // either.
        SmtpRecipientToEventArgs execArgs = new SmtpRecipientToEventArgs(connection, address, String.Empty, action);
        OnRecipientTo(execArgs);

        // Any other action only shapes the reply: the recipient is not stored and the state does
        // not move, so the client can go on naming other recipients.
        if(execArgs.Action == SmtpRcptToAction.AddressOk || execArgs.Action == SmtpRcptToAction.Forward)
        {
            connection.RcptToList.Add(execArgs.Action == SmtpRcptToAction.Forward ? execArgs.ForwardTo : address);
            ChangeState(connection, SmtpConnectionState.Rcpt);
        }
        SendResponse(connection, command, String.Format(rcptToResponses[(int)execArgs.Action], address, execArgs.ForwardTo));
    }

    private void HandleDATA(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        CheckTlsMode(connection, command);
        // Only in state Rcpt, so at least one recipient must have been accepted.
        CheckConnectionState(connection, command, SmtpConnectionState.Rcpt, SmtpConnectionState.Rcpt);

        ChangeState(connection, SmtpConnectionState.Data);
        // The whole body, up to the lone-dot line, reaches HandleDataDone in one call.
        AcceptMultipleLines(connection, new SmtpCommandInfo(command, new SmtpCommandHandler(HandleDataDone)));
        SendResponse(connection, command, "354 Start mail input; end with <CRLF>.<CRLF>");
    }

    private void HandleRSET(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        connection.Reset();
        // A client that has not greeted stays in Connect; any later state drops back to Helo.
        if(connection.ConnectionState > SmtpConnectionState.Helo)
        {
            ChangeState(connection, SmtpConnectionState.Helo);
        }
        SendResponse(connection, command, "250 OK");
    }

    private void HandleNOOP(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        SendResponse(connection, command, "250 OK");
    }

    private void HandleQUIT(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        try
        {
            SendResponseAndClose(connection, command, "221 " + GetHostName() + " closing connection");
        }
        catch(SocketError)
        {
            //  if connection was closed already
            //  ignore error
        }
    }

    // other command handlers

    private void HandleDataDone(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        SmtpMailDataAction result = SmtpMailDataAction.Ok;
        try
        {
            //  the reply tells the first failure; every recipient still gets the message
            foreach(string recipient in connection.RcptToList)
            {
                SmtpMessageReceivedEventArgs execArgs = new SmtpMessageReceivedEventArgs(connection, connection.mailFrom, recipient,
                    UserAccounts.AccountByEmail(recipient) != null, parameters.RawData, SmtpMailDataAction.Ok);
                OnMessageReceived(execArgs);
                // Example: with three recipients answered Ok, MailboxFull and LocalError, result
                // stays MailboxFull and the reply is "552 Mailbox full".
                if(result == SmtpMailDataAction.Ok)
                {
                    result = execArgs.Action;
                }
            }
        }
        finally
        {
            // The finally block ends the transaction and restores command parsing even when a
            // handler throws; the exception then leaves before the DATA reply is sent.
            connection.Reset();
            ChangeState(connection, SmtpConnectionState.Helo);
            AcceptCommands(connection);
        }
        // The action indexes mailDataResponses, so each SmtpMailDataAction value needs its line in
        // that array.
        SendResponse(connection, command, mailDataResponses[(int)result]);
    }

    private void HandleLoginUser(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        try
        {
            // The decoded user name is stored now and read by DoAuthenticate in the password step.
            connection.userName = GetAuthData(command, parameters);
            AcceptLines(connection, new SmtpCommandInfo(command, new SmtpCommandHandler(HandleLoginPassword)));
            SendResponse(connection, command, "334 " + Encoder.EncodeToString("Password:", EncodeMethod.Base64));
        }
        catch
        {
            // On any failure, including a 501 from a bad answer, command parsing is restored
            // before rethrowing, so the connection does not keep waiting for AUTH data.
            AcceptCommands(connection);
            throw;
        }
    }

    private void HandleLoginPassword(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        try
        {
            string password = GetAuthData(command, parameters);
            SmtpAuthenticateEventArgs execArgs = DoAuthenticate(connection);
            // When a handler took over, its IsAuthorized stands; unhandled with no matching
            // account leaves it false, which ends in 535.
            if(!execArgs.Handled && execArgs.Account != null)
            {
                execArgs.IsAuthorized = execArgs.Account.Authenticate(password);
            }
            CompleteAuth(connection, command, execArgs.IsAuthorized);
        }
        catch
        {
            AcceptCommands(connection);
            throw;
        }
    }

    private void HandleCramMD5(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        try
        {
            // The decoded answer must be the user name and the digest separated by a space; any
            // other word count aborts with 501.
            string[] words = StringUtils.ExtractWords(GetAuthData(command, parameters), new char[] { ' ' });
            if(words.Length != 2)
            {
                RaiseAuthAbort(command);
            }

            connection.userName = words[0];
            SmtpAuthenticateEventArgs execArgs = DoAuthenticate(connection);
            if(!execArgs.Handled && execArgs.Account != null)
            {
                // The digest must equal, as an exact case-sensitive string, CryptHash.HMAC_MD5 of
                // the stored challenge and the account password.
                execArgs.IsAuthorized = (CryptHash.HMAC_MD5(connection.cramMD5Key, execArgs.Account.Password) == words[1]);
            }
            CompleteAuth(connection, command, execArgs.IsAuthorized);
        }
        catch
        {
            AcceptCommands(connection);
            throw;
        }
    }

    private void HandleNtlm(SmtpCommandConnection connection, string command, TcpCommandParams parameters)
    {
        try
        {
            // A lone "*" cancels the exchange.
            if(parameters.Parameters.Trim() == "*")
            {
                RaiseAuthAbort(command);
            }

            Stream stream = new MemoryStream();
            try
            {
                Encoder.Decode(parameters.Parameters, stream, EncodeMethod.Base64);
                stream.Position = 0;
                // On true the login is finished here; on false the stream's contents go back to
                // the client as the next 334 challenge.
                if(connection.ntlmAuth.GenChallenge("NTLM", stream))
                {
                    bool isAuthorized;
                    // Impersonation lets the client's Windows account name be read, and RevertUser
                    // in finally undoes it even if an Authenticate handler throws.
                    connection.ntlmAuth.ImpersonateUser();
                    try
                    {
                        connection.userName = WindowsIdentity.GetCurrent().Name;
                        SmtpAuthenticateEventArgs execArgs = DoAuthenticate(connection);
                        //  authorized anyway unless a handler decides
                        isAuthorized = !execArgs.Handled || execArgs.IsAuthorized;
                    }
                    finally
                    {
                        connection.ntlmAuth.RevertUser();
                    }
                    CompleteAuth(connection, command, isAuthorized);
                    return;
                }

                SendResponse(connection, command, "334 " + Encoder.EncodeToString(stream, EncodeMethod.Base64));
            }
            catch(EncoderError)
            {
                // Bad base64 or an SSPI failure ends the exchange with 501; the stream is closed
                // either way.
                RaiseAuthAbort(command);
            }
            catch(SspiError)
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
            // Same recovery as in HandleLoginUser: command parsing is restored before the error
            // propagates.
            AcceptCommands(connection);
            throw;
        }
    }

    // helper functions

    private void InternalHandleHelo(SmtpCommandConnection connection, string command, TcpCommandParams parameters, bool isEHLO)
    {
        // HELO and EHLO skip the TLS and state checks, so a client may greet again at any time;
        // doing so drops the current transaction.
        string clientHost = parameters.Parameters.Trim();
        if(StringUtils.IsEmpty(clientHost))
        {
            RaiseSmtpError(command, 501, "Syntax: " + command + " hostname");
        }

        connection.hostName = clientHost;
        connection.isEHLO = isEHLO;
        connection.Reset();
        ChangeState(connection, SmtpConnectionState.Helo);

        StringCollectionEx list = new StringCollectionEx();
        list.Add(GetHostName() + " Hello " + clientHost);
        if(isEHLO)
        {
            GetExtensions(connection, list);
        }
        // Every line but the last uses "250-" to tell the client more follow. Example: EHLO from
        // "client" with all SASL flags and explicit TLS gives "250-host Hello client", "250-AUTH
        // LOGIN CRAM-MD5 NTLM", "250 STARTTLS"; HELO gives just "250 host Hello client".
        for(int i = 0; i < list.Count; i++)
        {
            SendResponse(connection, command, (i < list.Count - 1 ? "250-" : "250 ") + list[i]);
        }
    }

    private void GetExtensions(SmtpCommandConnection connection, StringCollectionEx list)
    {
        // Mechanisms are listed in the order LOGIN, CRAM-MD5, NTLM; with no flag set the AUTH line
        // is left out.
        string auth = String.Empty;
        if((SaslFlags & ServerSaslFlags.UseLogin) > 0)
        {
            auth += " LOGIN";
        }
        if((SaslFlags & ServerSaslFlags.UseCramMD5) > 0)
        {
            auth += " CRAM-MD5";
        }
        if((SaslFlags & ServerSaslFlags.UseNTLM) > 0)
        {
            auth += " NTLM";
        }
        if(StringUtils.IsNotEmpty(auth))
        {
            list.Add("AUTH" + auth);
        }
        // STARTTLS is advertised only when HandleSTARTTLS would accept it.
        if(IsStartTlsAllowed(connection))
        {
            list.Add("STARTTLS");
        }
    }

    private bool IsStartTlsAllowed(SmtpCommandConnection connection)
    {
        return (UseTls == ServerTlsMode.ExplicitAllow || UseTls == ServerTlsMode.ExplicitRequire) && !connection.IsTls;
    }

    /// <summary>
    /// Returns the address of a "FROM:&lt;address&gt;" or "TO:&lt;address&gt;" path, with or
    /// without the angle brackets; parameters after the path are ignored.
    /// </summary>
    private string GetPathAddress(string command, TcpCommandParams parameters, string prefix)
    {
        string path = parameters.Parameters.Trim();
        if(!path.ToUpper(CultureInfo.InvariantCulture).StartsWith(prefix))
        {
            RaiseSyntaxError(command, prefix);
        }

        path = path.Substring(prefix.Length).Trim() + " ";
        if(path[0] == '<' && path.IndexOf('>') > 0)
        {
            return path.Substring(1, path.IndexOf('>') - 1);
        }
        return path.Substring(0, path.IndexOf(' '));
    }

    private string GetAuthData(string command, TcpCommandParams parameters)
    {
        string authData = String.Empty;
        try
        {
            // A lone "*" is the client cancelling the exchange; bad base64 also ends it with 501.
            if(parameters.Parameters.Trim() == "*")
            {
                RaiseAuthAbort(command);
            }
            authData = Encoder.Decode(parameters.Parameters, EncodeMethod.Base64);
        }
        catch(EncoderError)
        {
            RaiseAuthAbort(command);
        }

        return authData;
    }

    private SmtpAuthenticateEventArgs DoAuthenticate(SmtpCommandConnection connection)
    {
        // The event arrives pre-filled with the account found by user name (or null) and not yet
        // authorized.
        SmtpAuthenticateEventArgs execArgs = new SmtpAuthenticateEventArgs(connection, UserAccounts.AccountByUserName(connection.userName), connection.userName);
        OnAuthenticate(execArgs);
        return execArgs;
    }

    private void CompleteAuth(SmtpCommandConnection connection, string command, bool isAuthorized)
    {
        // An optional Guard gets the last word and may turn either outcome around, given the user,
        // the result, the peer address and the port.
        if(Guard != null)
        {
            isAuthorized = Guard.Login(connection.userName, isAuthorized, connection.PeerIP, Port);
        }
        if(!isAuthorized)
        {
            // The 535 error reaches the caller's catch block, which restores command parsing.
            RaiseSmtpError(command, 535, "Authentication failed");
        }

        // The flag stays set for the connection until STARTTLS resets it; RCPT reads it to allow
        // relaying and AUTH to refuse a second login.
        connection.isAuthorized = true;
        AcceptCommands(connection);
        SendResponse(connection, command, "235 Authentication successful");
    }

    private void CheckTlsMode(SmtpCommandConnection connection, string command)
    {
        // In ExplicitRequire mode, mail commands are refused with 530 until STARTTLS has upgraded
        // the connection.
        if(UseTls == ServerTlsMode.ExplicitRequire && !connection.IsTls)
        {
            RaiseSmtpError(command, 530, "Must issue a STARTTLS command first");
        }
    }

    /// <summary>
    /// The states follow the order of a mail transaction, so the allowed ones are given as a range.
    /// </summary>
    private void CheckConnectionState(SmtpCommandConnection connection, string command, SmtpConnectionState first, SmtpConnectionState last)
    {
        // Example: RCPT passes Mail to Rcpt, so it works after MAIL or another RCPT but gets 503
        // in Helo or Data.
        if(connection.ConnectionState < first || connection.ConnectionState > last)
        {
            RaiseSmtpError(command, 503, "Bad sequence of commands");
        }
    }

    private string GetHostName()
    {
        if(StringUtils.IsEmpty(HostName))
        {
            // An empty HostName falls back to the machine's name from System.Net.Dns.
            return System.Net.Dns.GetHostName();
        }

        return HostName;
    }

    private void ChangeState(SmtpCommandConnection connection, SmtpConnectionState newState)
    {
        // StateChanged fires only on a real change, so repeated RCPTs in state Rcpt raise it once.
        if(connection.ConnectionState != newState)
        {
            connection.connectionState = newState;
            OnStateChanged(new SmtpConnectionEventArgs(connection));
        }
    }

    // error handling

    private void RaiseSmtpError(string command, int code, string message)
    {
        // The message starts with the code, such as "503 Bad sequence of commands", and the
        // calling handler stops at this throw.
        throw new SmtpServerError(command, code + " " + message, code);
    }

    private void RaiseSyntaxError(string command, string prefix)
    {
        RaiseSmtpError(command, 501, "Syntax: " + command + " " + prefix + "<address>");
    }

    private void RaiseAuthAbort(string command)
    {
        RaiseSmtpError(command, 501, "Authentication aborted");
    }

    // default settings

    /// <summary>
    /// Assigns default settings.
    /// </summary>
    protected void Init()
    {
        userAccounts = new MailUserAccountList();
        // Logins and mailbox addresses are matched ignoring case.
        userAccounts.CaseInsensitive = true;
        Port = MailUtils.DefaultSmtpPort;
        ServerName = "Contoso Mail SMTP service";
        // All three SASL mechanisms are offered by default, matching the DefaultValue of
        // SaslFlags.
        saslFlags = ServerSaslFlags.UseLogin | ServerSaslFlags.UseCramMD5 | ServerSaslFlags.UseNTLM;
        hostName = String.Empty;
    }

    /// <summary>
    /// Sends the greeting to connected client.
    /// </summary>
    protected internal override void OnConnectionAccepted(ConnectionEventArgs e)
    {
        base.OnConnectionAccepted(e);

        // The greeting follows the base handling and answers no command, hence the empty command
        // name.
        SendResponse((SmtpCommandConnection)e.Connection, String.Empty, "220 " + GetHostName() + " ESMTP " + ServerName);
    }

    /// <summary>
    /// Handles all unhandled exceptions within TCP server commands processing
    /// and sends response about it.
    /// </summary>
    protected override void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, System.Exception ex)
    {
        SendResponse(connection, parameters.Command, "451 " + ex.Message.Trim());
    }

    /// <summary>
    /// Creates client connection object.
    /// </summary>
    protected override UserConnection CreateDefaultConnection()
    {
        // SmtpCommandInfo.Execute casts each connection to SmtpCommandConnection, so this must
        // return that type.
        return new SmtpCommandConnection();
    }

    /// <summary>
    /// Allows to configure the list of commands that TCP server can handle.
    /// </summary>
    protected override void GetCommands()
    {
        // Each command word is bound to its handler; words not listed here go to GetNullCommand.
        Commands.Add(new SmtpCommandInfo("HELO", new SmtpCommandHandler(HandleHELO)));
        Commands.Add(new SmtpCommandInfo("EHLO", new SmtpCommandHandler(HandleEHLO)));
        Commands.Add(new SmtpCommandInfo("AUTH", new SmtpCommandHandler(HandleAUTH)));
        Commands.Add(new SmtpCommandInfo("STARTTLS", new SmtpCommandHandler(HandleSTARTTLS)));
        Commands.Add(new SmtpCommandInfo("MAIL", new SmtpCommandHandler(HandleMAIL)));
        Commands.Add(new SmtpCommandInfo("RCPT", new SmtpCommandHandler(HandleRCPT)));
        Commands.Add(new SmtpCommandInfo("DATA", new SmtpCommandHandler(HandleDATA)));
        Commands.Add(new SmtpCommandInfo("RSET", new SmtpCommandHandler(HandleRSET)));
        Commands.Add(new SmtpCommandInfo("NOOP", new SmtpCommandHandler(HandleNOOP)));
        Commands.Add(new SmtpCommandInfo("QUIT", new SmtpCommandHandler(HandleQUIT)));
    }

    /// <summary>
    /// Creates information about unhandled command.
    /// </summary>
    protected override TcpCommandInfo GetNullCommand(TcpCommandParams parameters)
    {
        // The unknown word is kept as the command name so the 500 error names it.
        return new SmtpCommandInfo(parameters.Command, new SmtpCommandHandler(HandleNullCommand));
    }

    /// <summary>
    /// Generates authentication key for CRAM-MD5 authentication.
    /// </summary>
    /// <returns>The key.</returns>
    protected virtual string GenCramMD5Key()
    {
        // The key is built by MailUtils from the host name; HandleCramMD5 checks against whatever
        // value this returned, so an override changes the challenge and its check together.
        return MailUtils.GenerateCramMD5Key(GetHostName());
    }

    /// <summary>
    /// Raises Authenticate event.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected virtual void OnAuthenticate(SmtpAuthenticateEventArgs e)
    {
        // The handler is looked up by key on each raise, so handlers added or removed at run time
        // apply from the next raise on.
        SmtpAuthenticateEventHandler handler = (SmtpAuthenticateEventHandler)Events[SmtpServer.authenticate];
        if(handler != null)
        {
            handler(this, e);
        }
    }

    /// <summary>
    /// Raises StateChanged event.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected virtual void OnStateChanged(SmtpConnectionEventArgs e)
    {
        SmtpConnectionEventHandler handler = (SmtpConnectionEventHandler)Events[SmtpServer.stateChanged];
        if(handler != null)
        {
            handler(this, e);
        }
    }

    /// <summary>
    /// Raises MailFrom event.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected virtual void OnMailFrom(SmtpMailFromEventArgs e)
    {
        SmtpMailFromEventHandler handler = (SmtpMailFromEventHandler)Events[SmtpServer.mailFrom];
        if(handler != null)
        {
            handler(this, e);
        }
    }

    /// <summary>
    /// Raises RecipientTo event.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected virtual void OnRecipientTo(SmtpRecipientToEventArgs e)
    {
        SmtpRecipientToEventHandler handler = (SmtpRecipientToEventHandler)Events[SmtpServer.recipientTo];
        if(handler != null)
        {
            handler(this, e);
        }
    }

    /// <summary>
    /// Raises MessageReceived event.
    /// </summary>
    /// <param name="e">Event arguments.</param>
    protected virtual void OnMessageReceived(SmtpMessageReceivedEventArgs e)
    {
        SmtpMessageReceivedEventHandler handler = (SmtpMessageReceivedEventHandler)Events[SmtpServer.messageReceived];
        if(handler != null)
        {
            handler(this, e);
        }
    }

    /// <summary>
    /// Initializes a new instance of the SMTP server component with default settings.
    /// </summary>
    /// <remarks>
    /// <p>The UserAccounts list is empty by default, so every login fails and no address is
    /// local until accounts are added. Mail for an account's Email is accepted from anyone;
    /// mail for other addresses only from clients that have logged in.</p>
    /// <code>
    /// SmtpServer smtpServer = new SmtpServer();
    /// smtpServer.UserAccounts.Add(new MailUserAccountItem("user1", "pwd1", "User One", "user1@example.com"));
    /// SmtpFileHandler handler = new SmtpFileHandler();
    /// handler.MailBoxDir = @"C:\MailBoxes";
    /// handler.Server = smtpServer;
    /// smtpServer.Start();
    /// </code>
    /// </remarks>
    public SmtpServer() : base()
    {
        Init();
    }

    /// <summary>
    /// Gets or sets the SASL methods that AUTH offers.
    /// </summary>
    [DefaultValue(ServerSaslFlags.UseLogin | ServerSaslFlags.UseCramMD5 | ServerSaslFlags.UseNTLM)]
    public ServerSaslFlags SaslFlags
    {
        get { return saslFlags; }
        // Changing it affects both the AUTH line of the EHLO reply and which mechanisms AUTH
        // accepts.
        set { saslFlags = value; }
    }

    /// <summary>
    /// Gets the SMTP user accounts: the logins and the local mailbox addresses.
    /// </summary>
    [
    DesignerSerializationVisibility(DesignerSerializationVisibility.Content)
    ]
    public MailUserAccountList UserAccounts
    {
        // The list reference cannot be replaced; accounts are added to it directly.
        get { return userAccounts; }
    }

    /// <summary>
    /// Gets or sets the host name which is used in replies and as one of components in CRAM-MD5
    /// authentication method. If the property is set to empty string, Dns.GetHostName function
    /// is used to get the host name.
    /// </summary>
    [DefaultValue("")]
    public string HostName
    {
        get { return hostName; }
        set { hostName = value; }
    }

    /// <summary>
    /// Occurs when client requests to authenticate through AUTH command.
    /// </summary>
    public event SmtpAuthenticateEventHandler Authenticate
    {
        add
        {
            Events.AddHandler(authenticate, value);
        }
        remove
        {
            Events.RemoveHandler(authenticate, value);
        }
    }

    /// <summary>
    /// Occurs when connection state is changed.
    /// </summary>
    public event SmtpConnectionEventHandler StateChanged
    {
        add
        {
            Events.AddHandler(stateChanged, value);
        }
        remove
        {
            Events.RemoveHandler(stateChanged, value);
        }
    }

    /// <summary>
    /// Occurs when client names the sender through MAIL FROM command.
    /// </summary>
    public event SmtpMailFromEventHandler MailFrom
    {
        add
        {
            Events.AddHandler(mailFrom, value);
        }
        remove
        {
            Events.RemoveHandler(mailFrom, value);
        }
    }

    /// <summary>
    /// Occurs when client names a recipient through RCPT TO command.
    /// </summary>
    public event SmtpRecipientToEventHandler RecipientTo
    {
        add
        {
            Events.AddHandler(recipientTo, value);
        }
        remove
        {
            Events.RemoveHandler(recipientTo, value);
        }
    }

    /// <summary>
    /// Occurs once for every recipient when a message is received.
    /// </summary>
    public event SmtpMessageReceivedEventHandler MessageReceived
    {
        add
        {
            Events.AddHandler(messageReceived, value);
        }
        remove
        {
            Events.RemoveHandler(messageReceived, value);
        }
    }
}

}
