/*
 * Event data that a handler fills with a group's article count and its first and last article
 * numbers.
 */
namespace Expand.Net {
  public class NntpGetGroupInfoEventArgs : NntpConnectionEventArgs {
    private NewsGroupItem group;
    private int articleCount;
    private int lastArticle;
    private int firstArticle;

    public NntpGetGroupInfoEventArgs(NntpCommandConnection connection, NewsGroupItem group)
      : base(connection) {
      this.group = group;
      // All three start at 0, which remains the answer for an empty group or when no handler sets
      // them.
      articleCount = 0;
      lastArticle = 0;
      firstArticle = 0;
    }

    public NewsGroupItem Group {
      get { return group; }
    }

    public int ArticleCount {
      get { return articleCount; }
      set { articleCount = value; }
    }

    public int LastArticle {
      get { return lastArticle; }
      set { lastArticle = value; }
    }

    public int FirstArticle {
      get { return firstArticle; }
      set { firstArticle = value; }
    }
  }
}
