/*
 * Relays one message straight to the mail exchangers of each recipient domain. SendMessage groups
 * the recipients by lowercased domain and resolves each domain's exchangers: an MxResolved handler
 * may supply them, otherwise a DNS MX lookup runs, with an address-record fallback. It then tries
 * the exchangers in order and sends once through the first one that accepts a connection. Each
 * domain gets an SmtpRelayStatus in StatusList, which ResolveMx, ConnectMx and SendMx fill in as
 * they go, while the MxConnected, MessageRelayed and MxDisconnected events report progress. Abort
 * sets a flag checked between steps and closes the current connection.
 */
namespace Expand.Net {
using System;
using System.Collections;

using System.ComponentModel;
using System.Drawing;
using System.Globalization;

//
// SMTP Relay delivery event arguments
//

public class ConnectMxEventArgs: EventArgs
{
    private string domain;
    private string mailServer;
    
    /// <summary>
    /// Used for both MxConnected and MxDisconnected, carrying the same domain and exchanger values
    /// in each.
    /// </summary>
    public ConnectMxEventArgs(string domain, string mailServer)
    {
        this.domain = domain;
        this.mailServer = mailServer;
    }

    public string Domain
    {
        get {return this.domain;}
    }
    
    public string MailServer
    {
        get {return this.mailServer;}
    }
}

public class RelayMessageEventArgs: EventArgs
{
    private string domain;
    private string[] recipients;
    private SmtpRelayStatus relayStatus;
    
    /// <summary>
    /// Recipients holds only the addresses of this domain that SendMx handed to the send call, and
    /// RelayStatus is the same object stored in StatusList, already filled with the outcome.
    /// </summary>
    public RelayMessageEventArgs(string domain, string[] recipients,
        SmtpRelayStatus relayStatus)
    {
        this.domain = domain;
        this.recipients = recipients;
        this.relayStatus = relayStatus;
    }
    
    public string Domain
    {
        get {return this.domain;}
    }
    
    public string[] Recipients
    {
        get {return this.recipients;}
    }

    public SmtpRelayStatus RelayStatus
    {
        get {return this.relayStatus;}
    }
}

//
// SMTP relay status
//

public class SmtpRelayStatus
{
    /// <summary>
    /// These fields are written by SmtpRelay while relaying; isSent becomes true only when the send
    /// call returns without a caught error.
    /// </summary>
    internal bool isSent;
    internal int responseCode;
    internal string responseText;
    internal string mailServer;
    internal string domain;
    /// <summary>
    /// errorCode and errorText are set only when a socket or SSPI error is caught; responseCode and
    /// responseText carry the last server reply seen for the domain.
    /// </summary>
    internal int errorCode;
    internal string errorText;
    
    public string Domain
    {
        get {return this.domain;}
    }

    public string MailServer
    {
        get {return this.mailServer;}
    }

    public int ResponseCode
    {
        get {return this.responseCode;}
    }

    public int ErrorCode
    {
        get {return this.errorCode;}
    }

    public string ErrorText
    {
        get {return this.errorText;}
    }

    public string ResponseText
    {
        get {return this.responseText;}
    }

    public bool IsSent
    {
        get {return this.isSent;}
    }
}

/// <summary>
/// Callers get a read-only view: Clear and Add are protected internal, and SmtpRelay clears the
/// list at the start of each relay and adds one entry per domain.
/// </summary>
public class SmtpRelayStatusList: ICollection
{
    private ArrayList list;
    
    protected internal void Clear()
    {
        this.list.Clear();
    }

    protected internal void Add(SmtpRelayStatus item)
    {
        this.list.Add(item);
    }

    public SmtpRelayStatusList()
    {
        this.list = new ArrayList();
    }

    public SmtpRelayStatus this[int index]
    {
        get {return (SmtpRelayStatus)this.list[index];}
    }

    //
    // IEnumerable implementation
    //
    
    public IEnumerator GetEnumerator()
    {
        return this.list.GetEnumerator();
    }

    //
    // ICollection implementation
    //
    
    public int Count
    {
        get {return this.list.Count;}
    }

    public bool IsSynchronized
    {
        get {return this.list.IsSynchronized;}
    }

    public object SyncRoot
    {
        get {return this.list.SyncRoot;}
    }

    public void CopyTo(Array array, int index)
    {
        this.list.CopyTo(array, index);
    }
}

//
// SMTP relay client
//

[ToolboxBitmap(typeof(SmtpRelay), "SmtpRelay.bmp")]
public class SmtpRelay: Smtp
{
    /// <summary>
    /// Created in the constructor and disposed in Dispose; ResolveMx reads its MailServers right
    /// after each ResolveMX call, so the names come from the latest lookup.
    /// </summary>
    private DnsQuery dns;
    private SmtpRelayStatusList statusList;
    /// <summary>
    /// Set by Abort and reset at the start of SendMessage.
    /// </summary>
    private bool isAborted;
    
    /// <summary>
    /// Keys into the inherited Events list; each event's add, remove and raiser use the same key.
    /// </summary>
    private static readonly object mxConnected    = new object();
    private static readonly object mxDisconnected = new object();
    private static readonly object messageRelayed = new object();
    private static readonly object mxResolved     = new object();
    
    //
    // Method extracts domains from mail addresses
    //
    
    private string[] ExtractDomains(ICollection mailToList)
    {
        StringCollectionEx list = new StringCollectionEx();
        
        foreach (string mail in mailToList)
        {
            string personalName = String.Empty;
            string mailAddress = String.Empty;
            
            MailMessage.GetEmailAddressParts(mail, ref personalName, ref mailAddress);
            
            int indexAt = mailAddress.IndexOf('@');
            if (indexAt >= 0)
            {
                mailAddress = mailAddress.Remove(0, indexAt + 1);
            }

            mailAddress = mailAddress.ToLower(CultureInfo.InvariantCulture);
            // Duplicates are dropped with a linear IndexOf, so the result keeps first-seen order.
            if (list.IndexOf(mailAddress) < 0)
            {
                list.Add(mailAddress);
            }
        }
        return list.ToArray();
    }

    //
    // Method resolves MX for specified domain
    //
    
    private string[] ResolveMx(string domain, SmtpRelayStatus status)
    {
        try
        {
            // The domain is recorded first so the status names it even when resolution fails.
            status.domain = domain;
            // A handler that sets Handled supplies MxList itself and DNS is not queried at all.
            ResolveMxEventArgs e = new ResolveMxEventArgs(domain, null, false);
            OnMxResolved(e);
            if (e.Handled)
            {
                return e.MxList;
            }
            
            dns.ResolveMX(domain);
        
            StringCollectionEx list = new StringCollectionEx();
            foreach (MailServerInfo server in this.dns.MailServers)
            {
                list.Add(server.Name);
            }

            // With no MX records the domain's own address is the single target; if that also fails
            // the array is empty and SendMessage tries no server for this domain.
            if (list.Count == 0)
            {
                HostInfo host = this.dns.ResolveIP(domain);
                if (host != null)
                {
                    list.Add(host.IPAddress);
                }
            }
            return list.ToArray();
        }
        catch (SocketError exception)
        {
            // A DNS socket failure is recorded and yields no servers, leaving IsSent false for
            // this domain.
            status.errorCode = exception.ErrorCode;
            status.errorText = exception.Message;
            return new string[0];
        }
    }
    
    //
    // Method connects to MXs
    //

    private bool ConnectMx(string domain, string mxServer, SmtpRelayStatus status)
    {
        // Server is set before Open so Open connects to this exchanger; the status keeps the last
        // exchanger tried.
        status.mailServer = mxServer;
        this.Server = mxServer;
        try
        {
            Open();
            OnMxConnected(new ConnectMxEventArgs(domain, mxServer));
        }
        catch (Expand.Net.Sspi.SspiError exception)
        {
            status.errorCode = exception.ErrorCode;
            status.errorText = exception.Message;
            status.responseCode = LastResponseCode;
            status.responseText = Response.ToString().Trim();
            Close();
        }
        catch (SocketError exception)
        {
            status.errorCode = exception.ErrorCode;
            status.errorText = exception.Message;
            status.responseCode = LastResponseCode;
            status.responseText = Response.ToString().Trim();
            Close();
        }
        return Active;
    }
    
    //
    // Method disconnects from MXs
    //
    
    private void DisconnectMx(string domain, string mxServer)
    {
        // The event follows Close, so handlers see the connection already shut.
        Close();
        OnMxDisconnected(new ConnectMxEventArgs(domain, mxServer));
    }
    
    //
    // Method sends message for all mail addresses with specified domain to a MX
    //
    
    private void SendMx(string domain, DataStringCollection mailData, string mailFrom,
        ICollection mailToList, SmtpRelayStatus status)
    {
        StringCollectionEx recipientList = new StringCollectionEx();
        foreach (string mailTo in mailToList)
        {
            // Only recipients whose domain, taken as ExtractDomains takes it, is this domain go to
            // this exchanger.
            if (ExtractDomains(new string[] { mailTo })[0] == domain)
            {
                recipientList.Add(mailTo);
            }
        }
        
        try
        {
            // base.SendMessage is the plain Smtp send over the open connection; calling this
            // class's override here would start the whole relay over.
            base.SendMessage(mailData, mailFrom, recipientList);
            status.isSent = true;
        }
        catch (Expand.Net.Sspi.SspiError exception)
        {
            status.errorCode = exception.ErrorCode;
            status.errorText = exception.Message;
        }
        catch (SocketError exception)
        {
            status.errorCode = exception.ErrorCode;
            status.errorText = exception.Message;
        }
        // The reply is captured whether or not the send failed, and MessageRelayed fires in both
        // cases, so handlers see every attempt.
        status.responseCode = LastResponseCode;
        status.responseText = Response.ToString().Trim();
        OnMessageRelayed(new RelayMessageEventArgs(domain, recipientList.ToArray(), status));
    }
    
    protected override void SendMessage(DataStringCollection data, string mailFrom,
        ICollection recipients)
    {
        // Each call starts fresh: the abort flag and earlier statuses are cleared, and Close drops
        // any connection left from earlier use before exchangers are contacted.
        this.isAborted = false;
        this.statusList.Clear();
        
        Close();
        foreach (string domain in ExtractDomains(recipients))
        {
            // An abort returns at once, leaving later domains without status entries.
            if (this.IsAborted)
            {
                return;
            }
            // The status is listed before resolution, so a domain that resolves to nothing or
            // never connects still has an entry.
            SmtpRelayStatus relayStatus = new SmtpRelayStatus();
            this.StatusList.Add(relayStatus);
            
            foreach (string mxServer in ResolveMx(domain, relayStatus))
            {
                if (this.IsAborted)
                {
                    return;
                }
                
                // Exchangers are tried in the order ResolveMx returns them; the first that
                // connects gets the message and the loop ends, whether the send then succeeds or
                // not.
                if (ConnectMx(domain, mxServer, relayStatus))
                {
                    if (this.IsAborted)
                    {
                        return;
                    }

                    SendMx(domain, data, mailFrom, recipients, relayStatus);
                    DisconnectMx(domain, mxServer);
                    break;
                }
            }
        }
    }

    //
    // Event methods
    //

    protected virtual void OnMxResolved(ResolveMxEventArgs e)
    {
        ResolveMxEventHandler handler =
            (ResolveMxEventHandler)Events[mxResolved];
        if (handler != null)
        {
            handler(this, e);
        }
    }
    
    protected virtual void OnMxConnected(ConnectMxEventArgs e)
    {
        ConnectMxEventHandler handler =
            (ConnectMxEventHandler)Events[mxConnected];
        if (handler != null)
        {
            handler(this, e);
        }
    }

    protected virtual void OnMxDisconnected(ConnectMxEventArgs e)
    {
        ConnectMxEventHandler handler =
            (ConnectMxEventHandler)Events[mxDisconnected];
        if (handler != null)
        {
            handler(this, e);
        }
    }

    protected virtual void OnMessageRelayed(RelayMessageEventArgs e)
    {
        RelayMessageEventHandler handler =
            (RelayMessageEventHandler)Events[messageRelayed];
        if (handler != null)
        {
            handler(this, e);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // dns is nulled so a second Dispose skips it.
            if (this.dns != null)
            {
                this.dns.Dispose();
                this.dns = null;
            }
        }
        base.Dispose(disposing);
    }

    public SmtpRelay()
    {
        this.statusList = new SmtpRelayStatusList();
        this.dns = new DnsQuery();
        // Asks the DNS server to resolve recursively, so lookups return final answers rather than
        // referrals.
        this.dns.IsRecursiveDesired = true;
    }

    public event ResolveMxEventHandler MxResolved
    {
        add {Events.AddHandler(mxResolved, value);}
        remove {Events.RemoveHandler(mxResolved, value);}
    }

    public event ConnectMxEventHandler MxConnected
    {
        add {Events.AddHandler(mxConnected, value);}
        remove {Events.RemoveHandler(mxConnected, value);}
    }

    public event ConnectMxEventHandler MxDisconnected
    {
        add {Events.AddHandler(mxDisconnected, value);}
        remove {Events.RemoveHandler(mxDisconnected, value);}
    }

    public event RelayMessageEventHandler MessageRelayed
    {
        add {Events.AddHandler(messageRelayed, value);}
        remove {Events.RemoveHandler(messageRelayed, value);}
    }

	/// <summary>
	/// Aborts current message relay operation
	/// </summary>
	public void Abort()
	{
        // SendMessage stops at its next abort check; Close ends the current connection.
        this.isAborted = true;
        Close();
	}

    [Browsable(false)]
    public SmtpRelayStatusList StatusList
    {
        get {return this.statusList;}
    }

    [Browsable(false)]
    public bool IsAborted
    {
        get {return this.isAborted;}
    }

    [Browsable(false)]
    public DnsQuery Dns
    {
        get {return this.dns;}
    }
    
    [DefaultValue("")]
    public string DnsServer
    {
        get {return this.dns.Server;}
        set
        {
            // OnChanged is raised only when the server actually changes.
            if (this.dns.Server != value)
            {
                this.dns.Server = value;
                OnChanged(new PropertyChangedEventArgs("DnsServer"));
            }
        }
    }
}
}
