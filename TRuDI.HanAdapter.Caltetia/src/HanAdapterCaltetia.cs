/*
 * Connects to a smart meter gateway's HAN service over HTTPS, using either digest
 * username/password or a PKCS#12 client certificate. It then hands all further work to one of two
 * protocol implementations, chosen from the gateway's first response. Both Connect overloads store
 * the credentials, log out any earlier adapter, and call ConnectAndInitSessionId, which builds a
 * fresh HttpClient and creates the V1 or V2 adapter. Contract, data and register calls forward to
 * that adapter, so they need a successful Connect first. HandleException turns connect failures
 * into AdapterError values, except cancellation requested through the token, which is rethrown.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IVU.Http;
using TRuDI.HanAdapter.Interface;
using System.Xml.Linq;
using System.IO;
using System.Collections.Generic;
using TRuDI.HanAdapter.Caltetia.Logging;

namespace TRuDI.HanAdapter.Caltetia
{
    public class HanAdapterCaltetia : IHanAdapter
    {
        private readonly ILog logger = LogProvider.For<HanAdapterCaltetia>();

        /// <summary>
        /// Set only by ConnectAndInitSessionId and cleared by Disconnect; the load methods
        /// dereference it without a check, so they need a completed Connect.
        /// </summary>
        private ICaltetiaHanAdapter activeHanAdapter;

        private const int RequestRepeatCount = 2;

        private HttpClient client;
        private string deviceId;
        private string hanServiceUrl;
        private string username;
        private string password;
        /// <summary>
        /// Null selects digest authentication in ConnectAndInitSessionId; a non-null value selects
        /// client-certificate authentication with the password as the PKCS#12 password.
        /// </summary>
        private byte[] pkcs12Data;
        /// <summary>
        /// Emptied at the start of every ConnectAndInitSessionId, so pages from an earlier session
        /// do not survive a reconnect.
        /// </summary>
        private Dictionary<string, HtmlAgilityPack.HtmlDocument> pageCache = new Dictionary<string, HtmlAgilityPack.HtmlDocument>();

        public async Task<(ConnectResult, AdapterError)> Connect(string deviceId, IPEndPoint endpoint, string user, string password, Dictionary<string, string> manufacturerSettings,
            TimeSpan timeout, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            try
            {
                logger.Info("Connect using username {0} and password to {1}", user, endpoint);
                this.deviceId = deviceId;
                username = user;
                this.password = password;
                // Clearing this forces the digest path, even when an earlier Connect on this
                // instance used a certificate.
                pkcs12Data = null;
                hanServiceUrl = $"https://{endpoint.Address}:{endpoint.Port}/cgi-bin/hanservice.cgi";
                progressCallback(new ProgressInfo(-1, "Anmeldung am Smart Meter Gateway"));
                // A failed logout of the previous session is ignored so that it cannot block the
                // new login; in that case activeHanAdapter stays set until ConnectAndInitSessionId
                // replaces it.
                try
                {
                    if (activeHanAdapter != null)
                    {
                        await activeHanAdapter.Logout(ct, progressCallback);
                        activeHanAdapter = null;
                    }
                }
                catch
                {
                    // ignore error in this case 
                }

                await ConnectAndInitSessionId(ct, progressCallback);

                // ConnectAndInitSessionId either assigns activeHanAdapter in both of its branches
                // or throws, so it is non-null here.
                return await activeHanAdapter.CommonConnect(ct, progressCallback);

            }
            catch (Exception e)
            {
                logger.ErrorException("Connect failed", e);
                // HandleException rethrows token-requested cancellation, so this catch does not
                // return in that case.
                return (null, HandleException(e, ct));
            }
        }

        public async Task<(ConnectResult, AdapterError)> Connect(string deviceId, IPEndPoint endpoint, byte[] pkcs12Data, string password, Dictionary<string, string> manufacturerSettings,
            TimeSpan timeout, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            try
            {
                logger.Info("Connect using client certificate to {0}", endpoint);
                this.deviceId = deviceId;
                this.pkcs12Data = pkcs12Data;
                // A null username marks the certificate login; the password now unlocks the
                // PKCS#12 data instead of serving for digest authentication.
                username = null;
                this.password = password;
                hanServiceUrl = $"https://{endpoint.Address}:{endpoint.Port}/cgi-bin/hanservice.cgi";
                progressCallback(new ProgressInfo(-1, "Anmeldung am Smart Meter Gateway"));

                try
                {
                    if (activeHanAdapter != null)
                    {
                        await activeHanAdapter.Logout(ct, progressCallback);
                        activeHanAdapter = null;
                    }
                }
                catch
                {
                    // ignore error in this case 
                }

                await ConnectAndInitSessionId(ct, progressCallback);

                return await activeHanAdapter.CommonConnect(ct, progressCallback);

            }
            catch (Exception e)
            {
                logger.ErrorException("Connect failed", e);
                return (null, HandleException(e, ct));
            }
        }


        /// <summary>
        /// After forwarding, each billing period is clamped in place to its contract's range. For
        /// example, a contract beginning on day 10 with a period beginning on day 3 gets the
        /// period's Begin moved to day 10. End is clamped only when both the contract's and the
        /// period's End are set.
        /// </summary>
        public async Task<(IReadOnlyList<ContractInfo>, AdapterError)> LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            var result = await activeHanAdapter.LoadAvailableContracts(ct, progressCallback);
            if (result.Item1 != null)
            {
                foreach (var contract in result.Item1)
                {
                    if (contract.BillingPeriods != null)
                    {
                        foreach (var billingPeriod in contract.BillingPeriods)
                        {
                            if (billingPeriod.Begin < contract.Begin)
                                billingPeriod.Begin = contract.Begin;

                            if (contract.End != null && billingPeriod.End != null && billingPeriod.End > contract.End)
                                billingPeriod.End = contract.End;
                        }
                    }
                }

            }
            return result;
        }


        public async Task<(XDocument, AdapterError)> LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            return await activeHanAdapter.LoadData(ctx, ct, progressCallback);
        }


        public async Task<(XDocument, AdapterError)> GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct,
            Action<ProgressInfo> progressCallback)
        {

            return await activeHanAdapter.GetCurrentRegisterValues(contract, ct, progressCallback);

        }

        /// <summary>
        /// With an active adapter, only its Disconnect is called and the client is not disposed
        /// here; without one, the client is disposed directly. Errors are ignored, and the fields
        /// are cleared in either case.
        /// </summary>
        public async Task Disconnect()
        {
            try
            {
                if (activeHanAdapter != null)
                {
                    await activeHanAdapter.Disconnect();
                }
                else
                {
                    client?.Dispose();
                }
            }
            catch
            {
                // in case of error, continue 
            }
            client = null;
            username = null;
            password = null;
            pkcs12Data = null;
            activeHanAdapter = null;
        }

        public Type SmgwImageViewComponent => typeof(Components.GatewayImageCaltetiaView);

        /// <summary>
        /// Null means no view for manufacturer-specific parameters is offered.
        /// </summary>
        public Type ManufacturerParametersViewComponent => null;

        /// <summary>
        /// Called by both Connect overloads after hanServiceUrl and the credentials are set. On
        /// return, activeHanAdapter holds a new V1 or V2 adapter bound to the new client.
        /// </summary>
        public async Task ConnectAndInitSessionId(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            pageCache.Clear();
            
            client?.Dispose();
            // Drops the digest parameters cached for this URL, so the new client starts a fresh
            // digest handshake instead of reusing old nonce data.
            DigestAuthMessageHandler.ClearCachedAuthorizationParameter(new Uri(hanServiceUrl));

            // Filled by the validation callback during the TLS handshake of the first GET, then
            // passed to the chosen adapter.
            X509Certificate2 serverCertificate = null;
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                MaxConnectionsPerServer = 1
            };
            handler.ServerCertificateCustomValidationCallback += (message, cert, chain, policyErrors) =>
            {
                serverCertificate = new X509Certificate2(cert);
                return true;
            };

            // For digest login, the handler is wrapped by the digest handler; for certificate
            // login, the handler presents the client certificate itself.
            if (pkcs12Data == null)
            {
                var digestAuthHandler = new DigestAuthMessageHandler(handler, username, password);
                client = new HttpClient(digestAuthHandler);
            }
            else
            {
                handler.ClientCertificate = new IVU.Http.Http.ClientCertificateWithKey(pkcs12Data, password);
                client = new HttpClient(handler);
            }
            // A timeout surfaces as OperationCanceledException without the token being cancelled,
            // which HandleException reports as a gateway timeout.
            client.Timeout = TimeSpan.FromMinutes(8);
            HttpResponseMessage response = await client.GetAsync(hanServiceUrl, ct);
            // A non-success status becomes an AuthenticationException, which HandleException maps
            // to UserLoginFailed with the reason phrase.
            if (response.IsSuccessStatusCode == false)
            {
                logger.Error("Login failed with response: {0}, {1}", response.StatusCode, response.ReasonPhrase);
                throw new System.Security.Authentication.AuthenticationException(response.ReasonPhrase);
            }

            // Prüfe ob Cookie vorhanden: Version 2.x verwendet Cookie zum identifizieren der Session.
            bool cookieUsed = handler.CookieContainer.Count == 1;
            string content = await response.Content.ReadAsStringAsync();
            var doc = HtmlParser.Load(content);

            LogResponseContent("welcomePage", content);

            // The gateway can answer with HTTP success yet deliver an error page; its message is
            // carried in the AuthenticationException.
            if (HtmlParser.IsErrorPage(doc))
            {
                string errorMsg = HtmlParser.GetErrorMessage(doc);
                logger.Error("Login failed, error message: {0}", errorMsg);
                throw new System.Security.Authentication.AuthenticationException($"Fehlermeldung des Smart Meter Gateways: {errorMsg}");
            }

            // The cookie count is read after the response. Exactly one cookie selects V2; zero or
            // several cookies fall through to the V1 path.
            if (cookieUsed)
            {
                // Adapter 2.x
                logger.Info("Using Adapter Version 2");
                activeHanAdapter = new HanAdapterCaltetiaV2(client, username, password, pkcs12Data, hanServiceUrl, serverCertificate, deviceId);
            }
            else
            {
                // Adapter 1.0.14 - identifiziere sich am Server per Session ID
                logger.Info("Using Adapter Version 1");
                // V1 needs the session ID embedded in the welcome page; without it, the login
                // fails with an AuthenticationException without a message.
                string sessionId = HtmlParser.GetSessionId(doc);
                if(sessionId==null)
                {
                    logger.Error("Session-ID not found");
                    throw new System.Security.Authentication.AuthenticationException();
                }
                logger.Info("Session-ID found");

                activeHanAdapter = new HanAdapterCaltetiaV1(client, username, password, pkcs12Data, hanServiceUrl, sessionId, serverCertificate, deviceId);
            }
            
        }

        /// <summary>
        /// Writes only when debug logging is enabled and the trace directory exists. Each file is
        /// named with a millisecond timestamp plus the request name, so successive responses do not
        /// overwrite each other. Write errors are swallowed.
        /// </summary>
        private void LogResponseContent(string request, string content)
        {
            if (logger.IsDebugEnabled() && Directory.Exists(@"c:\trudi_caltetia_trace"))
            {
                // in TRuDI Entwicklungs-Umgebung werden alle HTTP-Responses aufgezeichnet,
                // um beim Entwickeln keine Smart Meter Gateway zu belasten!
                try
                {
                    DateTime now = DateTime.Now;
                    string filename = $@"c:\trudi_caltetia_trace\{now:yyyy-MM-dd_HH-mm-ss_fff}_{request}.html";
                    File.WriteAllText(filename, content);
                }
                catch
                {
                    // ignore error in this case
                }
            }
        }

        /// <summary>
        /// Checks the exception types in order and returns on the first match. Cancellation is
        /// rethrown rather than converted, whether it comes directly or as an inner exception.
        /// </summary>
        private AdapterError HandleException(Exception ex, CancellationToken ct)
        {
            if (ex is OperationCanceledException opEx)
            {
                // The same exception type covers both user cancellation and HttpClient timeout;
                // only the token's state tells them apart.
                if (ct.IsCancellationRequested)
                {
                    logger.Info("Operation canceled");
                    throw opEx;
                }
                else
                {
                    logger.Warn("Timeout of HTTP client");
                    return new AdapterError(ErrorType.Other, "Zeitüberschreitung beim Warten auf eine Antwort des Smart Meter Gateway.");
                }
            }
            else if (ex is System.Net.Sockets.SocketException soEx)
            {
                // Network-level failures such as unreachable hosts or refused connections are
                // reported as ServiceUnavailable without a message.
                logger.ErrorException("Socket error, error={0}, {1}", ex, soEx.SocketErrorCode, ex.Message);
                return new AdapterError(ErrorType.ServiceUnavailable);

            }
            else if (ex is IVU.Http.TlsConnectFailed tlsConnectEx)
            {
                logger.ErrorException("TLS connect failed, error={0}", ex, tlsConnectEx.Message);
                return new AdapterError(ErrorType.TlsConnectFailed);
            }
            else if (ex is IVU.Common.Tls.Alerts.AlertException alertEx)
            {
                // A TLS alert means the gateway ended the handshake or session; its description is
                // only logged, and the user gets a generic message.
                logger.ErrorException("TLS alert: error={0}", ex, alertEx.AlertDescription);
                return new AdapterError(ErrorType.Other, "TLS-Verbindung wurde vom Smart Meter Gateway unerwartet beendet.");
            }
            else if (ex is IVU.Http.HttpRequestException httpEx)
            {
                logger.ErrorException("HTTP request exception, error={0}, {1}", ex, httpEx.HResult, httpEx.Message);
                return new AdapterError(ErrorType.ServiceUnavailable, httpEx.Message);
            }
            else if (ex is System.Security.Authentication.AuthenticationException authEx)
            {
                // Covers the status, error-page and missing-session-ID failures raised in
                // ConnectAndInitSessionId.
                return new AdapterError(ErrorType.UserLoginFailed, authEx.Message);
            }
            else if (ex.InnerException is OperationCanceledException opEx2)
            {
                //IVU's http-Stack liefert statt OperationCanceledException eine WebException mit der OperationCanceledException-Exception als InnerException
                logger.Info("Operation canceled");
                throw opEx2;
            }
            // Any other exception becomes ErrorType.Other with the exception's own message.
            return new AdapterError(ErrorType.Other, ex.Message);
        }
    }
}
