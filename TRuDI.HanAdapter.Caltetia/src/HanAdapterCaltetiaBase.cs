/*
 * Talks to the gateway's HAN service by posting form requests and reading the returned HTML pages
 * through HtmlParser, then turning them into contracts and XML readout documents. CommonConnect
 * must run first: it fills smgwId, firmwareVersions and consumerId, which ReadContract and Builder
 * read later. Each public data call goes through Run, which turns any failure except cancellation
 * into an AdapterError. Request is the single path to the service and throws on an error page or a
 * failed status. Disconnect ends the session and disposes the shared HttpClient, so no call works
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using HtmlAgilityPack;
using IVU.Http;
using TRuDI.HanAdapter.Caltetia.Logging;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;
using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.Caltetia
{
    /// <summary>
    /// What both versions of the HAN service share: each request is a form posted to the service
    /// with an action; the versions differ only in how a request names its session.
    /// </summary>
    public abstract class HanAdapterCaltetiaBase : ICaltetiaHanAdapter
    {
        /// <summary>
        /// Run is the only user of this logger; it writes each swallowed failure to standard error.
        /// </summary>
        private readonly ILog logger = LogProvider.For<HanAdapterCaltetiaBase>();
        /// <summary>
        /// This client is shared by every request and disposed only in Disconnect.
        /// </summary>
        private readonly HttpClient client;
        private readonly string hanServiceUrl;
        /// <summary>
        /// This certificate goes back in the ConnectResult and is embedded as the TLS certificate
        /// in every generated XML document.
        /// </summary>
        private readonly X509Certificate2 serverCertificate;
        /// <summary>
        /// This is the id the user entered; CommonConnect rejects a gateway that reports a
        /// different id.
        /// </summary>
        private readonly string deviceId;
        /// <summary>
        /// These three fields stay null until CommonConnect has read the user info page.
        /// </summary>
        private string smgwId;
        private string consumerId;
        private List<FirmwareVersion> firmwareVersions;

        protected HanAdapterCaltetiaBase(HttpClient client, string hanServiceUrl, X509Certificate2 serverCertificate, string deviceId)
        {
            this.client = client;
            this.hanServiceUrl = hanServiceUrl;
            this.serverCertificate = serverCertificate;
            this.deviceId = deviceId;
        }

        /// <summary>Adds what names the session to a request's form fields.</summary>
        protected abstract void AddSession(List<KeyValuePair<string, string>> fields);

        /// <summary>Reads the user info page: the gateway's id (it must be the given device id), firmware and consumer.</summary>
        public async Task<(ConnectResult, AdapterError)> CommonConnect(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            return await Run("CommonConnect", async () =>
            {
                progressCallback(new ProgressInfo(50, "Lese Firmware-Version"));
                var page = await Request("showUserInfo", ct);
                // The comparison ignores case, so ids that differ only in letter case still count
                // as a match.
                smgwId = HtmlParser.GetValue(page, "deviceid");
                if (!string.Equals(smgwId, deviceId, StringComparison.OrdinalIgnoreCase))
                {
                    // The mismatch comes back as a login failure rather than an exception, so Run
                    // does not log it.
                    return (null, new AdapterError(ErrorType.UserLoginFailed,
                        $"Die angegebene Identifikationsnummer \"{deviceId}\" passt nicht zum Smart Meter Gateway (\"{smgwId}\")."));
                }

                // Each firmware row needs at least three cells: component, version and hash. A
                // shorter row throws, and Run turns that into an AdapterError.
                firmwareVersions = HtmlParser.GetTableRows(page, "firmware")
                    .Select(row => new FirmwareVersion { Component = row[0], Version = row[1], Hash = row[2] })
                    .ToList();
                // The comprofile value is base64. A missing or malformed value makes
                // FromBase64String throw, and the connect fails through Run.
                consumerId = CosemXmlParser.GetConsumerIdFromComProfile(Convert.FromBase64String(HtmlParser.GetValue(page, "comprofile")));
                progressCallback(new ProgressInfo(100, "Verbindung aufgebaut"));
                // The cast to AdapterError lets the tuple match the generic type that Run expects.
                return (new ConnectResult(serverCertificate, firmwareVersions), (AdapterError)null);
            });
        }

        /// <summary>
        /// The contracts; a contract whose periods include day values is followed by its TAF-6
        /// contract holding them.
        /// </summary>
        public async Task<(IReadOnlyList<ContractInfo>, AdapterError)> LoadAvailableContracts(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            return await Run("LoadAvailableContracts", async () =>
            {
                var contracts = new List<ContractInfo>();
                var rows = HtmlParser.GetTableRows(await Request("showContracts", ct), "contracts");
                foreach (var row in rows)
                {
                    // Only non-TAF-6 contracts count toward progress, because the TAF-6 entries
                    // are split off from the same rows. With 4 rows and 2 done, the bar shows
                    // 100*2/4 = 50. An empty table skips the loop, so the division never sees
                    // zero.
                    progressCallback(new ProgressInfo(100 * contracts.Count(c => c.TafId != TafId.Taf6) / rows.Count, $"Lade Vertrag {row[1]}"));
                    // The first cell is the contract index. The same value is sent as idx and
                    // stored as Index for later requests.
                    var page = await Request("showContract", ct, ("idx", row[0]));
                    var contract = ReadContract(page, int.Parse(row[0], CultureInfo.InvariantCulture));
                    var periods = HtmlParser.GetTableRows(page, "billingperiods").Select(ReadBillingPeriod).ToList();
                    // Periods without day values stay on the contract. ToList<BillingPeriod>
                    // widens the element type to match the property.
                    contract.BillingPeriods = periods.Where(p => !p.Taf6).ToList<BillingPeriod>();
                    contracts.Add(contract);

                    if (periods.Any(p => p.Taf6))
                    {
                        // The extra TAF-6 entry is built from the contract just read, then takes
                        // TafId Taf6 and only the day-value periods. It is added right after its
                        // parent.
                        contracts.Add(new ContractInfoCaltetia(contract)
                        {
                            TafId = TafId.Taf6,
                            BillingPeriods = periods.Where(p => p.Taf6).ToList<BillingPeriod>(),
                        });
                    }
                }

                progressCallback(new ProgressInfo(100, "Verträge geladen"));
                return ((IReadOnlyList<ContractInfo>)contracts, (AdapterError)null);
            });
        }

        /// <summary>The readings of the contract for the range, and the log when asked.</summary>
        public async Task<(XDocument, AdapterError)> LoadData(AdapterContext ctx, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            return await Run("LoadData", async () =>
            {
                // The contract must be a ContractInfoCaltetia from LoadAvailableContracts. Any
                // other type throws InvalidCastException, which Run reports as an error.
                var contract = (ContractInfoCaltetia)ctx.Contract;
                progressCallback(new ProgressInfo(0, "Lade Messwerte"));
                var builder = Builder(contract);
                // The taf parameter carries the contract's TafId as a number, so a TAF-6 entry
                // asks for day values under the same idx as its parent.
                var page = await Request("showReadings", ct, ("idx", contract.Index.ToString(CultureInfo.InvariantCulture)),
                    ("taf", ((int)contract.TafId).ToString(CultureInfo.InvariantCulture)), ("from", Iso(ctx.Start)), ("to", Iso(ctx.End)));
                builder.MeterReadings = MeterReadings(contract, HtmlParser.GetTableRows(page, "readings"));

                // The log request carries only the time range, not the contract.
                if (ctx.WithLogdata)
                {
                    progressCallback(new ProgressInfo(50, "Lade Logbuch"));
                    var log = await Request("showLog", ct, ("from", Iso(ctx.Start)), ("to", Iso(ctx.End)));
                    // Log columns are record number, time, level, outcome and text. The level is
                    // matched by name ignoring case. An empty time makes .Value throw, which fails
                    // the whole load.
                    builder.LogList = HtmlParser.GetTableRows(log, "log").Select(row => new LogEntry
                    {
                        RecordNumber = uint.Parse(row[0], CultureInfo.InvariantCulture),
                        LogEvent = new LogEvent
                        {
                            Timestamp = HtmlParser.ParseTime(row[1]).Value,
                            Level = Enum.Parse<Level>(row[2], true),
                            Outcome = (Outcome)byte.Parse(row[3], CultureInfo.InvariantCulture),
                            Text = row[4],
                        }
                    }).ToList();
                }

                progressCallback(new ProgressInfo(100, "Alle Daten erfolgreich geladen"));
                return (builder.GenerateXmlDocument(), (AdapterError)null);
            });
        }

        /// <summary>
        /// Current values come from the contract index alone, with no time range. They are shaped
        /// like LoadData's readings but carry no log.
        /// </summary>
        public async Task<(XDocument, AdapterError)> GetCurrentRegisterValues(ContractInfo contract, CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            return await Run("GetCurrentRegisterValues", async () =>
            {
                var caltetiaContract = (ContractInfoCaltetia)contract;
                progressCallback(new ProgressInfo(0, "Lade aktuelle Registerwerte"));
                var builder = Builder(caltetiaContract);
                var page = await Request("showCurrent", ct, ("idx", caltetiaContract.Index.ToString(CultureInfo.InvariantCulture)));
                builder.MeterReadings = MeterReadings(caltetiaContract, HtmlParser.GetTableRows(page, "readings"));
                progressCallback(new ProgressInfo(100, "Aktuelle Registerwerte geladen"));
                return (builder.GenerateXmlDocument(), (AdapterError)null);
            });
        }

        /// <summary>
        /// Logout does not go through Run, so a failed request throws to the caller. The progress
        /// value -1 is passed on as given.
        /// </summary>
        public async Task Logout(CancellationToken ct, Action<ProgressInfo> progressCallback)
        {
            progressCallback(new ProgressInfo(-1, "Abmeldung vom Smart Meter Gateway"));
            await Request("logout", ct);
        }

        public async Task Disconnect()
        {
            try
            {
                // The finally block disposes the client even when logout throws; that exception
                // still reaches the caller afterwards.
                await Logout(CancellationToken.None, _ => { });
            }
            finally
            {
                client.Dispose();
            }
        }

        private async Task<HtmlDocument> Request(string action, CancellationToken ct, params (string name, string value)[] parameters)
        {
            // Fields go in this order: action first, then the call's parameters, then what
            // AddSession appends to name the session.
            var fields = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("action", action) };
            fields.AddRange(parameters.Select(p => new KeyValuePair<string, string>(p.name, p.value)));
            AddSession(fields);

            var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Post, hanServiceUrl) { Content = new FormUrlEncodedContent(fields) }, ct);
            // The body is parsed before the status is checked, so an error page's message can be
            // used in the exception text.
            var page = HtmlParser.Load(await response.Content.ReadAsStringAsync());
            if (HtmlParser.IsErrorPage(page) || !response.IsSuccessStatusCode)
            {
                // The gateway's own error text is preferred; the HTTP reason phrase is used when
                // the page has no error element.
                throw new Exception($"Fehlermeldung des Smart Meter Gateways: {HtmlParser.GetErrorMessage(page) ?? response.ReasonPhrase}");
            }

            return page;
        }

        /// <summary>
        /// Cancellation passes through unchanged. Every other exception is logged and returned as
        /// ErrorType.Other with its message. The class constraint lets the result be null.
        /// </summary>
        private async Task<(T, AdapterError)> Run<T>(string name, Func<Task<(T, AdapterError)>> job) where T : class
        {
            try
            {
                return await job();
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                logger.ErrorException("{0} failed", e, name);
                return (null, new AdapterError(ErrorType.Other, e.Message));
            }
        }

        /// <summary>
        /// Each field is read by element id. A missing numeric, base64 or begin element throws
        /// through Parse, FromBase64String or .Value. A missing text element just stays null.
        /// </summary>
        private ContractInfoCaltetia ReadContract(HtmlDocument page, int index)
        {
            var tafCmsData = Convert.FromBase64String(HtmlParser.GetValue(page, "tafcms"));
            return new ContractInfoCaltetia
            {
                Index = index,
                TafId = (TafId)int.Parse(HtmlParser.GetValue(page, "taf"), CultureInfo.InvariantCulture),
                TafName = HtmlParser.GetValue(page, "tafname"),
                Tid = HtmlParser.GetValue(page, "tid"),
                MeteringPointId = HtmlParser.GetValue(page, "meteringpoint"),
                Description = HtmlParser.GetValue(page, "description"),
                SupplierId = HtmlParser.GetValue(page, "supplier"),
                ConsumerId = consumerId,
                Begin = HtmlParser.GetTime(page, "begin").Value,
                End = HtmlParser.GetTime(page, "end"),
                Meters = HtmlParser.GetValue(page, "meters").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                BillingPeriodLength = uint.Parse(HtmlParser.GetValue(page, "billingperiod"), CultureInfo.InvariantCulture),
                CapturePeriod = uint.Parse(HtmlParser.GetValue(page, "captureperiod"), CultureInfo.InvariantCulture),
                MaxStorageDays = int.Parse(HtmlParser.GetValue(page, "maxstorage"), CultureInfo.InvariantCulture),
                ProfileId = HtmlParser.GetValue(page, "profile"),
                TafCmsData = tafCmsData,
                LogicalTafName = CosemXmlParser.GetLogicalName(tafCmsData),
            };
        }

        /// <summary>A row: TTID, begin, end (empty while running), running (1/0), day value (1/0).</summary>
        private static BillingPeriodCaltetia ReadBillingPeriod(List<string> row)
        {
            // Begin is required, while end is empty for a running period. InternalEnd then becomes
            // DateTime.MaxValue, so the open period reaches past any date.
            var begin = HtmlParser.ParseTime(row[1]).Value;
            var end = HtmlParser.ParseTime(row[2]);
            return new BillingPeriodCaltetia
            {
                Ttid = row[0],
                Begin = begin,
                End = end,
                InternalBegin = begin,
                InternalEnd = end ?? DateTime.MaxValue,
                Running = row[3] == "1",
                Taf6 = row[4] == "1",
            };
        }

        /// <summary>
        /// This needs CommonConnect to have run first, because firmwareVersions and smgwId come
        /// from it. FirmwareVersion is the first firmware row's version.
        /// </summary>
        private XmlBuilder Builder(ContractInfoCaltetia contract)
        {
            return new XmlBuilder
            {
                UsagePointId = contract.MeteringPointId,
                TariffName = contract.TafName,
                CustomerId = contract.ConsumerId,
                InvoicingPartyId = contract.SupplierId,
                SmgwId = smgwId,
                FirmwareVersion = firmwareVersions.FirstOrDefault()?.Version,
                FirmwareComponents = firmwareVersions.Select(f => new FirmwareComponent { Name = f.Component, Version = f.Version, Checksum = f.Hash }).ToList(),
                Certificates = { new Certificate { CertId = 1, CertType = CertType.TLS, CertContent = serverCertificate.RawData } },
                SignedTafProfile = contract.TafCmsData,
            };
        }

        /// <summary>Rows of OBIS code, time, value, unit, PTB status and gateway status; one meter reading a register.</summary>
        private static List<MeterReading> MeterReadings(ContractInfoCaltetia contract, List<List<string>> rows)
        {
            // Only the first configured meter is used. With no meters, it is null and its place in
            // the ids below is empty.
            var meter = contract.Meters.FirstOrDefault();
            // Rows are grouped by OBIS code, and groups keep the order in which each code first
            // appears. Every group has at least one row, so First below does not throw.
            return rows.GroupBy(row => row[0]).Select(register =>
            {
                var readings = register.Select(row => new IntervalReading
                {
                    TimePeriod = new Interval { Start = HtmlParser.ParseTime(row[1]).Value },
                    CaptureTime = HtmlParser.ParseTime(row[1]).Value,
                    Value = long.Parse(row[2], CultureInfo.InvariantCulture),
                    StatusPTB = (StatusPTB)byte.Parse(row[4], CultureInfo.InvariantCulture),
                    StatusVendor = row[5],
                }).ToList();
                var start = readings.First().TimePeriod.Start;
                return new MeterReading
                {
                    MeterReadingId = $"{register.Key}.{meter}.{contract.MeteringPointId}",
                    Meters = new List<Meter> { new Meter { MeterId = meter } },
                    ReadingType = new ReadingType
                    {
                        ObisCode = register.Key,
                        Uom = (Uom)int.Parse(register.First()[3], CultureInfo.InvariantCulture),
                        QualifiedLogicalName = $"{register.Key}.{meter}.sm",
                        MeasurementPeriod = contract.CapturePeriod,
                    },
                    IntervalBlocks =
                    {
                        new IntervalBlock
                        {
                            // The duration runs from the first to the last reading in page order,
                            // measured in UTC so that a DST shift counts its real length. For
                            // example, 00:00 to 23:45 on a day without a shift gives 85500
                            // seconds.
                            Interval = new Interval { Start = start, Duration = (uint)(readings.Last().TimePeriod.Start.ToUniversalTime() - start.ToUniversalTime()).TotalSeconds },
                            IntervalReadings = readings,
                        }
                    }
                };
            }).ToList();
        }

        /// <summary>The time with its offset; a time of unspecified kind counts as local.</summary>
        private static string Iso(DateTime time) => new DateTimeOffset(time).ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
    }
}
