namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4 connection events.
	/// </summary>
	public delegate void Imap4ConnectionEventHandler(object sender, Imap4ConnectionEventArgs e);
}
