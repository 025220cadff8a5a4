/*
 * Models the gateway information response: CreateInstance deserializes the text, cSmgwInfoResponse
 * holds the smgw-info object, and cSmgwInfo splits it into identity, state, time, certificates and
 * firmware details. Certificates hold a list of WAN entries but only a single HAN entry.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cCertificates
    {
        #region Properties
        [JsonProperty("wan")]
        public List<cWan> wan;

        [JsonProperty("han")]
        public cHan han;
        #endregion
    }

    public class cFirmwareInfo
    {
        #region Data members
        public string component;
        public string version;
        public string hash;
        #endregion
    }

    public class cHan
    {
        #region Data members
        public string tls;
        #endregion
    }

    public class cSmgwInfo
    {
        #region Properties
        [JsonProperty("smgw-id")]
        public string huid;

        [JsonProperty("smgw-state")]
        public string state;

        /// <summary>
        /// Kept as the raw string; no date parsing happens here, so whatever format arrives is
        /// stored unchanged.
        /// </summary>
        [JsonProperty("smgw-time")]
        public string time;

        [JsonProperty("certificates")]
        public cCertificates certificates;

        /// <summary>
        /// A single object rather than a list, so a JSON array in this member makes deserialization
        /// throw.
        /// </summary>
        [JsonProperty("firmware-info")]
        public cFirmwareInfo firmwareInfo;
        #endregion
    }

    public class cSmgwInfoResponse : cJsonResponseBase
    {
        #region Properties
        [JsonProperty("smgw-info")]
        public cSmgwInfo smgwInfo;
        #endregion

        #region Methods
        public static cSmgwInfoResponse CreateInstance(string contentString)
        {
            return JsonConvert.DeserializeObject<cSmgwInfoResponse>(contentString);
        }
        #endregion
    }

    public class cWan
    {
        [JsonProperty("cert-index")]
        public string certIndex;
        public string sig;

        [JsonProperty("sub-ca")]
        public string subca;
    }

}
