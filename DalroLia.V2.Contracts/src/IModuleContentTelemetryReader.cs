/*
 * Try-style read of a content telemetry snapshot through an out parameter.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleContentTelemetryReader
    {
        bool TryReadContentTelemetry(out ModuleContentTelemetrySnapshot snapshot);
    }
}
