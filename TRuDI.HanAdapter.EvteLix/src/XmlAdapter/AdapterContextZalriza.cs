namespace TRuDI.HanAdapter.EvteLix.XmlAdapter
{
    using TRuDI.HanAdapter.Interface;

    /// <summary>
    /// An AdapterContext of the XML interface, which asks for readings (WithData) and log entries
    /// separately.
    /// </summary>
    public class AdapterContextZalriza : AdapterContext
    {
        public bool WithData { get; set; }

        public string AnalysisProfile { get; set; }

        /// <summary>A copy of the context that asks for the readings.</summary>
        public static AdapterContextZalriza CreateInstance(AdapterContext ctx)
        {
            return new AdapterContextZalriza
            {
                Contract = ctx.Contract,
                BillingPeriod = ctx.BillingPeriod,
                Start = ctx.Start,
                End = ctx.End,
                WithLogdata = ctx.WithLogdata,
                WithData = true,
            };
        }
    }
}
