/*
 * Reads contracts, meter readings and log entries from a smart meter gateway over HTTPS and turns
 * them into XML documents through XmlBuilder. One of the two Connect methods must run first. It
 * sets up the shared HttpClient, base URL and device id, and CommonConnect's first request
 * captures the gateway's TLS certificate and firmware versions, which later calls reuse.
 * LoadAvailableContracts, LoadData and GetCurrentRegisterValues all go through Request, which
 * sends a GET, gunzips the body, turns error statuses into exceptions and parses the XML. Each
 * public method catches exceptions and maps them to an AdapterError through HandleException,
 * except cancellations, which are rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using IVU.Common.Tls.Alerts;
using IVU.Http;
using TRuDI.HanAdapter.MibeLor.Components;
using TRuDI.HanAdapter.MibeLor.Logging;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;
using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.MibeLor
{
    /// <summary>
    /// Gateway adapter whose connection state lives in the private fields at the bottom. Each
    /// Connect call overwrites those fields, so later calls always use the most recent connection.
    /// </summary>
    public class HanAdapterMibeLor : IHanAdapter
    {
        /// <summary>
        /// Shared logger; when its Trace level is enabled, LogResponseContent may also dump
        /// response bodies to files.
        /// </summary>
        private readonly ILog logger = LogProvider.For<HanAdapterMibeLor>();


        public HanAdapterMibeLor()
        {
        }

        #region IHanAdapter implementation

        /// <summary>
        /// Username/password variant: authenticates with HTTP digest through
        /// DigestAuthMessageHandler, while still presenting a client certificate read from an
        /// embedded resource of this assembly. A later 401 then produces the username/password hint
        /// in Request, because useUserCertificate is false.
        /// </summary>
        public async Task<(ConnectResult result, AdapterError error)> Connect(string deviceId, IPEndPoint endpoint, string user, string password,
            Dictionary<string, string> manufacturerSettings, TimeSpan timeout,
            CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Info("Connecting to {0} using user/password authentication", endpoint);
            useUserCertificate = false;

            try
            {
                // Upper-cased once here; it goes out as the Device-ID header on every request and
                // is quoted in the error when the gateway rejects that header.
                this.deviceId = deviceId.ToUpperInvariant();
                // Every Request path is appended to this, so "/evp/" is requested as baseUrl +
                // "/evp/".
                baseUrl = $"https://{endpoint.Address}:{endpoint.Port}/smgw/hgp";

                // We can't use our Pkcs12 class, since that doesn't work
                // in .net core on Windows...
               Assembly assembly = Assembly.GetExecutingAssembly();
               // The resource is copied into a buffer sized to the stream's full length and handed
               // to ClientCertificateWithKey as PKCS#12 data.
               Stream p12Stream = assembly.GetManifestResourceStream("TRuDI.HanAdapter.MibeLor.consumer.p12");

                byte[] pkcs12Data = new byte[p12Stream.Length];
                p12Stream.Read(pkcs12Data, 0, pkcs12Data.Length);

                var clientCert = new IVU.Http.Http.ClientCertificateWithKey(pkcs12Data, string.Empty);

                // Decompression stays off because Request always gunzips the body itself, as the
                // Accept header asks for gzip-encapsulated XML.
                var handler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.None,
                    ClientCertificate = clientCert
                };

                // Stores the certificate the gateway presents during the TLS handshake in
                // serverCertificate, where ConnectResult and the XML certificate lists read it
                // later. The callback returns true for every certificate.
                handler.ServerCertificateCustomValidationCallback += (message, cert, chain, policyErrors) =>
                {
                    serverCertificate = new X509Certificate2(cert);
                    return true;
                };


                // The digest handler wraps the certificate-carrying handler, so both forms of
                // authentication travel on the same connection.
                var authMessageHandler = new DigestAuthMessageHandler(handler, user, password);

                // Replaces any client from an earlier Connect; the three default headers are sent
                // on every Request.
                client = new HttpClient(authMessageHandler);
                client.DefaultRequestHeaders.Add("Device-ID", this.deviceId);
                client.DefaultRequestHeaders.Add("Transport-Version", "1");
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/hgp;encap=gzip,xml");

                // CommonConnect's request is the first one over this client, so it triggers the
                // TLS handshake that fills serverCertificate.
                return await CommonConnect(ct, progressCallback);
            }
            catch (Exception ex)
            {
                logger.ErrorException("Connect failed", ex);
                // HandleException converts the failure into an AdapterError, or rethrows it if it
                // was a cancellation.
                return (null, HandleException(ex));
            }
        }

        /// <summary>
        /// Certificate variant: the caller's PKCS#12 data and password alone authenticate the
        /// client, with no digest handler. useUserCertificate is set true so that a 401 suggests
        /// checking the certificate.
        /// </summary>
        public async Task<(ConnectResult result, AdapterError error)> Connect(string deviceId, IPEndPoint endpoint, byte[] pkcs12Data, string password,
            Dictionary<string, string> manufacturerSettings, TimeSpan timeout,
            CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Info("Connect using client certificate to {0}", endpoint);
            useUserCertificate = true;

            try
            {
                progressCallback(new ProgressInfo("Verbindung wird aufgebaut"));

                this.deviceId = deviceId.ToUpperInvariant();
                baseUrl = $"https://{endpoint.Address}:{endpoint.Port}/smgw/hgp";

                // Unlike the password variant, the PKCS#12 bytes and their password come from the
                // caller.
                var clientCert = new IVU.Http.Http.ClientCertificateWithKey(pkcs12Data, password);

                var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None };
                // Same capture of the gateway certificate as in the password variant; it returns
                // true for every certificate.
                handler.ServerCertificateCustomValidationCallback += (message, cert, chain, policyErrors) =>
                {
                    serverCertificate = new X509Certificate2(cert);
                    return true;
                };
                handler.ClientCertificate = clientCert;

                // The HttpClient sits directly on the handler, since no digest step is needed
                // here.
                client = new HttpClient(handler);
                client.DefaultRequestHeaders.Add("Device-ID", this.deviceId);
                client.DefaultRequestHeaders.Add("Transport-Version", "1");
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/hgp;encap=gzip,xml");

                return await CommonConnect(ct, progressCallback);
            }
            catch (Exception ex)
            {
                logger.ErrorException("Connect failed", ex);
                return (null, HandleException(ex));
            }
        }

        /// <summary>
        /// Lists the EVP ids on the gateway and loads each as a contract. For every contract that
        /// is not TAF-7, it also adds a TAF-6 companion contract built from the same EVP.
        /// </summary>
        public async Task<(IReadOnlyList<ContractInfo> contracts, AdapterError error)> LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            try
            {
                progressCallback(new ProgressInfo(0, "Lade Verträge"));

                IReadOnlyList<string> evpList;
                try
                {
                    // A device error of type ObjectNotFound on the list request means the gateway
                    // has no contracts. That case is reported as NoContractFound; any other device
                    // error is rethrown to the outer handler.
                    var (doc, _, _) = await Request("/evp/", ct);
                    evpList = XmlParser.GetEvpList(doc);
                }
                catch (DeviceErrorException e)
                {
                    if (e.Error == DeviceErrorException.DeviceError.ObjectNotFound)
                    {
                        return (null, new AdapterError(ErrorType.NoContractFound));
                    }

                    throw;
                }

                var contracts = new List<ContractInfo>();

                foreach (var evpId in evpList)
                {
                    // progress from 0 to 100
                    var loadedCount = contracts.Count(c => c.TafId != TafId.Taf6);
                    progressCallback(new ProgressInfo(100 * (loadedCount + 1) / evpList.Count, $"Lade Vertrag {loadedCount + 1} von {evpList.Count}"));

                    var contract = await GetContractInfo(evpId, ct);
                    contracts.Add(contract);

                    // GetContractInfoTaf6 re-reads the same EVP and relabels it as TAF-6. It is
                    // only called here for contracts that are not TAF-7.
                    if (contract.TafId != TafId.Taf7)
                    {
                        // Get matching TAF-6
                        var taf6Contract = await GetContractInfoTaf6(evpId, ct);
                        contracts.Add(taf6Contract);
                    }
                }

                progressCallback(new ProgressInfo(100, "Verträge geladen"));

                return (contracts, null);
            }
            catch (Exception ex)
            {
                logger.ErrorException("LoadAvailableContracts failed", ex);
                return (null, HandleException(ex));
            }
        }

        /// <summary>
        /// Check if current time is within the defined query time slot
        /// 
        /// Query time slot (each quarter of an hour)
        /// from    60 s
        /// to     720 s
        /// </summary>
        /// <returns>Is current time within the query time slot?</returns>
        private bool IsCurrentQueryTimeSlot()
        {
            var time = DateTime.UtcNow;

            // Position in seconds inside the current quarter hour (UTC). At 10:17:30 this is
            // (17*60+30) % 900 = 150, which lies between 60 and 720, so the result is true.
            var quarterSeconds = (time.Minute * 60 + time.Second) % (15 * 60);
            if (quarterSeconds <= 12 * 60 && quarterSeconds >= 60)
                return true;

            return false;
        }

        /// <summary>
        /// Calculate time to the next available query time slot
        /// </summary>
        /// <returns>Time to next quarter of an hour</returns>
        private TimeSpan GetCurrentQueryTimeSlotDelay()
        {
            var time = DateTime.UtcNow;

            // Waits until 60 s into a quarter hour. At 12:14:00 quarterSeconds is 840 > 720,
            // giving 900 - 840 + 60 = 120 s, so the wait ends at 12:16:00. At 09:00:20 it gives 60
            // - 20 = 40 s. Inside the window it returns zero.
            var quarterSeconds = (time.Minute * 60 + time.Second) % (15 * 60);
            if (quarterSeconds > 12 * 60)
                return TimeSpan.FromSeconds(15 * 60 - quarterSeconds + 60);
            if (quarterSeconds < 60)
                return TimeSpan.FromSeconds(60 - quarterSeconds);

            return TimeSpan.FromSeconds(0);
        }

        /// <summary>
        /// Builds one XML document for the requested range: optional log entries, then the original
        /// measurement list (OML), then derived values for every contract except TAF-7. It needs a
        /// prior Connect for firmwareVersions and serverCertificate. The contract is cast to
        /// ContractInfoMibeLor for its TafProfile and CapturePeriod.
        /// </summary>
        public async Task<(XDocument doc, AdapterError error)> LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            logger.Debug("Loading data: {0}", ctx);

            try
            {
                progressCallback(new ProgressInfo(0, "Daten werden abgerufen"));

                var contract = ctx.Contract as ContractInfoMibeLor;

                // A reversed range is swapped in the caller's context object itself, so the caller
                // sees the corrected order afterwards.
                if (ctx.End < ctx.Start)
                {
                    var temp = ctx.End;
                    ctx.End = ctx.Start;
                    ctx.Start = temp;
                }

                // The end is clamped to now and then to the contract end. A request ending
                // tomorrow on a contract that ended yesterday therefore stops at that contract
                // end. The start is likewise raised to the contract begin below.
                DateTime toTime = ctx.End <= DateTime.Now ? ctx.End : DateTime.Now;
                if (ctx.Contract.End != null && toTime > ctx.Contract.End)
                {
                    toTime = ctx.Contract.End.Value;
                }
                DateTime fromTime = ctx.Start;
                if (fromTime < ctx.Contract.Begin)
                {
                    fromTime = ctx.Contract.Begin;
                }
                
                var xmlBuilder = new XmlBuilder
                {
                    UsagePointId = ctx.Contract.MeteringPointId,
                    TariffName = ctx.Contract.TafName,
                    CustomerId = ctx.Contract.ConsumerId,
                    InvoicingPartyId = ctx.Contract.SupplierId,
                    SignedTafProfile = contract.TafProfile,
                    ServiceCategoryKind = GetServiceCategory(ctx.Contract.Medium),
                };

                // The gateway id comes from the update response, and only the part before the
                // first ':' is kept, so "abc:def" becomes "abc". If no id is found, SmgwId stays
                // null.
                var (cmdDoc, _, _) = await Request("/system?method=update", ct);
                var smgwId = XmlParser.GetSmgwId(cmdDoc);
                xmlBuilder.SmgwId = smgwId?.Split(':').First();


                // get issuer certificate
                var (wanSigDoc, _, _) = await Request("/sm?method=get-cert&name=cert-wan-sig", ct);
                var (issuerDoc, _, _) = await Request("/sm?method=get-cert&name=cert-issuer", ct);

                xmlBuilder.Certificates.Add(new Certificate
                {
                    CertId = 1,
                    CertType = CertType.Issuer,
                    CertContent = Convert.FromBase64String(XmlParser.GetCertificateContent(issuerDoc, "cert-issuer"))
                });

                xmlBuilder.Certificates.Add(new Certificate
                {
                    CertId = 2,
                    ParentCertId = 1,
                    CertType = CertType.SmgwSig,
                    CertContent = Convert.FromBase64String(XmlParser.GetCertificateContent(wanSigDoc, "cert-wan-sig"))
                });

                xmlBuilder.Certificates.Add(new Certificate
                {
                    CertId = 3,
                    CertType = CertType.TlsServer,
                    CertContent = serverCertificate.Export(X509ContentType.Cert)
                });

                xmlBuilder.FirmwareComponents = firmwareVersions.Select(fv => new FirmwareComponent
                {
                    Version = fv.Version,
                    Name = fv.Component
                }).ToList();

                // First requires a firmware entry named "smgw". Without one it throws, and the
                // catch below turns that into an AdapterError.
                xmlBuilder.FirmwareVersion = firmwareVersions.First(v => v.Component == "smgw").Version;

                // Starts as an empty list so that the empty-data check near the end still works
                // when logs are skipped.
                xmlBuilder.LogList = new List<LogEntry>();
                if (ctx.WithLogdata)
                {
                    logger.Debug("Loading log");

                    //----------- start loading log entries ------
                    var leList = new List<LogEntry>();

                    // round to the next hour and shift 1 hour into the future because of storage clock problems
                    DateTime lastTime = new DateTime(toTime.Year, toTime.Month, toTime.Day, toTime.Hour, 0, 0, toTime.Kind);
                    // Truncates to the full hour and adds one hour, so a toTime of 14:37 gives
                    // 15:00 as the first upper bound.
                    lastTime = lastTime.AddHours(1);
                    uint? lastRecordNumber = null;
                    // Pages through the log: each pass asks for up to 100 entries between fromTime
                    // and lastTime, then moves lastTime to the timestamp of the last entry
                    // returned. Passes repeat while lastTime is still after fromTime.
                    while (lastTime > fromTime)
                    {
                        // Log loading fills roughly the first 40 percent of the bar, in proportion
                        // to how far lastTime has moved from toTime; the +1.0 keeps the divisor
                        // nonzero for an empty range.
                        progressCallback(new ProgressInfo((int)(40.0 * ((toTime - lastTime).TotalSeconds / ((toTime - fromTime).TotalSeconds + 1.0))),
                            $"Lade Logbuch-Einträge für: {fromTime:dd.MM.yyyy HH:mm} bis {lastTime:dd.MM.yyyy HH:mm}"));

                        // number of log entries which are "sent" by the adapter is fixed to 100 and cannot be changed
                        // if there are fewer entries, we are finished.
                        // to ensure to get all data we split the time range if we reach 100 entries
                        var (logDoc, _, _) = await Request($"/log/consumer?method=read&from={fromTime.ToIso8601Local()}&to={lastTime.ToIso8601Local()}&count=100", ct, true);

                        // Passing true to Request decodes this response as Windows-1252 text; a
                        // missing document ends paging.
                        if (logDoc == null)
                            break;

                        var logEntries = XmlParser.GetLogEntries(logDoc);
                        logger.Debug("{0} log items for {1} to {2}", logEntries?.Count ?? 0, fromTime, lastTime);
                        if (logEntries == null)
                            break;

                        foreach (var logItem in logEntries)
                        {
                            // Avoid duplicates
                            if (leList.Any(i => i.RecordNumber == logItem.RecordNumber))
                                continue;

                            leList.Add(logItem);
                        }

                        var lastLogItem = logEntries.LastOrDefault();
                        if (lastLogItem != null)
                        {
                            // If a pass ends on the same record as the previous pass, the window
                            // did not move, and the loop stops instead of repeating the same
                            // request forever.
                            if (lastLogItem.RecordNumber == lastRecordNumber)
                                break;
                            lastRecordNumber = lastLogItem.RecordNumber;
                        }

                        // Last is taken on the list that was just checked for null.
                        lastTime = logEntries.Last().LogEvent.Timestamp;
                    }

                    xmlBuilder.LogList = leList;
                }
                else
                {
                    logger.Debug("Loading log skipped by user");
                }

                var measValues = new List<MeterReading>();

                // Probes one day at a time from fromTime to find which registers the OML contains,
                // stopping at the first day that yields reading types. If no day up to toTime has
                // any, readingTypes stays empty and no OML readings are produced.
                DateTime fromTimeMet = fromTime;
                var readingTypes = new List<ReadingType>();
                logger.Debug("Reading OML of {0} from {1} to {2}", ctx.Contract.TafName, fromTimeMet, toTime);
                while (fromTimeMet < toTime)
                {
                    progressCallback(new ProgressInfo((int)(40 + 10 * (fromTimeMet - fromTime).TotalSeconds / ((toTime - fromTime).TotalSeconds + 1.0)),
                        "Lade originäre Messwertliste..."));

                    var (omlDoc, _, _) = await Request($"/evp/{ctx.Contract.TafName}?method=query&list=OML&from={fromTimeMet.ToIso8601Local()}&to={fromTimeMet.AddDays(1).ToIso8601Local()}", ct);
                    readingTypes = XmlParser.GetReadingTypes(omlDoc).ToList();
                    if (readingTypes.Count > 0)
                        break;

                    fromTimeMet = fromTimeMet.AddDays(1);
                }

                // Splits the remaining 50 percent of the bar among the registers: 3 registers give
                // 50 / 3 = 16 per register, starting at 50, 66 and 82. Math.Max avoids dividing by
                // zero when there are no registers.
                int stepSize = 50 / Math.Max(readingTypes.Count, 1);
                int barValue = 50;

                foreach (var readingType in readingTypes)
                {
                    // obis is only used in the progress text.
                    var obis = new ObisId(readingType.ObisCode);
                    // regname keeps the register name as the gateway sent it, because
                    // GetIntervalReadings selects values by that name after ObisCode has been
                    // replaced by its hex form.
                    string regname = readingType.ObisCode;
                    readingType.ObisCode = GetObisHex(readingType.ObisCode);

                    fromTimeMet = fromTime;

                    var mr = new MeterReading
                    {
                        ReadingType = readingType,
                        Meters = new List<Meter>
                        {
                            new Meter
                            {
                                MeterId = ctx.Contract.Meters.FirstOrDefault()
                            }
                        }
                    };

                    // MeterReadingId must be unique, so we need some more valid ids.
                    mr.MeterReadingId = readingType.ObisCode + "." + mr.Meters.FirstOrDefault().MeterId + "." + ctx.Contract.MeteringPointId;


                    mr.ReadingType.QualifiedLogicalName = readingType.ObisCode + "." + mr.Meters.FirstOrDefault().MeterId + ".sm";

                    // Sammle die Messdaten für den Zeitraum für dieses Register
                    var intervalBlock = new IntervalBlock();
                    intervalBlock.IntervalReadings = new List<IntervalReading>();
                    // Reads this register's OML in one-day windows starting again from fromTime,
                    // appending each day's readings in request order.
                    while (fromTimeMet < toTime)
                    {
                        DateTime toTimeMet = fromTimeMet.AddDays(1);

                        progressCallback(new ProgressInfo(Convert.ToInt32(barValue + stepSize * (toTimeMet - fromTime).TotalSeconds / ((toTime - fromTime).TotalSeconds + 1.0)),
                            $"Lade Messwerte von Register {obis} für Tag: {fromTimeMet:dd.MM.yyyy} ({(int)(toTimeMet - fromTime).TotalDays} von {Math.Ceiling((toTime - fromTime).TotalDays)})"));

                        var (measValuesDoc, _, _) = await Request($"/evp/{ctx.Contract.TafName}?method=query&list=OML&from={fromTimeMet.ToIso8601Local()}&to={toTimeMet.ToIso8601Local()}", ct);

                        var intervalReadings = XmlParser.GetIntervalReadings(measValuesDoc, regname);
                        intervalBlock.IntervalReadings.AddRange(intervalReadings);

                        // The next window starts from this window's end shifted by
                        // AddUtcSeconds(1), so the boundary instant is not requested twice.
                        fromTimeMet = toTimeMet.AddUtcSeconds(1);
                    }

                    // Calculate interval parameters for the block
                    intervalBlock.Interval = new Interval
                    {
                        Start = intervalBlock.IntervalReadings.First().TimePeriod.Start,
                        Duration = (uint)(intervalBlock.IntervalReadings.Last().TimePeriod.Start.ToUniversalTime() - intervalBlock.IntervalReadings.First().TimePeriod.Start.ToUniversalTime()).TotalSeconds
                    };

                    mr.IntervalBlocks = new List<IntervalBlock> {intervalBlock};

                    // MeasurementPeriod comes from the contract's capture period, not from the
                    // readings.
                    mr.ReadingType.MeasurementPeriod = contract.CapturePeriod;

                    measValues.Add(mr);

                    logger.Debug(
                        "Added meter reading for {0} (OML), start: {1}, duration {2} s, {3} readings",
                        ctx.Contract.TafName,
                        intervalBlock.Interval.Start,
                        intervalBlock.Interval.Duration,
                        intervalBlock.IntervalReadings.Count);
                    barValue += stepSize;
                }

                // TAF-7 needs no derived values
                if (ctx.Contract.TafId != TafId.Taf7)
                {
                    progressCallback(new ProgressInfo(0, "Lade abgeleitete Messwerte..."));

                    string list = ctx.Contract.TafId.Equals(TafId.Taf6) ? "TL" : "ATL";

                    var (tlDoc, _, _) = await Request($"/evp/{ctx.Contract.TafName}?method=query&list={list}&from={fromTime.AddHours(-1).ToIso8601Local()}&to={toTime.AddHours(1).ToIso8601Local()}", ct);
                    foreach (var readingType in XmlParser.GetReadingTypes(tlDoc).ToList())
                    {
                        var regname = readingType.ObisCode;
                        readingType.ObisCode = GetObisHex(readingType.ObisCode);

                        var mr = new MeterReading
                        {
                            ReadingType = readingType,
                            Meters = new List<Meter>
                            {
                                new Meter
                                {
                                    MeterId = ctx.Contract.Meters.FirstOrDefault()
                                }
                            }
                        };
                        // Unlike the OML readings, derived readings use the gateway id in
                        // MeterReadingId and the contract name in QualifiedLogicalName.
                        mr.MeterReadingId = readingType.ObisCode + "." + xmlBuilder.SmgwId + "." + ctx.Contract.MeteringPointId;
                        // the SMGW contract name is used for the QualifiedLogicalName
                        mr.ReadingType.QualifiedLogicalName = readingType.ObisCode + "." + ctx.Contract.TafName + ".sm";

                        // Sammle die Messdaten für den Zeitraum für dieses Register
                        var intervalBlock = new IntervalBlock();
                        // Readings are sorted by target time, falling back to capture time. The
                        // interval runs from the requested start to the latest reading, and only
                        // that latest reading is kept, so each derived register carries one value.
                        intervalBlock.IntervalReadings = XmlParser.GetIntervalReadings(tlDoc, regname).ToList();
                        intervalBlock.IntervalReadings.Sort((a, b) => DateTime.Compare(a.TargetTime ?? a.CaptureTime, b.TargetTime ?? b.CaptureTime));
                        intervalBlock.Interval = new Interval
                        {
                            Start = ctx.Start,
                            Duration = (uint)(intervalBlock.IntervalReadings.Last().TimePeriod.Start.ToUniversalTime() - ctx.Start.ToUniversalTime()).TotalSeconds
                        };
                        intervalBlock.IntervalReadings = intervalBlock.IntervalReadings.TakeLast(1).ToList();

                        mr.IntervalBlocks = new List<IntervalBlock> {intervalBlock};

                        measValues.Add(mr);

                        logger.Debug("Added meter reading for {0} ({1}), start: {2}, duration {3} s, {4} readings",
                            ctx.Contract.TafName,
                            list,
                            intervalBlock.Interval.Start,
                            intervalBlock.Interval.Duration,
                            intervalBlock.IntervalReadings.Count);
                    }
                }
                logger.Debug("{0} meter readings", measValues.Count);
                xmlBuilder.MeterReadings = measValues;

                // Only when there are neither readings nor log entries does the call fail with
                // NoLoggingEntriesFoundInPeriodOfTime; either one alone is enough for a document.
                if (measValues.Count == 0 && xmlBuilder.LogList.Count == 0)
                {
                    return (null, new AdapterError(ErrorType.NoLoggingEntriesFoundInPeriodOfTime));
                }

                progressCallback(new ProgressInfo(100, "Alle Daten erfolgreich geladen"));

                // Missing XML properties are only traced; the document is generated anyway.
                if (!string.IsNullOrEmpty(xmlBuilder.MissingProperties()))
                {
                    logger.Trace("Missing XML data: {0}", xmlBuilder.MissingProperties());
                }

                var doc = xmlBuilder.GenerateXmlDocument();

                logger.Trace("Generated TRuDI XML: {0}", doc);

                return (doc, null);
            }
            catch (Exception ex)
            {
                logger.ErrorException("LoadData failed", ex);
                return (null, HandleException(ex));
            }
        }

        /// <summary>
        /// Reads the OML for one capture period ending now; a CapturePeriod of 900 covers the last
        /// 15 minutes. Each register becomes one MeterReading whose interval starts at its last
        /// reading with duration 0, built with the same id rules as the OML part of LoadData.
        /// </summary>
        private async Task<List<MeterReading>> GetLastOmlEntry(ContractInfoMibeLor contract, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            var (doc, _, _) = await Request($"/evp/{contract.TafName}?method=query&list=OML&from={DateTime.Now.AddSeconds(-contract.CapturePeriod).ToIso8601Local()}&to={DateTime.Now.ToIso8601Local()}", ct);
            var readingTypes = XmlParser.GetReadingTypes(doc).ToList();
            var measValues = new List<MeterReading>();

            foreach (var readingType in readingTypes)
            {
                var obis = new ObisId(readingType.ObisCode);
                var regname = readingType.ObisCode;
                readingType.ObisCode = GetObisHex(readingType.ObisCode);

                var mr = new MeterReading
                {
                    ReadingType = readingType,
                    Meters = new List<Meter>
                    {
                        new Meter
                        {
                            MeterId = contract.Meters.FirstOrDefault()
                        }
                    }
                };
                mr.MeterReadingId = readingType.ObisCode + "." + mr.Meters.FirstOrDefault().MeterId + "." + contract.MeteringPointId;
                mr.ReadingType.QualifiedLogicalName = readingType.ObisCode + "." + mr.Meters.FirstOrDefault().MeterId + ".sm";


                var intervalBlock = new IntervalBlock();
                intervalBlock.IntervalReadings = new List<IntervalReading>();


                var intervalReadings = XmlParser.GetIntervalReadings(doc, regname);
                intervalBlock.IntervalReadings.AddRange(intervalReadings);

                //The M-Report requires an interval, but in this case we only have a start time. The Duration is set to 0 and the XSD relax to not exist.
                intervalBlock.Interval = new Interval
                {
                    Start = intervalBlock.IntervalReadings.Last().TimePeriod.Start,
                    Duration = 0 //in seconds
                };

                mr.IntervalBlocks = new List<IntervalBlock> {intervalBlock};
                mr.ReadingType.MeasurementPeriod = contract.CapturePeriod;

                measValues.Add(mr);
            }

            return measValues;
        }

        /// <summary>
        /// Reads the gateway's current register values for a contract. Before querying, it waits
        /// until 60 s into a quarter hour. For contracts other than TAF-1 and TAF-7 it also appends
        /// the newest OML entry from GetLastOmlEntry.
        /// </summary>
        public async Task<(XDocument doc, AdapterError error)> GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            try
            {
                progressCallback(new ProgressInfo(0, "Daten werden abgerufen"));

                var xmlBuilder = new XmlBuilder
                {
                    UsagePointId = contract.MeteringPointId,
                    TariffName = contract.TafName,
                    CustomerId = contract.ConsumerId,
                    InvoicingPartyId = contract.SupplierId,
                    ServiceCategoryKind = GetServiceCategory(contract.Medium)
                };

                var (commandDoc, _, _) = await Request("/system?method=update", ct);
                var smgwId = XmlParser.GetSmgwId(commandDoc);
                xmlBuilder.SmgwId = smgwId?.Split(':').First();

                // Only the TLS server certificate goes into this document, as id 1; no issuer or
                // signing certificate is fetched.
                xmlBuilder.Certificates.Add(new Certificate
                {
                    CertId = 1,
                    CertType = CertType.TlsServer,
                    CertContent = serverCertificate.Export(X509ContentType.Cert)
                });

                progressCallback(new ProgressInfo(-1, "Aktuelle Registerwerte werden ermittelt"));
                // The wait honours the cancellation token; a cancelled wait throws and is rethrown
                // by HandleException.
                await Task.Delay(GetCurrentQueryTimeSlotDelay(), ct);

                progressCallback(new ProgressInfo(0, "Lade aktuelle Register"));

                var (doc, _, _) = await Request($"/evp/{contract.TafName}?method=current", ct);
                var readingTypes = XmlParser.GetReadingTypes(doc).ToList();
                var measValues = new List<MeterReading>();

                foreach (var readingType in readingTypes)
                {
                    var regname = readingType.ObisCode;
                    readingType.ObisCode = GetObisHex(readingType.ObisCode);

                    var mr = new MeterReading
                    {
                        ReadingType = readingType,
                        Meters = new List<Meter>
                        {
                            new Meter
                            {
                                MeterId = contract.Meters.FirstOrDefault()
                            }
                        }
                    };
                    mr.MeterReadingId = readingType.ObisCode + "." + xmlBuilder.SmgwId + "." + contract.MeteringPointId;

                    // TAF-1 and TAF-7 name the register after the first meter; all other TAFs use
                    // the contract name.
                    if (contract.TafId == TafId.Taf1 || contract.TafId == TafId.Taf7)
                    {
                        mr.ReadingType.QualifiedLogicalName = readingType.ObisCode + "." + contract.Meters.FirstOrDefault() + ".sm";
                    }
                    else // use contract name
                    {
                        mr.ReadingType.QualifiedLogicalName = readingType.ObisCode + "." + contract.TafName + ".sm";
                    }

                    var intervalBlock = new IntervalBlock();
                    intervalBlock.IntervalReadings = XmlParser.GetIntervalReadings(doc, regname).ToList();
                    // The interval starts at the open billing period (the one with no End) when
                    // billing periods exist, and otherwise at the first reading. Duration is the
                    // span from that start to the last reading, in seconds.
                    var start = contract.BillingPeriods != null && contract.BillingPeriods.Count > 0
                        ? contract.BillingPeriods.FirstOrDefault(p => p.End == null).Begin
                        : intervalBlock.IntervalReadings.First().TimePeriod.Start;
                    intervalBlock.Interval = new Interval
                    {
                        Start = start,
                        Duration = (uint)(intervalBlock.IntervalReadings.Last().TimePeriod.Start.ToUniversalTime() - start.ToUniversalTime()).TotalSeconds
                    };

                    mr.IntervalBlocks = new List<IntervalBlock> {intervalBlock};

                    measValues.Add(mr);
                }

                // TAF-7 and TAF-1 need no last OML entry
                if (contract.TafId != TafId.Taf7 && contract.TafId != TafId.Taf1)
                {
                    // The contract is cast so GetLastOmlEntry can read CapturePeriod; the readings
                    // it returns are appended after the current ones.
                    var latestMeterReadings = await GetLastOmlEntry(contract as ContractInfoMibeLor, ct, progressCallback);
                    measValues.AddRange(latestMeterReadings);
                }

                xmlBuilder.MeterReadings = measValues;

                progressCallback(new ProgressInfo(100, "Alle Daten erfolgreich geladen"));
                return (xmlBuilder.GenerateXmlDocument(), null);
            }
            catch (Exception ex)
            {
                logger.ErrorException("GetCurrentRegisterValues failed", ex);
                return (null, HandleException(ex));
            }
        }

        /// <summary>
        /// Nothing is closed here; the HttpClient stays in the field until the next Connect
        /// replaces it.
        /// </summary>
        public Task Disconnect()
        {
            return Task.CompletedTask;
        }

        public Type SmgwImageViewComponent => typeof(GatewayImageMibeLorView);

        /// <summary>
        /// No manufacturer-specific parameter view exists for this adapter.
        /// </summary>
        public Type ManufacturerParametersViewComponent => null;

        #endregion

        #region private methods


        /// <summary>
        /// Common steps to connect a SMGW
        /// </summary>
        /// <param name="ct">cancellation token</param>
        /// <param name="progressCallback">progress callback</param>
        /// <returns></returns>
        private async Task<(ConnectResult result, AdapterError error)> CommonConnect(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            //----------- Firmware-Info -----------
            progressCallback(new ProgressInfo(-1, "Lese Firmware-Version"));

            // The firmware list read here is kept in firmwareVersions; LoadData later fills the
            // firmware components and the "smgw" firmware version from it.
            var (doc, _, _) = await Request("/system?method=update", ct);
            firmwareVersions = XmlParser.GetFirmwareVersions(doc);

            progressCallback(new ProgressInfo(100, "Verbindung aufgebaut"));

            //----------- Returning the connection result -----------
            return (new ConnectResult(serverCertificate, firmwareVersions), null);
        }

        /// <summary>
        /// Loads one contract, preferring the signed EVP and falling back to the unsigned one.
        /// Billing periods are added from the ATL list for every TAF except TAF-7.
        /// </summary>
        private async Task<ContractInfo> GetContractInfo(string evpId, CancellationToken ct)
        {
            XDocument doc;
            ContractInfoMibeLor contract;

            // fall back to the unsigned TAF if the device is missing a TAF with a valid signature
            try
            {
                byte[] contractBytes;
                byte[] signature;
                (doc, contractBytes, signature) = await Request($"/evp/{evpId}?sign=true", ct);
                // The contract end is taken from the TAF status archive start when the EVP has no
                // validity end of its own.
                contract = XmlParser.GetContractInfo(doc);
                var tafStatusArchiveStart = XmlParser.GetTafStatusArchiveStart((await Request($"/evp/{evpId}?method=status", ct)).doc);
                if (contract.End == null && tafStatusArchiveStart != null)
                {
                    logger.Warn("validity-window/to wasn't set");
                    contract.End = tafStatusArchiveStart;
                }

                // The signed profile is base64(content) ':' base64(signature), stored as UTF-8
                // bytes; content {1,2} and signature {3} give "AQI=:Aw==".
                var signedTaf = $"{Convert.ToBase64String(contractBytes)}:{Convert.ToBase64String(signature)}";
                contract.TafProfile = Encoding.UTF8.GetBytes(signedTaf);
            }
            catch
            {
                // Any failure on the signed path ends up here, including a response without
                // Content-Signature: the signature stays null and Convert.ToBase64String throws.
                byte[] contractBytes;
                (doc, contractBytes, _) = await Request($"/evp/{evpId}", ct);
                contract = XmlParser.GetContractInfo(doc);

                // The unsigned profile holds only the base64 of the EVP content, with no ':' part.
                contract.TafProfile = Encoding.UTF8.GetBytes(Convert.ToBase64String(contractBytes));
            }

            if (contract.TafId == TafId.Taf7)
            {
                // no billing period info needed TAF-7
                return contract;
            }

            // parse billing period information from TAF-6 (TL) or TAF-14 (ATL)
            {
                // The billing period unit is read from whichever EVP document was loaded, signed
                // or unsigned.
                var billingPeriodUnit = XmlParser.GetBillingPeriodUnit(doc);
                try
                {
                    var (atlDoc, _, _) = await Request($"/evp/{evpId}?method=query&list=ATL", ct);
                    // DateTime.Now is the reference time given to the parser. Only
                    // DeviceErrorException is caught here; other failures propagate to the caller.
                    contract.BillingPeriods = XmlParser.GetBillingPeriodsFromAtl(atlDoc, contract, billingPeriodUnit, DateTime.Now);
                }
                catch (DeviceErrorException dex)
                {
                    logger.ErrorException("Could not load Billing Periods for the Contract, {0}", dex, dex.Message);

                    // Contract has a running BillingPeriod.
                    if (contract.Begin < DateTime.Now)
                    {
                        contract.BillingPeriods = new List<BillingPeriod> {new BillingPeriod {Begin = contract.Begin}};
                    }
                }
            }

            return contract;
        }


        /// <summary>
        /// Re-reads the unsigned EVP and relabels it as TAF-6, with billing periods from the TL
        /// list. It returns null if the EVP is TAF-7.
        /// </summary>
        private async Task<ContractInfo> GetContractInfoTaf6(string evpId, CancellationToken ct)
        {
            var (doc, _, _) = await Request($"/evp/{evpId}", ct);
            var contract = XmlParser.GetContractInfo(doc);

            if (contract.TafId.Equals(TafId.Taf7))
            {
                return null;
            }

            contract.TafId = TafId.Taf6;

            // parse billing period information from TAF-6
            try
            {
                // count=42 caps the number of TL entries requested. A device error is only logged,
                // leaving BillingPeriods as the contract parser set them.
                var (doc2, _, _) = await Request($"/evp/{evpId}?method=query&list=TL&count=42", ct);
                contract.BillingPeriods = XmlParser.GetBillingPeriodsFromTl(doc2, contract, DateTime.Now);
            }
            catch (DeviceErrorException dex)
            {
                logger.ErrorException("Could not load Billing Periods for the Contract, {0}", dex, dex.Message);
            }

            return contract;
        }

        /// <summary>
        /// Sends one GET to baseUrl + path and returns the parsed XML, the raw decompressed body
        /// and the decoded Content-Signature, if any. Error statuses are mapped to exceptions that
        /// HandleException understands.
        /// </summary>
        private async Task<(XDocument doc, byte[] content, byte[] sig)> Request(string path, CancellationToken ct, bool convertCp1252ToUtf8 = false)
        {
            var url = baseUrl + path;
            logger.Info("Sending request: {0}", url);

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Each request carries a fresh GUID as its Request-ID.
            request.Headers.Add("Request-ID", Guid.NewGuid().ToString());

            HttpResponseMessage response = await client.SendAsync(request, ct);
            logger.Debug("Response from SMGW: {0}, {1}", response.StatusCode, response.ReasonPhrase);

            byte[] sig = null;
            if (response.Headers.TryGetValues("Content-Signature", out var sigValues))
            {
                // Content-Signature is base64; without the header sig stays null, which
                // GetContractInfo's signed path relies on to fall back.
                sig = Convert.FromBase64String(sigValues.FirstOrDefault());
            }

            byte[] content = await response.Content.ReadAsByteArrayAsync();
            // The body is gunzipped before the status check, so error texts are read from gzip as
            // well.
            var unzipped = new GZipStream(new MemoryStream(content), CompressionMode.Decompress);
            var m = new MemoryStream();
            unzipped.CopyTo(m);

            var contentBytes = m.ToArray();
            // This UTF-8 text is only used for matching the error cases below.
            var responseText = Encoding.UTF8.GetString(contentBytes);

            if (!response.IsSuccessStatusCode)
            {
                logger.Trace("Received XML response: {0}", responseText);

                // The checks run in this order: the exact Device-ID error text, 401, 403, then any
                // body containing "timeout". Everything else becomes a DeviceErrorException with
                // status, body and URL.
                if (responseText == "Invalid HTTP-Header 'Device-ID' value")
                {
                    throw new AuthenticationException($"Identifikationsnummer \"{deviceId}\" wurde vom Smart Meter Gateway nicht akzeptiert.");
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The 401 hint depends on which Connect variant set useUserCertificate.
                    throw new AuthenticationException(
                        useUserCertificate
                            ? $"Bitte überprüfen Sie das verwendete Zertifikat oder melden Sie sich mittels Benutzername und Passwort an."
                            : $"Bitte überprüfen Sie den verwendeten Benutzernamen und das Passwort.");
                }

                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new AuthenticationException($"Bitte überprüfen Sie den verwendeten Benutzernamen und das Passwort.");
                }

                if (responseText.Contains("timeout"))
                {
                    throw new Exception($"Das Gerät hat innerhalb der vorgesehenen Zeit nicht reagiert.");
                }

                LogResponseContent(path, responseText);


                // Uses the reason phrase when present, e.g. "NotFound Not Found", otherwise just
                // the status code.
                throw new DeviceErrorException(string.IsNullOrWhiteSpace(response.ReasonPhrase) ? response.StatusCode.ToString() : $"{response.StatusCode} {response.ReasonPhrase}", responseText, url);
            }

            string decodedContent;
            if (convertCp1252ToUtf8)
            {
                // Registering the code pages provider makes Encoding.GetEncoding(1252) available
                // on .NET Core.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                var utf8Bytes = Encoding.Convert(Encoding.GetEncoding(1252), Encoding.UTF8, contentBytes);
                decodedContent = Encoding.UTF8.GetString(utf8Bytes);
                LogResponseContent(path, decodedContent);
                var convertedDoc = XmlParser.Parse(decodedContent);
                logger.Trace("Received XML response: {0}", convertedDoc);
                // Returns the original bytes, not the converted ones, alongside the document
                // parsed from the converted text.
                return (convertedDoc, contentBytes, sig);
            }

            decodedContent = Encoding.UTF8.GetString(contentBytes);
            LogResponseContent(path, decodedContent);
            var doc = XmlParser.Parse(decodedContent);
            logger.Trace("Received XML response: {0}", doc);
            return (doc, contentBytes, sig);
        }

        /// <summary>
        /// Parses up to six numeric OBIS groups; "1-0:1.8.0*255" splits into 1,0,1,8,0,255. Missing
        /// groups stay zero, and empty parts are dropped by RemoveEmptyEntries.
        /// </summary>
        private static byte[] GetObisBytes(string obis)
        {
            var result = new byte[6];
            var parts = obis.Split(new[] { '-', ':', '.', '*' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                result[i] = Convert.ToByte(parts[i]);
            }

            return result;
        }

        private static string GetObisHex(string obis)
        {
            // BitConverter joins bytes with '-', which is removed here, so the example above
            // becomes "0100010800FF".
            return BitConverter.ToString(GetObisBytes(obis)).Replace("-", string.Empty);
        }

        private static Kind GetServiceCategory(ObisMedium medium)
        {
            switch (medium)
            {
                case ObisMedium.Electric:
                    return Kind.electricity;
                case ObisMedium.HeatCostAllocator:
                case ObisMedium.Heat:
                    return Kind.heat;
                case ObisMedium.Gas:
                    return Kind.gas;
                case ObisMedium.WaterCold:
                case ObisMedium.WaterHot:
                    return Kind.water;
                case ObisMedium.Communication:
                    return Kind.communication;
                case ObisMedium.Cooling:
                    return Kind.cooling;
                // Any medium not listed is reported as electricity.
                default:
                    return Kind.electricity;
            }
        }

        private void LogResponseContent(string request, string content)
        {
            // Writes a response to disk only when Trace is enabled and a fixed trace directory
            // already exists; the directory is never created here.
            if (logger.IsTraceEnabled() && Directory.Exists(@"c:\trudi_renvovel_trace"))
            {
                try
                {
                    // The path becomes part of the file name, so "/evp/" gives "_evp_". Write
                    // errors are swallowed so that tracing never breaks a request.
                    request = request.Replace(":", "-").Replace("/", "_").Replace("?", "_");
                    File.WriteAllText($@"c:\trudi_renvovel_trace\{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{request}.xml", content);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Maps an exception to an AdapterError; the order of the checks matters. A direct or inner
        /// OperationCanceledException is rethrown, so cancellation reaches the caller as an
        /// exception rather than as an error value.
        /// </summary>
        private AdapterError HandleException(Exception ex)
        {
            if (ex is OperationCanceledException oce)
            {
                logger.Info("Operation canceled");
                throw oce;
            }

            if (ex is AlertException)
            {
                logger.ErrorException("TLS connection closed", ex);
                return new AdapterError(ErrorType.TlsAlert, "Die TLS-Verbindung wurde vom Smart Meter Gateway beendet.");
            }

            if (ex is SocketException sex)
            {
                logger.ErrorException("Socket error, error={0}, {1}", ex, sex.SocketErrorCode, ex.Message);
                return new AdapterError(ErrorType.EndpointNotAvailable);
            }

            if (ex is TlsConnectFailed tlsex)
            {
                logger.ErrorException("TLS connect failed, error={0}", ex, tlsex.Message);
                return new AdapterError(ErrorType.TlsConnectionError);
            }

            if (ex is HttpRequestException rex)
            {
                logger.ErrorException("HTTP request exception, error={0}, {1}", ex, rex.HResult, rex.Message);
                return new AdapterError(ErrorType.EndpointNotAvailable, rex.Message);
            }

            if (ex is AuthenticationException aex)
            {
                return new AdapterError(ErrorType.ConnectionProblemWithUsernamePassword, aex.Message);
            }

            // Device errors map by their Error value: a missing meter connection and a missing
            // meter become communication-module errors, NotImplemented becomes "no entries", and
            // all others are reported as TlsAlert with the device message.
            if (ex is DeviceErrorException dex)
            {
                switch (dex.Error)
                {
                    case DeviceErrorException.DeviceError.TlsConnectionToMeterNotEstablished:
                        logger.Error("Device error, {0}", dex.Message);
                        return new AdapterError(ErrorType.GatewayCommunicationModuleCommunicationError, dex.Message);
                    case DeviceErrorException.DeviceError.MeterNotExists:
                        return new AdapterError(ErrorType.GatewayCommunicationModuleCommunicationError, "Der Zähler konnte nicht ausgelesen werden.");
                    case DeviceErrorException.DeviceError.NotImplemented:
                        return new AdapterError(ErrorType.NoLoggingEntriesFoundInPeriodOfTime, "Der Zähler konnte nicht ausgelesen werden.");
                    default:
                        logger.Error("Device error, {0}", dex.Message);
                        return new AdapterError(ErrorType.TlsAlert, dex.Message);
                }
            }

            // Catches cancellations wrapped in another exception, which the direct type check at
            // the top would miss.
            if (ex.InnerException is OperationCanceledException)
            {
                logger.Info("Operation canceled");
                throw ex.InnerException;
            }

            // Anything else becomes Unknown, carrying the exception message.
            return new AdapterError(ErrorType.Unknown, ex.Message);
        }

        #endregion

        #region private fields
        /// <summary>
        /// Set by Connect and used by every Request; calls before Connect have no client or base
        /// URL.
        /// </summary>
        private HttpClient client;
        private string deviceId, baseUrl;
        /// <summary>
        /// Filled by the TLS callback during the first request after Connect, and exported into
        /// ConnectResult and the XML certificate lists.
        /// </summary>
        private X509Certificate2 serverCertificate;

        /// <summary>
        /// Only chooses which hint a 401 response produces.
        /// </summary>
        private bool useUserCertificate;

        /// <summary>
        /// Filled by CommonConnect; LoadData reads it for the firmware components and needs an
        /// "smgw" entry.
        /// </summary>
        private IReadOnlyList<FirmwareVersion> firmwareVersions;

        #endregion
    }
}
