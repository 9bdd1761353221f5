/*
 * Runs an Smtp client against an SmtpServer in the same process on a free loopback port, with an
 * SmtpFileHandler storing each delivered mail under a per-test temp folder, one subfolder per
 * account. xUnit builds a new instance for every test, so the constructor configures and starts a
 * fresh server, and Dispose stops it, disposes the handler and deletes the folder. Tests hook
 * server events (CommandReceived, RecipientTo) to observe or steer the dialogue. They then read
 * the mailboxes back through MailMessage to check what arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    // Smtp against an SmtpServer whose SmtpFileHandler writes each recipient's mail into its folder.
    public class SmtpTests : IDisposable
    {
        readonly string mailDir = Path.Combine(Path.GetTempPath(), "smtp" + Guid.NewGuid().ToString("N"));
        readonly SmtpServer server = new SmtpServer();
        readonly SmtpFileHandler handler = new SmtpFileHandler();

        public SmtpTests()
        {
            // Binding to port 0 lets the OS pick a free port. The probe is stopped at once so the
            // server can bind the same port.
            System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            server.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.LocalBinding = "127.0.0.1";
            server.HostName = "mail.test";
            // NTLM needs Windows' SSPI
            server.SaslFlags = ServerSaslFlags.UseLogin | ServerSaslFlags.UseCramMD5;
            // The accounts' addresses are the local mailboxes: mail to them is accepted, and
            // anything else counts as relaying.
            server.UserAccounts.Add(new MailUserAccountItem("alice", "secret", "Alice", "alice@test.local"));
            server.UserAccounts.Add(new MailUserAccountItem("bob", "hidden", "Bob", "bob@test.local"));
            handler.MailBoxDir = mailDir;
            handler.Server = server;
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            handler.Dispose();
            if (Directory.Exists(mailDir))
                Directory.Delete(mailDir, true);
        }

        Smtp Client(string user, string password, bool useSasl)
        {
            Smtp smtp = new Smtp();
            smtp.Server = "127.0.0.1";
            smtp.Port = server.Port;
            smtp.TimeOut = 10000;
            smtp.HostName = "client.test";
            smtp.UserName = user;
            smtp.Password = password;
            smtp.UseSasl = useSasl;
            return smtp;
        }

        static MailMessage Message(string subject, string to)
        {
            MailMessage message = new MailMessage();
            message.From = new EmailAddressItem("Carol", "carol@remote.test");
            message.ToList.Add(new EmailAddressItem(to));
            message.CcList.Add(new EmailAddressItem("Bob", "bob@test.local"));
            message.Subject = subject;
            // The line starting with a dot tests SMTP dot-stuffing. The client must double the dot
            // and the server must strip it again, and the first test checks that the line comes
            // back unchanged.
            message.Bodies.AddText("Hello\r\n.a line with a leading dot\r\nBye");
            return message;
        }

        string[] Mailbox(string user)
        {
            string dir = Path.Combine(mailDir, user);
            // A missing folder gives an empty array, so a mailbox with no deliveries can be
            // asserted empty. The sort by file name lets the first test match files to send order.
            string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
            Array.Sort(files);
            return files;
        }

        [Fact]
        public void LoginAndCramMD5DeliverToEveryRecipientsMailbox()
        {
            List<string> auth = new List<string>();
            server.CommandReceived += delegate(object sender, CommandReceivedEventArgs e)
            {
                // Records the mechanism named after AUTH in each session.
                if (e.CommandParams.RawCommand.StartsWith("AUTH"))
                    auth.Add(e.CommandParams.Parameters);
            };
            // Without SASL the client authenticates with LOGIN and with SASL it uses CRAM-MD5,
            // hence the expected order. Every message goes To the first account and Cc the second,
            // so each mailbox gets two files.
            foreach (bool useSasl in new bool[] { false, true })
                using (Smtp smtp = Client("alice", "secret", useSasl))
                {
                    smtp.Open();
                    smtp.Send(Message("Report " + useSasl, "Alice <alice@test.local>"));
                    smtp.Close();
                }

            Assert.Equal(new[] { "LOGIN", "CRAM-MD5" }, auth);
            foreach (string user in new[] { "alice", "bob" })
            {
                string[] files = Mailbox(user);
                Assert.Equal(2, files.Length);
                for (int i = 0; i < files.Length; i++)
                {
                    DataStringCollection source = new DataStringCollection();
                    using (Stream stream = File.OpenRead(files[i]))
                        source.LoadFromStream(stream);
                    using (MailMessage message = new MailMessage())
                    {
                        message.LoadMessage(source);
                        Assert.Equal(i == 0 ? "Report False" : "Report True", message.Subject);
                        Assert.Equal("carol@remote.test", message.From.Email);
                        Assert.Equal("alice@test.local", message.ToList[0].Email);
                        Assert.Equal(new[] { "Hello", ".a line with a leading dot", "Bye" }, ((TextBody)message.Bodies[0]).Strings);
                    }
                }
            }
        }

        [Fact]
        public void RefusedRecipientFailsSendWithTheServersReplyCode()
        {
            server.RecipientTo += delegate(object sender, SmtpRecipientToEventArgs e)
            {
                // Disabling the Cc recipient makes the server reject it, and Send then fails as a
                // whole with reply 550.
                if (e.RcptTo == "bob@test.local")
                    e.Action = SmtpRcptToAction.Disabled;
            };
            using (Smtp smtp = Client("", "", false))
            {
                smtp.Open();
                TcpClientError error = Assert.ThrowsAny<TcpClientError>(() => smtp.Send(Message("x", "alice@test.local")));
                Assert.Equal(550, error.ErrorCode);
                Assert.Contains("disabled", error.Message);
                // without a login only local mailboxes take mail
                smtp.Reset();
                // This recipient is not a local account and the session is not authenticated, so
                // the server refuses to relay.
                error = Assert.ThrowsAny<TcpClientError>(() => smtp.Send(Message("x", "dave@elsewhere.test")));
                Assert.Contains("Relaying denied", error.Message);
            }
            // Neither attempt delivered anything, not even to the accepted recipient.
            Assert.Empty(Mailbox("alice"));
        }

        [Fact]
        public void AuthLoginTakesTheUserNameAsInitialResponse()
        {
            using (Smtp smtp = Client("", "", false))
            {
                smtp.Open();
                // The base64 user name goes as an initial response on AUTH LOGIN, so the server
                // skips the user name prompt and answers 334 with the base64 password prompt.
                smtp.SendCommandSync("AUTH LOGIN {0}", new[] { 334 }, Encoder.EncodeToString("alice", EncodeMethod.Base64));
                Assert.Equal("334 " + Encoder.EncodeToString("Password:", EncodeMethod.Base64), smtp.Response[0]);
                // 235 is the SMTP reply for successful authentication.
                smtp.SendCommandSync(Encoder.EncodeToString("secret", EncodeMethod.Base64), new[] { 235 });
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            foreach (bool useSasl in new bool[] { false, true })
                using (Smtp smtp = Client("alice", "wrong", useSasl))
                    Assert.Equal(535, Assert.ThrowsAny<TcpClientError>(() => smtp.Open()).ErrorCode);
        }
    }
}
