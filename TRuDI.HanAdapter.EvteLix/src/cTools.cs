using System;

namespace TRuDI.HanAdapter.EvteLix
{
  internal static class cTools
  {
    /// <summary>
    ///   Gibt die Lokale-Zeit zu einem Timestamp zurück
    /// </summary>
    public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
    {
      // The epoch is fixed as UTC so ToLocalTime converts from UTC, not from the machine's zone.
      return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
    }
  }
}
