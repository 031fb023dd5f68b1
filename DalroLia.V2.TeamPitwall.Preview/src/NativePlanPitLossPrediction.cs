/*
 * Decides whether a stored pit-loss basis may feed `StrategyPitLossEngine`. `Evaluate` runs a
 * fixed series of checks: race context, presence of the basis, stop number, track and vehicle
 * match, then age. The first check that fails returns `Unavailable` with its status, and only a
 * basis that passes every check reaches the engine. `PlannerPitLossEvidence` only carries
 * diagnostic values, and its `StrategyEligible` property is always false.
 */
using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// A basis records the track, vehicle and stop it was computed for, plus its UTC calculation
    /// time. `Evaluate` compares each of these with live data before using `Input`.
    /// </summary>
    public sealed class NativePlanPitLossBasis
    {
        public string TrackKey;
        public string VehicleKey;
        public DateTime CalculatedUtc;
        public int StopStintNumber;
        public StrategyPitLossInput Input;
    }
    public static class PlannerPitLossBasis
    {
        public static StrategyPitLossResult Evaluate(NativePlanAutomaticData data,
            int expectedStop, DateTime now)
        {
            // The checks run in this order, so a stale race context is reported before a missing
            // basis, even when both apply.
            if (data == null || !data.TelemetryFresh || !data.SessionKnown || !data.RaceSession || data.RaceFinished)
                return Unknown("RACE_CONTEXT_NOT_CURRENT");
            NativePlanPitLossBasis basis = data.PitLossBasis;
            if (basis == null) return Unknown("VERIFIED_PIT_LOSS_BASIS_MISSING");
            // Example: a basis computed for stop 2 while stop 3 is expected gives
            // `STOP_CONTEXT_MISMATCH`. A zero or negative expected stop always gives that status.
            if (expectedStop <= 0 || basis.StopStintNumber != expectedStop) return Unknown("STOP_CONTEXT_MISMATCH");
            if (!Same(data.TrackKey, basis.TrackKey) || !Same(data.VehicleKey, basis.VehicleKey))
                return Unknown("CONTENT_CONTEXT_MISMATCH");
            double ageSeconds = (now - basis.CalculatedUtc).TotalSeconds;
            // Both times must be UTC and the age must lie from 0 to 5 seconds. Calculated at
            // 12:00:00 and evaluated at 12:00:06 is 6 seconds, so it is stale. A basis time later
            // than now is also rejected.
            if (basis.CalculatedUtc.Kind != DateTimeKind.Utc || now.Kind != DateTimeKind.Utc ||
                basis.CalculatedUtc == DateTime.MinValue || ageSeconds < 0.0 || ageSeconds > 5.0)
                return Unknown("PIT_LOSS_PREDICTION_STALE");
            return StrategyPitLossEngine.Evaluate(basis.Input);
        }
        private static bool Same(string first, string second)
        {
            // A blank value on either side never matches. Otherwise the comparison trims and
            // ignores case, so " Abc " equals "abc".
            return !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
                string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        private static StrategyPitLossResult Unknown(string status) { return StrategyPitLossEngine.Unavailable(status); }
    }
    public sealed class PlannerPitLossEvidence
    {
        public string Status { get; internal set; }
        public string InputBlockers { get; internal set; }
        public double SourceAgeSeconds { get; internal set; }
        public bool AnchorsKnown { get; internal set; }
        public double EntryProgress { get; internal set; }
        public double ExitProgress { get; internal set; }
        public double PassageSeconds { get; internal set; }
        public int TrackSamples { get; internal set; }
        public StrategyPitLossResult DiagnosticLoss { get; internal set; }
        public PlannerPitPassageEvidence PitPassage { get; internal set; }
        public string PassageAssessment { get; internal set; }
        public string PassageRejectionReasons { get; internal set; }
        public string PassageSummary { get; internal set; }
        public bool StrategyEligible { get { return false; } }
    }
}
