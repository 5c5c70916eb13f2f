// Stand-in for the game server's web side: an in-memory HttpMessageHandler that answers the URLs
// a test registers with their bytes, and 404 for any other. No connection is ever opened.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvviMex.Tests
{
    public class FakeServer : HttpMessageHandler
    {
        private readonly Dictionary<string, byte[]> _files = new();

        public FakeServer Serve(string url, string body) => Serve(url, Encoding.UTF8.GetBytes(body));

        public FakeServer Serve(string url, byte[] body)
        {
            _files[url] = body;
            return this;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var resp = _files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
            return Task.FromResult(resp);
        }
    }

    /// <summary>Collects progress reports synchronously, in order.</summary>
    public class Reports<T> : List<T>, IProgress<T>
    {
        public void Report(T value) => Add(value);
    }
}
