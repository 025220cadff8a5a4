/*
 * Pairs the user-info request, which sends only its method name, with its response, whose
 * user-info object CreateInstance parses into the schema class tree.
 */
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cUserInfoRequest : cJsonRequestBase
    {
        #region Constructors
        public cUserInfoRequest()
        {
            method = "user-info";
        }
        #endregion
    }

    public class cUserInfoResponse : cJsonResponseBase
    {
        #region Properties
        [JsonProperty("user-info")]
        public SchemaClasses.cUserInfo userInfo;
        #endregion

        #region Methods
        public static cUserInfoResponse CreateInstance(string contentString)
        {
            return JsonConvert.DeserializeObject<cUserInfoResponse>(contentString);
        }
        #endregion
    }
}
