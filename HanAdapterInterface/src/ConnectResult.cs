using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// The gateway's TLS certificate and its firmware versions, as found on connecting.
    /// </summary>
    public class ConnectResult
    {
        public ConnectResult(X509Certificate2 certificate, IReadOnlyList<FirmwareVersion> firmwareVersions)
        {
            Certificate = certificate;
            FirmwareVersions = firmwareVersions;
        }

        public X509Certificate2 Certificate { get; }
        public IReadOnlyList<FirmwareVersion> FirmwareVersions { get; }
    }
}
