// Stand-in for a smart meter gateway (a device), not a gateway: the answers of a PrireVik gateway,
// its COSEM objects as XML under /smgw/cosem/, after a login form or with the consumer's
// certificate. Contract n (from 1) is the data set's n-th contract, with its own meter object mn.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;

namespace SmgwStandIn
{
    public class PrireVik
    {
        private const string Consumer = "c1", Gateway = "gw1", ConsumerObject = "cons1";
        private const string FirmwareObject = "28018-0001000200FF", Party = "28406-0000C51400FF";
        private const string Taf1Object = "28200-0000C52001FF", Taf7Object = "28206-0000C52007FF";
        private const string OmlObject = "28403-0000630100FF", DayValueObject = "28403-0000630101FF", LogObject = "28403-0000636203FF";
        private const string MeterObject = "28100-0100600100FF", RegisterObject = "28104-0100010800FF", ProfileObject = "28262-0000C54F01FF";
        private const int PageSize = 500;

        private readonly GatewayStandIn standIn;
        private readonly ConcurrentDictionary<string, bool> sessions = new ConcurrentDictionary<string, bool>();

        public PrireVik(GatewayStandIn standIn)
        {
            this.standIn = standIn;
        }

        private DataSet Data => standIn.Data;

        public async Task Handle(HttpContext context)
        {
            var request = context.Request;
            if (request.Method == "POST" && request.Path == "/login/")
            {
                var form = await request.ReadFormAsync();
                context.Response.Cookies.Append("lang", "de");
                if (form["username"] == Data.User && form["password"] == Data.Password)
                {
                    var session = Guid.NewGuid().ToString("N");
                    sessions[session] = true;
                    context.Response.Cookies.Append("session", session);
                }

                return;
            }

            if (!standIn.HasConsumerCertificate(context) && !sessions.ContainsKey(request.Cookies["session"] ?? string.Empty))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            if (request.Path == "/public/wanSigCertificate.cer")
            {
                await context.Response.WriteAsync(Pem(standIn.Certificate.RawData) + Pem(standIn.IssuerCertificate.RawData));
                return;
            }

            var path = request.Path.Value.StartsWith("/smgw/cosem/") ? request.Path.Value.Substring(12).Trim('/').Split('/') : new string[0];
            var answer = Answer(path, request.Query);
            if (answer == null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                answer = new XElement("error", "object-not-found");
            }

            context.Response.ContentType = "application/xml";
            await context.Response.WriteAsync(answer.ToString(SaveOptions.DisableFormatting));
        }

        private XElement Answer(string[] path, IQueryCollection query)
        {
            string At(int index) => index >= 0 && index < path.Length ? path[index] : null;
            var attribute = At(path.Length - 2) == "attributes" ? At(path.Length - 1) : null;
            var target = string.Join("/", path.Take(attribute == null ? path.Length : path.Length - 2));

            if (target == "mldevs")
            {
                return List(Data.GatewayId + ".sm");
            }

            if (target == "cldevs")
            {
                return List(Consumer);
            }

            if (At(0) != "cldevs" || At(1) != Consumer)
            {
                return null;
            }

            var now = DateTime.Now;
            switch (At(2))
            {
                case "gws" when path.Length == 3:
                    return List(Gateway);
                case "gws" when At(3) == Gateway && At(4) == FirmwareObject:
                    return Firmware(attribute);
                case "consumers" when path.Length == 3:
                    return List(ConsumerObject);
                case "consumers" when At(3) == ConsumerObject && At(4) == Party && attribute == "2":
                    return Value("visible-string", Data.ConsumerId);
                case "consumers" when At(3) == ConsumerObject && At(4) == LogObject:
                    return Log(attribute, query, now);
                case "contracts" when path.Length == 3:
                    return List(Data.Contracts.Select((c, i) => (i + 1).ToString()).ToArray());
                case "contracts" when ContractAt(At(3)) is ContractData contract:
                    return ContractObject(contract, path.Length == 4 ? null : At(4), attribute, query, now);
                case "meters" when path.Length == 3:
                    return List(Data.Contracts.Select((c, i) => "m" + (i + 1)).ToArray());
                case "meters" when At(3)?.StartsWith("m") == true && ContractAt(At(3).Substring(1)) is ContractData meterContract:
                    return Meter(meterContract, path.Length == 4 ? null : At(4), attribute, query, now);
                default:
                    return null;
            }
        }

        private ContractData ContractAt(string number)
        {
            return int.TryParse(number, out var n) && n >= 1 && n <= Data.Contracts.Count ? Data.Contracts[n - 1] : null;
        }

        private XElement Firmware(string attribute)
        {
            switch (attribute)
            {
                case "2":
                    return Value("visible-string", Data.Firmware[0].Version);
                case "3":
                    return Value("visible-string", Data.Firmware[1].Version);
                case "4":
                    return Value("visible-string", $"{Data.Firmware[0].Component}-{Data.Firmware[0].Version}");
                case "5":
                    return new XElement("array", Data.Firmware.Select(f => new XElement("visible-string", $"{f.Component} {f.Version}")));
                case "6":
                    return Value("octet-string", Data.Firmware[0].Hash);
                default:
                    return null;
            }
        }

        private XElement ContractObject(ContractData contract, string cosemObject, string attribute, IQueryCollection query, DateTime now)
        {
            var tafObject = contract.TafId == (int)TafId.Taf7 ? Taf7Object : Taf1Object;
            var number = Data.Contracts.IndexOf(contract) + 1;
            if (cosemObject == null)
            {
                return contract.TafId == (int)TafId.Taf7 ? List(tafObject, Party, OmlObject) : List(tafObject, Party, OmlObject, DayValueObject);
            }

            switch (cosemObject + "/" + attribute)
            {
                case var taf when taf == tafObject + "/8":
                    return Value("visible-string", contract.TafName);
                case var taf when taf == tafObject + "/6":
                    return Value("visible-string", contract.Description);
                case var taf when taf == tafObject + "/5":
                    return new XElement("structure", new XElement("octet-string", tafObject.Split('-')[1]), new XElement("octet-string", HexDate(contract.Begin)));
                case var taf when taf == tafObject + "/4":
                    return new XElement("structure", new XElement("octet-string", tafObject.Split('-')[1]), new XElement("octet-string", "00000000"));
                case var taf when taf == tafObject + "/9":
                    return new XElement("array", new XElement("structure",
                        new XElement("long-unsigned", MeterObject.Split('-')[0]), new XElement("octet-string", MeterObject.Split('-')[1]), new XElement("visible-string", "m" + number)));
                case Party + "/2":
                    return Value("visible-string", Data.SupplierId);
                case OmlObject + "/5":
                    return Value("double-long-unsigned", (int)DataSet.CapturePeriod.TotalSeconds);
                case OmlObject + "/2" when contract.TafId != (int)TafId.Taf7:
                    return DerivedValues(contract, DataSet.BillingPeriods(contract, now).Where(p => p.End != null).Select(p => p.End.Value), query);
                case DayValueObject + "/2" when contract.TafId == (int)TafId.Taf1:
                    return DerivedValues(contract, DataSet.DayPeriods(contract, now).Select(p => p.Begin).Skip(1), query);
                case OmlObject + "/9":
                case OmlObject + "/2":
                    return Profile(contract, attribute, query, now, true);
                default:
                    return null;
            }
        }

        private XElement Meter(ContractData contract, string cosemObject, string attribute, IQueryCollection query, DateTime now)
        {
            var meter = Data.Meter(contract.Meter);
            switch (cosemObject + "/" + attribute)
            {
                case "/":
                    return List(MeterObject, RegisterObject, ProfileObject);
                case MeterObject + "/5":
                    return Value("octet-string", Convert.ToHexString(Encoding.UTF8.GetBytes(meter.Id)));
                case MeterObject + "/7":
                    return Value("visible-string", contract.MeteringPointId);
                case RegisterObject + "/2":
                    return Value("long64-unsigned", Data.Value(contract, now));
                case RegisterObject + "/3":
                    return new XElement("structure", new XElement("integer", 0), new XElement("enum", 30));
                case RegisterObject + "/4":
                    return Value("double-long-unsigned", 0);
                case RegisterObject + "/5":
                    return Value("octet-string", HexDate(DataSet.LastCaptureTime(now)));
                case ProfileObject + "/5":
                    return Value("double-long-unsigned", (int)DataSet.CapturePeriod.TotalSeconds);
                case ProfileObject + "/9":
                case ProfileObject + "/2":
                    return Profile(contract, attribute, query, now, false);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A profile of capture-period values numbered from the contract's begin: attribute 9 the
        /// range of q.fromtime..q.totime, attribute 2 up to a page from q.fromidx; a meter's own
        /// profile or the contract's derived profile.
        /// </summary>
        private XElement Profile(ContractData contract, string attribute, IQueryCollection query, DateTime now, bool derived)
        {
            var period = DataSet.CapturePeriod;
            DateTime TimeOf(long index) => contract.Begin.AddUtcSeconds(index * period.TotalSeconds);
            if (attribute == "9")
            {
                var from = Time(query["q.fromtime"]);
                var to = Time(query["q.totime"]) < now ? Time(query["q.totime"]) : now;
                var first = Math.Max(0, (long)Math.Ceiling((from.ToUniversalTime() - contract.Begin.ToUniversalTime()) / period));
                var last = (long)Math.Floor((to.ToUniversalTime() - contract.Begin.ToUniversalTime()) / period);
                return Range(first, Math.Max(0, last - first + 1));
            }

            var (start, count, delivered) = Page(query);
            var entries = Enumerable.Range(0, delivered).Select(i => start + i).Select(index =>
            {
                var time = TimeOf(index);
                var obis = Data.Meter(contract.Meter).Obis;
                var value = Data.Value(contract, time);
                var signature = new XElement("structure", new XElement("unsigned", 1),
                    new XElement("octet-string", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{obis};{value};{index}")))));
                var scalerUnit = new XElement("structure", new XElement("integer", 0), new XElement("enum", 30));
                return derived
                    ? new XElement("structure", new XElement("double-long-unsigned", index),
                        new XElement("double-long-unsigned", new DateTimeOffset(time).ToUnixTimeSeconds()), new XElement("octet-string", HexDate(time)), new XElement("unsigned", 0),
                        new XElement("octet-string", obis), new XElement("long64-unsigned", value), scalerUnit, new XElement("unsigned", 0),
                        new XElement("octet-string", HexDate(time)), signature)
                    : new XElement("structure", new XElement("double-long-unsigned", index),
                        new XElement("double-long-unsigned", new DateTimeOffset(time).ToUnixTimeSeconds()), new XElement("unsigned", 0), new XElement("octet-string", HexDate(time)),
                        new XElement("octet-string", obis), new XElement("long64-unsigned", value), scalerUnit, new XElement("double-long-unsigned", 0),
                        new XElement("octet-string", HexDate(time)), signature);
            });
            return Array(start, count, delivered, entries);
        }

        /// <summary>Derived register values at the given times, within q.fromtime..q.totime when asked.</summary>
        private XElement DerivedValues(ContractData contract, IEnumerable<DateTime> times, IQueryCollection query)
        {
            if (query.ContainsKey("q.fromtime"))
            {
                var from = Time(query["q.fromtime"]);
                var to = Time(query["q.totime"]);
                times = times.Where(t => t >= from && t <= to);
            }

            var obis = Data.Meter(contract.Meter).Obis;
            var list = times.ToList();
            return new XElement("array", list.Select((time, i) => new XElement("structure",
                new XElement("double-long-unsigned", i + 1),
                new XElement("double-long-unsigned", new DateTimeOffset(time).ToUnixTimeSeconds()),
                new XElement("octet-string", obis),
                new XElement("long64-unsigned", Data.Value(contract, time)),
                new XElement("structure", new XElement("integer", 0), new XElement("enum", 30)),
                new XElement("long-unsigned", 0))));
        }

        /// <summary>The consumer log: attribute 9 the range of record numbers, attribute 2 the entries from q.fromidx.</summary>
        private XElement Log(string attribute, IQueryCollection query, DateTime now)
        {
            if (attribute == "9")
            {
                var inRange = Data.Log(Time(query["q.fromtime"]), Time(query["q.totime"])).ToList();
                return Range(inRange.FirstOrDefault()?.RecordNumber ?? 0, inRange.Count);
            }

            var (start, count, delivered) = Page(query);
            var entries = Data.Log(Data.Contracts.Min(c => c.Begin), now)
                .Where(e => e.RecordNumber >= start && e.RecordNumber < start + delivered)
                .Select(e => new XElement("structure",
                    new XElement("double-long-unsigned", e.RecordNumber),
                    new XElement("double-long-unsigned", new DateTimeOffset(e.LogEvent.Timestamp).ToUnixTimeSeconds()),
                    new XElement("long-unsigned", Data.LogEvents[(int)(e.RecordNumber - 1) % Data.LogEvents.Count].Code)));
            return Array(start, count, delivered, entries);
        }

        private static (long start, int count, int delivered) Page(IQueryCollection query)
        {
            var start = long.Parse(query["q.fromidx"]);
            var count = int.Parse(query["q.count"]);
            return (start, count, Math.Min(count, PageSize));
        }

        private static XElement Range(long first, long count)
        {
            return new XElement("array", new XAttribute("firstmatch", first), new XAttribute("entries-requested", count), new XAttribute("response", "complete"));
        }

        /// <summary>A page: firstmatch names the next entry to ask for, the response is complete when all asked entries came.</summary>
        private static XElement Array(long start, int count, int delivered, IEnumerable<XElement> entries)
        {
            return new XElement("array",
                new XAttribute("firstmatch", start + delivered),
                new XAttribute("entries-requested", count),
                new XAttribute("entries-delivered", delivered),
                new XAttribute("response", delivered == count ? "complete" : "partial"),
                entries);
        }

        private static XElement List(params string[] ids)
        {
            return new XElement("list", ids.Select(id => new XElement("resource", new XAttribute("href", id + "/"))));
        }

        private static XElement Value(string type, object value) => new XElement(type, value);

        /// <summary>A COSEM date-time: year (2 bytes), month, day, weekday unset, hour, minute, second, and zeros (local time).</summary>
        private static string HexDate(DateTime time)
        {
            return $"{time.Year:X4}{time.Month:X2}{time.Day:X2}FF{time.Hour:X2}{time.Minute:X2}{time.Second:X2}00000000";
        }

        private static DateTime Time(string local) => DateTime.SpecifyKind(DateTime.ParseExact(local, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), DateTimeKind.Local);

        private static string Pem(byte[] der) => "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
    }
}
