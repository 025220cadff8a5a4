/*
 * Extends the interface's contract info with tariff, profile, capture and storage settings, a CMS
 * data blob, an index, an error start time and a list of OBIS ids, plus a copy constructor.
 */
using System;
using System.Collections.Generic;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.Caltetia
{
    public class ContractInfoCaltetia : ContractInfo
    {
        public string LogicalTafName { get; set; }
        public string Tid { get; set; }
        public uint BillingPeriodLength { get; set; }
        public string ProfileId { get; set; }
        public uint CapturePeriod { get; set; }
        public int MaxStorageDays { get; set; }
        public byte[] TafCmsData { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// DateTime.MaxValue is the default, so comparing against it tells whether a start was ever
        /// set.
        /// </summary>
        public DateTime FatalErrorStart { get; set; } = DateTime.MaxValue;
        /// <summary>
        /// Each instance starts with its own empty list.
        /// </summary>
        public List<string> UsedObisIds { get; set; } = new List<string>();

        public ContractInfoCaltetia()
        {

        }

        /// <summary>
        /// Copies field by field, so Meters and TafCmsData end up shared with src rather than
        /// duplicated; FatalErrorStart and UsedObisIds are not copied and keep their defaults.
        /// </summary>
        public ContractInfoCaltetia(ContractInfoCaltetia src)
        {
            ConsumerId = src.ConsumerId;
            Description = src.Description;
            End = src.End;
            Begin = src.Begin;
            MeteringPointId = src.MeteringPointId;
            SupplierId = src.SupplierId;
            TafId = src.TafId;
            TafName = src.TafName;
            LogicalTafName = src.LogicalTafName;
            Meters = src.Meters;
            Tid = src.Tid;
            BillingPeriodLength = src.BillingPeriodLength;
            CapturePeriod = src.CapturePeriod;
            MaxStorageDays = src.MaxStorageDays;
            ProfileId = src.ProfileId;
            TafCmsData = src.TafCmsData;
            Index = src.Index;
        }
    }
}
