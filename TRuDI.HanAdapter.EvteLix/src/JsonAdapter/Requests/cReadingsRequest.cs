/*
 * Builds a readings request for one usage point and database, optionally narrowed to given
 * channels and to the time window from the base.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cReadingsRequest : cJsonTimeRequestBase
    {
        #region Properties
        [JsonProperty("usage-point-id", Required = Required.Always)]
        public string usagePointId;

        /// <summary>
        /// StringEnumConverter writes the member name, so eDatabaseType.daily is sent as daily
        /// rather than 3.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        [JsonConverter(typeof(StringEnumConverter))]
        public eDatabaseType database;

        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public List<cChannel> channels;

        [JsonProperty("last-reading", Required = Required.Always)]
        public bool lastReading;
        #endregion

        #region Constructors
        public cReadingsRequest()
        {
            method = "readings";
        }
        #endregion
    }
}
