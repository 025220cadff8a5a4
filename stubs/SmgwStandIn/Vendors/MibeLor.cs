// Stand-in for a smart meter gateway (a device), not a gateway: the answers of a MibeLor gateway
// under /smgw/hgp, gzip-compressed XML with the root <hgp>.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models;

namespace SmgwStandIn
{
    public class MibeLor
    {
        private const string Prefix = "/smgw/hgp";
        private readonly GatewayStandIn standIn;

        public MibeLor(GatewayStandIn standIn)
        {
            this.standIn = standIn;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        private DataSet Data => standIn.Data;

        public async Task Handle(HttpContext context)
        {
            if (!standIn.CheckLogin(context))
            {
                await Write(context, Encoding.UTF8.GetBytes(string.Empty));
                return;
            }

            if (context.Request.Headers["Device-ID"] != Data.GatewayId)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await Write(context, Encoding.UTF8.GetBytes("Invalid HTTP-Header 'Device-ID' value"));
                return;
            }

            var query = context.Request.Query;
            var path = context.Request.Path.Value.Substring(Prefix.Length);
            var method = (string)query["method"];
            XElement answer;
            if (path == "/system" && method == "update")
            {
                answer = new XElement("smgw", new XAttribute("id", Data.GatewayId + ":0"),
                    new XAttribute("version", Data.Firmware[0].Version), new XAttribute("hash", Data.Firmware[0].Hash),
                    Data.Firmware.Skip(1).Select(f => new XElement("component",
                        new XAttribute("name", f.Component), new XAttribute("version", f.Version), new XAttribute("hash", f.Hash))));
            }
            else if (path == "/evp/")
            {
                answer = new XElement("evp-list", Data.Contracts.Select(c => new XElement("evp", new XAttribute("id", c.TafName))));
            }
            else if (path.StartsWith("/evp/") && Data.Contracts.Any(c => c.TafName == path.Substring(5)))
            {
                answer = Evp(Data.Contract(path.Substring(5)), method, query);
            }
            else if (path == "/sm" && method == "get-cert" && (query["name"] == "cert-wan-sig" || query["name"] == "cert-issuer"))
            {
                var certificate = query["name"] == "cert-wan-sig" ? standIn.Certificate : standIn.IssuerCertificate;
                answer = new XElement("cert", new XAttribute("name", (string)query["name"]), Convert.ToBase64String(certificate.RawData));
            }
            else if (path == "/log/consumer" && method == "read")
            {
                var entries = Data.Log(Time(query["from"]), Time(query["to"])).Reverse().Take(int.Parse(query["count"]));
                var log = new XElement("log", entries.Select(e => new XElement("entry",
                    new XAttribute("record", e.RecordNumber), new XAttribute("time", Time(e.LogEvent.Timestamp)),
                    new XAttribute("level", e.LogEvent.Level.ToString().ToUpperInvariant()), new XAttribute("outcome", (byte)e.LogEvent.Outcome),
                    e.LogEvent.Text)));
                await Write(context, Encoding.GetEncoding(1252).GetBytes(new XElement("hgp", log).ToString()));
                return;
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                answer = new XElement("error", new XAttribute("code", "object-not-found"), "Object not found");
            }

            var content = Encoding.UTF8.GetBytes(new XElement("hgp", answer).ToString());
            if (query["sign"] == "true")
            {
                context.Response.Headers["Content-Signature"] = Convert.ToBase64String(standIn.Sign(content));
            }

            await Write(context, content);
        }

        /// <summary>A TAF profile, its status, or one of its value lists (OML, ATL, TL, current).</summary>
        private XElement Evp(ContractData contract, string method, IQueryCollection query)
        {
            var now = DateTime.Now;
            switch (method)
            {
                case null:
                    return new XElement("evp", new XAttribute("id", contract.TafName), new XAttribute("taf", contract.TafId),
                        new XElement("metering-point", contract.MeteringPointId),
                        new XElement("description", contract.Description),
                        new XElement("consumer", Data.ConsumerId),
                        new XElement("supplier", Data.SupplierId),
                        new XElement("validity-window", new XElement("from", Time(contract.Begin))),
                        new XElement("meter", new XAttribute("id", contract.Meter)),
                        new XElement("capture-period", (int)DataSet.CapturePeriod.TotalSeconds),
                        new XElement("billing-period", new XAttribute("unit", "month")));
                case "status":
                    return new XElement("evp-status", new XAttribute("id", contract.TafName));
                case "current":
                    return List(contract, "current", new[] { now });
                case "query":
                    var from = query.ContainsKey("from") ? Time(query["from"]) : DateTime.MinValue;
                    var to = query.ContainsKey("to") ? Time(query["to"]) : now;
                    IEnumerable<DateTime> times;
                    switch ((string)query["list"])
                    {
                        case "ATL":
                            times = DataSet.BillingPeriods(contract, now).Where(p => p.End != null).Select(p => p.End.Value).Prepend(contract.Begin);
                            break;
                        case "TL":
                            times = DataSet.DayPeriods(contract, now).Select(p => p.Begin);
                            break;
                        default:
                            times = DataSet.CaptureTimes(from > contract.Begin ? from : contract.Begin, to < now ? to : now);
                            break;
                    }

                    var inRange = times.Where(t => t >= from && t <= to).ToList();
                    return List(contract, (string)query["list"], query.ContainsKey("count") ? inRange.TakeLast(int.Parse(query["count"])) : inRange);
                default:
                    return new XElement("error", new XAttribute("code", "not-implemented"), "Not implemented");
            }
        }

        private XElement List(ContractData contract, string name, IEnumerable<DateTime> times)
        {
            var meter = Data.Meter(contract.Meter);
            return new XElement("list", new XAttribute("name", name),
                new XElement("register", new XAttribute("name", new ObisId(meter.Obis).ToString()), new XAttribute("unit", 72), new XAttribute("scaler", 0),
                    times.Select(t => new XElement("value", new XAttribute("time", Time(t)), new XAttribute("ptb", 0), new XAttribute("status", "0000"),
                        Data.Value(contract, t)))));
        }

        private static string Time(DateTime time) => new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz");

        private static DateTime Time(string text) => DateTimeOffset.Parse(text).LocalDateTime;

        private static async Task Write(HttpContext context, byte[] content)
        {
            var zipped = new MemoryStream();
            using (var gzip = new GZipStream(zipped, CompressionLevel.Fastest, true))
            {
                gzip.Write(content);
            }

            context.Response.ContentType = "application/hgp";
            await context.Response.Body.WriteAsync(zipped.ToArray());
        }
    }
}
