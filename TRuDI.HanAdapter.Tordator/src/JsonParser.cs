/*
 * Turns JSON response bodies into the adapter's model objects. Each public Get/Parse method wraps
 * the given stream in a StreamReader and a JsonTextReader. Disposing that reader also closes the
 * caller's stream, so each stream can be read only once. Most methods hand the whole body to
 * JsonSerializer. GetReadings instead accepts either an array or a single object and passes each
 * object through ParseTordatorMeterReading, which maps keys by name and turns "number unit"
 * strings into decimals via ParseReadingValue. EpochToLocalDateTime is a standalone converter for
 * Unix seconds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TRuDI.HanAdapter.Tordator.Model;

namespace TRuDI.HanAdapter.Tordator
{
    public static class JsonParser
    {
        public static List<string> GetList(Stream sourceStream)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(sourceStream);
            using (var reader = new JsonTextReader(textReader))
            {
                // A JSON null body makes Deserialize return null, and ToList then throws
                // ArgumentNullException.
                return serializer.Deserialize<string[]>(reader).ToList();
            }
        }

        public static TordatorTariffInfo GetTariffInfo(Stream stream)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(stream);
            using (var reader = new JsonTextReader(textReader))
            {
                return serializer.Deserialize<TordatorTariffInfo>(reader);
            }
        }

        public static List<TordatorGwLogMessage> GetUserLogs(Stream stream)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(stream);
            using (var reader = new JsonTextReader(textReader))
            {
                return serializer.Deserialize<List<TordatorGwLogMessage>>(reader);
            }
        }

        public static List<TordatorMeterReading> GetReadings(Stream stream, bool derivedValues)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(stream);
            using (var reader = new JsonTextReader(textReader))
            {
                // Reading into a JToken first lets the method inspect the body's shape before
                // choosing how to convert it.
                var token = serializer.Deserialize<JToken>(reader);

                List<JObject> asArray;
                if (token is JArray)
                {
                    //A normal response with multiple readings
                    asArray = token.ToObject<List<JObject>>();
                }
                else
                {
                    //A response with only the newest reading
                    asArray = new List<JObject>();
                    asArray.Add(token.ToObject<JObject>());
                }

                var meterReadings = new List<TordatorMeterReading>();

                foreach (var jsonObject in asArray)
                {
                    // Each object is turned back into text and parsed again; a reading that fails
                    // to parse comes back as null and is left out.
                    var reading = ParseTordatorMeterReading(jsonObject.ToString());
                    if (reading == null)
                        continue;

                    // The caller's flag is copied onto every kept reading; it is not read from the
                    // JSON.
                    reading.DerivedValues = derivedValues;
                    meterReadings.Add(reading);
                }

                return meterReadings;
            }
        }

        public static RegisterValuesContainer ParseCurrentExtended(Stream stream)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(stream);
            using (var reader = new JsonTextReader(textReader))
            {
                return serializer.Deserialize<RegisterValuesContainer>(reader);
            }
        }

        public static List<RegisterValuesContainer> ParseValueList(Stream stream)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(stream);
            using (var reader = new JsonTextReader(textReader))
            {
                return serializer.Deserialize<List<RegisterValuesContainer>>(reader);
            }
        }

        public static TordatorSystemInfo GetSystemInfo(Stream stream)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(stream);
            using (var reader = new JsonTextReader(textReader))
            {
                return serializer.Deserialize<TordatorSystemInfo>(reader);
            }
        }

        public static List<TordatorBillingPeriod> GetBillingPeriods(Stream stream)
        {
            var serializer = new JsonSerializer();
            var textReader = new StreamReader(stream);
            using (var reader = new JsonTextReader(textReader))
            {
                return serializer.Deserialize<List<TordatorBillingPeriod>>(reader);
            }
        }

        public static TordatorMeterReading ParseTordatorMeterReading(string jsonString)
        {
            // Null, empty or whitespace-only text yields null, which GetReadings treats as a
            // reading to skip.
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return null;
            }

            var reading = new TordatorMeterReading();
            reading.Values = new Dictionary<string, TordatorReadingValue>();

            try
            {

                var result = JObject.Parse(jsonString);

                foreach (var prop in result.Properties())
                {
                    // Keys of exactly 12 characters ending in "ff" in any case count as register
                    // values. Keys of any other length go to the branches below, and a key
                    // matching none of them is ignored.
                    if (prop.Name.Length == 12 && prop.Name.EndsWith("ff", true, CultureInfo.InvariantCulture))
                    {
                        //Reading value
                        var readingValue = new TordatorReadingValue();
                        (readingValue.Value, readingValue.Uom) = ParseReadingValue(prop.ToObject<string>());
                        // A value string that is not "number unit" still adds an entry, with Value
                        // 0 and a null Uom.
                        reading.Values.Add(prop.Name, readingValue);
                    }

                    else if (prop.Name.Equals("timestamp_act"))
                    {
                        // A timestamp that cannot be converted to DateTime throws, and the catch
                        // below then discards the whole reading rather than keeping it without a
                        // time.
                        reading.TimestampActual = prop.ToObject<DateTime>();
                    }

                    else if (prop.Name.Equals("timestamp_nom"))
                    {
                        reading.TimeStampRaster = prop.ToObject<DateTime>();
                    }

                    else if (prop.Name.Equals("status"))
                    {
                        reading.ReadingStatus = prop.ToObject<string>();
                    }
                }

            }
            catch (Exception)
            {
                //Unable to parse.
                return null;
            }


            return reading;
        }


        public static DateTime EpochToLocalDateTime(long unixTime)
        {
            // Treats the value as seconds since the Unix epoch in UTC, then shifts it to the
            // machine's time zone, so the result's Kind is Local. Values outside DateTimeOffset's
            // range throw ArgumentOutOfRangeException.
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime.ToLocalTime();
        }

        private static (decimal, string) ParseReadingValue(String readingValueString)
        {
            // Splits on single spaces only, so "12.5 kWh" gives two parts, while "12.5  kWh" (two
            // spaces) or "1 234 kWh" gives three and falls through to (0, null). A null input
            // throws here, and ParseTordatorMeterReading catches that.
            var separatedParts = readingValueString.Split(" ");

            if (separatedParts != null && separatedParts.Length == 2)
            {
                // Invariant culture with NumberStyles.Any reads "." as the decimal point and ","
                // as a group separator, so "1,234.5 kWh" becomes 1234.5 with unit "kWh". A number
                // that fails to parse also yields (0, null).
                if (decimal.TryParse(separatedParts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value))
                {
                    return (value, separatedParts[1]);
                }
            }

            return (0, null);
        }
    }
}
