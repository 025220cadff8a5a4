/*
 * One firmware component of the gateway, listed in ConnectResult after connecting.
 */
namespace TRuDI.HanAdapter.Interface
{
    public class FirmwareVersion
    {
        public string Component { get; set; }
        public string Version { get; set; }
        public string Hash { get; set; }
    }
}
