using System;

using Expand.Net.Sspi;

namespace Expand.Net {
/// <summary>
/// A server-side command error. needClose tells the base whether the connection must be closed
/// after the error is reported.
/// </summary>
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
/// Raised to let the application authenticate a user. It starts unauthorized and unhandled, so a
/// login fails unless a handler sets IsAuthorized.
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
        this.account = account;
        this.userName = userName;
        this.isAuthorized = false;
        this.handled = false;
    }

    public MailUserAccountItem Account
    {
        get {return this.account;}
        // A handler may replace the account that the authentication is checked against.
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
        set {this.action = value;}
    }
}

/// <summary>
/// A handler can change Action to accept or reject a recipient. It can also set ForwardTo to name a
/// different destination.
/// </summary>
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
        set {this.forwardTo = value;}
    }

    public SmtpRcptToAction Action
    {
        get {return this.action;}
        set {this.action = value;}
    }
}

/// <summary>
/// Carries one received message for one recipient. A handler sets Action to decide what happens to
/// the data.
/// </summary>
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
        set {this.action = value;}
    }
}

//
// SMTP server command connection

public class SmtpCommandConnection: CommandConnection
{
    internal SmtpConnectionState connectionState;
    internal string hostName;
    internal string userName;
    internal bool isEHLO;
    internal bool isAuthorized;
    internal string cramMD5Key;
    internal string mailFrom;
    internal NtAuthServerSspi ntlmAuth;
    private StringCollectionEx rcptToList;
    
    /// <summary>
    /// Clears only the current envelope (sender and recipients). Login, host name and EHLO state
    /// stay, so further messages can follow on the same connection.
    /// </summary>
    internal void Reset()
    {
        this.mailFrom = string.Empty;
        this.rcptToList.Clear();
    }

    /// <summary>
    /// The connection owns its NTLM context. The previous one is disposed before it is replaced,
    /// and passing null releases it.
    /// </summary>
    internal void AssignNtlm(NtAuthServerSspi ntlmAuth)
    {
        if (this.ntlmAuth != null)
        {
            this.ntlmAuth.Dispose();
        }
        this.ntlmAuth = ntlmAuth;
    }
    
    /// <summary>
    /// Returns the connection to its initial unauthenticated state. hostName and isEHLO are not
    /// touched here.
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
            // Reuses AssignNtlm so the NTLM context is released on the same path as a replacement.
            AssignNtlm(null);
        }
        base.Dispose(disposing);
    }
    
    public SmtpCommandConnection()
    {
        // The recipient list is created before InitParams and is never replaced, so RcptToList is
        // never null.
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

    /// <summary>
    /// The connection must be an SmtpCommandConnection. Any other type makes the cast throw
    /// InvalidCastException.
    /// </summary>
    public override void Execute(CommandConnection connection, TcpCommandParams parameters)
    {
        this.handler((SmtpCommandConnection)connection, Name, parameters);
    }
}

}
