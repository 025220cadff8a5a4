/*
 * Extends the common ContractInfo with the contract's resource id and the details of its meters.
 */
using System.Collections.Generic;
using TRuDI.HanAdapter.Interface;
using TRuDI.HanAdapter.PrireVik.Model;

namespace TRuDI.HanAdapter.PrireVik
{
    public class ContractInfoPrireVik : ContractInfo
    {
        /// <summary>The contract's resource id under cldevs/{consumer}/contracts/.</summary>
        public string ContractId { get; set; }

        /// <summary>
        /// Holds each meter's local id, OBIS code and meter id. ServiceCategoryKind gives the
        /// meter's medium.
        /// </summary>
        public List<MeterDto> MeterDetails { get; set; }
    }
}
