namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4Close, Imap4Expunge, Imap4Check and Imap4UidSearch events.
	/// </summary>
	public delegate void Imap4UpdateMailBoxEventHandler(object sender, Imap4UpdateMailBoxEventArgs e);
}
