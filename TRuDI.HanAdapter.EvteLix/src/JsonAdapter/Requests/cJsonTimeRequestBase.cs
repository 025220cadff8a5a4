/*
 * Adds an optional time window to requests; a null bound is left out of the JSON, and a set bound
 * is written as whole seconds with a literal Z.
 */
using System;
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public abstract class cJsonTimeRequestBase : cJsonRequestBase
    {
        #region Properties
        [JsonProperty("fromtime", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? fromTime;

        [JsonProperty("totime", Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? toTime;
        #endregion
    }
}
