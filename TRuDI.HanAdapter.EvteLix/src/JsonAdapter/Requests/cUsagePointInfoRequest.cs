/*
 * Builds a usage-point-info request for one required usage point id, with an optional database
 * selector.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cUsagePointInfoRequest : cJsonRequestBase
    {
        #region Properties
        [JsonProperty("usage-point-id", Required = Required.Always)]
        public string usagePointId;

        /// <summary>
        /// Left out when null; when set, StringEnumConverter writes the name, for example derived
        /// rather than 1.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public eDatabaseType? database;
        #endregion

        #region Constructors
        public cUsagePointInfoRequest()
        {
            method = "usage-point-info";
        }
        #endregion
    }
}
