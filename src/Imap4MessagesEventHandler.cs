namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4GetMessages and Imap4UpdateMessages events.
	/// </summary>
	public delegate void Imap4MessagesEventHandler(object sender, Imap4MessagesEventArgs e);
}
