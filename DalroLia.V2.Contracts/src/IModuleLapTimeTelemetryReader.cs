/*
 * Separate try-style reads for the last and best lap times in seconds.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleLapTimeTelemetryReader
    {
        bool TryReadLastLapSeconds(out double seconds);
        bool TryReadBestLapSeconds(out double seconds);
    }
}
