/*
 * Turns XML responses, whose elements are matched only by local name (array, structure,
 * double-long-unsigned, octet-string and so on), into TRuDI log entries, meter readings and a
 * meter descriptor. Each public entry point parses its string into an XDocument, reads the paging
 * attributes of the first array element, and then pulls rows from the structures under each array.
 * Rows come either as typed ProfileBufferValue records or as parallel string lists that are later
 * joined by index. Readings are then built with HexToDate or EpochToLocalDateTime for times and
 * the Map* methods for StatusPTB and units. All members are static and share no state, so calls
 * may come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.PrireVik.Model;
using TRuDI.Models;
using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.PrireVik
{
    public static class XmlParser
    {
        /// <summary>
        /// Walks every element of the document in document order, including the root, and collects
        /// the value of each attribute with this name. Elements without the attribute are skipped,
        /// so the list can be shorter than the element count.
        /// </summary>
        public static List<string> GetAttributeValues(string xml, string attrName)
        {
            var doc = XDocument.Parse(xml);

            return doc.Descendants().Select(d => d.Attribute(attrName)).Where(arg => arg != null).Select(arg => arg.Value).ToList();
        }

        /// <summary>
        /// Position is 1-based: position 2 returns the second collected value. If fewer values
        /// exist than the position asks for, an empty string is returned instead of throwing.
        /// </summary>
        public static string GetAttributeValue(string xml, string attrName, int position)
        {
            var list = GetAttributeValues(xml, attrName);
            if (list != null && list.Count >= position)
                return list[position - 1];

            return string.Empty;
        }

        /// <summary>
        /// Returns the text value of every element whose local name equals the type, in document
        /// order, so namespace prefixes have no effect. An element's value is the concatenated text
        /// of all of its descendants.
        /// </summary>
        public static List<string> ParseStructure(string xml, string type)
        {
            var doc = XDocument.Parse(xml);

            return doc.Descendants().Where(d => d.Name.LocalName == type).Select(arg => arg.Value).ToList();
        }

        /// <summary>
        /// Builds log entries from three parallel lists taken from the array's structures. The
        /// first double-long-unsigned of a structure is the record number. A double-long-unsigned
        /// directly after another one is the Unix timestamp. Each long-unsigned is the event code.
        /// Empty or null xml gives (null, null), and a document without an array element gives null
        /// attributes.
        /// </summary>
        public static (List<LogEntry> logEvents, ArrayRequestAttributes attrs) ParseEventLogs(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return (null, null);
            var doc = XDocument.Parse(xml);
            var attrs = ParseArrayRequestAttributes(doc);

            var timestamps = GetTimeStamps(doc);
            var longValues = GetLongUnsignedValues(doc);
            var ordinals = GetOrdinals(doc);

            var list = new List<LogEntry>();

            // The loop is driven by the ordinal count and indexes the other two lists with the
            // same i. Every structure must therefore carry exactly one of each field, or the lists
            // fall out of step or run short.
            for (var i = 0; i < ordinals.Count; i++)
            {
                // Convert.ToUInt32 throws on a negative or too large record number.
                var item = new LogEntry {RecordNumber = Convert.ToUInt32(ordinals[i])};
                item.LogEvent = new LogEvent {Timestamp = EpochToLocalDateTime(timestamps[i])};
                var eventCode = Convert.ToInt32(longValues[i]);

                // The table tuple is read as Item1 = text, Item2 = outcome, Item3 = level.
                if (Constants.EventCodes.ContainsKey(eventCode))
                {
                    item.LogEvent.Text = Constants.EventCodes[eventCode].Item1;
                    item.LogEvent.Outcome = Constants.EventCodes[eventCode].Item2;
                    item.LogEvent.Level = Constants.EventCodes[eventCode].Item3;
                }
                else
                {
                    // Codes missing from the table are still reported, with the raw code in the
                    // text. Level Error with PostConditionFailed marks them, so the entry stays
                    // visible and is not dropped.
                    item.LogEvent.Text = "Unknown Event - Event code: " + longValues[i];
                    item.LogEvent.Level = Level.Error;
                    item.LogEvent.Outcome = Outcome.PostConditionFailed;
                }

                list.Add(item);
            }

            return (list, attrs);
        }

        /// <summary>
        /// Reads three children of the first structure element: the last visible-string becomes the
        /// meter id, and the first long-unsigned and first octet-string are joined with a dash into
        /// the OBIS text. For example, area "3" and id "ab" give Obis "3-ab". If any of the three
        /// is empty, the result is null.
        /// </summary>
        public static MeterDto ParseMeterObject(string xml)
        {
            var doc = XDocument.Parse(xml);
            // Each lookup needs a structure element and the named child to exist, because .Value
            // is read straight off the FirstOrDefault/LastOrDefault result.
            var metId = doc.Descendants().FirstOrDefault(d => d.Name.LocalName == "structure").Elements()
                .LastOrDefault(d => d.Name.LocalName == "visible-string").Value;
            var obis_area = doc.Descendants().FirstOrDefault(d => d.Name.LocalName == "structure").Elements()
                .FirstOrDefault(d => d.Name.LocalName == "long-unsigned").Value;
            var obis_id = doc.Descendants().FirstOrDefault(d => d.Name.LocalName == "structure").Elements()
                .FirstOrDefault(d => d.Name.LocalName == "octet-string").Value;

            if (!string.IsNullOrEmpty(metId) &&
                !string.IsNullOrEmpty(obis_area) &&
                !string.IsNullOrEmpty(obis_id))
            {
                return new MeterDto()
                {
                    MeterLocalId = metId,
                    Obis = obis_area + "-" + obis_id
                };
            }
            return null;
        }

        /// <summary>
        /// A value type: assigning it copies every field, which ParseDerivedProfileBuffer uses to
        /// share one header across several measurements. The nullable fields stay null when
        /// HexToDate reports "no date" or when a parser never sets them.
        /// </summary>
        public struct ProfileBufferValue
        {
            public ulong EntryIndex { get; set; }
            public ulong CaptureTimeUtc { get; set; }
            public ProfileStatus ProfileStatus { get; set; }
            public DateTime? TargetCaptureTime { get; set; }
            public string ObisId { get; set; }
            public long RegisterValue { get; set; }
            public ScalerUnit ScalerUnit { get; set; }
            public OriginalValueListRegisterStatus? RegisterStatus { get; set; }
            public DerivedRegisterStatus? DerivedRegisterStatus { get; set; }
            public DateTime? RegisterCaptureTime { get; set; }
            public int SignatureVersion { get; set; }
            public string SignatureData { get; set; }
        }

        /// <summary>
        /// Turns every structure directly under an array into one record by reading its children by
        /// position, not by name. Order without signature: entry index, capture time, profile
        /// status, target time, register value, scaler/unit pair, register status, register capture
        /// time. With signature, an OBIS id follows the target time and a signature structure comes
        /// last.
        /// </summary>
        public static List<ProfileBufferValue> ParseProfileBuffer(XDocument doc)
        {
            var list = new List<ProfileBufferValue>();

            foreach (var structEl in doc.Descendants().Where(d => d.Name.LocalName == "array")
                .Elements().Where(d => d.Name.LocalName == "structure"))
            {
                ProfileBufferValue buffer = new ProfileBufferValue();
                var children = structEl.Elements().ToArray();
                // Only exactly 10 children select the signed layout. Any other count is read with
                // the 8-field layout, so fewer than 8 children make the index run past the array.
                var includeSignature = children.Length == 10;
                var index = 0;
                buffer.EntryIndex = ulong.Parse(children[index++].Value);
                buffer.CaptureTimeUtc = ulong.Parse(children[index++].Value);
                // The parsed number is cut to its low byte before the enum cast: 260 (0x104)
                // becomes 4.
                buffer.ProfileStatus = (ProfileStatus)(byte)uint.Parse(children[index++].Value);
                buffer.TargetCaptureTime = HexToDate(children[index++].Value);
                if (includeSignature)
                {
                    buffer.ObisId = children[index++].Value;
                }
                buffer.RegisterValue = long.Parse(children[index++].Value);
                // The scaler/unit field is itself a structure: first child is the signed scaler,
                // second the unit code later fed to MapUnitEnum.
                var unitScaler = children[index++].Elements().ToArray();
                buffer.ScalerUnit = new ScalerUnit();
                buffer.ScalerUnit.Scaler = short.Parse(unitScaler[0].Value);
                buffer.ScalerUnit.UnitEnum = int.Parse(unitScaler[1].Value);
                buffer.RegisterStatus = (OriginalValueListRegisterStatus)uint.Parse(children[index++].Value);
                buffer.RegisterCaptureTime = HexToDate(children[index++].Value);
                if (includeSignature)
                {
                    // No increment here because the signature is the last field. Its first child
                    // is the version and its second the signature data.
                    var signature = children[index].Elements().ToArray();
                    buffer.SignatureVersion = int.Parse(signature[0].Value);
                    buffer.SignatureData = signature[1].Value;
                }

                list.Add(buffer);
            }

            return list;
        }

        /// <summary>
        /// Handles rows that carry several measurements each. A 4-field header (entry index,
        /// capture time, target time, profile status) is followed by repeated measurement groups.
        /// Each group holds OBIS id, value, scaler/unit, derived status and capture time, plus a
        /// signature when present. Results are grouped by OBIS id, and each list keeps document
        /// order.
        /// </summary>
        public static Dictionary<string, List<ProfileBufferValue>> ParseDerivedProfileBuffer(XDocument doc)
        {
           Dictionary<string, List<ProfileBufferValue>> profilesMeasurements = new Dictionary<string, List<ProfileBufferValue>>();
            foreach (var structEl in doc.Descendants().Where(d => d.Name.LocalName == "array")
                .Elements().Where(d => d.Name.LocalName == "structure"))
            {
                ProfileBufferValue profileBasicBuffer = new ProfileBufferValue();
                var children = structEl.Elements().ToArray();
                // children[9] is the sixth field of the first measurement group. That field is the
                // signature structure only when signatures are present; a structure of fewer than
                // 10 children holds one measurement without signature.
                var includeSignature = children.Length > 9 && children[9].Name.LocalName == "structure";
                // Example: 22 children with signatures give (22 - 4) / 6 = 3 groups. 14 children
                // without give (14 - 4) / 5 = 2. Integer division ignores a trailing partial
                // group.
                var measurementCount = (children.Length - 4) / (includeSignature ? 6 : 5);
                var index = 0;
                // The header order puts target time before profile status, the reverse of the
                // layout in ParseProfileBuffer.
                profileBasicBuffer.EntryIndex = ulong.Parse(children[index++].Value);
                profileBasicBuffer.CaptureTimeUtc = ulong.Parse(children[index++].Value);
                profileBasicBuffer.TargetCaptureTime = HexToDate(children[index++].Value);
                profileBasicBuffer.ProfileStatus = (ProfileStatus)(byte)uint.Parse(children[index++].Value);

                for (int i = 0; i < measurementCount; i++)
                {
                    // Because ProfileBufferValue is a struct, this copies the header. Each group
                    // fills its own copy and later groups do not overwrite earlier ones.
                    ProfileBufferValue buffer = profileBasicBuffer;
                    buffer.ObisId = children[index++].Value;
                    buffer.RegisterValue = long.Parse(children[index++].Value);
                    var unitScaler = children[index++].Elements().ToArray();
                    // A fresh ScalerUnit per group keeps the copies from sharing one unit object.
                    buffer.ScalerUnit = new ScalerUnit();
                    buffer.ScalerUnit.Scaler = short.Parse(unitScaler[0].Value);
                    buffer.ScalerUnit.UnitEnum = int.Parse(unitScaler[1].Value);
                    buffer.DerivedRegisterStatus = (DerivedRegisterStatus)(byte)uint.Parse(children[index++].Value);
                    buffer.RegisterCaptureTime = HexToDate(children[index++].Value);
                    if (includeSignature)
                    {
                        var signature = children[index++].Elements().ToArray();
                        buffer.SignatureVersion = int.Parse(signature[0].Value);
                        buffer.SignatureData = signature[1].Value;
                    }

                    // The first group seen for an OBIS id creates its list. Later rows append, so
                    // each list holds that id's measurements across all rows.
                    if (!profilesMeasurements.TryGetValue(buffer.ObisId, out var list))
                    {
                        profilesMeasurements.Add(buffer.ObisId, new List<ProfileBufferValue>(){buffer});
                    }
                    else
                    {
                        list.Add(buffer);
                    }
                }
            }

            return profilesMeasurements;
        }

        /// <summary>
        /// Picks every double-long-unsigned whose immediately preceding sibling is also a
        /// double-long-unsigned. In the rows read here, that is the second field, right after the
        /// leading record number.
        /// </summary>
        private static List<string> GetTimeStamps(XDocument doc)
        {
            return doc.Descendants().Where(d => d.Name.LocalName == "array").Elements()
                .Where(d => d.Name.LocalName == "structure").Elements().Where(d =>
                    d.Name.LocalName == "double-long-unsigned" && d.ElementsBeforeSelf().Count() > 0 &&
                    d.ElementsBeforeSelf().Last().Name.LocalName == "double-long-unsigned")
                .Select(arg => arg.Value).ToList();
        }

        /// <summary>
        /// Picks each octet-string whose next sibling is a 64-bit or 32-bit unsigned value, i.e. an
        /// OBIS id directly followed by its reading. The list repeats the ids once per row, which
        /// ParseDerivedMeterReadings relies on.
        /// </summary>
        private static List<string> GetObisCodes(XDocument doc)
        {
            return doc.Descendants().Where(d => d.Name.LocalName == "array").Elements()
                .Where(d => d.Name.LocalName == "structure").Elements().Where(d =>
                    d.Name.LocalName == "octet-string" && d.ElementsAfterSelf().Count() > 0 &&
                    (d.ElementsAfterSelf().FirstOrDefault().Name.LocalName == "long64-unsigned" ||
                     d.ElementsAfterSelf().FirstOrDefault().Name.LocalName == "double-long-unsigned"))
                .Select(arg => arg.Value).ToList();
        }

        /// <summary>
        /// Returns every long-unsigned child of every row in document order, regardless of position
        /// within the row.
        /// </summary>
        private static List<string> GetLongUnsignedValues(XDocument doc)
        {
            return doc.Descendants().Where(d => d.Name.LocalName == "array").Elements()
                .Where(d => d.Name.LocalName == "structure").Elements().Where(d => d.Name.LocalName == "long-unsigned")
                .Select(arg => arg.Value).ToList();
        }

        private static List<Tuple<OriginalValueListRegisterStatus, ProfileStatus>> GetRegisterStatus(XDocument doc)
        {
            return doc.Descendants().Where(d => d.Name.LocalName == "array").Elements()
                .Select(e => new Tuple<OriginalValueListRegisterStatus, ProfileStatus>(
                    (OriginalValueListRegisterStatus)(uint)Convert.ToInt64(e.Elements().Skip(6).FirstOrDefault()?.Value),
                    (ProfileStatus)(byte)Convert.ToInt64(e.Elements().Skip(2).FirstOrDefault()?.Value)))
                .ToList();
        }

        /// <summary>
        /// Maps both status words separately and keeps whichever mapped StatusPTB has the larger
        /// underlying byte value.
        /// </summary>
        public static TRuDI.Models.BasicData.StatusPTB MapStatus(
            OriginalValueListRegisterStatus registerStatus,
            ProfileStatus profileStatus)
        {
            var rsPtb = MapRegisterStatus(registerStatus);
            var psPtb = MapProfileStatus(profileStatus);
            return (TRuDI.Models.BasicData.StatusPTB)Math.Max((byte)rsPtb, (byte)psPtb);
        }

        public static TRuDI.Models.BasicData.StatusPTB MapStatus(
            DerivedRegisterStatus registerStatus,
            ProfileStatus profileStatus)
        {
            var rsPtb = MapDerivedRegisterStatus(registerStatus);
            var psPtb = MapProfileStatus(profileStatus);
            return (TRuDI.Models.BasicData.StatusPTB)Math.Max((byte)rsPtb, (byte)psPtb);
        }

        /// <summary>
        /// Flags are tested in a fixed order and the first hit returns. A status with both Warning
        /// and TemporaryError yields Error, because TemporaryError is checked before Warning. No
        /// listed flag gives Ok.
        /// </summary>
        public static TRuDI.Models.BasicData.StatusPTB MapRegisterStatus(OriginalValueListRegisterStatus status)
        {
            if (status.HasFlag(OriginalValueListRegisterStatus.SmgwFatalError) ||
                status.HasFlag(OriginalValueListRegisterStatus.LmnMeterFatalError))
                return TRuDI.Models.BasicData.StatusPTB.Fatal;
            if (status.HasFlag(OriginalValueListRegisterStatus.ClockInvalid) || 
                status.HasFlag(OriginalValueListRegisterStatus.TemporaryCriticalError) ||
                status.HasFlag(OriginalValueListRegisterStatus.LmnCommunicationError) ||
                status.HasFlag(OriginalValueListRegisterStatus.MissingData))
                return TRuDI.Models.BasicData.StatusPTB.ErrorRetry;
            if (status.HasFlag(OriginalValueListRegisterStatus.TemporaryError))
                return TRuDI.Models.BasicData.StatusPTB.Error;
            if (
                status.HasFlag(OriginalValueListRegisterStatus.Warning))
                return TRuDI.Models.BasicData.StatusPTB.Warning;
            return TRuDI.Models.BasicData.StatusPTB.Ok;
        }

        /// <summary>
        /// Same first-hit order for the derived status: FatalError, then TemporaryCriticalError,
        /// TemporaryError, Warning, else Ok.
        /// </summary>
        public static TRuDI.Models.BasicData.StatusPTB MapDerivedRegisterStatus(DerivedRegisterStatus status)
        {
            if (status.HasFlag(DerivedRegisterStatus.FatalError))
                return TRuDI.Models.BasicData.StatusPTB.Fatal;
            if (status.HasFlag(DerivedRegisterStatus.TemporaryCriticalError))
                return TRuDI.Models.BasicData.StatusPTB.ErrorRetry;
            if (status.HasFlag(DerivedRegisterStatus.TemporaryError))
                return TRuDI.Models.BasicData.StatusPTB.Error;
            if (status.HasFlag(DerivedRegisterStatus.Warning))
                return TRuDI.Models.BasicData.StatusPTB.Warning;
            return TRuDI.Models.BasicData.StatusPTB.Ok;
        }

        /// <summary>
        /// CriticalError wins over everything. ClockInvalid, DataNotValid or Gap come next, then
        /// ClockAdjusted, then PowerDown. A status with only unlisted bits maps to Ok.
        /// </summary>
        public static TRuDI.Models.BasicData.StatusPTB MapProfileStatus(ProfileStatus status)
        {
            if (status.HasFlag(ProfileStatus.CriticalError))
                return TRuDI.Models.BasicData.StatusPTB.Fatal;
            if (status.HasFlag(ProfileStatus.ClockInvalid) ||
                status.HasFlag(ProfileStatus.DataNotValid) ||
                status.HasFlag(ProfileStatus.Gap))
                return TRuDI.Models.BasicData.StatusPTB.ErrorRetry;
            if (status.HasFlag(ProfileStatus.ClockAdjusted))
                return TRuDI.Models.BasicData.StatusPTB.Error;
            if (status.HasFlag(ProfileStatus.PowerDown))
                return TRuDI.Models.BasicData.StatusPTB.Warning;
            return TRuDI.Models.BasicData.StatusPTB.Ok;
        }

        /// <summary>
        /// Codes 13 and 14 both map to cubic metres. Any code not listed, including negative ones,
        /// gives Uom.Empty rather than an exception.
        /// </summary>
        public static Uom MapUnitEnum(int unitEnum)
        {
            switch (unitEnum)
            {
                case 13:
                case 14:
                    return Uom.Cubic_meter;
                case 27: // W
                    return Uom.W;
                case 28: // VA
                    return Uom.VA;
                case 29: // var
                    return Uom.Var;
                case 30: // Wh
                    return Uom.Wh;
                case 31: // VAh
                    return Uom.VAh;
                case 32: // varh
                    return Uom.Varh;
                case 33: // A
                    return Uom.A;
                case 35: // V
                    return Uom.V;
                case 44: // Hz
                    return Uom.Hz;
                default:
                    return Uom.Empty;
            }
        }

        /// <summary>
        /// Collects the integer and enum children of structures nested inside array rows. These are
        /// the scaler/unit pairs, one per measurement, in document order.
        /// </summary>
        public static List<ScalerUnit> ParseScalerUnits(XDocument doc)
        {
            var scalers = doc.Descendants().Where(d => d.Name.LocalName == "array")
                .Elements().Where(d => d.Name.LocalName == "structure")
                .Elements().Where(d => d.Name.LocalName == "structure")
                .Elements().Where(d => d.Name.LocalName == "integer").Select(arg => arg.Value).ToList();

            var unitEnums = doc.Descendants().Where(d => d.Name.LocalName == "array")
                .Elements().Where(d => d.Name.LocalName == "structure")
                .Elements().Where(d => d.Name.LocalName == "structure")
                .Elements().Where(d => d.Name.LocalName == "enum").Select(arg => arg.Value).ToList();

            var list = new List<ScalerUnit>();

            using (var enumeratorScaler = scalers.GetEnumerator())
            using (var enumeratorUnitEnum = unitEnums.GetEnumerator())
            {
                // Scalers and units are paired by position, and pairing stops at the end of the
                // shorter list, so an unmatched trailing value is dropped.
                while (enumeratorScaler.MoveNext() && enumeratorUnitEnum.MoveNext())
                {
                    list.Add(new ScalerUnit()
                    {
                        Scaler = Convert.ToInt16(enumeratorScaler.Current),
                        UnitEnum = Convert.ToInt32(enumeratorUnitEnum.Current)
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// A double-long-unsigned counts only when it is the first child of its row, which is where
        /// the record number sits.
        /// </summary>
        private static List<string> GetOrdinals(XDocument doc)
        {
            return doc.Descendants().Where(d => d.Name.LocalName == "array").Elements()
                .Where(d => d.Name.LocalName == "structure").Elements().Where(d =>
                    d.Name.LocalName == "double-long-unsigned" && d.ElementsBeforeSelf().Count() == 0)
                .Select(arg => arg.Value).ToList();
        }

        /// <summary>
        /// Prefers 64-bit values as readings. Only if the document has none at all does it fall
        /// back to 32-bit values that directly follow an OBIS octet-string.
        /// </summary>
        private static List<string> GetReadings(XDocument doc)
        {
            var readings = doc.Descendants().Where(d => d.Name.LocalName == "array").Elements()
                .Where(d => d.Name.LocalName == "structure").Elements().Where(d => d.Name.LocalName == "long64-unsigned")
                .Select(arg => arg.Value).ToList();

            if (readings.Count == 0)
            {
                readings = doc.Descendants().Where(d => d.Name.LocalName == "array").Elements()
                    .Where(d => d.Name.LocalName == "structure").Elements().Where(d =>
                        d.Name.LocalName == "double-long-unsigned" && d.ElementsBeforeSelf().Count() > 0 &&
                        d.ElementsBeforeSelf().Last().Name.LocalName == "octet-string")
                    .Select(arg => arg.Value).ToList();
            }

            return readings;
        }

        /// <summary>
        /// Parse billing timestamps into a list of DateTime.
        /// </summary>
        /// <param name="xml"> XML string</param>
        /// <returns> List of billing timestamps </returns>
        public static List<DateTime> ParseBillingTimestamps(string xml)
        {
            // Uses the same selector as GetTimeStamps: the double-long-unsigned right after the
            // leading one in each row.
            var timestamps = XDocument.Parse(xml).Descendants()
                .Where(d => d.Name.LocalName == "array").Elements()
                .Where(d => d.Name.LocalName == "structure").Elements().Where(d =>
                    d.Name.LocalName == "double-long-unsigned" && d.ElementsBeforeSelf().Count() > 0 &&
                    d.ElementsBeforeSelf().Last().Name.LocalName == "double-long-unsigned")
                .Select(arg => arg.Value).ToList();

            var list = new List<DateTime>();
            foreach (var secondsString in timestamps)
            {
                // EpochToLocalDateTime already returns local time. Casting to DateTimeOffset
                // applies the local offset, and UtcDateTime.ToLocalTime turns it back into the
                // same local instant.
                var unixTime = EpochToLocalDateTime(secondsString);
                var dto = (DateTimeOffset)unixTime;
                list.Add(dto.UtcDateTime.ToLocalTime());
            }

            return list;
        }

        #region Meter readings

        /// <summary>
        /// The method is specified to parse the meter values supplied from prirevik sm-pa-u ee.
        /// </summary>
        /// <param name="xml">xml, which contains the meter readings. the xml is returned from the meterclient request method for OBIS 1.0.99.2...</param>
        /// <param name="ctx"> contains the contract and the start and end date, specified by the user within TRuDI. </param>
        /// <param name="registerCode"> the obiscode of the request</param>
        /// <returns>A tuple. The build <see cref="TRuDI.Models.BasicData.MeterReading"/> and the additional details <see cref="XmlParser.ArrayRequestAttributes"/> </returns>
        public static (MeterReading reading, ArrayRequestAttributes attrs) ParseMeterReadings(string xml,
            AdapterContext ctx, string registerCode)
        {
            // Only empty xml gives (null, null). An empty profile buffer returns this bare
            // reading, with no meters or blocks, together with the attributes.
            var reading = new MeterReading();
            if (string.IsNullOrEmpty(xml)) return (null, null);
            var doc = XDocument.Parse(xml);
            var attrs = ParseArrayRequestAttributes(doc);

            var profileEntries = ParseProfileBuffer(doc);
            // Keeps only the part after the last dash: register code "3-ab" gives OBIS "ab". A
            // code without a dash is used whole.
            var obis = registerCode.Split('-').Last();
            // The contract's first meter id is used. If the contract lists none, this is null and
            // the ids below contain an empty part.
            var meterFbz = ctx.Contract.Meters.FirstOrDefault();
            if (profileEntries == null || profileEntries.Count == 0)
                return (reading, attrs);

            reading.Meters = new List<Meter>() { new Meter { MeterId = meterFbz } };
            reading.MeterReadingId = obis + "." + meterFbz + "." + ctx.Contract.MeteringPointId;

            // Scaler and unit are taken from the first entry only, so all entries are treated as
            // sharing that entry's scaler and unit.
            reading.ReadingType = new ReadingType
            {
                ObisCode = obis,
                PowerOfTenMultiplier = PowerOfTenMultiplier.Value_1,
                Scaler = profileEntries.First().ScalerUnit.Scaler,
                QualifiedLogicalName = obis + "." + meterFbz + ".sm",
                Uom = profileEntries.First().ScalerUnit.TrudiUom
            };

            var interval = new IntervalBlock();

            // The block starts at the first entry's register capture time. That entry's time must
            // be present, because .Value on a null capture time throws.
            interval.Interval = new Interval()
            {
                Start = profileEntries.First().RegisterCaptureTime.Value,
            };

            interval.IntervalReadings = new List<IntervalReading>();

            foreach (var profileItem in profileEntries)
            {
                var item = new IntervalReading();
                item.Value = profileItem.RegisterValue;
                // RegisterStatus is always set by ParseProfileBuffer, so .Value is safe here. The
                // profile status and the register status are merged into a single StatusPTB by
                // MapStatus.
                item.StatusPTB = MapStatus(profileItem.RegisterStatus.Value, profileItem.ProfileStatus);
                item.TimePeriod = new Interval();
                // Each reading is a point in time, not a span, so its duration is zero.
                item.TimePeriod.Duration = 0;
                item.TimePeriod.Start = profileItem.RegisterCaptureTime.Value;
                item.TargetTime = profileItem.TargetCaptureTime;
                item.Signature = profileItem.SignatureData;
                item.StatusVendor = $"{(byte)profileItem.ProfileStatus:X2}::{(uint)profileItem.RegisterStatus.Value:X4}";

                if (profileItem.ProfileStatus.HasFlag(ProfileStatus.Gap) &&
                    item.TargetTime.HasValue)
                {
                    // use target time for actual start of this register
                    item.TimePeriod.Start = item.TargetTime.Value;
                }
                interval.IntervalReadings.Add(item);
            }

            reading.IntervalBlocks = new List<IntervalBlock>() {interval};
            return (reading, attrs);
        }

        /// <summary>
        /// Produces one MeterReading per OBIS id found by ParseDerivedProfileBuffer, each with a
        /// single interval block built the same way as in ParseMeterReadings. Empty xml gives
        /// (null, null). A document without measurement rows yields an empty list.
        /// </summary>
        public static (List<MeterReading> readings, ArrayRequestAttributes attrs) OmlFromDerivedMeterReadingParseMeterReadings(string xml,
            AdapterContext ctx)
        {
            if (string.IsNullOrEmpty(xml)) return (null, null);
            var doc = XDocument.Parse(xml);
            var attrs = ParseArrayRequestAttributes(doc);

            Dictionary<string, List<ProfileBufferValue>> profileEntries = ParseDerivedProfileBuffer(doc);
            var readings = new List<MeterReading>();
            foreach (var buffersForObisId in profileEntries)
            {
                var obis = buffersForObisId.Key;
                var meterFbz = ctx.Contract.Meters.FirstOrDefault();
                // Lists built by ParseDerivedProfileBuffer always hold at least one entry. The
                // guard keeps First() below from throwing if an empty list ever arrives.
                if (buffersForObisId.Value.Count == 0)
                    continue;
                var reading = new MeterReading();
                reading.Meters = new List<Meter>() {new Meter {MeterId = meterFbz}};
                reading.MeterReadingId = obis + "." + meterFbz + "." + ctx.Contract.MeteringPointId;

                reading.ReadingType = new ReadingType
                {
                    ObisCode = obis,
                    PowerOfTenMultiplier = PowerOfTenMultiplier.Value_1,
                    Scaler = buffersForObisId.Value.First().ScalerUnit.Scaler,
                    QualifiedLogicalName = obis + "." + meterFbz + ".sm",
                    Uom = buffersForObisId.Value.First().ScalerUnit.TrudiUom
                };

                var interval = new IntervalBlock();

                interval.Interval = new Interval()
                {
                    Start = buffersForObisId.Value.First().RegisterCaptureTime.Value,
                };

                interval.IntervalReadings = new List<IntervalReading>();

                foreach (var measurement in buffersForObisId.Value)
                {
                    var item = new IntervalReading();
                    item.Value = measurement.RegisterValue;
                    // The derived overload of MapStatus is used because these rows carry
                    // DerivedRegisterStatus, which ParseDerivedProfileBuffer always sets.
                    item.StatusPTB = MapStatus(measurement.DerivedRegisterStatus.Value, measurement.ProfileStatus);
                    item.TimePeriod = new Interval();
                    item.TimePeriod.Duration = 0;
                    item.TimePeriod.Start = measurement.RegisterCaptureTime.Value;
                    item.TargetTime = measurement.TargetCaptureTime;
                    item.Signature = measurement.SignatureData;
                    item.StatusVendor = $"{(byte) measurement.ProfileStatus:X2}:{(byte) measurement.DerivedRegisterStatus.Value:X4}";
                    
                    if (measurement.ProfileStatus.HasFlag(ProfileStatus.Gap) &&
                        item.TargetTime.HasValue)
                    {
                        // use target time for actual start of this register
                        item.TimePeriod.Start = item.TargetTime.Value;
                    }

                    interval.IntervalReadings.Add(item);
                }

                reading.IntervalBlocks = new List<IntervalBlock>() {interval};
                readings.Add(reading);
            }

            return (readings, attrs);
        }
        
        /// <summary>
        /// Joins several flat lists by index: timestamps (one per row), OBIS codes and readings
        /// (one per measurement), long-unsigned statuses and scaler/unit pairs. Measurements are
        /// assumed to be row-major, with the same OBIS ids in the same order in every row. The ids
        /// carry deviceTafId rather than the meter id.
        /// </summary>
        public static List<MeterReading> ParseDerivedMeterReadings(string xml, AdapterContext ctx,
            string deviceTafId)
        {
            var doc = XDocument.Parse(xml);
            var timestamps = GetTimeStamps(doc);
            var obisCodes = GetObisCodes(doc);
            var measurements = GetReadings(doc);
            var longValues = GetLongUnsignedValues(doc);
            var units = ParseScalerUnits(doc);
            var list = new List<MeterReading>();

            if (timestamps == null || timestamps.Count == 0)
                return list;

            // Get ObisIDs
            var obisIds = obisCodes.Take(obisCodes.Count / timestamps.Count).ToList();

            for (var i = 0; i < obisIds.Count; i++)
            {
                var reading = new MeterReading();
                reading.Meters = new List<Meter>()
                    {new Meter {MeterId = ctx.Contract.Meters.FirstOrDefault()}};
                reading.MeterReadingId = obisIds[i] + "." + deviceTafId + "." + ctx.Contract.MeteringPointId;

                reading.ReadingType = new ReadingType
                {
                    ObisCode = obisIds[i],
                    PowerOfTenMultiplier = PowerOfTenMultiplier.Value_1,
                    Scaler = units[i].Scaler,
                    QualifiedLogicalName = obisIds[i] + "." + deviceTafId + ".sm",
                    Uom = units[i].TrudiUom
                };

                var interval = new IntervalBlock();
                interval.Interval = new Interval();
                // With several rows, the block spans first to last timestamp in seconds. With one
                // row later than ctx.Start, it spans from ctx.Start to that row.
                if (timestamps.Count > 1)
                {
                    interval.Interval.Duration = Convert.ToUInt32(timestamps.Last()) -
                                                 Convert.ToUInt32(timestamps.First());
                    interval.Interval.Start = EpochToLocalDateTime(timestamps.First());
                }
                else if (timestamps.Count == 1 && EpochToLocalDateTime(timestamps.Last()) > ctx.Start)
                {
                    interval.Interval.Duration =
                        (uint) (EpochToLocalDateTime(timestamps.First()) - ctx.Start).TotalSeconds;
                    interval.Interval.Start = ctx.Start;
                }
                else
                {
                    // This leaves the method at once, so readings added for earlier ids are
                    // returned but no further ids are processed.
                    return list; // empty resultset
                }

                interval.IntervalReadings = new List<IntervalReading>();

                // Steps through this id's column. With 2 ids and i = 1, j runs 1, 3, 5, which are
                // rows 0, 1 and 2.
                for (var j = i; j < measurements.Count; j += obisIds.Count)
                {
                    var item = new IntervalReading();
                    item.Value = Convert.ToInt64(measurements[j]);
                    // The status is read at the same flat index as the measurement and cut to its
                    // low byte before mapping.
                    item.StatusPTB = MapDerivedRegisterStatus((DerivedRegisterStatus)(byte)Convert.ToInt64(longValues[j]));
                    item.TimePeriod = new Interval();
                    item.TimePeriod.Duration = 0;
                    // Integer division recovers the row: j = 5 with 2 ids reads timestamps[2].
                    item.TimePeriod.Start = EpochToLocalDateTime(timestamps[j / obisIds.Count]);

                    // The window test is exclusive at ctx.Start and inclusive at ctx.End.
                    if (ctx.Start < item.TimePeriod.Start && item.TimePeriod.Start <= ctx.End)
                    {
                        interval.IntervalReadings = new List<IntervalReading>() {item};
                    }

                    // Rows are assumed to be in ascending time, so the scan for this id stops at
                    // the first row at or after ctx.End.
                    if (item.TimePeriod.Start >= ctx.End)
                    {
                        break;
                    }
                }

                reading.IntervalBlocks = new List<IntervalBlock>() {interval};
                list.Add(reading);
            }

            return list;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Decodes the hex text to bytes and reads them as UTF-8. The same format checks as
        /// HexToByteArray apply.
        /// </summary>
        public static string HexToString(string hexString)
        {
            return System.Text.Encoding.UTF8.GetString(HexToByteArray(hexString));
        }

        /// <summary>
        /// Both checks throw FormatException before any parsing: odd length first, then any
        /// character outside 0-9, a-f or A-F. An empty string passes and gives an empty array.
        /// </summary>
        public static byte[] HexToByteArray(string hexString)
        {
            if (hexString.Length % 2 > 0)
                throw new FormatException("Input string was not in a correct format.");
            if (Regex.Match(hexString, "[^a-fA-F0-9]").Success)
                throw new FormatException("Input string was not in a correct format.");

            byte[] bytes = new byte[hexString.Length / 2];

            // Each pair of characters becomes one byte: "0A1F" gives {0x0A, 0x1F}.
            for (int i = 0; i < hexString.Length; i += 2)
            {
                // split the hex-string into "bytes" with two charachters and parse it into a byte array
                bytes[i / 2] = byte.Parse(hexString.Substring(i, 2), NumberStyles.HexNumber);
            }

            return bytes;
        }

        /// <summary>
        /// Converts unix time into a .net datetime
        /// </summary>
        /// <param name="unixTime">Unix timestamp as string</param>
        /// <returns>local time</returns>
        public static DateTime EpochToLocalDateTime(string unixTime)
        {
            // Convert.ToInt32 limits input to the signed 32-bit range, so larger second counts
            // throw OverflowException.
            return DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt32(unixTime)).UtcDateTime.ToLocalTime();
        }

        /// <summary>
        /// Both ends are converted to UTC first, so a local clock change between them does not skew
        /// the result. Example: 10:00 to 10:15 gives 900. The fraction is truncated.
        /// </summary>
        public static uint GetDuration(DateTime start, DateTime end)
        {
            return (uint)(end.ToUniversalTime() - start.ToUniversalTime()).TotalSeconds;
        }

        /// <summary>
        /// The layout is year (2 bytes), month, day, one skipped byte, hour, minute, second, and
        /// then further bytes. The timezone is read from bytes 9 and 10 only when 12 bytes are present.
        /// All-zero 4- or 5-byte values mean "no date" and return null.
        /// </summary>
        public static DateTime? HexToDate(string hexString)
        {
            // These two all-zero forms are the only ones that return null. Other short zero
            // strings fall through to the length check.
            if (hexString == "00000000" || hexString == "0000000000")
                return null;
            if (hexString.Length < 8)
                throw new FormatException("Byte Array: " + hexString + " too short for a Date.");
            // Short forms are padded to 7 bytes with FF, which the range checks below turn into 0.
            // Example: "07E5030A" becomes 07 E5 03 0A FF FF FF, giving 2021-03-10 00:00:00 local;
            // the seconds stay 0 because there is no eighth byte.
            switch (hexString.Length)
            {
                case 8:
                    hexString += "FFFFFF";
                    break;
                case 10:
                    hexString += "FFFF";
                    break;
            }

            // Any other length, even or odd, goes straight to HexToByteArray, which rejects odd
            // lengths.
            var dateArray = HexToByteArray(hexString);
            var second = 0;
            var timezone = 0;
            int year, month, day, hour, minute;

            // The byte pairs are arranged so that the year is always read big-endian, whatever the
            // machine's byte order. Byte 4 is never read.
            if (BitConverter.IsLittleEndian)
            {
                year = BitConverter.ToUInt16(new[] {dateArray[1], dateArray[0]}, 0);
                month = BitConverter.ToUInt16(new[] {dateArray[2], (byte) 0}, 0);
                day = BitConverter.ToUInt16(new[] {dateArray[3], (byte) 0}, 0);
                hour = BitConverter.ToUInt16(new[] {dateArray[5], (byte) 0}, 0);
                minute = BitConverter.ToUInt16(new[] {dateArray[6], (byte) 0}, 0);
                if (dateArray.Length >= 8)
                    second = BitConverter.ToUInt16(new[] {dateArray[7], (byte) 0}, 0);

            }
            else
            {
                year = BitConverter.ToUInt16(new[] {dateArray[0], dateArray[1]}, 0);
                month = BitConverter.ToUInt16(new[] {(byte)0, dateArray[2]}, 0);
                day = BitConverter.ToUInt16(new[] {(byte)0, dateArray[3]}, 0);
                hour = BitConverter.ToUInt16(new[] {(byte)0, dateArray[5]}, 0);
                minute = BitConverter.ToUInt16(new[] {(byte)0, dateArray[6]}, 0);
                if (dateArray.Length >= 8)
                    second = BitConverter.ToUInt16(new[] {dateArray[7], (byte) 0}, 0);
            }

            // A year of 0 becomes 1 and 65535 becomes the current year. Any other year above 9999
            // is rejected.
            if (year == 0) year = 1;
            else if (year == 65535) year = DateTime.Now.Year;
            else if (year > 9999)
                throw new FormatException(string.Format(
                    "Byte Array: {0} results in too big year: {1}.", hexString,
                    year));

            // Month 253 is read as October and 254 as March, while 255 means the current month.
            // Any other value outside 1 to 12 throws.
            if (month == 253) month = 10;
            else if (month == 254) month = 3;
            else if (month == 255) month = DateTime.Now.Month;
            else if (month < 1 || month > 12)
                throw new FormatException(string.Format(
                    "Byte Array: {0} results in invalid month: {1}.", hexString,
                    month));


            // Day 253 and 254 count back from the first of the next month. For February 2021, 253
            // gives 27 and 254 gives 28.
            if (day == 253)
            {
                var dat = new DateTime(year, month, 1).AddMonths(1);
                dat = dat.AddDays(-2);
                day = dat.Day; // nächster Monat - 2 Tage
            }
            else if (day == 254)
            {
                var dat = new DateTime(year, month, 1).AddMonths(1);
                dat = dat.AddDays(-1);
                day = dat.Day; // nächster Monat - 1 Tag
            }
            else if (day == 255) day = DateTime.Now.Day;
            else if (day < 1 || day > 31)
                throw new FormatException(string.Format(
                    "Byte Array: {0} results in invalid day of month: {1}.",
                    hexString, day));

            // Out-of-range hour, minute or second values are not errors here. They are replaced by
            // 0.
            if (hour > 23) // Sondertage/-Zeiten ausfiltern
                hour = 0;
            if (minute > 59)
                minute = 0;
            if (second > 59)
                second = 0;

            // Only a full 12-byte value carries the timezone bytes. Shorter values keep timezone 0
            // and are taken as local time.
            if (dateArray.Length == 12)
            {
                timezone = (short)(dateArray[9] << 8 | dateArray[10]);
            }
            try
            {
                // Bytes 9 and 10, a signed 16-bit deviation, are applied as an offset in minutes
                // and then converted to local time. A value of 0 or 0x8000 (not specified) keeps
                // the fields as local time.
                if (timezone != 0 && timezone != short.MinValue)
                {
                    var timestamp = new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.FromMinutes(timezone));
                    return timestamp.LocalDateTime;
                }

                // DateTime rejects impossible dates such as day 31 in April. That
                // ArgumentOutOfRangeException is turned into a FormatException that shows the
                // decoded fields.
                return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new FormatException(
                    String.Format(
                        "Byte Array: {0} results in invalid date. {1:D4}-{2:D2}-{3:D2} {4:D2}:{5:D2}:{6:D2}",
                        hexString, year, month, day, hour, minute, second));
            }
        }
        #endregion

        #region Parsing Helper

        /// <summary>
        /// Holds the paging attributes of an array response. Every numeric field stays 0 when its
        /// attribute is missing or not an integer.
        /// </summary>
        public class ArrayRequestAttributes
        {
            public int FirstMatch { get; set; }
            public int LastMatch { get; set; }
            public int EntriesRequested { get; set; }
            public int MaxEntriesOut { get; set; }
            public int FirstEntry { get; set; }
            public int TotalSize { get; set; }
            public int MaxSize { get; set; }
            public int EntriesDelivered { get; set; }
            public bool Complete { get; set; }
        }

        /// <summary>
        /// Convenience overload that parses the string first. Malformed XML throws from
        /// XDocument.Parse.
        /// </summary>
        public static ArrayRequestAttributes ParseArrayRequestAttributes(string logRangeInfoContent)
        {
            return ParseArrayRequestAttributes(XDocument.Parse(logRangeInfoContent));
        }

        public static ArrayRequestAttributes ParseArrayRequestAttributes(XDocument xml)
        {
            var attrs = new ArrayRequestAttributes();

            // Only the first array element in document order is read, and a document with no array
            // gives null instead of an object.
            var array = xml.Descendants().FirstOrDefault(d => d.Name.LocalName == "array");
            if (array == null) return null;

            // TryParse on a missing attribute gets null and fails, so the property keeps its
            // default of 0 instead of throwing.
            if (Int32.TryParse(array.Attributes("firstmatch").FirstOrDefault()?.Value, out var firstMatch))
                attrs.FirstMatch = firstMatch;
            if (Int32.TryParse(array.Attributes("lastmatch").FirstOrDefault()?.Value, out var lastMatch))
                attrs.LastMatch = lastMatch;
            if (Int32.TryParse(array.Attributes("entries-requested").FirstOrDefault()?.Value, out var entriesRequested))
                attrs.EntriesRequested = entriesRequested;
            if (Int32.TryParse(array.Attributes("max-entries-out").FirstOrDefault()?.Value, out var maxEntriesOut))
                attrs.MaxEntriesOut = maxEntriesOut;
            if (Int32.TryParse(array.Attributes("first-entry").FirstOrDefault()?.Value, out var firstEntry))
                attrs.FirstEntry = firstEntry;
            if (Int32.TryParse(array.Attributes("totalsize").FirstOrDefault()?.Value, out var totalsize))
                attrs.TotalSize = totalsize;
            if (Int32.TryParse(array.Attributes("maxsize").FirstOrDefault()?.Value, out var maxsize))
                attrs.MaxSize = maxsize;
            if (Int32.TryParse(array.Attributes("entries-delivered").FirstOrDefault()?.Value,
                out var entriesDelivered))
                attrs.EntriesDelivered = entriesDelivered;
            // Complete is true only for the exact, case-sensitive value "complete". A missing
            // attribute gives false.
            attrs.Complete = array.Attributes("response").FirstOrDefault()?.Value == "complete";

            return attrs;
        }

        #endregion
    }
}
