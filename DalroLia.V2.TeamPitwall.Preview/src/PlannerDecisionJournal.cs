/*
 * Writes planner decisions and race events as JSON lines into one file per UTC day. `Append` and
 * `AppendRaceEvent` accept only their listed event types. They build a header, copy snapshot keys
 * that do not clash with it, and pass the record to `Write`. `Write` skips keys this instance has
 * already written and enforces a per-line and a per-day size limit. The static helpers build
 * snapshot dictionaries for pit stops, derive decision ids and parse proposal outcome strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed class PlannerDecisionJournal
    {
        private readonly string _directory;
        /// <summary>
        /// Starts empty for each instance and nothing fills it from existing files, so duplicates
        /// are only caught within one instance's lifetime.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        public PlannerDecisionJournal(string directory)
        {
            // Only null is rejected here, and the directory is created on the first write.
            if (directory == null) throw new ArgumentNullException("directory");
            _directory = directory;
        }
        public static string DecisionId(string sessionIdentity, string decisionKey)
        {
            // Returns null when either input is blank. Otherwise it hashes the two values joined
            // by a newline.
            if (string.IsNullOrWhiteSpace(sessionIdentity) || string.IsNullOrWhiteSpace(decisionKey)) return null;
            byte[] value = Encoding.UTF8.GetBytes(sessionIdentity + "\n" + decisionKey);
            using (SHA256 hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(value);
                StringBuilder text = new StringBuilder(24);
                // The first 12 digest bytes become 24 lowercase hex characters, which is the id
                // shape that `TryParseProposalOutcome` requires.
                for (int i = 0; i < 12; i++) text.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                return text.ToString();
            }
        }
        /// <summary>
        /// Control characters, including tab and newline, become spaces. The text is cut at `limit`
        /// characters before trimming, so `Clean("a\tb", 2)` gives "a " and then "a". A negative
        /// `limit` makes the `StringBuilder` constructor throw.
        /// </summary>
        public static string Clean(string value, int limit)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder result = new StringBuilder(Math.Min(limit, value.Length));
            foreach (char character in value)
            {
                if (result.Length >= limit) break;
                result.Append(char.IsControl(character) ? ' ' : character);
            }
            return result.ToString().Trim();
        }
        /// <summary>
        /// Expects "id|OUTCOME|revision" with a 24-character lowercase hex id. SAVED needs a
        /// revision of 0 or more, and REJECTED or FAILED need exactly -1. So "…|SAVED|7" passes and
        /// "…|REJECTED|0" fails.
        /// </summary>
        public static bool TryParseProposalOutcome(string value, out string decisionId, out string outcome, out long revision)
        {
            decisionId = null; outcome = null; revision = -1L;
            if (string.IsNullOrEmpty(value)) return false;
            string[] parts = value.Split('|');
            if (parts.Length != 3 || parts[0].Length != 24) return false;
            foreach (char character in parts[0]) if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) return false;
            if (parts[1] != "SAVED" && parts[1] != "REJECTED" && parts[1] != "FAILED") return false;
            long parsed;
            // `NumberStyles.Integer` accepts surrounding whitespace and a leading sign.
            if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
            if ((parts[1] == "SAVED" && parsed < 0L) || (parts[1] != "SAVED" && parsed != -1L)) return false;
            decisionId = parts[0]; outcome = parts[1]; revision = parsed;
            return true;
        }
        public static Dictionary<string, object> PitObservation(int pitNumber, int completedStint,
            int lap, double actualSeconds, double plannedSeconds, double fuelAtEntry, double fuelAtExit)
        {
            // A value outside its range, NaN or infinity is written as null, and its known flag is
            // false. A planned time must be at least 5 seconds.
            bool timingKnown = !double.IsNaN(actualSeconds) && !double.IsInfinity(actualSeconds) &&
                actualSeconds >= 0.0 && actualSeconds <= 900.0;
            bool planKnown = !double.IsNaN(plannedSeconds) && !double.IsInfinity(plannedSeconds) &&
                plannedSeconds >= 5.0 && plannedSeconds <= 900.0;
            bool fuelEntryKnown = !double.IsNaN(fuelAtEntry) && !double.IsInfinity(fuelAtEntry) &&
                fuelAtEntry >= 0.0 && fuelAtEntry <= 1000.0;
            bool fuelExitKnown = !double.IsNaN(fuelAtExit) && !double.IsInfinity(fuelAtExit) &&
                fuelAtExit >= 0.0 && fuelAtExit <= 1000.0;
            // The fuel delta appears only when both readings are known. Entry 10.0 and exit 35.5
            // give 25.5, and rounding uses `Math.Round` to two places.
            return new Dictionary<string, object> {
                {"pitObservationVersion",2}, {"measurementKind","PIT_LANE"},
                {"pitNumber",pitNumber}, {"completedStint",completedStint}, {"lap",lap},
                {"pitLaneSeconds",timingKnown ? (object)Math.Round(actualSeconds,2) : null},
                {"pitTimingKnown",timingKnown},
                {"pitTimingReason",timingKnown ? "CONTINUOUS_RACE_CLOCK" : "INCOMPLETE_OR_INVALID_OBSERVATION"},
                {"plannedPitSeconds",planKnown ? (object)Math.Round(plannedSeconds,2) : null},
                {"plannedPitKind","UNVERIFIED_PLAN"},
                {"forecastCapturedAt","PIT_ENTRY"},
                {"pitComparisonKnown",false},
                {"pitDifferenceSeconds",null},
                {"stationaryServiceSeconds",null},
                {"netRaceLossSeconds",null},
                {"learningEligible",false},
                {"learningReason","COMPLETED_SERVICE_UNVERIFIED"},
                {"fuelAtEntryLitres",fuelEntryKnown ? (object)Math.Round(fuelAtEntry,2) : null},
                {"fuelAtExitLitres",fuelExitKnown ? (object)Math.Round(fuelAtExit,2) : null},
                {"observedFuelDeltaLitres",(fuelEntryKnown && fuelExitKnown) ?
                    (object)Math.Round(fuelAtExit-fuelAtEntry,2) : null}};
        }
        public bool Append(string eventType, string decisionId, IDictionary<string, object> snapshot, DateTime utc)
        {
            // An unknown event type or an empty id returns false without writing anything.
            if (string.IsNullOrEmpty(decisionId) || (eventType != "PROPOSAL_AVAILABLE" && eventType != "PLAN_KEPT" &&
                eventType != "APPLY_QUEUED" && eventType != "AUTO_APPLY_QUEUED" && eventType != "APPLY_CONFIRMED" &&
                eventType != "APPLY_REJECTED" && eventType != "APPLY_FAILED")) return false;
            // The duplicate key pairs the event type with the decision, so one decision can log
            // each event type once.
            string unique = eventType + "|" + decisionId;
            Dictionary<string, object> record = new Dictionary<string, object> {
                {"schemaVersion",1}, {"timestampUtc",utc.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture)},
                {"event",eventType}, {"decisionId",decisionId}};
            // Header keys cannot be overwritten by the snapshot. Other snapshot values are copied
            // without cleaning.
            if (snapshot != null) foreach (KeyValuePair<string, object> pair in snapshot)
                if (pair.Key != "schemaVersion" && pair.Key != "timestampUtc" && pair.Key != "event" && pair.Key != "decisionId")
                    record[pair.Key] = pair.Value;
            return Write(unique, record, utc);
        }
        public bool AppendRaceEvent(string eventType, string raceId, string eventId,
            IDictionary<string, object> snapshot, DateTime utc)
        {
            if (string.IsNullOrEmpty(raceId) || string.IsNullOrEmpty(eventId) ||
                (eventType != "PIT_COMPLETED" && eventType != "PIT_SERVICE_REPORTED" && eventType != "RACE_END_OBSERVED")) return false;
            // The duplicate key uses the raw event id, while the record stores the cleaned id of
            // up to 64 characters.
            string unique = eventType + "|" + raceId + "|" + eventId;
            Dictionary<string, object> record = new Dictionary<string, object> {
                {"schemaVersion",1}, {"timestampUtc",utc.ToUniversalTime().ToString("o",CultureInfo.InvariantCulture)},
                {"event",eventType}, {"raceId",raceId}, {"eventId",Clean(eventId, 64)}};
            if (snapshot != null) foreach (KeyValuePair<string, object> pair in snapshot)
                if (pair.Key != "schemaVersion" && pair.Key != "timestampUtc" && pair.Key != "event" &&
                    pair.Key != "raceId" && pair.Key != "eventId") record[pair.Key] = pair.Value;
            return Write(unique, record, utc);
        }
        public static Dictionary<string, object> PitServiceObservation(PlannerPitServiceReview review)
        {
            // A review that did not match a stop throws instead of producing a record.
            if (review == null || !review.Matched) throw new ArgumentException("A correlated stop is required.");
            // A NaN estimate and a `DateTime.MinValue` estimate source are written as null. Tyre
            // count and compound are null when tyres are unknown.
            return new Dictionary<string, object> {
                {"pitObservationVersion",3}, {"pitObservationId",review.ObservationId},
                {"team",Clean(review.Team,160)}, {"driver",Clean(review.Driver,80)},
                {"entryLap",review.EntryLap}, {"exitLap",review.ExitLap}, {"reportedLap",review.ReportedLap},
                {"pitLaneSeconds",Math.Round(review.PitLaneSeconds,2)},
                {"entryPitMenuEstimateSeconds",double.IsNaN(review.EntryEstimateSeconds)?null:(object)Math.Round(review.EntryEstimateSeconds,2)},
                {"lmuReportedStopSeconds",Math.Round(review.ReportedStopSeconds,3)},
                {"estimateSourceUtc",review.EstimateSourceUtc==DateTime.MinValue?null:review.EstimateSourceUtc.ToString("o",CultureInfo.InvariantCulture)},
                {"historySourceUtc",review.HistorySourceUtc.ToString("o",CultureInfo.InvariantCulture)},
                {"reportedTyresKnown",review.TyresKnown},
                {"reportedChangedTyres",review.TyresKnown?(object)review.ChangedTyres:null},
                {"reportedCompound",review.TyresKnown?Clean(review.Compound,80):null},
                {"reportedDriverSwap",review.DriverSwapReported}, {"reportedPenalty",review.PenaltyReported},
                {"correlationStatus",review.Status}, {"pitComparisonKnown",false},
                {"pitDifferenceSeconds",null}, {"stationaryServiceSeconds",null},
                {"netRaceLossSeconds",null}, {"learningEligible",false},
                {"learningReason",review.Reason}};
        }
        private bool Write(string unique, Dictionary<string, object> record, DateTime utc)
        {
            // A repeat returns false without touching the disk.
            if (_seen.Contains(unique)) return false;
            string line = new JavaScriptSerializer().Serialize(record) + "\n";
            byte[] bytes = new UTF8Encoding(false).GetBytes(line);
            // An oversized line throws instead of returning false, and the key is not recorded.
            if (bytes.Length > 4096) throw new InvalidOperationException("Plannerbeslissing is te groot voor het lokale log.");
            Directory.CreateDirectory(_directory);
            // The file is chosen by the record's own date, not the current clock.
            string path = Path.Combine(_directory, "planner-decisions-" + utc.ToUniversalTime().ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture) + ".jsonl");
            // Append mode positions the stream at the end, and `FileShare.Read` lets readers open
            // the file while it is written.
            using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                // Once the day's file would pass 1 MiB, the write throws `IOException` and the key
                // stays unrecorded, so a later call can try again.
                if (stream.Length + bytes.Length > 1024 * 1024)
                    throw new IOException("Daglimiet van het lokale plannerbeslislog bereikt.");
                stream.Write(bytes, 0, bytes.Length);
            }
            // The key is recorded only after a successful write.
            _seen.Add(unique);
            return true;
        }
    }
}
