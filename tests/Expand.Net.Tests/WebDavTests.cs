/*
 * Runs WebDav and Http client calls against a real web server started once for the test class,
 * plus one test against a minimal socket server written by hand. ApacheDavFixture writes a config
 * into a temp folder, starts the server on a free loopback port and waits until it accepts
 * connections. On dispose it stops the server and deletes the folder. xUnit shares one fixture
 * across all WebDavTests. Each test makes its own client through Client, which maps the Z prefix
 * to urn:test so that custom properties can be named like Z:color.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Expand.Net.Tests
{
    // Debian's Apache with mod_dav and mod_dav_fs on 127.0.0.1, a free port and a DAV folder in a
    // temp dir; /old/ redirects (301) to the root.
    public sealed class ApacheDavFixture : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "webdav-" + Guid.NewGuid().ToString("N"));
        readonly string conf;
        public readonly string Url;

        public ApacheDavFixture()
        {
            // Port 0 makes the OS pick a free port, and the listener is stopped so the server can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;

            Directory.CreateDirectory(Path.Combine(dir, "dav"));
            Directory.CreateDirectory(Path.Combine(dir, "lock"));
            string modules = "/usr/lib/apache2/modules/";
            conf = Path.Combine(dir, "httpd.conf");
            // Every path in the config points into the temp folder, so the server writes its pid,
            // log, runtime files, lock database and DAV content only there. The redirect maps
            // /old/... to the same path without /old.
            File.WriteAllText(conf, string.Join("\n",
                "ServerRoot " + dir, "ServerName 127.0.0.1", "Listen 127.0.0.1:" + port,
                "PidFile " + dir + "/httpd.pid", "ErrorLog " + dir + "/error.log", "DefaultRuntimeDir " + dir,
                "LoadModule mpm_prefork_module " + modules + "mod_mpm_prefork.so",
                "LoadModule authz_core_module " + modules + "mod_authz_core.so",
                "LoadModule alias_module " + modules + "mod_alias.so",
                "LoadModule dav_module " + modules + "mod_dav.so",
                "LoadModule dav_fs_module " + modules + "mod_dav_fs.so",
                // As root, Apache serves as www-data, which the world-writable temp dir lets write.
                "User www-data", "Group www-data",
                "DocumentRoot " + dir + "/dav", "DavLockDB " + dir + "/lock/DavLock",
                "Redirect 301 /old /",
                "<Directory " + dir + "/dav>", "Dav On", "Require all granted", "</Directory>", ""));
            // Opens the temp tree to all users so that the account the server runs as can write
            // the DAV and lock folders.
            Run("chmod", "-R a+rwx " + dir);
            // Starting returns before the server listens, which is why the loop below polls the
            // port.
            Run("/usr/sbin/apache2", "-f " + conf + " -k start");

            // Tries to connect every 100 ms. After the 101st failure, about ten seconds, it gives
            // up and reports the server's error log.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var client = new System.Net.Sockets.TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (i == 100)
                        throw new InvalidOperationException("Apache did not start: " + File.ReadAllText(Path.Combine(dir, "error.log")));
                    Thread.Sleep(100);
                }
            }
        }

        static void Run(string file, string args)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                // Waits up to 30 s for the command and kills it after that.
                if (!process.WaitForExit(30000))
                    process.Kill();
            }
        }

        public void Dispose()
        {
            Run("/usr/sbin/apache2", "-f " + conf + " -k stop");
            string pid = Path.Combine(dir, "httpd.pid");
            // The server removes its pid file on shutdown, so this waits up to about ten seconds
            // for that before deleting the folder.
            for (int i = 0; i < 100 && File.Exists(pid); i++)
                Thread.Sleep(100);
            try
            {
                // Delete errors are ignored so that files left by the server's account do not fail
                // the run.
                Directory.Delete(dir, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public class WebDavTests : IClassFixture<ApacheDavFixture>
    {
        readonly string url;

        public WebDavTests(ApacheDavFixture apache)
        {
            url = apache.Url;
        }

        static WebDav Client()
        {
            var dav = new WebDav { TimeOut = 10000 };
            // Registers prefix Z for namespace urn:test; tests name custom properties with this
            // prefix.
            dav.NameSpaces.Add(new WebDavNameSpace("Z", "urn:test"));
            return dav;
        }

        static void Put(Http http, string url, string text)
        {
            // WebDav is passed in as an Http, so uploads use the plain HTTP PUT of the same client
            // and connection.
            http.Put(url, new MemoryStream(Encoding.ASCII.GetBytes(text)));
        }

        static string Get(Http http, string url)
        {
            var body = new MemoryStream();
            string[] header;
            // The response header is discarded; only the body is decoded as ASCII.
            http.SendRequest(Method.Get, url, new HttpRequest(), out header, body);
            return Encoding.ASCII.GetString(body.ToArray());
        }

        static string Value(WebDav dav, string name)
        {
            // Matches on the local name after the colon, because the prefix in the parsed result
            // is not fixed. Single throws if no property or several match.
            return dav.ResourceProperties.Cast<WebDavProperty>().Single(p => p.Name.EndsWith(":" + name)).Value;
        }

        [Fact]
        public void ReadsCapabilities()
        {
            using (var dav = Client())
            {
                dav.GetCapabilities(url + "/");
                Assert.Equal("1,2", dav.Capabilities.WebDavClass);
                Assert.Contains("PROPFIND", dav.Capabilities.AllowedMethods);
                Assert.Contains("LOCK", dav.Capabilities.AllowedMethods);

                // Through a proxy the request goes to the proxy with the whole URL; Apache
                // serves such a request itself.
                dav.ProxySettings.Server = "127.0.0.1";
                dav.ProxySettings.Port = new Uri(url).Port;
                // Clearing first makes sure the second check reflects the proxied request, not the
                // values left from the direct one.
                dav.Capabilities.Clear();
                // The .invalid domain never resolves, so this request can only succeed through the
                // proxy setting.
                dav.GetCapabilities("http://proxied.invalid/");
                Assert.Equal("1,2", dav.Capabilities.WebDavClass);
            }
        }

        // ListDir goes through the 301 from /old/ with PROPFIND still as the method.
        [Fact]
        public void MakesFolderPutsFilesAndListsThem()
        {
            string folder = url + "/list/";
            using (var dav = Client())
            {
                dav.MakeDir(folder);
                Put(dav, folder + "a.txt", "alpha");
                Put(dav, folder + "b.txt", "beta!!");
                // Resource and children lists the folder itself plus its direct members. The
                // request goes through /old/ and follows the redirect.
                dav.Depth = WebDavDepth.ResourceAndChildren;
                dav.ListDir(url + "/old/list/");
                // The URIs are sorted before comparing because the order of responses in a
                // multistatus is not fixed.
                Assert.Equal(new[] { folder, folder + "a.txt", folder + "b.txt" },
                    dav.ResourceProperties.Cast<WebDavProperty>().Select(p => p.Uri).OrderBy(u => u));

                dav.Depth = WebDavDepth.ResourceOnly;
                dav.GetAllProperties(folder + "b.txt");
                // The uploaded "beta!!" is six ASCII bytes, so the server reports a length of 6.
                Assert.Equal("6", Value(dav, "getcontentlength"));
                Assert.Equal("beta!!", Get(dav, folder + "b.txt"));
            }
        }

        // A long value makes Apache stream the multistatus: chunked with HTTP/1.1, and ended by
        // closing the connection with HTTP/1.0.
        [Fact]
        public void SetsReadsAndRemovesCustomProperty()
        {
            string file = url + "/props.txt";
            // Twenty thousand characters make the multistatus long enough for the server to stream
            // it.
            string big = new string('x', 20000);
            using (var dav = Client())
            {
                Put(dav, file, "p");
                dav.SetProperty(file, "Z:color", "red");
                // MKCOL refuses a body: the PROPPATCH body must not be sent again.
                dav.MakeDir(url + "/props/");
                Assert.Equal("red", dav.GetProperty(file, "Z:color"));

                dav.SetProperty(file, "Z:big", big);
                Assert.Equal(big, dav.GetProperty(file, "Z:big"));
                Assert.Equal("chunked", dav.ResponseHeader.TransferEncoding);
                // Over HTTP/1.0 the response has no Content-Length (-1) and no transfer encoding,
                // so the client must read the body until the connection closes.
                dav.HttpVersion = HttpVersion.Http1_0;
                Assert.Equal(big, dav.GetProperty(file, "Z:big"));
                Assert.Equal(-1, dav.ResponseHeader.ContentLength);
                Assert.Equal("", dav.ResponseHeader.TransferEncoding);

                dav.RemoveProperty(file, "Z:color");
                // Once removed, the property reads as 404 and GetProperty raises a WebDavError.
                var error = Assert.Throws<WebDavError>(() => dav.GetProperty(file, "Z:color"));
                Assert.Equal(404, error.ErrorCode);
            }
        }

        [Fact]
        public void CopiesAndMovesFile()
        {
            using (var dav = Client())
            {
                Put(dav, url + "/src.txt", "source");
                dav.Copy(url + "/src.txt", url + "/copy.txt");
                dav.Move(url + "/copy.txt", url + "/moved.txt");
                Assert.Equal("source", Get(dav, url + "/src.txt"));
                Assert.Equal("source", Get(dav, url + "/moved.txt"));
                // Copy leaves the source in place, and Move removes its source, so the
                // intermediate copy is gone.
                Assert.Equal(404, Assert.Throws<HttpError>(() => Get(dav, url + "/copy.txt")).ErrorCode);
            }
        }

        [Fact]
        public void LocksUnlocksAndDeletes()
        {
            string file = url + "/locked.txt";
            using (var dav = Client())
            using (var other = Client())
            {
                Put(dav, file, "one");
                // The client keeps each token it is granted in LockTokens, which is empty again
                // once both locks are released.
                string token = dav.Lock(file);
                Assert.StartsWith("opaquelocktoken:", token);
                dav.GetActiveLocks(file);
                Assert.Equal(token, dav.ActiveLocks[0].LockToken);
                // A refreshed token is held once; with a second lock held, both go in one If header.
                dav.RefreshLock(file, token);
                string second = dav.Lock(url + "/locked2.txt");

                // The second client holds no token, so writing the locked file gets 423 Locked.
                // The locking client sends its tokens and can write.
                Assert.Equal(423, Assert.Throws<HttpError>(() => Put(other, file, "two")).ErrorCode);
                Put(dav, file, "three");

                dav.Unlock(url + "/locked2.txt", second);
                dav.Unlock(file, token);
                Assert.Empty(dav.LockTokens);
                Put(other, file, "four");
                Assert.Equal("four", Get(dav, file));

                dav.Delete(file);
                Assert.Equal(404, Assert.Throws<HttpError>(() => Get(dav, file)).ErrorCode);
            }
        }

        // A multistatus without an XML declaration, then one with a comment before its root.
        [Fact]
        public void ReadsMultistatusWhateverPrecedesTheRoot()
        {
            string body = "<D:multistatus xmlns:D=\"DAV:\"><D:response><D:href>/f</D:href><D:propstat><D:prop>" +
                "<Z:color xmlns:Z=\"urn:test\">red</Z:color></D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response></D:multistatus>";
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serves two connections in turn, the first replying with the bare body and the second
            // with an XML declaration and a comment before the root.
            var server = new Thread(() =>
            {
                try
                {
                    foreach (string reply in new[] { body, "<?xml version=\"1.0\"?><!-- list -->" + body })
                        using (var client = listener.AcceptTcpClient())
                        {
                            var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                            int length = 0;
                            // Reads header lines up to the blank line and takes Content-Length; 15
                            // is the length of "Content-Length:".
                            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                                if (line.StartsWith("Content-Length:"))
                                    length = int.Parse(line.Substring(15));
                            // Reads the request body before replying, so the whole request is
                            // consumed first. With ASCII text, characters and bytes count the
                            // same.
                            reader.ReadBlock(new char[length], 0, length);
                            // Connection: close with an exact Content-Length makes the client open
                            // a new connection for the next request, which the loop accepts.
                            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 207 Multi-Status\r\nContent-Type: text/xml\r\nContent-Length: " +
                                reply.Length + "\r\nConnection: close\r\n\r\n" + reply);
                            client.GetStream().Write(response, 0, response.Length);
                        }
                }
                catch (Exception)
                {
                    // listener stopped
                }
            });
            server.Start();
            try
            {
                using (var dav = Client())
                {
                    string file = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/f";
                    // Each call opens its own connection and so receives the next reply in turn.
                    Assert.Equal("red", dav.GetProperty(file, "Z:color"));
                    Assert.Equal("red", dav.GetProperty(file, "Z:color"));
                }
            }
            finally
            {
                listener.Stop();
                // Join waits for the server thread to end before the test returns.
                server.Join();
            }
        }

        [Fact]
        public void MissingResourceRaises404()
        {
            using (var dav = Client())
            {
                var error = Assert.Throws<HttpError>(() => dav.GetAllProperties(url + "/missing.txt"));
                Assert.Equal(404, error.ErrorCode);
                // The status code of the failed request stays readable on the client after the
                // exception.
                Assert.Equal(404, dav.StatusCode);
            }
        }
    }
}
