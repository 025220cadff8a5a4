namespace TRuDI.HanAdapter.EvteLix
{
    using System.Xml.Serialization;

    // The espi base classes that UsagePoint and ApplicationInformation derive from or create.

    [XmlType(Namespace = "http://naesb.org/espi")]
    public class IdentifiedObject
    {
    }

    [XmlType(Namespace = "http://naesb.org/espi")]
    public class ServiceCategory
    {
        /// <summary>The eServiceCategoryKind as its number.</summary>
        public string kind { get; set; }
    }

    [XmlType(Namespace = "http://naesb.org/espi")]
    public class ServiceDeliveryPoint
    {
    }

    [XmlType(Namespace = "http://naesb.org/espi")]
    public class SummaryMeasurement
    {
    }

    [XmlType(Namespace = "http://naesb.org/espi")]
    public class AggregateNodes
    {
    }
}
