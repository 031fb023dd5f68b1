/*
 * Try-style read of the race-signal snapshot with its per-field availability flags.
 */
namespace DalroLia.V2.Contracts;

public interface IModuleRaceSignalTelemetryReader
{
    bool TryReadRaceSignals(out ModuleRaceSignalTelemetrySnapshot snapshot);
}
