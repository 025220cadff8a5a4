/*
 * Copies an AdapterContext into a class with public settable properties that XmlSerializer can
 * write. The contract is wrapped as an XMLContractInfo, and the other values are copied as they
 * are.
 */
using System;
using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.Synonix
{
    /// <summary>
    /// An AdapterContext in the form XmlSerializer writes.
    /// </summary>
    public class XMLAdapterContext
    {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create instances.
        /// </summary>
        public XMLAdapterContext()
        {
        }

        public XMLAdapterContext(AdapterContext ctx)
        {
            // A null ctx.Contract throws a NullReferenceException, because the XMLContractInfo
            // constructor reads its members without a null check.
            Contract = new XMLContractInfo(ctx.Contract);
            BillingPeriod = ctx.BillingPeriod;
            Start = ctx.Start;
            End = ctx.End;
            WithLogdata = ctx.WithLogdata;
        }

        public XMLContractInfo Contract { get; set; }
        public BillingPeriod BillingPeriod { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool WithLogdata { get; set; }
    }
}
