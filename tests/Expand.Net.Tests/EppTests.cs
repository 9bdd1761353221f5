/*
 * Runs the library's EPP client and server against each other over loopback TCP, and also tests
 * the frame reader on its own. Each socket test starts a fresh EppServer on a free port with one
 * account and one object and extension URI. The test then drives it either with the Epp client or
 * with a raw TcpClient that writes length-prefixed frames by hand. The CommandReceived handler
 * answers only domain checks and leaves other commands unhandled. ReadFrame and ReadBytes decode
 * the four-byte big-endian length header, which counts itself, and ShortReads caps reads at two
 * bytes to test that partial reads are joined.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace Expand.Net.Tests
{
    public class EppTests
    {
        /// <summary>
        /// The server advertises these URIs and the client requests them; the first test asserts
        /// the greeting lists exactly these.
        /// </summary>
        const string DomainUri = "urn:ietf:params:xml:ns:domain-1.0";
        const string SecDnsUri = "urn:ietf:params:xml:ns:secDNS-1.1";

        static EppServer StartServer()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
            // the EppServer can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new EppServer
            {
                Port = port, LocalBinding = "127.0.0.1",
                ManagedObjects = new[] { DomainUri }, ManagedExtensions = new[] { SecDnsUri }
            };
            // This is the only account; Client uses this name with a chosen password, so any other
            // password makes login fail.
            server.UserAccounts.Add(new UserAccountItem("registrar", "secret"));
            server.Start();
            return server;
        }

        /// <summary>
        /// The client is only configured here; Open must be called before Login, as the tests do.
        /// </summary>
        static Epp Client(EppServer server, string password)
        {
            return new Epp
            {
                Server = "127.0.0.1", Port = server.Port, TimeOut = 10000, UserName = "registrar", Password = password,
                RequestObjects = new[] { DomainUri }, RequestExtensions = new[] { SecDnsUri }
            };
        }

        // Answers a domain check: every name is available.
        static void AnswerCheck(EppServer server, EppCommandEventArgs e)
        {
            // Any command without a check element, such as login or logout, returns here without
            // setting Handled, so the server deals with it.
            XmlNode check = XmlUtils.GetNodeByName(e.Command, "check");
            if (check == null)
                return;
            var response = new DataXmlCollection();
            response.Add("<?xml version=\"1.0\" encoding=\"UTF-8\"?><epp xmlns=\"urn:ietf:params:xml:ns:epp-1.0\"><response>");
            response.Add(server.GetResponseStatus(EppServer.CommandCompletedCode, EppServer.CommandCompleted));
            // check.InnerText joins the text under check, so a single name such as example.com
            // yields just that name, marked available with avail="1".
            response.Add("<resData><domain:chkData xmlns:domain=\"" + DomainUri + "\"><domain:cd><domain:name avail=\"1\">" +
                check.InnerText + "</domain:name></domain:cd></domain:chkData></resData>");
            // The transaction info carries the client's clTRID back, which the first test asserts.
            response.Add(server.GetTransactionInfo(e.Connection));
            response.Add("</response></epp>");
            server.SendResponse(e.Connection, response);
            // Handled tells the server this command has already been answered.
            e.Handled = true;
        }

        [Fact]
        public void ClientLogsInChecksDomainAndLogsOut()
        {
            using (var server = StartServer())
            using (var client = Client(server, "secret"))
            {
                // The close handler sets this so the test can wait until the server reports the
                // connection closed.
                var closed = new ManualResetEvent(false);
                // authorizedAtClose starts true, so the final assert passes only if the close
                // handler really saw an unauthorized connection.
                bool authorizedAtCheck = false, authorizedAtClose = true;
                string commandName = null;
                server.CommandReceived += (s, e) =>
                {
                    // This is overwritten on every command, so its value after the check shows
                    // that login had taken effect by then.
                    authorizedAtCheck = e.Connection.IsAuthorized;
                    // FirstChild of the received command is the element the client placed inside
                    // command; later asserts read this name.
                    commandName = e.Command.FirstChild.Name;
                    AnswerCheck(server, e);
                };
                server.ConnectionClosed += (s, e) =>
                {
                    // The cast to EppCommandConnection is needed to read IsAuthorized.
                    authorizedAtClose = ((EppCommandConnection)e.Connection).IsAuthorized;
                    closed.Set();
                };

                // Open reads the greeting, and its service menu fills ServerInfo.
                client.Open();
                Assert.Equal(new[] { DomainUri }, client.ServerInfo.Objects);
                Assert.Equal(new[] { SecDnsUri }, client.ServerInfo.Extensions);

                client.Login();
                Assert.True(client.Authorized);
                // 1000 is the EPP result code for a successful command.
                Assert.Equal(1000, client.StatusCode);

                // Hello asks for a fresh greeting, which becomes the latest Response.
                client.Hello();
                Assert.Contains("<greeting>", client.Response.ToString());

                client.SendCommand("<check><domain:check xmlns:domain=\"" + DomainUri + "\">" +
                    "<domain:name>example.com</domain:name></domain:check></check>");
                Assert.True(authorizedAtCheck);
                Assert.Equal(1000, client.StatusCode);
                string response = client.Response.ToString();
                Assert.Contains("<domain:name avail=\"1\">example.com</domain:name>", response);
                // The reply must echo the client transaction id that SendCommand generated.
                Assert.Contains("<clTRID>" + client.LastTransactionId + "</clTRID>", response);

                // The node overload sends the command element itself, not only its children.
                var command = new XmlDocument();
                command.LoadXml("<check><domain:check xmlns:domain=\"" + DomainUri + "\">" +
                    "<domain:name>example.net</domain:name></domain:check></check>");
                client.SendCommand(command.DocumentElement);
                Assert.Equal("check", commandName);
                Assert.Contains("<domain:name avail=\"1\">example.net</domain:name>", client.Response.ToString());

                // RFC 5734: the server ends the session and closes the connection after logout.
                client.Logout();
                Assert.False(client.Authorized);
                // 1500 means the command succeeded and the session is ending.
                Assert.Equal(1500, client.StatusCode);
                // The test waits up to ten seconds and fails if the server never reports the
                // close.
                Assert.True(closed.WaitOne(10000), "ConnectionClosed");
                Assert.False(authorizedAtClose);
                client.Close();
            }
        }

        [Fact]
        public void WrongPasswordGivesEppErrorWithResultCode()
        {
            using (var server = StartServer())
            using (var client = Client(server, "wrong"))
            {
                client.Open();
                // A wrong password must throw instead of returning, and the client must stay
                // unauthorized.
                EppError error = Assert.Throws<EppError>(() => client.Login());
                // 2200 is the EPP authentication error code; the message must equal the server's
                // own error text.
                Assert.Equal(2200, error.ErrorCode);
                Assert.Equal(EppServerError.AuthenticationError, error.Message);
                Assert.False(client.Authorized);
                client.Close();
            }
        }

        /// <summary>
        /// Reads one EPP frame. The header value includes its own four bytes, so a header of
        /// 0,0,1,44 gives 300, and 296 payload bytes follow.
        /// </summary>
        static string ReadFrame(Stream stream)
        {
            byte[] header = ReadBytes(stream, 4);
            int length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            return Encoding.UTF8.GetString(ReadBytes(stream, length - 4));
        }

        /// <summary>
        /// The loop is needed because Stream.Read may return fewer bytes than asked. A return of 0
        /// means the peer closed, which fails the test instead of looping forever.
        /// </summary>
        static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count; )
            {
                int n = stream.Read(buffer, done, count - done);
                Assert.True(n > 0, "connection closed");
                done += n;
            }
            return buffer;
        }

        /// <summary>
        /// Caps every read at two bytes, so reading a four-byte length takes two reads.
        /// </summary>
        class ShortReads : MemoryStream
        {
            public ShortReads(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 2));
        }

        [Fact]
        public void FrameLengthIsReadAcrossShortReads()
        {
            // The first four bytes are 0x0000012C, which is 256 + 44 = 300; only two bytes remain
            // after them.
            var stream = new ShortReads(new byte[] { 0, 0, 1, 44, 0, 0 });
            Assert.Equal(300, EppUtils.ReadInt32(stream));
            // With two bytes left, ReadInt32 must throw EndOfStreamException instead of returning
            // a partial value.
            Assert.Throws<EndOfStreamException>(() => EppUtils.ReadInt32(stream));
        }

        [Fact]
        public void ServerJoinsCommandFrameSplitAcrossReads()
        {
            using (var server = StartServer())
            using (var socket = new System.Net.Sockets.TcpClient())
            {
                int reads = 0;
                // Counts the server's read events; Interlocked is used because the event fires on
                // a server thread.
                server.ConnectionRead += (s, e) => Interlocked.Increment(ref reads);
                socket.ReceiveTimeout = 10000;
                socket.Connect(IPAddress.Loopback, server.Port);
                Stream stream = socket.GetStream();
                // The server sends its greeting as the first frame as soon as a client connects.
                Assert.Contains("<greeting>", ReadFrame(stream));

                byte[] xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<epp xmlns=\"urn:ietf:params:xml:ns:epp-1.0\"><command><login><clID>registrar</clID><pw>secret</pw>" +
                    "<options><version>1.0</version><lang>en</lang></options><svcs><objURI>" + DomainUri + "</objURI></svcs>" +
                    "</login><clTRID>ABC-1</clTRID></command></epp>");
                // The frame length counts the four header bytes as well as the XML.
                int length = xml.Length + 4;
                // The length header, the first part and the rest of the frame each reach the server in a read of its own.
                stream.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
                // Polls every 50 ms, for up to ten seconds, until the server has read the header,
                // so the next write cannot merge into that read.
                for (int i = 0; i < 200 && reads < 1; i++)
                    Thread.Sleep(50);
                stream.Write(xml, 0, 100);
                for (int i = 0; i < 200 && reads < 2; i++)
                    Thread.Sleep(50);
                // This last part completes the login command, and only then can the server reply.
                stream.Write(xml, 100, xml.Length - 100);

                string response = ReadFrame(stream);
                Assert.Contains("<result code=\"1000\">", response);
                Assert.Contains("<clTRID>ABC-1</clTRID>", response);
                // Exactly three reads proves each part arrived on its own and the server joined
                // them into one command.
                Assert.Equal(3, reads);
            }
        }
    }
}
