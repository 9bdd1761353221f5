namespace Expand.Net {
  /// <summary>
  /// Carries an article received for one of its groups; handlers store it and set Success, which
  /// starts false.
  /// </summary>
  public class NntpArticleReceivedEventArgs : NntpConnectionEventArgs {
    private NewsGroupItem group;
    private string messageID;
    private DataStringCollection articleSource;
    private bool success;

    public NntpArticleReceivedEventArgs(NntpCommandConnection connection, NewsGroupItem group,
      string messageID, DataStringCollection articleSource)
      : base(connection) {
      this.group = group;
      this.messageID = messageID;
      this.articleSource = articleSource;
      success = false;
    }

    public NewsGroupItem Group {
      get { return group; }
    }

    public string MessageID {
      get { return messageID; }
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
