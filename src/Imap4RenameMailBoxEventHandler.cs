namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4RenameMailBox event.
	/// </summary>
	public delegate void Imap4RenameMailBoxEventHandler(object sender, Imap4RenameMailBoxEventArgs e);
}
