namespace TRuDI.HanAdapter.Tordator.Model
{
    /// <summary>
    /// A register value and its unit, as split from a "number unit" string.
    /// </summary>
    public class TordatorReadingValue
    {
        public decimal Value { get; set; }
        public string Uom { get; set; }
    }
}
