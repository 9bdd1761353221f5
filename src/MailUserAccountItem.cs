/*
 * Extends a user account with an e-mail address, which each constructor sets to an empty string
 * unless one is supplied.
 */
namespace Expand.Net {
  public class MailUserAccountItem : UserAccountItem {
    private string email;

    public MailUserAccountItem() {
      email = string.Empty;
    }

    public MailUserAccountItem(string userName, string password, string displayName, string email)
      : base(userName, password, displayName) {
      this.email = email;
    }

    public MailUserAccountItem(string userName, string password)
      : base(userName, password) {
      this.email = string.Empty;
    }

    /// <summary>
    /// Matches the constructors' empty default, so designer serialization skips an unset address.
    /// </summary>
    [System.ComponentModel.DefaultValue("")]
    public string Email {
      get { return email; }
      set { email = value; }
    }
  }
}
