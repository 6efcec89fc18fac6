/*
 * Each test starts an HttpListener on a free loopback port and sets VIRUSTOTAL_URL to its address.
 * The test then sets the status code and body the listener answers with. The listener records the
 * last request path and counts requests, so tests can check the URL used, what was cached, and
 * that no request was sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using AntivirusApp.Scanner;
using Xunit;

namespace AntivirusApp.Tests
{
    /// <summary>
    /// CheckHashAsync against a listener on 127.0.0.1 that answers with the status and body a test
    /// sets. Each test asks a fresh hash, since answers are cached for the process.
    /// </summary>
    public sealed class VirusTotalScannerTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Format "N" gives 32 hex digits with no dashes, so the hash has a valid length and
        /// differs from every earlier test's hash.
        /// </summary>
        private readonly string hash = Guid.NewGuid().ToString("N");
        /// <summary>
        /// A 200 answer with "{}" is the default, which AnswerWithoutStatsGivesClean relies on.
        /// </summary>
        private int status = 200;
        private string body = "{}";
        private int requests;
        private string path;

        public VirusTotalScannerTests()
        {
            // Port 0 lets the system pick a free port. The probe is stopped at once so the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();

            listener.Prefixes.Add(url + "/");
            listener.Start();
            Environment.SetEnvironmentVariable("VIRUSTOTAL_URL", url);
            // The serve loop runs in the background until Dispose closes the listener.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and returning ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch { return; }

                path = context.Request.Url.AbsolutePath;
                // Counted on the listener's side with Interlocked, because tests read the count
                // after their call returns.
                Interlocked.Increment(ref requests);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();

        [Fact]
        public async Task MaliciousCountGivesMalicious()
        {
            body = "{\"data\":{\"attributes\":{\"last_analysis_stats\":{\"malicious\":7}}}}";
            var check = await VirusTotalScanner.CheckHashAsync(hash);
            Assert.Equal(VTState.Malicious, check.State);
            Assert.Equal(7, check.Malicious);
            Assert.Equal($"/api/v3/files/{hash}", path);
        }

        [Fact]
        public async Task AnswerWithoutStatsGivesClean()
        {
            Assert.Equal(VTState.Clean, (await VirusTotalScanner.CheckHashAsync(hash)).State);
        }

        [Fact]
        public async Task NotFoundGivesUnknownAndIsCached()
        {
            status = 404;
            Assert.Equal(VTState.Unknown, (await VirusTotalScanner.CheckHashAsync(hash)).State);
            Assert.Equal(VTState.Unknown, (await VirusTotalScanner.CheckHashAsync(hash)).State);
            // The second call is answered from the cache, so only one request reaches the
            // listener.
            Assert.Equal(1, requests);
        }

        [Fact]
        public async Task RateLimitGivesErrorAndIsNotCached()
        {
            status = 429;
            var check = await VirusTotalScanner.CheckHashAsync(hash);
            Assert.Equal(VTState.Error, check.State);
            Assert.Equal("rate_limited", check.Reason);

            status = 200;
            // The 429 answer was not cached, so this call sends a second request and gets Clean.
            Assert.Equal(VTState.Clean, (await VirusTotalScanner.CheckHashAsync(hash)).State);
            Assert.Equal(2, requests);
        }

        [Theory]
        [InlineData(401, "unauthorized")]
        [InlineData(403, "unauthorized")]
        [InlineData(500, "http_500")]
        public async Task OtherFailuresGiveTheirReason(int code, string reason)
        {
            status = code;
            var check = await VirusTotalScanner.CheckHashAsync(hash);
            Assert.Equal(VTState.Error, check.State);
            Assert.Equal(reason, check.Reason);
        }

        [Fact]
        public async Task ShortHashGivesInvalidHashWithoutRequest()
        {
            // With 31 characters, one short of a full hash, the call is rejected before any
            // request is sent.
            var check = await VirusTotalScanner.CheckHashAsync(hash.Substring(0, 31));
            Assert.Equal("invalid_hash", check.Reason);
            Assert.Equal(0, requests);
        }
    }
}
