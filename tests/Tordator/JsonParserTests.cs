/*
 * Checks the Tordator JSON parser on in-memory replies. The cases cover meter readings as an array
 * or a single object, user logs, billing periods, string lists, tariff and system info, and
 * register value containers. They also cover epoch conversion and the rules for register keys,
 * number-and-unit strings and malformed readings. The Json helper wraps literal text in a UTF-8
 * MemoryStream, so each parser reads it as it would a reply body.
 */
using System;
using System.IO;
using System.Text;
using TRuDI.HanAdapter.Tordator;
using Xunit;

namespace TRuDI.Tests.Tordator
{
    public class JsonParserTests
    {
        /// <summary>
        /// Each call gives a fresh stream positioned at the start, so no test depends on another's
        /// reads.
        /// </summary>
        private static Stream Json(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public void GetReadings_ReadsAnArrayReply()
        {
            // Value strings are split at the space into a decimal and a unit. Timestamps ending in
            // Z must equal the given UTC instant, and the second argument sets DerivedValues on
            // every reading, here true.
            var readings = JsonParser.GetReadings(Json(
                "[{\"0100010800ff\":\"12.5 Wh\",\"timestamp_act\":\"2026-01-01T00:00:01Z\",\"timestamp_nom\":\"2026-01-01T00:00:00Z\",\"status\":\"ok\"}," +
                "{\"0100010800ff\":\"13.5 Wh\"}]"), true);

            Assert.Equal(2, readings.Count);
            Assert.Equal(12.5m, readings[0].Values["0100010800ff"].Value);
            Assert.Equal("Wh", readings[0].Values["0100010800ff"].Uom);
            Assert.Equal("ok", readings[0].ReadingStatus);
            Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 1, DateTimeKind.Utc), readings[0].TimestampActual.ToUniversalTime());
            Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), readings[0].TimeStampRaster.ToUniversalTime());
            Assert.All(readings, r => Assert.True(r.DerivedValues));
        }

        [Fact]
        public void GetReadings_ReadsASingleObjectReplyAsOneReading()
        {
            // A top-level object instead of an array becomes a list of one reading, with
            // DerivedValues false as passed.
            var readings = JsonParser.GetReadings(Json("{\"0100020800FF\":\"7 Wh\"}"), false);

            var reading = Assert.Single(readings);
            Assert.Equal(7m, reading.Values["0100020800FF"].Value);
            Assert.False(reading.DerivedValues);
        }

        [Fact]
        public void GetUserLogs_ReadsTheEntries()
        {
            var logs = JsonParser.GetUserLogs(Json(
                "[{\"level\":\"INFO\",\"outcome\":\"SUCCESS\",\"recordnumber\":4,\"repetition\":1,\"text\":\"Login\",\"timestamp\":\"2026-02-01T10:00:00Z\",\"vendor\":\"x\"}]"));

            var log = Assert.Single(logs);
            Assert.Equal(4, log.recordnumber);
            Assert.Equal("Login", log.text);
            Assert.Equal("SUCCESS", log.outcome);
        }

        [Fact]
        public void GetBillingPeriods_KeepsTheRawStrings()
        {
            // Start and end stay as the raw strings; no date parsing happens here.
            var periods = JsonParser.GetBillingPeriods(Json("[{\"start\":\"2026-01-01\",\"end\":\"2026-02-01\"}]"));

            Assert.Equal("2026-01-01", periods[0].start);
            Assert.Equal("2026-02-01", periods[0].end);
        }

        [Fact]
        public void GetList_ReadsTheStrings()
        {
            Assert.Equal(new[] { "a", "b" }, JsonParser.GetList(Json("[\"a\",\"b\"]")));
        }

        [Fact]
        public void GetTariffInfoAndSystemInfo_ReadTheReplies()
        {
            Assert.Equal("T1", JsonParser.GetTariffInfo(Json("{\"id\":\"T1\",\"name\":\"Tarif\"}")).id);
            Assert.Equal("SN1", JsonParser.GetSystemInfo(Json("{\"serialnumber\":\"SN1\"}")).serialnumber);
        }

        [Fact]
        public void RegisterValueContainers_AreReadSingleAndAsList()
        {
            var one = JsonParser.ParseCurrentExtended(Json("{\"meter\":\"m1\",\"values\":{\"0100010800ff\":\"1 Wh\"}}"));
            var list = JsonParser.ParseValueList(Json("[{\"meter\":\"m1\"},{\"meter\":\"m2\"}]"));

            Assert.Equal("1 Wh", one.values["0100010800ff"]);
            Assert.Equal(new[] { "m1", "m2" }, list.ConvertAll(c => c.meter));
        }

        [Fact]
        public void EpochToLocalDateTime_ConvertsSecondsToLocalTime()
        {
            // 86400 seconds after the epoch is 1970-01-02 00:00 UTC. The result carries Kind Local
            // and converts back to that instant.
            var local = JsonParser.EpochToLocalDateTime(86400);

            Assert.Equal(DateTimeKind.Local, local.Kind);
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), local.ToUniversalTime());
        }

        /// <summary>
        /// A key is kept only if it has twelve characters and ends in ff in either case. The
        /// eleven-character key and the one ending in fe are dropped.
        /// </summary>
        [Theory]
        [InlineData("0100010800ff", true)]
        [InlineData("0100010800FF", true)]
        [InlineData("010001080ff", false)]
        [InlineData("0100010800fe", false)]
        public void ParseTordatorMeterReading_TakesOnlyTwelveCharacterKeysEndingInFf(string key, bool taken)
        {
            var reading = JsonParser.ParseTordatorMeterReading("{\"" + key + "\":\"1 Wh\"}");

            Assert.Equal(taken, reading.Values.ContainsKey(key));
        }

        /// <summary>
        /// The comma is read as a group separator, so 1,234.5 gives 1234.5. A bare number, two
        /// spaces before the unit, or a non-numeric number all leave Value 0 and Uom null instead
        /// of failing.
        /// </summary>
        [Theory]
        [InlineData("1,234.5 Wh", 1234.5, "Wh")]
        [InlineData("5", 0, null)]
        [InlineData("5  kWh", 0, null)]
        [InlineData("abc Wh", 0, null)]
        public void ParseTordatorMeterReading_SplitsNumberAndUnit(string text, double value, string uom)
        {
            var parsed = JsonParser.ParseTordatorMeterReading("{\"0100010800ff\":\"" + text + "\"}").Values["0100010800ff"];

            Assert.Equal((decimal)value, parsed.Value);
            Assert.Equal(uom, parsed.Uom);
        }

        /// <summary>
        /// Empty or whitespace text, text that is not JSON, and an unparseable timestamp all give
        /// null rather than an exception.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("   ")]
        [InlineData("not json")]
        [InlineData("{\"timestamp_act\":\"no date\"}")]
        public void ParseTordatorMeterReading_GivesNullForBlankOrMalformedInput(string json)
        {
            Assert.Null(JsonParser.ParseTordatorMeterReading(json));
        }

        [Fact]
        public void GetReadings_LeavesOutAReadingThatDoesNotParse_AndKeepsTheOthers()
        {
            // A null register value and an unparseable timestamp each spoil only their own
            // reading, so only the third reading, with value 2, remains.
            var readings = JsonParser.GetReadings(Json(
                "[{\"0100010800ff\":null},{\"timestamp_nom\":\"no date\"},{\"0100010800ff\":\"2 Wh\"}]"), false);

            Assert.Equal(2m, Assert.Single(readings).Values["0100010800ff"].Value);
        }
    }
}
