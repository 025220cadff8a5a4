// Stand-in for a smart meter gateway (a device), not a gateway: the answers of a Renvavio gateway,
// a JSON service under /api whose readouts are documents; times are Unix-time milliseconds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TRuDI.HanAdapter.Interface;

namespace SmgwStandIn
{
    public class Renvavio
    {
        private readonly GatewayStandIn standIn;

        public Renvavio(GatewayStandIn standIn)
        {
            this.standIn = standIn;
        }

        private DataSet Data => standIn.Data;

        public async Task Handle(HttpContext context)
        {
            if (!standIn.CheckLogin(context))
            {
                return;
            }

            switch (context.Request.Method + " " + context.Request.Path)
            {
                case "GET /api/login":
                    await context.Response.WriteAsJsonAsync(new { gateway = Data.GatewayId });
                    break;
                case "GET /api/firmware":
                    await context.Response.WriteAsJsonAsync(Data.Firmware.Select(f => new { component = f.Component, version = f.Version, hash = f.Hash }));
                    break;
                case "GET /api/contracts":
                    await context.Response.WriteAsJsonAsync(Data.Contracts.SelectMany(Contracts));
                    break;
                case "POST /api/readout":
                    var readout = await JsonNode.ParseAsync(context.Request.Body);
                    var contract = Data.Contract((string)readout["tafName"]);
                    var from = Time((string)readout["from"]);
                    var to = Time((string)readout["to"]);
                    if (readout["billing"] is JsonObject billing)
                    {
                        from = Max(from, Time((string)billing["start"]));
                        to = billing["end"] == null ? to : Min(to, Time((string)billing["end"]));
                    }

                    await Vendors.WriteXml(context, Data.Readout(contract, from, to, (bool)readout["log"], standIn.Certificate.RawData));
                    break;
                case "POST /api/current":
                    var current = await JsonNode.ParseAsync(context.Request.Body);
                    var currentContract = Data.Contract((string)current["tafName"]);
                    var builder = Data.Builder(currentContract, standIn.Certificate.RawData);
                    builder.MeterReadings.Add(Data.Reading(currentContract, new[] { Time((string)current["from"]), DateTime.Now }));
                    await Vendors.WriteXml(context, builder.GenerateXmlDocument());
                    break;
                default:
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    break;
            }
        }

        /// <summary>The contract, and for a TAF-1 also its TAF-6 contract with the day values.</summary>
        private IEnumerable<object> Contracts(ContractData contract)
        {
            var now = DateTime.Now;
            yield return Contract(contract, contract.TafId, DataSet.BillingPeriods(contract, now));
            if (contract.TafId == (int)TafId.Taf1)
            {
                yield return Contract(contract, (int)TafId.Taf6, DataSet.DayPeriods(contract, now));
            }
        }

        private object Contract(ContractData contract, int tafId, List<BillingPeriod> periods)
        {
            return new
            {
                tafName = contract.TafName,
                taf = tafId.ToString(),
                meteringPointId = contract.MeteringPointId,
                description = contract.Description,
                consumerId = Data.ConsumerId,
                supplierId = Data.SupplierId,
                begin = Milliseconds(contract.Begin),
                end = (string)null,
                meters = new[] { contract.Meter },
                billingPeriods = periods.Select(p => new { start = Milliseconds(p.Begin), end = p.End == null ? null : Milliseconds(p.End.Value) }),
            };
        }

        private static string Milliseconds(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds().ToString();

        private static DateTime Time(string milliseconds) => DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(milliseconds)).LocalDateTime;

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

        private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    }
}
