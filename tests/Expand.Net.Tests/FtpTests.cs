/*
 * Runs the library's FTP client against its FTP server over loopback, with an FtpFileHandler
 * serving each account from a temporary folder on disk. Helpers pick a free port, create folders,
 * start servers and open clients. Every object is recorded in owned or folders, so Dispose closes
 * clients first, then disposes handlers and servers, and deletes the folders last. Tests cover
 * housekeeping commands, uploads, listings, resumed and ranged transfers, FXP between two servers,
 * refusals, listing parsing, an open proxy played by a thread, and SOCKS5 through an external
 * danted process. One test sends raw FTP commands over a TcpClient to check how the server handles
 * REST followed by STOR.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Expand.Net;
using Xunit;

namespace Expand.Net.Tests
{
    public class FtpTests : IDisposable
    {
        /// <summary>
        /// Clients are inserted at the front while handlers and servers are appended, so Dispose
        /// reaches every client before any server.
        /// </summary>
        private readonly List<IDisposable> owned = new List<IDisposable>();
        private readonly List<string> folders = new List<string>();

        /// <summary>
        /// Binds to port 0 so the OS picks a free port, then releases it straight away for a server
        /// to reuse.
        /// </summary>
        private static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A GUID name keeps runs from sharing a folder; Dispose deletes the folder recursively.
        /// </summary>
        private string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            folders.Add(folder);
            return folder;
        }

        /// <summary>
        /// The single account user/secret is rooted at the given folder, so the client's / is that
        /// folder, and the given permissions limit what it may do.
        /// </summary>
        private FtpServer StartServer(string root, FtpServerPermissions permissions, DirListingStyle style)
        {
            var server = new FtpServer { Port = FreePort(), LocalBinding = "127.0.0.1", DirListingStyle = style };
            server.UserAccounts.Add(new FtpUserAccountItem("user", "secret", "User", root, permissions));
            // The handler is linked to the server through its Server property and is added to
            // owned before the server, so it is disposed first.
            owned.Add(new FtpFileHandler { Server = server });
            owned.Add(server);
            server.Start();
            return server;
        }

        /// <summary>
        /// Open also logs in, so a wrong password makes Connect itself throw, as
        /// RefusalsCarryTheServersReply relies on.
        /// </summary>
        private Ftp Connect(FtpServer server, bool passive, string password = "secret")
        {
            var ftp = new Ftp { Server = "127.0.0.1", Port = server.Port, UserName = "user", Password = password,
                PassiveMode = passive, TimeOut = 10000 };
            owned.Insert(0, ftp);
            ftp.Open();
            return ftp;
        }

        private static MemoryStream Text(string s)
        {
            var stream = new MemoryStream();
            // Using s.Length as the byte count works only because ASCII encodes each character as
            // one byte.
            stream.Write(Encoding.ASCII.GetBytes(s), 0, s.Length);
            // Rewinding lets an upload read the text from its start.
            stream.Position = 0;
            return stream;
        }

        public void Dispose()
        {
            foreach (IDisposable item in owned)
            {
                // Only clients still connected are closed; a SocketError while closing is
                // swallowed so the rest of the cleanup still runs.
                try { if (item is Ftp ftp && ftp.Active) ftp.Close(); } catch (SocketError) { }
                item.Dispose();
            }
            // Folders go last, after the servers have been disposed.
            foreach (string folder in folders)
                Directory.Delete(folder, true);
        }

        [Fact]
        public void FoldersAndHousekeepingGoThroughTheFileHandler()
        {
            string root = NewFolder();
            FtpServer server = StartServer(root, FtpServerPermissions.All, DirListingStyle.Unix);
            string site = null;
            // The SITE handler records the raw parameters and replies 200, so the test sees
            // exactly what SetFilePermissions sent.
            server.SiteCommand += (s, e) => { site = e.Parameters; e.StatusCode = 200; e.Response = new[] { "CHMOD done" }; };
            Ftp ftp = Connect(server, true);

            ftp.MakeDir("pub");
            Assert.True(Directory.Exists(Path.Combine(root, "pub")));
            ftp.ChangeCurrentDir("pub");
            Assert.Equal("/pub", ftp.CurrentDir);
            // The file is written straight to disk, not through FTP, so the size and existence
            // checks come from the server reading the folder.
            File.WriteAllText(Path.Combine(root, "pub", "a.txt"), "twelve bytes");

            // "twelve bytes" is 12 ASCII characters.
            Assert.Equal(12, ftp.GetFileSize("a.txt"));
            Assert.True(ftp.FileExists("a.txt"));
            Assert.False(ftp.FileExists("none.txt"));
            // The new name is relative to /pub, so ../b.txt moves the file up into the root
            // folder.
            ftp.Rename("a.txt", "../b.txt");
            Assert.True(File.Exists(Path.Combine(root, "b.txt")));
            // Each set of flags becomes one octal digit, with Read 4, Write 2 and Execute 1: owner
            // 4+2 = 6, group 4+1 = 5 and others 4, giving 654.
            ftp.SetFilePermissions("/b.txt", FtpFilePermissions.Read | FtpFilePermissions.Write,
                FtpFilePermissions.Read | FtpFilePermissions.Execute, FtpFilePermissions.Read);
            Assert.Equal("CHMOD 654 /b.txt", site);

            ftp.ChangeToParentDir();
            Assert.Equal("/", ftp.CurrentDir);
            ftp.Delete("b.txt");
            ftp.RemoveDir("pub");
            // An empty root shows that both the delete and the directory removal reached the disk.
            Assert.Empty(Directory.GetFileSystemEntries(root));
            Assert.Contains(ftp.GetHelp(), line => line.Contains("RETR"));
            ftp.Noop();
        }

        /// <summary>
        /// Covers passive mode with Unix listings and active mode with MS-DOS listings.
        /// </summary>
        [Theory]
        [InlineData(true, DirListingStyle.Unix)]
        [InlineData(false, DirListingStyle.MsDos)]
        public void UploadsListingsAndDownloads(bool passive, DirListingStyle style)
        {
            string root = NewFolder();
            Ftp ftp = Connect(StartServer(root, FtpServerPermissions.All, style), passive);

            ftp.PutFile("a.txt", Text("hello world"));
            // Appending two bytes to the 11-byte upload gives 13 bytes.
            ftp.AppendFile("a.txt", Text("!!"));
            // The server picks the name for this upload, so the listing asserts find it only by
            // its 6-byte size.
            ftp.PutUniqueFile(Text("unique"));
            Assert.Equal("hello world!!", File.ReadAllText(Path.Combine(root, "a.txt")));
            Directory.CreateDirectory(Path.Combine(root, "sub"));

            var entries = new List<string>();
            ftp.DirectoryListing += (s, e) => entries.Add(e.FileInfo.FileName + ":" + e.FileInfo.Size + ":" + e.FileInfo.IsDirectory);
            ftp.GetDirectoryListing();
            // The three entries are a.txt, the sub folder and the uniquely named file.
            Assert.Equal(3, entries.Count);
            Assert.Contains("a.txt:13:False", entries);
            Assert.Contains(entries, x => x.StartsWith("sub:") && x.EndsWith(":True"));
            Assert.Contains(entries, x => x.EndsWith(":6:False") && !x.StartsWith("a.txt"));
            // The filter must return only a.txt, so the unique file's name is expected not to
            // match *.txt.
            Assert.Equal(new[] { "a.txt" }, ftp.GetList("*.txt", false));

            var whole = new MemoryStream();
            ftp.GetFile("a.txt", whole);
            Assert.Equal("hello world!!", Encoding.ASCII.GetString(whole.ToArray()));

            // The stream already holds "hello " with its position at 6, so GetFile must fetch from
            // offset 6; a download from zero would give "hello hello world!!".
            var resumed = Text("hello ");
            resumed.Position = 6;
            ftp.GetFile("a.txt", resumed);
            Assert.Equal("hello world!!", Encoding.ASCII.GetString(resumed.ToArray()));

            // A range is cut with ABOR, which the server takes out of band while it still sends.
            File.WriteAllText(Path.Combine(root, "big.txt"), "0123456789" + new string('x', 8 << 20));
            // big.txt is over 8 MiB, so the server is still sending when the client already has
            // its five bytes.
            var range = new MemoryStream();
            ftp.GetFile("big.txt", range, 2, 5);
            // The range lands at offset 2 of the target stream, matching its offset in the file,
            // so those five bytes read "23456".
            Assert.Equal("23456", Encoding.ASCII.GetString(range.ToArray(), 2, 5));
            // This later command must still get its own reply, which shows the control connection
            // is back in step after the abort.
            Assert.Equal(13, ftp.GetFileSize("a.txt"));
        }

        [Fact]
        public void AResumedUploadKeepsTheFirstPart()
        {
            string root = NewFolder();
            FtpServer server = StartServer(root, FtpServerPermissions.All, DirListingStyle.Unix);
            // A fixed seed gives the same 300000 bytes on every run; they are split at 100000.
            byte[] data = new byte[300000];
            new Random(1).NextBytes(data);
            // Only the first 100000 bytes go up through the client.
            Connect(server, true).PutFile("big.bin", new MemoryStream(data), 0, 100000);

            // The rest goes as ftplib's storbinary(rest=n) sends it: PASV, REST, then STOR.
            using (var control = new System.Net.Sockets.TcpClient("127.0.0.1", server.Port))
            {
                var reader = new StreamReader(control.GetStream());
                var writer = new StreamWriter(control.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                Func<string, string> send = line => { writer.WriteLine(line); return reader.ReadLine(); };
                // Reads the greeting before sending the first command.
                reader.ReadLine();
                send("USER user");
                send("PASS secret");
                send("TYPE I");
                // The PASV reply holds h1,h2,h3,h4,p1,p2 in parentheses; the port is p1*256+p2, so
                // 195,80 gives 50000.
                string[] pasv = send("PASV").Split('(', ')')[1].Split(',');
                // 350 means the server will start the next transfer at offset 100000.
                Assert.StartsWith("350", send("REST 100000"));
                // STOR is sent without reading a reply, because the 150 reply is read only after
                // the data connection has been used.
                writer.WriteLine("STOR big.bin");
                using (var channel = new System.Net.Sockets.TcpClient("127.0.0.1", int.Parse(pasv[4]) * 256 + int.Parse(pasv[5])))
                    channel.GetStream().Write(data, 100000, data.Length - 100000);
                Assert.StartsWith("150", reader.ReadLine());
                Assert.StartsWith("226", reader.ReadLine());
            }
            // The whole file must match, so the first 100000 bytes written earlier were kept and
            // not truncated.
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(root, "big.bin")));
        }

        [Fact]
        public void FxpCopiesAFileBetweenTwoServers()
        {
            string sourceRoot = NewFolder(), targetRoot = NewFolder();
            File.WriteAllText(Path.Combine(sourceRoot, "a.txt"), "fxp data");
            Ftp source = Connect(StartServer(sourceRoot, FtpServerPermissions.All, DirListingStyle.Unix), true);
            Ftp target = Connect(StartServer(targetRoot, FtpServerPermissions.All, DirListingStyle.Unix), true);

            // Copies a.txt from the source server to the target server as b.txt.
            source.FxpGetFile("a.txt", "b.txt", target);
            // The second transfer runs with the target in active mode and appends, so b.txt ends
            // up holding the text twice.
            target.PassiveMode = false;
            target.FxpAppendFile("a.txt", "b.txt", source);
            Assert.Equal("fxp datafxp data", File.ReadAllText(Path.Combine(targetRoot, "b.txt")));
        }

        [Fact]
        public void RefusalsCarryTheServersReply()
        {
            string root = NewFolder();
            // The account has every permission except Upload.
            FtpServer server = StartServer(root, FtpServerPermissions.All & ~FtpServerPermissions.Upload, DirListingStyle.Unix);

            // ThrowsAny accepts any type derived from TcpClientError; 530 is the FTP reply for a
            // failed login.
            TcpClientError error = Assert.ThrowsAny<TcpClientError>(() => Connect(server, true, "wrong"));
            Assert.Equal(530, error.ErrorCode);

            Ftp ftp = Connect(server, true);
            // 550 is the FTP reply for a file that cannot be used; here the file does not exist.
            error = Assert.ThrowsAny<TcpClientError>(() => ftp.GetFile("missing.txt", new MemoryStream()));
            Assert.Equal(550, error.ErrorCode);
            // The refused upload must carry the server's reply text and leave nothing on disk.
            error = Assert.ThrowsAny<TcpClientError>(() => ftp.PutFile("a.txt", Text("x")));
            Assert.Equal(550, error.ErrorCode);
            Assert.Contains("Permission denied", error.Message);
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void ListingParsersReadEachStyle()
        {
            // One FtpFileInfo is reused, so each Parse must overwrite every field that is checked
            // after it.
            var info = new FtpFileInfo();
            // In a Unix line the name is everything after the year or time, spaces included; the
            // group part r-x maps to Read and Execute.
            info.Parse("drwxr-x---   2 owner group      4096 Mar 05  2019 my dir");
            Assert.True(info.IsDirectory);
            Assert.Equal("my dir", info.FileName);
            Assert.Equal(new DateTime(2019, 3, 5), info.ModifiedDate);
            Assert.Equal(FtpFilePermissions.Read | FtpFilePermissions.Execute, info.Group);

            // For a link the name stops before " -> ".
            info.Parse("lrwxrwxrwx 1 root root 7 Jan 02 10:30 link -> target");
            Assert.True(info.IsLink);
            Assert.Equal("link", info.FileName);

            // In MS-DOS style, 02:15PM becomes 14:15 and the two-digit year 21 becomes 2021.
            info.Parse("03-15-21  02:15PM              1024 report.txt");
            Assert.Equal(new DateTime(2021, 3, 15, 14, 15, 0), info.ModifiedDate);
            Assert.Equal(1024, info.Size);
            Assert.Equal("report.txt", info.FileName);

            // In this style *FILE marks a directory, and the size comes before the date.
            info.Parse("QSYS 12288 13/05/20 09:00:00 *FILE MYLIB.FILE");
            Assert.True(info.IsDirectory);
            Assert.Equal(12288, info.Size);
            Assert.Equal("MYLIB.FILE", info.FileName);
            // A date with a four-digit year first, here 2020/05/13, is parsed too.
            info.Parse("QSYS 12288 2020/05/13 09:00:00 *FILE MYLIB.FILE");
            Assert.Equal(new DateTime(2020, 5, 13, 9, 0, 0), info.ModifiedDate);

            // The permission field has only nine characters here, yet the name and date must still
            // parse.
            info.Parse("-rw-r--r- 1 owner group 12 Mar 05 2019 short mode.txt");
            Assert.Equal("short mode.txt", info.FileName);
            Assert.Equal(new DateTime(2019, 3, 5), info.ModifiedDate);

            // Build and Parse must round-trip name, size and date in both styles; only the date
            // part of the time is compared.
            var built = new FtpFileInfo { FileName = "x y.txt", Size = 42, ModifiedDate = new DateTime(2020, 1, 2, 3, 4, 0) };
            foreach (DirListingStyle style in new[] { DirListingStyle.Unix, DirListingStyle.MsDos })
            {
                info.Parse(built.Build(style));
                Assert.Equal("x y.txt", info.FileName);
                Assert.Equal(42, info.Size);
                Assert.Equal(new DateTime(2020, 1, 2), info.ModifiedDate.Date);
            }
        }

        [Fact]
        public void OpenProxySignsInWithTheProxyPassword()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var commands = new List<string>();
            // This thread plays the proxy: it greets with 220 and answers by verb, with 331 for
            // USER, 220 for OPEN, 221 for QUIT and 230 otherwise, recording up to ten commands.
            var proxy = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 10000;
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 proxy");
                    for (string line; commands.Count < 10 && (line = reader.ReadLine()) != null; )
                    {
                        commands.Add(line);
                        string verb = line.Split(' ')[0];
                        writer.WriteLine(verb == "USER" ? "331 password" : verb == "OPEN" ? "220 open" : verb == "QUIT" ? "221 bye" : "230 ok");
                    }
                }
            }) { IsBackground = true };
            proxy.Start();
            // ftp.example is never connected to directly; it reaches the proxy only inside OPEN.
            var ftp = new Ftp { Server = "ftp.example", UserName = "user", Password = "site", TimeOut = 10000 };
            ftp.ProxySettings.ProxyType = FtpProxyType.Open;
            ftp.ProxySettings.Server = "127.0.0.1";
            ftp.ProxySettings.Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            ftp.ProxySettings.UserName = "proxy";
            ftp.ProxySettings.Password = "proxy-pw";
            owned.Insert(0, ftp);
            ftp.Open();
            ftp.Close();
            // The timed Join and the background thread keep a stuck proxy from hanging the test
            // run.
            proxy.Join(10000);
            listener.Stop();
            // The client must sign in to the proxy first, then OPEN the real host and send the
            // site account.
            Assert.Equal(new[] { "USER proxy", "PASS proxy-pw", "OPEN ftp.example", "USER user", "PASS site" }, commands.GetRange(0, 5));
        }

        [Fact]
        public void DataConnectionsGoThroughSocks5()
        {
            string folder = NewFolder();
            int socksPort = FreePort();
            string log = Path.Combine(folder, "danted.log");
            // The config lets loopback clients reach loopback targets with no authentication, and
            // logs each connect to a file in the test folder.
            File.WriteAllText(Path.Combine(folder, "danted.conf"),
                "logoutput: " + log + "\ninternal: 127.0.0.1 port = " + socksPort + "\nexternal: 127.0.0.1\n" +
                "clientmethod: none\nsocksmethod: none\nclient pass { from: 127.0.0.1/32 to: 127.0.0.1/32 }\n" +
                "socks pass { from: 127.0.0.1/32 to: 127.0.0.1/32 log: connect }\n");
            // Uses /usr/sbin/danted when it exists and otherwise relies on the search path.
            string danted = File.Exists("/usr/sbin/danted") ? "/usr/sbin/danted" : "danted";
            using (Process dante = Process.Start(new ProcessStartInfo(danted, "-N 1 -f " + Path.Combine(folder, "danted.conf")) { UseShellExecute = false }))
            {
                try
                {
                    // Tries to connect up to 100 times, sleeping 100 ms after each failure, until
                    // danted listens; if it never does, the loop just ends.
                    for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    {
                        try { using (new System.Net.Sockets.TcpClient("127.0.0.1", socksPort)) break; }
                        catch (System.Net.Sockets.SocketException) { }
                    }
                    string root = NewFolder();
                    FtpServer server = StartServer(root, FtpServerPermissions.All, DirListingStyle.Unix);
                    var ftp = new Ftp { Server = "127.0.0.1", Port = server.Port, UserName = "user", Password = "secret",
                        PassiveMode = true, TimeOut = 10000 };
                    // Routes the client's connections through danted on the chosen port.
                    ftp.FirewallSettings.FirewallType = FirewallType.Socks5;
                    ftp.FirewallSettings.Server = "127.0.0.1";
                    ftp.FirewallSettings.Port = socksPort;
                    owned.Insert(0, ftp);
                    ftp.Open();

                    ftp.PutFile("a.txt", Text("through socks"));
                    var data = new MemoryStream();
                    ftp.GetFile("a.txt", data);
                    Assert.Equal("through socks", Encoding.ASCII.GetString(data.ToArray()));
                    ftp.Close();
                    // The connect entry in danted's log shows the proxy made connections for the
                    // client.
                    Assert.Contains("tcp/connect", File.ReadAllText(log));
                }
                finally
                {
                    // Kill runs in finally, so danted stops even when an assertion fails; the test
                    // then waits up to five seconds for it to exit.
                    dante.Kill();
                    dante.WaitForExit(5000);
                }
            }
        }
    }
}
