/*
 * Checks how MailUserAccountList finds accounts and how an account checks its password. By
 * default, lookup by user name matches case exactly. Setting CaseInsensitive makes name lookups
 * ignore case, while passwords still compare exactly.
 */
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class UserAccountListTests
    {
        [Fact]
        public void AccountsAreFoundAndAuthenticatedPerTheListsCaseRule()
        {
            MailUserAccountList accounts = new MailUserAccountList();
            accounts.Add(new MailUserAccountItem("John", "Secret", "John Doe", "john@example.com"));

            Assert.Null(accounts.AccountByUserName("john"));
            Assert.True(accounts.AccountByUserName("John").Authenticate("Secret"));
            Assert.False(accounts.AccountByUserName("John").Authenticate("secret"));

            accounts.CaseInsensitive = true;
            Assert.Equal("john@example.com", accounts.AccountByUserName("JOHN").Email);
            // CaseInsensitive covers user names only: the password must match exactly.
            Assert.True(accounts[0].Authenticate("Secret"));
            Assert.False(accounts[0].Authenticate("SECRET"));
            // Lookup by e-mail ignores case as well and returns the same stored instance.
            Assert.Same(accounts[0], accounts.AccountByEmail("John@Example.com"));
        }
    }
}
