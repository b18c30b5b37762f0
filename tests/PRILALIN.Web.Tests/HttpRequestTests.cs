/*
 * Tests the request wrapper against a TestServer that belongs to the test class instance; xUnit
 * makes a new instance for each fact, so each test has its own server. Each test sets the server's
 * status, content type and body, sends through requests for the "items" path, and then checks the
 * decoded reply and what the server recorded. The tests cover URI composition, serialization for
 * each content type, the callback and raw string forms, status handling, and replies that cannot
 * or need not be decoded.
 */
using System;
using System.Net;
using Xunit;

namespace PRILALIN.Web.Tests
{
    public class HttpRequestTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Every request here targets "items" under the server base, so every recorded path is
        /// "/items".
        /// </summary>
        private HttpRequest Create(String contentType)
        {
            return new HttpRequestFactory(_server.BaseUri, contentType).Create("items");
        }

        [Fact]
        public void FactoryComposesRequestsAgainstItsBase()
        {
            // The two factories differ only by the trailing slash on the base. The asserts show
            // that both join paths the same way, that a leading slash on the path does not replace
            // the base path, and that an empty path gives the base with no trailing slash.
            var noSlash = new HttpRequestFactory("http://localhost/api", HttpContentType.JSON);
            var slash = new HttpRequestFactory("http://localhost/api/", HttpContentType.XML);

            Assert.Equal("http://localhost/api/items", noSlash.Create("items").Raw.RequestUri.ToString());
            Assert.Equal("http://localhost/api/items", noSlash.Create("/items").Raw.RequestUri.ToString());
            Assert.Equal("http://localhost/api/items", slash.Create("items").Raw.RequestUri.ToString());
            Assert.Equal("http://localhost/api", noSlash.Create("").Raw.RequestUri.ToString());
            // CreateWith takes an absolute URI and ignores the base, but it still keeps the
            // factory's content type, as the XML check below shows.
            Assert.Equal("http://localhost/other?q=1", noSlash.CreateWith("http://localhost/other?q=1").Raw.RequestUri.ToString());
            Assert.Equal("http://localhost/api/items/7", slash.CreateWithSegments("items", "7").Raw.RequestUri.ToString());
            Assert.Equal("http://localhost/api/items/7", noSlash.CreateWithSegments("items", "7").Raw.RequestUri.ToString());
            Assert.Equal(HttpContentType.JSON, noSlash.Create("items").Raw.ContentType);
            Assert.Equal(HttpContentType.XML, slash.CreateWith("http://localhost/").Raw.ContentType);
            // An empty content type is rejected when the factory is built.
            Assert.Throws<ArgumentException>(() => new HttpRequestFactory("http://localhost/", ""));
        }

        [Fact]
        public void PostSendsJsonAndReadsTheJsonReply()
        {
            _server.ContentType = HttpContentType.JSON;
            // The reply uses the property names Id and Name, because the Item in these tests has
            // no DataMember name overrides.
            _server.Body = "{\"Id\":7,\"Name\":\"seven\"}";

            var created = Create(HttpContentType.JSON).Post<Item, Item>(new Item { Name = "seven" });

            Assert.Equal(7, created.Id);
            Assert.Equal("seven", created.Name);
            // Each entry in Received holds method, path, content type and body. The body shows Id
            // 0 serialized, because this Item does not set EmitDefaultValue.
            Assert.Equal(new[] { "POST", "/items", HttpContentType.JSON, "{\"Id\":0,\"Name\":\"seven\"}" }, _server.Received[0]);
        }

        [Fact]
        public void GetReadsADataContractXmlReply()
        {
            _server.ContentType = HttpContentType.XML;
            // The root and the elements have no namespace, which matches DataContract(Namespace =
            // "") on the test Item.
            _server.Body = "<Item><Id>7</Id><Name>seven</Name></Item>";

            var item = Create(HttpContentType.XML).Get<Item>();

            Assert.Equal("seven", item.Name);
            Assert.Equal("GET", _server.Received[0][0]);

            // With Chunked set, the server sends no content length, so the second Get reads a
            // reply of unknown length.
            _server.Chunked = true;
            Assert.Equal("seven", Create(HttpContentType.XML).Get<Item>().Name);
        }

        [Fact]
        public void PutSendsPlainTextAndDeleteSendsNoBody()
        {
            Create(HttpContentType.Text).Put("plain words");
            Create(HttpContentType.Text).Delete();

            Assert.Equal(new[] { "PUT", "/items", HttpContentType.Text, "plain words" }, _server.Received[0]);
            // DELETE sends no body, but the content type is still recorded for it.
            Assert.Equal(new[] { "DELETE", "/items", HttpContentType.Text, "" }, _server.Received[1]);
        }

        [Fact]
        public void CallbacksGetTheReplyOrTheError()
        {
            _server.ContentType = HttpContentType.JSON;
            _server.Body = "{\"Id\":7,\"Name\":\"seven\"}";
            var item = new Item { Name = "seven" };

            // Callback returns whatever reached the success or the error callback as an Object,
            // hence the casts. Delete with callbacks also decodes the reply, so its Id is 7 as
            // well.
            Assert.Equal("seven", ((Item)TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Get(ok, error))).Name);
            Assert.Equal(7, ((Item)TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Post(item, ok, error))).Id);
            Assert.Equal(7, ((Item)TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Put(item, ok, error))).Id);
            Assert.Equal(7, ((Item)TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Delete(ok, error))).Id);
            Assert.Equal(new[] { "GET", "POST", "PUT", "DELETE" }, Array.ConvertAll(_server.Received, received => received[0]));
            // Index 2 is the PUT, which serializes the item the same way the POST does.
            Assert.Equal("{\"Id\":0,\"Name\":\"seven\"}", _server.Received[2][3]);

            var thrown = new InvalidOperationException();
            // An exception thrown inside the success callback reaches the error callback as the
            // same instance.
            Assert.Same(thrown, TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Get<Item>(result => { throw thrown; }, error)));

            _server.Body = "not json";
            // An unparsable JSON body reaches the error callback as a Newtonsoft JsonException or
            // a subclass of it.
            Assert.IsAssignableFrom<Newtonsoft.Json.JsonException>(TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Get(ok, error)));

            _server.Status = 500;
            // The body is still unparsable, yet the 500 status arrives as a WebException rather
            // than a JSON error.
            Assert.IsType<WebException>(TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Get(ok, error)));
        }

        [Fact]
        public void RawRequestsSendAndReadStrings()
        {
            _server.Body = "raw reply";

            Assert.Equal("raw reply", Create(HttpContentType.Text).Raw.GetRaw());
            Create(HttpContentType.Text).Raw.PostRaw("posted");
            Create(HttpContentType.Text).Raw.PutRaw("put");

            Assert.Equal("raw reply", TestServer.Callback<String>((ok, error) => Create(HttpContentType.Text).Raw.GetRaw(ok, error)));
            Assert.Equal("raw reply", TestServer.Callback<String>((ok, error) => Create(HttpContentType.Text).Raw.PostRaw("posted later", ok, error)));
            Assert.Equal("raw reply", TestServer.Callback<String>((ok, error) => Create(HttpContentType.Text).Raw.PutRaw("put later", ok, error)));
            // GET records an empty body. The sync and callback forms arrive in call order because
            // each one completes before the next starts.
            Assert.Equal(new[] { "GET:", "POST:posted", "PUT:put", "GET:", "POST:posted later", "PUT:put later" },
                Array.ConvertAll(_server.Received, received => received[0] + ":" + received[3]));

            var thrown = new InvalidOperationException();
            // Raw callbacks route a throw from the success callback to the error callback, just as
            // the typed calls do.
            Assert.Same(thrown, TestServer.Callback<String>((ok, error) => Create(HttpContentType.Text).Raw.GetRaw(result => { throw thrown; }, error)));

            _server.Chunked = true;
            Assert.Equal("raw reply", Create(HttpContentType.Text).Raw.GetRaw());
        }

        [Fact]
        public void StatusesOutside2xxThrow()
        {
            _server.Status = 404;
            Assert.Throws<WebException>(() => Create(HttpContentType.JSON).Get<Item>());

            // 204 is inside 2xx, so Put and Delete do not throw, and GetRaw returns null for the
            // empty reply.
            _server.Status = 204;
            Create(HttpContentType.Text).Put("plain words");
            Create(HttpContentType.JSON).Delete();
            Assert.Null(Create(HttpContentType.Text).Raw.GetRaw());
        }

        [Fact]
        public void RepliesWithAnUnknownTypeOrNoBodyAreClosed()
        {
            // application/octet-stream matches neither JSON nor XML, so the typed Get throws
            // NotSupportedException.
            _server.ContentType = "application/octet-stream";
            _server.Body = "bytes";
            // The requests repeat against the same server, so a reply left open by an earlier
            // failure could stall a later one. The 20-second Timeout turns such a stall into a
            // failure instead of a hang.
            for (var i = 0; i < 3; i++)
            {
                var request = Create(HttpContentType.JSON);
                request.Raw.Timeout = 20000;
                Assert.Throws<NotSupportedException>(() => request.Get<Item>());
            }

            _server.ContentType = HttpContentType.JSON;
            // With an empty body, Delete and GetRaw deliver null to the success callback instead
            // of an error.
            _server.Body = "";
            for (var i = 0; i < 3; i++)
            {
                Assert.Null(TestServer.Callback<Item>((ok, error) => Create(HttpContentType.JSON).Delete(ok, error)));
                Assert.Null(TestServer.Callback<String>((ok, error) => Create(HttpContentType.JSON).Raw.GetRaw(ok, error)));
                // Null callbacks must be accepted; the reply is then read and dropped.
                Create(HttpContentType.JSON).Get<Item>(null, null);
                Create(HttpContentType.JSON).Raw.GetRaw(null, null);
            }
            // The final synchronous Get, with a bounded timeout, checks that the earlier calls
            // left the server reachable, and it returns null for the empty body.
            var last = Create(HttpContentType.JSON);
            last.Raw.Timeout = 20000;
            Assert.Null(last.Get<Item>());
        }
    }
}
