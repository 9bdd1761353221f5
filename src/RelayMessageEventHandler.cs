namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the MessageRelayed event of the SmtpRelay class.
	/// </summary>
	public delegate void RelayMessageEventHandler(object sender, RelayMessageEventArgs e);
}
