/*
 * Start and end of one billing period, kept as raw strings and filled by GetBillingPeriods.
 */
namespace TRuDI.HanAdapter.Tordator.Model
{
    public class TordatorBillingPeriod
    {
        public string end { get; set; }
        public string start { get; set; }
    }
}
