namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the HttpAuthenticate event.
	/// </summary>
	public delegate void HttpAuthenticateEventHandler(object sender, HttpAuthenticateEventArgs e);
}
