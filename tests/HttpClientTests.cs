/*
 * Tests the ZalvalorHttpClient against an HttpListener running in the test process on a fixed
 * local port. xUnit's class fixture shares one EchoServer among all tests in HttpClientTests. The
 * server records each request in LastRequest and answers with that record as JSON, so a typed call
 * reads its own request back as an Echo. Tests that read LastRequest need each call to finish
 * before the next one starts, and test parallelization is off for the assembly. Failures come from
 * the /missing path and from an address where no server answers.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace Dalsalix.Zalvalor.Infrastructure.Tests
{
    /// <summary>
    /// Holds the request fields the server captures. It derives from HttpResponse so the client's
    /// typed calls can also fill in the status, the error text and the request URI.
    /// </summary>
    public class Echo : HttpResponse
    {
        public string Method { get; set; }
        public string Query { get; set; }
        public string Body { get; set; }
        public string Authorization { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>
    /// A loopback server: /missing answers 404, /file a file, and any other path echoes the request.
    /// </summary>
    public sealed class EchoServer : IDisposable
    {
        public const string Address = "http://localhost:9020/";
        /// <summary>
        /// Started in the constructor and closed by Dispose. Closing it makes the pending
        /// GetContextAsync throw, and the catch turns that into the end of the accept loop.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Every request overwrites this, including /file and /missing, so it only ever holds the
        /// latest one. The listener's background task writes it and the tests read it.
        /// </summary>
        public Echo LastRequest { get; private set; }

        public EchoServer()
        {
            listener.Prefixes.Add(Address);
            listener.Start();
            // The accept loop runs on a pool thread, so the constructor returns as soon as the
            // listener has started. Requests are handled one at a time: each is read and answered
            // before the next is accepted.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var request = context.Request;
                    // The body is read to the end before any reply is written. This lets the echo
                    // carry the whole upload, such as the multipart form in Files_GoUpAndComeDown.
                    LastRequest = new Echo
                    {
                        Method = request.HttpMethod, Query = request.Url.Query, Authorization = request.Headers["Authorization"],
                        ContentType = request.ContentType, Body = new StreamReader(request.InputStream).ReadToEnd()
                    };
                    var path = request.Url.AbsolutePath;
                    // Examples: a request to /missing gets 404 with the JSON echo as its body,
                    // /file gets 200 with fixed text, and /orders gets 200 with the echo.
                    context.Response.StatusCode = path == "/missing" ? 404 : 200;
                    var body = Encoding.UTF8.GetBytes(path == "/file" ? "file content" : JsonConvert.SerializeObject(LastRequest));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    public class HttpClientTests : IClassFixture<EchoServer>
    {
        private readonly EchoServer server;
        private readonly ZalvalorHttpClient client = new ZalvalorHttpClient();
        /// <summary>
        /// The payload has a null and a string with a space, so the tests can see how the client
        /// encodes both. JSON keeps "Name":null, while the GET query gives Name= and Text=a+b.
        /// </summary>
        private readonly object payload = new { Id = 5, Name = (string)null, Text = "a b" };

        public HttpClientTests(EchoServer server)
        {
            this.server = server;
        }

        [Fact]
        public async Task JsonCalls_SendThePayloadAndReadTheReply()
        {
            // The five overloads are called one after another, each awaited, and the echo server
            // answers all of them.
            var post = await client.PostAsync<Echo, object>(EchoServer.Address, "orders", payload, "token-1");
            var postWithQuery = await client.PostAsync<Echo, object>(EchoServer.Address, "orders", "page=2", payload, "token-1");
            var postWithTimeout = await client.PostAsync<Echo, object>(EchoServer.Address, "orders", payload, "token-1", TimeSpan.FromSeconds(5));
            var get = await client.GetAsync<Echo, object>(EchoServer.Address, "orders", payload, "token-1");
            var delete = await client.DeleteAsync<Echo>(EchoServer.Address, "orders/5", "token-1");

            Assert.Equal(HttpStatusCode.OK, post.HttpStatusCode);
            // A successful call is expected to leave ErrorMessage as an empty string rather than
            // null. Its RequestUri should be the base address joined with the path.
            Assert.Equal(string.Empty, post.ErrorMessage);
            Assert.Equal("http://localhost:9020/orders", post.RequestUri);
            Assert.Equal("POST", post.Method);
            Assert.Equal("{\"Id\":5,\"Name\":null,\"Text\":\"a b\"}", post.Body);
            Assert.Equal("Bearer token-1", post.Authorization);
            Assert.Equal("?page=2", postWithQuery.Query);
            Assert.Equal("POST", postWithTimeout.Method);
            // For GET the payload goes into the query string instead of a body: Id=5, the null
            // Name as an empty value, and the space in 'a b' as a plus.
            Assert.Equal("?Id=5&Name=&Text=a+b", get.Query);
            Assert.Equal("GET", get.Method);
            Assert.Equal("DELETE", delete.Method);
        }

        [Fact]
        public async Task StringCalls_ReturnTheBodyText()
        {
            var get = await client.GetStringAsync(EchoServer.Address, "file", payload, "token-1");
            // Checked right after the call, before the next request overwrites LastRequest. The
            // reply is the fixed /file text, so the query can only be seen on the server side.
            Assert.Equal("?Id=5&Name=&Text=a+b", server.LastRequest.Query);
            var post = await client.PostStringAsync(EchoServer.Address, "orders", payload, "token-1");

            Assert.Equal("file content", get.Response);
            // The post goes to a path that echoes, so its raw string is the echo JSON, parsed here
            // to check the method.
            Assert.Equal("POST", JsonConvert.DeserializeObject<Echo>(post.Response).Method);
        }

        [Fact]
        public async Task Files_GoUpAndComeDown()
        {
            // A factory, because every upload uses up its stream. Position starts at 5, yet the
            // assertions expect the full text, so uploads are expected to send from the start of
            // the stream.
            Func<Stream> read = () => new MemoryStream(Encoding.UTF8.GetBytes("uploaded bytes")) { Position = 5 };
            var target = Path.GetTempFileName();

            // The multipart upload is echoed back, so its body holds both the file bytes and a
            // form part named file.
            var posted = await client.PostWithFileAsync<Echo>(EchoServer.Address + "upload", read(), "token-1");
            Assert.Contains("uploaded bytes", posted.Body);
            Assert.Contains("name=file", posted.Body);

            // PutFile runs synchronously and returns an empty string on success. The second call
            // adds a content type, which the server records.
            Assert.Equal(string.Empty, client.PutFile(EchoServer.Address + "blob", read()));
            Assert.Equal("uploaded bytes", server.LastRequest.Body);
            Assert.Equal(string.Empty, client.PutFile(EchoServer.Address + "blob", read(), "text/plain"));
            Assert.Equal("text/plain", server.LastRequest.ContentType);

            // Two download routes write to the same temp file. The async one reports success as a
            // bool, and GetFile reports it as an empty error string.
            Assert.True(await client.DownloadFileAsync(EchoServer.Address + "file", target));
            Assert.Equal("file content", File.ReadAllText(target));
            Assert.Equal(string.Empty, client.GetFile(EchoServer.Address + "file", target));
            Assert.Equal("file content", File.ReadAllText(target));
            // The resource stream is read and disposed before LastRequest is checked. It uses a
            // token no other call uses, so the header seen must come from this call.
            using (var resource = await client.GetResourceStream(EchoServer.Address + "file", "token-2"))
                Assert.Equal("file content", new StreamReader(resource).ReadToEnd());
            Assert.Equal("Bearer token-2", server.LastRequest.Authorization);
        }

        [Fact]
        public async Task Failures_ComeBackAsStatusAndErrorText()
        {
            // Three kinds of failure: a 404 on a typed call, a connection that cannot be made, and
            // a 404 on a string call.
            var missing = await client.PostAsync<Echo, object>(EchoServer.Address, "missing", payload, "token-1");
            var unreachable = await client.GetAsync<Echo, object>("http://localhost:1/", "orders", payload, "token-1");
            var missingText = await client.GetStringAsync(EchoServer.Address, "missing", payload, "token-1");

            Assert.Equal(HttpStatusCode.NotFound, missing.HttpStatusCode);
            Assert.Equal("Error [ Not Found ] on sending request http://localhost:9020/missing", missing.ErrorMessage);
            // On a status other than success, the typed result is not filled from the reply body.
            // Echoed fields such as Method stay null even though the server sent JSON.
            Assert.Null(missing.Method);
            // A failed connection has no HTTP status, and the client is expected to report it as
            // 500 with some error text.
            Assert.Equal(HttpStatusCode.InternalServerError, unreachable.HttpStatusCode);
            Assert.False(string.IsNullOrEmpty(unreachable.ErrorMessage));
            Assert.Equal(HttpStatusCode.NotFound, missingText.HttpStatusCode);
            Assert.False(await client.DownloadFileAsync(EchoServer.Address + "missing", Path.GetTempFileName()));
            // GetFile and PutFile report failure as a message that is not empty, instead of
            // throwing.
            Assert.NotEqual(string.Empty, client.GetFile(EchoServer.Address + "missing", Path.GetTempFileName()));
            Assert.NotEqual(string.Empty, client.PutFile("http://localhost:1/blob", new MemoryStream()));
        }
    }
}
