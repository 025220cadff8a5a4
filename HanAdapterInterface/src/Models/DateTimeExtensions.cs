using System;

namespace TRuDI.Models
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Local time with its UTC offset, escaped for a query string ("+" would read as a space).
        /// </summary>
        public static string ToIso8601Local(this DateTime value)
        {
            return Uri.EscapeDataString(value.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz"));
        }

        /// <summary>
        /// Adds seconds on the UTC time line, so that a change of daylight saving time doesn't
        /// shift the result; the kind stays that of the given time.
        /// </summary>
        public static DateTime AddUtcSeconds(this DateTime value, double seconds)
        {
            var utc = value.ToUniversalTime().AddSeconds(seconds);
            return value.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc.ToLocalTime(), value.Kind);
        }
    }
}
