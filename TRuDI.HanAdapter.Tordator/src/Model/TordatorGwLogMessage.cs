/*
 * One log entry filled by GetUserLogs; the lower-case property names match the JSON keys, and the
 * serializer converts timestamp into a DateTime.
 */
using System;

namespace TRuDI.HanAdapter.Tordator.Model
{
    public class TordatorGwLogMessage
    {
        public string level { get; set; }
        public string outcome { get; set; }
        public int recordnumber { get; set; }
        public int repetition { get; set; }
        public string text { get; set; }
        public DateTime timestamp { get; set; }
        public string vendor { get; set; }
    }
}
