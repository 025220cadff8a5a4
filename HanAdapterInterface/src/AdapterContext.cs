using System;

namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// What a readout loads: the contract, its billing period (or none), the range and whether
    /// the log is read too.
    /// </summary>
    public class AdapterContext
    {
        public ContractInfo Contract { get; set; }
        public BillingPeriod BillingPeriod { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool WithLogdata { get; set; }

        public override string ToString()
        {
            return $"Contract: {Contract?.TafName}, billing period: {BillingPeriod}, start: {Start}, end: {End}, with log data: {WithLogdata}";
        }
    }
}
