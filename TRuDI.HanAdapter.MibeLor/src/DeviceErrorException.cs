using System;
using System.Xml.Linq;

namespace TRuDI.HanAdapter.MibeLor
{
    /// <summary>
    /// An error answer of the gateway; Error is taken from the code in its &lt;error&gt; element.
    /// </summary>
    public class DeviceErrorException : Exception
    {
        public enum DeviceError
        {
            Unknown,
            ObjectNotFound,
            TlsConnectionToMeterNotEstablished,
            MeterNotExists,
            NotImplemented,
            InvalidParameter,
            InternalError,
        }

        public DeviceErrorException(string status, string content, string url)
            : base($"{status}: {ErrorText(content)} ({url})")
        {
            Error = ParseError(content);
        }

        public DeviceError Error { get; }

        /// <summary>The code, e.g. "object-not-found", is the error's name in kebab case.</summary>
        private static DeviceError ParseError(string content)
        {
            var code = ErrorElement(content)?.Attribute("code")?.Value ?? string.Empty;
            return Enum.TryParse<DeviceError>(code.Replace("-", string.Empty), true, out var error) ? error : DeviceError.Unknown;
        }

        private static string ErrorText(string content) => ErrorElement(content)?.Value ?? content;

        private static XElement ErrorElement(string content)
        {
            try
            {
                return XDocument.Parse(content).Root?.Element("error");
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }
    }
}
