/*
 * Self-test reply carrying just the shared method, version and elapsed-time fields.
 */
using Newtonsoft.Json;

namespace TRuDI.HanAdapter.EvteLix.JsonAdapter.Requests
{
    public class cSelfTestResponse : cJsonResponseBase
    {
    }
}
