using System;
using System.Collections.Generic;

namespace TRuDI.HanAdapter.Tordator.Model
{
    /// <summary>
    /// One reading from the gateway: the register values keyed by their identifier, the actual and
    /// the nominal (raster) timestamp and the reading's status.
    /// </summary>
    public class TordatorMeterReading
    {
        public Dictionary<string, TordatorReadingValue> Values { get; set; }
        public DateTime TimestampActual { get; set; }
        public DateTime TimeStampRaster { get; set; }
        public string ReadingStatus { get; set; }
        public bool DerivedValues { get; set; }
    }
}
