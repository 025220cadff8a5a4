/*
 * Models the log response: cLogResponse wraps a logbook whose entries each describe one event, and
 * CreateInstance turns response text into this tree using default serializer settings. The
 * incomplete flag and records count arrive alongside the entries.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cLogbook
    {
        #region Properties

        public List<cLogEntry> entries;
        public bool incomplete;
        public int records;
        #endregion
    }

    public class cLogEntry
    {
        #region Properties

        [JsonProperty("event-id")]
        public int eventId;

        [JsonProperty("event-sub-id")]
        public int eventSubId;

        public int index;
        public int level;
        public string message;
        public int outcome;
        public DateTime time;

        [JsonProperty("vendor-id")]
        public string vendorId;

        public string version;

        [JsonProperty("subject-identity")]
        public string subjectIdentity;

        [JsonProperty("user-identity")]
        public string userIdentity;

        #endregion
    }

    public class cLogResponse : cJsonResponseBase
    {
        #region Properties

        [JsonProperty("log")]
        public cLogbook logbook;
        #endregion

        #region Methods

        /// <summary>
        /// Throws if method or version is missing from the text; entry members absent from the JSON
        /// keep their defaults, such as zero for the event ids.
        /// </summary>
        public static cLogResponse CreateInstance(string contentString)
        {
            return JsonConvert.DeserializeObject<cLogResponse>(contentString);
        }

        #endregion
    }
}
