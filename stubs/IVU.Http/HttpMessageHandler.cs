// Replacement of the outside IVU.Http client library (which can't be had here): a link of the
// handler chain an HttpClient sends through.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IVU.Http
{
    public abstract class HttpMessageHandler : IDisposable
    {
        protected internal abstract Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct);

        public virtual void Dispose()
        {
        }
    }
}
