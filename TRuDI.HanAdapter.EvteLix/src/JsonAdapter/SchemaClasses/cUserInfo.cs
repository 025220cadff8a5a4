/*
 * Describes the user-info payload as a list of usage points, each with billing periods, meters,
 * tariff data and identifiers. Times are kept as raw strings, except the capture time, which is
 * parsed into a TimeSpan.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.SchemaClasses
{
    public class cBillingPeriod
    {
        [JsonProperty("start-time")]
        public string startTime;

        [JsonProperty("end-time")]
        public string endTime;
    }

    public class cMeter
    {
        [JsonProperty("meter-id")]
        public string meterId;
    }

    public class cUsagePoint
    {
        /// <summary>
        /// Json.NET falls back to a case-insensitive name match, so a lowercase billing-periods
        /// member also binds here.
        /// </summary>
        [JsonProperty("billing-Periods")]
        public List<cBillingPeriod> billingPeriods;

        private TimeSpan _captureTime;

        /// <summary>
        /// Parsed from a string such as 00:15:00; text that TimeSpan cannot parse makes
        /// deserialization throw.
        /// </summary>
        [JsonProperty("capture-time")]
        public TimeSpan captureTime
        {
            get { return _captureTime; }
            set { _captureTime = value; }
        }

        [JsonProperty("delivery-id")]
        public string deliveryId;

        [JsonProperty("end-time")]
        public string endTime;

        [JsonProperty("meter")]
        public List<cMeter> meters;

        [JsonProperty("metering-point-id")]
        public string meteringPointId;

        [JsonProperty("start-time")]
        public string startTime;

        [JsonProperty("taf-number")]
        public string tafNumber;

        [JsonProperty("usage-point-id")]
        public string usagePointId;

        [JsonProperty("usage-point-name")]
        public string usagePointName;

        /// <summary>
        /// The initializer runs before Json.NET fills the object, so running remains when taf-state
        /// is absent; a present value is read by name or number.
        /// </summary>
        [JsonProperty("taf-state")]
        public eTafState tafState = eTafState.running;

        /// <summary>
        /// Likewise stays true when the member is missing from the JSON.
        /// </summary>
        [JsonProperty("on-demand-profile-configured")]
        public bool hasOnDemandDeliveryRef = true;
    }

    public class cUserInfo
    {
        #region Data members

        [JsonProperty("usage-points")]
        public List<cUsagePoint> usagePoints;
        #endregion
    }
}
