namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the ResponseSent event.
	/// </summary>
	public delegate void ResponseSentEventHandler(object sender, ResponseSentEventArgs e);
}
