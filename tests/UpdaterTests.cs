/*
 * Tests Updater.CheckForEnable against a local HttpListener that answers one request with a given
 * body. Check serves that body on a free loopback port and returns which callback ran, or "none".
 * The last case points at a port with no listener, so the request fails and neither callback runs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LibSys;
using Xunit;

namespace BRIRIRO.Tests
{
    public class UpdaterTests
    {
        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free port; the probe is then stopped so the
            // HttpListener can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Serves one answer on loopback and tells which callback the check took.
        /// </summary>
        private static string Check(string current, string answer)
        {
            string prefix = string.Format("http://127.0.0.1:{0}/", FreePort());
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    t.Result.Response.OutputStream.Write(body, 0, body.Length);
                    t.Result.Response.Close();
                });
                string taken = CheckAt(prefix + "version", current);
                // Waiting on serve also brings out any exception thrown inside the response
                // continuation.
                Assert.True(serve.Wait(TimeSpan.FromSeconds(10)));
                return taken;
            }
        }

        private static string CheckAt(string uri, string current)
        {
            string taken = "none";
            Updater.ServiceURI = uri;
            Assert.True(Updater.CheckForEnable(new Version(current), () => taken = "enabledButNotUpdated", () => taken = "disabled")
                .Wait(TimeSpan.FromSeconds(30)));
            return taken;
        }

        [Fact]
        public void VersionIsCheckedAgainstTheService()
        {
            // 1.0 is below the oldest enabled 1.5, so it is disabled; 1.7 lies between 1.5 and
            // 2.0, so it only needs an update; 2.0 equals the newest, so neither runs. CRLF
            // endings and a trailing newline parse alike because empty entries are dropped.
            Assert.Equal("disabled", Check("1.0.0.0", "2.0.0.0\n1.5.0.0\n"));
            Assert.Equal("enabledButNotUpdated", Check("1.7.0.0", "2.0.0.0\r\n1.5.0.0"));
            Assert.Equal("none", Check("2.0.0.0", "2.0.0.0\n1.5.0.0"));
            Assert.Equal("none", CheckAt(string.Format("http://127.0.0.1:{0}/version", FreePort()), "1.0.0.0"));
        }
    }
}
