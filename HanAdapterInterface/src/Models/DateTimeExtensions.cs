using System;
using System.Globalization;

namespace TRuDI.Models
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Local time with its UTC offset, escaped for a query string ("+" would read as a space);
        /// a time of unspecified kind counts as local.
        /// </summary>
        public static string ToIso8601Local(this DateTime value)
        {
            var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
            return Uri.EscapeDataString(local.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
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
    
        /// <summary>
        /// The time in UTC ("Z"), as moment.js reads it; unlike an offset with "+" it stays the same
        /// when the page HTML-encodes it into a script.
        /// </summary>
        public static string ToIso8601(this DateTime value)
        {
            return value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static string ToFormatedString(this DateTime value)
        {
            return value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>An open end is shown empty.</summary>
        public static string ToFormatedString(this DateTime? value)
        {
            return value?.ToFormatedString() ?? string.Empty;
        }

        /// <summary>The end, or now when it is open.</summary>
        public static DateTime GetEndTimeOrNow(this DateTime? end)
        {
            return end ?? DateTime.Now;
        }

        /// <summary>The last full step of the given minutes at or before the time.</summary>
        public static DateTime RoundDown(this DateTime value, int minutes)
        {
            var step = TimeSpan.FromMinutes(minutes).Ticks;
            return new DateTime(value.Ticks - value.Ticks % step, value.Kind);
        }

        public static DateTime DayStart(this DateTime value)
        {
            return value.Date;
        }

        /// <summary>The day's last second.</summary>
        public static DateTime DayEnd(this DateTime value)
        {
            return value.Date.AddDays(1).AddSeconds(-1);
        }
    }
}
