namespace Expand.Net
{
	/// <summary>
	/// Singe news group info
	/// </summary>
	public class NewsGroupInfo
	{
		// group name
		private string groupName = string.Empty;

		// last article number
		private int lastArticle = 0;

		// first article number
		private int firstArticle = 0;

		// article count
		private int articleCount = 0;

		// allow to post in group
		private bool allowPost = true;

		/// <summary>
		/// Constructor
		/// </summary>
		public NewsGroupInfo()
		{
		}

		/// <summary>
		/// Gets or sets last article number 
		/// </summary>
		public int LastArticle
		{
			// Values default to zero when the server reply is short or unparsable.
			get { return lastArticle; }
			set { lastArticle = value; }
		}
		
		/// <summary>
		/// Gets or sets first article number 
		/// </summary>
		public int FirstArticle
		{
			get { return firstArticle; }
			set { firstArticle = value; }
		}

		/// <summary>
		/// Gets or sets group article count
		/// </summary>
		public int ArticleCount
		{
			get { return articleCount; }
			set { articleCount = value; }
		}

		/// <summary>
		/// Gets or sets group name
		/// </summary>
		public string GroupName
		{
			get { return groupName; }
			set { groupName = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating that posting is allowed in group
		/// </summary>
		public bool AllowPost
		{
			// Defaults to true, but ParseGroups sets it false when the posting flag is missing.
			get { return allowPost; }
			set { allowPost = value; }
		}
	}
}
