/*
 * Builds a lap-time debrief for one stored session and decides whether two sessions may be
 * compared. Calculate drops laps outside the chosen lap window, pit-affected laps and laps listed
 * as incidents. From the rest it derives the best lap, mean, spread, fuel and energy averages and
 * the time lost against the median lap. It then picks a Dutch advice text from whichever loss
 * dominates. Comparable requires the same circuit, vehicle and session type and matching
 * conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroLia.V2.Contracts
{
    public sealed class DebriefAnalysis
    {
        public int UsableLaps { get; private set; }
        public double Average { get; private set; }
        public double Best { get; private set; }
        public double Consistency { get; private set; }
        public double Fuel { get; private set; }
        public double Energy { get; private set; }
        public double PitLoss { get; private set; }
        public double IncidentLoss { get; private set; }
        public double PaceLoss { get; private set; }
        public string Tip { get; private set; }

        public static bool Comparable(ModuleDebriefEntry a, ModuleDebriefEntry b)
        {
            return a != null && b != null && a.Snapshot != null && b.Snapshot != null && Same(a.Circuit, b.Circuit) && ConditionsMatch(a, b)
                && Same(a.Snapshot.VehicleKey, b.Snapshot.VehicleKey) && Same(a.Snapshot.SessionType, b.Snapshot.SessionType);
        }

        private static bool ConditionsMatch(ModuleDebriefEntry a, ModuleDebriefEntry b)
        {
            // Temperatures are compared only when both entries still carry their snapshot's
            // auto-detected conditions text; otherwise the Conditions strings must match. Example:
            // air 21.0 and 22.5 pass (1.5 ≤ 2.0), road 30.0 and 33.5 fail (3.5 > 3.0).
            bool autoConditions = !string.IsNullOrEmpty(a.Snapshot.AutoConditions)
                && !string.IsNullOrEmpty(b.Snapshot.AutoConditions)
                && a.Conditions == a.Snapshot.AutoConditions
                && b.Conditions == b.Snapshot.AutoConditions;
            return autoConditions
                ? a.Snapshot.AirCelsius.HasValue && b.Snapshot.AirCelsius.HasValue && a.Snapshot.RoadCelsius.HasValue && b.Snapshot.RoadCelsius.HasValue
                    && Math.Abs(a.Snapshot.AirCelsius.Value - b.Snapshot.AirCelsius.Value) <= 2.0
                    && Math.Abs(a.Snapshot.RoadCelsius.Value - b.Snapshot.RoadCelsius.Value) <= 3.0
                : Same(a.Conditions, b.Conditions);
        }

        private static bool Same(string a, string b)
        {
            // Blank, "--" and ONBEKENDE-prefixed values never match; testing only a is enough
            // because b must equal it after trimming.
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && a.Trim() != "--"
                && !a.StartsWith("ONBEKENDE", StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static DebriefAnalysis Calculate(ModuleDebriefEntry entry)
        {
            // Numeric results start as NaN and Tip holds the too-few-laps message, so an early
            // return still gives a complete object.
            var result = new DebriefAnalysis { Best = double.NaN, Average = double.NaN, Consistency = double.NaN, Fuel = double.NaN, Energy = double.NaN, PitLoss = double.NaN, IncidentLoss = double.NaN, PaceLoss = double.NaN, Tip = "Minimaal drie ronden zonder pit of gemarkeerd incident nodig voor een vergelijking." };
            var incidents = new HashSet<int>();
            // Commas, semicolons and spaces all separate incident laps; non-numeric parts are
            // skipped and null means no incidents.
            foreach (string part in (entry.IncidentLaps ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int number;
                if (int.TryParse(part, out number)) incidents.Add(number);
            }

            // A FirstLap or LastLap of 0 leaves that end of the window open; entry and its
            // Snapshot must be non-null.
            var inRange = entry.Snapshot.Laps.Where(l => (entry.FirstLap == 0 || l.LapNumber >= entry.FirstLap) && (entry.LastLap == 0 || l.LapNumber <= entry.LastLap)).ToList();
            var usable = inRange.Where(l => !l.PitAffected && !incidents.Contains(l.LapNumber)).ToList();
            result.UsableLaps = usable.Count;
            if (usable.Count > 0) result.Best = usable.Min(l => l.LapSeconds);
            if (usable.Count < 3) return result;

            result.Average = usable.Average(l => l.LapSeconds);
            // Population standard deviation: laps 90, 91, 92, 95 average 92, squared gaps sum to
            // 14, 14/4 = 3.5, root ≈ 1.87 s.
            result.Consistency = Math.Sqrt(usable.Average(l => Math.Pow(l.LapSeconds - result.Average, 2)));

            var fuelLaps = usable.Where(l => Finite(l.FuelUsedLitres) && l.FuelUsedLitres > 0 && l.FuelUsedLitres <= 250).ToList();
            var energyLaps = usable.Where(l => Finite(l.VirtualEnergyUsedPercent) && l.VirtualEnergyUsedPercent > 0 && l.VirtualEnergyUsedPercent <= 100).ToList();
            if (fuelLaps.Count > 0) result.Fuel = fuelLaps.Average(l => l.FuelUsedLitres);
            if (energyLaps.Count > 0) result.Energy = energyLaps.Average(l => l.VirtualEnergyUsedPercent);

            double[] ordered = usable.Select(l => l.LapSeconds).OrderBy(x => x).ToArray();
            // Median of the sorted times: for 90, 91, 92, 95 the indices are 1 and 2, giving 91.5;
            // an odd count reads the middle element twice.
            double baseline = (ordered[(ordered.Length - 1) / 2] + ordered[ordered.Length / 2]) / 2.0;
            // Only time above the baseline counts, so faster laps add nothing; pit laps count here
            // even when also marked as incidents, while incident loss skips them.
            result.PitLoss = inRange.Where(l => l.PitAffected).Sum(l => Math.Max(0, l.LapSeconds - baseline));
            result.IncidentLoss = inRange.Where(l => !l.PitAffected && incidents.Contains(l.LapNumber)).Sum(l => Math.Max(0, l.LapSeconds - baseline));
            result.PaceLoss = usable.Sum(l => Math.Max(0, l.LapSeconds - baseline));
            // Incident loss must beat both other losses, then pit must beat pace, then spread must
            // exceed 1.5 s; ties fall through. With the laps above, pace loss is 0.5 + 3.5 = 4.0.
            result.Tip = result.IncidentLoss > Math.Max(result.PitLoss, result.PaceLoss) ? "Bekijk de gemarkeerde incidentronden en spreek één verbeterpunt af." :
                result.PitLoss > result.PaceLoss ? "Vergelijk de pitronden met het stopplan; banden en tanken kunnen dit verlies verklaren." :
                result.Consistency > 1.5 ? "Oefen een langere stint op gelijkmatig tempo en bekijk verkeer en omstandigheden." :
                "Stabiel tempo. Vergelijk nu verbruik en herhaal dit over een volledige stint.";
            return result;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
