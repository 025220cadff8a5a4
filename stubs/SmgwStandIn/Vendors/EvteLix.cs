// Stand-in for a smart meter gateway (a device), not a gateway: the answers of an EvteLix
// gateway under /smgw/m2m, which redirects the consumer to its interface: JSON methods posted to
// /smgw/m2m/<user>/json (--variant json, the default) or XML documents from
// /smgw/m2m/<user>/getdata?request=... (--variant getdata).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using TRuDI.HanAdapter.Interface;
using TRuDI.Models.BasicData;

namespace SmgwStandIn
{
    public class EvteLix
    {
        private const string Base = "/smgw/m2m";
        private static readonly XNamespace Con = "http://vde.de/if_3d_con_V0.95.xsd";
        private readonly GatewayStandIn standIn;
        private readonly string interfaceName;

        public EvteLix(GatewayStandIn standIn)
        {
            this.standIn = standIn;
            interfaceName = standIn.Variant ?? "json";
        }

        private DataSet Data => standIn.Data;

        private string UserId => Data.ConsumerId + ".sm";

        public async Task Handle(HttpContext context)
        {
            if (!standIn.CheckLogin(context))
            {
                return;
            }

            var path = context.Request.Path.Value;
            if (path == Base)
            {
                context.Response.StatusCode = StatusCodes.Status302Found;
                context.Response.Headers.Location = $"{Base}/{UserId}/{interfaceName}";
            }
            else if (path == $"{Base}/{UserId}/json" && interfaceName == "json" && context.Request.Method == "POST")
            {
                var request = await JsonNode.ParseAsync(context.Request.Body);
                var answer = Json(request);
                answer["method"] = (string)request["method"];
                answer["version"] = "1.0";
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(answer.ToJsonString());
            }
            else if (path == $"{Base}/{UserId}/getdata" && interfaceName == "getdata")
            {
                var query = context.Request.Query;
                var document = GetData(query["request"], query);
                if (document == null)
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                await Vendors.WriteXml(context, document);
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
        }

        private JsonObject Json(JsonNode request)
        {
            var now = DateTime.Now;
            switch ((string)request["method"])
            {
                case "smgw-info":
                    return new JsonObject
                    {
                        ["smgw-info"] = new JsonObject
                        {
                            ["smgw-id"] = Data.GatewayId,
                            ["smgw-state"] = "operational",
                            ["smgw-time"] = Utc(now),
                            ["certificates"] = new JsonObject
                            {
                                ["wan"] = new JsonArray(new JsonObject
                                {
                                    ["cert-index"] = "1",
                                    ["sig"] = Convert.ToHexString(standIn.Certificate.RawData),
                                    ["sub-ca"] = Convert.ToHexString(standIn.IssuerCertificate.RawData),
                                }),
                                ["han"] = new JsonObject { ["tls"] = Convert.ToHexString(standIn.Certificate.RawData) },
                            },
                            ["firmware-info"] = new JsonObject { ["component"] = Data.Firmware[0].Component, ["version"] = Data.Firmware[0].Version, ["hash"] = Data.Firmware[0].Hash },
                        }
                    };
                case "user-info":
                    return new JsonObject
                    {
                        ["user-info"] = new JsonObject
                        {
                            ["usage-points"] = new JsonArray(Data.Contracts.Select(c => (JsonNode)new JsonObject
                            {
                                ["usage-point-id"] = c.TafName,
                                ["usage-point-name"] = c.Description,
                                ["taf-number"] = c.TafId.ToString("X"),
                                ["metering-point-id"] = c.MeteringPointId,
                                ["delivery-id"] = Data.SupplierId,
                                ["start-time"] = Utc(c.Begin),
                                ["meter"] = new JsonArray(new JsonObject { ["meter-id"] = c.Meter }),
                                ["billing-Periods"] = new JsonArray(DataSet.BillingPeriods(c, now).Select(p => (JsonNode)new JsonObject
                                {
                                    ["start-time"] = Utc(p.Begin),
                                    ["end-time"] = p.End == null ? null : Utc(p.End.Value),
                                }).ToArray()),
                                ["capture-time"] = "00:00:00",
                                ["taf-state"] = "running",
                                ["on-demand-profile-configured"] = c.TafId == (int)TafId.Taf1,
                            }).ToArray())
                        }
                    };
                case "usage-point-info":
                    var contract = Data.Contract((string)request["usage-point-id"]);
                    JsonNode Database(string name) => new JsonObject
                    {
                        ["database"] = name,
                        ["records"] = 0,
                        ["channels"] = new JsonArray(new JsonObject { ["obis"] = Obis(contract), ["scaler"] = "0", ["unit"] = "30" }),
                    };
                    return new JsonObject
                    {
                        ["usage-point-info"] = new JsonObject
                        {
                            ["usage-point-id"] = contract.TafName,
                            ["usage-point-name"] = contract.Description,
                            ["taf-profile"] = contract.TafName,
                            ["transparency-bit"] = false,
                            ["emts"] = new JsonArray(Data.SupplierId),
                            ["databases"] = new JsonArray(Database("origin"), Database("derived"), Database("daily"), Database("calculated")),
                        }
                    };
                case "readings":
                    return Readings(Data.Contract((string)request["usage-point-id"]), (string)request["database"], request, now);
                case "log":
                    var log = request["fromindex"] != null
                        ? Data.Log(Data.Contracts.Min(c => c.Begin), now).Where(e => e.RecordNumber >= (int)request["fromindex"]).Take((int)request["count"])
                        : Data.Log(Time((string)request["fromtime"]), Time((string)request["totime"]));
                    var entries = log.Select(e => (JsonNode)new JsonObject
                    {
                        ["event-id"] = Data.LogEvents[(int)(e.RecordNumber - 1) % Data.LogEvents.Count].Code,
                        ["event-sub-id"] = 0,
                        ["index"] = e.RecordNumber,
                        ["level"] = e.LogEvent.Level == Level.Info ? 6 : e.LogEvent.Level == Level.Warning ? 4 : 3,
                        ["message"] = e.LogEvent.Text,
                        ["outcome"] = (int)e.LogEvent.Outcome,
                        ["time"] = Utc(e.LogEvent.Timestamp),
                        ["vendor-id"] = "EVTX",
                        ["version"] = "1",
                    }).ToArray();
                    return new JsonObject { ["log"] = new JsonObject { ["entries"] = new JsonArray(entries), ["incomplete"] = false, ["records"] = entries.Length } };
                default:
                    return new JsonObject { ["error"] = "unknown method" };
            }
        }

        /// <summary>
        /// The register values of one database of the contract: origin every capture period,
        /// derived at the billing periods' ends, daily at midnight, calculated now; the last one
        /// only when the last reading is asked.
        /// </summary>
        private JsonObject Readings(ContractData contract, string database, JsonNode request, DateTime now)
        {
            var last = (bool)request["last-reading"];
            var from = last ? contract.Begin : Time((string)request["fromtime"]);
            var to = last ? now : Time((string)request["totime"]);
            IEnumerable<DateTime> times;
            switch (database)
            {
                case "derived":
                    times = DataSet.BillingPeriods(contract, now).Where(p => p.End != null).Select(p => p.End.Value);
                    break;
                case "daily":
                    times = DataSet.DayPeriods(contract, now).Select(p => p.Begin);
                    break;
                case "calculated":
                    times = new[] { DataSet.LastCaptureTime(now) };
                    break;
                default:
                    times = DataSet.CaptureTimes(from, to < now ? to : now);
                    break;
            }

            var inRange = times.Where(t => t >= from && t <= to).ToList();
            var readings = (last ? inRange.TakeLast(1) : inRange).Select(t => (JsonNode)new JsonObject
            {
                ["capture-time"] = Utc(t),
                ["target-time"] = Utc(t),
                ["cosem-status"] = "00000000-00000000",
                ["value"] = Data.Value(contract, t),
            }).ToArray();
            return new JsonObject
            {
                ["readings"] = new JsonObject
                {
                    ["channels"] = new JsonArray(new JsonObject { ["obis"] = Obis(contract), ["readings"] = new JsonArray(readings) }),
                    ["incomplete"] = false,
                    ["records"] = readings.Length,
                }
            };
        }

        private XDocument GetData(string request, IQueryCollection query)
        {
            var now = DateTime.Now;
            switch (request)
            {
                case "smgwinfo":
                    return new XDocument(new XElement(Con + "SmgwInfo", new XAttribute(XNamespace.Xmlns + "con", Con.NamespaceName),
                        new XElement(Con + "smgwId", Data.GatewayId),
                        new XElement(Con + "firmwareVersion",
                            new XElement(Con + "component", Data.Firmware[0].Component), new XElement(Con + "version", Data.Firmware[0].Version), new XElement(Con + "hash", Data.Firmware[0].Hash))));
                case "userinfo":
                    return new XDocument(new XElement(Con + "UserInfo", new XAttribute(XNamespace.Xmlns + "con", Con.NamespaceName),
                        new XElement(Con + "customerId", Data.ConsumerId),
                        Data.Contracts.Select(c => new XElement(Con + "UsagePoint",
                            new XElement(Con + "usagePointId", c.TafName),
                            new XElement(Con + "tariffName", c.TafName),
                            new XElement(Con + "tafId", c.TafId),
                            new XElement(Con + "meteringPointId", c.MeteringPointId),
                            new XElement(Con + "invoicingPartyId", Data.SupplierId),
                            new XElement(Con + "start", Utc(c.Begin)),
                            new XElement(Con + "meterId", c.Meter),
                            DataSet.BillingPeriods(c, now).Select(p => new XElement(Con + "BillingPeriod",
                                new XElement(Con + "start", Utc(p.Begin)), p.End == null ? null : new XElement(Con + "end", Utc(p.End.Value))))))));
                case "data":
                    var contract = Data.Contract(query["usagepoint"]);
                    var from = Time(query["start"]);
                    var to = Time(query["end"]);
                    var builder = Data.Builder(contract, standIn.Certificate.RawData);
                    if (query["readings"] == "true")
                    {
                        builder.MeterReadings.Add(Data.Reading(contract, DataSet.ReadoutTimes(contract, from, to, now)));
                    }

                    if (query["log"] == "true")
                    {
                        builder.LogList = Data.Log(from, to).ToList();
                    }

                    return builder.GenerateXmlDocument();
                case "lastreading":
                    var current = Data.Contract(query["usagepoint"]);
                    var currentBuilder = Data.Builder(current, standIn.Certificate.RawData);
                    currentBuilder.MeterReadings.Add(Data.Reading(current, new[] { DataSet.LastCaptureTime(now) }));
                    return currentBuilder.GenerateXmlDocument();
                default:
                    return null;
            }
        }

        private string Obis(ContractData contract) => Data.Meter(contract.Meter).Obis.ToLowerInvariant();

        private static string Utc(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        private static DateTime Time(string utc) => DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
    }
}
