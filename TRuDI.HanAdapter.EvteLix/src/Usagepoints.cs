/*
 * Defines the readout document as XmlSerializer classes; serializing a Usagepoints instance
 * produces the UsagePoints root. Each property becomes an element named after the property unless
 * an attribute renames it. Lists marked XmlElement are written as repeated elements with no
 * wrapping element, and a null list writes nothing.
 */
namespace TRuDI.HanAdapter.EvteLix
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    // The readout document as XmlSerializer writes it: element names are the property names, in
    // the namespace http://vde.de/AR_2418-6.xsd (the members of the espi base classes in
    // http://naesb.org/espi).

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    [XmlRoot("UsagePoints", Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class Usagepoints
    {
        /// <summary>
        /// Each usage point is written as its own UsagePoint element directly under the root.
        /// </summary>
        [XmlElement]
        public List<UsagePointExtension> UsagePoint { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class UsagePointExtension : UsagePoint
    {
        public string usagePointId { get; set; }
        public Customer Customer { get; set; }
        public InvoicingParty InvoicingParty { get; set; }
        public SMGW SMGW { get; set; }

        /// <summary>
        /// Certificates, log entries and meter readings repeat directly inside the usage point, in
        /// list order.
        /// </summary>
        [XmlElement]
        public List<Certificate> Certificate { get; set; }

        public string tariffName { get; set; }

        [XmlElement]
        public List<LogEntry> LogEntry { get; set; }

        [XmlElement]
        public List<MeterReadingExtension> MeterReading { get; set; }

        public VendorConfig VendorConfig { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class Customer
    {
        public string customerId { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class InvoicingParty
    {
        public string invoicingPartyId { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class SMGW
    {
        /// <summary>
        /// Each byte in this list is written as a separate certId element.
        /// </summary>
        [XmlElement]
        public List<byte> certId { get; set; }

        public string smgwId { get; set; }
        public string FirmwareVersion { get; set; }

        [XmlElement]
        public List<FirmwareComponent> FirmwareComponent { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class FirmwareComponent
    {
        public string name { get; set; }
        public string version { get; set; }
        public string checksum { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class Certificate
    {
        public byte certId { get; set; }

        /// <summary>1 signature, 2 sub-CA, 3 HAN TLS.</summary>
        public byte certType { get; set; }

        /// <summary>
        /// XmlSerializer writes a byte array as base64 text.
        /// </summary>
        public byte[] certContent { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class VendorConfig
    {
        public string tafProfile { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class LogEntry
    {
        public uint recordNumber { get; set; }

        [XmlElement]
        public List<LogEvent> LogEvent { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class LogEvent
    {
        /// <summary>
        /// XmlSerializer writes enum values by member name, so Level appears as text such as
        /// WARNING rather than as a number.
        /// </summary>
        public enum eLevel
        {
            INFO,
            WARNING,
            ERROR,
            FATAL,
            EXTENSION,
        }

        public eLevel Level { get; set; }
        public string text { get; set; }
        public byte outcome { get; set; }
        /// <summary>
        /// DateTime values are written in xs:dateTime form, and the kind of each value decides
        /// whether an offset appears.
        /// </summary>
        public DateTime timestamp { get; set; }
        public string subjectIdentity { get; set; }
        public string userIdentity { get; set; }
        /// <summary>
        /// The event type is a nested Evis element; when it is null, no element is written.
        /// </summary>
        public Evis type { get; set; }
    }

    /// <summary>The vendor's event identification.</summary>
    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class Evis
    {
        public string vendorId { get; set; }
        public uint eventId { get; set; }
        public uint eventSubId { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class MeterReadingExtension
    {
        public MeterType Meter { get; set; }
        public string meterReadingId { get; set; }
        public ReadingTypeExtension ReadingType { get; set; }

        [XmlElement]
        public List<IntervalBlockExtension> IntervalBlock { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class MeterType
    {
        public string meterId { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class ReadingTypeExtension
    {
        public string powerOfTenMultiplier { get; set; }

        /// <summary>The unit code as its number, e.g. 72 for Wh.</summary>
        public string uom { get; set; }

        public short scaler { get; set; }
        public string obisCode { get; set; }
        public string qualifiedLogicalName { get; set; }
        public uint measurementPeriod { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class IntervalBlockExtension
    {
        public DateTimeInterval interval { get; set; }

        /// <summary>
        /// This list starts empty, so readings can be added without first creating it.
        /// </summary>
        [XmlElement]
        public List<IntervalReadingExtension> IntervalReading { get; set; } = new List<IntervalReadingExtension>();
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class IntervalReadingExtension
    {
        public long value { get; set; }

        /// <summary>
        /// The property name differs, but the element is written as timePeriod.
        /// </summary>
        [XmlElement("timePeriod")]
        public DateTimeInterval timePeriod1 { get; set; }

        public DateTime targetTime { get; set; }
        public string signature { get; set; }
        public string statusFNN { get; set; }
        /// <summary>
        /// The PTB status is written as its plain byte value.
        /// </summary>
        public byte statusPTB { get; set; }
    }

    [XmlType(Namespace = "http://vde.de/AR_2418-6.xsd")]
    public class DateTimeInterval
    {
        /// <summary>Seconds.</summary>
        public uint duration { get; set; }

        public DateTime start { get; set; }
    }

    /// <summary>
    /// Wh = 72 matches the number that ReadingTypeExtension.uom carries as a string.
    /// </summary>
    public enum uom
    {
        Wh = 72,
    }
}
