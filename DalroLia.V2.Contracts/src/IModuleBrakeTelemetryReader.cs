/*
 * Try-style read of a brake telemetry snapshot through an out parameter.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleBrakeTelemetryReader
    {
        bool TryReadBrakeTelemetry(out ModuleBrakeTelemetrySnapshot snapshot);
    }
}
