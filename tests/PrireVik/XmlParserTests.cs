/*
 * Checks the static helpers of the PrireVik XML parser. They decode hex date strings into local
 * DateTime values, merge status flags into one StatusPTB level, read the paging attributes of an
 * array reply, turn event-log and derived-profile XML into model objects, and map unit codes to
 * Uom values. Each test feeds literal input straight to one helper, so no connection or shared
 * state is involved.
 */
using System;
using System.Xml.Linq;
using TRuDI.HanAdapter.PrireVik;
using TRuDI.HanAdapter.PrireVik.Model;
using TRuDI.Models.BasicData;
using Xunit;

namespace TRuDI.Tests.PrireVik
{
    public class XmlParserTests
    {
        /// <summary>
        /// The hex is read byte by byte as a two-byte year, then month and day, then optional
        /// weekday, hour and minute: 07EA is 2026, 03 is March, 0F is day 15, and 0C1E in the third
        /// case gives 12:30. The short forms leave midnight. Month FD yields October and FE yields
        /// March. Day FE in February 2024 gives the 29th and FD gives the 28th. The last case has
        /// hour 30 and minute 60, which still give midnight and no exception.
        /// </summary>
        [Theory]
        [InlineData("07EA030F", 2026, 3, 15, 0, 0)]
        [InlineData("07EA030FFF", 2026, 3, 15, 0, 0)]
        [InlineData("07EA030FFF0C1E0000000000", 2026, 3, 15, 12, 30)]
        [InlineData("07E802FEFF", 2024, 2, 29, 0, 0)]
        [InlineData("07E802FDFF", 2024, 2, 28, 0, 0)]
        [InlineData("07EAFD01", 2026, 10, 1, 0, 0)]
        [InlineData("07EAFE01", 2026, 3, 1, 0, 0)]
        [InlineData("07EA030FFF1E3CFF", 2026, 3, 15, 0, 0)]
        public void HexToDate_ReadsShortFormsAndSpecialDaysAndMonths(string hex, int year, int month, int day, int hour, int minute)
        {
            Assert.Equal(new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Local), XmlParser.HexToDate(hex));
        }

        /// <summary>
        /// After the hundredths byte come two bytes of signed deviation in minutes: 003C is 60,
        /// FFC4 is -60 as 16-bit two's complement, and 012C is 300. The expected value is 12:00 at
        /// that offset converted to local time.
        /// </summary>
        [Theory]
        [InlineData("07EA030FFF0C000000003C00", 60)]
        [InlineData("07EA030FFF0C000000FFC400", -60)]
        [InlineData("07EA030FFF0C000000012C00", 300)]
        public void HexToDate_AppliesTheDeviationAsMinutesOffset(string hex, int minutes)
        {
            var date = XmlParser.HexToDate(hex);

            Assert.Equal(new DateTimeOffset(2026, 3, 15, 12, 0, 0, TimeSpan.FromMinutes(minutes)).LocalDateTime, date);
        }

        /// <summary>
        /// A date whose year, month and day bytes are all zero means no date, in both the four-byte
        /// and the five-byte form.
        /// </summary>
        [Theory]
        [InlineData("00000000")]
        [InlineData("0000000000")]
        public void HexToDate_GivesNullForNoDate(string hex)
        {
            Assert.Null(XmlParser.HexToDate(hex));
        }

        /// <summary>
        /// Too few bytes, month 13, day 32 or day 30 in February, and a non-hex digit each raise
        /// FormatException rather than returning null.
        /// </summary>
        [Theory]
        [InlineData("07EA")]
        [InlineData("07EA0D01")]
        [InlineData("07EA0220")]
        [InlineData("07EA021E")]
        [InlineData("07EA0G01")]
        public void HexToDate_RefusesABadDate(string hex)
        {
            Assert.Throws<FormatException>(() => XmlParser.HexToDate(hex));
        }

        /// <summary>
        /// Several flags in one value reduce to the most severe: a fatal error outranks a warning
        /// and a temporary error outranks missing data. Zero maps to Ok, and MapStatus over two
        /// enums yields the worse of both mapped results.
        /// </summary>
        [Fact]
        public void StatusMappings_TakeTheMostSevereFlag_AndTheWorseOfBothStatuses()
        {
            Assert.Equal(StatusPTB.Fatal, XmlParser.MapRegisterStatus(OriginalValueListRegisterStatus.Warning | OriginalValueListRegisterStatus.SmgwFatalError));
            Assert.Equal(StatusPTB.ErrorRetry, XmlParser.MapRegisterStatus(OriginalValueListRegisterStatus.MissingData | OriginalValueListRegisterStatus.TemporaryError));
            Assert.Equal(StatusPTB.Warning, XmlParser.MapRegisterStatus(OriginalValueListRegisterStatus.Warning));
            Assert.Equal(StatusPTB.Ok, XmlParser.MapRegisterStatus(0));
            Assert.Equal(StatusPTB.ErrorRetry, XmlParser.MapProfileStatus(ProfileStatus.Gap | ProfileStatus.ClockAdjusted | ProfileStatus.PowerDown));
            Assert.Equal(StatusPTB.Error, XmlParser.MapDerivedRegisterStatus(DerivedRegisterStatus.TemporaryError | DerivedRegisterStatus.Warning));

            Assert.Equal(StatusPTB.Error, XmlParser.MapStatus(OriginalValueListRegisterStatus.TemporaryError, ProfileStatus.PowerDown));
            Assert.Equal(StatusPTB.Fatal, XmlParser.MapStatus(DerivedRegisterStatus.Warning, ProfileStatus.CriticalError));
        }

        /// <summary>
        /// Only the first array element is read. An unparseable firstmatch falls back to 0,
        /// response 'complete' sets Complete, and XML with no array element gives null.
        /// </summary>
        [Fact]
        public void ArrayRequestAttributes_ReadThePagingOfTheFirstArray()
        {
            var page = XmlParser.ParseArrayRequestAttributes("<r><array firstmatch='12' entries-requested='30' entries-delivered='10' response='partial'/><array firstmatch='1'/></r>");
            var complete = XmlParser.ParseArrayRequestAttributes("<array firstmatch='x' response='complete'/>");

            Assert.Equal((12, 30, 10, false), (page.FirstMatch, page.EntriesRequested, page.EntriesDelivered, page.Complete));
            Assert.Equal((0, true), (complete.FirstMatch, complete.Complete));
            Assert.Null(XmlParser.ParseArrayRequestAttributes("<list/>"));
        }

        /// <summary>
        /// Each structure holds a record number, seconds since 1970-01-01 UTC and an event code, so
        /// 86400 seconds is 1970-01-02. Code 4 maps to its own text, outcome and level, while the
        /// unmapped code 999 becomes a PostConditionFailed error whose text contains the code.
        /// </summary>
        [Fact]
        public void EventLogs_TakeTextOutcomeAndLevelFromTheEventCode_AndListUnknownCodesAsErrors()
        {
            var (entries, _) = XmlParser.ParseEventLogs(
                "<array response='complete'><structure><double-long-unsigned>7</double-long-unsigned><double-long-unsigned>86400</double-long-unsigned><long-unsigned>4</long-unsigned></structure>" +
                "<structure><double-long-unsigned>8</double-long-unsigned><double-long-unsigned>86460</double-long-unsigned><long-unsigned>999</long-unsigned></structure></array>");

            Assert.Equal((7u, "Zeitsynchronisation fehlgeschlagen", Outcome.Failure, Level.Warning),
                (entries[0].RecordNumber, entries[0].LogEvent.Text, entries[0].LogEvent.Outcome.Value, entries[0].LogEvent.Level.Value));
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), entries[0].LogEvent.Timestamp.ToUniversalTime());
            Assert.Equal((Outcome.PostConditionFailed, Level.Error), (entries[1].LogEvent.Outcome.Value, entries[1].LogEvent.Level.Value));
            Assert.Contains("999", entries[1].LogEvent.Text);
        }

        /// <summary>
        /// Entries are keyed by the identifier octet string, and this single structure yields
        /// exactly one entry with register value 42.
        /// </summary>
        [Fact]
        public void DerivedProfileBuffer_ReadsAnEntryOfOneMeasurementWithoutSignature()
        {
            var buffer = XmlParser.ParseDerivedProfileBuffer(XDocument.Parse(
                "<array><structure><double-long-unsigned>1</double-long-unsigned><double-long-unsigned>86400</double-long-unsigned><octet-string>07EA030F</octet-string><unsigned>0</unsigned>" +
                "<octet-string>0100010800FF</octet-string><long64-unsigned>42</long64-unsigned><structure><integer>0</integer><enum>30</enum></structure><unsigned>0</unsigned><octet-string>07EA030F</octet-string></structure></array>"));

            Assert.Equal(42L, Assert.Single(buffer["0100010800FF"]).RegisterValue);
        }

        /// <summary>
        /// Unit 30 maps to Wh, both 13 and 14 map to cubic meters, and an unmapped code such as 99
        /// maps to Uom.Empty.
        /// </summary>
        [Theory]
        [InlineData(30, Uom.Wh)]
        [InlineData(13, Uom.Cubic_meter)]
        [InlineData(14, Uom.Cubic_meter)]
        [InlineData(99, Uom.Empty)]
        public void ScalerUnit_MapsTheCosemUnit(int unit, Uom uom)
        {
            Assert.Equal(uom, new ScalerUnit { UnitEnum = unit }.TrudiUom);
        }
    }
}
