/*
 * Base class for an adapter that talks to a smart meter gateway over HTTPS. Both Connect overloads
 * go through DoConnect, which builds the shared HttpClient with either a PKCS#12 client
 * certificate or digest user/password authentication. DoConnect records the gateway's TLS
 * certificate, requests the base path, and takes the point of contact and user id from the
 * redirect Location. Only if that succeeds is the subclass's LoadSmgwInfo called for firmware
 * versions. Every later request goes through SendAsync, which turns status codes and exceptions
 * into AdapterError values. A 3-second one-shot timer re-reports the current progress, and there
 * are helpers that map units and OBIS groups.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using TRuDI.HanAdapter.Interface;
using System.Collections.Generic;
using System.Timers;
using TRuDI.HanAdapter.EvteLix.Logging;
using System.Diagnostics;
using IVU.Http;
using System.Security.Cryptography.X509Certificates;
using TRuDI.HanAdapter.EvteLix.Components;
using System.Security.Authentication;
using System.Xml.Linq;
using Timer = System.Timers.Timer;

namespace TRuDI.HanAdapter.EvteLix
{
    /// <summary>
    /// Subclasses implement contract listing, data readout, register values and gateway info, and
    /// reuse the connection state set up here.
    /// </summary>
    public abstract class AbstractHanAdapterEvteLix : IHanAdapter
    {
        /// <summary>
        /// poc holds the Location header from the first successful response, and userId is the
        /// first path segment after the base path in it. Both stay empty until DoConnect succeeds.
        /// </summary>
        internal string poc = string.Empty;
        internal string userId = string.Empty;

        public bool ReadSignature{get; set;}

        internal Type adapterType = typeof(AbstractHanAdapterEvteLix);

        /// <summary>
        /// One minute. SendAsync uses it as the per-request deadline and as the upper bound for its
        /// failure delay. CloneInstanceTo copies it to the target instance.
        /// </summary>
        protected TimeSpan _defaultTimeOut = new TimeSpan(0, 1, 0);

        public Version InterfaceVersion = new Version(0, 0, 0);


        internal List<FirmwareVersion> fwVersions = new List<FirmwareVersion>();

        protected AbstractHanAdapterEvteLix()
        {
        }

        /// <summary>
        /// Passes null certificate data, so DoConnect takes the user/password branch.
        /// </summary>
        public virtual async Task<(ConnectResult result, AdapterError error)> Connect(
            string deviceId,
            IPEndPoint endpoint,
            string user,
            string password,
            Dictionary<string, string> manufacturerSettings,
            TimeSpan timeout,
            CancellationToken ct,
            Action<ProgressInfo> progressCallback)
        {
            return await DoConnectLoadSmgwInfo(endpoint, null, user, password, timeout, ct, progressCallback);
        }

        /// <summary>
        /// Passes a null user, so DoConnect takes the client-certificate branch.
        /// </summary>
        public virtual async Task<(ConnectResult result, AdapterError error)> Connect(
            string deviceId,
            IPEndPoint endpoint,
            byte[] pkcs12Data,
            string password,
            Dictionary<string, string> manufacturerSettings,
            TimeSpan timeout,
            CancellationToken ct,
            Action<ProgressInfo> progressCallback)
        {
            return await DoConnectLoadSmgwInfo(endpoint, pkcs12Data, null, password, timeout, ct, progressCallback);
        }

        /// <summary>
        /// Returns a ConnectResult even on failure: the certificate may be null and the firmware
        /// list empty. The error is null only when both DoConnect and LoadSmgwInfo succeeded.
        /// </summary>
        private async Task<(ConnectResult result, AdapterError error)> DoConnectLoadSmgwInfo(IPEndPoint endpoint, byte[] pkcs12Data, string user, string password, TimeSpan timeout, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            List<FirmwareVersion> fwVersions = new List<FirmwareVersion>();
            X509Certificate2 smgwCertificate = null;
            AdapterError error;
            try
            {
                (smgwCertificate, error) = await DoConnect(endpoint, pkcs12Data, user, password, _defaultTimeOut, progressCallback, ct);

                if (error == null)
                {
                    // LoadSmgwInfo is abstract and relies on httpClient, poc and userId, which the
                    // DoConnect call above has just set.
                    var (fwResult, err) = await LoadSmgwInfo(ct, progressCallback);
                    if (err == null)
                    {
                        fwVersions = fwResult;
                    }
                    // Assigned in both cases, so a LoadSmgwInfo failure fails the whole connect
                    // even though the certificate is still returned.
                    error = err;
                }
            }
            catch (TimeoutException ex)
            {
                _logger.ErrorException("Timeout", ex);

                error = new AdapterError(ErrorType.TcpConnectFailed);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.ErrorException("Auth failed", ex);

                error = new AdapterError(ErrorType.AuthenticationFailed);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Failed to connect", ex);

                error = new AdapterError(ErrorType.Other);
            }
            return (new ConnectResult(smgwCertificate, fwVersions), error);
        }


        /// <summary>
        /// Sets httpClient and baseUri on this instance and returns the certificate captured during
        /// the handshake. The error is null on success; every exception is caught and mapped to an
        /// AdapterError rather than rethrown.
        /// </summary>
        protected async Task<(X509Certificate2 result, AdapterError error)> DoConnect(
                                                                IPEndPoint endpoint, byte[] pkcs12Data,
                                                                string user, string password,
                                                                TimeSpan timeout,
                                                                Action<ProgressInfo> progressCallback,
                                                                CancellationToken ct)
        {
            AdapterError error = null;
           X509Certificate2 serverCert=null;

            // Fails before any network activity, reported as a TCP failure.
            if (endpoint == null)
            {
                return (serverCert, new AdapterError(ErrorType.TcpConnectFailed));
            }

            // check if a protocol is chosen
            if (pkcs12Data == null && string.IsNullOrEmpty(user))
            {
                return (serverCert, new AdapterError(ErrorType.AuthenticationFailed));
            }

            try
            {
                baseUri =                 $"https://{endpoint.Address}:{ endpoint.Port}{_basePoc}";

                // Redirects are disabled so the first response's redirect Location can be read
                // below instead of being followed. Only TLS 1.2 is offered, and one connection per
                // server is allowed.
                var handler = new HttpClientHandler
                {
                    SslProtocols = SslProtocols.Tls12,
                    Proxy = null,
                    AllowAutoRedirect = false,
                    MaxConnectionsPerServer = 1
                };

                // Reached only with non-null pkcs12Data, because of the check above.
                if (string.IsNullOrEmpty(user))
                {
                    _logger.Info("Connecting to {0} using certificate", endpoint);

                    handler.ClientCertificate = new IVU.Http.Http.ClientCertificateWithKey(pkcs12Data, password);
                    httpClient = new HttpClient(handler);
                }
                else
                {
                    _logger.Info("Connecting to {0} using user/password authentication", endpoint);

                    // The exception is caught below and becomes AuthenticationFailed.
                    if (string.IsNullOrEmpty(password))
                    {
                        throw new UnauthorizedAccessException("Password is empty");
                    }

                    handler.Credentials = new NetworkCredential(user, password);
                    // The digest handler wraps the inner handler, so the TLS settings and the
                    // certificate callback on that handler still apply.
                    var digestAuthHandler = new DigestAuthMessageHandler(handler, user, password);
                    httpClient = new HttpClient(digestAuthHandler);
                }
                // Registered before the first request, so it runs during that handshake. Each
                // handshake overwrites serverCert with a new copy of the presented certificate,
                // and that copy is what DoConnect returns.
                handler.ServerCertificateCustomValidationCallback += 
                    (request, cert, chain, policyErrors) =>
                {
                    serverCert = new X509Certificate2(cert);
                    return true;
                };

                HttpResponseMessage response;
                (error, response) = await GetAsync(baseUri, ct);

                // SendAsync counts 302 and 307 as success. If such a response has no Location
                // header, Headers.Location is null; the ToString call then throws, and the general
                // catch reports ErrorType.Other.
                if (error == default(AdapterError))
                {
                    // save the POC returned
                    poc = response.Headers.Location.ToString();

                    // A poc shorter than the base path plus one character makes ExtractUserId
                    // return false.
                    if (!ExtractUserId(poc))
                    {
                        error = new AdapterError(ErrorType.Other, "UserID not found");
                    }
                }
            }
            catch (TimeoutException ex)
            {
                _logger.ErrorException("Timeout", ex);

                error = new AdapterError(ErrorType.TcpConnectFailed);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.ErrorException("Auth failed", ex);

                error = new AdapterError(ErrorType.AuthenticationFailed);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Failed to connect", ex);

                // This also catches the OperationCanceledException that HandleException rethrows
                // on user cancellation, so cancel surfaces here as ErrorType.Other.
                error = new AdapterError(ErrorType.Other);
            }
            return (serverCert, error);
        }



        /// <summary>
        /// Disconnect and Stop share one implementation.
        /// </summary>
        public Task Disconnect() => Stop();

        /// <summary>
        /// Disposes the client on a thread-pool task and halts the timer. httpClient is not set to
        /// null, and any clone made with CloneInstanceTo holds the same, now disposed, client.
        /// </summary>
        protected async Task Stop()
        {
            if (httpClient != null)
            {
                await Task.Run(() => httpClient.Dispose());
            }

            if (_processTimer != null)
            {
                _processTimer.Stop();
            }
        }


        public Type SmgwImageViewComponent => typeof(GatewayImageEvteLixView);

        public Type ManufacturerParametersViewComponent => typeof(ManufacturerParametersEvteLixView);

        public abstract Task<(IReadOnlyList<ContractInfo> contracts, AdapterError error)>
               LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback);

        public abstract Task<(XDocument doc, AdapterError error)>
                    LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback);

        public abstract Task<(XDocument doc, AdapterError error)>
                    GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct, Action<ProgressInfo> progressCallback);


        /// <summary>
        /// Called by DoConnectLoadSmgwInfo only after DoConnect returned no error.
        /// </summary>
        public abstract Task<(List<FirmwareVersion> result, AdapterError error)>
                     LoadSmgwInfo(CancellationToken ct, Action<ProgressInfo> progressCallback);

        /// <summary>
        /// Null until DoConnect runs, so GetAsync and PostAsync must not be called before a
        /// connect. CloneInstanceTo shares this same instance with other adapters.
        /// </summary>
        internal HttpClient httpClient;


        /// <summary>
        /// Thin wrapper that returns SendAsync's (error, response) pair unchanged.
        /// </summary>
        protected async Task<(AdapterError error, HttpResponseMessage response)> GetAsync(string uri, CancellationToken ct)
        {
            return await SendAsync(uri, null, eHttpMethod.GET, ct);
        }

        protected async Task<(AdapterError error, HttpResponseMessage response)> PostAsync(string uri, HttpContent content, CancellationToken ct)
        {
            return await SendAsync(uri, content, eHttpMethod.POST, ct);
        }

        /// <summary>
        /// PUT is handled by SendAsync, but no wrapper in this class sends it.
        /// </summary>
        private enum eHttpMethod
        {
            GET,
            POST,
            PUT
        }

        /// <summary>
        /// GetUOM(int) returns these numeric values as strings.
        /// </summary>
        internal enum eUnitOfMeasurement
        {
                 Not_Applicable = 0,     //!< not specified
                 Current_A = 5, //!< Electric current [A]
                 Voltage_V = 29,    //!< Electric potential, potential difference, electromotive force [V]
                 Energy_joule_J = 31,   //!< Energy [J]
                 Frequency_Hz = 33, //!< Frequency [Hz]
                 Real_Power_Watts_W = 38,  //!< Active (real) power [W]
                 Cubic_Meter_m3 = 42,  //!< Volume, m3 (in case of gas and water, at base conditions, programmable by tariff)
                 Apparent_power_VA = 61,    //!< Apparent (complex) power [VA]
                 Reactive_power_VAr = 63,  //!< Reactive power [VAr]
                 Volts_squared_V2 = 67,   //!< electric potential [V2]
                 Amp_squared_A2 = 69,  //!< electric current [A2]
                 Apparent_energy_VAh = 71,   //!< Apparent energy [VAh]
                 Real_energy_Watt_hours_Wh = 72,    //!< (Active) energy [Wh]
                 Reactive_energy_VArh = 73, //!< Reactive energy [VArh]
                 Ampere_hours_Available_Charge_Ah = 106,   //!< Electric charge [Ah]
                 Cubic_Feet_ft3 = 119,   //!< Volume ft3 ( 1; 28.3168466 x 10^-3 m^3 ) (1 ft3 equals approximately 28.3 liter)
                 Cubic_Feet_per_Hour_ft3h = 122,    //!< Volume flux ft3/h (1;7.86579017x10-6 m^3/s) (1 ft3/h equals approximately 7.86579 x 10^(-6) m3/s);
                 Cubic_Meter_per_Hour_m3h = 125,  //!< Volume flux m3/h (1; 2.77778 x 10^-4 m^3/s) (1 m3/h equals approximately 0.277778 liter/second);
                 US_Gallons_USgl = 128,  //!< Volume US gal (1;3.785411784 x 10^-3 m^3) (1 US gal equals approximately 3.785411784 liter)
                 US_Gallons_per_Hour_USglh = 129,  //!< Volume flux US gal/h (1;1.051503272 cdot 10^-7 m^3/s) (1 US gal/h equals approximately 1.051503272 x 10^-7 m3/s)
         }

        /// <summary>
        /// GetServiceCategoryType produces only electricity, gas, water, heat and cold from this
        /// set.
        /// </summary>
        internal enum eServiceCategoryKind
        {
            electricity,
            gas,
            water,
            pressure,
            heat,
            cold,
            communication,
            time
        }


        internal AbstractHanAdapterEvteLix hanAdapterInstance;

        protected Timer _processTimer;
        /// <summary>
        /// Set by subclasses. The timer reports whatever info is current at each tick and skips the
        /// tick while either field is null.
        /// </summary>
        protected Action<ProgressInfo> _actualProgressCallback;
        protected ProgressInfo _actualProgressInfo;
        protected bool _bRunning;
        /// <summary>
        /// The Z is a literal, so no UTC conversion happens; a value formatted with this must
        /// already be UTC.
        /// </summary>
        protected const string _dateTimeFormatter = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
        /// <summary>
        /// Static, so every adapter instance and clone writes to the same logger.
        /// </summary>
        internal static readonly ILog _logger = LogProvider.For<HanAdapterEvteLix>();


        /// <summary>
        /// AutoReset is false and the Elapsed handler re-arms the timer, so the next 3000 ms wait
        /// starts only after the callback returns and ticks never overlap.
        /// </summary>
        protected void StartProcessTimer()
        {
            _bRunning = true;
            _processTimer = new Timer(3000);
            _processTimer.AutoReset = false;
            _processTimer.Elapsed += _processTimer_Elapsed;
            _processTimer.Start();
        }

        /// <summary>
        /// Re-arms only while _bRunning is true; clearing it ends the cycle after the current tick.
        /// </summary>
        private void _processTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_actualProgressCallback != null && _actualProgressInfo != null)
            {
                _actualProgressCallback(_actualProgressInfo);
            }
            if (_bRunning)
            {
                _processTimer.Start();
            }
        }

        /// <summary>
        /// Sends one request and classifies the result. On failure it waits briefly and then
        /// returns the error; it does not repeat the request. A user cancellation inside the call
        /// is rethrown by HandleException and leaves this method as an exception, not as a result.
        /// </summary>
        private async Task<(AdapterError error, HttpResponseMessage response)> SendAsync(string uri, HttpContent content, eHttpMethod httpMethod, CancellationToken ct)
        {
            AdapterError error = null;

            HttpResponseMessage response = null;

            // The deadline is checked only after the request finishes, so it labels a slow call
            // but does not abort it.
            DateTime timeOut = DateTime.Now + _defaultTimeOut;

            try
            {
                _logger.Debug("Try to connect to " + uri + " with " + httpMethod.ToString());

                switch (httpMethod)
                {
                    case eHttpMethod.POST:
                        response = await httpClient.PostAsync(uri, content, ct);
                        break;
                    case eHttpMethod.PUT:
                        response = await httpClient.PutAsync(uri, content, ct);
                        break;
                    case eHttpMethod.GET:
                        response = await httpClient.GetAsync(uri, ct);
                        break;
                    default: throw new NotSupportedException("Method " + httpMethod.ToString() + " not supported yet");
                }

                // The response is still returned alongside the cancel error.
                if (ct.IsCancellationRequested)
                {
                    _logger.Info("Connect to {0} cancelled by user", uri);
                    return (new AdapterError(ErrorType.Other, "Canceled by user"), response);
                }

                _logger.Debug($"Method: {httpMethod} >>> Response-StatusCode: {response.StatusCode}" );

                // 302 and 307 count as success because automatic redirects are disabled and
                // DoConnect reads the Location of such a response.
                if (response.StatusCode == HttpStatusCode.Found ||
                    response.StatusCode == HttpStatusCode.RedirectKeepVerb ||
                    response.IsSuccessStatusCode)
                {
                    // reset error
                    error = null;
                }
                else
                {
                    // The error message combines the request description with the response body.
                    var msg = await response.Content.ReadAsStringAsync();
                    msg = response.RequestMessage + "\n" + msg;

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        error = new AdapterError(ErrorType.AuthenticationFailed);
                        _logger.WarnFormat($"Connect failed to {uri} with statuscode {response.StatusCode}");
                    }
                    else
                    {
                        error = new AdapterError(ErrorType.Other, msg);
                        _logger.WarnFormat($"Connect failed to {uri} with statuscode {response.StatusCode} and msg: {msg}");
                    }
                    // Waits 222 ms, or less when _defaultTimeOut is shorter. Example: a 100 ms
                    // timeout gives a 100 ms wait. The delay takes ct, so a cancel during it
                    // throws and goes through HandleException.
                    var maxTimeToWait = 222;
                    if (Convert.ToInt32(Math.Abs(_defaultTimeOut.TotalMilliseconds)) < maxTimeToWait)
                    {
                        maxTimeToWait = Convert.ToInt32(Math.Abs(_defaultTimeOut.TotalMilliseconds));
                    }
                    _logger.WarnFormat($"Connect failed to {uri}. Try again in {maxTimeToWait} ms ...");
                    await Task.Delay(maxTimeToWait, ct);
                }
            }
            catch (Exception ex)
            {
                // HandleException either returns a mapped error or rethrows a cancellation. A
                // rethrown exception still runs the finally block below.
                _logger.Error("Verbindung fehlgeschlagen zu " + uri);
                error = HandleException(ex, ct);
            }
            finally
            {
                //Wichtig, wenn die Verbindung zum SM-GW mehrfach hin- und wieder abgebaut wird.
                httpClient.CancelPendingRequests();
            }

            // A late result keeps its error type and gains a prefix. Example: an Other error with
            // message "x" that arrives after the one-minute deadline becomes Other with "Timeout -
            // x".
            if (DateTime.Now > timeOut)
            {
                if (error == null)
                {
                    error = new AdapterError(ErrorType.Other, "Timeout.");
                }
                else
                {
                    error = new AdapterError(error.Type, "Timeout - " + error.Message);
                }
            }

            // Checked last, so a cancel overrides both a success and any earlier error.
            if (ct.IsCancellationRequested)
            {
                error = new AdapterError(ErrorType.Other, "Canceled by user");
            }

            return (error, response);
        }

        /// <summary>
        /// The order of the checks matters. An OperationCanceledException without a user cancel is
        /// treated as an HTTP client timeout, and a wrapped cancellation is rethrown whatever the
        /// token's state. Everything unmatched becomes Other with the exception's message.
        /// </summary>
        private AdapterError HandleException(Exception ex, CancellationToken ct)
        {
            if (ex is OperationCanceledException oce)
            {
                if (ct.IsCancellationRequested)
                {
                    _logger.Info("Operation canceled");
                    throw oce;
                }

                _logger.Warn("Timeout of HTTP client");

                return new AdapterError(ErrorType.Other, "Zeitüberschreitung beim Warten auf eine Antwort" +
                                                        " des Smart Meter Gateway.");
            }

            if (ex is System.Net.Sockets.SocketException se)
            {
                _logger.ErrorException("Socket error, error={0}, {1}", ex, se.SocketErrorCode, ex.Message);

                return new AdapterError(ErrorType.TcpConnectFailed);
            }

            if (ex is TlsConnectFailed tlsConnect)
            {
                _logger.ErrorException("TLS connect failed, error={0}", ex, tlsConnect.Message);

                return new AdapterError(ErrorType.TlsConnectFailed);
            }

            if (ex is IVU.Common.Tls.Alerts.AlertException alertEx)
            {
                _logger.ErrorException("TLS alert: error={0}", ex, alertEx.AlertDescription);

                return new AdapterError(ErrorType.Other,
                                        "TLS-Verbindung wurde vom Smart Meter Gateway unerwartet beendet.");
            }

            // Any HttpRequestException is reported as an authentication failure, with a hint to
            // check the login data and connection settings.
            if (ex is HttpRequestException httpEx)
            {
                _logger.ErrorException("HTTP request exception, error={0}, {1}", ex, httpEx.HResult, ex.Message);

                return new AdapterError(ErrorType.AuthenticationFailed, "Bitte überprüfen Sie Ihre Login-Daten und Verbindungseinstellungen.");
            }

            if (ex is AuthenticationException ae)
            {
                return new AdapterError(ErrorType.AuthenticationFailed, ae.Message);
            }

            if (ex.InnerException is OperationCanceledException)
            {
                _logger.Info("Operation canceled");
                throw ex.InnerException;
            }


            return new AdapterError(ErrorType.Other, ex.Message);
        }

        /// <summary>
        /// Example: "/smgw/m2m/abc123/extra" loses the base path and becomes "/abc123/extra";
        /// Substring(1) gives "abc123/extra", and cutting at the slash leaves "abc123". Replace
        /// removes the base path wherever it occurs in the string. If Substring throws, userId
        /// keeps the raw url and the method returns false.
        /// </summary>
        private bool ExtractUserId(string url)
        {
            bool result = false;
            try
            {
                userId = url;
                userId = userId.Replace(_basePoc, "").Substring(1);
                // userId-Substring muss noch alles nach "/" abgeschnitten werden
                int pos = userId.IndexOf('/');
                if (pos > 0)
                {
                    userId = userId.Remove(pos);
                }
                result = true;
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Failed to extract userid {0}", ex, "");
            }
            return result;
        }
        /// <summary>
        /// Appended to the endpoint to form baseUri and stripped from the Location value in
        /// ExtractUserId.
        /// </summary>
        protected const string _basePoc= "/smgw/m2m";

        /// <summary>
        /// Copies the connection state so another instance can send requests without reconnecting.
        /// Both instances then use one HttpClient, and Stop on either disposes it for both. The
        /// timer, fwVersions and ReadSignature are not copied.
        /// </summary>
        protected void CloneInstanceTo(ref AbstractHanAdapterEvteLix target)
        {
            target.httpClient = this.httpClient;
            target.poc = this.poc;
            target.userId = this.userId;
            target.baseUri = this.baseUri;
            target._defaultTimeOut = this._defaultTimeOut;
        }

        protected const int MAX_ACCESS_ERRORS = 1;
        protected const int MAX_LOGENTRIES_PER_READOUT = 1500;

        /// <summary>
        /// Set by DoConnect and copied by CloneInstanceTo.
        /// </summary>
        internal string baseUri;

        /// <summary>
        /// Casts the int to ePhysicalUnits, maps it, and returns the numeric code as a string.
        /// Example: the value for ePhysicalUnits.W gives "38"; an unmapped value gives "0".
        /// </summary>
        internal string GetUOM(int unit)
        {
            return ((int)GetUOM((ePhysicalUnits)unit)).ToString();
        }

        /// <summary>
        /// Units without a case, including UNKNOWN, give Not_Applicable (0).
        /// </summary>
        internal eUnitOfMeasurement GetUOM(ePhysicalUnits unit)
        {
            var result = eUnitOfMeasurement.Not_Applicable;
            switch (unit)
            {
                case ePhysicalUnits.W:
                    result = eUnitOfMeasurement.Real_Power_Watts_W;
                    break;

                case ePhysicalUnits.VA:
                    result = eUnitOfMeasurement.Apparent_power_VA;
                    break;

                case ePhysicalUnits.var:
                    result = eUnitOfMeasurement.Reactive_power_VAr;
                    break;

                case ePhysicalUnits.Wh:
                    result = eUnitOfMeasurement.Real_energy_Watt_hours_Wh;
                    break;

                case ePhysicalUnits.VAh:
                    result = eUnitOfMeasurement.Apparent_energy_VAh;
                    break;

                case ePhysicalUnits.varh:
                    result = eUnitOfMeasurement.Reactive_energy_VArh;
                    break;

                case ePhysicalUnits.A:
                    result = eUnitOfMeasurement.Current_A;
                    break;

                case ePhysicalUnits.C:
                    result = eUnitOfMeasurement.Energy_joule_J;
                    break;

                case ePhysicalUnits.V:
                    result = eUnitOfMeasurement.Voltage_V;
                    break;

                case ePhysicalUnits.Hz:
                    result = eUnitOfMeasurement.Frequency_Hz;
                    break;

                case ePhysicalUnits.UNKNOWN:
                default:
                    result = eUnitOfMeasurement.Not_Applicable;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Only the group A type of the parsed OBIS code decides the result. GENERIC, HOT_WATER and
        /// any other group fall back to electricity and log an info message.
        /// </summary>
        internal eServiceCategoryKind GetServiceCategoryType(string obisCode)
        {
            cObisCode oc = new cObisCode(obisCode);
            eServiceCategoryKind result = eServiceCategoryKind.electricity;
            switch (oc.ObisGroupAType)
            {
                case eObisGroupATypes.ELECTRICITY:
                    result = eServiceCategoryKind.electricity;
                    break;

                case eObisGroupATypes.COOLING:
                    result = eServiceCategoryKind.cold;
                    break;
                        
                case eObisGroupATypes.HEAT:
                        result = eServiceCategoryKind.heat;
                    break;

                case eObisGroupATypes.GAS:
                        result = eServiceCategoryKind.gas;
                    break;

                case eObisGroupATypes.WATER:
                        result = eServiceCategoryKind.water;
                    break;

                case eObisGroupATypes.GENERIC:
                case eObisGroupATypes.HOT_WATER:
                    default:
                    _logger.Info("Obisgroup " + oc.ObisGroupAType.ToString() + " not found. Using electicity");
                    result = eServiceCategoryKind.electricity;
                    break;
            }
            return result;
        }

   }
}
