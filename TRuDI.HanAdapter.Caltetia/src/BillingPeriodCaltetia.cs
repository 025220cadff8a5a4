/*
 * Extends the interface's billing period with an identifier string, running and Taf6 flags, and
 * internal begin/end times; ToString prints begin, end and Ttid.
 */
using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.Caltetia
{
    public class BillingPeriodCaltetia : BillingPeriod
    {
        public string Ttid { get; set; }
        public bool Running { get; set; }
        public bool Taf6 { get; set; }

        public System.DateTime InternalBegin { get; set; }
        public System.DateTime InternalEnd { get; set; }

        public override string ToString()
        {
            return string.Format("Begin: {0}, end: {1}, TTID: {2}", Begin, End, Ttid);
        }
    }
}
