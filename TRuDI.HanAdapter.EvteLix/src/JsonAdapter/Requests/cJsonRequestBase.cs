/*
 * Serializes a request's runtime type, so subclass fields are included, using the shared UTC date
 * format.
 */
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public abstract class cJsonRequestBase : cJsonBase
    {
        #region Methods
        public string GetJsonRequest()
        {
            return JsonConvert.SerializeObject(this, _jsonSettings);
        }
        #endregion
    }
}
