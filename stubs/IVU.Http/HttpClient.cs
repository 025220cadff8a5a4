// Replacement of the outside IVU.Http client library (which can't be had here): its HttpClient,
// handing the work on to System.Net.Http.
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace IVU.Http
{
    public class HttpClient : IDisposable
    {
        private readonly HttpMessageHandler handler;
        private CancellationTokenSource pending = new CancellationTokenSource();

        public HttpClient(HttpMessageHandler handler)
        {
            this.handler = handler;
        }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        /// <summary>Headers sent with every request.</summary>
        public HttpRequestHeaders DefaultRequestHeaders { get; } = new System.Net.Http.HttpRequestMessage().Headers;

        public Task<HttpResponseMessage> GetAsync(string uri, CancellationToken ct = default)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), ct);
        }

        public Task<HttpResponseMessage> PostAsync(string uri, HttpContent content, CancellationToken ct = default)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, uri) { Content = content }, ct);
        }

        public Task<HttpResponseMessage> PutAsync(string uri, HttpContent content, CancellationToken ct = default)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Put, uri) { Content = content }, ct);
        }

        /// <summary>
        /// Sends the request with the default headers; it is cancelled by the token, by the
        /// timeout and by CancelPendingRequests, each as an OperationCanceledException.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct = default)
        {
            foreach (var header in DefaultRequestHeaders)
            {
                if (!request.Headers.Contains(header.Key))
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, pending.Token))
            {
                cts.CancelAfter(Timeout);
                return await handler.SendAsync(request, cts.Token).ConfigureAwait(false);
            }
        }

        public void CancelPendingRequests()
        {
            Interlocked.Exchange(ref pending, new CancellationTokenSource()).Cancel();
        }

        public void Dispose()
        {
            handler.Dispose();
        }
    }
}
