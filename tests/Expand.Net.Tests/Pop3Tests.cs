/*
 * Runs a Pop3 client against a Pop3Server on loopback. The server's Pop3FileHandler serves a
 * mailbox folder that the constructor fills with two message files for one account. Tests open
 * sessions through Client, which only configures the client, and check listing, UIDs, retrieval,
 * deletion applied at quit, reset and the login methods. Dispose stops the server, disposes the
 * handler and server, and deletes the temporary root.
 */
using System;
using System.IO;
using System.Net;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class Pop3Tests : IDisposable
    {
        /// <summary>
        /// The body line starting with a dot checks that dot-stuffing on the wire returns it
        /// unchanged.
        /// </summary>
        const string First = "From: Ann <ann@example.com>\r\nTo: user1@example.com\r\nSubject: First\r\n\r\nHello one\r\n.leading dot\r\n";
        const string Second = "From: bob@example.com\r\nTo: user1@example.com\r\nSubject: Second\r\n\r\nHello two\r\n";

        /// <summary>
        /// Each test instance gets its own root, so one test's deletions never reach another test's
        /// files.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "pop3-" + Guid.NewGuid().ToString("N"));
        readonly string file1, file2;
        readonly Pop3Server server = new Pop3Server();
        readonly Pop3FileHandler handler = new Pop3FileHandler();

        public Pop3Tests()
        {
            // The layout SmtpFileHandler writes: MailBoxDir, a folder per user, MAILnnnnnnnn.MSG files.
            string box = Path.Combine(root, "user1");
            Directory.CreateDirectory(box);
            file1 = Path.Combine(box, "MAIL00000001.MSG");
            file2 = Path.Combine(box, "MAIL00000002.MSG");
            File.WriteAllText(file1, First);
            File.WriteAllText(file2, Second);

            server.UserAccounts.Add(new MailUserAccountItem("user1", "secret", "User One", "user1@example.com"));
            // Port 0 lets the OS choose a free port. It is read and released before the server
            // binds it.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.LocalBinding = "127.0.0.1";
            handler.MailBoxDir = root;
            handler.Server = server;
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            handler.Dispose();
            server.Dispose();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Returns an unopened client so a test can change settings such as UseSasl or UserName
        /// before Open.
        /// </summary>
        Pop3 Client(string password)
        {
            Pop3 pop = new Pop3();
            pop.Server = "127.0.0.1";
            pop.Port = server.Port;
            pop.UserName = "user1";
            pop.Password = password;
            pop.TimeOut = 10000;
            return pop;
        }

        [Fact]
        public void ReadsSizesUidsAndMessagesAndQuitRemovesTheDeletedFile()
        {
            long size1 = new FileInfo(file1).Length, size2 = new FileInfo(file2).Length;
            using (Pop3 pop = Client("secret"))
            {
                pop.Open();
                Assert.Equal(2, pop.MessageCount);
                // The file system decides the order of the files, so the UIDs tell which number is which.
                string[] uids = pop.GetUIDList();
                // Message numbers start at 1, so the index is shifted by one. With exactly two
                // messages the other number is 3 minus it; for example, first 2 gives second 1.
                // The expected UID is the file name with ':' in place of the dot, then ':' and the
                // byte size.
                int first = Array.IndexOf(uids, "MAIL00000001:MSG:" + size1) + 1, second = 3 - first;
                Assert.Equal(2, uids.Length);
                Assert.Equal("MAIL00000002:MSG:" + size2, pop.GetUID(second));
                Assert.Equal(size1, pop.GetSize(first));

                using (MailMessage message = new MailMessage())
                {
                    pop.Retrieve(first, message);
                    Assert.Equal("First", message.Subject);
                    Assert.Equal("ann@example.com", message.From.Email);
                    Assert.Equal(new[] { "Hello one", ".leading dot" }, ((TextBody)message.Bodies[0]).Strings);
                }
                using (MailMessage header = new MailMessage())
                {
                    pop.RetrieveHeader(second, header);
                    Assert.Equal("Second", header.Subject);
                    Assert.Equal("bob@example.com", header.From.Email);
                }

                // Delete only marks the message. The file stays until Close ends the session,
                // after which only the other file remains.
                pop.Delete(first);
                Assert.True(File.Exists(file1));
                pop.Close();
            }
            Assert.False(File.Exists(file1));
            Assert.True(File.Exists(file2));
        }

        [Fact]
        public void ApopAndCramMD5LogInAndAWrongPasswordIsRefused()
        {
            // With AUTH refused, a SASL client falls back to APOP against the greeting's timestamp.
            server.UseAuth = Pop3AuthMode.UsePOPAuth;
            using (Pop3 pop = Client("secret"))
            {
                pop.UseSasl = true;
                pop.Open();
                Assert.Equal(2, pop.MessageCount);
            }

            // SaslOnly leaves no fallback, so this login must succeed through CRAM-MD5.
            server.UseAuth = Pop3AuthMode.UseBoth;
            server.SaslFlags = ServerSaslFlags.UseCramMD5;
            using (Pop3 pop = Client("secret"))
            {
                pop.UseSasl = true;
                pop.SaslOnly = true;
                pop.Open();
                Assert.Equal(2, pop.MessageCount);
            }

            // The server's -ERR text is carried in the exception message.
            using (Pop3 pop = Client("wrong"))
            {
                SocketError error = Assert.ThrowsAny<SocketError>(() => pop.Open());
                Assert.Contains("-ERR authentication failed", error.Message);
            }
        }

        [Fact]
        public void AnAccountThatNeverGotMailLogsInToAnEmptyMailbox()
        {
            // This account has no folder under MailBoxDir, yet it logs in and sees zero messages.
            server.UserAccounts.Add(new MailUserAccountItem("user2", "secret", "User Two", "user2@example.com"));
            using (Pop3 pop = Client("secret"))
            {
                pop.UserName = "user2";
                pop.Open();
                Assert.Equal(0, pop.MessageCount);
                pop.Close();
            }
        }

        [Fact]
        public void ResetUndoesADeletion()
        {
            using (Pop3 pop = Client("secret"))
            {
                pop.Open();
                pop.Delete(2);
                // A message marked deleted can no longer be retrieved in the same session.
                SocketError error = Assert.ThrowsAny<SocketError>(() => pop.Retrieve(2, null));
                Assert.Contains("-ERR no such message", error.Message);

                // Reset clears the deletion mark, so the count returns to 2 and closing the
                // session removes neither file.
                pop.Reset();
                Assert.Equal(2, pop.MessageCount);
                pop.Close();
            }
            Assert.True(File.Exists(file1) && File.Exists(file2));
        }
    }
}
