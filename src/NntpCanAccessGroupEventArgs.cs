/*
 * Event data asking whether a connection may access a newsgroup with the required permission;
 * Allow starts at the value passed in, and a handler may override it.
 */
namespace Expand.Net {
  public class NntpCanAccessGroupEventArgs : NntpConnectionEventArgs {
    private NewsGroupItem group;
    private NntpAccessPermission required;
    private bool allow;

    public NntpCanAccessGroupEventArgs(NntpCommandConnection connection, NewsGroupItem group,
      NntpAccessPermission required, bool allow)
      : base(connection) {
      this.group = group;
      this.required = required;
      this.allow = allow;
    }

    public NewsGroupItem Group {
      get { return group; }
    }

    public NntpAccessPermission Required {
      get { return required; }
    }

    public bool Allow {
      get { return allow; }
      set { allow = value; }
    }
  }
}
