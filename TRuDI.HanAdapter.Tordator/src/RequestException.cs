/*
 * Exception carrying a message plus an HTTP status code, which stays 0 unless set.
 */
using System;
using System.Net;

namespace TRuDI.HanAdapter.Tordator
{
    public class RequestException : Exception
    {
        public RequestException(string message) : base(message)
        {
        }

        public HttpStatusCode StatusCode { get; set; }
    }
}
