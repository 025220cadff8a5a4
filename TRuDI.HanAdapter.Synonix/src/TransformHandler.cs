using IVU.Http;

namespace TRuDI.HanAdapter.Synonix
{
    /// <summary>
    /// Turns the client handler into the handler the HttpClient is built on (adds the
    /// authentication).
    /// </summary>
    public delegate HttpMessageHandler TransformHandler(HttpClientHandler handler);
}
