/*
 * Feeds hand-written gateway answers to the MibeLor XmlParser. It checks how billing periods
 * follow from a list of value times, the contract's bounds and the current date, and how log
 * entries, reading types and interval readings are read. It also checks how DeviceErrorException
 * maps an error answer to its enum. The List helper wraps value times in one ATL register, so the
 * period tests differ only in times, contract and date.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.MibeLor;
using TRuDI.Models.BasicData;
using Xunit;

namespace TRuDI.Tests.MibeLor
{
    public class XmlParserTests
    {
        /// <summary>
        /// Every value gets ptb 2, status 00A0 and value 5; only the times vary.
        /// </summary>
        private static XDocument List(params string[] times) => XDocument.Parse(
            "<hgp><list name='ATL'><register name='1-0:1.8.0*255' unit='72'>" +
            string.Concat(times.Select(t => $"<value time='{t}' ptb='2' status='00A0'>5</value>")) + "</register></list></hgp>");

        [Fact]
        public void BillingPeriods_StartOneUnitBeforeTheFirstValueButNotBeforeTheContract_AndEndRunning()
        {
            var contract = new ContractInfo { Begin = new DateTime(2026, 1, 15) };

            // With three monthly values, the first period would begin one month before the first
            // value but is cut to the contract's later begin. Each value ends one period and
            // begins the next, and a fourth period runs open after the last value, giving four.
            var periods = XmlParser.GetBillingPeriodsFromAtl(List("2026-02-01T00:00:00Z", "2026-03-01T00:00:00Z", "2026-04-01T00:00:00Z"), contract, "month", new DateTime(2026, 4, 10));

            Assert.Equal(new DateTime(2026, 1, 15), periods[0].Begin);
            // Value times are UTC while the periods are in local time, hence ToLocalTime.
            Assert.Equal(new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), periods[0].End);
            Assert.Equal(periods[0].End, periods[1].Begin);
            Assert.Equal(4, periods.Count);
            Assert.Null(periods[3].End);
        }

        [Fact]
        public void BillingPeriods_OfAnEndedContract_HaveNoRunningPeriod_AndDayValuesLastADay()
        {
            var contract = new ContractInfo { Begin = new DateTime(2025, 1, 1), End = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToLocalTime() };

            // The contract ends at the last value, so no open period follows, and each day value
            // closes a period one day long.
            var days = XmlParser.GetBillingPeriodsFromTl(List("2026-01-01T00:00:00Z", "2026-01-02T00:00:00Z"), contract, new DateTime(2026, 3, 1));

            Assert.Equal(2, days.Count);
            Assert.All(days, d => Assert.Equal(TimeSpan.FromDays(1), d.End - d.Begin));
        }

        [Fact]
        public void BillingPeriods_WithoutValues_IsOnlyTheRunningOne()
        {
            var contract = new ContractInfo { Begin = new DateTime(2026, 1, 1) };

            // With no values, the contract's begin starts the single open period.
            var period = Assert.Single(XmlParser.GetBillingPeriodsFromAtl(XDocument.Parse("<hgp><list/></hgp>"), contract, "year", new DateTime(2026, 2, 1)));

            Assert.Equal(contract.Begin, period.Begin);
            Assert.Null(period.End);
        }

        [Fact]
        public void GetLogEntries_IsNullWithoutEntries_AndReadsLevelAndOutcome()
        {
            // An empty log gives null, not an empty list.
            Assert.Null(XmlParser.GetLogEntries(XDocument.Parse("<hgp><log/></hgp>")));

            var entry = XmlParser.GetLogEntries(XDocument.Parse("<hgp><log><entry record='9' time='2026-01-01T08:00:00Z' level='WARNING' outcome='2'>t</entry></log></hgp>")).Single();

            Assert.Equal(9u, entry.RecordNumber);
            Assert.Equal(Level.Warning, entry.LogEvent.Level);
            Assert.Equal(Outcome.PostConditionFailed, entry.LogEvent.Outcome);
        }

        [Fact]
        public void Readings_KeepStatusAndOnlyRegistersWithValuesHaveAReadingType()
        {
            var doc = XDocument.Parse("<hgp><list><register name='1-0:2.8.0*255'/><register name='1-0:1.8.0*255' unit='72' scaler='-1'>" +
                                      "<value time='2026-01-01T00:00:00Z' ptb='2' status='00A0' signature='s'>5</value></register></list></hgp>");

            // The register that has no values gets no reading type.
            var type = Assert.Single(XmlParser.GetReadingTypes(doc));
            var reading = Assert.Single(XmlParser.GetIntervalReadings(doc, "1-0:1.8.0*255"));

            Assert.Equal(("1-0:1.8.0*255", (short)-1, Uom.Wh), (type.ObisCode, type.Scaler, type.Uom.Value));
            // ptb 2 reads as Error, unit 72 reads as Wh and scaler -1 keeps its sign; vendor
            // status and signature pass through as text.
            Assert.Equal((5L, StatusPTB.Error, "00A0", "s"), (reading.Value.Value, reading.StatusPTB.Value, reading.StatusVendor, reading.Signature));
        }

        [Theory]
        [InlineData("<hgp><error code='object-not-found'>x</error></hgp>", DeviceErrorException.DeviceError.ObjectNotFound)]
        [InlineData("<hgp><error code='tls-connection-to-meter-not-established'>x</error></hgp>", DeviceErrorException.DeviceError.TlsConnectionToMeterNotEstablished)]
        [InlineData("<hgp><error code='something-else'>x</error></hgp>", DeviceErrorException.DeviceError.Unknown)]
        [InlineData("not xml", DeviceErrorException.DeviceError.Unknown)]
        public void DeviceErrorException_TakesTheErrorFromTheAnswer(string content, DeviceErrorException.DeviceError expected)
        {
            // An unknown code and content that is not XML both give Unknown instead of throwing.
            Assert.Equal(expected, new DeviceErrorException("404", content, "/evp/x").Error);
        }
    }
}
