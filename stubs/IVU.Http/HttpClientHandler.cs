// Replacement of the outside IVU.Http client library (which can't be had here): the handler that
// talks to the server, handing on to System.Net.Http's handler (SocketsHttpHandler, TLS through
// SslStream). Its settings are read when the first request is sent.
using System;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace IVU.Http
{
    public class HttpClientHandler : HttpMessageHandler
    {
        private static readonly System.Net.Http.HttpRequestOptionsKey<HttpRequestMessage> RequestKey =
            new System.Net.Http.HttpRequestOptionsKey<HttpRequestMessage>("IVU.Http.Request");

        private System.Net.Http.HttpMessageInvoker invoker;

        public DecompressionMethods AutomaticDecompression { get; set; }

        /// <summary>Called with the server's certificate during the TLS handshake.</summary>
        public Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> ServerCertificateCustomValidationCallback { get; set; }

        /// <summary>Presented to the server in the TLS handshake.</summary>
        public Http.ClientCertificateWithKey ClientCertificate { get; set; }

        public CookieContainer CookieContainer { get; set; } = new CookieContainer();
        public ICredentials Credentials { get; set; }
        public SslProtocols SslProtocols { get; set; }

        /// <summary>Requests go through this proxy; none when null.</summary>
        public IWebProxy Proxy { get; set; }

        public bool AllowAutoRedirect { get; set; } = true;
        public int MaxConnectionsPerServer { get; set; } = int.MaxValue;

        protected internal override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (invoker == null)
            {
                invoker = new System.Net.Http.HttpMessageInvoker(CreateHandler());
            }

            request.Inner.Options.Set(RequestKey, request);
            try
            {
                var response = await invoker.SendAsync(request.Inner, ct).ConfigureAwait(false);
                await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                return new HttpResponseMessage(response, request);
            }
            catch (System.Net.Http.HttpRequestException e) when (e.InnerException is AuthenticationException)
            {
                throw new TlsConnectFailed(e.InnerException.Message, e);
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                throw new HttpRequestException(e.Message, e.InnerException ?? e);
            }
        }

        private System.Net.Http.HttpClientHandler CreateHandler()
        {
            var handler = new System.Net.Http.HttpClientHandler
            {
                AutomaticDecompression = AutomaticDecompression,
                CookieContainer = CookieContainer,
                Credentials = Credentials,
                SslProtocols = SslProtocols,
                UseProxy = Proxy != null,
                Proxy = Proxy,
                AllowAutoRedirect = AllowAutoRedirect,
                MaxConnectionsPerServer = MaxConnectionsPerServer,
            };

            if (ClientCertificate != null)
            {
                handler.ClientCertificateOptions = System.Net.Http.ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(ClientCertificate.Certificate);
            }

            if (ServerCertificateCustomValidationCallback != null)
            {
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    message.Options.TryGetValue(RequestKey, out var request);
                    return ServerCertificateCustomValidationCallback(request, cert, chain, errors);
                };
            }

            return handler;
        }

        public override void Dispose()
        {
            invoker?.Dispose();
        }
    }
}
