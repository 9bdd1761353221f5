namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the AcceptCookie event.
	/// </summary>
	public delegate void AcceptCookieEventHandler(object sender, AcceptCookieEventArgs args);
}
