/*
 * Try-style read of the virtual energy level as a percentage.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleEnergyTelemetryReader
    {
        bool TryReadVirtualEnergyPercent(out double percent);
    }
}
