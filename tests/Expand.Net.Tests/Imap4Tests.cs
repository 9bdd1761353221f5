/*
 * Runs the Imap4 client against an in-process Imap4Server on loopback, with Imap4FileHandler
 * storing each mailbox as a folder under a temporary directory. The constructor picks a free port,
 * registers one account, makes CRAM-MD5 the server's SASL method, attaches the handler and starts
 * the server; Dispose stops the server before deleting the directory. Helpers build a client for
 * that account, connect it and append numbered notes made from a fixed message source with a
 * swapped subject. Tests cover login and refusal, mailbox management beside shared folders,
 * append, search and fetch, flags, copy, expunge numbering, UIDs and status-word parsing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    // The Imap4 client against Imap4Server with an Imap4FileHandler keeping the mailboxes on disk.
    public class Imap4Tests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test's mail store apart; xUnit builds a new instance, and
        /// so a new server, for every test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "imap4tests-" + Guid.NewGuid().ToString("N"));
        readonly Imap4Server server = new Imap4Server();
        readonly Imap4FileHandler handler = new Imap4FileHandler();

        /// <summary>
        /// Header lines, one empty line, then two body lines; the empty line at index 8 ends the
        /// header.
        /// </summary>
        static readonly string[] Source =
        {
            "From: Ann Sender <ann@example.com>",
            "To: Bob Reader <bob@example.com>",
            "Subject: Hello IMAP",
            "Date: Tue, 01 Jul 2003 10:52:37 +0200",
            "Message-ID: <imap-test-1@example.com>",
            "MIME-Version: 1.0",
            "Content-Type: text/plain; charset=us-ascii",
            "Content-Transfer-Encoding: 7bit",
            "",
            "First line of the body.",
            "Second line of the body."
        };

        public Imap4Tests()
        {
            // An administrator makes the user's folder, which is the user's INBOX.
            Directory.CreateDirectory(Path.Combine(dir, "user"));
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so the server
            // can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The client connects to the same loopback address.
            server.LocalBinding = "127.0.0.1";
            server.UserAccounts.Add(new MailUserAccountItem("user", "secret"));
            // NTLM needs Windows' SSPI; CRAM-MD5 is the SASL method used here.
            server.SaslFlags = ServerSaslFlags.UseCramMD5;
            handler.MailBoxDir = dir;
            // The handler is attached before Start, so it is in place before any client connects.
            handler.Server = server;
            server.Start();
        }

        public void Dispose()
        {
            // The server stops first, so no session is still using the files when the handler is
            // disposed and the folder removed.
            server.Stop();
            handler.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The default password matches the registered account; WrongPasswordIsRefused passes a
        /// different one.
        /// </summary>
        Imap4 NewClient(string password = "secret")
        {
            Imap4 client = new Imap4();
            client.Server = "127.0.0.1";
            client.Port = server.Port;
            client.TimeOut = 20000;
            client.UserName = "user";
            client.Password = password;
            return client;
        }

        Imap4 Connect()
        {
            Imap4 client = NewClient();
            client.Open();
            return client;
        }

        /// <summary>
        /// The notes go to INBOX in order with subjects Note1 to NoteN; no mailbox is selected
        /// afterwards.
        /// </summary>
        Imap4 ConnectWithNotes(int count)
        {
            Imap4 client = Connect();
            for (int i = 1; i <= count; i++)
                client.AppendMessage("INBOX", Message("Note" + i), MailMessageFlags.None);
            return client;
        }

        static MailMessage Message(string subject)
        {
            MailMessage message = new MailMessage();
            // Only the subject text changes; every other line, Message-ID included, is the same in
            // each message.
            message.MessageSource = Array.ConvertAll(Source, line => line.Replace("Hello IMAP", subject));
            return message;
        }

        [Theory]
        [InlineData(false, "LOGIN \"user\" \"secret\"")]
        [InlineData(true, "AUTHENTICATE CRAM-MD5")]
        public void LogsInWithLoginAndCramMD5(bool useSasl, string command)
        {
            string sent = "";
            using (Imap4 client = NewClient())
            {
                // Collects the text of every command sent; the leading space in the check below
                // puts the command right after its tag.
                client.CommandSent += (sender, e) => sent += e.Text;
                client.UseSasl = useSasl;
                client.Open();
                Assert.Equal(Imap4ConnectionState.Authenticated, client.ConnectionState);
                Assert.Contains(" " + command, sent);
                client.Noop();
                client.Close();
                // After Close the client is expected to report NonAuthenticated.
                Assert.Equal(Imap4ConnectionState.NonAuthenticated, client.ConnectionState);
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (Imap4 client = NewClient("wrong"))
            {
                TcpClientError error = Assert.Throws<TcpClientError>(() => client.Open());
                // The error carries the server's NO status as its code, and its message holds the
                // tagged reply to the first command, a0001.
                Assert.Equal(Imap4.IMAP_NO, error.ErrorCode);
                Assert.Contains("a0001 NO LOGIN failed", error.Message);
            }
        }

        [Fact]
        public void ManagesMailBoxes()
        {
            using (Imap4 client = Connect())
            {
                client.CreateMailBox("Work");
                client.CreateMailBox("Old");
                client.CreateMailBox("Work/Projects");
                // The server does not fix the LIST order, hence Sorted. INBOX is the user's own
                // folder, and '/' separates levels.
                Assert.Equal(new[] { "INBOX", "Old", "Work", "Work/Projects" }, Sorted(client.GetMailBoxes()));
                Assert.Equal('/', client.MailBoxSeparator);

                client.RenameMailBox("Old", "Archive");
                client.DeleteMailBox("Work/Projects");
                Assert.Equal(new[] { "Archive", "INBOX", "Work" }, Sorted(client.GetMailBoxes()));
                // With Work/Projects deleted, the pattern W% matches only Work.
                Assert.Equal(new[] { "Work" }, client.GetMailBoxes("W%"));

                client.SubscribeMailBox("Archive");
                client.SubscribeMailBox("Work");
                client.UnsubscribeMailBox("Work");
                // Unsubscribing Work leaves only Archive among the subscriptions.
                Assert.Equal(new[] { "Archive" }, client.GetSubscribedMailBoxes());

                // Only * and % are wildcards in a LIST pattern; brackets match themselves.
                client.CreateMailBox("Notes [2026]");
                Assert.Equal(new[] { "Notes [2026]" }, client.GetMailBoxes("Notes [2026]"));
            }
            // The rename must have renamed the folder on disk inside the user's folder.
            Assert.True(Directory.Exists(Path.Combine(dir, "user", "Archive")));
        }

        [Fact]
        public void CreatesAndRenamesMailBoxesBesideSharedFolders()
        {
            // The shared folder lies outside the user's folder and is set on the handler while the
            // server is already running, before the client connects.
            Directory.CreateDirectory(Path.Combine(dir, "shared", "Team"));
            handler.SharedFolders = Path.Combine(dir, "shared");
            using (Imap4 client = Connect())
            {
                client.CreateMailBox("Mine");
                client.RenameMailBox("Mine", "Yours");
                // Team shows up among the user's mailboxes, while the created and renamed mailbox
                // is stored in the user's own folder.
                Assert.Equal(new[] { "INBOX", "Team", "Yours" }, Sorted(client.GetMailBoxes()));
            }
            Assert.True(Directory.Exists(Path.Combine(dir, "user", "Yours")));
        }

        static string[] Sorted(string[] names)
        {
            // Sorts in place and returns the same array. Ordinal order is culture-independent, so
            // "INBOX" sorts between "Archive" and "Old".
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        [Fact]
        public void AppendsSearchesAndRetrieves()
        {
            MailMessage original = Message("Hello IMAP");
            DataStringCollection sent = new DataStringCollection();
            // The saved lines give the byte count that the size checks below compare with the
            // server's.
            original.SaveMessage(sent);
            using (Imap4 client = Connect())
            {
                string commands = "";
                client.CommandSent += (sender, e) => commands += e.Text;
                client.AppendMessage("INBOX", original, MailMessageFlags.Seen | MailMessageFlags.Flagged);
                client.AppendMessage("INBOX", Message("Other"), MailMessageFlags.None);
                // The flags are expected in the order \Flagged \Seen, followed by the literal's
                // size in braces; with no flags the parenthesised list is left out.
                Assert.Contains(" APPEND \"INBOX\" (\\Flagged \\Seen) {", commands);
                Assert.Contains(" APPEND \"INBOX\" {", commands);
                client.SelectMailBox("INBOX");
                Assert.Equal(Imap4ConnectionState.Selected, client.ConnectionState);
                Assert.Equal(2, client.CurrentMailBox.ExistsMessages);
                Assert.False(client.CurrentMailBox.ReadOnly);

                string[] found = client.SearchMessages("SUBJECT \"Hello IMAP\"");
                Assert.Single(found);
                // SearchMessages returns message sequence numbers as strings; UidSearchMessages
                // returns UIDs.
                int index = int.Parse(found[0]);
                string uid = client.GetMessageUid(index);
                // Substring matching on "Hello" finds only the first message; the other subject is
                // "Other".
                Assert.Equal(new[] { uid }, client.UidSearchMessages("SUBJECT Hello"));
                Assert.Equal(2, client.SearchMessages("ALL").Length);

                MailMessageFlags flags = client.GetMessageFlags(index);
                // Recent is masked off because the server may set it on newly appended messages.
                Assert.Equal(MailMessageFlags.Seen | MailMessageFlags.Flagged, flags & ~MailMessageFlags.Recent);
                Assert.Equal(flags, client.UidGetMessageFlags(uid));
                // The size reported by the server must equal the size of the saved message.
                Assert.Equal(sent.StringsSize, client.GetMessageSize(index));
                Assert.Equal(sent.StringsSize, client.UidGetMessageSize(uid));

                MailMessage byNumber = new MailMessage();
                client.RetrieveMessage(index, byNumber);
                Assert.Equal(original.MessageSource, byNumber.MessageSource);
                Assert.Equal("First line of the body.", ((TextBody)byNumber.Bodies[0]).Strings[0]);
                MailMessage byUid = new MailMessage();
                client.UidRetrieveMessage(uid, byUid);
                Assert.Equal(original.MessageSource, byUid.MessageSource);

                MailMessage header = new MailMessage();
                client.UidRetrieveHeader(uid, header);
                Assert.Equal("Hello IMAP", header.Subject);
                Assert.Equal("ann@example.com", header.From.Email);
                Assert.Equal("<imap-test-1@example.com>", header.MessageID);
                // The header object is reused; fetching by number must yield the same Date as the
                // original.
                client.RetrieveHeader(index, header);
                Assert.Equal(original.Date, header.Date);

                // BODY.PEEK leaves \Seen as it was, and its reply is labelled BODY[].
                client.SendTaggedCommand("FETCH " + (3 - index) + " (BODY.PEEK[])", new[] { Imap4.IMAP_OK });
                Assert.StartsWith("* " + (3 - index) + " FETCH (BODY[] {", client.Response[0]);
                Assert.Equal(MailMessageFlags.None, client.GetMessageFlags(3 - index) & MailMessageFlags.Seen);
            }
        }

        [Fact]
        public void FetchesPartHeaderEnvelopeStructureAndDate()
        {
            // A text part with no charset, and a subject holding a quote and a backslash.
            string[] source = Array.ConvertAll(Source, line => line
                .Replace("; charset=us-ascii", "").Replace("Hello IMAP", "Say \"hi\" \\ there"));
            using (Imap4 client = Connect())
            {
                client.AppendMessage("INBOX", source, MailMessageFlags.None);
                client.SelectMailBox("INBOX");

                // The part's MIME header runs to its empty line, though the body has two lines.
                client.SendTaggedCommand("FETCH 1 (BODY.PEEK[1.MIME])", new[] { Imap4.IMAP_OK });
                string header = String.Join("\r\n", source, 0, 9) + "\r\n";
                Assert.EndsWith(" {" + header.Length + "}", client.Response[0]);

                client.SendTaggedCommand("FETCH 1 (ENVELOPE BODYSTRUCTURE)", new[] { Imap4.IMAP_OK });
                // Inside an IMAP quoted string, the quote and the backslash are each escaped with
                // a backslash.
                Assert.Contains(" \"Say \\\"hi\\\" \\\\ there\" ", client.Response[0]);
                // The parameter list, body id and description are all NIL, followed by the
                // transfer encoding.
                Assert.Contains("(\"text\" \"plain\" NIL NIL NIL \"7bit\" ", client.Response[0]);
            }
            // IMAP's date-time takes two digits for the day and the hour.
            Assert.StartsWith("01-Jul-2003 08:05:00 ", ImapUtils.DateTimeToImapTime(new DateTime(2003, 7, 1, 8, 5, 0)));
        }

        [Fact]
        public void ExamineReadsWithoutSeenAndExpungeNumbersShift()
        {
            using (Imap4 client = ConnectWithNotes(4))
            {
                // EXAMINE opens the mailbox read-only, so fetching BODY[] must not set Seen; the
                // flag is read after switching to SELECT.
                client.ExamineMailBox("INBOX");
                client.SendTaggedCommand("FETCH 1 (BODY[])", new[] { Imap4.IMAP_OK });
                client.SelectMailBox("INBOX");
                Assert.Equal(MailMessageFlags.None, client.GetMessageFlags(1) & MailMessageFlags.Seen);

                string uid1 = client.GetMessageUid(1), uid4 = client.GetMessageUid(4);
                client.SetMessageFlags(2, SetFlagsMethod.Add, MailMessageFlags.Deleted);
                client.SetMessageFlags(3, SetFlagsMethod.Add, MailMessageFlags.Deleted);
                client.SendTaggedCommand("EXPUNGE", new[] { Imap4.IMAP_OK });
                // Each EXPUNGE reply gives the number the message has at that moment: once 2 is
                // removed, the old 3 becomes 2, so both replies read "* 2 EXPUNGE".
                Assert.Equal(new[] { "* 2 EXPUNGE", "* 2 EXPUNGE" }, Array.FindAll(client.Response.ToArray(), line => line.EndsWith(" EXPUNGE")));

                // The range's lower end is an expunged UID: only the last message lies in it.
                client.SendTaggedCommand("UID FETCH " + (long.Parse(uid1) + 1) + ":" + uid4 + " (FLAGS)", new[] { Imap4.IMAP_OK });
                // The surviving fourth note is now numbered 2, and it is the only message in the
                // range.
                Assert.Equal(new[] { "* 2 FETCH (FLAGS () UID " + uid4 + ")" }, Array.FindAll(client.Response.ToArray(), line => line.StartsWith("* ")));
            }
        }

        [Fact]
        public void StatusWordEndsTheLine()
        {
            ResponseCodes codes = new ResponseCodes();
            // Each line holds just the tag, or *, and the status word, with nothing after it.
            Assert.Equal(Imap4.IMAP_OK, codes.Of("* OK"));
            Assert.Equal(Imap4.IMAP_NO, codes.Of("a0001 NO"));
            Assert.Equal(Imap4.IMAP_BAD, codes.Of("a0001 BAD"));
        }

        /// <summary>
        /// Deriving from Imap4 lets the test call GetResponseCode on a bare line without opening a
        /// connection.
        /// </summary>
        class ResponseCodes : Imap4
        {
            public int Of(string line)
            {
                return GetResponseCode(line);
            }
        }

        [Fact]
        public void MessagesAreNumberedInAppendOrderWithRisingUids()
        {
            using (Imap4 client = ConnectWithNotes(6))
            {
                client.SelectMailBox("INBOX");
                long uid = 0;
                for (int i = 1; i <= 6; i++)
                {
                    // SUBJECT matches substrings, so this works only while there are fewer than
                    // ten notes; with ten, "Note1" would also match "Note10".
                    Assert.Equal(new[] { i.ToString() }, client.SearchMessages("SUBJECT Note" + i));
                    long next = long.Parse(client.GetMessageUid(i));
                    // UIDs must rise strictly with the append order.
                    Assert.True(next > uid);
                    uid = next;
                }
            }
        }

        [Fact]
        public void StoresCopiesDeletesAndPurges()
        {
            using (Imap4 client = Connect())
            {
                client.CreateMailBox("Work");
                client.AppendMessage("INBOX", Message("One"), MailMessageFlags.None);
                client.AppendMessage("INBOX", Message("Two"), MailMessageFlags.None);
                client.SelectMailBox("INBOX");
                int one = int.Parse(client.SearchMessages("SUBJECT One")[0]);
                // With two messages numbered 1 and 2, the other message's number is 3 - one.
                int two = 3 - one;
                string uidTwo = client.GetMessageUid(two);

                client.SetMessageFlags(one, SetFlagsMethod.Add, MailMessageFlags.Answered | MailMessageFlags.Draft);
                // Replace sets Flagged as the message's whole flag set.
                client.UidSetMessageFlags(uidTwo, SetFlagsMethod.Replace, MailMessageFlags.Flagged);
                // Remove takes away only Draft, leaving Answered.
                client.SetMessageFlags(one, SetFlagsMethod.Remove, MailMessageFlags.Draft);
                Assert.Equal(MailMessageFlags.Answered, client.GetMessageFlags(one) & ~MailMessageFlags.Recent);
                Assert.Equal(MailMessageFlags.Flagged, client.UidGetMessageFlags(uidTwo));

                client.CopyMessage(one, "Work");
                client.UidCopyMessage(uidTwo, "Work");
                client.DeleteMessage(one);
                // Purging deletes the messages marked Deleted and leaves no mailbox selected, so
                // INBOX has to be selected again below.
                client.PurgeMessages();
                Assert.Equal(Imap4ConnectionState.Authenticated, client.ConnectionState);

                client.SelectMailBox("INBOX");
                Assert.Equal(1, client.CurrentMailBox.ExistsMessages);
                Assert.Equal(new[] { "1" }, client.SearchMessages("SUBJECT Two"));
                // After the purge, the remaining message is number 1.
                client.UidDeleteMessage(client.GetMessageUid(1));
                client.PurgeMessages();

                client.SelectMailBox("Work");
                Assert.Equal(2, client.CurrentMailBox.ExistsMessages);
                int copied = int.Parse(client.SearchMessages("SUBJECT One")[0]);
                // The copy keeps the flags the message had when it was copied.
                Assert.Equal(MailMessageFlags.Answered, client.GetMessageFlags(copied) & ~MailMessageFlags.Recent);
                client.SelectMailBox("INBOX");
                Assert.Equal(0, client.CurrentMailBox.ExistsMessages);
            }
        }

        [Fact]
        public void SelectOfMissingMailBoxIsRefused()
        {
            using (Imap4 client = Connect())
            {
                TcpClientError error = Assert.Throws<TcpClientError>(() => client.SelectMailBox("Missing"));
                Assert.Equal(Imap4.IMAP_NO, error.ErrorCode);
                Assert.Contains("NO Mailbox does not exist", error.Message);
                // A refused SELECT leaves the client Authenticated, so it can go on to select an
                // existing mailbox.
                Assert.Equal(Imap4ConnectionState.Authenticated, client.ConnectionState);
                client.SelectMailBox("INBOX");
                Assert.Equal(0, client.CurrentMailBox.ExistsMessages);
            }
        }
    }
}
