/*
 * Event data for fetching one article by number or message id: a handler resolves the article,
 * fills the supplied ArticleSource collection, and may rewrite ArticleNo and MessageID to the
 * values it found.
 */
namespace Expand.Net {
  public class NntpGetArticleSourceEventArgs : NntpConnectionEventArgs {
    private NewsGroupItem group;
    private int articleNo;
    private string messageID;
    private DataStringCollection articleSource;
    private bool success;

    public NntpGetArticleSourceEventArgs(NntpCommandConnection connection, NewsGroupItem group,
      int articleNo, string messageID, DataStringCollection articleSource)
      : base(connection) {
      this.group = group;
      this.articleNo = articleNo;
      this.messageID = messageID;
      this.articleSource = articleSource;
      // Success starts true, so a handler must clear it to report a missing article.
      success = true;
    }

    public NewsGroupItem Group {
      get { return group; }
    }

    public int ArticleNo {
      get { return articleNo; }
      set { articleNo = value; }
    }

    public string MessageID {
      get { return messageID; }
      set { messageID = value; }
    }

    public DataStringCollection ArticleSource {
      get { return articleSource; }
    }

    public bool Success {
      get { return success; }
      set { success = value; }
    }
  }
}
