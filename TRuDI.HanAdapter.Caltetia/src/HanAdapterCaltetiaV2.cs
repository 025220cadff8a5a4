using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using IVU.Http;

namespace TRuDI.HanAdapter.Caltetia
{
    /// <summary>Version 2 of the HAN service: the session cookie the gateway set names the session.</summary>
    public class HanAdapterCaltetiaV2 : HanAdapterCaltetiaBase
    {
        public HanAdapterCaltetiaV2(HttpClient client, string username, string password, byte[] pkcs12Data, string hanServiceUrl,
            X509Certificate2 serverCertificate, string deviceId)
            : base(client, hanServiceUrl, serverCertificate, deviceId)
        {
        }

        protected override void AddSession(List<KeyValuePair<string, string>> fields)
        {
        }
    }
}
