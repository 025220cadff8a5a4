using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.MibeLor
{
    /// <summary>
    /// Reads the gateway's XML answers (root element &lt;hgp&gt;); times carry their UTC offset and
    /// are returned as local times.
    /// </summary>
    public static class XmlParser
    {
        public static XDocument Parse(string content) => XDocument.Parse(content);

        /// <summary>The ids of the TAF profiles (EVPs) in the answer to /evp/.</summary>
        public static IReadOnlyList<string> GetEvpList(XDocument doc)
        {
            return doc.Root.Element("evp-list").Elements("evp").Select(e => (string)e.Attribute("id")).ToList();
        }

        /// <summary>The gateway's id from /system?method=update, e.g. "EABC0012345678:0".</summary>
        public static string GetSmgwId(XDocument doc) => (string)doc.Root.Element("smgw")?.Attribute("id");

        /// <summary>The gateway's own firmware as the component "smgw", then its other components.</summary>
        public static IReadOnlyList<FirmwareVersion> GetFirmwareVersions(XDocument doc)
        {
            var smgw = doc.Root.Element("smgw");
            return new[] { new FirmwareVersion { Component = "smgw", Version = (string)smgw.Attribute("version"), Hash = (string)smgw.Attribute("hash") } }
                .Concat(smgw.Elements("component").Select(c => new FirmwareVersion
                {
                    Component = (string)c.Attribute("name"),
                    Version = (string)c.Attribute("version"),
                    Hash = (string)c.Attribute("hash"),
                }))
                .ToList();
        }

        /// <summary>The base64 content of the named certificate from /sm?method=get-cert.</summary>
        public static string GetCertificateContent(XDocument doc, string name)
        {
            return doc.Root.Elements("cert").Single(c => (string)c.Attribute("name") == name).Value.Trim();
        }

        public static ContractInfoMibeLor GetContractInfo(XDocument doc)
        {
            var evp = doc.Root.Element("evp");
            var window = evp.Element("validity-window");
            return new ContractInfoMibeLor
            {
                TafName = (string)evp.Attribute("id"),
                TafId = (TafId)(int)evp.Attribute("taf"),
                MeteringPointId = (string)evp.Element("metering-point"),
                Description = (string)evp.Element("description"),
                ConsumerId = (string)evp.Element("consumer"),
                SupplierId = (string)evp.Element("supplier"),
                Begin = Time((string)window.Element("from")).Value,
                End = Time((string)window.Element("to")),
                Meters = evp.Elements("meter").Select(m => (string)m.Attribute("id")).ToList(),
                CapturePeriod = (uint?)evp.Element("capture-period") ?? 0,
            };
        }

        /// <summary>The start of the TAF's archive from ?method=status, or null when the answer has none.</summary>
        public static DateTime? GetTafStatusArchiveStart(XDocument doc) => Time((string)doc.Root.Element("evp-status")?.Element("archive-start"));

        /// <summary>The unit of the contract's billing period: "day", "month" or "year".</summary>
        public static string GetBillingPeriodUnit(XDocument doc) => (string)doc.Root.Element("evp").Element("billing-period")?.Attribute("unit") ?? "month";

        /// <summary>
        /// The billing periods from the accounting list: each value closes a period that began one
        /// unit earlier (not before the contract) or at the value before; after the last value a
        /// period runs while the contract does.
        /// </summary>
        public static List<BillingPeriod> GetBillingPeriodsFromAtl(XDocument doc, ContractInfo contract, string unit, DateTime now)
        {
            var ends = doc.Descendants("value").Select(v => Time((string)v.Attribute("time")).Value).Distinct().OrderBy(t => t).ToList();
            var periods = new List<BillingPeriod>();
            DateTime? previous = null;
            foreach (var end in ends)
            {
                var begin = previous ?? Max(contract.Begin, AddUnits(end, unit, -1));
                if (end > begin)
                {
                    periods.Add(new BillingPeriod { Begin = begin, End = end });
                }

                previous = end;
            }

            var runningBegin = previous ?? contract.Begin;
            if (runningBegin < now && (contract.End == null || runningBegin < contract.End))
            {
                periods.Add(new BillingPeriod { Begin = runningBegin });
            }

            return periods;
        }

        /// <summary>The day value periods from the day value list, the same way with the unit "day".</summary>
        public static List<BillingPeriod> GetBillingPeriodsFromTl(XDocument doc, ContractInfo contract, DateTime now)
        {
            return GetBillingPeriodsFromAtl(doc, contract, "day", now);
        }

        /// <summary>The log entries of /log/consumer, newest first; null when there are none.</summary>
        public static List<LogEntry> GetLogEntries(XDocument doc)
        {
            var entries = doc.Root.Element("log")?.Elements("entry").Select(e => new LogEntry
            {
                RecordNumber = (uint)e.Attribute("record"),
                LogEvent = new LogEvent
                {
                    Timestamp = Time((string)e.Attribute("time")).Value,
                    Level = Enum.TryParse<Level>((string)e.Attribute("level"), true, out var level) ? level : (Level?)null,
                    Outcome = (Outcome?)(int?)e.Attribute("outcome"),
                    Text = e.Value,
                }
            }).ToList();

            return entries == null || entries.Count == 0 ? null : entries;
        }

        /// <summary>The registers of a value list that hold values; names are dotted OBIS codes.</summary>
        public static IEnumerable<ReadingType> GetReadingTypes(XDocument doc)
        {
            return doc.Descendants("register").Where(r => r.Elements("value").Any()).Select(r => new ReadingType
            {
                ObisCode = (string)r.Attribute("name"),
                Uom = (Uom?)(int?)r.Attribute("unit"),
                Scaler = (short?)r.Attribute("scaler") ?? 0,
                PowerOfTenMultiplier = PowerOfTenMultiplier.None,
            });
        }

        public static IEnumerable<IntervalReading> GetIntervalReadings(XDocument doc, string registerName)
        {
            return doc.Descendants("register").Where(r => (string)r.Attribute("name") == registerName).Elements("value").Select(v =>
            {
                var time = Time((string)v.Attribute("time")).Value;
                return new IntervalReading
                {
                    Value = long.Parse(v.Value, CultureInfo.InvariantCulture),
                    TimePeriod = new Interval { Start = time },
                    CaptureTime = time,
                    TargetTime = Time((string)v.Attribute("target")),
                    StatusPTB = (StatusPTB?)(int?)v.Attribute("ptb"),
                    StatusVendor = (string)v.Attribute("status"),
                    Signature = (string)v.Attribute("signature"),
                };
            });
        }

        private static DateTime? Time(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? (DateTime?)null : DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).LocalDateTime;
        }

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

        private static DateTime AddUnits(DateTime time, string unit, int count)
        {
            switch (unit)
            {
                case "day":
                    return time.AddDays(count);
                case "year":
                    return time.AddYears(count);
                default:
                    return time.AddMonths(count);
            }
        }
    }
}
