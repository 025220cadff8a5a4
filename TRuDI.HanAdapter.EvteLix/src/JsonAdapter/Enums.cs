/*
 * Enumerations for the gateway JSON adapter: database kinds for readings and usage-point data,
 * method kinds and tariff states, each numbered from zero.
 */
namespace TRuDI.HanAdapter.EvteLix.JsonAdapter
{
    public enum eDatabaseType
    {
        origin = 0,
        derived = 1,
        calculated = 2,
        daily = 3
    }

    public enum eJSonMethodType
    {
        smgw_info = 0,
        user_info = 1,
        usage_point_info = 2,
        log = 3,
        readings = 4,
        selfTest = 5
    }

    public enum eTafState
    {
        ready = 0,
        running = 1,
        archive = 2,
        Disabled = 3
    }
}
