/*
 * GenerateXmlDocument nests everything under one UsagePoint inside UsagePoints and declares the ar
 * and espi prefixes on the root. It builds its elements through Element and IntervalElement, so a
 * null value or null collection just leaves out its element. MissingProperties is a separate check
 * for the required identifiers and certificates; GenerateXmlDocument doesn't call it and writes
 * whatever is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TRuDI.Models.BasicData;

namespace TRuDI.Models
{
    /// <summary>
    /// Writes the readout document from the model: one usage point with its customer, invoicing
    /// party, gateway, certificates, log entries and meter readings.
    /// </summary>
    public class XmlBuilder
    {
        /// <summary>
        /// Every element uses this namespace except ServiceCategory and kind, which use Espi.
        /// </summary>
        public static readonly XNamespace Ar = "http://vde.de/AR_2418-6.xsd";
        public static readonly XNamespace Espi = "http://naesb.org/espi";

        public string UsagePointId { get; set; }
        public string TariffName { get; set; }
        public string CustomerId { get; set; }
        public string InvoicingPartyId { get; set; }
        public string SmgwId { get; set; }
        public Kind ServiceCategoryKind { get; set; }
        public byte[] SignedTafProfile { get; set; }
        /// <summary>
        /// The lists start empty, so adapters can add to them at once. Setting one to null only
        /// drops its elements from the document.
        /// </summary>
        public List<Certificate> Certificates { get; set; } = new List<Certificate>();
        public List<FirmwareComponent> FirmwareComponents { get; set; } = new List<FirmwareComponent>();
        public string FirmwareVersion { get; set; }
        public List<LogEntry> LogList { get; set; } = new List<LogEntry>();
        public List<MeterReading> MeterReadings { get; set; } = new List<MeterReading>();

        /// <summary>
        /// Names the properties a readout document needs that are empty, comma-separated; an empty
        /// string when none is.
        /// </summary>
        public string MissingProperties()
        {
            var missing = new List<string>();
            // Adds the property name when its value counts as empty. The checks' order sets the
            // result's order: if only TariffName and SmgwId are blank, the result is "TariffName,
            // SmgwId".
            void Check(string name, bool empty)
            {
                if (empty)
                {
                    missing.Add(name);
                }
            }

            Check(nameof(UsagePointId), string.IsNullOrWhiteSpace(UsagePointId));
            Check(nameof(TariffName), string.IsNullOrWhiteSpace(TariffName));
            Check(nameof(CustomerId), string.IsNullOrWhiteSpace(CustomerId));
            Check(nameof(InvoicingPartyId), string.IsNullOrWhiteSpace(InvoicingPartyId));
            Check(nameof(SmgwId), string.IsNullOrWhiteSpace(SmgwId));
            // Certificates is the only list that must not be empty; empty firmware, log or reading
            // lists aren't reported.
            Check(nameof(Certificates), Certificates == null || Certificates.Count == 0);
            return string.Join(", ", missing);
        }

        public XDocument GenerateXmlDocument()
        {
            // Children are written in the order given here, so moving an argument moves its
            // element in the document. Certificates appear twice: their ids inside SMGW, then full
            // Certificate elements after it.
            var usagePoint = new XElement(Ar + "UsagePoint",
                new XElement(Espi + "ServiceCategory", new XElement(Espi + "kind", (int)ServiceCategoryKind)),
                Element("usagePointId", UsagePointId),
                new XElement(Ar + "Customer", Element("customerId", CustomerId)),
                new XElement(Ar + "InvoicingParty", Element("invoicingPartyId", InvoicingPartyId)),
                new XElement(Ar + "SMGW",
                    Certificates?.Select(c => Element("certId", c.CertId)),
                    Element("smgwId", SmgwId),
                    Element("FirmwareVersion", FirmwareVersion),
                    FirmwareComponents?.Select(f => new XElement(Ar + "FirmwareComponent",
                        Element("name", f.Name), Element("version", f.Version), Element("checksum", f.Checksum)))),
                Certificates?.Select(c => new XElement(Ar + "Certificate",
                    Element("certId", c.CertId),
                    Element("certType", (int)c.CertType),
                    Element("parentCertId", c.ParentCertId),
                    Element("certContent", c.CertContent == null ? null : Convert.ToBase64String(c.CertContent)))),
                Element("tariffName", TariffName),
                LogList?.Select(l => new XElement(Ar + "LogEntry",
                    Element("recordNumber", l.RecordNumber),
                    l.LogEvent == null ? null : new XElement(Ar + "LogEvent",
                        Element("Level", l.LogEvent.Level?.ToString().ToUpperInvariant()),
                        Element("text", l.LogEvent.Text),
                        Element("outcome", (byte?)l.LogEvent.Outcome),
                        Element("timestamp", l.LogEvent.Timestamp)))),
                MeterReadings?.Select(MeterReadingElement),
                SignedTafProfile == null ? null : new XElement(Ar + "VendorConfig", Element("tafProfile", Convert.ToBase64String(SignedTafProfile))));

            // The xmlns attributes on the root let every descendant use the ar and espi prefixes
            // instead of repeating namespace declarations.
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(Ar + "UsagePoints",
                    new XAttribute(XNamespace.Xmlns + "ar", Ar.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "espi", Espi.NamespaceName),
                    usagePoint));
        }

        /// <summary>
        /// Writes the meters first, then meterReadingId, the reading type and the blocks. A null
        /// ReadingType, meter list or block list leaves out that part. StatusVendor is written
        /// under the name statusFNN.
        /// </summary>
        private static XElement MeterReadingElement(MeterReading reading)
        {
            var type = reading.ReadingType;
            return new XElement(Ar + "MeterReading",
                reading.Meters?.Select(m => new XElement(Ar + "Meter", Element("meterId", m.MeterId))),
                Element("meterReadingId", reading.MeterReadingId),
                type == null ? null : new XElement(Ar + "ReadingType",
                    Element("powerOfTenMultiplier", (int)type.PowerOfTenMultiplier),
                    Element("uom", (int?)type.Uom),
                    Element("scaler", type.Scaler),
                    Element("obisCode", type.ObisCode),
                    Element("qualifiedLogicalName", type.QualifiedLogicalName),
                    Element("measurementPeriod", type.MeasurementPeriod)),
                reading.IntervalBlocks?.Select(b => new XElement(Ar + "IntervalBlock",
                    IntervalElement("interval", b.Interval),
                    b.IntervalReadings?.Select(r => new XElement(Ar + "IntervalReading",
                        Element("value", r.Value),
                        IntervalElement("timePeriod", r.TimePeriod),
                        Element("targetTime", r.TargetTime),
                        Element("signature", r.Signature),
                        Element("statusFNN", r.StatusVendor),
                        Element("statusPTB", (byte?)r.StatusPTB))))));
        }

        /// <summary>
        /// Gives interval and timePeriod the same shape, with duration before start; a null
        /// interval writes nothing.
        /// </summary>
        private static XElement IntervalElement(string name, Interval interval)
        {
            return interval == null ? null : new XElement(Ar + name, Element("duration", interval.Duration), Element("start", interval.Start));
        }

        /// <summary>
        /// An element in the document's namespace, or nothing for a null value; times are written
        /// as XmlSerializer writes them, with the offset of their kind.
        /// </summary>
        private static XElement Element(string name, object value)
        {
            // Returning null works because XElement ignores null content. A nullable value with no
            // value boxes to null too, so a reading with no Value drops its value element.
            switch (value)
            {
                case null:
                    return null;
                case DateTime time:
                    // RoundtripKind writes a UTC time with "Z", a local time with its offset such
                    // as "+01:00", and an unspecified time with no suffix.
                    return new XElement(Ar + name, XmlConvert.ToString(time, XmlDateTimeSerializationMode.RoundtripKind));
                default:
                    // Other values use XElement's own text conversion. The callers cast enums
                    // first, since an enum passed here would be written by name.
                    return new XElement(Ar + name, value);
            }
        }
    }
}
