namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the HttpRedirect event.
	/// </summary>
	public delegate void HttpRedirectEventHandler(object sender, HttpRedirectEventArgs e);
}
