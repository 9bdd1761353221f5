namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the HttpRequest event.
	/// </summary>
	public delegate void HttpRequestEventHandler(object sender, HttpRequestEventArgs e);
}
