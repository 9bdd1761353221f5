using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;

namespace Expand.Net {
  /// <summary>
  /// Stores news articles as files, one directory per group, by handling the events of the attached
  /// server.
  /// </summary>
  [ToolboxBitmap(typeof(NntpFileHandler), "NntpFileHandler.bmp")] 
  public class NntpFileHandler : Component {
    /// <summary>
    /// Upper bound on file name attempts when saving a new article.
    /// </summary>
    public static int MaxTryCount = 1000;

    private NntpServer server;
    private string rootDir;
    private int counter;

    /// <summary>
    /// Dots in group names become underscores; the directory is created on first use.
    /// </summary>
    private string GetGroupPath(String groupName) {
      String Result = FileUtils.AddTrailingBackSlash(RootDir);
      if (!StringUtils.IsEmpty(groupName)) {
        Result += groupName.Replace('.', '_');
      }
      lock (this) {
        if (!Directory.Exists(Result)) {
          Directory.CreateDirectory(Result);
        }
      }
      return Result;
    }

    /// <summary>
    /// File names are number_base64(messageID).MSG, with '-' for the base64 '/'; names without
    /// exactly two parts, a number under 1 or an empty id give null.
    /// </summary>
    private NntpArticleItem CreateArticleItem(String fileName) {
      String[] Words = StringUtils.ExtractWords(Path.GetFileNameWithoutExtension(fileName), new char[] { '_' });
      if (Words.Length != 2) {
        return null;
      }
      int ArticleNo = StringUtils.StrToIntDef(Words[0], 0);
      String MessageID = Encoder.Decode(Words[1].Replace('-', '/'), EncodeMethod.Base64);
      if (ArticleNo < 1 || StringUtils.IsEmpty(MessageID)) {
        return null;
      }
      return new NntpArticleItem(ArticleNo, MessageID);
    }

    private void CollectArticles(NntpArticleList articles, String path, DateTime date, Boolean gmt) {
      foreach (String FileName in Directory.GetFileSystemEntries(path, "*.MSG")) {
        FileInfo Info = new FileInfo(FileName);
        if ((gmt ? Info.LastWriteTimeUtc : Info.LastWriteTime) >= date) {
          NntpArticleItem Item = CreateArticleItem(FileName);
          if (Item != null) {
            articles.Add(Item);
          }
        }
      }
    }

    private string GenerateArticleName(int articleNo, String messageID) {
      // Example: article 42 becomes "0000042_" plus the encoded id, its '/' written as '-' to stay
      // one file name; the padding keeps names sorted by number up to seven digits.
      return articleNo.ToString("0000000") + '_' + Encoder.EncodeToString(messageID, EncodeMethod.Base64).Replace('/', '-') + ".MSG";
    }

    private void DoGetGroupInfo(object sender, NntpGetGroupInfoEventArgs e) {
      String Path = GetGroupPath(e.Group.Name);
      NntpArticleList Articles = new NntpArticleList();
      CollectArticles(Articles, Path, DateTime.MinValue, false);
      e.ArticleCount = Articles.Count;
      // Zero for both when the group has no articles.
      e.FirstArticle = 0;
      e.LastArticle = 0;
      if (Articles.Count > 0) {
        Articles.Sort();
        e.FirstArticle = Articles[0].ArticleNo;
        e.LastArticle = Articles[Articles.Count - 1].ArticleNo;
      }
    }

    private void DoGetArticles(object sender, NntpGetArticlesEventArgs e) {
      String Path = GetGroupPath(e.Group.Name);
      CollectArticles(e.Articles, Path, e.Date, e.GMT);
    }

    private void DoGetArticleSource(object sender, NntpGetArticleSourceEventArgs e) {
      String Path = GetGroupPath(e.Group.Name);
      NntpArticleList Articles = new NntpArticleList();
      CollectArticles(Articles, Path, DateTime.MinValue, false);
      NntpArticleItem Item = null;
      if (e.ArticleNo > 0) {
        Item = Articles.FindArticle(e.ArticleNo);
      }
      else if (!StringUtils.IsEmpty(e.MessageID)) {
        Item = Articles.FindArticle(e.MessageID);
      }
      if (Item == null) {
        e.Success = false;
        return;
      }
      // Number and id are taken from the stored file so the reply carries both even if only one
      // was asked for.
      e.ArticleNo = Item.ArticleNo;
      e.MessageID = Item.MessageID;
      using (FileStream Source = new FileStream(FileUtils.AddTrailingBackSlash(Path) +
        GenerateArticleName(e.ArticleNo, e.MessageID), FileMode.Open, FileAccess.Read,
        FileShare.Read)) {
        e.ArticleSource.LoadFromStream(Source);
      }
      e.Success = true;
    }

    private void DoArticleReceived(object sender, NntpArticleReceivedEventArgs e) {
      String Path = FileUtils.AddTrailingBackSlash(GetGroupPath(e.Group.Name));
      // Lock keeps counter increments and file creation from racing between connections.
      lock (this) {
        int TryCount = 0;
        do {
          counter++;
          String FileName = Path + GenerateArticleName(counter, e.MessageID);
          try {
            if (Directory.GetFiles(Path, counter.ToString("0000000") + "_*.MSG").Length == 0) {
              // CreateNew fails when the file already exists, so a name taken meanwhile is skipped
              // rather than overwritten.
              using (Stream Destination = new FileStream(FileName, FileMode.CreateNew,
                FileAccess.Write)) {
                e.ArticleSource.SaveToStream(Destination);
                e.Success = true;
                return;
              }
            }
          }
          catch (IOException) {
            // continue searching
          }
          TryCount++;
        } while (TryCount <= MaxTryCount);
        // Reached after MaxTryCount + 1 failed names.
        throw new Exception("Cannot save new message");
      }
    }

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

    /// <summary>
    /// Moving to a new server first detaches handlers from the old one.
    /// </summary>
    public NntpServer Server {
      get { return server; }
      set {
        CleanEventHandlers();
        server = value;
        InitEventHandlers();
      }
    }

    [System.ComponentModel.DefaultValue("")]
    public string RootDir {
      get { return rootDir; }
      set { lock (this) { rootDir = value; } }
    }

    [System.ComponentModel.DefaultValue(0)]
    public int Counter {
      get { return counter; }
      set { lock (this) { counter = value; } }
    }
  }
}
