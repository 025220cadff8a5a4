using System;
using System.Globalization;

namespace TRuDI.HanAdapter.Renvavio
{
    /// <summary>
    /// An instant as Unix time; a time of unspecified kind counts as local.
    /// </summary>
    public class UnixTime
    {
        private readonly DateTime time;

        public UnixTime(DateTime time)
        {
            this.time = time;
        }

        /// <summary>Milliseconds since 1970-01-01 UTC, as a decimal string.</summary>
        public string TotalMillisecondsString()
        {
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        }
    }
}
