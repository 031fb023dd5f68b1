/*
 * Turns one debrief entry into lap statistics and a coaching tip, and decides whether two entries
 * are alike enough to compare. Calculate narrows the snapshot's laps to the entry's lap range,
 * then drops pit-affected and incident laps; the clean laps left give best, average, spread, fuel
 * and energy. Their median is the baseline for pit, incident and pace losses, and the largest loss
 * picks the tip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroLia.V2.Contracts
{
    /// <summary>
    /// Lokale, deterministische debrief-analyse. De functie heeft geen toegang tot het
    /// bestandssysteem, het internet of live spelstatus: dezelfde centrale invoer geeft
    /// dus dezelfde uitkomst.
    /// </summary>
    public sealed class DebriefAnalysis
    {
        public int UsableLaps { get; private set; }
        public double Average { get; private set; }
        public double Best { get; private set; }
        /// <summary>
        /// Population standard deviation of clean lap times in seconds, left NaN below three clean
        /// laps.
        /// </summary>
        public double Consistency { get; private set; }
        public double Fuel { get; private set; }
        public double Energy { get; private set; }
        /// <summary>
        /// Each loss sums only the seconds above the median baseline; laps at or below it add zero,
        /// so the three losses are never negative.
        /// </summary>
        public double PitLoss { get; private set; }
        public double IncidentLoss { get; private set; }
        public double PaceLoss { get; private set; }
        public string Tip { get; private set; }

        public static bool Comparable(ModuleDebriefEntry a, ModuleDebriefEntry b)
        {
            return a != null && b != null &&
                a.Snapshot != null && b.Snapshot != null &&
                Same(a.Circuit, b.Circuit) && ConditionsMatch(a, b) &&
                Same(a.Snapshot.VehicleKey, b.Snapshot.VehicleKey) &&
                Same(a.Snapshot.SessionType, b.Snapshot.SessionType);
        }

        private static bool ConditionsMatch(ModuleDebriefEntry a, ModuleDebriefEntry b)
        {
            // The temperature test applies only when both entries still carry their automatic
            // condition label unchanged; any other label falls back to a text match.
            bool hasConditionBucket =
                !string.IsNullOrEmpty(a.Snapshot.AutoConditions) &&
                !string.IsNullOrEmpty(b.Snapshot.AutoConditions) &&
                a.Conditions == a.Snapshot.AutoConditions &&
                b.Conditions == b.Snapshot.AutoConditions;
            if (!hasConditionBucket) return Same(a.Conditions, b.Conditions);
            // Tolerances are inclusive, 2.0 degrees air and 3.0 road: air 21.5 vs 23.0 passes,
            // road 30.0 vs 33.5 fails, and a missing reading on either side fails.
            return a.Snapshot.AirCelsius.HasValue && b.Snapshot.AirCelsius.HasValue &&
                a.Snapshot.RoadCelsius.HasValue && b.Snapshot.RoadCelsius.HasValue &&
                Math.Abs(a.Snapshot.AirCelsius.Value - b.Snapshot.AirCelsius.Value) <= 2.0 &&
                Math.Abs(a.Snapshot.RoadCelsius.Value - b.Snapshot.RoadCelsius.Value) <= 3.0;
        }

        private static bool Same(string a, string b)
        {
            // Blank, "--" and ONBEKENDE values never match, even each other; checking only a
            // suffices because b must equal it after trimming, ignoring case.
            return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
                a.Trim() != "--" && !a.StartsWith("ONBEKENDE", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static DebriefAnalysis Calculate(ModuleDebriefEntry entry)
        {
            // Every metric starts as NaN so callers can tell not computed from zero.
            var result = new DebriefAnalysis
            {
                Best = double.NaN, Average = double.NaN, Consistency = double.NaN,
                Fuel = double.NaN, Energy = double.NaN, PitLoss = double.NaN,
                IncidentLoss = double.NaN, PaceLoss = double.NaN,
                Tip = "Minimaal drie ronden zonder pit of gemarkeerd incident nodig voor een vergelijking."
            };
            var incidents = new HashSet<int>();
            // Tokens split on commas, semicolons and spaces; non-integers are skipped and repeats
            // collapse in the set.
            foreach (var value in (entry.IncidentLaps ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int lap; if (int.TryParse(value, out lap)) incidents.Add(lap);
            }
            // A bound of 0 leaves that side of the range open.
            var inScope = entry.Snapshot.Laps.Where(l => (entry.FirstLap == 0 || l.LapNumber >= entry.FirstLap) && (entry.LastLap == 0 || l.LapNumber <= entry.LastLap)).ToList();
            var laps = inScope.Where(l => !l.PitAffected && !incidents.Contains(l.LapNumber)).ToList();
            result.UsableLaps = laps.Count;
            // Best needs one clean lap; everything below needs three.
            if (laps.Count > 0) result.Best = laps.Min(l => l.LapSeconds);
            if (laps.Count < 3) return result;

            result.Average = laps.Average(l => l.LapSeconds);
            result.Consistency = Math.Sqrt(laps.Average(l => Math.Pow(l.LapSeconds - result.Average, 2)));
            // Non-finite readings and values outside (0, 250] litres or (0, 100] percent are left
            // out of the averages.
            var fuel = laps.Where(l => Finite(l.FuelUsedLitres) && l.FuelUsedLitres > 0 && l.FuelUsedLitres <= 250).ToList();
            var energy = laps.Where(l => Finite(l.VirtualEnergyUsedPercent) && l.VirtualEnergyUsedPercent > 0 && l.VirtualEnergyUsedPercent <= 100).ToList();
            if (fuel.Count > 0) result.Fuel = fuel.Average(l => l.FuelUsedLitres);
            if (energy.Count > 0) result.Energy = energy.Average(l => l.VirtualEnergyUsedPercent);
            var ordered = laps.Select(l => l.LapSeconds).OrderBy(x => x).ToArray();
            // Median: with 90, 91, 92, 95 the indices 1 and 2 give 91.5; with an odd count both
            // indices hit the same lap.
            double baseline = (ordered[(ordered.Length - 1) / 2] + ordered[ordered.Length / 2]) / 2;
            result.PitLoss = inScope.Where(l => l.PitAffected).Sum(l => Math.Max(0, l.LapSeconds - baseline));
            // Pit laps are excluded here, so a lap that is both pit and incident counts once, as
            // pit loss.
            result.IncidentLoss = inScope.Where(l => !l.PitAffected && incidents.Contains(l.LapNumber)).Sum(l => Math.Max(0, l.LapSeconds - baseline));
            result.PaceLoss = laps.Sum(l => Math.Max(0, l.LapSeconds - baseline));
            // Incident loss must beat both others, then pit must beat pace, then a spread above
            // 1.5 seconds; otherwise the pace is called stable.
            result.Tip = result.IncidentLoss > Math.Max(result.PitLoss, result.PaceLoss)
                ? "Bekijk de gemarkeerde incidentronden en spreek één verbeterpunt af."
                : result.PitLoss > result.PaceLoss
                    ? "Vergelijk de pitronden met het stopplan; banden en tanken kunnen dit verlies verklaren."
                    : result.Consistency > 1.5 ? "Oefen een langere stint op gelijkmatig tempo en bekijk verkeer en omstandigheden." : "Stabiel tempo. Vergelijk nu verbruik en herhaal dit over een volledige stint.";
            return result;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
