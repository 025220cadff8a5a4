/*
 * Requests a gateway self-test; only the method name selfTest is sent.
 */
namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cSelfTestRequest : cJsonRequestBase
    {
        #region Constructors
        public cSelfTestRequest()
        {
            method = "selfTest";
        }
        #endregion
    }
}
