/*
 * Compares a driver's current session with archived sessions for the same driver, circuit and
 * vehicle, giving the earlier best lap and how much the current best improves on it. Archive
 * entries are filtered, cut to the last updated copy per session start time, and run through
 * DebriefAnalysis.Calculate, so each entry's own lap range and incident list apply. The result is
 * null when an identity field is unknown; values that cannot be computed stay NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroLia.V2.Contracts
{
    public sealed class DebriefDriverMemory
    {
        public int PreviousSessions { get; private set; }
        public double PreviousBestSeconds { get; private set; }
        public double CurrentBestSeconds { get; private set; }
        public double ImprovementSeconds { get; private set; }

        public static DebriefDriverMemory Calculate(ModuleDebriefEntry current, IEnumerable<ModuleDebriefEntry> archive)
        {
            if (current == null || current.Snapshot == null || archive == null || !Known(current.Driver) || !Known(current.Circuit) || !Known(current.Snapshot.VehicleKey)) return null;
            // Entries sharing the current StartedUtc are the current session and are skipped;
            // several saved copies of one earlier session count once.
            var previous = archive
                .Where(entry => entry != null && entry.Snapshot != null && entry.Snapshot.Laps != null &&
                    entry.Snapshot.StartedUtc != current.Snapshot.StartedUtc &&
                    Same(entry.Driver, current.Driver) && Same(entry.Circuit, current.Circuit) &&
                    Same(entry.Snapshot.VehicleKey, current.Snapshot.VehicleKey))
                .GroupBy(entry => entry.Snapshot.StartedUtc)
                .Select(group => group.OrderByDescending(entry => entry.Snapshot.UpdatedUtc).First())
                .Select(DebriefAnalysis.Calculate)
                .Where(analysis => analysis.UsableLaps > 0 && Finite(analysis.Best))
                .ToList();
            var memory = new DebriefDriverMemory
            {
                PreviousSessions = previous.Count,
                PreviousBestSeconds = previous.Count == 0 ? double.NaN : previous.Min(analysis => analysis.Best),
                CurrentBestSeconds = double.NaN,
                ImprovementSeconds = double.NaN
            };
            if (current.Snapshot.Laps != null)
            {
                var currentAnalysis = DebriefAnalysis.Calculate(current);
                if (currentAnalysis.UsableLaps > 0 && Finite(currentAnalysis.Best))
                    memory.CurrentBestSeconds = currentAnalysis.Best;
            }
            // Positive means faster now: previous 92.4 and current 91.9 give 0.5 seconds.
            if (Finite(memory.CurrentBestSeconds) && Finite(memory.PreviousBestSeconds))
                memory.ImprovementSeconds = memory.PreviousBestSeconds - memory.CurrentBestSeconds;
            return memory;
        }

        private static bool Known(string value)
        {
            value = (value ?? string.Empty).Trim();
            // Unlike the matcher in DebriefAnalysis, this also rejects values starting with
            // UNKNOWN.
            return value.Length > 0 && value != "--" &&
                !value.StartsWith("ONBEKENDE", StringComparison.OrdinalIgnoreCase) &&
                !value.StartsWith("UNKNOWN", StringComparison.OrdinalIgnoreCase);
        }
        private static bool Same(string left, string right) { return Known(left) && Known(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
