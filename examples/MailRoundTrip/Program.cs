/*
 * Runs an SMTP server and a POP3 server on free loopback ports. Both file handlers point at the
 * one mail folder, and both servers share one user account. It sends a message with a timestamped
 * subject through an Smtp client, then logs into POP3, prints and deletes every message there, and
 * checks that one of them carries that subject. The exit code is 0 on success, 1 when the message
 * is not read back or anything throws, and 2 for a wrong argument count. The finally block stops
 * both servers and disposes both handlers on every path after setup.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Expand.Net;

namespace MailRoundTrip
{
    // Sends one message through an SmtpServer into a mail folder and reads it back through a Pop3Server.
    // Usage: MailRoundTrip <mail folder>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly one argument is expected, the folder both handlers use.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: MailRoundTrip <mail folder>");
                return 2;
            }
            // The servers and both clients use this one account object, so the SMTP login and the
            // POP3 mailbox belong to the same user.
            MailUserAccountItem account = new MailUserAccountItem("user", "secret", "Mail User", "user@localhost");

            SmtpServer smtpServer = new SmtpServer();
            smtpServer.LocalBinding = "127.0.0.1";
            // Each server gets its own port from FreePort, so no fixed port has to be free on the
            // machine.
            smtpServer.Port = FreePort();
            smtpServer.HostName = "localhost";
            smtpServer.SaslFlags = ServerSaslFlags.UseLogin | ServerSaslFlags.UseCramMD5;
            smtpServer.UserAccounts.Add(account);
            SmtpFileHandler smtpHandler = new SmtpFileHandler();
            smtpHandler.MailBoxDir = args[0];
            smtpHandler.Server = smtpServer;

            Pop3Server pop3Server = new Pop3Server();
            pop3Server.LocalBinding = "127.0.0.1";
            pop3Server.Port = FreePort();
            pop3Server.UserAccounts.Add(account);
            Pop3FileHandler pop3Handler = new Pop3FileHandler();
            pop3Handler.MailBoxDir = args[0];
            pop3Handler.Server = pop3Server;

            try
            {
                smtpServer.Start();
                pop3Server.Start();
                Console.WriteLine("SMTP server on 127.0.0.1:{0}, POP3 server on 127.0.0.1:{1}, mail folder {2}",
                    smtpServer.Port, pop3Server.Port, args[0]);

                // The timestamp lets the check on found tell this run's message from messages
                // already lying in the folder.
                string subject = "Round trip " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                using (Smtp smtp = new Smtp())
                using (MailMessage message = new MailMessage())
                {
                    message.From = new EmailAddressItem("Sender", "sender@example.com");
                    message.ToList.Add(new EmailAddressItem(account.DisplayName, account.Email));
                    message.Subject = subject;
                    message.Bodies.AddText("Hello,\r\nthis message went through SMTP and came back through POP3.");
                    // Open sets the account's user name and password on the client before opening
                    // the connection.
                    Open(smtp, smtpServer.Port, account);
                    Console.WriteLine("SMTP: logged in as {0}", account.UserName);
                    smtp.Send(message);
                    Console.WriteLine("SMTP: sent \"{0}\" to {1}", subject, account.Email);
                    smtp.Close();
                }

                bool found = false;
                using (Pop3 pop3 = new Pop3())
                {
                    Open(pop3, pop3Server.Port, account);
                    Console.WriteLine("POP3: logged in as {0}, {1} message(s)", account.UserName, pop3.MessageCount);
                    // POP3 numbers messages from 1, so with 3 messages the loop retrieves 1, 2 and
                    // 3.
                    for (int i = 1; i <= pop3.MessageCount; i++)
                        using (MailMessage message = new MailMessage())
                        {
                            pop3.Retrieve(i, message);
                            Console.WriteLine("POP3: message {0}, subject \"{1}\", text:", i, message.Subject);
                            // The first body is read as a TextBody and its lines are printed
                            // indented.
                            foreach (string line in ((TextBody)message.Bodies[0]).Strings)
                                Console.WriteLine("  " + line);
                            // Every message read is deleted, older ones included, so earlier runs'
                            // mail does not pile up in the folder.
                            pop3.Delete(i);
                            // With |= found stays true once any message matches, and the loop
                            // still reads and deletes the rest.
                            found |= message.Subject == subject;
                        }
                    pop3.Close();
                    Console.WriteLine("POP3: read messages deleted");
                }
                // Reading back succeeded but no subject matched, which counts as a failure.
                if (!found)
                {
                    Console.Error.WriteLine("The message sent was not read back.");
                    return 1;
                }
                Console.WriteLine("Done.");
                return 0;
            }
            catch (Exception e)
            {
                // Any exception from starting, sending or retrieving ends up here; the finally
                // block still runs afterwards.
                Console.Error.WriteLine("Failed: " + e.Message);
                return 1;
            }
            finally
            {
                // The servers are stopped before their handlers are disposed.
                pop3Server.Stop();
                smtpServer.Stop();
                pop3Handler.Dispose();
                smtpHandler.Dispose();
            }
        }

        // Connects a client to a server on 127.0.0.1 and logs in with the account.
        static void Open(TcpCommandClient client, int port, MailUserAccountItem account)
        {
            // Loopback is used because both servers are bound to 127.0.0.1.
            client.Server = "127.0.0.1";
            client.Port = port;
            client.UserName = account.UserName;
            client.Password = account.Password;
            client.TimeOut = 10000;
            client.Open();
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. LocalEndpoint reports which one, and the
            // probe is stopped so a server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
