using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using IVU.Http;

namespace TRuDI.HanAdapter.Caltetia
{
    /// <summary>Version 1 of the HAN service: each request names the session by the id from the welcome page.</summary>
    public class HanAdapterCaltetiaV1 : HanAdapterCaltetiaBase
    {
        private readonly string sessionId;

        public HanAdapterCaltetiaV1(HttpClient client, string username, string password, byte[] pkcs12Data, string hanServiceUrl, string sessionId,
            X509Certificate2 serverCertificate, string deviceId)
            : base(client, hanServiceUrl, serverCertificate, deviceId)
        {
            this.sessionId = sessionId;
        }

        protected override void AddSession(List<KeyValuePair<string, string>> fields)
        {
            fields.Add(new KeyValuePair<string, string>("tkn", sessionId));
        }
    }
}
