namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the Imap4Authenticate event.
    /// </summary>
    public delegate void Imap4AuthenticateEventHandler(object sender, Imap4AuthenticateEventArgs e);
}
