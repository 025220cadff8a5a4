// Stand-in for a smart meter gateway (a device), not a gateway: the answers of a Synonix gateway,
// in the XML forms its adapter sends and reads.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using TRuDI.HanAdapter.Interface;

namespace SmgwStandIn
{
    public class Synonix
    {
        private readonly GatewayStandIn standIn;

        public Synonix(GatewayStandIn standIn)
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
                case "GET /login":
                    await Vendors.WriteXml(context, new XDocument(new XElement("ArrayOfFirmwareVersion",
                        Data.Firmware.Select(f => new XElement("FirmwareVersion",
                            new XElement("Component", f.Component), new XElement("Version", f.Version), new XElement("Hash", f.Hash))))));
                    break;
                case "GET /contracts":
                    await Vendors.WriteXml(context, new XDocument(new XElement("ArrayOfXMLContractInfo", Data.Contracts.SelectMany(ContractElements))));
                    break;
                case "POST /data":
                    var ctx = (await Vendors.ReadXml(context)).Root;
                    await Vendors.WriteXml(context, Data.Readout(
                        Data.Contract(ctx.Element("Contract").Element("TafName").Value),
                        Time(ctx.Element("Start")), Time(ctx.Element("End")),
                        (bool)ctx.Element("WithLogdata"),
                        standIn.Certificate.RawData));
                    break;
                case "POST /registers":
                    var contract = Data.Contract((await Vendors.ReadXml(context)).Root.Element("TafName").Value);
                    var builder = Data.Builder(contract, standIn.Certificate.RawData);
                    builder.MeterReadings.Add(Data.Reading(contract, new[] { DateTime.Now }));
                    await Vendors.WriteXml(context, builder.GenerateXmlDocument());
                    break;
                default:
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    break;
            }
        }

        private static DateTime Time(XElement element) => XmlConvert.ToDateTime(element.Value, XmlDateTimeSerializationMode.RoundtripKind);

        /// <summary>The contract, and for a TAF-1 also its TAF-6 contract with the day values.</summary>
        private XElement[] ContractElements(ContractData contract)
        {
            var element = ContractElement(contract, contract.TafId, DataSet.BillingPeriods(contract, DateTime.Now));
            return contract.TafId == (int)TafId.Taf1
                ? new[] { element, ContractElement(contract, (int)TafId.Taf6, DataSet.DayPeriods(contract, DateTime.Now)) }
                : new[] { element };
        }

        private XElement ContractElement(ContractData contract, int tafId, System.Collections.Generic.List<BillingPeriod> periods)
        {
            return new XElement("XMLContractInfo",
                new XElement("MeteringPointId", contract.MeteringPointId),
                new XElement("TafName", contract.TafName),
                new XElement("TafId", tafId),
                new XElement("Description", contract.Description),
                new XElement("ConsumerId", Data.ConsumerId),
                new XElement("SupplierId", Data.SupplierId),
                new XElement("Begin", XmlConvert.ToString(contract.Begin, XmlDateTimeSerializationMode.RoundtripKind)),
                new XElement("Meters", new XElement("string", contract.Meter)),
                new XElement("BillingPeriods", periods.Select(p => new XElement("BillingPeriod",
                    new XElement("Begin", XmlConvert.ToString(p.Begin, XmlDateTimeSerializationMode.RoundtripKind)),
                    p.End == null ? null : new XElement("End", XmlConvert.ToString(p.End.Value, XmlDateTimeSerializationMode.RoundtripKind))))));
        }
    }
}
