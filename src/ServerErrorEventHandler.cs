namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ServerError event.
	/// </summary>
	public delegate void ServerErrorEventHandler(object sender, ServerErrorEventArgs e);
}
