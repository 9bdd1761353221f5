namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4SearchMessage event.
	/// </summary>
	public delegate void Imap4SearchMessageEventHandler(object sender, Imap4SearchMessageEventArgs e);
}
