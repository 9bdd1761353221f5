namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4UpdateMailBox event.
	/// </summary>
	public delegate void Imap4UpdateMailBoxEventHandler(object sender, Imap4UpdateMailBoxEventArgs e);
}
