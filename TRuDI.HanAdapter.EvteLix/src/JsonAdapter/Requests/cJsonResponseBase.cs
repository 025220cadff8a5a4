/*
 * Adds the fields shared by responses; deserialization throws when version is absent, while
 * elapsed-time may be missing.
 */
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public abstract class cJsonResponseBase : cJsonBase
    {
        #region Properties
        [JsonProperty("elapsed-time")]
        public string elapsedTime;

        [JsonProperty("version", Required = Required.Always)]
        public string interfaceVersion;
        #endregion
    }
}
