/*
 * Models the readings response: CreateInstance deserializes text into cReadings, whose channels
 * reuse cChannel, so a returned channel lacking an obis code makes deserialization throw.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cReadings
    {
        #region Properties
        public List<cChannel> channels;
        public bool incomplete;
        public int records;
        #endregion
    }

    public class cReadingsResponse : cJsonResponseBase
    {
        #region Properties
        public cReadings readings;
        #endregion

        #region Methods
        public static cReadingsResponse CreateInstance(string contentString)
        {
            return JsonConvert.DeserializeObject<cReadingsResponse>(contentString);
        }
        #endregion
    }
}
