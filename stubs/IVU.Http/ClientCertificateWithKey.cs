// Replacement of the outside IVU.Http client library (which can't be had here): a client
// certificate with its private key, read from PKCS#12 data.
using System.Security.Cryptography.X509Certificates;

namespace IVU.Http.Http
{
    public class ClientCertificateWithKey
    {
        public ClientCertificateWithKey(byte[] pkcs12Data, string password)
        {
            Certificate = X509CertificateLoader.LoadPkcs12(pkcs12Data, password);
        }

        internal X509Certificate2 Certificate { get; }
    }
}
