using System;
using System.Collections.Generic;
using System.Linq;
using TRuDI.Models;

namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// One of the consumer's contracts (a TAF) in the gateway.
    /// </summary>
    public class ContractInfo
    {
        public string MeteringPointId { get; set; }
        public string TafName { get; set; }
        public TafId TafId { get; set; }
        public string Description { get; set; }
        public string ConsumerId { get; set; }
        public string SupplierId { get; set; }
        public DateTime Begin { get; set; }
        public DateTime? End { get; set; }
        public IReadOnlyList<string> Meters { get; set; }
        public IReadOnlyList<BillingPeriod> BillingPeriods { get; set; }

        /// <summary>
        /// The medium digit that opens the first meter id (1 electricity, 7 gas, ...).
        /// </summary>
        public ObisMedium Medium
        {
            get
            {
                var first = Meters?.FirstOrDefault();
                return string.IsNullOrEmpty(first) || !char.IsDigit(first[0]) ? (ObisMedium)0 : (ObisMedium)(first[0] - '0');
            }
        }
    }
}
