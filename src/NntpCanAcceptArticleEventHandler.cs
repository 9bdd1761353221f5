namespace Expand.Net
{
	/// <summary>
	/// Represents the method that will handle the NntpCanAcceptArticle event.
	/// </summary>
	public delegate void NntpCanAcceptArticleEventHandler(object sender, NntpCanAcceptArticleEventArgs e);
}
