/*
 * Turns pit timing measurements into a net race-time loss with an error band. Evaluate checks a
 * StrategyPitLossInput in a fixed order and stops at the first failed check, returning that status
 * code. Otherwise it builds the pit-lane passage time, subtracts the matched track-section time
 * and sums the uncertainties. The result's constructor derives Known and the bounds.
 */
using System;

namespace DalroLia.V2.Contracts
{
    public sealed class StrategyPitLossInput
    {
        public StrategyPitTimingKind TimingKind { get; set; }
        public double DurationSeconds { get; set; }
        public double MovingPitLaneSeconds { get; set; }
        public double EquivalentTrackSectionSeconds { get; set; }
        public bool ComparableEvidence { get; set; }
        public bool MovingTimeExcludesService { get; set; }
        public double DurationUncertaintySeconds { get; set; }
        public double MovingTimeUncertaintySeconds { get; set; }
        public double TrackTimeUncertaintySeconds { get; set; }

        /// <summary>
        /// The doubles start as NaN, so an unset field fails the range checks instead of passing as
        /// zero; both bools start false.
        /// </summary>
        public StrategyPitLossInput()
        {
            EquivalentTrackSectionSeconds = MovingPitLaneSeconds = DurationSeconds =
                TrackTimeUncertaintySeconds = MovingTimeUncertaintySeconds = DurationUncertaintySeconds = double.NaN;
        }
    }

    public sealed class StrategyPitLossResult
    {
        public bool Known { get; private set; }
        public bool UncertaintyKnown { get; private set; }
        public StrategyPitTimingKind InputKind { get; private set; }
        public double PitLanePassageSeconds { get; private set; }
        public double NetLossSeconds { get; private set; }
        public double UncertaintySeconds { get; private set; }
        public double MinimumLossSeconds { get; private set; }
        public double MaximumLossSeconds { get; private set; }
        public string Status { get; private set; }

        /// <summary>
        /// Known needs a finite, non-negative net. The bounds also need a finite, non-negative
        /// uncertainty, and the minimum is clamped at zero. Example: net 1 s with uncertainty 2 s
        /// gives 0 to 3 s.
        /// </summary>
        internal StrategyPitLossResult(StrategyPitTimingKind kind, double passage, double net, double uncertainty, string status)
        {
            InputKind = kind;
            PitLanePassageSeconds = passage;
            NetLossSeconds = net;
            Known = Finite(net) && net >= 0.0;
            UncertaintyKnown = Known && Finite(uncertainty) && uncertainty >= 0.0;
            UncertaintySeconds = UncertaintyKnown ? uncertainty : double.NaN;
            MinimumLossSeconds = UncertaintyKnown ? Math.Max(0.0, net - uncertainty) : double.NaN;
            MaximumLossSeconds = UncertaintyKnown ? net + uncertainty : double.NaN;
            Status = status;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    public static class StrategyPitLossEngine
    {
        /// <summary>
        /// A null reason becomes INPUT_MISSING, and every number in the result is NaN.
        /// </summary>
        public static StrategyPitLossResult Unavailable(string reason)
        {
            return Unknown(StrategyPitTimingKind.Unknown, reason ?? "INPUT_MISSING");
        }

        public static StrategyPitLossResult Evaluate(StrategyPitLossInput input)
        {
            if (input == null) return Unknown(StrategyPitTimingKind.Unknown, "INPUT_MISSING");
            var kind = input.TimingKind;
            if (kind != StrategyPitTimingKind.ServiceOnly &&
                kind != StrategyPitTimingKind.FullPitLanePassage &&
                kind != StrategyPitTimingKind.NetRaceLoss)
                return Unknown(kind, "TIMING_KIND_UNKNOWN");
            if (!Seconds(input.DurationSeconds)) return Unknown(kind, "DURATION_INVALID");
            if (!input.ComparableEvidence) return Unknown(kind, "COMPARABLE_EVIDENCE_MISSING");
            // For NetRaceLoss the duration already is the net loss, so no track section is needed
            // and the passage stays NaN. The uncertainty is the duration's own.
            if (kind == StrategyPitTimingKind.NetRaceLoss)
                return Result(kind, double.NaN, input.DurationSeconds, Error(input.DurationUncertaintySeconds));
            if (!Seconds(input.EquivalentTrackSectionSeconds) || input.EquivalentTrackSectionSeconds <= 0.0)
                return Unknown(kind, "MATCHED_TRACK_SECTION_TIME_MISSING");

            // For FullPitLanePassage the duration is the whole passage; ServiceOnly adds the
            // moving time below. Example: 25 s service plus 20 s moving gives 45 s, and minus an
            // 18 s section that gives 27 s net. Uncertainties of 1 + 0.5 + 0.5 then bound it to 25
            // to 29 s.
            var passage = input.DurationSeconds;
            var uncertainty = SumErrors(input.DurationUncertaintySeconds, input.TrackTimeUncertaintySeconds);
            if (kind == StrategyPitTimingKind.ServiceOnly)
            {
                // Otherwise adding both times could count the stationary service time twice.
                if (!input.MovingTimeExcludesService) return Unknown(kind, "MOVING_TIME_MAY_INCLUDE_SERVICE");
                if (!Seconds(input.MovingPitLaneSeconds)) return Unknown(kind, "PIT_LANE_MOVING_TIME_MISSING");
                passage += input.MovingPitLaneSeconds;
                uncertainty = SumErrors(uncertainty, input.MovingTimeUncertaintySeconds);
            }
            // Two valid parts can still exceed 1800 s, for example 1000 + 900 s.
            if (!Seconds(passage)) return Unknown(kind, "PASSAGE_OUT_OF_RANGE");
            var net = passage - input.EquivalentTrackSectionSeconds;
            // A passage shorter than the track section gives a negative net, which is rejected.
            if (!Seconds(net)) return Unknown(kind, "NEGATIVE_OR_INVALID_NET_LOSS");
            return Result(kind, passage, net, uncertainty);
        }

        private static StrategyPitLossResult Result(StrategyPitTimingKind kind, double passage, double net, double uncertainty)
        {
            return new StrategyPitLossResult(kind, passage, net, uncertainty, Finite(uncertainty) ? "BOUNDED_ESTIMATE" : "UNCERTAINTY_UNKNOWN");
        }

        private static StrategyPitLossResult Unknown(StrategyPitTimingKind kind, string status)
        {
            return new StrategyPitLossResult(kind, double.NaN, double.NaN, double.NaN, status);
        }

        private static double SumErrors(double first, double second)
        {
            // A missing or out-of-range term makes the whole sum NaN instead of being dropped from
            // it.
            return Finite(Error(first)) && Finite(Error(second)) ? first + second : double.NaN;
        }

        private static double Error(double value) { return Seconds(value) ? value : double.NaN; }

        /// <summary>
        /// Valid seconds are finite and within 0 to 1800 inclusive.
        /// </summary>
        private static bool Seconds(double value) { return Finite(value) && value >= 0.0 && value <= 1800.0; }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
