/*
 * Tests SmtpRelay, EmailValidator and BounceChecker against local servers. There are per-domain
 * SMTP servers writing to mailbox folders under a temporary root, a DNS server serving MX zone
 * files, and, in the bounce test, a POP3 server reading a prepared mailbox. Each exchanger
 * resolves to localhost but every domain listens on a different port, so the relay and validator
 * are pointed at the right port explicitly. Everything created goes into parts and is disposed in
 * that order, then the root is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    // A DnsServer gives a.test and b.test MX records pointing at this machine; each domain has its own
    // SmtpServer with an SmtpFileHandler. nomx.test has no records at all.
    public class RelayTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "relay" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Servers, handlers and clients are disposed in the order they were added.
        /// </summary>
        readonly List<IDisposable> parts = new List<IDisposable>();
        readonly DnsServer dns = new DnsServer();
        readonly Dictionary<string, SmtpServer> smtp = new Dictionary<string, SmtpServer>();

        public RelayTests()
        {
            string zones = Path.Combine(root, "zones");
            Directory.CreateDirectory(zones);
            foreach (string domain in new[] { "a", "b" })
            {
                // One zone file per domain, holding a single MX line that points at localhost.
                File.WriteAllText(Path.Combine(zones, domain + "_test.txt"), domain + ".test MX 3600 10 localhost\r\n");
                SmtpServer server = new SmtpServer();
                server.Port = FreePort(SocketType.Stream, ProtocolType.Tcp);
                server.LocalBinding = "127.0.0.1";
                server.HostName = "mx." + domain + ".test";
                // Each server has one account, and its handler writes that account's mail under
                // root, then the domain, then the account folder, which is where Mailbox looks.
                server.SaslFlags = ServerSaslFlags.UseLogin | ServerSaslFlags.UseCramMD5;
                server.UserAccounts.Add(new MailUserAccountItem("alice", "x", "Alice", "alice@" + domain + ".test"));
                SmtpFileHandler handler = new SmtpFileHandler();
                handler.MailBoxDir = Path.Combine(root, domain);
                handler.Server = server;
                parts.Add(server);
                parts.Add(handler);
                server.Start();
                // The servers are keyed by domain so the relay's MxResolved handler and the
                // validator can find each server's port.
                smtp[domain + ".test"] = server;
            }
            dns.LocalBinding = "127.0.0.1";
            dns.Port = FreePort(SocketType.Dgram, ProtocolType.Udp);
            DnsFileHandler dnsHandler = new DnsFileHandler();
            dnsHandler.HandedZonesPath = zones;
            dnsHandler.CachedZonesPath = Path.Combine(root, "cache");
            dnsHandler.Server = dns;
            parts.Add(dns);
            parts.Add(dnsHandler);
            dns.Start();
        }

        public void Dispose()
        {
            foreach (IDisposable part in parts) part.Dispose();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Binds a socket of the given kind to port 0 and returns the port the OS assigned. The
        /// socket closes on leaving, which frees the port for the server. It is used for both TCP
        /// and UDP.
        /// </summary>
        static int FreePort(SocketType type, ProtocolType protocol)
        {
            using (Socket s = new Socket(AddressFamily.InterNetwork, type, protocol))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// The account folder may not exist before any delivery, so a missing folder counts as an
        /// empty mailbox.
        /// </summary>
        string[] Mailbox(string domain)
        {
            string dir = Path.Combine(root, domain, "alice");
            return Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];
        }

        // Each domain's server listens on its own port, so the relay takes it from the domain being resolved.
        SmtpRelay Relay()
        {
            SmtpRelay relay = new SmtpRelay();
            relay.DnsServer = "127.0.0.1";
            relay.Dns.Port = dns.Port;
            relay.Dns.TimeOut = 5000;
            relay.TimeOut = 10000;
            relay.HostName = "client.test";
            // Domains with no entry in smtp leave Port as it was.
            relay.MxResolved += delegate(object sender, ResolveMxEventArgs e)
            {
                if (smtp.ContainsKey(e.Domain))
                    relay.Port = smtp[e.Domain].Port;
            };
            parts.Add(relay);
            return relay;
        }

        // Each MessageRelayed event as "domain=recipient,recipient".
        static List<string> Relayed(SmtpRelay relay)
        {
            List<string> relayed = new List<string>();
            relay.MessageRelayed += delegate(object sender, RelayMessageEventArgs e)
            {
                relayed.Add(e.Domain + "=" + string.Join(",", e.Recipients));
            };
            return relayed;
        }

        /// <summary>
        /// Each address string is parsed as given, so a display name travels with the recipient.
        /// </summary>
        static MailMessage Message(params string[] to)
        {
            MailMessage message = new MailMessage();
            message.From = new EmailAddressItem("Carol", "carol@remote.test");
            foreach (string address in to)
                message.ToList.Add(new EmailAddressItem(address));
            message.Subject = "Relayed";
            message.Bodies.AddText("Hello");
            return message;
        }

        [Fact]
        public void RelayDeliversEachDomainsCopyToItsOwnExchanger()
        {
            SmtpRelay relay = Relay();
            List<string> relayed = Relayed(relay);
            relay.Send(Message("alice@a.test", "Alice <alice@b.test>"));

            // Events and statuses come one per domain, in the order the domains first appear. The
            // recipient text keeps its display name.
            Assert.Equal(new[] { "a.test=alice@a.test", "b.test=Alice <alice@b.test>" }, relayed);
            Assert.Equal(2, relay.StatusList.Count);
            foreach (SmtpRelayStatus status in relay.StatusList)
            {
                Assert.True(status.IsSent);
                // MailServer is the exchanger name from the MX record, not the address the port
                // was mapped to.
                Assert.Equal("localhost", status.MailServer);
                Assert.Equal(250, status.ResponseCode);
            }
            Assert.Equal("a.test", relay.StatusList[0].Domain);
            Assert.Equal("b.test", relay.StatusList[1].Domain);
            Assert.Single(Mailbox("a"));
            Assert.Single(Mailbox("b"));
        }

        [Fact]
        public void RelayReportsADomainWithoutExchangerAsFailed()
        {
            SmtpRelay relay = Relay();
            // A domain with no MX record gets a failed status with no MailServer, while the other
            // domain is still delivered.
            relay.Send(Message("alice@a.test", "bob@nomx.test"));

            Assert.Equal(2, relay.StatusList.Count);
            Assert.True(relay.StatusList[0].IsSent);
            SmtpRelayStatus failed = relay.StatusList[1];
            Assert.Equal("nomx.test", failed.Domain);
            Assert.False(failed.IsSent);
            Assert.Null(failed.MailServer);
            Assert.Single(Mailbox("a"));
        }

        [Fact]
        public void RelayKeepsADomainThatStartsWithAnotherOffItsExchanger()
        {
            SmtpRelay relay = Relay();
            List<string> relayed = Relayed(relay);
            // a.testing begins with a.test, but only the exact domain is relayed and the other one
            // fails.
            relay.Send(Message("alice@a.test", "bob@a.testing"));

            Assert.Equal(new[] { "a.test=alice@a.test" }, relayed);
            Assert.False(relay.StatusList[1].IsSent);
        }

        EmailValidator Validator(EmailValidationLevel level)
        {
            EmailValidator validator = new EmailValidator();
            validator.ValidationLevel = level;
            validator.DnsServer = "127.0.0.1";
            validator.Dns.Port = dns.Port;
            validator.Dns.TimeOut = 5000;
            // The SMTP and mailbox checks all go to a.test's server, so only addresses there can
            // pass those levels.
            validator.SmtpClient.Port = smtp["a.test"].Port;
            validator.TimeOut = 10000;
            validator.HostName = "client.test";
            validator.EmailFrom = "carol@remote.test";
            // The blacklisted address is Invalid at every level, syntax included, as the table
            // below expects.
            validator.BlackList = new[] { "spam@a.test" };
            parts.Add(validator);
            return validator;
        }

        [Fact]
        public void ValidatorGivesTheResultOfEachLevel()
        {
            string[] addresses = { "alice@a.test", "alice at a.test", "alice@nomx.test", "spam@a.test" };
            // One row per level and one column per entry in addresses. Each level reports its own
            // Ok value for the good address. The address without '@' fails syntax, and the domain
            // without MX passes syntax only.
            var expected = new Dictionary<EmailValidationLevel, EmailValidationResult[]>
            {
                { EmailValidationLevel.Syntax, new[] { EmailValidationResult.SyntaxOk, EmailValidationResult.Invalid, EmailValidationResult.SyntaxOk, EmailValidationResult.Invalid } },
                { EmailValidationLevel.Domain, new[] { EmailValidationResult.DomainOk, EmailValidationResult.Invalid, EmailValidationResult.Invalid, EmailValidationResult.Invalid } },
                { EmailValidationLevel.Smtp, new[] { EmailValidationResult.SmtpOk, EmailValidationResult.Invalid, EmailValidationResult.Invalid, EmailValidationResult.Invalid } },
                { EmailValidationLevel.Mailbox, new[] { EmailValidationResult.MailboxOk, EmailValidationResult.Invalid, EmailValidationResult.Invalid, EmailValidationResult.Invalid } },
            };
            foreach (var level in expected)
            {
                EmailValidator validator = Validator(level.Key);
                for (int i = 0; i < addresses.Length; i++)
                    Assert.True(level.Value[i] == validator.Validate(addresses[i]), level.Key + " " + addresses[i]);
            }
        }

        [Fact]
        public void ValidatorFindsTheServerButNotAMailboxItRefuses()
        {
            List<string> refused = new List<string>();
            // Records every RCPT TO that the a.test server does not accept.
            smtp["a.test"].RecipientTo += delegate(object sender, SmtpRecipientToEventArgs e)
            {
                if (e.Action != SmtpRcptToAction.AddressOk)
                    refused.Add(e.RcptTo);
            };
            // The server refuses the unknown mailbox, so the Mailbox level stops at SmtpOk instead
            // of MailboxOk.
            Assert.Equal(EmailValidationResult.SmtpOk, Validator(EmailValidationLevel.Mailbox).Validate("nobody@a.test"));
            Assert.Equal(new[] { "nobody@a.test" }, refused);
        }

        /// <summary>
        /// A hard bounce: a 550 reply for the probed address, plus the original headers including
        /// the X-BounceCheck line a probe carries.
        /// </summary>
        const string Bounce =
            "From: Mail Delivery System <MAILER-DAEMON@mx.a.test>\r\nTo: carol@remote.test\r\nSubject: Undelivered Mail Returned to Sender\r\n\r\n" +
            "<alice@a.test>: host mx.a.test said: 550 5.1.1 User unknown (in reply to RCPT TO command)\r\n\r\n" +
            "--- original headers ---\r\nTo: alice@a.test\r\nX-BounceCheck: alice@a.test\r\n";
        /// <summary>
        /// A delay notice with a 421 reply, which is a temporary failure.
        /// </summary>
        const string Deferred =
            "From: MAILER-DAEMON@mx.b.test\r\nTo: carol@remote.test\r\nSubject: Delayed Mail\r\n\r\n" +
            "<bob@b.test>: 421 Too many connections, will retry\r\n";
        /// <summary>
        /// An ordinary message, not a bounce.
        /// </summary>
        const string Other = "From: dave@b.test\r\nTo: carol@remote.test\r\nSubject: Lunch\r\n\r\nNoon?\r\n";

        [Fact]
        public void BounceCheckerSendsProbesAndSortsTheBouncesItReadsBack()
        {
            BounceChecker checker = new BounceChecker();
            parts.Add(checker);
            List<string> sent = new List<string>();
            checker.ValidationSent += delegate(object sender, ValidationSentEventArgs e) { sent.Add(e.EmailToValidate); };
            using (Smtp client = new Smtp())
            {
                client.Server = "127.0.0.1";
                client.Port = smtp["a.test"].Port;
                client.TimeOut = 10000;
                client.HostName = "client.test";
                client.Open();
                // Sends one probe per address through the already open client and raises
                // ValidationSent for each. The probe lands in a.test's mailbox with the
                // X-BounceCheck header.
                checker.Send(new[] { "alice@a.test" }, "carol@remote.test", client);
                client.Close();
            }
            Assert.Equal(new[] { "alice@a.test" }, sent);
            Assert.Contains("X-BounceCheck: alice@a.test", File.ReadAllText(Assert.Single(Mailbox("a"))));

            // carol's POP3 mailbox, in the layout SmtpFileHandler writes, holds what came back
            string box = Path.Combine(root, "pop", "carol");
            Directory.CreateDirectory(box);
            string[] files = { "MAIL00000001.MSG", "MAIL00000002.MSG", "MAIL00000003.MSG" };
            string[] texts = { Bounce, Deferred, Other };
            for (int i = 0; i < files.Length; i++)
                File.WriteAllText(Path.Combine(box, files[i]), texts[i]);
            Pop3Server popServer = new Pop3Server();
            popServer.Port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            popServer.LocalBinding = "127.0.0.1";
            popServer.UserAccounts.Add(new MailUserAccountItem("carol", "pw", "Carol", "carol@remote.test"));
            Pop3FileHandler popHandler = new Pop3FileHandler();
            popHandler.MailBoxDir = Path.Combine(root, "pop");
            popHandler.Server = popServer;
            parts.Add(popServer);
            parts.Add(popHandler);
            popServer.Start();

            // Only hard-failed bounces are deleted from the server. The file check at the end
            // confirms it: the first file is gone, while the delay notice and the ordinary message
            // stay.
            checker.DeleteMessages = BounceDeleteFlags.Failed;
            using (Pop3 pop = new Pop3())
            {
                pop.Server = "127.0.0.1";
                pop.Port = popServer.Port;
                pop.UserName = "carol";
                pop.Password = "pw";
                pop.TimeOut = 10000;
                // CheckBounced is handed the Pop3 client unopened.
                Assert.False(checker.CheckBounced(new[] { "alice@a.test", "bob@b.test" }, pop));
            }

            // The 550 bounce counts as Failed and the 421 notice as TemporaryFailed, while the
            // ordinary message counts as neither. All holds both sorted addresses.
            Assert.Equal(new[] { "alice@a.test" }, checker.BouncedEmails.Failed.ToArray());
            Assert.Equal(new[] { "bob@b.test" }, checker.BouncedEmails.TemporaryFailed.ToArray());
            Assert.Equal(2, checker.BouncedEmails.All.Count);
            Assert.Empty(checker.BouncedEmails.Blocked);
            Assert.Equal(new[] { false, true, true }, Array.ConvertAll(files, f => File.Exists(Path.Combine(box, f))));
        }
    }
}
