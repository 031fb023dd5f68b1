/*
 * Contract for a module that receives ModuleRejoinTelemetrySnapshot updates pushed into it.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaRejoinInputSink
    {
        void UpdateRejoinTelemetry(ModuleRejoinTelemetrySnapshot snapshot);
    }
}
