using System;

namespace TRuDI.HanAdapter.PrireVik.Model
{
    /// <summary>The status of a profile entry (its low byte).</summary>
    [Flags]
    public enum ProfileStatus : byte
    {
        CriticalError = 0x01,
        ClockInvalid = 0x02,
        DataNotValid = 0x04,
        ClockAdjusted = 0x20,
        Gap = 0x40,
        PowerDown = 0x80,
    }

    /// <summary>The status word of a register of the original value list.</summary>
    [Flags]
    public enum OriginalValueListRegisterStatus : uint
    {
        Warning = 0x0001,
        TemporaryError = 0x0002,
        TemporaryCriticalError = 0x0004,
        MissingData = 0x0008,
        LmnCommunicationError = 0x0010,
        ClockInvalid = 0x0020,
        LmnMeterFatalError = 0x0040,
        SmgwFatalError = 0x0080,
    }

    /// <summary>The status of a derived register.</summary>
    [Flags]
    public enum DerivedRegisterStatus : byte
    {
        Warning = 0x01,
        TemporaryError = 0x02,
        TemporaryCriticalError = 0x04,
        FatalError = 0x08,
    }
}
