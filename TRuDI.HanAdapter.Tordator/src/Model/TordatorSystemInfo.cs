namespace TRuDI.HanAdapter.Tordator.Model
{
    /// <summary>
    /// Property names match the JSON keys of the gateway's system info reply.
    /// </summary>
    public class TordatorSystemInfo
    {
        public string serialnumber { get; set; }
        public string firmware { get; set; }
    }
}
