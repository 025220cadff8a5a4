/*
 * Mirrors ContractInfo as a plain class with settable properties and lists, so that XmlSerializer
 * can read and write it. It converts in both directions: the constructor copies from a
 * ContractInfo, and ToContractInfo builds one back. TafId is kept as an int and cast to and from
 * the TafId enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.Synonix
{
    /// <summary>
    /// A ContractInfo in the form XmlSerializer reads and writes.
    /// </summary>
    public class XMLContractInfo
    {
        /// <summary>
        /// XmlSerializer needs this constructor to create the object before it fills in the
        /// properties.
        /// </summary>
        public XMLContractInfo()
        {
        }

        public XMLContractInfo(ContractInfo contract)
        {
            MeteringPointId = contract.MeteringPointId;
            TafName = contract.TafName;
            // The cast stores the enum's numeric value, so the serialized form holds a number
            // rather than the member name.
            TafId = (int)contract.TafId;
            Description = contract.Description;
            ConsumerId = contract.ConsumerId;
            SupplierId = contract.SupplierId;
            Begin = contract.Begin;
            End = contract.End;
            // ToList materializes the sequences as lists for serialization, and the
            // null-conditional operator keeps a null Meters or BillingPeriods as null.
            Meters = contract.Meters?.ToList();
            BillingPeriods = contract.BillingPeriods?.ToList();
        }

        public string MeteringPointId { get; set; }
        public string TafName { get; set; }
        public int TafId { get; set; }
        public string Description { get; set; }
        public string ConsumerId { get; set; }
        public string SupplierId { get; set; }
        public DateTime Begin { get; set; }
        public DateTime? End { get; set; }
        public List<string> Meters { get; set; }
        public List<BillingPeriod> BillingPeriods { get; set; }

        public ContractInfo ToContractInfo()
        {
            return new ContractInfo
            {
                MeteringPointId = MeteringPointId,
                TafName = TafName,
                TafId = (TafId)TafId,
                Description = Description,
                ConsumerId = ConsumerId,
                SupplierId = SupplierId,
                Begin = Begin,
                End = End,
                Meters = Meters,
                BillingPeriods = BillingPeriods,
            };
        }
    }
}
