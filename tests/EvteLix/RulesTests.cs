/*
 * Pins the EvteLix adapter's parsing rules: dotted and lowercase-hex OBIS codes, the paired status
 * words that reduce to one PTB status, and the XML round trip of its usage point and application
 * information types. The last test checks that the adapter's own serializable readout classes
 * write the same tree as the shared XmlBuilder. It builds one readout twice, once through
 * XmlSerializer over Usagepoints and once through XmlBuilder, and compares the two after
 * Normalized. No test shares state with another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using TRuDI.HanAdapter.EvteLix;
using TRuDI.Models;
using TRuDI.Models.BasicData;
using Basic = TRuDI.Models.BasicData;
using Evte = TRuDI.HanAdapter.EvteLix;
using Xunit;

namespace TRuDI.Tests.EvteLix
{
    public class RulesTests
    {
        /// <summary>
        /// Each group of the dotted code becomes one byte written as two lowercase hex digits, so
        /// the groups 10 and 12 give 0a0c. The second case shows the code is found inside
        /// surrounding text, and the third that a lowercase hex string is read as it stands.
        /// </summary>
        [Theory]
        [InlineData("1-0:1.8.0*255", "0100010800ff")]
        [InlineData("x 7-0:3.0.0*255 y", "0700030000ff")]
        [InlineData("0100020800ff", "0100020800ff")]
        [InlineData("10-12:1.8.0*255", "0a0c010800ff")]
        public void ObisCode_ReadsTheDottedAndTheLowercaseHexForm(string code, string hex)
        {
            var obis = new cObisCode(code);

            Assert.Equal(hex, obis.ToHexString());
            // ToString must give a form the constructor reads back, and Equals must compare by
            // value, or this round trip fails.
            Assert.Equal(obis, new cObisCode(obis.ToString()));
        }

        /// <summary>
        /// Uppercase hex, a dotted code without its star group and an empty string are all refused
        /// with ArgumentException, while ObisId in the models reads uppercase hex.
        /// </summary>
        [Theory]
        [InlineData("0100010800FF")]
        [InlineData("10-0:1.8.0")]
        [InlineData("")]
        public void ObisCode_RefusesOtherForms(string code)
        {
            Assert.Throws<ArgumentException>(() => new cObisCode(code));
        }

        [Fact]
        public void ObisCode_IsUnequalToNullAndToOtherTypes()
        {
            var obis = new cObisCode("1-0:1.8.0*255");

            Assert.False(obis.Equals((object)null));
            Assert.False(obis.Equals((cObisCode)null));
            // A string holding the same hex is still unequal, so Equals only matches another
            // cObisCode.
            Assert.False(obis.Equals("0100010800ff"));
        }

        /// <summary>
        /// A group above 255 does not fit a byte, and it surfaces as OverflowException rather than
        /// the ArgumentException thrown for malformed text.
        /// </summary>
        [Fact]
        public void ObisCode_OverflowingGroupsThrow()
        {
            Assert.Throws<OverflowException>(() => new cObisCode("1-0:256.8.0*255"));
        }

        /// <summary>
        /// The text is two eight-digit hex words joined by a dash, and the expected PTB status is
        /// the more severe of the two. The transparency bit is expected set where the first word is
        /// 1 or 1F, and clear where it is 4 or 0.
        /// </summary>
        [Theory]
        [InlineData("00000000-00000000", (byte)StatusPTB.Ok, false)]
        [InlineData("00000001-00000002", (byte)StatusPTB.Warning, true)]
        [InlineData("00000004-00000002", (byte)StatusPTB.Error, false)]
        [InlineData("00000000-0000000C", (byte)StatusPTB.ErrorRetry, false)]
        [InlineData("0000001F-00000000", (byte)StatusPTB.Fatal, true)]
        public void StatusWordPair_GivesTheMostSevereStatusOfBothWords(string status, byte ptb, bool transparent)
        {
            var pair = cStatusWordCombined.Parse(status);

            Assert.Equal(ptb, pair.GetPtbStatusWord());
            Assert.Equal(transparent, pair.statusWordSMGW.transparencybit);
        }

        /// <summary>
        /// Text without exactly one dash, or with non-hex digits, must throw FormatException.
        /// </summary>
        [Theory]
        [InlineData("00000000")]
        [InlineData("0-0-0")]
        [InlineData("xyz-0")]
        public void StatusWordPair_RefusesOtherText(string status)
        {
            Assert.Throws<FormatException>(() => cStatusWordCombined.Parse(status));
        }

        [Fact]
        public void UsagePointAndApplicationInformation_SerializeAndDeserialize()
        {
            var usagePoint = new UsagePoint { ServiceCategory = new ServiceCategory { kind = "1" }, status = 3 };
            var information = new ApplicationInformation { dataCustodianId = "custodian" };

            var readUsagePoint = UsagePoint.Deserialize(usagePoint.Serialize());
            var readInformation = ApplicationInformation.Deserialize(information.Serialize());

            // status is a byte, so the expected tuple casts 3 to byte for the comparison to match.
            Assert.Equal(("1", (byte)3), (readUsagePoint.ServiceCategory.kind, readUsagePoint.status));
            Assert.Equal("custodian", readInformation.dataCustodianId);
            // Malformed XML makes the out overload return false instead of throwing.
            Assert.False(UsagePoint.Deserialize("<not xml", out _));
        }

        [Fact]
        public void ReadoutDocument_IsTheOneXmlBuilderWrites()
        {
            // One UTC time serves every start and target time in both models, so their written
            // text can be compared.
            var time = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            var usagepoints = new Usagepoints
            {
                UsagePoint = new List<UsagePointExtension>
                {
                    new UsagePointExtension
                    {
                        // The builder below sets no ServiceCategoryKind, so the test expects its
                        // default to come out as kind 0.
                        ServiceCategory = new ServiceCategory { kind = "0" },
                        usagePointId = "DE01",
                        Customer = new Customer { customerId = "c1" },
                        InvoicingParty = new InvoicingParty { invoicingPartyId = "s1" },
                        SMGW = new SMGW { certId = new List<byte> { 1 }, smgwId = "EABC01", FirmwareVersion = "1.0", FirmwareComponent = new List<Evte.FirmwareComponent> { new Evte.FirmwareComponent { name = "smgw", version = "1.0", checksum = "ab" } } },
                        Certificate = new List<Evte.Certificate> { new Evte.Certificate { certId = 1, certType = 3, certContent = new byte[] { 1, 2 } } },
                        tariffName = "TAF7.sm",
                        MeterReading = new List<MeterReadingExtension>
                        {
                            new MeterReadingExtension
                            {
                                // uom 72 stands for Uom.Wh on the builder side, and scaler 0 and
                                // powerOfTenMultiplier 0 for a ReadingType without a Scaler.
                                Meter = new MeterType { meterId = "1EMH01" },
                                meterReadingId = "r1",
                                ReadingType = new ReadingTypeExtension { powerOfTenMultiplier = "0", uom = "72", scaler = 0, obisCode = "0100010800ff", qualifiedLogicalName = "q", measurementPeriod = 900 },
                                IntervalBlock = new List<IntervalBlockExtension>
                                {
                                    new IntervalBlockExtension
                                    {
                                        // Duration 0 matches an Interval with no Duration,
                                        // statusPTB 1 matches StatusPTB.Warning, and statusFNN
                                        // carries what the builder calls StatusVendor.
                                        interval = new DateTimeInterval { duration = 0, start = time },
                                        IntervalReading = { new IntervalReadingExtension { value = 5, timePeriod1 = new DateTimeInterval { duration = 900, start = time }, targetTime = time, statusFNN = "00", statusPTB = 1 } }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            // Each builder value mirrors one above, for example certType 3 for CertType.TLS; the
            // SMGW certId list above holds the id of the single certificate.
            var builder = new XmlBuilder
            {
                UsagePointId = "DE01", CustomerId = "c1", InvoicingPartyId = "s1", SmgwId = "EABC01", FirmwareVersion = "1.0", TariffName = "TAF7.sm",
                FirmwareComponents = { new Basic.FirmwareComponent { Name = "smgw", Version = "1.0", Checksum = "ab" } },
                Certificates = { new Basic.Certificate { CertId = 1, CertType = CertType.TLS, CertContent = new byte[] { 1, 2 } } },
                MeterReadings =
                {
                    new MeterReading
                    {
                        Meters = new List<Meter> { new Meter { MeterId = "1EMH01" } }, MeterReadingId = "r1",
                        ReadingType = new ReadingType { Uom = Uom.Wh, ObisCode = "0100010800ff", QualifiedLogicalName = "q", MeasurementPeriod = 900 },
                        IntervalBlocks =
                        {
                            new IntervalBlock
                            {
                                Interval = new Interval { Start = time },
                                IntervalReadings = new List<IntervalReading> { new IntervalReading { Value = 5, TimePeriod = new Interval { Start = time, Duration = 900 }, TargetTime = time, StatusVendor = "00", StatusPTB = StatusPTB.Warning } }
                            }
                        }
                    }
                }
            };

            var writer = new StringWriter();
            new XmlSerializer(typeof(Usagepoints)).Serialize(writer, usagepoints);
            var serialized = XDocument.Parse(writer.ToString());

            // On failure the message holds both full documents, so the first differing element can
            // be found by reading them.
            Assert.True(XNode.DeepEquals(Normalized(serialized.Root), Normalized(builder.GenerateXmlDocument().Root)),
                serialized + Environment.NewLine + builder.GenerateXmlDocument());
        }

        /// <summary>Without namespace declarations, which the two writers place differently.</summary>
        private static XElement Normalized(XElement element)
        {
            // Recurses through the child elements and keeps only the text of leaves, so text lying
            // beside child elements is dropped. All other attributes are kept.
            return new XElement(element.Name, element.Attributes().Where(a => !a.IsNamespaceDeclaration),
                element.Elements().Any() ? element.Elements().Select(Normalized) : (object)element.Value);
        }
    }
}
