using System;

namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// A billing period of a contract; End is null while it runs.
    /// </summary>
    public class BillingPeriod
    {
        public DateTime Begin { get; set; }
        public DateTime? End { get; set; }

        public override string ToString()
        {
            return $"Begin: {Begin}, end: {End}";
        }
    }
}
