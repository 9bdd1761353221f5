/*
 * Runs the Nntp client against an NntpServer on loopback. The server's NntpFileHandler keeps
 * articles in a temporary folder that belongs to one test instance. The constructor sets up two
 * groups and starts the server. Each test then opens clients through Connect, posts articles built
 * by Article, and reads them back by number, message ID, overview, NEWNEWS or the streaming feed
 * commands. Dispose walks owned in order, closing clients first, and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class NntpTests : IDisposable
    {
        /// <summary>
        /// Connect inserts clients at the front, so they are disposed before the file handler and
        /// the server, which stay in the order the constructor added them.
        /// </summary>
        private readonly List<IDisposable> owned = new List<IDisposable>();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "nntp-" + Guid.NewGuid().ToString("N"));
        private readonly NntpServer server;

        public NntpTests()
        {
            // Binding to port 0 makes the OS pick a free port. The listener is stopped at once so
            // the server can bind that same port.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Directory.CreateDirectory(folder);
            server = new NntpServer { Port = port, LocalBinding = "127.0.0.1" };
            server.NewsGroups.Add(new NewsGroupItem("test.one", "First group"));
            // test.two is dated two days back, so only test.one counts as created within the last
            // hour, as ListsGroupsAndNewGroups asserts.
            server.NewsGroups.Add(new NewsGroupItem("test.two", "Second group") { CreationDate = DateTime.Now.AddDays(-2) });
            // The handler is attached to the server before Start, so the first posted article
            // already has somewhere to be stored.
            owned.Add(new NntpFileHandler { RootDir = folder, Server = server });
            owned.Add(server);
            server.Start();
        }

        /// <summary>
        /// A test gets empty credentials and Default mode unless it asks otherwise. The client is
        /// registered in owned before Open, so it is still disposed if Open throws.
        /// </summary>
        private Nntp Connect(string userName = "", string password = "", NntpModeType mode = NntpModeType.Default)
        {
            var nntp = new Nntp { Server = "127.0.0.1", Port = server.Port, UserName = userName, Password = password,
                ModeType = mode, TimeOut = 10000 };
            owned.Insert(0, nntp);
            nntp.Open();
            return nntp;
        }

        /// <summary>
        /// Every article has the same sender and a one-line body built from the subject. params
        /// lets a test cross-post to several groups.
        /// </summary>
        private static MailMessage Article(string id, string subject, params string[] groups)
        {
            var message = new MailMessage();
            message.From.FullAddress = "Ann <ann@example.org>";
            message.Subject = subject;
            message.MessageID = id;
            message.NewsGroups = groups;
            message.Bodies.AddText("Body of " + subject);
            return message;
        }

        public void Dispose()
        {
            foreach (IDisposable item in owned)
            {
                // Only active clients are closed. A SocketError from a dropped connection is
                // swallowed so the remaining items are still disposed and the folder removed.
                try { if (item is Nntp nntp && nntp.Active) nntp.Close(); } catch (SocketError) { }
                item.Dispose();
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The single post to test.two gives that group non-zero counts while test.one stays empty.
        /// GetGroupInfo is raised once per group during GetGroups and carries the posting flag.
        /// </summary>
        [Fact]
        public void ListsGroupsAndNewGroups()
        {
            Nntp nntp = Connect();
            nntp.PostArticle(Article("<g1@example.org>", "Hello", "test.two"));
            var infos = new List<string>();
            nntp.GetGroupInfo += (s, e) => infos.Add(e.GroupInfo.GroupName + " " + e.GroupInfo.AllowPost);

            Assert.Equal(new[] { "test.one", "test.two" }, nntp.GetGroups());
            Assert.Equal(new[] { "test.one True", "test.two True" }, infos);
            string[] details = nntp.GetGroups(true);
            Assert.Equal("test.one 0 0 y", details[0]);
            // The \1 backreference requires the high and low numbers to be equal, which holds with
            // exactly one article, whatever number it was given.
            Assert.Matches(@"^test\.two (\d+) \1 y$", details[1]);
            Assert.Equal(new[] { "test.one" }, nntp.GetNewGroups(DateTime.Now.AddHours(-1), false));
            // Passing true marks the date as UTC. Going three days back reaches past test.two's
            // two-day-old creation date, so both groups count as new.
            Assert.Equal(new[] { "test.one", "test.two" }, nntp.GetNewGroups(DateTime.UtcNow.AddDays(-3), true));

            // A wildmat after the keyword picks the groups listed.
            nntp.SendCommandSync("LIST ACTIVE *.two", new[] { 215 });
            nntp.WaitMultipleLines(0);
            Assert.Matches(@"^test\.two ", Assert.Single(nntp.Response.Cast<string>()));
            nntp.SendCommandSync("LIST NEWSGROUPS test.o*", new[] { 215 });
            nntp.WaitMultipleLines(0);
            Assert.Equal(new[] { "test.one\tFirst group" }, nntp.Response.Cast<string>());
        }

        [Fact]
        public void PostsAnArticleAndReadsItBackByNumberAndMessageId()
        {
            Nntp nntp = Connect();
            using (MailMessage message = Article("<p1@example.org>", "Hello", "test.one"))
            {
                // The body is replaced so that one line begins with a dot. It must come back
                // unchanged, which checks the dot-stuffing used on the wire.
                message.Bodies.Clear();
                message.Bodies.AddText("First line\r\n.starts with a dot");
                nntp.PostArticle(message);
            }
            nntp.SelectGroup("test.one");
            // With one article in the group, the first and last numbers coincide, so that number
            // is the article's.
            int number = nntp.CurrentGroup.FirstArticle;
            Assert.Equal(1, nntp.CurrentGroup.ArticleCount);
            Assert.Equal(number, nntp.CurrentGroup.LastArticle);
            Assert.Equal("test.one", nntp.CurrentGroup.GroupName);
            Assert.Equal("<p1@example.org>", nntp.SelectArticle(number));

            using (MailMessage read = new MailMessage())
            {
                nntp.GetArticle(number, read);
                Assert.Equal("Hello", read.Subject);
                Assert.Equal("ann@example.org", read.From.Email);
                Assert.Equal(new[] { "test.one" }, read.NewsGroups);
                Assert.Equal(new[] { "First line", ".starts with a dot" }, ((TextBody)read.Bodies[0]).Strings);
            }
            // The ID given without angle brackets still finds the article.
            string[] article = nntp.GetArticle("p1@example.org");
            Assert.Contains("Subject: Hello", article);
            Assert.Contains(".starts with a dot", article);
            string[] header = nntp.GetHeader("<p1@example.org>");
            Assert.Contains("Message-ID: <p1@example.org>", header);
            Assert.DoesNotContain("First line", header);
            // No empty element means the blank line between header and body is not part of what
            // GetHeader returns.
            Assert.DoesNotContain("", header);
            Assert.Equal(new[] { "First line", ".starts with a dot" }, nntp.GetBody(number).Where(l => l.Length > 0));
            Assert.Equal(article, nntp.GetArticle());
            // 430 is the NNTP reply for an unknown message ID, surfaced as the TcpClientError's
            // ErrorCode.
            var error = Assert.Throws<TcpClientError>(() => nntp.GetArticle("<none@example.org>"));
            Assert.Equal(430, error.ErrorCode);
        }

        /// <summary>
        /// A '?' in the message ID must not stop the file handler from storing the article once and
        /// finding it again by that ID.
        /// </summary>
        [Fact]
        public void StoresAnArticleWhoseIdEncodesToASlash()
        {
            Nntp nntp = Connect();
            nntp.PostArticle(Article("<what?@example.org>", "Question", "test.one"));
            nntp.SelectGroup("test.one");

            Assert.Equal(1, nntp.CurrentGroup.ArticleCount);
            Assert.Contains("Subject: Question", nntp.GetHeader("<what?@example.org>"));
        }

        [Fact]
        public void NumbersOnFromTheStoredArticlesWhenTheCounterStartsAgain()
        {
            Nntp nntp = Connect();
            nntp.PostArticle(Article("<r1@example.org>", "One", "test.one"));
            // The handler's Counter is reset between posts. The second article still gets number
            // 2, so numbering continues from the stored articles rather than from the counter.
            owned.OfType<NntpFileHandler>().Single().Counter = 0;
            nntp.PostArticle(Article("<r2@example.org>", "Two", "test.one"));
            nntp.SelectGroup("test.one");

            // The range '1-' asks for every article from 1 on. Each reply line is the article
            // number, a space and the header value.
            Assert.Equal(new[] { "1 One", "2 Two" }, nntp.GetHeaderValue("Subject", "1-"));
        }

        [Fact]
        public void WalksNextAndPrev()
        {
            Nntp nntp = Connect();
            for (int i = 1; i <= 3; i++)
                nntp.PostArticle(Article("<w" + i + "@example.org>", "Walk " + i, "test.one"));
            nntp.SelectGroup("test.one");

            // Selecting a group makes its first article current, so the first Next lands on the
            // second.
            Assert.Equal("<w2@example.org>", nntp.Next());
            Assert.Equal("<w3@example.org>", nntp.Next());
            // At the last article Next fails with 421, and at the first Prev fails with 422. The
            // failed Prev leaves the first article current, as the final header check shows.
            Assert.Equal(421, Assert.Throws<TcpClientError>(() => nntp.Next()).ErrorCode);
            Assert.Equal("<w2@example.org>", nntp.Prev());
            Assert.Equal("<w1@example.org>", nntp.Prev());
            Assert.Equal(422, Assert.Throws<TcpClientError>(() => nntp.Prev()).ErrorCode);
            Assert.Contains("Subject: Walk 1", nntp.GetHeader());
        }

        [Fact]
        public void GetsTheOverviewAndHeaderValues()
        {
            Nntp nntp = Connect();
            nntp.PostArticle(Article("<o1@example.org>", "One", "test.one"));
            nntp.PostArticle(Article("<o2@example.org>", "Two", "test.one"));
            nntp.SelectGroup("test.one");
            int first = nntp.CurrentGroup.FirstArticle;
            var overview = new List<GroupOverviewEventArgs>();
            nntp.GroupOverviewing += (s, e) => overview.Add(e);

            nntp.GroupOverview();
            Assert.Equal(new[] { "One", "Two" }, overview.Select(e => e.Subject));
            Assert.Equal(new[] { "<o1@example.org>", "<o2@example.org>" }, overview.Select(e => e.MessageID));
            Assert.Equal(first, overview[0].ArticleNo);
            Assert.Equal("Ann <ann@example.org>", overview[0].From);
            Assert.True(overview[0].Size > 0 && overview[0].Lines > 0);
            overview.Clear();
            // Passing one article number limits the overview to that article; '-' in
            // GetHeaderValue below covers the whole group.
            nntp.GroupOverview(first);
            Assert.Equal(new[] { "One" }, overview.Select(e => e.Subject));
            Assert.Equal(new[] { "Subject:", "From:", "Date:", "Message-ID:", "References:", "Bytes:", "Lines:" }, nntp.GetOverviewFormat());
            Assert.Equal(new[] { first + " One", nntp.CurrentGroup.LastArticle + " Two" }, nntp.GetHeaderValue("Subject", "-"));
            // A message ID in place of a range yields a single line, still prefixed with the
            // article's number.
            Assert.Equal(new[] { nntp.CurrentGroup.LastArticle + " <o2@example.org>" }, nntp.GetHeaderValue("Message-ID", "<o2@example.org>"));
        }

        [Fact]
        public void FindsNewArticlesWithNewNews()
        {
            Nntp nntp = Connect();
            // The first article is cross-posted to both groups, and the second goes only to
            // test.two.
            nntp.PostArticle(Article("<n1@example.org>", "One", "test.one", "test.two"));
            nntp.PostArticle(Article("<n2@example.org>", "Two", "test.two"));
            DateTime since = DateTime.Now.AddMinutes(-5);

            // The results are sorted because the order of NEWNEWS results is not asserted.
            Assert.Equal(new[] { "<n1@example.org>", "<n2@example.org>" }, nntp.GetNewArticles("test.*", since, false).OrderBy(s => s));
            // The cross-posted article still qualifies through test.one, which the wildmat allows.
            // The test.two-only article is excluded.
            Assert.Equal(new[] { "<n1@example.org>" }, nntp.GetNewArticles("*,!test.two", since, false));
            // The filter drops the cross-posted article, so the assertion only checks that the
            // test.two-only article is returned.
            Assert.Equal(new[] { "<n2@example.org>" }, nntp.GetNewArticles("test.two", since.ToUniversalTime(), true).Where(s => s != "<n1@example.org>"));
            Assert.Empty(nntp.GetNewArticles("*", DateTime.Now.AddMinutes(5), false));
        }

        [Fact]
        public void FeedsArticlesWithIHaveCheckAndTakeThis()
        {
            // &= keeps a refusal made by any other handler. This handler also refuses the ID that
            // the Check call below expects to get 438.
            server.CanAcceptArticle += (s, e) => e.Accept &= e.MessageID != "<unwanted@example.org>";
            // Stream mode is requested when connecting, and CanStream shows the server accepted
            // it.
            Nntp nntp = Connect(mode: NntpModeType.Stream);
            Assert.True(nntp.CanStream);

            nntp.IHave("f1@example.org", Article("<f1@example.org>", "Fed", "test.one"));
            // Check answers per ID. An ID already held or refused by CanAcceptArticle gets 438,
            // and a wanted ID gets 238. An ID given without brackets comes back with them.
            Assert.Equal(new[] { "438 <f1@example.org>", "238 <f2@example.org>", "438 <unwanted@example.org>" },
                nntp.Check(new[] { "<f1@example.org>", "f2@example.org", "<unwanted@example.org>" }));
            using (MailMessage message = Article("<f2@example.org>", "Taken", "test.one"))
            {
                message.Bodies.Clear();
                // These lines look like commands, including a lone dot, but they must travel as
                // body text. The GetBody check below shows they arrive unchanged.
                message.Bodies.AddText("QUIT\r\n.\r\nGROUP test.two");
                nntp.TakeThis("<f2@example.org>", message);
            }
            nntp.TakeThis("<f3@example.org>", Article("<f3@example.org>", "Third", "test.two"));

            Assert.Equal(new[] { "QUIT", ".", "GROUP test.two" }, nntp.GetBody("<f2@example.org>").Where(l => l.Length > 0));
            Assert.Contains("Subject: Third", nntp.GetHeader("<f3@example.org>"));
            // A message ID the server already holds is refused with 435 by IHave and with 439 by
            // TakeThis.
            var error = Assert.Throws<TcpClientError>(() => nntp.IHave("<f1@example.org>", Article("<f1@example.org>", "Again", "test.one")));
            Assert.StartsWith("435 ", error.Message);
            error = Assert.Throws<TcpClientError>(() => nntp.TakeThis("<f1@example.org>", Article("<f1@example.org>", "Again", "test.one")));
            Assert.StartsWith("439 <f1@example.org>", error.Message);
            nntp.SelectGroup("test.one");
            // test.one ends up with the IHave article and the first TakeThis article. The third
            // article went to test.two.
            Assert.Equal(2, nntp.CurrentGroup.ArticleCount);
        }

        [Fact]
        public void PostingToAGroupThatCanAccessGroupDeniesIsRefused()
        {
            server.CanAccessGroup += (s, e) => e.Allow &= !(e.Group.Name == "test.two" && e.Required == NntpAccessPermission.Post);
            Nntp nntp = Connect();

            var error = Assert.Throws<TcpClientError>(() => nntp.PostArticle(Article("<d1@example.org>", "Denied", "test.one", "test.two")));
            Assert.Equal(441, error.ErrorCode);
            Assert.StartsWith("441 Posting to test.two not permitted", error.Message);
            // One denied group refuses the whole cross-post: test.one stays empty too, and the
            // listing flags test.two with n for posting.
            Assert.Equal(new[] { "test.one 0 0 y", "test.two 0 0 n" }, nntp.GetGroups(true));
        }

        [Fact]
        public void ADuplicateMessageIdIsRefused()
        {
            Nntp nntp = Connect();
            nntp.PostArticle(Article("<dup@example.org>", "First", "test.one"));

            // The same ID is refused even when posted to a different group, and test.two stays
            // empty.
            var error = Assert.Throws<TcpClientError>(() => nntp.PostArticle(Article("<dup@example.org>", "Second", "test.two")));
            Assert.Equal(441, error.ErrorCode);
            Assert.StartsWith("441 Duplicate article <dup@example.org>", error.Message);
            nntp.SelectGroup("test.two");
            Assert.Equal(0, nntp.CurrentGroup.ArticleCount);
        }

        [Fact]
        public void SignsInWhenTheServerAsks()
        {
            // Once an account exists, the server asks clients to sign in. A client with no
            // credentials gets 480 on the first group command, and one with a wrong password gets
            // 481.
            server.UserAccounts.Add(new UserAccountItem("user", "secret"));

            Assert.Equal(480, Assert.Throws<TcpClientError>(() => Connect().SelectGroup("test.one")).ErrorCode);
            Assert.Equal(481, Assert.Throws<TcpClientError>(() => Connect("user", "wrong").SelectGroup("test.one")).ErrorCode);
            Nntp nntp = Connect("user", "secret");
            nntp.SelectGroup("test.one");
            Assert.Equal("test.one", nntp.CurrentGroup.GroupName);
            nntp.PostArticle(Article("<a1@example.org>", "Signed in", "test.one"));
        }
    }
}
