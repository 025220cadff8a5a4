/*
 * Models the usage-point-info response: CreateInstance deserializes the text into cUsagePointInfo,
 * which lists each database with its channels and record count alongside the tariff profile, the
 * emts list, names and the transparency flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cDatabaseInfo
    {
        #region Properties
        public List<cChannel> channels;
        /// <summary>
        /// No converter is attached here, but Json.NET still reads enums from either the name or
        /// the number, so daily and 3 both map to eDatabaseType.daily.
        /// </summary>
        [JsonProperty("database")]
        public eDatabaseType databaseType;
        public int records;
        #endregion
    }

    public class cLogInfo
    {
        #region Properties

        public int records;
        #endregion
    }

    public class cUsagePointInfo
    {
        #region Properties
        public List<cDatabaseInfo> databases;

        public List<string> emts;

        [JsonProperty("taf-profile")]
        public string tafProfile;

        /// <summary>
        /// Stays false when the member is absent from the response.
        /// </summary>
        [JsonProperty("transparency-bit")]
        public bool transparencyBit;

        [JsonProperty("usage-point-id")]
        public string usagePointId;

        [JsonProperty("usage-point-name")]
        public string usagePointName;
        #endregion
    }

    public class cUsagePointInfoResponse : cJsonResponseBase
    {
        #region Properties

        [JsonProperty("usage-point-info")]
        public cUsagePointInfo usagePointInfo;
        #endregion

        #region Methods
        public static cUsagePointInfoResponse CreateInstance(string contentString)
        {
            return JsonConvert.DeserializeObject<cUsagePointInfoResponse>(contentString);
        }
        #endregion
    }
}
