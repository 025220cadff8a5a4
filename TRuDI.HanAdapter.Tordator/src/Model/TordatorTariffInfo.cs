namespace TRuDI.HanAdapter.Tordator.Model
{
    /// <summary>
    /// Property names match the JSON keys of the gateway's tariff reply.
    /// </summary>
    public class TordatorTariffInfo
    {
        public string id { get; set; }
        public string name { get; set; }
        public string taf { get; set; }
    }
}
