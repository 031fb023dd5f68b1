/*
 * Advises when the final pit stop can be taken so that a full fuel/NRG stint reaches the estimated
 * finish. It stores nothing and never drives the pit menu. Evaluate works out the laps left on
 * current fuel and on virtual energy and takes the shorter as the stint. It asks
 * StrategyRaceProjectionEngine for the remaining race laps and compares them with a full stint
 * minus one reserve lap. The verdict is picked in a fixed order: finish without a stop, box this
 * lap, window open, window approaching, wait. Missing or implausible data gives a NoData result.
 */
using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Engineer;

/// <summary>Invoer voor het read-only pitadvies uit de centrale snapshot.</summary>
public sealed class PitWindowAdvisorInput
{
    public string SessionType { get; set; }
    public double SessionTimeLeftSeconds { get; set; }
    public int CurrentLap { get; set; }
    public int TotalLaps { get; set; }
    public double LastLapSeconds { get; set; }
    public double BestLapSeconds { get; set; }
    public double FuelLitres { get; set; }
    public double FuelPerLap { get; set; }
    public double UsableTankCapacityLitres { get; set; }
    public double VirtualEnergyPercent { get; set; }
    public double VirtualEnergyPerLapPercent { get; set; }
}

/// <summary>Adviesresultaat voor de Engineer-pitwindowkaart.</summary>
public sealed class PitWindowAdvisorResult
{
    public PitWindowAdvisorState State { get; set; }
    public string StatusCode { get; set; }
    public string Reason { get; set; }
    public double FuelLapsRemaining { get; set; }
    public double VirtualEnergyLapsRemaining { get; set; }
    public double StintLapsRemaining { get; set; }
    public string LimitingResource { get; set; }
    public double EstimatedRaceLapsRemaining { get; set; }
    public double LapsUntilWindow { get; set; }
    public double ReferenceLapSeconds { get; set; }
    public StrategyRaceProjectionResult FinishProjection { get; set; }
}

/// <summary>
/// Beoordeelt wanneer het geschatte finish-first window met de geldende reserve opent.
/// De engine persisteert niets en stuurt geen pitmenu aan.
/// </summary>
public sealed class PitWindowAdvisorEngine
{
    /// <summary>
    /// One reserve lap is kept both when judging a finish without a stop and when sizing a full
    /// stint.
    /// </summary>
    private const double FinishReserveLaps = 1.0;
    /// <summary>
    /// BOX THIS LAP fires when 1.35 stint laps or fewer remain.
    /// </summary>
    private const double BoxThisLapFuelLaps = FinishReserveLaps + 0.35;
    private const double ApproachingWindowLaps = 2.0;

    public PitWindowAdvisorResult Evaluate(PitWindowAdvisorInput input)
    {
        if (input == null) return NoData("Pitwindow-invoer ontbreekt.");

        // Fuel counts only with positive consumption and at most 105% of the usable tank capacity.
        var fuelValid = IsFinite(input.FuelLitres) && input.FuelLitres >= 0 &&
                        IsFinite(input.FuelPerLap) && input.FuelPerLap > 0 &&
                        IsFinite(input.UsableTankCapacityLitres) &&
                        input.UsableTankCapacityLitres > 0 &&
                        input.FuelLitres <= input.UsableTankCapacityLitres * 1.05;
        // A per-lap NRG use above 50% is rejected, so a full NRG stint is always at least two
        // laps.
        var energyValid = IsFinite(input.VirtualEnergyPercent) &&
                          input.VirtualEnergyPercent >= 0 &&
                          input.VirtualEnergyPercent <= 100 &&
                          IsFinite(input.VirtualEnergyPerLapPercent) &&
                          input.VirtualEnergyPerLapPercent > 0 &&
                          input.VirtualEnergyPerLapPercent <= 50;
        var fuelLaps = fuelValid ? input.FuelLitres / input.FuelPerLap : double.NaN;
        var energyLaps = energyValid
                       ? input.VirtualEnergyPercent / input.VirtualEnergyPerLapPercent
                       : double.NaN;
        // Either resource may be NaN; the stint is the smaller available one, e.g. fuel 12.5 laps
        // and NRG 10.8 laps give 10.8 with NRG limiting.
        var stintLaps = MinimumAvailable(fuelLaps, energyLaps);
        var limiting = LimitingResource(fuelLaps, energyLaps);

        // Outside a race the stint figures are still returned for display, while the race fields
        // stay NaN.
        if (!IsRace(input.SessionType))
            return Result(
                PitWindowAdvisorState.NotRace, "GEEN RACE",
                "Pitadvies is uitsluitend actief in een racesessie.",
                fuelLaps, energyLaps, stintLaps, limiting, double.NaN, double.NaN, double.NaN);

        var projection = StrategyRaceProjectionEngine.Evaluate(new StrategyRaceProjectionInput
        {
            TotalLaps = input.TotalLaps,
            CurrentLap = input.CurrentLap,
            TimeLeftSeconds = input.SessionTimeLeftSeconds,
            LastLapSeconds = input.LastLapSeconds,
            BestLapSeconds = input.BestLapSeconds
        });
        var referenceLap = projection.ReferenceLapSeconds;
        // Race laps are used only when the projection is known and its clock has not expired
        // unconfirmed.
        var raceLaps = projection.Known && !projection.ClockExpiredUnconfirmed
                     ? projection.RemainingLaps
                     : double.NaN;

        // Needs at least one lap to go and at least one valid resource.
        if (!IsFinite(raceLaps) || raceLaps < 1.0 || (!fuelValid && !energyValid))
            return NoData("Racetijd of bruikbare Fuel/NRG-stintdata is nog niet betrouwbaar.", projection);

        var maxFuelLaps = fuelValid
                        ? input.UsableTankCapacityLitres / input.FuelPerLap
                        : double.NaN;
        var maxEnergyLaps = energyValid
                          ? 100.0 / input.VirtualEnergyPerLapPercent
                          : double.NaN;
        var maxStintLaps = MinimumAvailable(maxFuelLaps, maxEnergyLaps);
        // Example: 100 L at 3 L/lap is 33.3 laps and 100% NRG at 3.2%/lap is 31.25 laps. The full
        // stint is therefore 31.25 laps, minus 1 reserve lap, giving 30.25.
        var fullStintCapacity = maxStintLaps - FinishReserveLaps;
        // A capacity below one lap means a full stint covers less than two laps, which is too
        // short to plan a window.
        if (!IsFinite(stintLaps) || !IsFinite(fullStintCapacity) || fullStintCapacity < 1.0)
            return NoData("De berekende race- of stintafstand is ongeldig.", projection);

        // With 40 race laps and a capacity of 30.25, the window opens in 9.75 laps, which gives
        // WACHTEN. At 2 laps or fewer it would give WINDOW NADERT.
        var lapsUntilWindow = Math.Max(0.0, raceLaps - fullStintCapacity);

        // Since raceLaps is at least 1, this needs at least 2 stint laps, so it never overlaps the
        // BOX THIS LAP case below.
        if (stintLaps >= raceLaps + FinishReserveLaps)
            return Result(
                PitWindowAdvisorState.FinishWithoutStop, "UITRIJDEN",
                "De huidige Fuel/NRG-voorraad kan de raceafstand met reserve afdekken.",
                fuelLaps, energyLaps, stintLaps, limiting, raceLaps,
                lapsUntilWindow, referenceLap, projection);

        // Only a plain "NRG" limit gets the energy text; "FUEL + NRG" gets the fuel text.
        if (stintLaps <= BoxThisLapFuelLaps)
            return Result(
                PitWindowAdvisorState.BoxThisLap, "BOX THIS LAP",
                limiting == "NRG"
                    ? "De veilige Virtual Energy-reserve wordt deze stint bereikt."
                    : "De veilige brandstofreserve wordt deze stint bereikt.",
                fuelLaps, energyLaps, stintLaps, limiting, raceLaps,
                lapsUntilWindow, referenceLap, projection);

        if (lapsUntilWindow <= 0.0)
            return Result(
                PitWindowAdvisorState.WindowOpen, "WINDOW OPEN",
                "Een volle veilige stint kan nu de geschatte finish bereiken.",
                fuelLaps, energyLaps, stintLaps, limiting, raceLaps,
                0.0, referenceLap, projection);

        if (lapsUntilWindow <= ApproachingWindowLaps)
            return Result(
                PitWindowAdvisorState.WindowApproaching, "WINDOW NADERT",
                "Het veilige final-stop window opent binnen ongeveer twee ronden.",
                fuelLaps, energyLaps, stintLaps, limiting, raceLaps,
                lapsUntilWindow, referenceLap, projection);

        return Result(
            PitWindowAdvisorState.Wait, "WACHTEN",
            "Een stop nu kan de finish nog niet met een volle veilige stint bereiken.",
            fuelLaps, energyLaps, stintLaps, limiting, raceLaps,
            lapsUntilWindow, referenceLap, projection);
    }

    private static bool IsRace(string sessionType)
        => (sessionType ?? string.Empty).Trim().IndexOf("RACE", StringComparison.OrdinalIgnoreCase) >= 0;
    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Skips NaN, infinite or negative values and returns NaN when neither value is available.
    /// </summary>
    private static double MinimumAvailable(double first, double second)
    {
        var firstAvailable = IsFinite(first) && first >= 0;
        var secondAvailable = IsFinite(second) && second >= 0;
        if (firstAvailable && secondAvailable) return Math.Min(first, second);
        if (firstAvailable) return first;
        if (secondAvailable) return second;
        return double.NaN;
    }

    private static string LimitingResource(double fuelLaps, double energyLaps)
    {
        var fuelAvailable = IsFinite(fuelLaps) && fuelLaps >= 0;
        var energyAvailable = IsFinite(energyLaps) && energyLaps >= 0;
        if (fuelAvailable && energyAvailable)
        {
            // Resources within 0.05 laps of each other are reported together.
            if (Math.Abs(fuelLaps - energyLaps) < 0.05) return "FUEL + NRG";
            return energyLaps < fuelLaps ? "NRG" : "FUEL";
        }

        if (energyAvailable) return "NRG";
        if (fuelAvailable) return "FUEL";
        return "GEEN";
    }

    /// <summary>
    /// Every figure is NaN and the limit is GEEN, but a projection already computed is kept for
    /// display.
    /// </summary>
    private static PitWindowAdvisorResult NoData(string reason, StrategyRaceProjectionResult projection = null)
        => Result(PitWindowAdvisorState.NoData, "GEEN DATA", reason,
                  double.NaN, double.NaN, double.NaN, "GEEN", double.NaN,
                  double.NaN, double.NaN, projection);

    /// <summary>
    /// A null limiting resource is stored as GEEN.
    /// </summary>
    private static PitWindowAdvisorResult Result(
        PitWindowAdvisorState state, string status, string reason,
        double fuelLaps, double energyLaps, double stintLaps, string limitingResource,
        double raceLaps, double lapsUntilWindow, double referenceLap,
        StrategyRaceProjectionResult projection = null)
        => new PitWindowAdvisorResult
        {
            State = state,
            StatusCode = status,
            Reason = reason,
            FuelLapsRemaining = fuelLaps,
            VirtualEnergyLapsRemaining = energyLaps,
            StintLapsRemaining = stintLaps,
            LimitingResource = limitingResource ?? "GEEN",
            EstimatedRaceLapsRemaining = raceLaps,
            LapsUntilWindow = lapsUntilWindow,
            ReferenceLapSeconds = referenceLap,
            FinishProjection = projection
        };
}
