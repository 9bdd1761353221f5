/*
 * Stores NNTP articles as files by handling four events of an assigned NntpServer. Each group has
 * a directory under RootDir, and each article is one .MSG file whose name carries the article
 * number and the base64-encoded message id. Listing, numbering and lookup therefore work from file
 * names and write times, without reading file contents. New articles take numbers from a counter
 * that persists across calls and is advanced under a lock on this instance.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;

namespace Expand.Net {
  [ToolboxBitmap(typeof(NntpFileHandler), "NntpFileHandler.bmp")] 
  public class NntpFileHandler : Component {
    /// <summary>
    /// Each save makes up to MaxTryCount + 1 attempts before giving up.
    /// </summary>
    public static int MaxTryCount = 1000;

    private NntpServer server;
    private string rootDir;
    private int counter;

    /// <summary>
    /// Example: group "alt.test" maps to RootDir plus "alt_test"; the directory is created on first
    /// use, and an empty name gives RootDir itself.
    /// </summary>
    private string GetGroupPath(String groupName) {
      String result = FileUtils.AddTrailingBackSlash(RootDir);
      if (!StringUtils.IsEmpty(groupName)) {
        result += groupName.Replace('.', '_');
      }
      lock (this) {
        if (!Directory.Exists(result)) {
          Directory.CreateDirectory(result);
        }
      }
      return result;
    }

    /// <summary>
    /// File names are number_base64(messageID).MSG, with '-' for the base64 '/'; names without
    /// exactly two parts, a number under 1 or an empty id give null.
    /// </summary>
    private NntpArticleItem CreateArticleItem(String fileName) {
      // Base64 output never contains '_', so the split cannot cut the encoded id; a non-numeric
      // number becomes 0 and is rejected.
      String[] words = StringUtils.ExtractWords(Path.GetFileNameWithoutExtension(fileName), new char[] { '_' });
      if (words.Length != 2) {
        return null;
      }
      int articleNo = StringUtils.StrToIntDef(words[0], 0);
      String messageID = Encoder.Decode(words[1].Replace('-', '/'), EncodeMethod.Base64);
      if (articleNo < 1 || StringUtils.IsEmpty(messageID)) {
        return null;
      }
      return new NntpArticleItem(articleNo, messageID);
    }

    /// <summary>
    /// Uses the file's last write time as the article date, compared in UTC when gmt is set;
    /// DateTime.MinValue selects every file.
    /// </summary>
    private void CollectArticles(NntpArticleList articles, String path, DateTime date, Boolean gmt) {
      foreach (String fileName in Directory.GetFileSystemEntries(path, "*.MSG")) {
        FileInfo info = new FileInfo(fileName);
        if ((gmt ? info.LastWriteTimeUtc : info.LastWriteTime) >= date) {
          NntpArticleItem item = CreateArticleItem(fileName);
          if (item != null) {
            articles.Add(item);
          }
        }
      }
    }

    private string GenerateArticleName(int articleNo, String messageID) {
      // Example: article 42 becomes "0000042_" plus the encoded id, its '/' written as '-' to stay
      // one file name; the padding keeps names sorted by number up to seven digits.
      return articleNo.ToString("0000000") + '_' + Encoder.EncodeToString(messageID, EncodeMethod.Base64).Replace('/', '-') + ".MSG";
    }

    /// <summary>
    /// An empty group reports 0 for the count and for both bounds.
    /// </summary>
    private void DoGetGroupInfo(object sender, NntpGetGroupInfoEventArgs e) {
      String groupPath = GetGroupPath(e.Group.Name);
      NntpArticleList articles = new NntpArticleList();
      CollectArticles(articles, groupPath, DateTime.MinValue, false);
      e.ArticleCount = articles.Count;
      e.FirstArticle = 0;
      e.LastArticle = 0;
      if (articles.Count > 0) {
        // After sorting, the first and last entries give the reported number range.
        articles.Sort();
        e.FirstArticle = articles[0].ArticleNo;
        e.LastArticle = articles[articles.Count - 1].ArticleNo;
      }
    }

    private void DoGetArticles(object sender, NntpGetArticlesEventArgs e) {
      String groupPath = GetGroupPath(e.Group.Name);
      CollectArticles(e.Articles, groupPath, e.Date, e.GMT);
    }

    private void DoGetArticleSource(object sender, NntpGetArticleSourceEventArgs e) {
      String groupPath = GetGroupPath(e.Group.Name);
      NntpArticleList articles = new NntpArticleList();
      CollectArticles(articles, groupPath, DateTime.MinValue, false);
      NntpArticleItem item = null;
      // A positive article number takes precedence over the message id.
      if (e.ArticleNo > 0) {
        item = articles.FindArticle(e.ArticleNo);
      }
      else if (!StringUtils.IsEmpty(e.MessageID)) {
        item = articles.FindArticle(e.MessageID);
      }
      if (item == null) {
        e.Success = false;
        return;
      }
      // Both values are written back, so the caller learns the id after a number lookup and the
      // number after an id lookup.
      e.ArticleNo = item.ArticleNo;
      e.MessageID = item.MessageID;
      using (FileStream source = new FileStream(FileUtils.AddTrailingBackSlash(groupPath) +
        GenerateArticleName(e.ArticleNo, e.MessageID), FileMode.Open, FileAccess.Read,
        FileShare.Read)) {
        e.ArticleSource.LoadFromStream(source);
      }
      e.Success = true;
    }

    private void DoArticleReceived(object sender, NntpArticleReceivedEventArgs e) {
      String groupPath = FileUtils.AddTrailingBackSlash(GetGroupPath(e.Group.Name));
      // The lock stops concurrent sessions from interleaving counter increments and file creation
      // and so claiming the same number.
      lock (this) {
        int tryCount = 0;
        do {
          counter++;
          String fileName = groupPath + GenerateArticleName(counter, e.MessageID);
          try {
            // Skips a number already used by any article, whatever its id; example: with counter 5
            // and a file 0000006_... present, 6 is skipped and 7 is tried.
            if (Directory.GetFiles(groupPath, counter.ToString("0000000") + "_*.MSG").Length == 0) {
              // CreateNew throws IOException if the file has appeared in the meantime, and the
              // loop then moves to the next number.
              using (Stream destination = new FileStream(fileName, FileMode.CreateNew,
                FileAccess.Write)) {
                e.ArticleSource.SaveToStream(destination);
                e.Success = true;
                return;
              }
            }
          }
          catch (IOException) {
            // continue searching
          }
          tryCount++;
        } while (tryCount <= MaxTryCount);
        throw new Exception("Cannot save new message");
      }
    }

    /// <summary>
    /// Detaching the handlers stops the server from calling into a disposed component.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        CleanEventHandlers();
      }
      base.Dispose(disposing);
    }

    protected virtual void CleanEventHandlers() {
      if (server != null) {
        server.GetGroupInfo -= DoGetGroupInfo;
        server.GetArticles -= DoGetArticles;
        server.GetArticleSource -= DoGetArticleSource;
        server.ArticleReceived -= DoArticleReceived;
      }
    }

    protected virtual void InitEventHandlers() {
      if (server != null) {
        server.GetGroupInfo += DoGetGroupInfo;
        server.GetArticles += DoGetArticles;
        server.GetArticleSource += DoGetArticleSource;
        server.ArticleReceived += DoArticleReceived;
      }
    }

    public NntpFileHandler()
      : base() {
    }

    public NntpServer Server {
      get { return server; }
      set {
        // Detaches from the old server before attaching to the new one, so handlers are never
        // registered twice; assigning null only detaches.
        CleanEventHandlers();
        server = value;
        InitEventHandlers();
      }
    }

    /// <summary>
    /// Changing the root redirects later lookups and saves; files already written stay where they
    /// are.
    /// </summary>
    [DefaultValue("")]
    public string RootDir {
      get { return rootDir; }
      set { lock (this) { rootDir = value; } }
    }

    /// <summary>
    /// Last number handed out; the next saved article tries Counter + 1 first.
    /// </summary>
    [DefaultValue(0)]
    public int Counter {
      get { return counter; }
      set { lock (this) { counter = value; } }
    }
  }
}
