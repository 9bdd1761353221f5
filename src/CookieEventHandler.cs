namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the Cookie event.
	/// </summary>
	public delegate void CookieEventHandler(object sender, CookieEventArgs args);
}
