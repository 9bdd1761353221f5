namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the Imap4AppendMessage event.
    /// </summary>
    public delegate void Imap4AppendMessageEventHandler(object sender, Imap4AppendMessageEventArgs e);
}
