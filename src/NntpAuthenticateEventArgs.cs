/*
 * Event data for checking an NNTP login: it carries the supplied user name and password and the
 * matched account, and lets a handler set the outcome.
 */
namespace Expand.Net {
  public class NntpAuthenticateEventArgs : NntpConnectionEventArgs {
    private UserAccountItem account;
    private string userName;
    private string password;
    private bool isAuthorized;
    private bool handled;

    public NntpAuthenticateEventArgs(NntpCommandConnection connection, UserAccountItem account,
      string userName, string password)
      : base(connection) {
      this.account = account;
      this.userName = userName;
      this.password = password;
      // Both start false, so a login stays refused unless a handler sets IsAuthorized; Handled
      // reports that a handler made the decision.
      isAuthorized = false;
      handled = false;
    }

    public UserAccountItem Account {
      get { return account; }
      set { account = value; }
    }

    public string UserName {
      get { return userName; }
    }

    public string Password {
      get { return password; }
    }

    public bool IsAuthorized {
      get { return isAuthorized; }
      set { isAuthorized = value; }
    }

    public bool Handled {
      get { return handled; }
      set { handled = value; }
    }
  }
}
