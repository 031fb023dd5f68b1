/*
 * Data carriers for telemetry: a raw sample at a time, and a value placed at a requested time
 * whose setters only this assembly can use.
 */
namespace DalroLia.V2.Contracts
{
    public sealed class DebriefTelemetrySample
    {
        public double TimeSeconds { get; set; }
        public double Value { get; set; }
    }

    public sealed class DebriefAlignedValue
    {
        public double TimeSeconds { get; internal set; }
        public double? Value { get; internal set; }
        public double? SourceTimeSeconds { get; internal set; }
        public double? AgeSeconds { get; internal set; }
    }
}
