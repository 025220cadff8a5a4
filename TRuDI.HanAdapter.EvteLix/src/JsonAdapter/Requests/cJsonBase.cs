/*
 * Root of the request and response types, holding the method name and the date settings that
 * requests serialize with.
 */
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public abstract class cJsonBase
    {
        #region Field Declarations
        protected const string TIMEFORMATUTC = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
        protected JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { DateFormatString = TIMEFORMATUTC };
        #endregion
        #region Properties
        /// <summary>
        /// Required.Always makes serializing a null method throw, and makes deserializing any
        /// response that lacks a method member throw.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string method;
        #endregion
    }
}
