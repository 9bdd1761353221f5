/*
 * Event data for listing a group's articles whose date is at or after Date; a handler adds the
 * matches to the supplied Articles list.
 */
using System;

namespace Expand.Net {
  public class NntpGetArticlesEventArgs : NntpConnectionEventArgs {
    private NewsGroupItem group;
    private DateTime date;
    private bool gmt;
    private string distributions;
    private NntpArticleList articles;

    public NntpGetArticlesEventArgs(NntpCommandConnection connection, NewsGroupItem group,
      DateTime date, bool gmt, string distributions, NntpArticleList articles)
      : base(connection) {
      this.group = group;
      this.date = date;
      // GMT tells whether Date is in UTC; the file handler compares it with UTC or local write
      // times to match.
      this.gmt = gmt;
      // The distribution text is kept as given and passed to handlers unchanged.
      this.distributions = distributions;
      this.articles = articles;
    }

    public NewsGroupItem Group {
      get { return group; }
    }

    public DateTime Date {
      get { return date; }
    }

    public bool GMT {
      get { return gmt; }
    }

    public string Distributions {
      get { return distributions; }
    }

    public NntpArticleList Articles {
      get { return articles; }
    }
  }
}
