namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the NntpGetArticles event.
	/// </summary>
	public delegate void NntpGetArticlesEventHandler(object sender, NntpGetArticlesEventArgs e);
}
