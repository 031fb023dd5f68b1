/*
 * Try-style read of a tyre telemetry snapshot through an out parameter.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleTyreTelemetryReader
    {
        bool TryReadTyreTelemetry(out ModuleTyreTelemetrySnapshot snapshot);
    }
}
