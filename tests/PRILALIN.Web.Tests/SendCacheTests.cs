/*
 * Tests SendCache, which stores requests with their bodies as files in a fresh temporary directory
 * and later replays them through a factory aimed at the test server. Failures are reported through
 * a callback that collects them in a list. Each test checks what the server recorded, which files
 * remain in the directory, and which failures were reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using PRILALIN.Web.Caches;
using Xunit;

namespace PRILALIN.Web.Tests
{
    public class SendCacheTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        /// <summary>
        /// Each test instance gets its own directory. Dispose deletes it recursively, which throws
        /// if nothing ever created it.
        /// </summary>
        private readonly String _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly List<Exception> _failed = new List<Exception>();

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_path, true);
        }

        private SendCache Cache()
        {
            // Reported failures are collected in _failed through its Add method.
            return new SendCache(_path, _failed.Add, new HttpRequestFactory(_server.BaseUri, HttpContentType.JSON));
        }

        private static HttpRequest Request(String baseUri, String method)
        {
            // The method is set through Raw after creation, and the cache is expected to store it
            // together with the URI.
            var request = new HttpRequestFactory(baseUri, HttpContentType.JSON).Create("items");
            request.Raw.Method = method;
            return request;
        }

        private static void SendCached(SendCache cache)
        {
            // SendCached runs on a worker task, and the 20-second wait turns a hang into a test
            // failure.
            Assert.True(Task.Run(() => cache.SendCached()).Wait(TimeSpan.FromSeconds(20)), "SendCached did not return in time");
        }

        [Fact]
        public void SendsEachCachedRequestOnce()
        {
            var cache = Cache();
            cache.Add(Request(_server.BaseUri, "POST"), new Item { Id = 1, Name = "posted" });
            cache.Add(Request(_server.BaseUri, "PUT"), new Item { Id = 2, Name = "put" });
            cache.Add(Request(_server.BaseUri, "DELETE"));

            SendCached(cache);
            // The second replay must send nothing, because sent entries are removed. The records
            // are sorted because replay order is not asserted.
            SendCached(cache);

            var received = Array.ConvertAll(_server.Received, request => String.Join(" ", request));
            Array.Sort(received, StringComparer.Ordinal);
            Assert.Equal(new[]
            {
                "DELETE /items " + HttpContentType.JSON + " ",
                "POST /items " + HttpContentType.JSON + " {\"Id\":1,\"Name\":\"posted\"}",
                "PUT /items " + HttpContentType.JSON + " {\"Id\":2,\"Name\":\"put\"}",
            }, received);
            Assert.Empty(Directory.GetFiles(_path));
            Assert.Empty(_failed);
        }

        [Fact]
        public void KeepsRequestsWhileTheServerCannotBeReached()
        {
            var cache = Cache();
            // FreePort returns a port with nothing listening, so the connection fails. The test
            // expects the file to be kept and nothing to be reported.
            cache.Add(Request("http://127.0.0.1:" + TestServer.FreePort() + "/", "POST"), new Item());
            var file = Directory.GetFiles(_path)[0];

            SendCached(cache);

            Assert.True(File.Exists(file));
            Assert.Empty(_failed);
        }

        [Fact]
        public void DropsAndReportsWhatTheServerRejects()
        {
            // When the server replies 500, the entry is deleted rather than retried, and exactly
            // one WebException is reported.
            _server.Status = 500;
            var cache = Cache();
            cache.Add(Request(_server.BaseUri, "POST"), new Item());

            SendCached(cache);

            Assert.Empty(Directory.GetFiles(_path));
            Assert.IsType<WebException>(Assert.Single(_failed));
        }
    }
}
