namespace Expand.Net
{
	/// <summary>
	/// An article of a news group: its number in the group and its Message-ID
	/// </summary>
	public class NntpArticleItem
	{
		// article number
		private int articleNo;

		// message id
		private string messageID;

		/// <summary>
		/// Constructor
		/// </summary>
		public NntpArticleItem(int articleNo, string messageID)
		{
			this.articleNo = articleNo;
			this.messageID = messageID;
		}

		/// <summary>
		/// Gets article number
		/// </summary>
		public int ArticleNo
		{
			get { return articleNo; }
		}

		/// <summary>
		/// Gets message id, "&lt;unique@host&gt;"
		/// </summary>
		public string MessageID
		{
			get { return messageID; }
		}
	}
}
