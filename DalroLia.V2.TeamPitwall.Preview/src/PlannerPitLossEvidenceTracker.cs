/*
 * Measures pit-lane time loss from live samples using only local data. Each sample goes first to
 * an inner passage tracker, which times the raw pit passage. It then goes through a net state
 * machine that anchors the pit entry and exit track positions, times the same position range on
 * later clean laps outside the pit, and keeps up to twelve of those times. Snapshot merges both:
 * with at least three track times their median becomes the equivalent track time passed to
 * StrategyPitLossEngine, and any comparison rejection from the inner tracker overrides that
 * result. An invalid sample, context change or sample gap discards anchors and samples, except for
 * a yellow flag while references are being collected, which only pauses them.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Derives an explicit, local-only observed metric: pit passage wall-clock duration
    /// plus the median duration of the same track-position range driven outside the pit.
    /// No external baseline, message value, strategy, or UI value is embedded.
    /// </summary>
    public sealed class PlannerPitLossEvidenceTracker
    {
        /// <summary>
        /// Equivalent track-section times in seconds, oldest first, capped at 12. trackErrors holds
        /// the matching uncertainty at the same index, so both lists are always cleared and trimmed
        /// together.
        /// </summary>
        private readonly System.Collections.Generic.List<double> trackTimes = new System.Collections.Generic.List<double>();
        private readonly System.Collections.Generic.List<double> trackErrors = new System.Collections.Generic.List<double>();
        /// <summary>
        /// previous is the last accepted sample and is only meaningful while hasPrevious is true;
        /// entry is the last on-track sample before the pit lane.
        /// </summary>
        private PlannerPitLossObservation previous, entry;
        private string status = "WAITING_FOR_PIT_PASSAGE", inputBlockers = string.Empty;
        private double sourceAge = double.NaN;
        private readonly PlannerPitPassageTracker passages = new PlannerPitPassageTracker();
        /// <summary>
        /// recordingPit means inside a pit passage that began cleanly; anchors means a completed
        /// passage gave usable entry and exit positions; crossing means a track section is being
        /// timed; referencePaused means a yellow flag suspended track timing.
        /// </summary>
        private bool hasPrevious, recordingPit, anchors, crossing, referencePaused;
        /// <summary>
        /// Positions are fractions of a lap; span is the passage length in laps and endTarget the
        /// absolute lap position where the current crossing ends; passage and passageError are in
        /// seconds.
        /// </summary>
        private double entryProgress, exitProgress, span, passage, passageError, endTarget;
        /// <summary>
        /// Bracket for the moment a crossing started: the source time of the sample before the
        /// entry position and the wall time of the sample at or after it.
        /// </summary>
        private DateTime startLower, startUpper;

        /// <summary>
        /// Clears both the inner passage tracker and the net state; ResetNet alone leaves the inner
        /// tracker's result in place.
        /// </summary>
        public void Reset()
        {
            passages.Reset();
            ResetNet();
        }

        private void ResetNet()
        {
            // Dropping hasPrevious makes the next sample re-seed previous. passage, span and the
            // entry and exit fields keep old values, but Snapshot hides them while anchors is
            // false.
            recordingPit = anchors = crossing = referencePaused = hasPrevious = false;
            trackTimes.Clear(); trackErrors.Clear();
            status = "WAITING_FOR_PIT_PASSAGE"; inputBlockers = string.Empty;
            sourceAge = double.NaN;
        }

        public PlannerPitLossEvidence Observe(PlannerPitLossObservation value)
        {
            // The passage tracker sees every sample, with the validation blockers as comparison
            // reasons, before the net logic can mark it through RejectComparison.
            passages.Observe(value, ValidationBlockers(value));
            return ObserveNet(value);
        }

        private PlannerPitLossEvidence ObserveNet(PlannerPitLossObservation value)
        {
            // A copy with the yellow flag cleared lets Valid test everything except the flag
            // itself.
            var pausedValue = value; pausedValue.YellowFlag = false;
            // Yellow only pauses when anchors exist, no pit passage is being recorded, the car is
            // on track and the sample continues the previous one. Samples collected so far are
            // kept, but a section being timed is dropped.
            if (value.YellowFlag && Valid(pausedValue) && anchors && !recordingPit && !value.InPit && hasPrevious && SameContext(previous, value) && Continuous(previous, value))
            {
                crossing = false; referencePaused = true; previous = value;
                status = "TRACK_REFERENCE_PAUSED_YELLOW_FLAG";
                inputBlockers = ValidationBlockers(value); sourceAge = SourceAge(value);
                return Snapshot();
            }
            // Any other invalid sample, including a yellow flag outside those conditions, throws
            // away anchors and samples and marks the inner passage as not comparable.
            if (!Valid(value))
            {
                ResetNet(); status = "LOCAL_COHERENT_DRY_DATA_MISSING";
                passages.RejectComparison(ValidationBlockers(value));
                inputBlockers = ValidationBlockers(value); sourceAge = SourceAge(value);
                return Snapshot();
            }
            // The reset clears hasPrevious, so the check below seeds previous with this sample.
            if (hasPrevious && !SameContext(previous, value)) { ResetNet(); passages.RejectComparison("COMPARISON_CONTEXT_CHANGED"); }
            inputBlockers = string.Empty; sourceAge = SourceAge(value);
            if (!hasPrevious) { status = "WAITING_FOR_PIT_PASSAGE"; previous = value; hasPrevious = true; return Snapshot(); }

            double gap = (value.Utc - previous.Utc).TotalSeconds;
            // A discontinuous sample restarts everything with this sample as the new previous.
            if (!Continuous(previous, value)) { ResetNet(); passages.RejectComparison("SAMPLE_GAP_OR_RESET"); status = "SAMPLE_GAP_OR_RESET"; previous = value; hasPrevious = true; return Snapshot(); }
            // This is the first clean sample after a yellow pause. Timing resumes only if the car
            // is still on track, because a pit entry hidden by the pause cannot be anchored.
            if (referencePaused)
            {
                referencePaused = false; crossing = false;
                if (value.InPit)
                {
                    ResetNet(); passages.RejectComparison("PIT_ENTRY_NOT_OBSERVED_CLEANLY");
                    status = "PIT_ENTRY_NOT_OBSERVED_CLEANLY";
                }
                else status = ReferenceStatus();
                previous = value; hasPrevious = true;
                return Snapshot();
            }
            // The entry is the last on-track sample, and recording needs it on a valid lap with a
            // valid progress value and at least 20 km/h. passageError starts as the sample gap
            // plus the entry sample's source age.
            if (!previous.InPit && value.InPit)
            {
                anchors = false; crossing = false; trackTimes.Clear(); trackErrors.Clear();
                recordingPit = previous.LapValid && Progress(previous.Progress) && previous.SpeedKmh >= 20d;
                entry = previous;
                passageError = gap + (entry.Utc - entry.SourceUtc).TotalSeconds;
                status = recordingPit ? "PIT_PASSAGE_RECORDING" : "PIT_ENTRY_NOT_OBSERVED_CLEANLY";
            }
            else if (previous.InPit && !value.InPit && recordingPit)
            {
                recordingPit = false;
                // Lap plus progress handles the start line: entry lap 5 at 0.95 and exit lap 6 at
                // 0.05 give 6 - 5 + 0.05 - 0.95 = 0.10 laps.
                span = value.Lap - entry.Lap + value.Progress - entry.Progress;
                passage = (value.Utc - entry.Utc).TotalSeconds;
                passageError += gap + (value.Utc - value.SourceUtc).TotalSeconds;
                // Anchors need a forward span under half a lap and a passage of at most 1800 s.
                anchors = span > 0d && span < .5d && passage > 0d && passage <= 1800d;
                if (anchors)
                {
                    entryProgress = entry.Progress; exitProgress = value.Progress;
                    status = "TRACK_SECTION_SAMPLES_0_OF_3";
                }
                else status = "PIT_BOUNDARIES_NOT_COMPARABLE";
            }
            else if (recordingPit && (value.Utc - entry.Utc).TotalSeconds > 1800d)
            {
                ResetNet(); passages.RejectComparison("PIT_PASSAGE_TOO_LONG"); status = "PIT_PASSAGE_TOO_LONG";
            }
            else if (!value.InPit && !previous.InPit && anchors)
                ObserveTrackSection(value, gap);
            previous = value; hasPrevious = true;
            return Snapshot();
        }

        private void ObserveTrackSection(PlannerPitLossObservation value, double gap)
        {
            // a and b are continuous positions in laps (lap plus progress), so d is the distance
            // covered in laps.
            double a = previous.Lap + previous.Progress, b = value.Lap + value.Progress, d = b - a;
            // Upper bound in metres for a plausible step: twice the distance at the faster speed
            // plus 20 m. At 200 km/h over 0.1 s that is 200 / 3.6 * 0.1 * 2 + 20, about 31 m.
            double maximumJump = Math.Max(previous.SpeedKmh, value.SpeedKmh) * gap / 3.6d * 2d + 20d;
            // A rejected step cancels the crossing in progress but keeps earlier samples and
            // anchors.
            if (!previous.LapValid || !value.LapValid || previous.SpeedKmh < 20d || value.SpeedKmh < 20d || d <= 0d || d * value.TrackLengthMetres > maximumJump)
            { crossing = false; status = "TRACK_SECTION_REJECTED_QUALITY_OR_JUMP"; return; }

            // Tolerance so floating-point rounding does not miss a position boundary.
            const double e = 1e-10;
            if (crossing && b + e >= endTarget)
            {
                // The shortest possible duration is previous.SourceUtc - startUpper and the
                // longest is value.Utc - startLower. sample is their midpoint and uncertainty is
                // half their difference.
                double sample = ((previous.SourceUtc - startLower).TotalSeconds + (value.Utc - startUpper).TotalSeconds) / 2d;
                double uncertainty = (startUpper - startLower).TotalSeconds / 2d + (value.Utc - previous.SourceUtc).TotalSeconds / 2d;
                // The shortest possible duration must not be negative, and the sample must lie
                // within (0, 1800] s; otherwise the section is discarded.
                if (previous.SourceUtc >= startUpper && sample > 0d && sample <= 1800d)
                {
                    // With 12 samples held, the oldest pair is dropped before adding.
                    if (trackTimes.Count == 12) { trackTimes.RemoveAt(0); trackErrors.RemoveAt(0); }
                    trackTimes.Add(sample); trackErrors.Add(uncertainty); status = ReferenceStatus();
                }
                crossing = false;
            }
            // This is the next absolute position past a whose progress equals the pit entry
            // progress. With entryProgress 0.95 and a = 7.90: floor(6.95) + 1 + 0.95 = 7.95.
            double nextEntry = Math.Floor(a - entryProgress + e) + 1d + entryProgress;
            if (!crossing && b + e >= nextEntry)
            {
                startLower = previous.SourceUtc; startUpper = value.Utc;
                // The section ends span laps later, for example 7.95 + 0.10 = 8.05. If this single
                // step already reaches endTarget, no crossing starts, because its duration cannot
                // be bracketed.
                endTarget = nextEntry + span; crossing = b + e < endTarget;
            }
        }

        /// <summary>
        /// Builds the evidence from current state without changing the tracker.
        /// </summary>
        public PlannerPitLossEvidence Snapshot()
        {
            StrategyPitLossResult diagnostic = StrategyPitLossEngine.Unavailable("MATCHED_TRACK_SAMPLES_MISSING");
            if (referencePaused) diagnostic = StrategyPitLossEngine.Unavailable("YELLOW_FLAG_REFERENCE_PAUSED");
            else if (anchors && trackTimes.Count >= 3)
            {
                // Median of a sorted copy: 30.1, 30.4 and 30.2 give 30.2, and four values give the
                // mean of the middle two.
                double[] values = trackTimes.ToArray(); Array.Sort(values);
                int count = values.Length; double median = count % 2 == 0 ? (values[count/2 - 1] + values[count/2]) / 2d : values[count/2];
                double uncertainty = 0d;
                // The track uncertainty is the largest distance of any sample from the median plus
                // that sample's own bracket error. The unsorted lists are indexed here so that
                // each time stays paired with its error.
                for (int i = 0; i < count; i++) uncertainty = Math.Max(uncertainty, Math.Abs(trackTimes[i] - median) + trackErrors[i]);
                diagnostic = StrategyPitLossEngine.Evaluate(new StrategyPitLossInput
                {
                    TimingKind = StrategyPitTimingKind.PitLaneAverageTrackSection,
                    DurationSeconds = passage,
                    EquivalentTrackSectionSeconds = median,
                    ComparableEvidence = true,
                    DurationUncertaintySeconds = passageError,
                    TrackTimeUncertaintySeconds = uncertainty
                });
            }
            PlannerPitPassageEvidence rawPassage = passages.Snapshot();
            string rejectionReasons = rawPassage.ComparisonBlockers;
            // A known passage with comparison blockers overrides any diagnostic.
            if (rawPassage.Known && !string.IsNullOrEmpty(rejectionReasons))
                diagnostic = StrategyPitLossEngine.Unavailable("PASSAGE_COMPARISON_REJECTED");
            // Precedence: the passage status while the passage is unknown, then rejection, missing
            // anchors, a yellow pause, a known diagnostic, else waiting.
            string assessment = !rawPassage.Known ? rawPassage.Status
                : !string.IsNullOrEmpty(rejectionReasons) ? "NOT_USABLE"
                : !anchors ? "NOT_USABLE"
                : referencePaused ? "REFERENCE_PAUSED"
                : diagnostic.Known ? "DIAGNOSTIC_ONLY"
                : "WAITING_FOR_REFERENCES";
            // With a clean known passage but no anchors, the net status explains why.
            if (rawPassage.Known && !anchors && string.IsNullOrEmpty(rejectionReasons))
                rejectionReasons = status;
            return new PlannerPitLossEvidence
            {
                Status = status, InputBlockers = inputBlockers, SourceAgeSeconds = sourceAge,
                AnchorsKnown = anchors,
                EntryProgress = anchors ? entryProgress : double.NaN,
                ExitProgress = anchors ? exitProgress : double.NaN,
                PassageSeconds = anchors ? passage : double.NaN,
                TrackSamples = trackTimes.Count,
                DiagnosticLoss = diagnostic,
                PitPassage = rawPassage,
                PassageAssessment = assessment,
                PassageRejectionReasons = rejectionReasons,
                PassageSummary = PlannerPitPassageTracker.Summary(
                    rawPassage, assessment, rejectionReasons, trackTimes.Count)
            };
        }

        /// <summary>
        /// Unlike the passage tracker's check, this also requires an equal track length.
        /// </summary>
        private static bool SameContext(PlannerPitLossObservation a, PlannerPitLossObservation b)
        { return Same(a.Epoch, b.Epoch) && Same(a.Track, b.Track) && Same(a.Vehicle, b.Vehicle) && Same(a.Driver, b.Driver) && Same(a.Session, b.Session) && a.TrackLengthMetres == b.TrackLengthMetres; }
        private static bool Same(string a, string b)
        { return string.Equals(a, b, StringComparison.Ordinal); }
        private string ReferenceStatus()
        { return trackTimes.Count >= 3 ? "DIAGNOSTIC_CANDIDATE_NOT_VALIDATED" : "TRACK_SECTION_SAMPLES_" + trackTimes.Count + "_OF_3"; }
        private static bool Continuous(PlannerPitLossObservation a, PlannerPitLossObservation b)
        {
            double g = (b.Utc - a.Utc).TotalSeconds;
            // Continuity means wall time advances by more than 0 and at most 2 s, source time
            // strictly advances, and the lap counter stays the same or rises by one.
            return g > 0d && g <= 2d && b.SourceUtc > a.SourceUtc && b.Lap >= a.Lap && b.Lap <= a.Lap + 1;
        }
        private static bool Valid(PlannerPitLossObservation x)
        {
            double age = (x.Utc - x.SourceUtc).TotalSeconds;
            // Damage, rain and wetness must be exactly zero, so NaN also fails; progress is only
            // required outside the pit.
            return x.Eligible && x.QualityKnown && x.PitKnown && x.NeutralizationKnown
                && !x.Neutralized && !x.YellowFlag && x.Utc.Kind == DateTimeKind.Utc && x.SourceUtc.Kind == DateTimeKind.Utc && x.SourceUtc != DateTime.MinValue
                && age >= 0d && age <= .5d && Text(x.Epoch) && Text(x.Track) && Text(x.Vehicle)
                && Text(x.Driver) && Text(x.Session) && x.Lap > 0 && (x.InPit || Progress(x.Progress))
                && Finite(x.TrackLengthMetres) && x.TrackLengthMetres >= 100d && x.TrackLengthMetres <= 50000d
                && Finite(x.SpeedKmh) && x.SpeedKmh >= 0d && x.SpeedKmh <= 500d
                && x.DamagePercent == 0d && x.RainPercent == 0d && x.MaximumWetness == 0d;
        }

        /// <summary>
        /// Lists each reason Valid would fail as codes joined by " / ", the separator the passage
        /// tracker splits on; returns an empty string when none apply.
        /// </summary>
        private static string ValidationBlockers(PlannerPitLossObservation x)
        {
            var reasons = new System.Collections.Generic.List<string>();
            if (!x.Eligible) reasons.Add("ELIGIBILITY_UNCONFIRMED");
            if (!x.QualityKnown) reasons.Add("LAP_QUALITY_UNKNOWN");
            if (!x.PitKnown) reasons.Add("PIT_STATUS_UNKNOWN");
            if (!x.NeutralizationKnown) reasons.Add("NEUTRALIZATION_UNKNOWN");
            if (x.Neutralized) reasons.Add("NEUTRALIZATION_ACTIVE");
            if (x.YellowFlag) reasons.Add("YELLOW_FLAG_ACTIVE");
            double age = SourceAge(x);
            if (!Finite(age)) reasons.Add("SOURCE_TIME_UNKNOWN");
            else if (age < 0d) reasons.Add("SOURCE_TIME_FUTURE");
            else if (age > .5d) reasons.Add("SOURCE_TIME_STALE");
            if (!Text(x.Epoch) || !Text(x.Track) || !Text(x.Vehicle) || !Text(x.Driver) || !Text(x.Session)) reasons.Add("IDENTITY_INCOMPLETE");
            if (!(x.Lap > 0)) reasons.Add("LAP_COUNTER_UNKNOWN");
            if (!x.InPit && !Progress(x.Progress)) reasons.Add("TRACK_PROGRESS_INVALID");
            if (!Finite(x.TrackLengthMetres) || x.TrackLengthMetres < 100d || x.TrackLengthMetres > 50000d) reasons.Add("TRACK_LENGTH_INVALID");
            if (!Finite(x.SpeedKmh) || x.SpeedKmh < 0d || x.SpeedKmh > 500d) reasons.Add("SPEED_INVALID");
            if (!Finite(x.DamagePercent)) reasons.Add("DAMAGE_UNKNOWN"); else if (x.DamagePercent != 0d) reasons.Add("DAMAGE_PRESENT");
            if (!Finite(x.RainPercent)) reasons.Add("RAIN_UNKNOWN"); else if (x.RainPercent != 0d) reasons.Add("RAIN_NONZERO");
            if (!Finite(x.MaximumWetness)) reasons.Add("SURFACE_WETNESS_UNKNOWN"); else if (x.MaximumWetness != 0d) reasons.Add("SURFACE_WETNESS_NONZERO");
            return string.Join(" / ", reasons.ToArray());
        }
        private static bool Text(string value) { return !string.IsNullOrWhiteSpace(value); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        private static bool Progress(double value) { return Finite(value) && value >= 0d && value < 1d; }
        /// <summary>
        /// Seconds from source time to sample time, or NaN when either time is not UTC or the
        /// source time is unset.
        /// </summary>
        private static double SourceAge(PlannerPitLossObservation x)
        { return x.SourceUtc != DateTime.MinValue && x.SourceUtc.Kind == DateTimeKind.Utc && x.Utc.Kind == DateTimeKind.Utc ? (x.Utc - x.SourceUtc).TotalSeconds : double.NaN; }
    }
}
