// Replacement of the outside IVU.Http client library (which can't be had here): requests,
// responses and methods, each wrapping its System.Net.Http counterpart.
using System;
using System.Net;
using System.Net.Http.Headers;

namespace IVU.Http
{
    public class HttpMethod
    {
        public static readonly HttpMethod Get = new HttpMethod(System.Net.Http.HttpMethod.Get);
        public static readonly HttpMethod Post = new HttpMethod(System.Net.Http.HttpMethod.Post);
        public static readonly HttpMethod Put = new HttpMethod(System.Net.Http.HttpMethod.Put);

        private HttpMethod(System.Net.Http.HttpMethod inner)
        {
            Inner = inner;
        }

        internal System.Net.Http.HttpMethod Inner { get; }

        public string Method => Inner.Method;

        public override string ToString() => Method;
    }

    public class HttpRequestMessage
    {
        private HttpContent content;

        public HttpRequestMessage(HttpMethod method, string requestUri)
        {
            Method = method;
            Inner = new System.Net.Http.HttpRequestMessage(method.Inner, requestUri);
        }

        internal System.Net.Http.HttpRequestMessage Inner { get; }

        public HttpMethod Method { get; }
        public Uri RequestUri => Inner.RequestUri;
        public HttpRequestHeaders Headers => Inner.Headers;

        public HttpContent Content
        {
            get => content;
            set
            {
                content = value;
                Inner.Content = value?.Inner;
            }
        }

        /// <summary>The same request again, for sending once more.</summary>
        internal HttpRequestMessage Clone()
        {
            var clone = new HttpRequestMessage(Method, RequestUri.ToString()) { Content = Content };
            foreach (var header in Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clone;
        }

        public override string ToString() => $"{Method} {RequestUri}";
    }

    public class HttpResponseMessage
    {
        private readonly System.Net.Http.HttpResponseMessage inner;

        internal HttpResponseMessage(System.Net.Http.HttpResponseMessage inner, HttpRequestMessage request)
        {
            this.inner = inner;
            RequestMessage = request;
            Content = new HttpContent(inner.Content);
        }

        public HttpStatusCode StatusCode => inner.StatusCode;
        public string ReasonPhrase => inner.ReasonPhrase;
        public bool IsSuccessStatusCode => inner.IsSuccessStatusCode;
        public HttpResponseHeaders Headers => inner.Headers;
        public HttpContent Content { get; }
        public HttpRequestMessage RequestMessage { get; }
    }
}
