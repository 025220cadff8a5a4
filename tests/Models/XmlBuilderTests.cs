/*
 * Checks that XmlBuilder writes its model in the readout XML form, that MissingProperties names
 * the required fields left empty, and how ObisId reads and refuses codes. SmallModel builds a
 * complete gas readout with two chained certificates, one log entry and one interval block holding
 * two readings. Each test gets a new model, so MissingProperties can alter it freely. Element
 * names are looked up in the AR namespace, except ServiceCategory and its kind, which sit in ESPI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TRuDI.Models;
using TRuDI.Models.BasicData;
using Xunit;

namespace TRuDI.Tests.Models
{
    public class XmlBuilderTests
    {
        private static readonly XNamespace Ar = "http://vde.de/AR_2418-6.xsd";
        private static readonly XNamespace Espi = "http://naesb.org/espi";

        private static XmlBuilder SmallModel()
        {
            // The start is UTC, so the timestamps below come out with a Z suffix.
            var start = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            // The second certificate chains to the first through ParentCertId, which gives the
            // parentCertId check below something to find.
            return new XmlBuilder
            {
                UsagePointId = "DE01",
                TariffName = "TAF7.sm",
                CustomerId = "c1",
                InvoicingPartyId = "s1",
                SmgwId = "EABC01",
                ServiceCategoryKind = Kind.gas,
                FirmwareVersion = "1.0",
                FirmwareComponents = new List<FirmwareComponent> { new FirmwareComponent { Name = "smgw", Version = "1.0", Checksum = "ab" } },
                Certificates =
                {
                    new Certificate { CertId = 1, CertType = CertType.SubCA, CertContent = new byte[] { 1, 2 } },
                    new Certificate { CertId = 2, ParentCertId = 1, CertType = CertType.SmgwSig, CertContent = new byte[] { 3 } },
                },
                LogList = new List<LogEntry>
                {
                    new LogEntry { RecordNumber = 7, LogEvent = new LogEvent { Level = Level.Error, Text = "x", Outcome = Outcome.PostConditionFailed, Timestamp = start } }
                },
                MeterReadings = new List<MeterReading>
                {
                    new MeterReading
                    {
                        MeterReadingId = "r1",
                        Meters = new List<Meter> { new Meter { MeterId = "7GAS01" } },
                        ReadingType = new ReadingType { ObisCode = "0700030000FF", Uom = Uom.Cubic_metre, Scaler = -3, QualifiedLogicalName = "q", MeasurementPeriod = 3600 },
                        IntervalBlocks =
                        {
                            new IntervalBlock
                            {
                                // The first reading leaves vendor status and signature unset, so
                                // the test can check that an absent value writes no element.
                                Interval = new Interval { Start = start, Duration = 3600 },
                                IntervalReadings = new List<IntervalReading>
                                {
                                    new IntervalReading { Value = 10, TimePeriod = new Interval { Start = start }, StatusPTB = StatusPTB.Ok },
                                    new IntervalReading { Value = 12, TimePeriod = new Interval { Start = start.AddHours(1) }, StatusPTB = StatusPTB.Warning, StatusVendor = "01::0020", Signature = "sig" },
                                }
                            }
                        }
                    }
                }
            };
        }

        [Fact]
        public void GenerateXmlDocument_WritesTheModelInTheReadoutForm()
        {
            var doc = SmallModel().GenerateXmlDocument();

            var usagePoint = doc.Root.Element(Ar + "UsagePoint");
            Assert.Equal(Ar + "UsagePoints", doc.Root.Name);
            // Kind.gas is written as 1.
            Assert.Equal("1", (string)usagePoint.Element(Espi + "ServiceCategory").Element(Espi + "kind"));
            Assert.Equal("DE01", (string)usagePoint.Element(Ar + "usagePointId"));
            Assert.Equal("c1", (string)usagePoint.Element(Ar + "Customer").Element(Ar + "customerId"));
            Assert.Equal("s1", (string)usagePoint.Element(Ar + "InvoicingParty").Element(Ar + "invoicingPartyId"));
            // The SMGW element lists the ids of all certificates in model order.
            Assert.Equal(new[] { "1", "2" }, usagePoint.Element(Ar + "SMGW").Elements(Ar + "certId").Select(e => e.Value));
            Assert.Equal("ab", (string)usagePoint.Element(Ar + "SMGW").Element(Ar + "FirmwareComponent").Element(Ar + "checksum"));

            var certificates = usagePoint.Elements(Ar + "Certificate").ToList();
            // Certificates keep model order, SubCA writes certType 2 and SmgwSig writes 1, and
            // only the child gets parentCertId. Content is Base64, so the bytes 1 and 2 give AQI=.
            Assert.Equal(new[] { "2", "1" }, certificates.Select(c => (string)c.Element(Ar + "certType")));
            Assert.Equal("1", (string)certificates[1].Element(Ar + "parentCertId"));
            Assert.Null(certificates[0].Element(Ar + "parentCertId"));
            Assert.Equal("AQI=", (string)certificates[0].Element(Ar + "certContent"));

            var logEvent = usagePoint.Element(Ar + "LogEntry").Element(Ar + "LogEvent");
            Assert.Equal("7", (string)usagePoint.Element(Ar + "LogEntry").Element(Ar + "recordNumber"));
            // Level is written as uppercase text, and outcome PostConditionFailed as its number 2.
            Assert.Equal("ERROR", (string)logEvent.Element(Ar + "Level"));
            Assert.Equal("2", (string)logEvent.Element(Ar + "outcome"));
            Assert.Equal("2026-03-01T00:00:00Z", (string)logEvent.Element(Ar + "timestamp"));

            var reading = usagePoint.Element(Ar + "MeterReading");
            // Uom.Cubic_metre writes 42, and the scaler keeps its sign.
            Assert.Equal("42", (string)reading.Element(Ar + "ReadingType").Element(Ar + "uom"));
            Assert.Equal("-3", (string)reading.Element(Ar + "ReadingType").Element(Ar + "scaler"));
            Assert.Equal("3600", (string)reading.Element(Ar + "IntervalBlock").Element(Ar + "interval").Element(Ar + "duration"));
            var readings = reading.Descendants(Ar + "IntervalReading").ToList();
            Assert.Equal(new[] { "10", "12" }, readings.Select(r => (string)r.Element(Ar + "value")));
            Assert.Equal("2026-03-01T01:00:00Z", (string)readings[1].Element(Ar + "timePeriod").Element(Ar + "start"));
            // Warning is written as 1, and StatusVendor lands in statusFNN.
            Assert.Equal("1", (string)readings[1].Element(Ar + "statusPTB"));
            Assert.Equal("01::0020", (string)readings[1].Element(Ar + "statusFNN"));
            // An unset signature writes no element, and with no vendor configuration in the model
            // no VendorConfig appears.
            Assert.Null(readings[0].Element(Ar + "signature"));
            Assert.Null(usagePoint.Element(Ar + "VendorConfig"));
        }

        [Fact]
        public void MissingProperties_NamesTheEmptyOnes()
        {
            var builder = SmallModel();
            // A complete model gives an empty string, not null.
            Assert.Equal(string.Empty, builder.MissingProperties());

            // Whitespace counts as missing just like null or an empty list, and the names come
            // comma-separated in the builder's order.
            builder.CustomerId = " ";
            builder.SmgwId = null;
            builder.Certificates.Clear();
            Assert.Equal("CustomerId, SmgwId, Certificates", builder.MissingProperties());
        }

        [Theory]
        [InlineData("1-0:1.8.0*255")]
        [InlineData("0100010800FF")]
        [InlineData("0100010800ff")]
        public void ObisId_ReadsBothFormsAndGivesTheDottedOne(string code)
        {
            // Uppercase and lowercase hex read alike, and ToString always gives the dotted form.
            Assert.Equal("1-0:1.8.0*255", new ObisId(code).ToString());
        }

        /// <summary>
        /// A missing group, a group above 255 and an odd hex length all give FormatException.
        /// </summary>
        [Theory]
        [InlineData("1-0:1.8.0")]
        [InlineData("1-0:1.8.0*256")]
        [InlineData("0100010800F")]
        public void ObisId_RefusesAMalformedCode(string code)
        {
            Assert.Throws<FormatException>(() => new ObisId(code));
        }
    }
}
