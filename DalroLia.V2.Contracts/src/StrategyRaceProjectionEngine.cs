/*
 * Projects how many laps remain in a race and the reference lap time behind that figure. Evaluate
 * first picks a pace. It then uses the lap counters when TotalLaps is positive, or the clock and
 * pace when TotalLaps is zero, and leaves the lap count to RaceFinishPolicy. Clock-based results
 * are marked as estimates with a one-lap boundary allowance.
 */
namespace DalroLia.V2.Contracts
{
    public sealed class StrategyRaceProjectionInput
    {
        public int TotalLaps { get; set; }
        public int CurrentLap { get; set; }
        public double TimeLeftSeconds { get; set; }
        public double LastLapSeconds { get; set; }
        public double BestLapSeconds { get; set; }
        public double PracticeLapSeconds { get; set; }

        /// <summary>
        /// Lap times and the clock start as NaN, so unset values are rejected; TotalLaps starts at
        /// zero, which selects the timed path.
        /// </summary>
        public StrategyRaceProjectionInput()
        {
            PracticeLapSeconds = BestLapSeconds = LastLapSeconds = TimeLeftSeconds = double.NaN;
        }
    }

    public sealed class StrategyRaceProjectionResult
    {
        public bool Known { get; private set; }
        public int RemainingLaps { get; private set; }
        public double ReferenceLapSeconds { get; private set; }
        public StrategyPaceSource PaceSource { get; private set; }
        public StrategyDistanceSource DistanceSource { get; private set; }
        public bool IsEstimate { get; private set; }
        public bool ClockExpiredUnconfirmed { get; private set; }
        public int BoundaryAllowanceLaps { get; private set; }
        public string UnknownReason { get; private set; }

        /// <summary>
        /// Known means laps above zero, so every unknown result, built with zero laps, reports
        /// false. Only counter-based results are exact; any other known source sets IsEstimate and
        /// a one-lap allowance.
        /// </summary>
        internal StrategyRaceProjectionResult(int laps, double pace, StrategyPaceSource paceSource, StrategyDistanceSource distanceSource, bool expired, string unknownReason)
        {
            Known = laps > 0;
            RemainingLaps = laps;
            ReferenceLapSeconds = pace;
            PaceSource = paceSource;
            DistanceSource = distanceSource;
            IsEstimate = Known && distanceSource != StrategyDistanceSource.FixedCounters;
            ClockExpiredUnconfirmed = expired;
            BoundaryAllowanceLaps = IsEstimate ? 1 : 0;
            UnknownReason = unknownReason ?? string.Empty;
        }

        /// <summary>
        /// Returns NaN for an unknown projection instead of passing zero laps to RaceFinishPolicy.
        /// </summary>
        public double RequiredResource(double consumptionPerLap, double configuredReserve)
        {
            return Known ? RaceFinishPolicy.RequiredResource(RemainingLaps, consumptionPerLap, configuredReserve) : double.NaN;
        }
    }

    public static class StrategyRaceProjectionEngine
    {
        public static StrategyRaceProjectionResult Evaluate(StrategyRaceProjectionInput input)
        {
            if (input == null) return Unknown(double.NaN, StrategyPaceSource.Unknown, "INPUT_MISSING");
            StrategyPaceSource paceSource;
            // The pace is chosen before any check, so even unknown results carry a pace and its
            // source.
            double pace = SelectPace(input.LastLapSeconds, input.BestLapSeconds, input.PracticeLapSeconds, out paceSource);
            if (input.TotalLaps < 0) return Unknown(pace, paceSource, "INVALID_TOTAL_LAPS");
            if (input.TotalLaps > 0)
            {
                // A lap-counted race skips the clock and pace checks below, so the pace may be NaN
                // here.
                int known = RaceFinishPolicy.ProjectRemainingLaps(input.TotalLaps, input.CurrentLap, double.NaN, pace, double.NaN);
                return known > 0
                    ? new StrategyRaceProjectionResult(known, pace, paceSource, StrategyDistanceSource.FixedCounters, false, null)
                    : Unknown(pace, paceSource, "INVALID_FIXED_COUNTERS");
            }
            // TotalLaps is zero at this point, so the race is treated as timed.
            if (!Finite(input.TimeLeftSeconds) || input.TimeLeftSeconds < 0.0)
                return Unknown(pace, paceSource, "CLOCK_MISSING_OR_INVALID");
            if (!Finite(pace)) return Unknown(pace, paceSource, "PACE_MISSING_OR_INVALID");
            int timed = RaceFinishPolicy.ProjectTimedRemainingLaps(input.TimeLeftSeconds, pace, double.NaN);
            if (timed <= 0) return Unknown(pace, paceSource, "PROJECTION_OUT_OF_RANGE");
            // Practice pace gives a PracticeBasis distance and own laps give ReferenceLapEstimate.
            // If the clock reads exactly zero yet a positive projection came back,
            // ClockExpiredUnconfirmed is set.
            return new StrategyRaceProjectionResult(
                timed,
                pace,
                paceSource,
                paceSource == StrategyPaceSource.PracticeBasis ? StrategyDistanceSource.PracticeBasis : StrategyDistanceSource.ReferenceLapEstimate,
                input.TimeLeftSeconds == 0.0,
                null);
        }

        /// <summary>
        /// Prefers the faster valid own lap, then the last lap, then practice, where valid means 20
        /// to 900 s. Example: best 94.8 and last 95.2 picks best; best 95.0 and last 94.5 picks
        /// last; a tie also picks last.
        /// </summary>
        private static double SelectPace(double last, double best, double practice, out StrategyPaceSource source)
        {
            if (LapTime(best) && (!LapTime(last) || best < last)) { source = StrategyPaceSource.OwnBestLap; return best; }
            if (LapTime(last)) { source = StrategyPaceSource.OwnLastLap; return last; }
            if (LapTime(practice)) { source = StrategyPaceSource.PracticeBasis; return practice; }
            source = StrategyPaceSource.Unknown;
            return double.NaN;
        }

        /// <summary>
        /// Zero laps makes Known false, with distance source Unknown.
        /// </summary>
        private static StrategyRaceProjectionResult Unknown(double pace, StrategyPaceSource source, string reason)
        {
            return new StrategyRaceProjectionResult(0, pace, source, StrategyDistanceSource.Unknown, false, reason);
        }

        private static bool LapTime(double value) { return Finite(value) && value >= 20.0 && value <= 900.0; }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
