namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the NntpArticleReceived event.
	/// </summary>
	public delegate void NntpArticleReceivedEventHandler(object sender, NntpArticleReceivedEventArgs e);
}
