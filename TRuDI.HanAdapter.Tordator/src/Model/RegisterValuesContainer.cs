using System;
using System.Collections.Generic;

namespace TRuDI.HanAdapter.Tordator.Model
{
    /// <summary>
    /// Property names match the JSON keys of a register value reply: the meter, the time and the
    /// values keyed by register identifier.
    /// </summary>
    public class RegisterValuesContainer
    {
        public string meter { get; set; }
        public DateTime timestamp { get; set; }
        public Dictionary<string, string> values { get; set; }
    }
}
