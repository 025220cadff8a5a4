/*
 * Talks to the gateway over HTTPS. InitEndPoint stores the address. Connect builds the single
 * shared HttpClient with either digest credentials or a client certificate, calls login, and
 * returns the certificate the gateway presented. The Process methods then GET JSON (firmware,
 * contracts) or POST a JSON request and read an XML answer (readout, current). A Process call
 * before any Connect fails on the null client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.Renvavio
{
    /// <summary>
    /// The gateway's JSON service over HTTPS under /api. Its connection state is static, so it is
    /// shared by all adapter instances: InitEndPoint, then Connect, then the Process calls.
    /// </summary>
    public static class Service
    {
        /// <summary>
        /// Set by InitEndPoint and read by Connect to build the base address. A Connect before
        /// InitEndPoint throws NullReferenceException.
        /// </summary>
        private static IPEndPoint endPoint;
        /// <summary>
        /// Replaced by each Connect, so every later request goes through the client of the latest
        /// login.
        /// </summary>
        private static HttpClient client;

        public static void InitEndPoint(IPEndPoint gateway)
        {
            endPoint = gateway;
        }

        /// <summary>Logs in with the consumer's user and password (HTTP Digest); gives the gateway's certificate.</summary>
        public static X509Certificate2 Connect(string user, string password)
        {
            // The handler answers the server's authentication challenge with these credentials.
            return Connect(handler => handler.Credentials = new NetworkCredential(user, password));
        }

        /// <summary>Logs in with the consumer's certificate; gives the gateway's certificate.</summary>
        public static X509Certificate2 Connect(byte[] pkcs12Data, string password)
        {
            return Connect(handler =>
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                // The Manual option makes the handler offer the certificates in
                // ClientCertificates. A wrong password makes the PKCS#12 load throw a
                // CryptographicException.
                handler.ClientCertificates.Add(X509CertificateLoader.LoadPkcs12(pkcs12Data, password));
            });
        }

        private static X509Certificate2 Connect(Action<HttpClientHandler> authenticate)
        {
            // Filled by the validation callback during the TLS handshake of the login request, so
            // afterwards it holds a copy of the gateway's certificate. It stays null if no
            // handshake ran.
            X509Certificate2 gatewayCertificate = null;
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    gatewayCertificate = new X509Certificate2(cert);
                    return true;
                }
            };
            // The authentication settings are added to the same handler that already carries the
            // callback, and that handler then goes into the HttpClient.
            authenticate(handler);

            // The previous client and its connections are disposed, so a second Connect starts a
            // fresh session.
            client?.Dispose();
            client = new HttpClient(handler) { BaseAddress = new Uri($"https://{endPoint.Address}:{endPoint.Port}/api/") };
            // Any non-success status throws with the numeric status and reason phrase. The
            // response is disposed either way.
            using (var response = client.GetAsync("login").GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Anmeldung am Gateway fehlgeschlagen: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
            }

            return gatewayCertificate;
        }

        public static async Task<IReadOnlyList<FirmwareVersion>> ProcessFirmwareVersions(CancellationToken ct)
        {
            // Json.NET maps the firmware array onto FirmwareVersion by property name.
            return JsonConvert.DeserializeObject<List<FirmwareVersion>>(await GetString("firmware", ct));
        }

        /// <summary>The contracts; times come as Unix-time milliseconds.</summary>
        public static async Task<IReadOnlyList<ContractInfo>> ProcessContractInfos(CancellationToken ct)
        {
            // Each array element becomes one ContractInfo. taf is parsed from text. begin and
            // meters must be present, or .Value or Values throws. A missing billingPeriods leaves
            // BillingPeriods null.
            return JArray.Parse(await GetString("contracts", ct)).Select(c => new ContractInfo
            {
                TafName = (string)c["tafName"],
                TafId = (TafId)int.Parse((string)c["taf"]),
                MeteringPointId = (string)c["meteringPointId"],
                Description = (string)c["description"],
                ConsumerId = (string)c["consumerId"],
                SupplierId = (string)c["supplierId"],
                Begin = Time((string)c["begin"]).Value,
                End = Time((string)c["end"]),
                Meters = c["meters"].Values<string>().ToList(),
                BillingPeriods = c["billingPeriods"]?.Select(p => new BillingPeriod { Begin = Time((string)p["start"]).Value, End = Time((string)p["end"]) }).ToList(),
            }).ToList();
        }

        /// <summary>
        /// The readout document of one meter of the contract between start and end; the billing
        /// period ({"start","end"} JSON, or null) narrows it.
        /// </summary>
        public static async Task<XDocument> ProcessContractData(Action<ProgressInfo> progressCallback, CancellationToken ct, bool withLogdata,
            string start, string end, string tafId, string tafName, string meter, string billing)
        {
            // Progress is reported as 0 before the request and 100 after it, with no steps in
            // between.
            progressCallback(new ProgressInfo(0, withLogdata ? "Messwerte und Logbuch werden abgerufen..." : "Messwerte werden abgerufen..."));
            // start, end and tafId are sent as the strings given. billing is parsed into a nested
            // object, so text that is not JSON makes JObject.Parse throw before any request.
            var request = new JObject
            {
                ["taf"] = tafId,
                ["tafName"] = tafName,
                ["meter"] = meter,
                ["from"] = start,
                ["to"] = end,
                ["log"] = withLogdata,
                ["billing"] = billing == null ? null : JObject.Parse(billing),
            };
            // The readout answer is read as XML.
            var document = await PostForDocument("readout", request, ct);
            progressCallback(new ProgressInfo(100, "Messwerte geladen."));
            return document;
        }

        /// <summary>The current register values of one meter of the contract, since the billing period's start.</summary>
        public static Task<XDocument> ProcessContractCurrent(CancellationToken ct, string tafId, string tafName, string meter, string billingPeriodStart)
        {
            // Has the same shape as the readout request but without end, the log flag and billing.
            var request = new JObject { ["taf"] = tafId, ["tafName"] = tafName, ["meter"] = meter, ["from"] = billingPeriodStart };
            return PostForDocument("current", request, ct);
        }

        private static async Task<string> GetString(string path, CancellationToken ct)
        {
            // EnsureSuccessStatusCode turns a non-success status into an HttpRequestException. ct
            // can cancel both the request and the body read.
            using var response = await client.GetAsync(path, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(ct);
        }

        private static async Task<XDocument> PostForDocument(string path, JObject request, CancellationToken ct)
        {
            // The request is sent as compact JSON in UTF-8 with the application/json content type.
            var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(path, content, ct);
            response.EnsureSuccessStatusCode();
            // The answer body is parsed as XML, and a body that is not XML throws XmlException.
            return XDocument.Load(await response.Content.ReadAsStreamAsync(ct));
        }

        private static DateTime? Time(string milliseconds)
        {
            // Counts milliseconds since the Unix epoch and shows them in the machine's zone:
            // "3600000" is 01:00 UTC on the epoch day. Text that is not numeric throws
            // FormatException.
            return milliseconds == null ? (DateTime?)null : DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(milliseconds)).LocalDateTime;
        }
    }
}
