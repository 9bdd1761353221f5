namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Imap4GetMessageSource event.
	/// </summary>
	public delegate void Imap4GetMessageSourceEventHandler(object sender, Imap4GetMessageSourceEventArgs e);
}
