using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.EvteLix.JsonAdapter;
using TRuDI.HanAdapter.EvteLix.XmlAdapter;
using TRuDI.HanAdapter.EvteLix.Logging;

namespace TRuDI.HanAdapter.EvteLix
{
    public class HanAdapterEvteLix : AbstractHanAdapterEvteLix
    {
        /// <summary>
        /// Keys are matched against the last path segment of poc; a segment not listed here means
        /// no adapter.
        /// </summary>
        private readonly Dictionary<String, Type> _adapterTypes = new Dictionary<string, Type>()
        {
            {"getdata", typeof(HanAdapterXmlAdapter)},
            {"json", typeof(HanAdapterJsonAdapter)}
        };

        public HanAdapterEvteLix()
        {
            // Started in the constructor so the timer runs before any Connect call.
            StartProcessTimer();
        }

        /// <summary>
        /// The finalizer waits at most _defaultTimeOut for Stop to finish.
        /// </summary>
        ~HanAdapterEvteLix()
        {
            // try to shutdown gracefully first
            Stop().Wait((int)_defaultTimeOut.TotalMilliseconds);
        }

        /// <summary>
        /// Certificate authentication: user is passed as null.
        /// </summary>
        public override async Task<(ConnectResult result, AdapterError error)> Connect(string deviceId,
            IPEndPoint endpoint,
            byte[] pkcs12Data,
            string password,
            Dictionary<string, string> manufacturerSettings,
            TimeSpan timeout,
            CancellationToken ct,
            Action<ProgressInfo> progressCallback)
            => await (DoConnectDetectHanAdapterLoadSmgwInfo(endpoint, pkcs12Data, null, password, timeout, ct,
                progressCallback)).ConfigureAwait(false);

        /// <summary>
        /// User and password authentication: the certificate data is passed as null.
        /// </summary>
        public override async Task<(ConnectResult result, AdapterError error)> Connect(string deviceId,
            IPEndPoint endpoint, string user, string password,
            Dictionary<string, string> manufacturerSettings, TimeSpan timeout,
            CancellationToken ct,
            Action<ProgressInfo> progressCallback)
            => await (DoConnectDetectHanAdapterLoadSmgwInfo(endpoint, null, user, password, timeout, ct,
                progressCallback)).ConfigureAwait(false);

        /// <summary>
        /// Each adapter has to implement this function this way to get a proper detection
        /// Sequence
        /// 1. Do a DoConnect with this Instance of the adapter
        /// 2. Detect HanAdapter Type
        /// 3. Create the corresponding HanAdapter Class
        /// 5. returns ConnectResult with SMGW info to user
        /// </summary>
        /// <param name="endpoint">endpoint to connect to</param>
        /// <param name="pkcs12Data">client certificate for the server (null for user/password based authentication)</param>
        /// <param name="user">username for the server (null for certificate based authentication)</param>
        /// <param name="password">password for the server</param>
        /// <param name="timeout">connection timeout</param>
        /// <param name="ct">cancellation token</param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        private async Task<(ConnectResult cr, AdapterError error)>
            DoConnectDetectHanAdapterLoadSmgwInfo(IPEndPoint endpoint, byte[] pkcs12Data,
                    string user, string password, TimeSpan timeout, CancellationToken ct,
                    Action<ProgressInfo> progressCallback)
        {
            var firstInfo = new ProgressInfo("Verbindung zum Smgw wird hergestellt...")
            {
                Progress = 0
            };
            var fwInfos = new List<FirmwareVersion>();
            X509Certificate2 cert = null;

            // Kept in a field so code running during the connect can report progress; it is only
            // valid until the finally block below clears it.
            _actualProgressCallback = progressCallback;

            AdapterError error = null;
            try
            {
                (cert, error) = await DoConnect(endpoint, pkcs12Data, user, password, timeout, progressCallback, ct)
                    .ConfigureAwait(false);
                if (error == null)
                {
                    //nun prüfen wie die Meldung der Versions einzulesen sind ->
                    //Feststellung Schnittstellentyp XML oder JSON
                    //das wird hier auch kein erneutes TLS-Handshake brauchen, da nur eine physikalische Verbindung zum SM-GW
                    // erstellt wird
                    //erst den Typ bestimmen
                    adapterType = DetectHanAdapter();
                    // An unknown POC segment becomes an ArgumentException, which the general catch
                    // below reports as ErrorType.Other.
                    if (adapterType == null)
                        throw new ArgumentException("Adapter not found for POC " + poc);
                    //dann eine Instanz dieses Typs erzeugen
                    CreateHanAdapterInstance(adapterType, pkcs12Data, user, password);

                    // On cancellation after the adapter was created, the certificate is returned
                    // with an empty firmware list and no error.
                    if (ct.IsCancellationRequested)
                        return (new ConnectResult(cert, fwInfos), error);

                    firstInfo.Message = "Verbindung hergestellt. Lese Smgw-Informationen...";
                    firstInfo.Progress = 33;
                    _actualProgressCallback.Invoke(firstInfo);

                    //Abfrage der FW-Versionen
                    var start = DateTime.Now;
                    // The retry loop repeats LoadSmgwInfo until it succeeds, the token is
                    // cancelled or the deadline passes; it makes at least one call even with a
                    // zero timeout, and a call already running when the deadline passes is not cut
                    // short.
                    var max_time = start.Add(timeout);
                    (List<FirmwareVersion> ret, AdapterError error) ret_fw;
                    do
                    {
                        ret_fw = await hanAdapterInstance.LoadSmgwInfo(ct, progressCallback).ConfigureAwait(false);
                        if (ret_fw.error == null)
                        {
                            // Firmware info is only replaced on success, so a failed final attempt
                            // leaves the list from an earlier success, or the empty list.
                            fwInfos = ret_fw.ret;
                        }

                        // The error of the last attempt is what the caller gets; earlier failures
                        // are dropped.
                        error = ret_fw.error;
                    } while (error != null && !ct.IsCancellationRequested && DateTime.Now.CompareTo(max_time) < 0);

                    firstInfo.Message = "Smgw-Informationen ausgelesen.";
                    firstInfo.Progress = 66;
                    _actualProgressCallback.Invoke(firstInfo);
                }
            }
            catch (TimeoutException tex)
            {
                _logger.ErrorException("Timeout", tex);
                error = new AdapterError(ErrorType.TcpConnectFailed);
            }
            catch (UnauthorizedAccessException aex)
            {
                _logger.ErrorException("Auth failed", aex);
                error = new AdapterError(ErrorType.AuthenticationFailed);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Failed to connect", ex);
                error = new AdapterError(ErrorType.Other);
            }
            finally
            {
                // The finally block always reports 100 percent, also after an error or
                // cancellation, so the caller's progress display is closed in every case.
                firstInfo.Message = "Verbindungsaufbau abgeschlossen.";
                firstInfo.Progress = 100;
                _actualProgressCallback.Invoke(firstInfo);

                // The stored callback is cleared only after the final report; invoking it earlier
                // than this would fail once it is null.
                _actualProgressInfo = null;
                _actualProgressCallback = null;
            }
            return (new ConnectResult(cert, fwInfos), error);
        }


        /// <summary>
        /// This method detects which HanAdapter is talking with the SMGW.
        /// This process will be implemented as divers steps to
        /// call different setters that will make a difference when instancing the HanAdapter
        /// Currently only the POC based detection method is implemented.
        /// </summary>
        /// <returns>
        /// the HanAdapter-Class to instance, or null if none matches the POC</returns>
        private Type DetectHanAdapter()
        {
            // Only the last path segment of poc selects the adapter, so "x/getdata" and "getdata"
            // both pick the XML adapter; a poc without a slash is used whole.
            var access = poc.Split('/').Last();
            Type type = null;

            if (_adapterTypes.ContainsKey(access))
            {
                type = _adapterTypes[access];
            }

            return type;
        }

        /// <summary>
        /// nach der Detektion des Typs wird die entsprechende Klasse instanziert
        /// damit werden dann im weiteren Verlauf bei den Methoden-Aufrufen 
        /// auch die gewünschten Methoden aufgerufen (nur LoadData Teil)
        /// </summary>
        private void CreateHanAdapterInstance(Type adapterType, byte[] pkcs12Data, string user, string password)
        {
            // Any type other than the XML adapter yields the JSON adapter, which relies on
            // DetectHanAdapter returning only types from _adapterTypes.
            if (adapterType == typeof(HanAdapterXmlAdapter))
            {
                hanAdapterInstance = new HanAdapterXmlAdapter();
            }
            else
            {
                hanAdapterInstance = new HanAdapterJsonAdapter();
            }

            // The fresh adapter starts empty, so the connection state of this instance is copied
            // into it; LoadData and the other loaders are then delegated to it without a new
            // connect.
            CloneInstanceTo(ref hanAdapterInstance);
        }


        /// <summary>
        /// Gets the available contracts
        /// </summary>
        /// <returns></returns>
        public override async Task<(IReadOnlyList<ContractInfo> contracts, AdapterError error)>
            LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback)
            => await hanAdapterInstance.LoadAvailableContracts(ct, progressCallback).ConfigureAwait(false);

        /// <summary>
        /// Loads data from SMGW
        /// </summary>
        /// <param name="ctx">argument needs the ContractInfo</param>
        /// <param name="ct"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public override async Task<(XDocument doc, AdapterError error)> LoadData(AdapterContext ctx,
            CancellationToken ct, Action<ProgressInfo> progressCallback)
            => await hanAdapterInstance.LoadData(ctx, ct, progressCallback).ConfigureAwait(false);

        /// <summary>
        /// Get the actual values from SMGW
        /// </summary>
        /// <param name="contract">argument needs the ContractInfo</param>
        /// <param name="ct"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public override async Task<(XDocument doc, AdapterError error)> GetCurrentRegisterValues(
            ContractInfo contract, CancellationToken ct, Action<ProgressInfo> progressCallback)
            => await hanAdapterInstance.GetCurrentRegisterValues(contract, ct, progressCallback).ConfigureAwait(false);

        public override async Task<(List<FirmwareVersion> result, AdapterError error)> LoadSmgwInfo(CancellationToken ct,
            Action<ProgressInfo> progressCallback)
            => await hanAdapterInstance.LoadSmgwInfo(ct, progressCallback).ConfigureAwait(false);
    }
}
