/*
 * Implements the IHanAdapter interface for a smart meter gateway reached over HTTPS. It logs in
 * either by posting a username and password form or with a PKCS#12 client certificate. It then
 * reads COSEM objects as XML under /smgw/cosem/ and turns them, through XmlParser and XmlBuilder,
 * into contract lists and result XDocuments. Connect must run first: it builds the shared
 * HttpClient, captures the server certificate, checks the gateway id and fills the firmware list
 * that LoadData later reports. Each data read goes through SendWithRetry, which uses the
 * cancellation token last stored by a public method and rebuilds or re-authenticates the client
 * after 401 responses and timeouts. Profiles and log books are fetched in pages: attribute 9
 * locates the index range for a time span, and attribute 2 is read repeatedly until the parser
 * marks that range complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using IVU.Http;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.PrireVik.Logging;
using TRuDI.HanAdapter.PrireVik.Model;
using TRuDI.Models;
using TRuDI.Models.BasicData;
using HttpClient = IVU.Http.HttpClient;

namespace TRuDI.HanAdapter.PrireVik
{
/// <summary>
/// State set up by Connect (client, base URL, credentials, captured certificate, firmware list) is
/// kept in fields and reused by every later call on the same instance, so calls depend on an
/// earlier successful connect.
/// </summary>
public class HanAdapterPrireVik : IHanAdapter
{
    /// <summary>
    /// Format for the q.fromtime and q.totime query values; callers convert to local time first,
    /// and no offset is written into the string.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
    private readonly ILog logger = LogProvider.For<HanAdapterPrireVik>();
    /// <summary>
    /// Replaced on every connect, every Reconnect and every inline re-login after a 401;
    /// SendWithRetry throws AuthenticationException if it is still null.
    /// </summary>
    private HttpClient client;
    /// <summary>
    /// Compared case-insensitively with the gateway id read in CommonConnect; a mismatch fails the
    /// connect.
    /// </summary>
    private string deviceId;
    /// <summary>
    /// Built from the endpoint address and port with the https scheme; the login post and
    /// SendWithRetry append their paths to it.
    /// </summary>
    private string baseUrl;
    /// <summary>
    /// Overwritten by the TLS callback on every handshake, so it holds the certificate of the
    /// latest connection; CommonConnect returns it and LoadData and GetCurrentRegisterValues write
    /// its raw data as the TLS certificate.
    /// </summary>
    private X509Certificate2 serverCertificate;
    /// <summary>
    /// Kept so Reconnect and SendWithRetry can post the login form again after a 401 or a timeout.
    /// </summary>
    private string username;
    /// <summary>
    /// Used for the login form in the password path, and in the certificate path to open the
    /// PKCS#12 container each time a client is built.
    /// </summary>
    private string password;
    /// <summary>
    /// Non-null only after the certificate Connect; its presence makes Reconnect and SendWithRetry
    /// build a certificate client instead of posting the login form.
    /// </summary>
    private byte[] pkcs12Data;
    /// <summary>
    /// Filled by CommonConnect and read by LoadData, whose FirmwareVersion is the first entry, the
    /// one named Firmware Version.
    /// </summary>
    private List<FirmwareComponent> firmwareComponents = new List<FirmwareComponent>();
    /// <summary>
    /// Stored by each public entry point before it sends; SendWithRetry and the paging loops check
    /// it, and HandleException uses it to tell user cancellation apart from an HTTP timeout.
    /// </summary>
    private CancellationToken cancellationToken;

    /// <summary>
    /// Builds a client, posts the credentials as a form to /login/, and continues to CommonConnect
    /// for the gateway id and firmware checks only when the response is successful and the cookie
    /// count is not one. Errors come back as an AdapterError tuple instead of an exception, except
    /// user cancellation, which HandleException rethrows.
    /// </summary>
    public async Task<(ConnectResult, AdapterError)> Connect(string deviceId, IPEndPoint endpoint, string user,
        string password, Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct,
        Action<ProgressInfo> progressCallback)
    {
        logger.Info("Connect using username and password to {0}", endpoint);

        this.deviceId = deviceId;
        baseUrl = $"https://{endpoint.Address}:{endpoint.Port}";
        username = user;
        this.password = password;
        cancellationToken = ct;

        try
        {
            progressCallback(new ProgressInfo(-1, "Verbindung wird aufgebaut"));

            var handler = new HttpClientHandler();
            handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                      System.Net.DecompressionMethods.Deflate;
            // The callback copies the presented certificate into serverCertificate, where
            // ConnectResult and the TLS entry of the generated documents pick it up.
            handler.ServerCertificateCustomValidationCallback += ((HttpRequestMessage message,
                X509Certificate2 cert, X509Chain chain,
                System.Net.Security.SslPolicyErrors policyErrors) =>
            {
                serverCertificate = new X509Certificate2(cert);
                return true;
            });
            client = new IVU.Http.HttpClient(handler); 
            // Each request gets three minutes. SendWithRetry and HandleException treat an
            // OperationCanceledException raised while the token is not cancelled as such a
            // timeout.
            client.Timeout = TimeSpan.FromMinutes(3);

            var loginRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/login/");
            loginRequest.Content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("username", user),
                new KeyValuePair<string, string>("password", password)
            });

            logger.Debug("Sending login request: {0}", loginRequest.RequestUri);

            var loginResponse = await client.SendAsync(loginRequest, cancellationToken);

            // A non-success status is reported as invalid credentials without reading the response
            // body.
            if (!loginResponse.IsSuccessStatusCode)
            {
                return (null, new AdapterError(ErrorType.InvalidCredentials));
            }

            logger.Debug("Response from SMGW: {0}, {1}", loginResponse.StatusCode, loginResponse.ReasonPhrase);

            // Even after a success status, a cookie container holding exactly one cookie counts as
            // a failed login; the reason phrase is passed on as the message unless it is just OK.
            if (handler.CookieContainer.Count == 1)
            {
                return (null, new AdapterError(ErrorType.InvalidCredentials,
                    loginResponse.ReasonPhrase == "OK" ? null : loginResponse.ReasonPhrase));
            }

            // Login alone does not finish the connection: the gateway id and firmware are read and
            // checked next.
            return await this.CommonConnect(progressCallback);
        }
        catch (Exception e)
        {
            logger.ErrorException("Load available contracts failed", e);
            return (null, HandleException(e));
        }
    }

    /// <summary>
    /// Authenticates with a TLS client certificate built from the PKCS#12 bytes and password. No
    /// login request is sent, so the first request inside CommonConnect opens the TLS session and
    /// triggers the certificate callback.
    /// </summary>
    public async Task<(ConnectResult, AdapterError)> Connect(string deviceId, IPEndPoint endpoint, byte[] pkcs12Data,
        string password, Dictionary<string, string> manufacturerSettings, TimeSpan timeout, CancellationToken ct,
        Action<ProgressInfo> progressCallback)
    {
        logger.Info("Connect using client certificate to {0}", endpoint);

        this.cancellationToken = ct;
        this.deviceId = deviceId;
        baseUrl = $"https://{endpoint.Address}:{endpoint.Port}";
        this.password = password;
        this.pkcs12Data = pkcs12Data;

        try
        {
            // The certificate path starts progress at 0, while the password path passes -1.
            progressCallback(new ProgressInfo(0, "Verbindung wird aufgebaut"));

            var handler = new HttpClientHandler {AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate};
            handler.ServerCertificateCustomValidationCallback += ((HttpRequestMessage message,
                X509Certificate2 cert, X509Chain chain,
                System.Net.Security.SslPolicyErrors policyErrors) =>
            {
                serverCertificate = new X509Certificate2(cert);
                return true;
            });
            // The same bytes and password are reused by Reconnect, which is why both are stored in
            // fields above.
            handler.ClientCertificate = new IVU.Http.Http.ClientCertificateWithKey(pkcs12Data, password);

            // Timeout matches the password path, so timeouts behave the same for both login kinds.
            client = new HttpClient(handler) {Timeout = TimeSpan.FromMinutes(3)};

            return await this.CommonConnect(progressCallback);
        }
        catch (Exception e)
        {
            logger.ErrorException("Connect failed", e);
            return (null, HandleException(e));
        }
    }

    /// <summary>
    /// Replaces the client after a 401 or a timeout and picks the path from pkcs12Data: a
    /// certificate client needs no request, while the password path logs in again with the stored
    /// credentials. Any failure, including a rejected login, is logged and surfaces as a bare
    /// AuthenticationException. SendWithRetry rethrows that at once, and HandleException maps it to
    /// InvalidCredentials.
    /// </summary>
    private async Task Reconnect()
    {
        try
        {
            if (pkcs12Data != null)
            {
                var handler = new HttpClientHandler {AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate};
                handler.ServerCertificateCustomValidationCallback += ((HttpRequestMessage message,
                    X509Certificate2 cert, X509Chain chain,
                    System.Net.Security.SslPolicyErrors policyErrors) =>
                {
                    serverCertificate = new X509Certificate2(cert);
                    return true;
                });
                handler.ClientCertificate = new IVU.Http.Http.ClientCertificateWithKey(pkcs12Data, password);

                client = new HttpClient(handler) {Timeout = TimeSpan.FromMinutes(3)};
            }
            else
            {
                var handler = new HttpClientHandler();
                handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                          System.Net.DecompressionMethods.Deflate;
                handler.ServerCertificateCustomValidationCallback += ((HttpRequestMessage message,
                    X509Certificate2 cert, X509Chain chain,
                    System.Net.Security.SslPolicyErrors policyErrors) =>
                {
                    serverCertificate = new X509Certificate2(cert);
                    return true;
                });
                client = new HttpClient(handler); 
                client.Timeout = TimeSpan.FromMinutes(3);

                var loginRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/login/");
                loginRequest.Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username),
                    new KeyValuePair<string, string>("password", password)
                });

                logger.Debug("Sending login request: {0}", loginRequest.RequestUri);

                // The stored token is used, so a cancelled operation also stops the re-login.
                var loginResponse = await client.SendAsync(loginRequest, cancellationToken);

                if (!loginResponse.IsSuccessStatusCode)
                {
                    throw new System.Security.Authentication.AuthenticationException();
                }

                logger.Debug("Response from SMGW: {0}, {1}", loginResponse.StatusCode, loginResponse.ReasonPhrase);

                // Same single-cookie rule as the password Connect, turned into an exception here
                // because Reconnect returns no result tuple.
                if (handler.CookieContainer.Count == 1)
                {
                    throw new System.Security.Authentication.AuthenticationException();
                }
            }
        }
        catch (Exception e)
        {
            logger.ErrorException("Connect failed", e);
            throw new System.Security.Authentication.AuthenticationException();
        }
    }


    /// <summary>
    /// Lists the contracts of the consumer logical device and builds one ContractInfoPrireVik for
    /// each, plus a TAF6 companion after every TAF1 contract. For each contract it reads the name,
    /// description, begin and end, supplier and consumer ids, billing periods from profile
    /// timestamps, the meter and the metering point id. An unknown tariff object ends the whole
    /// call with an error and no partial list.
    /// </summary>
    public async Task<(IReadOnlyList<ContractInfo>, AdapterError)> LoadAvailableContracts(CancellationToken ct,
        Action<ProgressInfo> progressCallback)
    {
        try
        {
            progressCallback(new ProgressInfo(0, "Lade Verträge"));

            // Stored before any request so SendWithRetry checks this call's token.
            cancellationToken = ct;
            var consumerLdId = await GetConsumerLDevId();
            var contractResIds = await GetRessourceIdList($"cldevs/{consumerLdId}/contracts/");
            var contractList = new List<ContractInfo>();
            var nrOfContracts = contractResIds.Count;

            foreach (var contractResId in contractResIds)
            {
                // TAF6 entries are added alongside TAF1 ones and are left out of this count. With
                // two gateway contracts the first pass reports 100*1/2 = 50 and the second 100*2/2
                // = 100.
                var nrLoadedContracts = contractList.Count(c => c.TafId != TafId.Taf6);
                progressCallback(new ProgressInfo(100 * (nrLoadedContracts + 1) / nrOfContracts,
                    $"Lade Vertrag {nrLoadedContracts + 1} von {nrOfContracts}"));

                var resIdList = await GetRessourceIdList($"cldevs/{consumerLdId}/contracts/{contractResId}/");
                var newContract = new ContractInfoPrireVik {ContractId = contractResId};

                string tafObis;
                // The tariff type is chosen by which tariff object the contract lists. The TAF7
                // object wins if both are present, then TAF1; a contract with neither aborts the
                // whole listing.
                if (resIdList.Contains("28206-0000C52007FF"))
                {
                    newContract.TafId = TafId.Taf7;
                    tafObis = "28206-0000C52007FF";
                }
                else if (resIdList.Contains("28200-0000C52001FF"))
                {
                    newContract.TafId = TafId.Taf1;
                    tafObis = "28200-0000C52001FF";
                }
                else
                {
                    return (null, new AdapterError(ErrorType.Other, "Unbekannter Tarif-Typ: " + contractResId));
                }

                // Attribute 8 of the tariff object gives the tariff name and attribute 6 the
                // description.
                newContract.TafName =
                    await GetCosemAttributeValue(
                        $"cldevs/{consumerLdId}/contracts/{contractResId}/{tafObis}/attributes/8");
                newContract.Description =
                    await GetCosemAttributeValue(
                        $"cldevs/{consumerLdId}/contracts/{contractResId}/{tafObis}/attributes/6");

                // Leistungszeitraum Anfang & Ende
                var beginEnd =
                    await GetCosemStructure(
                        $"cldevs/{consumerLdId}/contracts/{contractResId}/{tafObis}/attributes/5",
                        "octet-string");
                // The structure must contain exactly two octet-strings, and the second is decoded
                // as the begin date. With any other count Begin keeps its default value.
                if (beginEnd?.Count == 2)
                {
                    newContract.Begin = XmlParser.HexToDate(beginEnd[1]).Value;
                }

                // Attribute 4 gives the end date the same way; End stays unset when the count
                // differs.
                beginEnd =
                    await GetCosemStructure(
                        $"cldevs/{consumerLdId}/contracts/{contractResId}/{tafObis}/attributes/4",
                        "octet-string");
                if (beginEnd?.Count == 2)
                {
                    newContract.End = XmlParser.HexToDate(beginEnd[1]);
                }

                // The supplier id comes from the contract itself. The consumer id comes from the
                // default consumer, which is looked up again for each contract.
                newContract.SupplierId = await GetCosemAttributeValue(
                    $"cldevs/{consumerLdId}/contracts/{contractResId}/28406-0000C51400FF/attributes/2");
                var defaultConsumerId = await GetDefaultResourceId($"cldevs/{consumerLdId}/consumers/");
                newContract.ConsumerId = await GetCosemAttributeValue(
                    $"cldevs/{consumerLdId}/consumers/{defaultConsumerId}/28406-0000C51400FF/attributes/2");
                var billingPeriodList = new List<BillingPeriod>();
                // TAF7 contracts get an empty billing period list; the others get periods built
                // from the timestamps of the contract's profile object.
                if (newContract.TafId != TafId.Taf7)
                {
                    var radioCommandObis = "28403-0000630100FF";

                    var radioCommandTimestamps =
                        await SendWithRetry(
                            $"cldevs/{consumerLdId}/contracts/{contractResId}/{radioCommandObis}/attributes/2/?");
                    var timestampList = XmlParser.ParseBillingTimestamps(radioCommandTimestamps);
                    var begin = newContract.Begin;
                    foreach (var timestamp in timestampList)
                    {
                        // Each timestamp closes a period, and every later period begins at the
                        // previous period's end, so the periods are contiguous.
                        var period = new BillingPeriod {End = timestamp.ToLocalTime()};
                        if (billingPeriodList.Count > 0)
                        {
                            period.Begin = billingPeriodList.Last().End.Value;
                        }
                        else
                        {
                            // The first period starts at the earlier of the contract begin and one
                            // month before its end. If the contract began a week before the first
                            // timestamp, the month-back value is earlier and is used; if it began
                            // a year before, the contract begin is used.
                            period.Begin = begin < period.End.Value.AddMonths(-1)
                                ? begin
                                : period.End.Value.AddMonths(-1);
                        }

                        billingPeriodList.Add(period);
                    }

                    // A trailing period with no End is appended in both cases: it starts at the
                    // contract begin when there are no timestamps, otherwise at the last
                    // timestamp. ReadCurrentMeterRegisters looks for this open period.
                    if (billingPeriodList.Count == 0)
                    {
                        billingPeriodList.Add(new BillingPeriod {Begin = newContract.Begin});
                    }
                    else
                    {
                        billingPeriodList.Add(
                            new BillingPeriod {Begin = billingPeriodList.Last().End.Value});
                    }
                }

                newContract.BillingPeriods = billingPeriodList;
                // GetMeterIds yields a one-element list; its first entry also supplies the local
                // meter id and object for the metering point id in attribute 7.
                var meterDetails = await GetMeterIds(consumerLdId, contractResId, tafObis);
                newContract.Meters = meterDetails.Select(m => m.MeterDinId).ToArray();
                newContract.MeterDetails = meterDetails;
                newContract.MeteringPointId = await GetCosemAttributeValue(
                    $"cldevs/{consumerLdId}/meters/{meterDetails.ElementAt(0).MeterLocalId}/{meterDetails.ElementAt(0).Obis}/attributes/7/");

                contractList.Add(newContract);

                // Every TAF1 contract is followed by a TAF6 entry that shares its ids, meters and
                // dates. Its billing periods come from a second profile object, and its first
                // period starts at the earlier of the contract begin and one day before the first
                // timestamp.
                if (newContract.TafId == TafId.Taf1)
                {
                    var taf6Contract = new ContractInfoPrireVik();
                    taf6Contract.TafId = TafId.Taf6;
                    taf6Contract.Description = string.Empty;
                    taf6Contract.Begin = newContract.Begin;
                    taf6Contract.ConsumerId = newContract.ConsumerId;
                    taf6Contract.End = newContract.End;
                    taf6Contract.MeteringPointId = newContract.MeteringPointId;
                    taf6Contract.Meters = newContract.Meters;
                    taf6Contract.SupplierId = newContract.SupplierId;
                    taf6Contract.TafName = newContract.TafName;
                    taf6Contract.ContractId = contractResId;
                    taf6Contract.MeterDetails = meterDetails;

                    var radioCommandObis = "28403-0000630101FF";
                    var radioCommandTimestamps =
                        await SendWithRetry(
                            $"cldevs/{consumerLdId}/contracts/{contractResId}/{radioCommandObis}/attributes/2/?");
                    var timestampList = XmlParser.ParseBillingTimestamps(radioCommandTimestamps);
                    var taf6BillingPeriodList = new List<BillingPeriod>();
                    var begin = newContract.Begin;
                    foreach (var timestamp in timestampList)
                    {
                        var period = new BillingPeriod {End = timestamp};

                        if (taf6BillingPeriodList.Count > 0)
                        {
                            period.Begin = taf6BillingPeriodList.Last().End.Value;
                        }
                        else
                        {
                            period.Begin = begin < period.End.Value.AddDays(-1)
                                ? begin
                                : period.End.Value.AddDays(-1);
                        }

                        taf6BillingPeriodList.Add(period);
                    }

                    if (taf6BillingPeriodList.Count == 0)
                    {
                        taf6BillingPeriodList.Add(new BillingPeriod {Begin = newContract.Begin});
                    }
                    else
                    {
                        taf6BillingPeriodList.Add(
                            new BillingPeriod {Begin = taf6BillingPeriodList.Last().End.Value});
                    }

                    taf6Contract.BillingPeriods = taf6BillingPeriodList;
                    contractList.Add(taf6Contract);
                }
            }

            // Progress is set back to 0 along with the finished message.
            progressCallback(new ProgressInfo(0, "Verträge geladen"));
            return (contractList, null);
        }
        catch (Exception e)
        {
            logger.ErrorException("Load available contracts failed", e);
            return (null, HandleException(e));
        }
    }

    /// <summary>
    /// Builds the result document for the chosen contract and time range: certificates, an optional
    /// log book, meter readings and, for billing contracts with a closed period, the derived
    /// readings. Certificates and firmware come from state collected at connect time, so Connect
    /// must have run on this instance. If no readings are found at all, the result is NoData
    /// instead of an empty document.
    /// </summary>
    public async Task<(XDocument, AdapterError)> LoadData(AdapterContext ctx, CancellationToken ct,
        Action<ProgressInfo> progressCallback)
    {
        // A contract of another type becomes null here and is rejected after the consumer device
        // lookup.
        var contract = ctx.Contract as ContractInfoPrireVik;

        try
        {
            progressCallback(new ProgressInfo(0, "Daten werden abgerufen"));

            cancellationToken = ct;

            // Firmware values are the ones CommonConnect stored; without a prior connect the list
            // is empty and FirmwareVersion is null.
            var xmlBuilder = new XmlBuilder
            {
                UsagePointId = ctx.Contract.MeteringPointId,
                TariffName = ctx.Contract.TafName,
                FirmwareComponents = firmwareComponents, 
                FirmwareVersion = firmwareComponents.FirstOrDefault()?.Version
            };

            var consumerLdId = await GetConsumerLDevId();

            if (contract == null || string.IsNullOrEmpty(contract.ContractId))
            {
                return (null, new AdapterError(ErrorType.Other, "Contract not found"));
            }

            xmlBuilder.ServiceCategoryKind = contract.MeterDetails.First().ServiceCategoryKind;

            // The default consumer id is needed only for the log book paths below.
            var defaultConsumerId = await GetDefaultResourceId($"cldevs/{consumerLdId}/consumers/");
            xmlBuilder.CustomerId = ctx.Contract.ConsumerId;
            xmlBuilder.InvoicingPartyId = ctx.Contract.SupplierId;

            xmlBuilder.SmgwId = await GetServerId();

            // certificates
            var certificates = await SendWithRetry("public/wanSigCertificate.cer", false);
            // The certificate file is read outside the cosem path and split as two PEM blocks. The
            // marker search starts at offset 28, so a marker at the very start is skipped and
            // caCertStart points to the second block. Text before it becomes the signature
            // certificate and the rest the sub-CA certificate; the TLS entry is the certificate
            // captured during the handshake.
            var caCertStart = certificates.IndexOf("-----BEGIN CERTIFICATE-----", 28, StringComparison.Ordinal);
            xmlBuilder.Certificates.Add(new Certificate
            {
                CertId = 1,
                CertType = CertType.TLS,
                CertContent = serverCertificate.RawData
            });

            xmlBuilder.Certificates.Add(new Certificate
            {
                CertId = 2,
                CertType = CertType.Signatur,
                CertContent = Encoding.ASCII.GetBytes(certificates, 0, caCertStart)
            });

            xmlBuilder.Certificates.Add(new Certificate
            {
                CertId = 3,
                CertType = CertType.SubCA,
                CertContent = Encoding.ASCII.GetBytes(certificates, caCertStart,
                    certificates.Length - caCertStart)
            });

            //get logbook
            if (ctx.WithLogdata)
            {
                var logEntries = new List<LogEntry>();
                var start = ctx.Start;
                // The end of the range is clamped to the present time; both bounds are sent to the
                // gateway in local time.
                var end = ctx.End <= DateTime.Now ? ctx.End : DateTime.Now;
                // Attribute 9 answers with the index of the first matching entry and the number of
                // matches; the entries themselves are read from attribute 2 in pages.
                var eventRequestResult = await SendWithRetry(
                    $"cldevs/{consumerLdId}/consumers/{defaultConsumerId}/28403-0000636203FF/attributes/9/?q.fromtime={start.ToLocalTime().ToString(DateTimeFormat)}&q.totime={end.ToLocalTime().ToString(DateTimeFormat)}");
                var eventAttributes = XmlParser.ParseArrayRequestAttributes(eventRequestResult);
                var firstEventid = eventAttributes.FirstMatch;
                var nrOfEvents = eventAttributes.EntriesRequested;
                // With zero matches no page is fetched and progress jumps to 40, the share
                // reserved for the log book.
                if (nrOfEvents > 0)
                {
                    XmlParser.ArrayRequestAttributes eventsAttributes;
                    do
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Log reading fills the 0 to 40 part of the progress range: 150 of 300
                        // entries gives 40*150/300 = 20.
                        progressCallback(new ProgressInfo(40 * logEntries.Count / eventAttributes.EntriesRequested,
                            $"{logEntries.Count} von {eventAttributes.EntriesRequested} Logbuch-Einträge gelesen"));

                        var eventsString = await SendWithRetry(
                            $"cldevs/{consumerLdId}/consumers/{defaultConsumerId}/28403-0000636203FF/attributes/2/?q.fromidx={firstEventid}&q.count={nrOfEvents}");
                        List<LogEntry> events;
                        (events, eventsAttributes) = XmlParser.ParseEventLogs(eventsString);
                        if (events != null)
                        {
                            logEntries.AddRange(events);
                        }

                        // Each page tells where to continue and how many entries are still owed.
                        // If 300 were requested and 100 delivered, the next request asks for 200
                        // from the new first index. The loop ends only when the parser marks the
                        // range complete.
                        firstEventid = eventsAttributes.FirstMatch;
                        nrOfEvents = eventsAttributes.EntriesRequested - eventsAttributes.EntriesDelivered;
                    } while (!eventsAttributes.Complete);
                    
                    xmlBuilder.LogList = logEntries;
                    progressCallback(new ProgressInfo(40 * logEntries.Count / (eventAttributes.EntriesRequested == 0 ? 1 : eventAttributes.EntriesRequested),
                        $"{logEntries.Count} von {eventAttributes.EntriesRequested} Logbuch-Einträge gelesen"));

                }
                else
                {
                    progressCallback(new ProgressInfo(40, "Keine Logbuch-Einträge im angegebenen Zeitraum vorhanden"));
                }

            }

            var meterReadings = new List<MeterReading>();
            
            // TAF7 readings come from the contract's own profile; all other tariffs read the meter
            // registers directly.
            if (ctx.Contract.TafId != TafId.Taf7)
            {
                meterReadings = await ReadOmlProfile(ctx, ct, progressCallback, consumerLdId);
            }
            else
            {
                meterReadings = await ReadDerivedOmlProfile(ctx, ct, progressCallback, consumerLdId);
            }
            
            // Derived readings are added only for non-TAF7 contracts whose selected billing period
            // has an end. TAF1 reads the same profile object used for its billing timestamps, and
            // TAF6 reads its own.
            if (ctx.Contract.TafId != TafId.Taf7 && ctx.BillingPeriod.End != null)
            {
                var derivedOmlObis = "28403-0000630100FF";
                if (ctx.Contract.TafId == TafId.Taf6)
                {
                    derivedOmlObis = "28403-0000630101FF";
                }
                var derivedOmlPath =
                    $"q.fromtime={ctx.Start.ToLocalTime().ToString(DateTimeFormat)}&q.totime={ctx.End.ToLocalTime().ToString(DateTimeFormat)}";
                var derivedOml = await SendWithRetry(
                    $"cldevs/{consumerLdId}/contracts/{contract.ContractId}/{derivedOmlObis}/attributes/2/?{derivedOmlPath}"); //radio commands einlesen
                cancellationToken.ThrowIfCancellationRequested();
                // The parser receives the context and contract id, and the readings it returns are
                // appended after the register readings.
                var derivedMeterReadings = XmlParser.ParseDerivedMeterReadings(derivedOml, ctx, contract.ContractId);
                meterReadings.AddRange(derivedMeterReadings);
            }

            // Neither the register profiles nor the derived readings produced anything for the
            // range.
            if (meterReadings.Count == 0)
            {
                return (null, new AdapterError(ErrorType.NoData));
            }

            xmlBuilder.MeterReadings = meterReadings;

            progressCallback(new ProgressInfo(100, "Alle Daten erfolgreich geladen."));
            return (xmlBuilder.GenerateXmlDocument(), null);
        }
        catch (Exception e)
        {
            logger.ErrorException("Load data failed", e);
            return (null, HandleException(e));
        }
    }

    /// <summary>
    /// Reads the TAF7 contract profile over the context range in pages and groups the entries by
    /// MeterReadingId: the first reading with an id is kept, and later ones only add their interval
    /// readings to it. After paging, each group is sorted by UTC start and its block interval spans
    /// first to last start. A group with two or fewer readings ends the whole load with an
    /// exception.
    /// </summary>
    private async Task<List<MeterReading>> ReadDerivedOmlProfile(AdapterContext ctx,
        CancellationToken ct, Action<ProgressInfo> progressCallback, string consumerLdId)
    {
        var contract = ctx.Contract as ContractInfoPrireVik;
        var meterReadings = new List<MeterReading>();
        // Starts at 40 because the log book phase owns the range 0 to 40.
        var progress = 40;

        const string omlObis = "28403-0000630100FF";
        var beginTs = ctx.Start;
        var endTs = ctx.End <= DateTime.Now ? ctx.End : DateTime.Now;

        // Attribute 5 is read as an unsigned number and set as MeasurementPeriod of each newly
        // kept reading; a value that does not parse gives 0.
        var omlProfileInterval =
            await GetCosemAttributeValueUInt(
                $"cldevs/{consumerLdId}/contracts/{contract.ContractId}/{omlObis}/attributes/5");

        var eventRequestResult = await SendWithRetry(
            $"cldevs/{consumerLdId}/contracts/{contract.ContractId}/{omlObis}/attributes/9/?q.fromtime={beginTs.ToLocalTime().ToString(DateTimeFormat)}&q.totime={endTs.ToLocalTime().ToString(DateTimeFormat)}");
        var omlAttributes = XmlParser.ParseArrayRequestAttributes(eventRequestResult);
        var firstOmlId = omlAttributes.FirstMatch;
        var nrOfValues = omlAttributes.EntriesRequested;

        XmlParser.ArrayRequestAttributes indices;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Progress counts only the readings of the first group.
            var readCount = meterReadings.FirstOrDefault()?.IntervalBlocks?.FirstOrDefault()?.IntervalReadings?.Count ?? 0;
            progressCallback(new ProgressInfo(progress + readCount / Math.Max(omlAttributes.EntriesRequested, 1),
                $"{readCount} von {omlAttributes.EntriesRequested} Messwerten gelesen"));

            var radioCommandString = await SendWithRetry(
                $"cldevs/{consumerLdId}/contracts/{contract.ContractId}/{omlObis}/attributes/2/?q.fromidx={firstOmlId}&q.count={nrOfValues}");

            List<MeterReading> newMeterReadings;
            (newMeterReadings, indices) = XmlParser.OmlFromDerivedMeterReadingParseMeterReadings(radioCommandString, ctx);

            foreach (var newMeterReading in newMeterReadings)
            {
                var existingReading =
                    meterReadings.FirstOrDefault(mr => mr.MeterReadingId == newMeterReading.MeterReadingId);
                if (existingReading == null)
                {
                    meterReadings.Add(newMeterReading);
                    // Set after adding, on the same object held in the list, so the list entry
                    // carries the period.
                    newMeterReading.ReadingType.MeasurementPeriod = omlProfileInterval;
                }
                else
                {
                    // Only the first block of each reading is merged; other blocks of later pages
                    // are not kept.
                    existingReading.IntervalBlocks?.First().IntervalReadings
                        .AddRange(newMeterReading.IntervalBlocks?.First().IntervalReadings);
                }
            }

            firstOmlId = indices.FirstMatch;
            nrOfValues = indices.EntriesRequested - indices.EntriesDelivered;
        } while (!indices.Complete);

        foreach (var meterReading in meterReadings)
        {
            // Sorting by UTC start puts pages that arrive out of order into time order before
            // first and last are taken.
            meterReading.IntervalBlocks.First().IntervalReadings.Sort((a, b) =>
                a.TimePeriod.Start.ToUniversalTime().CompareTo(b.TimePeriod.Start.ToUniversalTime()));

            if (meterReading.IntervalBlocks.Count > 0)
            {
                // More than two readings are required; a group with exactly two throws the
                // exception below.
                if (meterReading.IntervalBlocks[0]?.IntervalReadings?.Count > 2)
                {
                    try
                    {
                        var startDate = meterReading.IntervalBlocks.FirstOrDefault().IntervalReadings
                            .First().TimePeriod.Start.ToLocalTime();
                        var endDate = meterReading.IntervalBlocks.FirstOrDefault().IntervalReadings
                            .Last().TimePeriod.Start.ToLocalTime();

                        // The block interval runs from the first reading's start to the last
                        // reading's start.
                        var duration = XmlParser.GetDuration(startDate, endDate);

                        meterReading.IntervalBlocks.First().Interval = new Interval
                        {
                            Duration = duration,
                            Start = startDate
                        };
                    }
                    catch (NullReferenceException)
                    {
                        //when no intervals are available
                        meterReading.IntervalBlocks.First().Interval = new Interval
                        {
                            Duration = (uint) (ctx.End.ToUniversalTime() - ctx.Start.ToUniversalTime())
                                .TotalSeconds
                        };
                    }
                }
                else
                {
                    throw new Exception("Es sind nicht genügend Messwerte für eine Originäre Messwertliste vorhanden.");
                }
            }
        }

        return meterReadings;
    }
    
    /// <summary>
    /// For each register found on the contract's first meter, maps it to its profile object, reads
    /// the register interval from attribute 5, then pages the attribute 2 entries over the context
    /// range into one IntervalBlock. Each register owns an equal slice of the progress range 40 to
    /// 100. Registers with no readings are left out, while a register with one or two readings
    /// throws.
    /// </summary>
    private async Task<List<MeterReading>> ReadOmlProfile(AdapterContext ctx,
        CancellationToken ct, Action<ProgressInfo> progressCallback, string consumerLdId)
    {
        var contract = ctx.Contract as ContractInfoPrireVik;
        var meterReadings = new List<MeterReading>();

        var foundMeterobis = await FindMeterRegisterObisCodes(consumerLdId,
            contract.MeterDetails.First().MeterLocalId, true);
        // Three registers give 60/3 = 20 each, so their slices start at 40, 60 and 80.
        var loadProgress = 60 / Math.Max(foundMeterobis.Count, 1);
        var progress = 40;

        foreach (var foundObis in foundMeterobis)
        {
            //interpret obis-string
            var obisLastGroup = foundObis.Split('-').Last();
            // The last dash group of the register id, such as 0100010800FF from
            // 28104-0100010800FF, names the register in progress messages.
            var obisId = new ObisId(obisLastGroup);
            // Values of a register are not read from the register itself but from the profile
            // object this lookup returns.
            var deviceObis = FindMeterMeasurementsObisCode(foundObis);

            var beginTs = ctx.Start;
            // The end is clamped to the present time again for every register.
            var endTs = ctx.End <= DateTime.Now ? ctx.End : DateTime.Now;

            var meterReading = new MeterReading();
            var intervalList = new IntervalBlock();
            intervalList.IntervalReadings = new List<IntervalReading>();

            var registerInterval =
                await GetCosemAttributeValueUInt(
                    $"cldevs/{consumerLdId}/meters/{contract.MeterDetails.First().MeterLocalId}/{deviceObis}/attributes/5");

            var eventRequestResult = await SendWithRetry(
                $"cldevs/{consumerLdId}/meters/{contract.MeterDetails.First().MeterLocalId}/{deviceObis}/attributes/9/?q.fromtime={beginTs.ToLocalTime().ToString(DateTimeFormat)}&q.totime={endTs.ToLocalTime().ToString(DateTimeFormat)}");
            var meterAttributes = XmlParser.ParseArrayRequestAttributes(eventRequestResult);
            var firstMeterid = meterAttributes.FirstMatch;
            var nrOfValues = meterAttributes.EntriesRequested;

            XmlParser.ArrayRequestAttributes indices;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                progressCallback(new ProgressInfo(progress + loadProgress*(intervalList.IntervalReadings.Count / Math.Max(meterAttributes.EntriesRequested, 1)),
                    $"{intervalList.IntervalReadings.Count} von {meterAttributes.EntriesRequested} Messwerten für Register {obisId} gelesen"));

                var meterReadingString = await SendWithRetry(
                    $"cldevs/{consumerLdId}/meters/{contract.MeterDetails.First().MeterLocalId}/{deviceObis}/attributes/2/?q.fromidx={firstMeterid}&q.count={nrOfValues}");

                MeterReading mr;
                (mr, indices) = XmlParser.ParseMeterReadings(meterReadingString, ctx, foundObis);

                // Pages where the parser returns no interval block add nothing. Otherwise the
                // meters, id and reading type are taken from the latest page, replacing those of
                // the previous page.
                if (mr?.IntervalBlocks?.FirstOrDefault() != null)
                {
                    //handle case that no normal value is returned
                    intervalList.IntervalReadings.AddRange(mr?.IntervalBlocks
                        ?.FirstOrDefault()?.IntervalReadings);
                    meterReading.Meters = mr.Meters;
                    meterReading.MeterReadingId = mr.MeterReadingId;
                    meterReading.ReadingType = mr.ReadingType;
                    // Replaces the parsed measurement period with the register interval read from
                    // attribute 5.
                    meterReading.ReadingType.MeasurementPeriod = registerInterval;
                }

                firstMeterid = indices.FirstMatch;
                nrOfValues = indices.EntriesRequested - indices.EntriesDelivered;
            } while (!indices.Complete);

            if (intervalList.IntervalReadings.Count > 0)
            {
                // Sorting by UTC start keeps the order stable across local time changes before
                // first and last are taken.
                intervalList.IntervalReadings.Sort((a, b) =>
                    a.TimePeriod.Start.ToUniversalTime().CompareTo(b.TimePeriod.Start.ToUniversalTime()));
                meterReading.IntervalBlocks.Add(intervalList);
            }

            if (meterReading.IntervalBlocks.Count > 0)
            {
                if (meterReading.IntervalBlocks[0]?.IntervalReadings?.Count > 2)
                {
                    try
                    {
                        var startDate =
                            meterReading.IntervalBlocks.FirstOrDefault()?.IntervalReadings
                                ?.First().TimePeriod.Start
                            .ToLocalTime();
                        var endDate =
                            meterReading.IntervalBlocks.FirstOrDefault()?.IntervalReadings
                                ?.Last().TimePeriod.Start.ToLocalTime();

                        // The block interval is set only when both ends are known; the span runs
                        // from the first start to the last start.
                        if (startDate != null && endDate != null)
                        {
                            var duration = XmlParser.GetDuration(startDate.Value, endDate.Value);

                            meterReading.IntervalBlocks.First().Interval = new Interval
                            {
                                Duration = duration,
                                Start = startDate.Value
                            };
                        }
                    }
                    catch (NullReferenceException)
                    {
                        //when no intervals are available
                        meterReading.IntervalBlocks.First().Interval = new Interval
                        {
                            Duration = (uint) (ctx.End.ToUniversalTime() - ctx.Start.ToUniversalTime())
                                .TotalSeconds
                        };
                    }
                }
                else
                {
                    throw new Exception($"Es sind nicht genügend Messwerte für eine Originäre Messwertliste vorhanden.");
                }
            }

            // a register without values in the range gives no reading
            if (meterReading.IntervalBlocks.Count > 0)
                meterReadings.Add(meterReading);
            // The slice is added even when the register had no readings, so later registers keep
            // their fixed progress position.
            progress += loadProgress;
        }

        return meterReadings;
    }

    /// <summary>
    /// Builds a document with the present value of each register of the contract's first meter: one
    /// reading per register, each with a single zero-length interval reading. Only the TLS
    /// certificate is included and no firmware data is set. Progress jumps to 50 after the
    /// registers are read and to 100 at the end.
    /// </summary>
    public async Task<(XDocument, AdapterError)> GetCurrentRegisterValues(ContractInfo contractInfo,
        CancellationToken ct, Action<ProgressInfo> progressCallback)
    {
        var contract = contractInfo as ContractInfoPrireVik;
        try
        {
            progressCallback(new ProgressInfo(0, "Aktuelle Registerwerte werden abgerufen"));

            // Stored before any request so SendWithRetry checks this call's token.
            cancellationToken = ct;

            var xmlBuilder = new XmlBuilder
            {
                UsagePointId = contract.MeteringPointId,
                TariffName = contract.TafName
            };

            var consumerLdId = await GetConsumerLDevId();

            if (contract == null || string.IsNullOrEmpty(contract.ContractId))
            {
                return (null, new AdapterError(ErrorType.Other, "Contract not found"));
            }

            xmlBuilder.ServiceCategoryKind = contract.MeterDetails.First().ServiceCategoryKind;
            xmlBuilder.CustomerId = contract.ConsumerId;
            xmlBuilder.InvoicingPartyId = contract.SupplierId;

            xmlBuilder.SmgwId = await GetServerId();

            // certificates
            xmlBuilder.Certificates.Add(new Certificate
            {
                CertId = 1,
                CertType = CertType.TLS,
                CertContent = serverCertificate.RawData
            });

            

            xmlBuilder.MeterReadings = await ReadCurrentMeterRegisters(contract, consumerLdId);
            progressCallback(new ProgressInfo(50, "Aktuelle Registerwerte werden abgerufen"));

            xmlBuilder.MeterReadings.AddRange(await ReadDerivedRegisters(contract, consumerLdId));

            progressCallback(new ProgressInfo(100, "Aktuelle Registerwerte erfolgreich geladen"));
            return (xmlBuilder.GenerateXmlDocument(), null);
        }
        catch (Exception e)
        {
            logger.ErrorException("Get current register values failed", e);
            return (null, HandleException(e));
        }
    }

    private async Task<List<MeterReading>> ReadDerivedRegisters(ContractInfoPrireVik contract, string consumerLdId)
    {
        var meterReadings = new List<MeterReading>();

        return meterReadings;
    }

    /// <summary>
    /// For each register, reads the value, the capture time, the status and the scaler as separate
    /// attribute requests and builds one MeterReading from them. The interval runs from the open
    /// billing period's begin to the capture time.
    /// </summary>
    private async Task<List<MeterReading>> ReadCurrentMeterRegisters(ContractInfoPrireVik contract,
        string consumerLdId)
    {
        var meterReadings = new List<MeterReading>();
        // Called with the default signed flag, so the explicit 28104 register ids are returned
        // when the meter lists them.
        var meterRegisters = await FindMeterRegisterObisCodes(consumerLdId,
            contract.MeterDetails.First().MeterLocalId);

        foreach (var register in meterRegisters)
        {
            var registerId = register.Split('-').Last();
            // Attribute 2 holds the value, attribute 5 the capture time as hex, attribute 4 the
            // status and attribute 3 the scaler structure.
            var obisReading =
                await GetCosemAttributeValue(
                    $"cldevs/{consumerLdId}/meters/{contract.MeterDetails.First().MeterLocalId}/{register}/attributes/2/?");
            var obisInterval =
                await GetCosemAttributeValue(
                    $"cldevs/{consumerLdId}/meters/{contract.MeterDetails.First().MeterLocalId}/{register}/attributes/5/?");
            var obisStatus =
                await GetCosemAttributeValue(
                    $"cldevs/{consumerLdId}/meters/{contract.MeterDetails.First().MeterLocalId}/{register}/attributes/4/?");

            // The id joins register, meter and metering point with dots; the meter id is taken
            // from the contract's first meter.
            var meterReading = new MeterReading
            {
                Meters =
                    new List<Meter>
                    {
                        new Meter {MeterId = contract.Meters.FirstOrDefault()}
                    },
                MeterReadingId = $"{registerId}.{contract.Meters.FirstOrDefault()}.{contract.MeteringPointId}"
            };

            var scaleResult =
                await GetCosemStructure(
                    $"cldevs/{consumerLdId}/meters/{contract.MeterDetails.First().MeterLocalId}/{register}/attributes/3/?",
                    "integer");

            // The first integer of the scaler structure becomes Scaler. An empty structure gives
            // null, which Convert.ToInt16 turns into 0.
            var scale = scaleResult.FirstOrDefault();
            meterReading.ReadingType = new ReadingType
            {
                ObisCode = registerId,
                PowerOfTenMultiplier = PowerOfTenMultiplier.None,
                Scaler = Convert.ToInt16(scale),
                QualifiedLogicalName = $"{registerId}.{contract.Meters.FirstOrDefault()}.sm"
            };

            // The check is a substring test: register 0700030100FF is contained in 4-0700030100FF
            // and gets cubic metres, while 0100010800FF is not and gets real energy.
            meterReading.ReadingType.Uom =
                "4-0700030100FF".Contains(meterReading.ReadingType.ObisCode)
                    ? Uom.Cubic_metre
                    : Uom.Real_energy;

            // When billing periods exist, the start is the begin of the open period. Otherwise it
            // is the capture time itself, which gives a duration of 0.
            DateTime billingPeriodStart;
            if (contract.BillingPeriods != null && contract.BillingPeriods.Count > 0)
            {
                billingPeriodStart = contract.BillingPeriods.FirstOrDefault(p => p.End == null).Begin;
            }
            else
            {
                billingPeriodStart = XmlParser.HexToDate(obisInterval).Value;
            }

            // The duration is the capture time minus the interval start in seconds; a start one
            // day before capture gives 86400.
            var intervalBlock = new IntervalBlock();

            // interval
            intervalBlock.Interval = new Interval
            {
                Start = billingPeriodStart,
                Duration = (uint) (XmlParser.HexToDate(obisInterval).Value.ToUniversalTime()
                                   - billingPeriodStart.ToUniversalTime()).TotalSeconds
            };

            // interval readings
            intervalBlock.IntervalReadings = new List<IntervalReading>();
            var intervalReading = new IntervalReading();
            // The raw register value is stored unscaled; the scaler travels in ReadingType.
            intervalReading.Value = Convert.ToInt64(obisReading);
            // The status is mapped to a PTB status and also kept in vendor form as 00: plus four
            // hex digits, so status 5 gives 00:0005.
            intervalReading.StatusPTB =
                XmlParser.MapRegisterStatus((OriginalValueListRegisterStatus) Convert.ToInt64(obisStatus));
            intervalReading.StatusVendor = $"00:{Convert.ToInt64(obisStatus):X4}";
            intervalReading.TimePeriod = new Interval();
            // A zero duration marks a reading at a single instant, the capture time.
            intervalReading.TimePeriod.Duration = 0;
            intervalReading.TimePeriod.Start = XmlParser.HexToDate(obisInterval).Value;

            intervalBlock.IntervalReadings.Add(intervalReading);
            meterReading.IntervalBlocks = new List<IntervalBlock> {intervalBlock};

            meterReadings.Add(meterReading);
        }

        return meterReadings;
    }


    /// <summary>
    /// Nothing is released; a completed task is returned and the client stays in the field.
    /// </summary>
    public Task Disconnect()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the default entry of the mldevs listing as the gateway id and cuts a trailing .sm, so
    /// abc.sm becomes abc; CommonConnect compares the result with the expected device id.
    /// </summary>
    public async Task<string> GetServerId()
    {
        // get smgw id
        var defaultDevId = await GetDefaultResourceId("mldevs/");
        if (defaultDevId.EndsWith(".sm"))
        {
            defaultDevId = defaultDevId.Substring(0, defaultDevId.Length - 3);
        }

        return defaultDevId;
    }

    /// <summary>
    /// The consumer logical device id prefixes almost every cosem path this adapter requests.
    /// </summary>
    private async Task<string> GetConsumerLDevId()
    {
        return await GetDefaultResourceId("cldevs/");
    }

    /// <summary>
    /// Reads a resource listing and takes the href value the parser returns for position 1.
    /// Trailing slashes are removed so the id can be placed between path segments.
    /// </summary>
    private async Task<string> GetDefaultResourceId(string resUrl)
    {
        var parentDevs = await SendWithRetry(resUrl); 
        return XmlParser.GetAttributeValue(parentDevs, "href", 1).TrimEnd('/');
    }

    /// <summary>
    /// Returns every href of the listing with trailing slashes removed; callers test it with
    /// Contains to find known object ids.
    /// </summary>
    private async Task<List<string>> GetRessourceIdList(string resUrl)
    {
        var resourceList = await SendWithRetry(resUrl);

        return XmlParser.GetAttributeValues(resourceList, "href").Select(s => s.TrimEnd('/')).ToList();
    }

    /// <summary>
    /// Returns all text of the XML answer as one string. An answer whose last top-level node is
    /// named error becomes an exception naming the URL, which callers let propagate to
    /// HandleException as ErrorType.Other.
    /// </summary>
    private async Task<string> GetCosemAttributeValue(string resUrl)
    {
        var resultStr = await SendWithRetry(resUrl);

        var doc = new XmlDocument();
        doc.LoadXml(resultStr);
        if (doc.LastChild.Name == "error")
        {
            throw new Exception($"Das Smart Meter Gateway antwortete mit Fehler \"{doc.InnerText}\", URL: {resUrl}");
        }    
        return doc.InnerText;
    }

    /// <summary>
    /// Performs the same error check, but returns the text of the first octet-string element, or
    /// null when there is none.
    /// </summary>
    private async Task<string> GetCosemAttributeValueSignature(string resUrl)
    {
        var resultStr = await SendWithRetry(resUrl);
        var doc = new XmlDocument();
        doc.LoadXml(resultStr);
        if (doc.LastChild.Name == "error")
        {
            throw new Exception($"Das Smart Meter Gateway antwortete mit Fehler \"{doc.InnerText}\", URL: {resUrl}");
        }    
        
        var elemOStr = XDocument.Parse(resultStr).Descendants()
            .FirstOrDefault(d => d.Name.LocalName == "octet-string");
        return elemOStr?.Value;
    }

    private async Task<uint> GetCosemAttributeValueUInt(string resUrl)
    {
        var resultElem = await GetCosemAttributeValue(resUrl);
        // The parse result is ignored, so a value that does not parse as uint gives 0.
        uint.TryParse(resultElem, out var result);
        return result;
    }

    /// <summary>
    /// The type names the XML element kind the parser collects, such as octet-string or integer.
    /// </summary>
    private async Task<List<string>> GetCosemStructure(string resUrl, string type)
    {
        var result = await SendWithRetry(resUrl);
        return XmlParser.ParseStructure(result, type);
    }

    /// <summary>
    /// Reads the meter reference from attribute 9 of the tariff object; returns null when the
    /// parser finds none. Otherwise the hex value of the meter's attribute 5 is decoded into
    /// MeterDinId and a one-element list is returned.
    /// </summary>
    private async Task<List<MeterDto>> GetMeterIds(string clDevId, string contractId, string tafObis)
    {
        var result = await SendWithRetry($"cldevs/{clDevId}/contracts/{contractId}/{tafObis}/attributes/9");
        logger.Trace("Received content: {0}", result);
        var meter = XmlParser.ParseMeterObject(result);
        if (meter == null)
        {
            return null;
        }
        else
        {
            var valuesUrl = $"cldevs/{clDevId}/meters/{meter.MeterLocalId}/{meter.Obis}/attributes/5/";
            var meterDinIdHex = await GetCosemAttributeValue(valuesUrl);
            meter.MeterDinId = XmlParser.HexToString(meterDinIdHex);
            return new List<MeterDto> {meter};
        }
    }

    /// <summary>
    /// Picks at most one id for each of active energy A+, active energy A- and the volume register,
    /// in that order, from what the meter lists. For A+ and A- the 28104 id is preferred, and the
    /// signed flag decides whether it is returned as is or as its 4- counterpart. For the volume
    /// register the 4- id is preferred.
    /// </summary>
    private async Task<List<string>> FindMeterRegisterObisCodes(string clDevId, string localMeterId,
        bool signed = true)
    {
        var register = await GetRessourceIdList($"cldevs/{clDevId}/meters/{localMeterId}/");
        var result = new List<string>();
        if (register.Contains("28104-0100010800FF"))
        {
            //Wirkenergie A+ summe
            result.Add(signed
                ? "28104-0100010800FF"
                : "4-0100010800FF"); //explicit signed or implicit unsigned (unsigned possibly by manufacturer spec)
        }
        else if (register.Contains("4-0100010800FF"))
        {
            result.Add("4-0100010800FF"); //Wirkenergie A+
        }

        if (register.Contains("28104-0100020800FF"))
        {
            result.Add(signed
                ? "28104-0100020800FF"
                : "4-0100020800FF"); //explicit signed or implicit unsigned (unsigned possibly by manufacturer spec)
        }
        else if (register.Contains("4-0100020800FF"))
        {
            result.Add("4-0100020800FF"); //Wirkenergie A-
        }
        
        if (register.Contains("4-0700030100FF"))
        {
           result.Add("4-0700030100FF");
        }
        else if (register.Contains("28104-0700030100FF"))
        {   
           result.Add(signed ? "28104-0700030100FF" : "4-0700030100FF");
        }
 
        return result;
    }

    /// <summary>
    /// Maps a register id to the profile object holding its values: A- uses the object ending
    /// C54F02FF, and A+ and the volume register both use the one ending C54F01FF. Ids not listed
    /// give null.
    /// </summary>
    private string FindMeterMeasurementsObisCode(string registerObisCode)
    {
        if (registerObisCode != null)
        {
            switch (registerObisCode)
            {
                case "4-0100020800FF": //A-
                case "28104-0100020800FF": //A-
                    return "28262-0000C54F02FF";
                case "4-0100010800FF":
                case "28104-0100010800FF":
                    return "28262-0000C54F01FF";
                case "4-0700030100FF":
                case "28104-0700030100FF":
                    return "28262-0000C54F01FF";
            }
        }

        return null;
    }

    /// <summary>
    /// Sends a GET with up to four attempts and returns the body of the first response that is not
    /// 401. A 401 or a timeout rebuilds the client; other errors retry as they are. The final
    /// failure rethrows, and authentication errors rethrow at once. After four 401s that do not
    /// throw, the result is null.
    /// </summary>
    private async Task<string> SendWithRetry(string requestPath, bool isCosemObject = true)
    {
        var attemptsLeft = 4;
        string content = null;
        while (attemptsLeft > 0)
        {
            // Checked before every attempt, so a cancel between retries stops the loop without
            // another request.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // COSEM paths go under /smgw/cosem/; other paths, such as the certificate file, go
                // straight under the base URL.
                var request = new HttpRequestMessage(HttpMethod.Get,
                    isCosemObject ? $"{baseUrl}/smgw/cosem/{requestPath}" : $"{baseUrl}/{requestPath}");
                if (client == null)
                {
                    throw new System.Security.Authentication.AuthenticationException(
                        "Client initialization problem.");
                }

                logger.Debug("Sending request: {0}", request.RequestUri);
                var response = await client.SendAsync(request, cancellationToken);
                logger.Debug("Response from SMGW: {0}, {1}", response.StatusCode, response.ReasonPhrase);

                if (response.StatusCode.Equals(HttpStatusCode.Unauthorized))
                {
                    attemptsLeft -= 1;
                    // With a certificate, Reconnect builds a fresh client and the request is
                    // retried; the attempt still counts against the four.
                    if (pkcs12Data != null)
                    {
                        await this.Reconnect();
                        continue;
                    }

                    // For password sessions a new client logs in inline. The login result is not
                    // acted on here, and the loop retries the original request with the new
                    // client.
                    var handler = new HttpClientHandler();
                    handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                              System.Net.DecompressionMethods.Deflate;
                    handler.ServerCertificateCustomValidationCallback += ((HttpRequestMessage message,
                        X509Certificate2 cert, X509Chain chain,
                        System.Net.Security.SslPolicyErrors policyErrors) =>
                    {
                        serverCertificate = new X509Certificate2(cert);
                        return true;
                    });
                    
                    client = new HttpClient(handler);

                    var loginRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/login/");
                    loginRequest.Content = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("username", username),
                        new KeyValuePair<string, string>("password", password)
                    });

                    logger.Debug("Sending login request: {0}", loginRequest.RequestUri);

                    var loginResponse =
                        await client.SendAsync(loginRequest);

                    logger.Debug("Response from SMGW: {0}, {1}", loginResponse.StatusCode,
                        loginResponse.ReasonPhrase);
                    // Only a single-cookie login on the last attempt throws. Otherwise the loop
                    // goes on, and when the attempts are used up it falls out and returns null.
                    if (handler.CookieContainer.Count == 1 && attemptsLeft == 0)
                    {
                        throw new System.Security.Authentication.AuthenticationException(
                            "Authentication Failed.");
                    }
                }
                else
                {
                    // Any status other than 401, including other errors, is returned as content;
                    // the body is also written to the trace folder when enabled.
                    content = await response.Content.ReadAsStringAsync();
                    LogResponseContent(requestPath, content);
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled token means the user stopped the operation, so it propagates.
                // Otherwise the HTTP client timed out, and the request is retried on a rebuilt
                // client.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                logger.Warn("Repeate request due to HTTP timeout");

                attemptsLeft -= 1;
                if (attemptsLeft == 0)
                {
                    throw;
                }
                
                // An AuthenticationException thrown here by Reconnect leaves the catch block and
                // ends SendWithRetry at once.
                await this.Reconnect();
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                // Authentication failures from the client check or the inline re-login are not
                // retried.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error uses up an attempt without rebuilding the client; the fourth one
                // is rethrown.
                logger.ErrorException("Exception during HTTP request: {0}", ex, ex.Message);
                attemptsLeft -= 1;
                if (attemptsLeft == 0)
                {
                    throw;
                }
            }
        }

        return content;
    }

    /// <summary>
    /// Writes each response body to a file only when debug logging is on and the trace folder
    /// already exists. Write errors are swallowed so tracing never affects the request.
    /// </summary>
    private void LogResponseContent(string request, string content)
    {
        if(logger.IsDebugEnabled() && Directory.Exists(@"c:\trudi_lg_trace"))
        {
            try
            {
                // Characters not usable in file names are replaced: cldevs/x/? becomes
                // cldevs_x___, and the file name is prefixed with the current time.
                request = request.Replace(@":", "-").Replace(@"/", "_").Replace(@"\", "_").Replace(@"?", "__").Replace(@"<", "_").Replace(@">", "_");
                File.WriteAllText(string.Format(@"c:\trudi_lg_trace\{0:yyyy-MM-dd_HH-mm-ss}_{1}.xml", DateTime.Now, request), content);
            }
            catch { }
        }
    }

    /// <summary>
    /// Turns an exception into the AdapterError returned by the public methods. User cancellation,
    /// directly or as an inner exception, is rethrown, while a cancellation without the token set
    /// is reported as a gateway timeout.
    /// </summary>
    private AdapterError HandleException(Exception ex)
    {
        switch (ex)
        {
            case OperationCanceledException oce:
                if (cancellationToken.IsCancellationRequested)
                {
                    logger.Info("Operation canceled");
                    // User cancellation is rethrown so it is not reported as an adapter error.
                    throw oce;
                }
                else
                {
                    logger.Warn("Timeout of HTTP client");
                    return new AdapterError(ErrorType.Other, "Zeitüberschreitung beim Warten auf eine Antwort des Smart Meter Gateway.");
                }
            // Socket errors mean the gateway could not be reached, so no message text is passed
            // on.
            case System.Net.Sockets.SocketException sex:
                logger.ErrorException("Socket error, error={0}, {1}", ex, sex.SocketErrorCode, ex.Message);
                return new AdapterError(ErrorType.NotReachable);
            // TLS connect failures get their own error type instead of the generic not-reachable
            // one.
            case TlsConnectFailed tcf:
                logger.ErrorException("TLS connect failed, error={0}", ex, tcf.Message);
                return new AdapterError(ErrorType.TlsConnectFailed);
            case HttpRequestException hre:
                logger.ErrorException("HTTP request exception, error={0}, {1}", ex, hre.HResult, ex.Message);
                return new AdapterError(ErrorType.NotReachable, ex.Message);
            // This covers the bare exceptions from Reconnect and the ones thrown in SendWithRetry,
            // carrying their message when there is one.
            case System.Security.Authentication.AuthenticationException auth:
                return new AdapterError(ErrorType.InvalidCredentials, auth.Message);
            default:
                // Other exceptions wrapping a cancellation are treated like a direct cancellation;
                // the rest become ErrorType.Other with the exception message.
                if (ex.InnerException is OperationCanceledException oce2)
                {
                    logger.Info("Operation canceled");
                    throw oce2;
                }

                return new AdapterError(ErrorType.Other, ex.Message);
        }
    }

    /// <summary>
    /// Checks that the gateway answering is the expected one, then reads the firmware attributes 2
    /// to 6 of the gateway object into firmwareComponents. It returns them, together with the
    /// captured server certificate, as the ConnectResult. Both Connect overloads end here.
    /// </summary>
    private async Task<(ConnectResult, AdapterError)> CommonConnect(Action<ProgressInfo> progressCallback)
    {
        try
        {
            var serverId = await this.GetServerId();
            // Ids that differ only in case are accepted; a mismatch is reported as invalid
            // credentials with both ids in the message.
            if (serverId.ToLowerInvariant() != deviceId.ToLowerInvariant())
            {
                return (null,
                    new AdapterError(ErrorType.InvalidCredentials,
                        $"Die angegebene Identifikationsnummer \"{deviceId}\" passt nicht zum Smart Meter Gateway (\"{serverId}\")."));
            }

            progressCallback(new ProgressInfo(50, "Lese Firmware-Version"));

            var consumerLdId = await this.GetConsumerLDevId();
            // The gateway object is found through the default entry of the consumer device's gws
            // listing.
            var gatewayId = await this.GetDefaultResourceId($"cldevs/{consumerLdId}/gws/");
            
            var gwFirmwareVersion = await this.GetCosemAttributeValue(
                $"cldevs/{consumerLdId}/gws/{gatewayId}/28018-0001000200FF/attributes/2/");
            var gwPublicVersion = await this.GetCosemAttributeValue(
                $"cldevs/{consumerLdId}/gws/{gatewayId}/28018-0001000200FF/attributes/3/");
            var gwPackageIdentification = await this.GetCosemAttributeValue(
                $"cldevs/{consumerLdId}/gws/{gatewayId}/28018-0001000200FF/attributes/4/");
            // Attribute 5 is read as raw XML instead of flat text because it can hold several
            // entries; all its visible-string values are joined with commas below.
            var gwImageIdentifier =
                await this.SendWithRetry(
                    $"cldevs/{consumerLdId}/gws/{gatewayId}/28018-0001000200FF/attributes/5/");
            var gwActiveFirmware =
                await this.GetCosemAttributeValue(
                    $"cldevs/{consumerLdId}/gws/{gatewayId}/28018-0001000200FF/attributes/6/");

            // Cleared so that a second connect on the same instance does not duplicate entries.
            // The order of the adds fixes which entry LoadData reports as FirmwareVersion.
            this.firmwareComponents.Clear();
            this.firmwareComponents.Add(new FirmwareComponent
            {
                Name = "Firmware Version",
                Version = gwFirmwareVersion
            });
            this.firmwareComponents.Add(new FirmwareComponent
            {
                Name = "Firmware Build Identification",
                Version = gwPublicVersion
            });
            this.firmwareComponents.Add(new FirmwareComponent
            {
                Name = "Package Identification",
                Version = gwPackageIdentification
            });
            this.firmwareComponents.Add(new FirmwareComponent
            {
                Name = "Image Identifications",
                Version = string.Join(", ", XDocument.Parse(gwImageIdentifier).Root.Descendants().Where(e => e.Name.LocalName == "visible-string").Select(e => e.Value))
            });
            
            // The active firmware value goes into Checksum, not Version, and ends up as the Hash
            // of the returned FirmwareVersion.
            this.firmwareComponents.Add(new FirmwareComponent
            {
                Name = "Firmware Checksum",
                Checksum = gwActiveFirmware
            });

            progressCallback(new ProgressInfo(100, "Verbindung aufgebaut"));

            // The captured server certificate is returned with the firmware list; Component,
            // Version and Hash are copied from each entry in order.
            return (new ConnectResult(serverCertificate, this.firmwareComponents.Select(f => new FirmwareVersion
            {
                Component = f.Name,
                Version = f.Version,
                Hash = f.Checksum
            }).ToList()), null);
        }
        catch (Exception e)
        {
            logger.ErrorException("Common connect failed", e);
            return (null, HandleException(e));
        }
    }

    /// <summary>
    /// The component type the host uses to show the gateway image for this adapter.
    /// </summary>
    public Type SmgwImageViewComponent => typeof(Components.GatewayImagePrireVikView);
    
    /// <summary>
    /// Null: no view component is offered for manufacturer parameters.
    /// </summary>
    public Type ManufacturerParametersViewComponent => null;
}
}
