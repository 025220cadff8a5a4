// Replacement of the outside IVU.Http client library (which can't be had here): request and
// response bodies, each wrapping its System.Net.Http counterpart.
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IVU.Http
{
    public class HttpContent
    {
        internal HttpContent(System.Net.Http.HttpContent inner)
        {
            Inner = inner;
        }

        internal System.Net.Http.HttpContent Inner { get; }

        public HttpContentHeaders Headers => Inner.Headers;

        public Task<string> ReadAsStringAsync() => Inner.ReadAsStringAsync();
        public Task<byte[]> ReadAsByteArrayAsync() => Inner.ReadAsByteArrayAsync();
        public Task<Stream> ReadAsStreamAsync() => Inner.ReadAsStreamAsync();
    }

    public class StringContent : HttpContent
    {
        public StringContent(string content, Encoding encoding, string mediaType)
            : base(new System.Net.Http.StringContent(content, encoding, mediaType))
        {
        }
    }

    public class StreamContent : HttpContent
    {
        public StreamContent(Stream content) : base(new System.Net.Http.StreamContent(content))
        {
        }
    }

    public class FormUrlEncodedContent : HttpContent
    {
        public FormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> fields)
            : base(new System.Net.Http.FormUrlEncodedContent(fields))
        {
        }
    }
}

namespace IVU.Http.Headers
{
    public class MediaTypeHeaderValue : System.Net.Http.Headers.MediaTypeHeaderValue
    {
        public MediaTypeHeaderValue(string mediaType) : base(mediaType)
        {
        }
    }
}
