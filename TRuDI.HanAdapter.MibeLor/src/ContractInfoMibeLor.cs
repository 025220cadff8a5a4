using TRuDI.HanAdapter.Interface;

namespace TRuDI.HanAdapter.MibeLor
{
    public class ContractInfoMibeLor : ContractInfo
    {
        /// <summary>The TAF profile as read from the gateway, with its signature when it was signed.</summary>
        public byte[] TafProfile { get; set; }

        /// <summary>Seconds between two values of the original value list.</summary>
        public uint CapturePeriod { get; set; }
    }
}
