/*
 * Formats a status snapshot into a read-only map of string fields and gates incoming Stream Deck
 * command payloads. Build drops each value that is null, non-finite or out of its range, so a
 * missing key means unavailable. Numbers use invariant culture and booleans use "1"/"0". Validate
 * parses "ticks|COMMAND" payloads, checks the name against ControlDeckCommandCatalog, and rejects
 * timestamps outside a short window. It also rejects any timestamp not newer than the last
 * accepted one, which is the only state a gate keeps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace DalroLia.V2.StreamDeck
{
    public sealed class ControlDeckSafeStatusSnapshot
    {
        public DateTime CapturedUtc { get; set; }
        public bool? InPitLane { get; set; }
        public double? FuelLaps { get; set; }
        public int? CurrentLap { get; set; }
        public double? RemainingLaps { get; set; }
        public double? LastLapSeconds { get; set; }
        public double? BestLapSeconds { get; set; }
        public double? BrakeTemperatureC { get; set; }
        public double? FuelUseLitresPerLap { get; set; }
        public double? FuelNeededLitres { get; set; }
        public double? FuelMarginLitres { get; set; }
        public double? BoxInLaps { get; set; }
        public double? SessionTimeLeftSeconds { get; set; }
        public ControlDeckFinishCheck FinishCheck { get; set; }
        public ControlDeckPitWindow PitWindow { get; set; }
        public bool? PitLimiter { get; set; }
        public bool? SpotterLeft { get; set; }
        public bool? SpotterRight { get; set; }
        public ControlDeckTrackFlag TrackFlag { get; set; }
    }

    public sealed class ControlDeckStatusModelResult
    {
        /// <summary>
        /// Copies the given dictionary with an ordinal comparer before wrapping it, so later
        /// changes to the caller's dictionary do not reach Fields, and writes through Fields throw.
        /// </summary>
        internal ControlDeckStatusModelResult(DateTime capturedUtc, IDictionary<string, string> fields)
        {
            CapturedUtc = capturedUtc;
            Fields = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(fields, StringComparer.Ordinal));
        }

        public DateTime CapturedUtc { get; private set; }
        public IDictionary<string, string> Fields { get; private set; }
    }

    public sealed class ControlDeckOfflineStatusModel
    {
        public ControlDeckStatusModelResult Build(ControlDeckSafeStatusSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // Rejects the default DateTime and any Local or Unspecified kind; a value from
            // DateTime.Now fails because its Kind is Local.
            if (snapshot.CapturedUtc == DateTime.MinValue || snapshot.CapturedUtc.Kind != DateTimeKind.Utc)
                throw new ArgumentException("De Control Deck-momentopname vereist een geldige UTC-tijd.", "snapshot");

            // Keys are added only for values that pass, so consumers must treat an absent key as
            // missing or out of range.
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            AddBoolean(fields, "InPitLane", snapshot.InPitLane);
            AddNumber(fields, "FuelLaps", snapshot.FuelLaps, 0, 10000);
            AddInteger(fields, "CurrentLap", snapshot.CurrentLap, 0, 100000);
            AddNumber(fields, "RemainingLaps", snapshot.RemainingLaps, 0, 100000);
            // The 0.001 minimum omits a zero lap time; the maximum is 86,400 seconds (one day).
            AddNumber(fields, "LastLap", snapshot.LastLapSeconds, 0.001, 24 * 3600);
            AddNumber(fields, "BestLap", snapshot.BestLapSeconds, 0.001, 24 * 3600);
            AddNumber(fields, "BrakeTemp", snapshot.BrakeTemperatureC, 0, 2000);
            AddNumber(fields, "FuelUse", snapshot.FuelUseLitresPerLap, 0.001, 100);
            AddNumber(fields, "FuelNeeded", snapshot.FuelNeededLitres, 0, 100000);
            // The range is symmetric so a negative margin, meaning too little fuel, is still
            // shown.
            AddNumber(fields, "FuelMargin", snapshot.FuelMarginLitres, -100000, 100000);
            AddNumber(fields, "BoxIn", snapshot.BoxInLaps, 0, 10000);
            // The upper bound is 604,800 seconds, seven days.
            AddNumber(fields, "SessionTime", snapshot.SessionTimeLeftSeconds, 0, 7 * 24 * 3600);
            AddFinishCheck(fields, snapshot.FinishCheck);
            AddPitWindow(fields, snapshot.PitWindow);
            AddBoolean(fields, "PitLimiter", snapshot.PitLimiter);
            AddBoolean(fields, "SpotterLeft", snapshot.SpotterLeft);
            AddBoolean(fields, "SpotterRight", snapshot.SpotterRight);
            AddTrackFlag(fields, snapshot.TrackFlag);
            return new ControlDeckStatusModelResult(snapshot.CapturedUtc, fields);
        }

        private static void AddBoolean(IDictionary<string, string> fields, string name, bool? value)
        {
            if (!value.HasValue) return;
            // Overwrites rather than adds, so a repeated name keeps the last value.
            fields[name] = value.Value ? "1" : "0";
        }

        private static void AddInteger(IDictionary<string, string> fields, string name, int? value, int minimum, int maximum)
        {
            if (!value.HasValue || value.Value < minimum || value.Value > maximum) return;
            fields[name] = value.Value.ToString(CultureInfo.InvariantCulture);
        }

        private static void AddNumber(IDictionary<string, string> fields, string name, double? value, double minimum, double maximum)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) || value.Value < minimum || value.Value > maximum) return;
            // The "0.###" format keeps at most three decimals and no trailing zeros: 12.34567
            // becomes "12.346" and 5.0 becomes "5".
            fields[name] = value.Value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only Safe and Short produce a FinishCheck field; any other value leaves it out.
        /// </summary>
        private static void AddFinishCheck(IDictionary<string, string> fields, ControlDeckFinishCheck value)
        {
            if (value == ControlDeckFinishCheck.Safe) fields["FinishCheck"] = "SAFE";
            else if (value == ControlDeckFinishCheck.Short) fields["FinishCheck"] = "SHORT";
        }

        /// <summary>
        /// Values other than the four listed add no StrategyPitWindow key.
        /// </summary>
        private static void AddPitWindow(IDictionary<string, string> fields, ControlDeckPitWindow value)
        {
            switch (value)
            {
                case ControlDeckPitWindow.Open: fields["StrategyPitWindow"] = "OPEN"; break;
                case ControlDeckPitWindow.NoStop: fields["StrategyPitWindow"] = "NO STOP"; break;
                case ControlDeckPitWindow.Soon: fields["StrategyPitWindow"] = "SOON"; break;
                case ControlDeckPitWindow.Later: fields["StrategyPitWindow"] = "LATER"; break;
            }
        }

        /// <summary>
        /// Unavailable, like any value without a case, adds no TrackFlag key.
        /// </summary>
        private static void AddTrackFlag(IDictionary<string, string> fields, ControlDeckTrackFlag value)
        {
            switch (value)
            {
                case ControlDeckTrackFlag.Clear: fields["TrackFlag"] = "CLEAR"; break;
                case ControlDeckTrackFlag.Green: fields["TrackFlag"] = "GREEN"; break;
                case ControlDeckTrackFlag.Blue: fields["TrackFlag"] = "BLUE"; break;
                case ControlDeckTrackFlag.Yellow: fields["TrackFlag"] = "YELLOW"; break;
                case ControlDeckTrackFlag.Red: fields["TrackFlag"] = "RED"; break;
            }
        }
    }

    public static class ControlDeckCommandCatalog
    {
        // Fixed command names a Stream Deck button may emit; no scripts, paths, executables or arguments are accepted.
        private static readonly string[] Commands = new[] { "ENGINEER_FUEL", "VOICE_TOGGLE", "IFLAGS_BRIGHTER", "IFLAGS_DIMMER", "IFLAGS_YELLOW", "IFLAGS_TEST_OFF", "ENGINEER_DAMAGE", "ENGINEER_TYRES", "ENGINEER_WEATHER", "ENGINEER_PIT", "SMART_RACE", "PIT_CHECK", "DDU_NEXT", "PITWALL_NEXT" };
        private static readonly HashSet<string> Allowed = new HashSet<string>(Commands, StringComparer.Ordinal);
        /// <summary>
        /// Builds a new list on every access from the local names followed by
        /// GeorgeButtonCommands.All, and returns a read-only wrapper.
        /// </summary>
        public static IList<string> All { get { var values = new List<string>(Commands); values.AddRange(DalroLia.V2.Contracts.GeorgeButtonCommands.All); return values.AsReadOnly(); } }
        /// <summary>
        /// A name passes if it matches a local entry exactly (case-sensitive) or if
        /// GeorgeButtonCommands.Question returns a non-null value for it.
        /// </summary>
        public static bool IsAllowed(string commandId) { return commandId != null && (Allowed.Contains(commandId) || DalroLia.V2.Contracts.GeorgeButtonCommands.Question(commandId) != null); }
    }

    public sealed class ControlDeckCommandEnvelope
    {
        public long TimestampTicksUtc { get; set; }
        public string CommandId { get; set; }
    }

    public sealed class ControlDeckValidationResult
    {
        public bool Accepted { get; private set; }
        public string FailureCode { get; private set; }
        public ControlDeckCommandEnvelope Command { get; private set; }
        /// <summary>
        /// On success FailureCode is an empty string, not null.
        /// </summary>
        public static ControlDeckValidationResult Allow(ControlDeckCommandEnvelope command) { return new ControlDeckValidationResult { Accepted = true, FailureCode = String.Empty, Command = command }; }
        /// <summary>
        /// A null code becomes "invalid", so a rejection always has a code.
        /// </summary>
        public static ControlDeckValidationResult Reject(string failureCode) { return new ControlDeckValidationResult { Accepted = false, FailureCode = failureCode ?? "invalid", Command = null }; }
    }

    public sealed class ControlDeckCommandGate
    {
        public const int MaximumPayloadLength = 96;
        public static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan MaximumFutureSkew = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Starts at 0 and only rises. Each gate instance keeps its own replay memory, so a fresh
        /// gate accepts a timestamp another gate already took.
        /// </summary>
        private long _lastAcceptedTicks;

        /// <summary>
        /// Checks run cheapest first. The replay check comes last so that no rejected payload
        /// advances _lastAcceptedTicks.
        /// </summary>
        public ControlDeckValidationResult Validate(string payload, DateTime nowUtc)
        {
            if (String.IsNullOrWhiteSpace(payload)) return ControlDeckValidationResult.Reject("empty");
            if (payload.Length > MaximumPayloadLength) return ControlDeckValidationResult.Reject("too-large");
            if (payload.IndexOf('\r') >= 0 || payload.IndexOf('\n') >= 0 || payload.IndexOf('\0') >= 0) return ControlDeckValidationResult.Reject("control-character");
            int separator = payload.IndexOf('|');
            // Rejects a missing '|' (index -1), an empty tick part (index 0), more than one '|'
            // and an empty command after it.
            if (separator <= 0 || separator != payload.LastIndexOf('|') || separator == payload.Length - 1) return ControlDeckValidationResult.Reject("format");
            long ticks;
            // NumberStyles.None allows only digits, so a sign or whitespace fails. A value too big
            // for Int64 also fails here.
            if (!Int64.TryParse(payload.Substring(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out ticks) || ticks <= 0) return ControlDeckValidationResult.Reject("timestamp");
            string command = payload.Substring(separator + 1);
            // The command is checked before the tick range, so an unknown name with out-of-range
            // ticks reports "unknown-command".
            if (!ControlDeckCommandCatalog.IsAllowed(command)) return ControlDeckValidationResult.Reject("unknown-command");
            DateTime timestamp;
            // The constructor throws when ticks exceed DateTime.MaxValue.Ticks, which maps to
            // "timestamp".
            try { timestamp = new DateTime(ticks, DateTimeKind.Utc); }
            catch (ArgumentOutOfRangeException) { return ControlDeckValidationResult.Reject("timestamp"); }
            // ToUniversalTime treats an Unspecified kind as local time.
            DateTime now = nowUtc.Kind == DateTimeKind.Utc ? nowUtc : nowUtc.ToUniversalTime();
            // Example: a timestamp 20,000,000 ticks (2 s) ahead of now passes, and one tick more
            // is "future". Likewise, up to 50,000,000 ticks (5 s) behind passes on the next check.
            if (timestamp - now > MaximumFutureSkew) return ControlDeckValidationResult.Reject("future");
            if (now - timestamp > MaximumAge) return ControlDeckValidationResult.Reject("stale");
            // Ticks must rise strictly, so a second payload with the same timestamp is "replayed"
            // even if its command differs.
            if (ticks <= _lastAcceptedTicks) return ControlDeckValidationResult.Reject("replayed");
            _lastAcceptedTicks = ticks;
            return ControlDeckValidationResult.Allow(new ControlDeckCommandEnvelope { TimestampTicksUtc = ticks, CommandId = command });
        }
    }
}
