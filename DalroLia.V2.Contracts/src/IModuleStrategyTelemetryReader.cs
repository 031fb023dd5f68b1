/*
 * Try-style reads of the maximum fuel in litres and the total lap count.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleStrategyTelemetryReader
    {
        bool TryReadMaxFuelLitres(out double maxFuelLitres);
        bool TryReadTotalLaps(out int totalLaps);
    }
}
