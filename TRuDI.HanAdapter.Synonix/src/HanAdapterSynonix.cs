/*
 * Talks to a smart meter gateway over HTTPS and turns its XML replies into the adapter interface's
 * results. Both public Connect overloads build an authenticating handler and pass it to the
 * private Connect, which sets the shared baseUri and client, fetches /login and returns the
 * firmware list with the server certificate. The contract, data and register calls reuse that
 * client, so Connect must succeed first; until then client is null and those calls fail. Each
 * public call catches any exception, logs it and returns an AdapterError instead of throwing.
 */
using IVU.Http;
using IVU.Http.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using TRuDI.HanAdapter.Synonix.Components;
using TRuDI.HanAdapter.Synonix.Logging;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.Synonix
{
    public class HanAdapterSynonix : IHanAdapter
    {
        private readonly ILog logger = LogProvider.For<HanAdapterSynonix>();

        private string baseUri;

        /// <summary>
        /// Built by Connect with the authenticating handler chain and shared by every later
        /// request.
        /// </summary>
        private HttpClient client;

        public HanAdapterSynonix()
        {

        }

        public Type SmgwImageViewComponent
        {
            get { return typeof(GatewayImageSynonixView); }
        }

        public Type ManufacturerParametersViewComponent
        {
            // No manufacturer-specific parameter view is provided, so null is returned.
            get { return null; }
        }

        public async Task<(ConnectResult result, AdapterError error)> Connect(string deviceId, IPEndPoint endpoint, string user, string password,
            Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Info("Connecting to {0} using user/password authentication", endpoint);
            // The digest handler wraps the base handler, so the credentials are applied by the
            // wrapper on each request.
            return await Connect(endpoint, ct, handler => new DigestAuthMessageHandler(handler, user, password));
        }

        public async Task<(ConnectResult result, AdapterError error)> Connect(string deviceId, IPEndPoint endpoint, byte[] pkcs12Data, string password,
            Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Info("Connecting to {0} using a client certificate", endpoint);
            // Certificate login keeps the same handler and only attaches the PKCS#12 client
            // certificate opened with its password.
            return await Connect(endpoint, ct, handler =>
            {
                handler.ClientCertificate = new ClientCertificateWithKey(pkcs12Data, password);
                return handler;
            });
        }

        /// <summary>
        /// transformHandler receives the plain HttpClientHandler and returns the handler the client
        /// will use, which lets each overload add its own authentication.
        /// </summary>
        private async Task<(ConnectResult Result, AdapterError Error)> Connect(IPEndPoint endpoint, CancellationToken ct, TransformHandler transformHandler )
        {
            try
            {
                baseUri = string.Format("https://{0}:{1}", endpoint.Address, endpoint.Port);

                var handler = new HttpClientHandler();
                handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip;

                // Filled in by the validation callback during the TLS handshake of the /login
                // request, then returned inside ConnectResult.
                X509Certificate2 serverCert = null;
                handler.ServerCertificateCustomValidationCallback += (message, cert, chain, policyErrors) =>
                {
                    serverCert = new X509Certificate2(cert);
                    return true;
                };

                client = new HttpClient(transformHandler(handler));

                // /login is the first request; its body is read as an XML list of FirmwareVersion,
                // and any failure here, including a non-success status, ends in OtherConnectError.
                var response = await Request("/login", ct);
                var serializer = new XmlSerializer(typeof(List<FirmwareVersion>));
                var supportedFirmwareVersions = (List<FirmwareVersion>)serializer.Deserialize(response);
                return (new ConnectResult(serverCert, supportedFirmwareVersions), null);
            }
            catch (Exception e)
            {
                logger.ErrorException("Connect failed to {0}", e, endpoint);
                return (null, new AdapterError(ErrorType.OtherConnectError));
            }

        }

        /// <summary>
        /// GET helper; a non-success status becomes an exception, which the public callers turn
        /// into an AdapterError.
        /// </summary>
        private async Task<Stream> Request(string uri, CancellationToken ct)
        {
            var response = await client.GetAsync(baseUri + uri, ct);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("request returned an error");
            }

            return await response.Content.ReadAsStreamAsync();
        }

        /// <summary>
        /// POST helper that sends the payload serialized as XML with the serializer for its runtime
        /// type.
        /// </summary>
        private async Task<Stream> Request(string uri, object payload, CancellationToken ct)
        {
            var ms = new MemoryStream();
            var serializer = new XmlSerializer(payload.GetType());
            serializer.Serialize(ms, payload);
            // Rewinds after writing so StreamContent sends the XML from the start; left at the
            // end, the body would be empty.
            ms.Position = 0;

            var response = await client.PostAsync(baseUri + uri, new StreamContent(ms), ct);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("request returned an error");
            }

            return await response.Content.ReadAsStreamAsync();
        }

        public async Task<(IReadOnlyList<ContractInfo> contracts, AdapterError error)> LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Info("Loading available contracts");
            try
            {
                var response = await Request("/contracts", ct);
                var serializer = new XmlSerializer(typeof(List<XMLContractInfo>));
                var xmlContracts = (List<XMLContractInfo>)serializer.Deserialize(response);
                var contracts = new List<ContractInfo>();
                // Converts each XML contract into the interface's ContractInfo; an empty XML list
                // yields an empty result, not an error.
                foreach (var xmlContract in xmlContracts)
                {
                    contracts.Add(xmlContract.ToContractInfo());
                }
                return (contracts, null);
            }
            catch (Exception e)
            {
                logger.ErrorException("Loading contracts failed", e);
                return (null, new AdapterError(ErrorType.Other));
            }
        }

        public async Task<(XDocument doc, AdapterError error)> LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Info("Loading data");
            try
            {
                // The context is wrapped in XMLAdapterContext so it can be posted as XML; the
                // reply is loaded as the returned document.
                var response = await Request("/data", new XMLAdapterContext(ctx), ct);
                return (XDocument.Load(response), null);
            }
            catch(Exception e)
            {
                logger.ErrorException("Loading data failed", e);
                return (null, new AdapterError(ErrorType.Other));
            }
        }

        public async Task<(XDocument doc, AdapterError error)> GetCurrentRegisterValues(ContractInfo contract,
            CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Info("Loading current register values");
            try
            {
                // Posts the chosen contract as XML and returns the gateway's register reply as a
                // document.
                var response = await Request("/registers", new XMLContractInfo(contract), ct);

                return (XDocument.Load(response), null);
            }
            catch (Exception e)
            {
                logger.ErrorException("Loading register values failed", e);
                return (null, new AdapterError(ErrorType.Other));
            }
        }

        public async Task Disconnect()
        {
            
        }
    }
}
