namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the Imap4Create, Imap4Delete and Imap4Select events.
    /// </summary>
    public delegate void Imap4MailBoxEventHandler(object sender, Imap4MailBoxEventArgs e);
}
