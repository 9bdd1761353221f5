/*
 * Typed access to a user account list whose entries are MailUserAccountItem objects, with lookup
 * by e-mail address.
 */
using System;
using System.Globalization;

namespace Expand.Net {
  public class MailUserAccountList : UserAccountList {
    new public MailUserAccountItem this[int index] {
      get { return (MailUserAccountItem)base[index]; }
    }

    /// <summary>
    /// Linear scan that returns the first account whose address matches, using the list's
    /// CaseInsensitive flag and the invariant culture, or null when none does.
    /// </summary>
    public MailUserAccountItem AccountByEmail(string email) {
      foreach (MailUserAccountItem account in this.InnerList) {
        if (String.Compare(email, account.Email, CaseInsensitive,
          CultureInfo.InvariantCulture) == 0) {
          return account;
        }
      }
      return null;
    }

    new public MailUserAccountItem AccountByUserName(string userName) {
      // Casts the base lookup's result to the mail account type.
      return (MailUserAccountItem)base.AccountByUserName(userName);
    }
  }
}
