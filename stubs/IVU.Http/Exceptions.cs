// Replacement of the outside IVU.Http client library (which can't be had here): the failures it
// reports.
using System;

namespace IVU.Http
{
    /// <summary>The server could not be reached; the SocketException is inside.</summary>
    public class HttpRequestException : Exception
    {
        public HttpRequestException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>The TLS handshake failed.</summary>
    public class TlsConnectFailed : Exception
    {
        public TlsConnectFailed(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

namespace IVU.Common.Tls.Alerts
{
    /// <summary>The server ended the TLS connection with an alert (its number, RFC 8446 6).</summary>
    public class AlertException : Exception
    {
        public AlertException(byte alertDescription) : base($"TLS alert {alertDescription}")
        {
            AlertDescription = alertDescription;
        }

        public byte AlertDescription { get; }
    }
}
