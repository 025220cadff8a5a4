/*
 * Turns the user info XML into one ContractInfo per UsagePoint child of the root, with times read
 * as local times. The customer id comes from the root, so every contract of one document shares
 * it.
 */
namespace TRuDI.HanAdapter.EvteLix.XmlAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using TRuDI.HanAdapter.Interface;

    /// <summary>
    /// The XML interface's user info: one UsagePoint element per contract, in the namespace
    /// http://vde.de/if_3d_con_V0.95.xsd.
    /// </summary>
    public static class cUserInfo
    {
        /// <summary>
        /// Every element name is qualified with this namespace.
        /// </summary>
        private static readonly XNamespace Con = "http://vde.de/if_3d_con_V0.95.xsd";

        /// <summary>The contracts; the usage point's id goes into Description, which the data requests send.</summary>
        public static List<ContractInfo> GenerateContractInfo(string xml)
        {
            // An absent or empty element gives null. Otherwise the offset in the text is applied
            // and the time is shown in the machine's zone: 00:00 with +01:00 becomes 23:00 of the
            // previous day on a UTC machine.
            DateTime? Time(XElement element) => element == null || element.Value.Length == 0 ? (DateTime?)null
                : DateTimeOffset.Parse(element.Value, CultureInfo.InvariantCulture).LocalDateTime;

            var userInfo = XDocument.Parse(xml).Root;
            // The start of the contract and of each billing period must be present, since .Value
            // on a null time throws InvalidOperationException. A missing tafId throws on the int
            // cast. End may stay null.
            return userInfo.Elements(Con + "UsagePoint").Select(u => new ContractInfo
            {
                Description = (string)u.Element(Con + "usagePointId"),
                TafName = (string)u.Element(Con + "tariffName"),
                TafId = (TafId)(int)u.Element(Con + "tafId"),
                MeteringPointId = (string)u.Element(Con + "meteringPointId"),
                ConsumerId = (string)userInfo.Element(Con + "customerId"),
                SupplierId = (string)u.Element(Con + "invoicingPartyId"),
                Begin = Time(u.Element(Con + "start")).Value,
                End = Time(u.Element(Con + "end")),
                Meters = u.Elements(Con + "meterId").Select(m => m.Value).ToList(),
                BillingPeriods = u.Elements(Con + "BillingPeriod")
                    .Select(b => new BillingPeriod { Begin = Time(b.Element(Con + "start")).Value, End = Time(b.Element(Con + "end")) })
                    .ToList(),
            }).ToList();
        }
    }
}
