using System;

namespace TRuDI.HanAdapter.EvteLix
{
    public static class cStringConverter
    {
        /// <summary>Hex text (two digits a byte, either case) to bytes.</summary>
        public static byte[] StringToByteArray(string hex) => Convert.FromHexString(hex);
    }
}
