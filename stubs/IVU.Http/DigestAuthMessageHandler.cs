// Replacement of the outside IVU.Http client library (which can't be had here): HTTP Digest
// authentication (RFC 7616 with MD5, qop "auth") in front of another handler.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IVU.Http
{
    public class DigestAuthMessageHandler : HttpMessageHandler
    {
        /// <summary>The last challenge of each server (scheme and authority), reused until it is refused.</summary>
        private static readonly ConcurrentDictionary<string, Challenge> Challenges = new ConcurrentDictionary<string, Challenge>();

        private readonly HttpMessageHandler inner;
        private readonly string user;
        private readonly string password;

        public DigestAuthMessageHandler(HttpMessageHandler inner, string user, string password)
        {
            this.inner = inner;
            this.user = user;
            this.password = password;
        }

        /// <summary>Forgets the challenge cached for that server.</summary>
        public static void ClearCachedAuthorizationParameter(Uri uri)
        {
            Challenges.TryRemove(uri.GetLeftPart(UriPartial.Authority), out _);
        }

        protected internal override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var server = request.RequestUri.GetLeftPart(UriPartial.Authority);
            if (Challenges.TryGetValue(server, out var cached))
            {
                request.Headers.TryAddWithoutValidation("Authorization", cached.Authorize(request, user, password));
            }

            var response = await inner.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            var header = response.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase));
            if (header == null)
            {
                return response;
            }

            var challenge = new Challenge(header.Parameter);
            Challenges[server] = challenge;
            var retry = request.Clone();
            retry.Headers.Remove("Authorization");
            retry.Headers.TryAddWithoutValidation("Authorization", challenge.Authorize(retry, user, password));
            return await inner.SendAsync(retry, ct).ConfigureAwait(false);
        }

        public override void Dispose()
        {
            inner.Dispose();
        }

        private class Challenge
        {
            private readonly string realm, nonce, opaque, qop;
            private int count;

            public Challenge(string parameters)
            {
                string Value(string name) => Regex.Match(parameters ?? "", name + "=\"?([^\",]*)\"?").Groups[1].Value;
                realm = Value("realm");
                nonce = Value("nonce");
                opaque = Value("opaque");
                qop = Value("qop").Split(',').Select(q => q.Trim()).Contains("auth") ? "auth" : null;
            }

            public string Authorize(HttpRequestMessage request, string user, string password)
            {
                var uri = request.RequestUri.PathAndQuery;
                var ha1 = Md5($"{user}:{realm}:{password}");
                var ha2 = Md5($"{request.Method.Method}:{uri}");
                var nc = Interlocked.Increment(ref count).ToString("x8");
                var cnonce = Guid.NewGuid().ToString("N");
                var digest = qop == null ? Md5($"{ha1}:{nonce}:{ha2}") : Md5($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");

                var value = $"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", algorithm=MD5, response=\"{digest}\"";
                if (qop != null)
                {
                    value += $", qop={qop}, nc={nc}, cnonce=\"{cnonce}\"";
                }

                return string.IsNullOrEmpty(opaque) ? value : value + $", opaque=\"{opaque}\"";
            }

            private static string Md5(string text)
            {
                return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
