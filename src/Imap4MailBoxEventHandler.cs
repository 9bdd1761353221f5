namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the Imap4CreateMailBox and Imap4DeleteMailBox events.
    /// </summary>
    public delegate void Imap4MailBoxEventHandler(object sender, Imap4MailBoxEventArgs e);
}
