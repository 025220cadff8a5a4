/*
 * Requests gateway information; the serialized body holds just the method name smgw-info.
 */
namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cSmgwInfoRequest : cJsonRequestBase
    {
        #region Constructors
        public cSmgwInfoRequest()
        {
            method = "smgw-info";
        }
        #endregion
    }
}
