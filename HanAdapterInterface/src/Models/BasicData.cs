/*
 * A meter reading groups its meters, one reading type and blocks of interval readings, while
 * certificates, firmware components and log entries describe the gateway. XmlBuilder casts the
 * enums to int or byte when it writes them, so changing an enum value changes the document's
 * output.
 */
using System;
using System.Collections.Generic;

namespace TRuDI.Models.BasicData
{
    // The readout's model, which XmlBuilder writes as the readout document.

    public class MeterReading
    {
        /// <summary>
        /// Starts with an empty block list so adapters can add blocks at once. Meters and
        /// ReadingType stay null, and XmlBuilder then leaves those parts out.
        /// </summary>
        public MeterReading()
        {
            IntervalBlocks = new List<IntervalBlock>();
        }

        public string MeterReadingId { get; set; }
        public List<Meter> Meters { get; set; }
        public ReadingType ReadingType { get; set; }
        public List<IntervalBlock> IntervalBlocks { get; set; }
    }

    public class Meter
    {
        public string MeterId { get; set; }
    }

    public class ReadingType
    {
        public PowerOfTenMultiplier PowerOfTenMultiplier { get; set; }
        public Uom? Uom { get; set; }
        /// <summary>
        /// Written unchanged as the scaler element; unlike the nullable fields here, it is always
        /// written.
        /// </summary>
        public short Scaler { get; set; }
        public string ObisCode { get; set; }
        public string QualifiedLogicalName { get; set; }
        public uint? MeasurementPeriod { get; set; }
    }

    public class IntervalBlock
    {
        public Interval Interval { get; set; }
        public List<IntervalReading> IntervalReadings { get; set; }
    }

    public class Interval
    {
        public DateTime Start { get; set; }

        /// <summary>Seconds.</summary>
        public uint Duration { get; set; }
    }

    public class IntervalReading
    {
        /// <summary>
        /// A null value leaves out this reading's value element in the document.
        /// </summary>
        public long? Value { get; set; }
        public Interval TimePeriod { get; set; }
        public DateTime? TargetTime { get; set; }
        public DateTime CaptureTime { get; set; }
        /// <summary>
        /// Cast to byte when written; null leaves out statusPTB.
        /// </summary>
        public StatusPTB? StatusPTB { get; set; }
        public string StatusVendor { get; set; }
        public string Signature { get; set; }
    }

    public class Certificate
    {
        public byte CertId { get; set; }
        /// <summary>
        /// Null leaves out the parentCertId element.
        /// </summary>
        public byte? ParentCertId { get; set; }
        public CertType CertType { get; set; }
        public byte[] CertContent { get; set; }
    }

    /// <summary>The numbers are the certType values of the readout document.</summary>
    public enum CertType
    {
        Signatur = 1,
        SubCA = 2,
        TLS = 3,

        /// <summary>
        /// Each alias shares the number above it, so either name writes the same certType.
        /// </summary>
        SmgwSig = Signatur,
        Issuer = SubCA,
        TlsServer = TLS,
    }

    public class FirmwareComponent
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Checksum { get; set; }
    }

    public class LogEntry
    {
        public uint RecordNumber { get; set; }
        public LogEvent LogEvent { get; set; }
    }

    public class LogEvent
    {
        /// <summary>
        /// Written as the upper-case enum name; null drops the Level element.
        /// </summary>
        public Level? Level { get; set; }
        public string Text { get; set; }
        public Outcome? Outcome { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>Written in capitals (INFO, WARNING, ...).</summary>
    public enum Level
    {
        Info = 1,
        Warning = 2,
        Error = 3,
        Fatal = 4,
        Extension = 5,
    }

    /// <summary>Written as its number.</summary>
    public enum Outcome : byte
    {
        Success = 0,
        Failure = 1,
        PostConditionFailed = 2,
    }

    /// <summary>Rises with severity.</summary>
    public enum StatusPTB : byte
    {
        Ok = 0,
        Warning = 1,
        Error = 2,
        ErrorRetry = 3,
        Fatal = 4,
    }

    /// <summary>The unit codes of the readout document.</summary>
    public enum Uom
    {
        Empty = 0,
        A = 5,
        V = 29,
        Hz = 33,
        W = 38,
        Cubic_meter = 42,
        VA = 61,
        Var = 63,
        VAh = 71,
        Wh = 72,
        Varh = 73,

        /// <summary>
        /// These aliases share their codes, so either name writes the same uom number.
        /// </summary>
        Cubic_metre = Cubic_meter,
        Real_energy = Wh,
    }

    public enum PowerOfTenMultiplier
    {
        None = 0,
        /// <summary>
        /// Value_1 and None are both 0, so either one writes powerOfTenMultiplier 0.
        /// </summary>
        Value_1 = None,
    }

    public enum Kind
    {
        /// <summary>
        /// Cast to int for the ServiceCategory kind. The numbers skip 3, so they aren't
        /// consecutive.
        /// </summary>
        electricity = 0,
        gas = 1,
        water = 2,
        heat = 4,
        cooling = 5,
        communication = 6,
    }
}
