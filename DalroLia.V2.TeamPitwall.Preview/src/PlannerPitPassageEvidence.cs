/*
 * Times the physical pit-lane passage from live samples, regardless of whether the passage can be
 * compared with track times. PlannerPitPassageTracker follows each sample's pit flag: moving from
 * track into the pit starts recording, and leaving the pit ends it. A gap, a physical blocker, a
 * context change or a passage over 1800 s aborts it. Reasons that make a passage unusable for
 * comparison are collected alongside without stopping it, both from the caller's blockers and from
 * RejectComparison. Snapshot copies the state into a PlannerPitPassageEvidence, and Summary and
 * Readable turn that into a one-line Dutch status text.
 */
using System;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>Observed wall-clock duration of the physical pit-lane traversal.</summary>
    public sealed class PlannerPitPassageEvidence
    {
        public bool Known { get; internal set; }
        public string Status { get; internal set; }
        /// <summary>
        /// Distinct reason codes joined by " / "; a passage can be Known and still carry blockers.
        /// </summary>
        public string ComparisonBlockers { get; internal set; }
        /// <summary>
        /// Incremented at every start, registration and abort and not cleared by Reset, so a
        /// changed value tells consumers a new passage event happened.
        /// </summary>
        public long EventSequence { get; internal set; }
        /// <summary>
        /// EntryUtc is the source time of the last on-track sample, not the start point of Seconds.
        /// </summary>
        public DateTime EntryUtc { get; internal set; }
        public DateTime ExitUtc { get; internal set; }
        /// <summary>
        /// Seconds from the wall time of the last on-track sample to the wall time of the first
        /// sample after the pit; NaN after Reset or an abort.
        /// </summary>
        public double Seconds { get; internal set; }
        /// <summary>
        /// Sum of the entry and exit sampling brackets in seconds.
        /// </summary>
        public double UncertaintySeconds { get; internal set; }
    }

    internal sealed class PlannerPitPassageTracker
    {
        private string status = "WAITING_FOR_PIT_PASSAGE";
        /// <summary>
        /// Distinct reason codes, at most 64, cleared at each new pit entry and on Reset.
        /// </summary>
        private readonly System.Collections.Generic.List<string> reasons = new System.Collections.Generic.List<string>();
        private bool recording, known, hasPrevious;
        /// <summary>
        /// previousEntryObservedUtc is the wall time of the last on-track sample before entry and
        /// is the start point of seconds.
        /// </summary>
        private DateTime entry, exit, previousEntryObservedUtc;
        private double seconds = double.NaN, error = double.NaN;
        /// <summary>
        /// Comparison blockers of the previous sample, so that reasons seen just before entry are
        /// included.
        /// </summary>
        private string previousComparisonBlockers;
        private long sequence;
        private PlannerPitLossObservation previous;

        /// <summary>
        /// sequence is kept, so event numbering continues across resets.
        /// </summary>
        public void Reset()
        {
            known = recording = hasPrevious = false;
            reasons.Clear(); status = "WAITING_FOR_PIT_PASSAGE";
            entry = exit = DateTime.MinValue;
            seconds = error = double.NaN;
            previousComparisonBlockers = null;
            previousEntryObservedUtc = DateTime.MinValue;
        }

        /// <summary>Marks a physically valid passage as invalid for strategy input.</summary>
        public void RejectComparison(string codes)
        {
            // With no passage recorded or registered there is nothing to mark, so the codes are
            // dropped.
            if (recording || known)
                Add(codes);
        }

        public void Observe(PlannerPitLossObservation observation, string comparisonBlockers)
        {
            string physical = PhysicalBlocker(observation);
            // A change of epoch, track, vehicle, driver or session clears everything. A passage
            // being recorded becomes ABORTED, but a completed one is simply cleared.
            if (!SameContext(previous, observation))
            {
                bool wasRecording = recording;
                Reset();
                previous = observation;
                if (wasRecording) { status = "ABORTED"; Add("PASSAGE_CONTEXT_CHANGED"); sequence++; }
            }
            if (physical != null)
            {
                // Clearing hasPrevious makes the next clean sample a fresh start rather than a
                // transition.
                if (recording) Abort(physical);
                hasPrevious = false;
                return;
            }
            if (!hasPrevious)
            {
                previous = observation;
                hasPrevious = true;
                previousComparisonBlockers = Join(comparisonBlockers, observation.ComparisonBlockers);
                // Starting inside the pit means the entry was not seen, unless a passage is known
                // or an abort is already reported.
                if (observation.InPit && !known && status != "ABORTED")
                {
                    status = "ABORTED"; Add("PIT_ENTRY_NOT_OBSERVED_MOVING"); sequence++;
                }
                return;
            }
            double dt = (observation.Utc - previous.Utc).TotalSeconds;
            // These are the same continuity rules as the net tracker, but applied to the passage
            // source time, which falls back to SourceUtc.
            if (dt <= 0d || dt > 2d || Source(observation) <= Source(previous) || observation.Lap < previous.Lap || observation.Lap > previous.Lap + 1)
            {
                // A gap aborts a passage in progress, and also one whose entry falls inside the
                // gap.
                if (recording || !previous.InPit && observation.InPit)
                    Abort("PASSAGE_SAMPLE_GAP_OR_RESET");
                previous = observation;
                previousComparisonBlockers = Join(comparisonBlockers, observation.ComparisonBlockers);
                return;
            }
            if (!previous.InPit && observation.InPit)
            {
                // A new entry clears the previous result first.
                known = false; reasons.Clear(); seconds = error = double.NaN; exit = DateTime.MinValue;
                // The last on-track sample must be moving at 20 to 500 km/h; otherwise the entry
                // was not seen as a drive-in.
                if (!Finite(previous.SpeedKmh) || previous.SpeedKmh < 20d || previous.SpeedKmh > 500d)
                { recording = false; status = "ABORTED"; Add("PIT_ENTRY_NOT_OBSERVED_MOVING"); sequence++; }
                else
                {
                    recording = true; status = "RECORDING"; entry = Source(previous);
                    // Entry uncertainty is the width of the entry bracket: this sample's wall time
                    // minus the previous sample's source time.
                    error = (observation.Utc - entry).TotalSeconds;
                    sequence++;
                    Add(comparisonBlockers);
                    Add(observation.ComparisonBlockers);
                    Add(previousComparisonBlockers);
                    // An invalid lap at entry only adds a reason; timing continues.
                    if (!previous.LapValid) Add("PIT_ENTRY_LAP_INVALID");
                }
            }
            else if (recording)
            {
                Add(comparisonBlockers);
                Add(observation.ComparisonBlockers);
                // The 1800 s limit counts from the entry source time.
                if ((observation.Utc - entry).TotalSeconds > 1800d) Abort("PIT_PASSAGE_TOO_LONG");
                else if (!observation.InPit)
                {
                    exit = observation.Utc;
                    // The start point is set on the entry sample by the check below the branches.
                    seconds = (exit - previousEntryObservedUtc).TotalSeconds;
                    // Adds the exit bracket: this wall time minus the last in-pit sample's source
                    // time.
                    error += (observation.Utc - Source(previous)).TotalSeconds;
                    // A zero or negative duration counts as aborted.
                    recording = false; known = seconds > 0d; status = known ? "REGISTERED" : "ABORTED";
                    if (!known) Add("PASSAGE_DURATION_INVALID");
                    sequence++;
                }
            }
            // This runs after the branches but before previous is replaced, so on an accepted
            // entry sample it captures the last on-track wall time.
            if (status == "RECORDING" && !previous.InPit && observation.InPit) previousEntryObservedUtc = previous.Utc;
            previousComparisonBlockers = Join(comparisonBlockers, observation.ComparisonBlockers);
            previous = observation;
        }

        private void Abort(string reason)
        {
            // Clears the result but keeps entry, exit and reasons, so the abort cause stays
            // visible.
            recording = known = false; seconds = error = double.NaN; status = "ABORTED"; Add(reason); sequence++;
        }

        private void Add(string codes)
        {
            if (string.IsNullOrEmpty(codes)) return;
            // Splits combined codes, skips duplicates and stops adding once 64 are held.
            string[] parts = codes.Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) { string s = parts[i]; if (!reasons.Contains(s) && reasons.Count < 64) reasons.Add(s); }
        }

        /// <summary>
        /// Joins two code lists with " / ", leaving out an empty side.
        /// </summary>
        private static string Join(string a, string b) { return string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) ? a : a + " / " + b; }
        /// <summary>
        /// PassageSourceUtc is used when set, otherwise SourceUtc.
        /// </summary>
        private static DateTime Source(PlannerPitLossObservation x) { return x.PassageSourceUtc == DateTime.MinValue ? x.SourceUtc : x.PassageSourceUtc; }
        /// <summary>
        /// Returns the first blocker that makes timing impossible, or null. Weather, damage, flags,
        /// speed and track position do not block timing here.
        /// </summary>
        private static string PhysicalBlocker(PlannerPitLossObservation x)
        {
            if (!x.Eligible) return "ELIGIBILITY_UNCONFIRMED";
            if (!x.QualityKnown) return "LAP_QUALITY_UNKNOWN";
            if (!x.PitKnown) return "PIT_STATUS_UNKNOWN";
            DateTime source = Source(x);
            double age = (x.Utc - source).TotalSeconds;
            if (source == DateTime.MinValue || source.Kind != DateTimeKind.Utc || x.Utc.Kind != DateTimeKind.Utc) return "SOURCE_TIME_UNKNOWN";
            if (age < 0d) return "SOURCE_TIME_FUTURE";
            if (age > .5d) return "SOURCE_TIME_STALE";
            if (string.IsNullOrWhiteSpace(x.Epoch) || string.IsNullOrWhiteSpace(x.Track) || string.IsNullOrWhiteSpace(x.Vehicle) || string.IsNullOrWhiteSpace(x.Driver) || string.IsNullOrWhiteSpace(x.Session)) return "IDENTITY_INCOMPLETE";
            if (!(x.Lap > 0)) return "LAP_COUNTER_UNKNOWN";
            return null;
        }
        /// <summary>
        /// Compares strings by value but skips the track-length check of the net tracker.
        /// </summary>
        private static bool SameContext(PlannerPitLossObservation a, PlannerPitLossObservation b)
        { return a.Epoch == b.Epoch && a.Track == b.Track && a.Vehicle == b.Vehicle && a.Driver == b.Driver && a.Session == b.Session; }
        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        /// <summary>
        /// Copies the state into a new evidence object, so later samples do not change it.
        /// </summary>
        public PlannerPitPassageEvidence Snapshot()
        {
            return new PlannerPitPassageEvidence { Known = known, Status = status, ComparisonBlockers = string.Join(" / ", reasons.ToArray()), EventSequence = sequence, EntryUtc = entry, ExitUtc = exit, Seconds = seconds, UncertaintySeconds = error };
        }
        /// <summary>
        /// Passages that are not known report recording, an abort with reasons, or waiting. Known
        /// ones start with the seconds rounded to whole and the uncertainty rounded up; for
        /// example, 31.6 s with 1.2 s gives 32 and 2. The assessment text follows, and any other
        /// assessment falls to the waiting text with the reference count out of 3.
        /// </summary>
        internal static string Summary(PlannerPitPassageEvidence raw, string assessment, string blockers, int references)
        {
            if (raw == null) return "PITPASSAGE: geen actuele lokale data";
            if (!raw.Known) return raw.Status == "RECORDING" ? "PITPASSAGE: registratie loopt"
                : raw.Status == "ABORTED" ? "PITPASSAGE: registratie afgebroken — " + Readable(blockers) : "PITPASSAGE: wacht op waargenomen pit-ingang en uitgang";
            string left = "PITPASSAGE " + raw.Seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s (+/-" + Math.Ceiling(raw.UncertaintySeconds).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s) — ";
            if (assessment == "NOT_USABLE") return left + "netto niet bruikbaar: " + Readable(blockers);
            if (assessment == "REFERENCE_PAUSED") return left + "baanvergelijking gepauzeerd door geel";
            if (assessment == "DIAGNOSTIC_ONLY") return left + "netto historisch gemeten; alleen diagnostiek, geen strategie-input";
            return left + "wacht op schone baanvergelijkingen (" + references.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/3); geen netto meting";
        }
        /// <summary>
        /// Maps each code to a Dutch phrase and passes unknown codes through unchanged. Phrases are
        /// deduplicated because several codes share one, and empty input yields a fixed fallback
        /// phrase.
        /// </summary>
        private static string Readable(string codes)
        {
            if (string.IsNullOrEmpty(codes)) return "vergelijkbare meetdata ontbreekt";
            var words = new System.Collections.Generic.List<string>();
            string[] parts = codes.Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string c = parts[i], w;
                switch (c)
                {
                    case "SURFACE_WETNESS_NONZERO": w = "baanvocht aanwezig"; break;
                    case "SURFACE_WETNESS_UNKNOWN": w = "baanvocht onbekend"; break;
                    case "RAIN_NONZERO": w = "regen aanwezig"; break;
                    case "RAIN_UNKNOWN": w = "regenstatus onbekend"; break;
                    case "DAMAGE_PRESENT": w = "schade aanwezig"; break;
                    case "DAMAGE_UNKNOWN": w = "schadestatus onbekend"; break;
                    case "YELLOW_FLAG_ACTIVE": w = "gele vlag tijdens passage"; break;
                    case "NEUTRALIZATION_ACTIVE": w = "neutralisatie actief"; break;
                    case "NEUTRALIZATION_UNKNOWN": w = "vlag/neutralisatiestatus onbekend"; break;
                    case "PIT_ENTRY_LAP_INVALID": w = "ongeldige ronde bij pit-ingang"; break;
                    case "SOURCE_TIME_STALE": w = "brondata te oud"; break;
                    case "TRACK_PROGRESS_INVALID": w = "baanpositie ontbreekt of is ongeldig"; break;
                    case "TRACK_LENGTH_INVALID": w = "baanlengte ontbreekt of is ongeldig"; break;
                    case "PASSAGE_SAMPLE_GAP_OR_RESET": case "SAMPLE_GAP_OR_RESET": w = "meetgat of tellerreset"; break;
                    case "PASSAGE_CONTEXT_CHANGED": case "COMPARISON_CONTEXT_CHANGED": w = "sessie/auto/rijder veranderd"; break;
                    case "PIT_STATUS_UNKNOWN": w = "pitstatus onbekend"; break;
                    case "PIT_ENTRY_NOT_OBSERVED_MOVING": w = "pit-ingang niet rijdend waargenomen (garage of ontbrekende grens)"; break;
                    case "ELIGIBILITY_UNCONFIRMED": w = "lokale sessiedata niet bevestigd"; break;
                    default: w = c; break;
                }
                if (!words.Contains(w)) words.Add(w);
            }
            return string.Join("; ", words.ToArray());
        }
    }
}
