// Stand-in for a smart meter gateway (a device), not a gateway: its data set, and the readings
// and log entries computed from it for an asked range.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;
using TRuDI.Models.BasicData;

namespace SmgwStandIn
{
    public class DataSet
    {
        public static readonly TimeSpan CapturePeriod = TimeSpan.FromMinutes(15);

        public string GatewayId { get; set; }
        public List<FirmwareVersion> Firmware { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string CertificatePassword { get; set; }
        public string ConsumerId { get; set; }
        public string SupplierId { get; set; }
        public List<MeterData> Meters { get; set; }
        public List<ContractData> Contracts { get; set; }
        public List<LogEventData> LogEvents { get; set; }

        public static DataSet Load()
        {
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gateway.json"));
            var data = JsonSerializer.Deserialize<DataSet>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } });
            data.Contracts.ForEach(c => c.Begin = DateTime.SpecifyKind(c.Begin, DateTimeKind.Local));
            return data;
        }

        public ContractData Contract(string tafName) => Contracts.First(c => c.TafName == tafName);

        public MeterData Meter(string id) => Meters.First(m => m.Id == id);

        /// <summary>
        /// A TAF-1's monthly billing periods from the contract's begin, the last one still
        /// running; other contracts have none.
        /// </summary>
        public static List<BillingPeriod> BillingPeriods(ContractData contract, DateTime now) => Periods(contract, now, begin => begin.AddMonths(1));

        /// <summary>A TAF-1's day value periods, one a day from the contract's begin up to today; other contracts have none.</summary>
        public static List<BillingPeriod> DayPeriods(ContractData contract, DateTime now) => Periods(contract, now, day => day.AddDays(1));

        private static List<BillingPeriod> Periods(ContractData contract, DateTime now, Func<DateTime, DateTime> next)
        {
            var periods = new List<BillingPeriod>();
            for (var begin = contract.Begin; begin < now && contract.TafId == (int)TafId.Taf1; begin = next(begin))
            {
                periods.Add(new BillingPeriod { Begin = begin, End = next(begin) < now ? next(begin) : (DateTime?)null });
            }

            return periods;
        }

        /// <summary>The register rises by the meter's step every capture period from the contract's begin.</summary>
        public long Value(ContractData contract, DateTime time)
        {
            var meter = Meter(contract.Meter);
            var periods = Math.Max(0, (long)((time.ToUniversalTime() - contract.Begin.ToUniversalTime()) / CapturePeriod));
            return meter.Start + meter.Step * periods;
        }

        /// <summary>The capture times within the range, on the capture period's raster.</summary>
        public static IEnumerable<DateTime> CaptureTimes(DateTime from, DateTime to)
        {
            var ticks = CapturePeriod.Ticks;
            var first = new DateTime((from.ToUniversalTime().Ticks + ticks - 1) / ticks * ticks, DateTimeKind.Utc);
            for (var time = first; time <= to.ToUniversalTime(); time = time.Add(CapturePeriod))
            {
                yield return time.ToLocalTime();
            }
        }

        /// <summary>The log: the data set's events once a day each, at 08:00, 09:00, ...; record numbers count from the first day.</summary>
        public IEnumerable<LogEntry> Log(DateTime from, DateTime to)
        {
            var origin = Contracts.Min(c => c.Begin.Date);
            for (var day = from.Date; day <= to; day = day.AddDays(1))
            {
                for (var i = 0; i < LogEvents.Count; i++)
                {
                    var time = day.AddHours(8 + i);
                    if (time < from || time > to || day < origin)
                    {
                        continue;
                    }

                    yield return new LogEntry
                    {
                        RecordNumber = (uint)((day - origin).Days * LogEvents.Count + i + 1),
                        LogEvent = new LogEvent
                        {
                            Timestamp = time,
                            Text = LogEvents[i].Text,
                            Level = LogEvents[i].Level,
                            Outcome = (Outcome)LogEvents[i].Outcome,
                        }
                    };
                }
            }
        }

        /// <summary>The last capture time at or before now.</summary>
        public static DateTime LastCaptureTime(DateTime now) => CaptureTimes(now - CapturePeriod, now).Last();

        /// <summary>
        /// The times a readout of the range reads the register at: a TAF-7 every capture period up
        /// to now, the others the range's start and end.
        /// </summary>
        public static List<DateTime> ReadoutTimes(ContractData contract, DateTime from, DateTime to, DateTime now)
        {
            return contract.TafId == (int)TafId.Taf7 ? CaptureTimes(from, to < now ? to : now).ToList() : new List<DateTime> { from, to };
        }

        /// <summary>The readout document of a contract for the range, with the log when asked.</summary>
        public XDocument Readout(ContractData contract, DateTime from, DateTime to, bool withLog, byte[] tlsCertificate)
        {
            var builder = Builder(contract, tlsCertificate);
            builder.MeterReadings.Add(Reading(contract, ReadoutTimes(contract, from, to, DateTime.Now)));
            if (withLog)
            {
                builder.LogList = Log(from, to).ToList();
            }

            return builder.GenerateXmlDocument();
        }

        public XmlBuilder Builder(ContractData contract, byte[] tlsCertificate)
        {
            return new XmlBuilder
            {
                UsagePointId = contract.MeteringPointId,
                TariffName = contract.TafName,
                CustomerId = ConsumerId,
                InvoicingPartyId = SupplierId,
                SmgwId = GatewayId,
                ServiceCategoryKind = Kind.electricity,
                FirmwareVersion = Firmware[0].Version,
                FirmwareComponents = Firmware.Select(f => new FirmwareComponent { Name = f.Component, Version = f.Version, Checksum = f.Hash }).ToList(),
                Certificates = { new Certificate { CertId = 1, CertType = CertType.TLS, CertContent = tlsCertificate } },
            };
        }

        public MeterReading Reading(ContractData contract, IReadOnlyList<DateTime> times)
        {
            var meter = Meter(contract.Meter);
            var readings = times.Select(t => new IntervalReading
            {
                Value = Value(contract, t),
                TimePeriod = new Interval { Start = t },
                CaptureTime = t,
                StatusPTB = StatusPTB.Ok,
            }).ToList();

            return new MeterReading
            {
                MeterReadingId = $"{meter.Obis}.{meter.Id}.{contract.MeteringPointId}",
                Meters = new List<Meter> { new Meter { MeterId = meter.Id } },
                ReadingType = new ReadingType
                {
                    ObisCode = meter.Obis,
                    Uom = Uom.Wh,
                    QualifiedLogicalName = $"{meter.Obis}.{meter.Id}.sm",
                    MeasurementPeriod = (uint)CapturePeriod.TotalSeconds,
                },
                IntervalBlocks =
                {
                    new IntervalBlock
                    {
                        Interval = new Interval { Start = times.FirstOrDefault(), Duration = times.Count == 0 ? 0 : (uint)(times[^1] - times[0]).TotalSeconds },
                        IntervalReadings = readings,
                    }
                }
            };
        }
    }

    public class MeterData
    {
        public string Id { get; set; }
        public string Obis { get; set; }
        public long Start { get; set; }
        public long Step { get; set; }
    }

    public class ContractData
    {
        public string TafName { get; set; }
        public int TafId { get; set; }
        public string MeteringPointId { get; set; }
        public string Description { get; set; }
        public string Meter { get; set; }
        public DateTime Begin { get; set; }
    }

    public class LogEventData
    {
        public string Text { get; set; }
        public Level Level { get; set; }
        public byte Outcome { get; set; }
        public int Code { get; set; }
    }
}
