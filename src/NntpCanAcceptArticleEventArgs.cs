namespace Expand.Net {
  /// <summary>
  /// Raised when a peer offers an article through IHAVE, CHECK or TAKETHIS; Accept starts true
  /// unless the server already holds the Message-ID, and handlers may change it.
  /// </summary>
  public class NntpCanAcceptArticleEventArgs : NntpConnectionEventArgs {
    private string messageID;
    private bool accept;

    public NntpCanAcceptArticleEventArgs(NntpCommandConnection connection, string messageID,
      bool accept)
      : base(connection) {
      this.messageID = messageID;
      this.accept = accept;
    }

    public string MessageID {
      get { return messageID; }
    }

    public bool Accept {
      get { return accept; }
      set { accept = value; }
    }
  }
}
