namespace Expand.Net
{
	/// <summary>
	/// Implements a specialized command connection object for the NNTP protocol handler.
	/// </summary>
	public class NntpCommandConnection : CommandConnection
	{
		internal bool isAuthorized;
		internal string userName;
		internal NewsGroupItem currentGroup;
		internal int currentArticle;
		// Message-ID offered by IHAVE while its article is being received
		internal string messageID;

		/// <summary>
		/// Clears the login, the selected group and the current article.
		/// </summary>
		internal void InitParams()
		{
			isAuthorized = false;
			userName = string.Empty;
			currentGroup = null;
			currentArticle = 0;
			messageID = string.Empty;
		}

		/// <summary>
		/// Initializes a new instance of the <b>NntpCommandConnection</b> class.
		/// </summary>
		public NntpCommandConnection()
		{
			InitParams();
		}

		/// <summary>
		/// Specifies the user name given by AUTHINFO USER.
		/// </summary>
		public string UserName
		{
			get { return userName; }
		}
	}
}
