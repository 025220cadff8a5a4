using System;
using System.Globalization;
using TRuDI.Models.BasicData;

namespace TRuDI.HanAdapter.EvteLix
{
    /// <summary>
    /// The status of a reading: the gateway's and the meter's status word, as hex separated by '-'
    /// ("smgw-meter").
    /// </summary>
    public class cStatusWordCombined
    {
        public cStatusWord statusWordSMGW;
        public cStatusWord statusWordMeter;

        /// <summary>Throws a FormatException unless the text is two hex words separated by '-'.</summary>
        public static cStatusWordCombined Parse(string cosemStatus)
        {
            var words = cosemStatus.Split('-');
            if (words.Length != 2)
            {
                throw new FormatException($"Not a status word pair: {cosemStatus}");
            }

            return new cStatusWordCombined
            {
                statusWordSMGW = new cStatusWord(uint.Parse(words[0], NumberStyles.HexNumber)),
                statusWordMeter = new cStatusWord(uint.Parse(words[1], NumberStyles.HexNumber)),
            };
        }

        /// <summary>The StatusPTB value the pair means: the most severe flag of either word.</summary>
        public byte GetPtbStatusWord()
        {
            bool Any(uint flag) => statusWordSMGW.Has(flag) || statusWordMeter.Has(flag);
            var status = Any(cStatusWord.FatalError) ? StatusPTB.Fatal
                : Any(cStatusWord.ClockInvalid) ? StatusPTB.ErrorRetry
                : Any(cStatusWord.TemporaryError) ? StatusPTB.Error
                : Any(cStatusWord.Warning) ? StatusPTB.Warning
                : StatusPTB.Ok;
            return (byte)status;
        }
    }

    /// <summary>A status word and its bits.</summary>
    public class cStatusWord
    {
        /// <summary>The gateway passes the meter's values and status on unchanged.</summary>
        public const uint Transparency = 0x01;
        public const uint Warning = 0x02;
        public const uint TemporaryError = 0x04;
        public const uint ClockInvalid = 0x08;
        public const uint FatalError = 0x10;

        public cStatusWord(uint value)
        {
            this.value = value;
        }

        public uint value;

        public bool transparencybit => Has(Transparency);

        public bool Has(uint flag) => (value & flag) != 0;
    }
}
