namespace Expand.Net
{
    /// <summary>
    /// Represents the method that will handle the Imap4Command event.
    /// </summary>
    public delegate void Imap4CommandHandler(Imap4CommandConnection connection, Imap4CommandParams parameters);
}
