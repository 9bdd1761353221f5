namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4GetHeader event.
	/// </summary>
	public delegate void Imap4MessageEventHandler(object sender, Imap4MessageEventArgs e);
}
