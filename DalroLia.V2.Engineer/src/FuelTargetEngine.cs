/*
 * Computes how much fuel, and for cars with virtual energy how much NRG, the car needs to reach
 * the estimated finish. It turns one FuelTargetInput into one FuelTargetResult and changes nothing
 * else. Evaluate checks the session type and the input ranges, then asks RaceFinishPolicy for the
 * required amounts. A need above a full tank or above 100% NRG becomes a multi-stop result;
 * otherwise the targets are rounded up to pit-menu steps. Every outcome other than Calculated
 * fills its targets with NaN rather than zero.
 */
using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Engineer;

/// <summary>Invoer voor de pure Fuel Target-evaluator.</summary>
public sealed class FuelTargetInput
{
    public string SessionType { get; set; }
    public double EstimatedRaceLapsRemaining { get; set; }
    public double FuelLitres { get; set; }
    public double FuelPerLap { get; set; }
    public double TankCapacityLitres { get; set; }
    /// <summary>
    /// Reserve as a percentage of tank capacity. Evaluate accepts only 0 to 20, and uses the same
    /// figure as NRG percentage points.
    /// </summary>
    public double ReservePercent { get; set; }
    public bool   HasVirtualEnergy { get; set; }
    public double VirtualEnergyPerLapPercent { get; set; }
}

/// <summary>
/// Uitkomst van de Fuel Target Engine.
/// NRG is expliciet 0-100 procent.
/// </summary>
public sealed class FuelTargetResult
{
    public FuelTargetState State { get; set; }
    public string StatusCode { get; set; }
    public string Reason { get; set; }
    public double RaceLapsRemaining { get; set; }
    public double FuelPerLap { get; set; }
    public double TargetFuelLitres { get; set; }
    public double TargetFuelPercent { get; set; }
    public double FuelToAddLitres { get; set; }
    public bool   HasVirtualEnergyTarget { get; set; }
    /// <summary>
    /// Whole-percent NRG target; it stays NaN when the car has no virtual energy or the result is
    /// not Calculated.
    /// </summary>
    public double TargetVirtualEnergyPercent { get; set; }
}

/// <summary>
/// Berekent de geschatte finishbehoefte aan brandstof.
/// Deze evaluator is side-effect-vrij en bevat geen pit-automatisering.
/// </summary>
public sealed class FuelTargetEngine
{
    public FuelTargetResult Evaluate(FuelTargetInput input)
    {
        if (input == null) return NoData("Fuel Target-invoer ontbreekt.");
        // Any session type that contains RACE in any case passes, such as "Race" or "RACE 2"; a
        // null session type counts as not a race.
        if (!IsRace(input.SessionType))
            return Result(FuelTargetState.NotRace, "GEEN RACE",
                          "Fuel Lock is uitsluitend actief in een race.");

        // Fuel up to 5% above tank capacity is accepted, e.g. up to 94.5 L in a 90 L tank; the
        // reserve must lie between 0 and 20.
        if (!ValidPositive(input.EstimatedRaceLapsRemaining) ||
            !ValidPositive(input.FuelPerLap) ||
            !ValidPositive(input.TankCapacityLitres) ||
            !IsFinite(input.FuelLitres) ||
            input.FuelLitres < 0 ||
            input.FuelLitres > input.TankCapacityLitres * 1.05 ||
            !IsFinite(input.ReservePercent) ||
            input.ReservePercent < 0 ||
            input.ReservePercent > 20)
            return NoData("Resterende ronden, tankinhoud of verbruik is nog niet betrouwbaar.");

        // Fuel reserve in litres: 10% of a 90 L tank gives 9 L.
        var reserveLiters = input.TankCapacityLitres * input.ReservePercent / 100.0;
        var finishLiters  = RaceFinishPolicy.RequiredResource(input.EstimatedRaceLapsRemaining,
                                                              input.FuelPerLap,
                                                              reserveLiters);
        if (!IsFinite(finishLiters))
            return NoData("Finishbrandstof kan niet veilig berekend worden.");

        // The 0.001 L margin stops a need equal to the tank, up to float error, from being
        // reported as multi-stop.
        if (finishLiters > input.TankCapacityLitres + 0.001)
            return MultiStop(input, "Een volle tank kan de geschatte finish nog niet halen.");

        var energy = input.HasVirtualEnergy;
        var energyTarget = double.NaN;
        if (energy)
        {
            // Fuel is checked first, so a fuel multi-stop is reported even when the NRG data is
            // missing.
            if (!ValidPositive(input.VirtualEnergyPerLapPercent))
                return NoData("Hypercar NRG-verbruik is nog niet betrouwbaar.");
            energyTarget = RaceFinishPolicy.RequiredResource(input.EstimatedRaceLapsRemaining,
                                                             input.VirtualEnergyPerLapPercent,
                                                             input.ReservePercent);
            if (!IsFinite(energyTarget))
                return NoData("Finish-NRG kan niet veilig berekend worden.");
            if (energyTarget > 100.001)
                return MultiStop(input, "100% Virtual Energy kan de geschatte finish nog niet halen.");
            // Rounded up to a whole percent, e.g. 63.2 becomes 64.
            energyTarget = RoundUp(energyTarget, 1.0);
        }

        // Rounded up to 0.1 L, e.g. 42.03 becomes 42.1.
        var exactFuelTarget = RoundUp(finishLiters, 0.1);
        // The litre target is snapped to the whole tank percentage above it: 42.1 L in a 90 L tank
        // is 46.8%, rounded up to 47%, so the target becomes 42.3 L. The percent is capped at 100
        // and the litres at tank capacity.
        var percent = RoundUp(exactFuelTarget / input.TankCapacityLitres * 100.0, 1.0);
        percent = Math.Min(100.0, percent);
        exactFuelTarget = Math.Min(input.TankCapacityLitres, percent / 100.0 * input.TankCapacityLitres);

        return new FuelTargetResult
        {
            State = FuelTargetState.Calculated,
            StatusCode = "BEREKEND",
            Reason = "Finishbrandstof bevat minimaal een ronde reserve, of de hogere ingestelde reserve.",
            RaceLapsRemaining = input.EstimatedRaceLapsRemaining,
            FuelPerLap = input.FuelPerLap,
            TargetFuelLitres = exactFuelTarget,
            TargetFuelPercent = percent,
            FuelToAddLitres = Math.Max(0, exactFuelTarget - input.FuelLitres),
            HasVirtualEnergyTarget = energy,
            TargetVirtualEnergyPercent = energyTarget
        };
    }

    /// <summary>
    /// Keeps laps and consumption for display, but leaves every target NaN and
    /// HasVirtualEnergyTarget false.
    /// </summary>
    private static FuelTargetResult MultiStop(FuelTargetInput input, string reason)
        => new FuelTargetResult
        {
            State = FuelTargetState.MultiStopRequired,
            StatusCode = "NOG GEEN FINAL STOP",
            Reason = reason,
            RaceLapsRemaining = input.EstimatedRaceLapsRemaining,
            FuelPerLap = input.FuelPerLap,
            TargetFuelLitres = double.NaN,
            TargetFuelPercent = double.NaN,
            FuelToAddLitres = double.NaN,
            TargetVirtualEnergyPercent = double.NaN
        };

    /// <summary>
    /// Unlike MultiStop, this also blanks race laps and consumption with NaN.
    /// </summary>
    private static FuelTargetResult NoData(string reason)
    {
        var result = Result(FuelTargetState.NoData, "LEREN", reason);
        result.RaceLapsRemaining = double.NaN;
        result.FuelPerLap = double.NaN;
        return result;
    }

    private static FuelTargetResult Result(
        FuelTargetState state, string status, string reason)
        => new FuelTargetResult
        {
            State = state,
            StatusCode = status,
            Reason = reason,
            TargetFuelLitres = double.NaN,
            TargetFuelPercent = double.NaN,
            FuelToAddLitres = double.NaN,
            TargetVirtualEnergyPercent = double.NaN
        };

    /// <summary>
    /// The 1e-7 slack stops float noise from adding a step: 42.00000000001 with step 0.1 stays
    /// 42.0, while 42.03 becomes 42.1.
    /// </summary>
    private static double RoundUp(double value, double step)
        => Math.Ceiling(value / step - 1e-7) * step;
    private static bool IsRace(string sessionType)
        => (sessionType ?? string.Empty)
            .IndexOf("RACE", StringComparison.OrdinalIgnoreCase) >= 0;
    private static bool ValidPositive(double value)
        => IsFinite(value) && value > 0;
    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
