namespace Expand.Net
{
	public delegate void UpdateCookieEventHandler(object sender, UpdateCookieEventArgs args);
}
