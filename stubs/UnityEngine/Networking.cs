// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest doing a real HTTP GET with HttpClient, pointed at EngineHost.WebBaseAddress.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes = Array.Empty<byte>();
        public string text => Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
        internal override void WaitForEnd() => webRequest.WaitForEnd();
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Task task;
        private volatile bool done;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => done;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out string v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            string baseAddress = EngineHost.WebBaseAddress;
            // With no base address the request fails at once with ConnectionError and no HTTP
            // traffic, whereas Unity would try the url itself.
            if (string.IsNullOrEmpty(baseAddress))
            {
                result = Result.ConnectionError;
                done = true;
                return op;
            }
            var original = new Uri(url);
            // Only the path and query of url are kept and appended to EngineHost.WebBaseAddress,
            // so the scheme, host and port of url are dropped. For example, a request for a url
            // with path /a?b=1 and a base address ending in "/" goes to that base without its
            // trailing slash plus /a?b=1. Unity sends the request to url unchanged.
            string target = baseAddress.TrimEnd('/') + original.PathAndQuery;
            task = Task.Run(() => Send(target));
            return op;
        }

        private async Task Send(string target)
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), target);
                using HttpResponseMessage response = await Client.SendAsync(message, cts.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                foreach (var h in response.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.bytes = body;
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            done = true;
        }

        /// <summary>The simulated clock does not move while the request is in flight, so a frame waits for it.</summary>
        internal void WaitForEnd()
        {
            try
            {
                task?.Wait();
            }
            catch (AggregateException)
            {
            }
        }

        public void Dispose() => downloadHandler?.Dispose();
    }
}
