/*
 * Defines a measurement channel identified by its OBIS code together with its readings; the same
 * shape goes out in readings requests and comes back in readings and usage-point responses.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cChannel
    {
        #region Properties
        /// <summary>
        /// A channel without obis fails deserialization, and a null obis throws on serialization;
        /// scaler, unit and readings are simply left out when null.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string obis;

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string scaler;

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string unit;

        [JsonProperty(Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public List<cReading> readings;
        #endregion
    }

    public class cReading
    {
        #region Properties

        [JsonProperty("capture-time")]
        public DateTime? captureTime;

        [JsonProperty("cosem-status")]
        public string cosemStatus;

        [JsonProperty("meter-status")]
        public string meterStatus;

        [JsonProperty("owner-number")]
        public string ownerNumber;

        public string signature;

        [JsonProperty("smgw-status")]
        public string smgwStatus;

        [JsonProperty("target-time")]
        public DateTime? targetTime;

        public long value;
        #endregion
    }
}
