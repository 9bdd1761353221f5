/*
 * Tests ServerGuard, which decides per remote address whether a connection or a login may go
 * ahead, both through a live TcpServer and through direct calls to Connect and Login. Connect
 * counts attempts per address within ConnectionLimit.Period milliseconds, refuses any attempt past
 * ConnectionLimit.Max and raises ConnectionBlocked. The white list, black list and locked users
 * are checked before that count. Login delays failed attempts per user and address by an amount
 * that grows with LoginDelay.Increment, and a successful login drops that record. Reset clears the
 * counts.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class ServerGuardTests
    {
        /// <summary>
        /// It overrides only the connection factory. StaysOpen relies on an accepted plain
        /// UserConnection sending nothing, so a client read ends only when the server closes or the
        /// timeout passes.
        /// </summary>
        class PlainServer : TcpServer
        {
            protected override UserConnection CreateDefaultConnection()
            {
                return new UserConnection();
            }
        }

        // True when the server keeps the connection open, false when it closes it at once.
        static bool StaysOpen(int port)
        {
            using (var client = new System.Net.Sockets.TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                // With a 3000 ms timeout, each check of an admitted connection takes about three
                // seconds before the read gives up.
                client.ReceiveTimeout = 3000;
                try
                {
                    // Read returns 0 when the server closes the connection gracefully, which is
                    // what a blocked connection shows.
                    return client.GetStream().Read(new byte[1], 0, 1) > 0;
                }
                catch (IOException)
                {
                    return true; // timed out: nothing read and not closed
                }
            }
        }

        [Fact]
        public void ServerRefusesAFloodFromOneAddress()
        {
            var guard = new ServerGuard();
            // A 60000 ms period keeps all three attempts in one window, so with Max 2 the third
            // one is over the limit.
            guard.ConnectionLimit.Period = 60000;
            guard.ConnectionLimit.Max = 2;
            int blocked = 0;
            guard.ConnectionBlocked += (s, e) => Interlocked.Increment(ref blocked);

            using (var server = new PlainServer { Port = NetTests.FreePort(), LocalBinding = "127.0.0.1", Guard = guard })
            {
                int accepted = 0;
                server.ConnectionAccepted += (s, e) => Interlocked.Increment(ref accepted);
                server.Start();

                Assert.True(StaysOpen(server.Port));
                Assert.True(StaysOpen(server.Port));
                // The third attempt is closed at once, and ConnectionAccepted fires only for the
                // two admitted connections.
                Assert.False(StaysOpen(server.Port));
                Assert.Equal(2, accepted);
                Assert.Equal(1, blocked);
                server.Stop();
            }
        }

        [Fact]
        public void FloodFromOneAddressIsBlockedWhileAnotherAddressPasses()
        {
            ServerGuard guard = new ServerGuard();
            guard.ConnectionLimit.Period = 60000;
            guard.ConnectionLimit.Max = 3;
            List<string> blocked = new List<string>();
            guard.ConnectionBlocked += (s, e) => blocked.Add(e.IP);

            // The first three attempts from loopback fill Max 3, and the fourth is refused.
            for (int i = 0; i < 3; i++) Assert.True(guard.Connect(IPAddress.Loopback, 25));
            Assert.False(guard.Connect(IPAddress.Loopback, 25));
            // The string form of the same address shares its count with the IPAddress form, so it
            // is refused too, and the event reports both refusals with the same IP text.
            Assert.False(guard.Connect("127.0.0.1", 25));
            Assert.True(guard.Connect("127.0.0.2", 25));

            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, blocked);
            // There is one record per address (loopback and the second address); refused attempts
            // add no record.
            Assert.Equal(2, guard.Connections.Count);

            // After Reset the count starts from zero, so loopback gets through again.
            guard.Reset();
            Assert.True(guard.Connect(IPAddress.Loopback, 25));
        }

        [Fact]
        public void ConnectionsAreCountedPerPeriod()
        {
            ServerGuard guard = new ServerGuard();
            // With a 500 ms period and Max 1, a second attempt inside the window is refused.
            // Sleeping 750 ms moves past the window, so the count starts again.
            guard.ConnectionLimit.Period = 500;
            guard.ConnectionLimit.Max = 1;

            Assert.True(guard.Connect("127.0.0.1", 25));
            Assert.False(guard.Connect("127.0.0.1", 25));
            Thread.Sleep(750);
            Assert.True(guard.Connect("127.0.0.1", 25));
        }

        [Fact]
        public void RepeatedFailedLoginsGetAGrowingDelayUntilSuccess()
        {
            ServerGuard guard = new ServerGuard();
            // With incremental delay, each failed login adds Increment to that user's delay at
            // that address and waits for it before returning: 60 ms after the first failure and
            // 120 ms after the second. The lower bounds of 50 and 110 leave slack for the timer.
            guard.LoginDelay.IsIncremental = true;
            guard.LoginDelay.Increment = 60;

            Stopwatch watch = Stopwatch.StartNew();
            Assert.False(guard.Login("john", false, IPAddress.Loopback, 143));
            Assert.True(watch.ElapsedMilliseconds >= 50);
            Assert.Equal(60, guard.Users[0].Delay);

            watch = Stopwatch.StartNew();
            Assert.False(guard.Login("john", false, "127.0.0.1", 143));
            Assert.True(watch.ElapsedMilliseconds >= 110);
            Assert.Equal(120, guard.Users[0].Delay);

            // The same name from another address has its own record.
            Assert.False(guard.Login("john", false, "127.0.0.2", 143));
            Assert.Equal(60, guard.Users[1].Delay);

            watch = Stopwatch.StartNew();
            // A successful login returns without waiting (under 60 ms) and removes the record for
            // that address, leaving only the second address's record.
            Assert.True(guard.Login("john", true, "127.0.0.1", 143));
            Assert.True(watch.ElapsedMilliseconds < 60);
            Assert.Single(guard.Users);
            Assert.Equal("127.0.0.2", guard.Users[0].IP);
        }

        [Fact]
        public void WhiteAndBlackListsDecideBeforeTheLimits()
        {
            ServerGuard guard = new ServerGuard();
            guard.ConnectionLimit.Period = 60000;
            guard.ConnectionLimit.Max = 1;
            // A trailing "*" matches any last part of the address, so the wildcard entry covers
            // every host in that range.
            guard.WhiteIPList = new[] { "127.0.0.1", "127.0.1.*" };
            guard.BlackIPList = new[] { "127.0.0.9", "127.0.2.*", "127.0.1.66" };
            guard.LockedUsers = new[] { "root" };

            for (int i = 0; i < 3; i++)
            {
                // Listed addresses pass again and again despite Max 1 and are never counted, so
                // Connections stays empty.
                Assert.True(guard.Connect("127.0.0.1", 25));
                Assert.True(guard.Connect("127.0.1.20", 25));
            }
            Assert.False(guard.Connect("127.0.0.9", 25));
            Assert.False(guard.Connect("127.0.2.4", 25));
            // This address matches the white-list wildcard but is also on the black list, and it
            // is refused, so the black list wins.
            Assert.False(guard.Connect("127.0.1.66", 25));
            Assert.Empty(guard.Connections);

            // A blacklisted address fails even a login marked successful, and a locked user name
            // fails even from a whitelisted address.
            Assert.False(guard.Login("john", true, "127.0.2.4", 143));
            Assert.False(guard.Login("root", true, "127.0.0.1", 143));
            Assert.True(guard.Login("john", true, "127.0.0.1", 143));

            // With AllowWhiteListOnly set, any address not matched by the white list is refused.
            guard.AllowWhiteListOnly = true;
            Assert.False(guard.Connect("127.0.0.3", 25));
            Assert.True(guard.Connect("127.0.1.7", 25));
        }
    }
}
