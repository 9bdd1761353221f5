/*
 * Runs the library's TCP, UDP and line-command clients and servers against each other or against
 * raw System.Net.Sockets endpoints, on loopback ports picked by FreePort and FreeUdpPort. Nested
 * subclasses supply the protocol. EchoServer and PongServer upper-case what they receive,
 * LineServer speaks a three-digit reply protocol with dot-terminated blocks, and LineClient drives
 * it. Event handlers set ManualResetEvents that the test thread waits on with bounded timeouts, so
 * a missing event fails an assertion instead of hanging.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Expand.Net.Tests
{
    public class NetTests
    {
        // Echoes every chunk it reads back in upper case.
        class EchoServer : TcpServer
        {
            public EchoServer()
            {
                ConnectionRead += (s, e) =>
                {
                    // Only the bytes from the stream's current Position to its end are echoed, on
                    // the same connection that raised the event.
                    byte[] data = new byte[e.Data.Length - e.Data.Position];
                    e.Data.Read(data, 0, data.Length);
                    string reply = Encoding.ASCII.GetString(data).ToUpperInvariant();
                    e.Connection.WriteData(new MemoryStream(Encoding.ASCII.GetBytes(reply)));
                };
            }

            protected override UserConnection CreateDefaultConnection()
            {
                return new UserConnection();
            }
        }

        class PongServer : UdpServer
        {
            public PongServer()
            {
                PacketRead += (s, e) =>
                {
                    // The whole datagram is read as text, and the upper-cased reply goes back
                    // through the connection the packet arrived on.
                    string text = new StreamReader(e.Data).ReadToEnd();
                    e.Connection.WriteData(new MemoryStream(Encoding.ASCII.GetBytes(text.ToUpperInvariant())));
                };
            }

            protected override UdpUserConnection CreateDefaultConnection()
            {
                return new UdpUserConnection();
            }
        }

        class PingClient : UdpClient
        {
            /// <summary>
            /// With no default port, every test sets Port explicitly from the server it talks to.
            /// </summary>
            protected override int GetDefaultPort()
            {
                return 0;
            }
        }

        class PlainClient : TcpClient
        {
            protected override int GetDefaultPort()
            {
                return 0;
            }
        }

        /// <summary>
        /// Lets each command be written inline as a delegate; Execute forwards both arguments
        /// unchanged.
        /// </summary>
        class Command : TcpCommandInfo
        {
            readonly Action<CommandConnection, TcpCommandParams> run;

            public Command(string name, Action<CommandConnection, TcpCommandParams> run) : base(name)
            {
                this.run = run;
            }

            public override void Execute(CommandConnection connection, TcpCommandParams parameters)
            {
                run(connection, parameters);
            }
        }

        // A line protocol: a 220 greeting, 3-digit replies, a dot-terminated list and data block.
        class LineServer : TcpCommandServer
        {
            public DataStringCollection Received;

            public LineServer()
            {
                // The greeting answers no command, so it carries an empty command name;
                // LineClient.OpenSession waits for its 220.
                ConnectionAccepted += (s, e) => SendResponse((CommandConnection)e.Connection, "", "220 ready");
            }

            protected override void GetCommands()
            {
                // store is never added to Commands, so no client can call it by name. It is the
                // handler that runs once a data block has been read: it keeps the block as
                // Received, returns the connection to command handling, then replies 250.
                var store = new Command("DATA", (c, p) =>
                {
                    Received = p.RawData;
                    AcceptCommands(c);
                    SendResponse(c, "DATA", "250 stored");
                });
                Commands.Add(new Command("HELO", (c, p) => SendResponse(c, "HELO", "250 hello " + p.Parameters)));
                Commands.Add(new Command("LIST", (c, p) =>
                {
                    SendResponse(c, "LIST", "150 list follows");
                    SendMultipleLines(c, new[] { "a", ".dot", "" }, ".");
                }));
                // This registered DATA only replies 354 and arms AcceptMultipleLines, so the
                // following lines up to "." are handed to store.
                Commands.Add(new Command("DATA", (c, p) =>
                {
                    SendResponse(c, "DATA", "354 go on");
                    AcceptMultipleLines(c, store);
                }));
                Commands.Add(new Command("LONG", (c, p) =>
                {
                    SendResponse(c, "LONG", "150 list follows");
                    // The first line is BatchSize + 10 characters, longer than one batch, and must
                    // still reach the client intact.
                    SendMultipleLines(c, new[] { new string('x', BatchSize + 10), "b" }, ".");
                }));
                Commands.Add(new Command("BLOB", (c, p) =>
                {
                    // "BLOB 3" reads exactly three bytes. The reader is armed before the 354 reply
                    // goes out, so it is already in place when the client reacts.
                    AcceptFixedBytes(c, store, long.Parse(p.Parameters));
                    SendResponse(c, "BLOB", "354 go on");
                }));
                Commands.Add(new Command("QUIT", (c, p) => SendResponseAndClose(c, "QUIT", "221 bye")));
            }

            protected override TcpCommandInfo GetNullCommand(TcpCommandParams parameters)
            {
                // An unregistered name gets a one-off command that replies 500 under the received
                // name.
                return new Command(parameters.Command, (c, p) => SendResponse(c, p.Command, "500 unknown"));
            }

            protected override void ProcessUnhandledError(CommandConnection connection, TcpCommandParams parameters, Exception ex)
            {
            }

            /// <summary>
            /// Must be CommandConnection, because the accept handler casts to it and every command
            /// receives it.
            /// </summary>
            protected override UserConnection CreateDefaultConnection()
            {
                return new CommandConnection();
            }
        }

        class LineClient : TcpCommandClient
        {
            public readonly ManualResetEvent KeptAlive = new ManualResetEvent(false);

            /// <summary>
            /// KeptAlive is set only after this HELO round trip got its 250, which the keep-alive
            /// test waits for.
            /// </summary>
            protected override void SendKeepAlive()
            {
                SendCommandSync("HELO alive", new[] { 250 });
                KeptAlive.Set();
            }

            protected override int GetDefaultPort()
            {
                return 0;
            }

            protected override void OpenSession()
            {
                // Open completes only after the 220 greeting, and against a silent server this is
                // the wait that times out.
                WaitResponse(new[] { 220 });
            }

            protected override void CloseSession()
            {
                SendCommandSync("QUIT", new[] { 221 });
            }

            protected override int GetResponseCode(string response)
            {
                // A lone "." terminates a multi-line block and maps to SOCKET_DOT_RESPONSE.
                // Otherwise the first three characters are the code: "250 hello me" gives 250, and
                // shorter or non-numeric lines give 0.
                if (response == ".")
                    return SOCKET_DOT_RESPONSE;
                return response.Length < 3 ? 0 : StringUtils.StrToIntDef(response.Substring(0, 3), 0);
            }
        }

        /// <summary>
        /// Port 0 makes the operating system choose a free port, which is read back and released
        /// for the server to bind.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static int FreeUdpPort()
        {
            using (var socket = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
            }
        }

        [Fact]
        public void AsyncClientExchangesDataWithTcpServer()
        {
            using (var server = new EchoServer { Port = FreePort(), LocalBinding = "127.0.0.1" })
            using (var client = new AsyncClient { Server = "127.0.0.1" })
            {
                var accepted = new ManualResetEvent(false);
                var serverRead = new ManualResetEvent(false);
                var serverClosed = new ManualResetEvent(false);
                var connected = new ManualResetEvent(false);
                var disconnected = new ManualResetEvent(false);
                var reply = new MemoryStream();
                var replied = new ManualResetEvent(false);

                server.ConnectionAccepted += (s, e) => accepted.Set();
                server.ConnectionRead += (s, e) => serverRead.Set();
                server.ConnectionClosed += (s, e) => serverClosed.Set();
                server.Start();

                client.Port = server.Port;
                client.Connected += (s, e) =>
                {
                    connected.Set();
                    // Nothing has arrived yet: this read copies nothing and posts no second receive.
                    client.Connection.ReadData(reply);
                    client.Connection.WriteData(new MemoryStream(Encoding.ASCII.GetBytes("hello")));
                };
                client.Read += (s, e) =>
                {
                    // The lock lets one ReadData append and length check run at a time. replied is
                    // set once all five bytes of "HELLO" are in, even if they arrive across
                    // several Read events.
                    lock (reply)
                    {
                        client.Connection.ReadData(reply);
                        if (reply.Length >= 5)
                            replied.Set();
                    }
                };
                client.Disconnected += (s, e) => disconnected.Set();
                client.Open();

                Assert.True(connected.WaitOne(10000), "Connected");
                Assert.True(accepted.WaitOne(10000), "ConnectionAccepted");
                Assert.True(replied.WaitOne(10000), "Read");
                Assert.True(serverRead.WaitOne(10000), "ConnectionRead");
                Assert.Equal("HELLO", Encoding.ASCII.GetString(reply.ToArray()));

                client.Close();
                // WaitOne(0) does not wait, so Disconnected must already have fired by the time
                // Close returns.
                Assert.True(disconnected.WaitOne(0), "Disconnected");
                Assert.True(serverClosed.WaitOne(10000), "ConnectionClosed");
            }
        }

        [Fact]
        public void TcpCommandClientTalksToTcpCommandServer()
        {
            using (var server = new LineServer { Port = FreePort() })
            using (var client = new LineClient { Server = "127.0.0.1", TimeOut = 10000 })
            {
                server.Start();
                client.Port = server.Port;
                client.Open();
                Assert.True(client.Active);

                // The "{0}" is filled with "me", so the server sees "HELO me".
                client.SendCommandSync("HELO {0}", new[] { 250 }, "me");
                Assert.Equal("250 hello me", client.Response[0]);

                // Dot-stuffed on the way out, unstuffed by the client.
                client.SendCommandSync("LIST", new[] { 150 });
                client.WaitMultipleLines(0);
                Assert.Equal(new[] { "a", ".dot", "" }, client.Response.ToArray());

                client.SendCommandSync("DATA", new[] { 354 });
                // ".y" starts with a dot, so it is stuffed on the wire and must reach Received
                // unstuffed.
                client.SendMultipleLines(new[] { "x", ".y" }, ".");
                client.WaitResponse(new[] { 250 });
                Assert.Equal(new[] { "x", ".y" }, server.Received.ToArray());

                // 500 is not an accepted code, so SendCommandSync throws, yet LastResponseCode
                // still records 500.
                Assert.Throws<TcpClientError>(() => client.SendCommandSync("NOPE", new[] { 250 }));
                Assert.Equal(500, client.LastResponseCode);

                // A line longer than the batch size goes out in a batch of its own.
                client.SendCommandSync("LONG", new[] { 150 });
                client.WaitMultipleLines(0);
                Assert.Equal(new[] { new string('x', server.BatchSize + 10), "b" }, client.Response.ToArray());

                // A command sent in the same write as a 3-byte block is kept and answered first.
                client.SendCommandSync("BLOB 3", new[] { 354 });
                // One write carries "abcHELO one": three bytes fill the block and the rest is run
                // as a HELO command. WaitResponse takes store's 250 first.
                client.SendCommand("abcHELO one");
                client.WaitResponse(new[] { 250 });
                Assert.Equal(new[] { "abc" }, server.Received.ToArray());
                client.SendCommandSync("HELO two", new[] { 250 });
                // "250 hello one" is still pending, so SendCommandSync returns with it. "250 hello
                // two" either came in the same read or needs one more WaitResponse, and both reach
                // replies in order.
                var replies = new System.Collections.Generic.List<string>(client.Response.ToArray());
                if (replies.Count < 2)
                {
                    client.WaitResponse(new[] { 250 });
                    replies.AddRange(client.Response.ToArray());
                }
                Assert.Equal(new[] { "250 hello one", "250 hello two" }, replies);

                client.Close();
                Assert.False(client.Active);
                Assert.Equal("221 bye", client.Response[0]);
            }
        }

        /// <summary>
        /// Nothing listens on the released port, so the asynchronous Open reports the refusal
        /// through Disconnected without Connected. Both client types must then tolerate a second
        /// Dispose.
        /// </summary>
        [Fact]
        public void AsyncClientReportsRefusedConnectAndClientsSurviveSecondDispose()
        {
            var client = new AsyncClient { Server = "127.0.0.1", Port = FreePort() };
            var connected = new ManualResetEvent(false);
            var disconnected = new ManualResetEvent(false);
            client.Connected += (s, e) => connected.Set();
            client.Disconnected += (s, e) => disconnected.Set();
            client.Open();

            Assert.True(disconnected.WaitOne(10000), "Disconnected");
            Assert.False(connected.WaitOne(0), "Connected");
            Assert.False(client.Active);

            client.Dispose();
            client.Dispose();
            var udpClient = new PingClient();
            udpClient.Dispose();
            udpClient.Dispose();
        }

        [Fact]
        public void TcpClientSendsKeepAliveAfterInactivity()
        {
            using (var server = new LineServer { Port = FreePort() })
            using (var client = new LineClient { Server = "127.0.0.1", TimeOut = 10000, KeepAliveInactivityTimeout = 300 })
            {
                server.Start();
                client.Port = server.Port;
                client.Open();
                // With no traffic after Open, the 300 inactivity timeout triggers SendKeepAlive,
                // whose HELO reply becomes Response[0].
                Assert.True(client.KeptAlive.WaitOne(10000));
                Assert.Equal("250 hello alive", client.Response[0]);
            }
        }

        /// <summary>
        /// The raw socket never sends, so only the server's session timeout can end the connection.
        /// </summary>
        [Fact]
        public void TcpServerClosesConnectionIdlePastSessionTimeOut()
        {
            using (var server = new EchoServer { Port = FreePort(), SessionTimeOut = TcpServer.MinSessionTimeout })
            using (var socket = new System.Net.Sockets.TcpClient())
            {
                var closed = new ManualResetEvent(false);
                server.ConnectionClosed += (s, e) => closed.Set();
                server.Start();

                socket.Connect(IPAddress.Loopback, server.Port);
                // 15000 exceeds the 12000 limit checked below, so a server that never closes makes
                // Read throw rather than return 0.
                socket.ReceiveTimeout = 15000;
                DateTime start = DateTime.Now;

                // The server closes the idle connection, so the client's read ends with 0 bytes.
                Assert.Equal(0, socket.GetStream().Read(new byte[16], 0, 16));
                Assert.True(closed.WaitOne(5000));
                Assert.InRange((DateTime.Now - start).TotalMilliseconds, 0, 12000);
            }
        }

        [Fact]
        public void UdpClientGetsReplyFromUdpServer()
        {
            using (var server = new PongServer { Port = FreeUdpPort() })
            using (var client = new PingClient { Server = "127.0.0.1", TimeOut = 10000 })
            {
                var errors = new StringBuilder();
                // Server-side exceptions are appended here, and the final assertion requires there
                // to be none.
                server.ServerError += (s, e) => errors.Append(e.Exception);
                server.Start();

                // One open socket sends again right after each reply, with no pause.
                client.Port = server.Port;
                client.Open();
                foreach (string text in new[] { "ping", "again" })
                {
                    client.SendPacket(text);
                    Assert.Equal(text.ToUpperInvariant(), client.ReceivePacket());
                }
                client.Close();
                Assert.Equal("", errors.ToString());
            }
        }

        [Fact]
        public void UdpServerStartsAfterFailedStartAndReadsOnAfterEmptyDatagram()
        {
            using (var server = new PongServer())
            using (var socket = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Port is still unset, so Start must throw and leave the server inactive; the same
                // instance must start once given a port.
                Assert.Throws<SocketError>(() => server.Start());
                Assert.False(server.Active);
                server.Port = FreeUdpPort();
                server.Start();

                var endPoint = new IPEndPoint(IPAddress.Loopback, server.Port);
                socket.Client.ReceiveTimeout = 10000;
                // The first datagram received must be the PING reply, so the empty datagram gets
                // no reply and does not stop reading.
                socket.Send(new byte[0], 0, endPoint);
                socket.Send(Encoding.ASCII.GetBytes("ping"), 4, endPoint);
                Assert.Equal("PING", Encoding.ASCII.GetString(socket.Receive(ref endPoint)));
            }
        }

        [Fact]
        public void UdpServerRepliesToEachOfTwoSenders()
        {
            using (var server = new PongServer { Port = FreeUdpPort() })
            using (var first = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var second = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The first datagram's reply waits until the second datagram has been answered.
                var secondAnswered = new ManualResetEvent(false);
                int count = 0;
                // The first CreateConnection call blocks until some reply is written. The first
                // datagram cannot be answered yet, so the release has to come from answering
                // "two", and the receive order TWO then ONE proves it.
                server.CreateConnection += (s, e) =>
                {
                    if (Interlocked.Increment(ref count) == 1)
                        secondAnswered.WaitOne(10000);
                };
                server.PacketWrite += (s, e) => secondAnswered.Set();
                server.Start();

                var endPoint = new IPEndPoint(IPAddress.Loopback, server.Port);
                first.Client.ReceiveTimeout = 10000;
                second.Client.ReceiveTimeout = 10000;
                first.Send(Encoding.ASCII.GetBytes("one"), 3, endPoint);
                second.Send(Encoding.ASCII.GetBytes("two"), 3, endPoint);
                Assert.Equal("TWO", Encoding.ASCII.GetString(second.Receive(ref endPoint)));
                Assert.Equal("ONE", Encoding.ASCII.GetString(first.Receive(ref endPoint)));
            }
        }

        [Fact]
        public void OpenOnUnusedPortRaisesSocketError()
        {
            using (var client = new PlainClient { Server = "127.0.0.1", Port = FreePort(), TimeOut = 10000 })
            {
                // The synchronous Open reports the refused connect by throwing SocketError.
                Assert.Throws<SocketError>(() => client.Open());
                Assert.False(client.Active);
            }
        }

        [Fact]
        public void SilentServerTimesOut()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new LineClient { Server = "127.0.0.1", TimeOut = 500 })
                {
                    client.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    // The listener accepts at socket level but never greets, so the wait for 220
                    // outlasts the 500 timeout. Open then fails with 10060, the Winsock timed-out
                    // code.
                    Assert.Equal(10060, Assert.Throws<SocketError>(() => client.Open()).ErrorCode);
                    Assert.False(client.Active);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
