/*
 * Contract for a sink that accepts each new IFlags telemetry snapshot.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaIFlagsInputSink
    {
        void UpdateIFlags(ModuleIFlagsTelemetrySnapshot snapshot);
    }
}
