/*
 * Builds the log request: the constructor fixes the method to log, and the time window, start
 * index and count are each sent only when set.
 */
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cLogRequest : cJsonTimeRequestBase
    {
        #region Properties
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int? fromindex;

        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int? count;
        #endregion

        #region Constructors
        public cLogRequest()
        {
            method = "log";
        }
        #endregion

    }
}
