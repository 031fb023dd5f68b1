/*
 * Contract for a module that receives ModuleIFlagsTelemetrySnapshot updates pushed into it.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaIFlagsInputSink
    {
        void UpdateIFlags(ModuleIFlagsTelemetrySnapshot snapshot);
    }
}
