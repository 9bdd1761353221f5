namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the NntpGetArticleSource event.
	/// </summary>
	public delegate void NntpGetArticleSourceEventHandler(object sender, NntpGetArticleSourceEventArgs e);
}
