namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4DeleteMessage event.
	/// </summary>
	public delegate void Imap4MessageEventHandler(object sender, Imap4MessageEventArgs e);
}
