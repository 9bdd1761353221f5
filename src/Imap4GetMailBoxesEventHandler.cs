namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the Imap4GetMailBoxes event.
    /// </summary>
    public delegate void Imap4GetMailBoxesEventHandler(object sender, Imap4GetMailBoxesEventArgs e);
}
