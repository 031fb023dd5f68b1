/*
 * Four try-style reads: speed in km/h, fuel in litres, fuel per lap and current lap number.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleTelemetryReader
    {
        bool TryReadSpeedKmh(out double speedKmh);

        bool TryReadFuelLitres(out double fuelLitres);

        bool TryReadFuelPerLap(out double fuelPerLap);

        bool TryReadCurrentLap(out int currentLap);
    }
}
