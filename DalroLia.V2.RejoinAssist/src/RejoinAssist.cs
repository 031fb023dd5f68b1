/*
 * Turns rejoin telemetry snapshots into a rejoin warning and a pit-exit traffic flag, which the
 * hub reads back as properties and as a voice snapshot. The module keeps the newest snapshot
 * pushed through UpdateRejoinTelemetry. Each DataUpdate feeds it to PitExitTrafficGate and, if it
 * is fresh enough, to RejoinAssistEngine, whose RejoinAssistResult then backs GetPropertyValue,
 * GetHealth and GetRejoinVoiceSnapshot. The engine arms when four or more wheels leave the
 * surface, grades traffic behind into severity 1 to 3 and delays downgrades. Both helpers keep
 * state between calls and are reset on Start, Stop and stale or missing data.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.RejoinAssist
{
    /// <summary>
    /// Reports traffic closing from behind while the car is in the pit lane or up to 5 s after
    /// leaving it, remembering the previous pit-lane flag to detect the exit moment.
    /// </summary>
    public sealed class PitExitTrafficGate
    {
        /// <summary>
        /// _exitUtc stays MinValue until a pit-to-track transition is seen, which keeps the
        /// post-exit window closed before the first exit.
        /// </summary>
        private bool _wasInPit; private DateTime _exitUtc = DateTime.MinValue;
        public void Reset() { _wasInPit = false; _exitUtc = DateTime.MinValue; }
        public bool Observe(ModuleRejoinTelemetrySnapshot value, DateTime now)
        {
            // A snapshot counts only if it is live, outside the garage, UTC-stamped, not later
            // than now and at most 2 s old; anything else drops the remembered pit state, so an
            // exit is never inferred across a gap in the data.
            bool fresh = value != null && value.LiveTelemetry && !value.InGarage && value.TimestampUtc.Kind == DateTimeKind.Utc && value.TimestampUtc <= now && (now - value.TimestampUtc).TotalSeconds <= 2.0;
            if (!fresh) { Reset(); return false; }
            // The exit is the first fresh frame with InPitLane false after one with it true; for
            // example, an exit seen at 10.0 s keeps the window open up to 15.0 s.
            if (_wasInPit && !value.InPitLane) _exitUtc = now;
            _wasInPit = value.InPitLane;
            bool exitWindow = value.InPitLane || (_exitUtc != DateTime.MinValue && (now - _exitUtc).TotalSeconds <= 5.0);
            // Every traffic condition must hold: speed of 10 km/h or more, a car behind with
            // positive closing speed, arrival within 5 s and distance within 150 m; missing, NaN
            // or infinite values fail Positive.
            return exitWindow && value.PlayerSpeedKmh >= 10.0 && value.TrafficDataAvailable && value.NearestBehindAvailable && Positive(value.ClosingSpeedKmh) && Positive(value.TimeToArrivalSeconds) && value.TimeToArrivalSeconds <= 5.0 && Positive(value.NearestBehindDistanceMetres) && value.NearestBehindDistanceMetres <= 150.0;
        }
        private static bool Positive(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value > 0; }
    }
    /// <summary>
    /// Holds one engine decision; numeric fields carry -1 when no usable value exists, the same
    /// value Hidden sets.
    /// </summary>
    public sealed class RejoinAssistResult
    {
        public bool Visible { get; set; }
        public string State { get; set; }
        public string AlertLevel { get; set; }
        public string Message { get; set; }
        public string Color { get; set; }
        public string Side { get; set; }
        public string NearestCar { get; set; }
        public int OffTrackWheelCount { get; set; }
        public bool TrafficDataAvailable { get; set; }
        public double DistanceMetres { get; set; }
        public double ClosingSpeedKmh { get; set; }
        public double TimeToArrivalSeconds { get; set; }
        public string Diagnostics { get; set; }
        /// <summary>
        /// Builds the invisible result for a non-active state; the state code goes both into State,
        /// which GetHealth compares against, and into the diagnostics text.
        /// </summary>
        public static RejoinAssistResult Hidden(string state) { RejoinAssistResult r = new RejoinAssistResult(); r.Visible = false; r.State = state; r.AlertLevel = "NONE"; r.Message = String.Empty; r.Color = "#00000000"; r.Side = "NONE"; r.NearestCar = String.Empty; r.DistanceMetres = -1.0; r.ClosingSpeedKmh = -1.0; r.TimeToArrivalSeconds = -1.0; r.Diagnostics = "Rejoin niet actief: " + state; return r; }
    }
    /// <summary>
    /// Decides the rejoin warning frame by frame; it is armed by going off track and keeps severity
    /// hysteresis between calls, so it must be fed snapshots in time order and reset when the data
    /// stream breaks.
    /// </summary>
    public sealed class RejoinAssistEngine
    {
        private static readonly TimeSpan RoadReleaseDelay = TimeSpan.FromSeconds(1.5);
        private static readonly TimeSpan MaximumRejoinWindow = TimeSpan.FromSeconds(8.0);
        /// <summary>
        /// A downgrade must be requested continuously for this long before it shows; upgrades show
        /// at once.
        /// </summary>
        private static readonly TimeSpan DeescalationDelay = TimeSpan.FromMilliseconds(800);
        private const double ReleaseSpeedKmh = 70.0;
        private bool _armed; private DateTime _lastOffTrackUtc = DateTime.MinValue; private int _displayedSeverity; private int _pendingSeverity; private DateTime _pendingSinceUtc = DateTime.MinValue;
        public void Reset() { _armed = false; _lastOffTrackUtc = DateTime.MinValue; _displayedSeverity = 0; _pendingSeverity = 0; _pendingSinceUtc = DateTime.MinValue; }
        public RejoinAssistResult Observe(ModuleRejoinTelemetrySnapshot telemetry, DateTime nowUtc)
        {
            // Pit lane and garage are outside the rejoin logic: a null or non-live snapshot
            // reports NO_DATA, pit lane or garage reports STANDBY, and both clear arming and
            // severity.
            if (telemetry == null || !telemetry.LiveTelemetry || telemetry.InPitLane || telemetry.InGarage) { Reset(); return RejoinAssistResult.Hidden(telemetry == null || !telemetry.LiveTelemetry ? "NO_DATA" : "STANDBY"); }
            if (!telemetry.SurfaceDataAvailable) { Reset(); return RejoinAssistResult.Hidden("NO_SURFACE_DATA"); }
            // Off track means four or more wheels off; fewer wheels never arm the engine or
            // refresh the timer.
            bool offTrack = telemetry.OffTrackWheelCount >= 4;
            if (offTrack) { _armed = true; _lastOffTrackUtc = nowUtc; }
            if (!_armed) return RejoinAssistResult.Hidden("STANDBY");
            // Elapsed counts from the last off-track frame, so it stays zero while the car is
            // still off.
            TimeSpan elapsed = nowUtc - _lastOffTrackUtc;
            // Release needs the current frame on track at 70 km/h or more at least 1.5 s after the
            // last off-track frame, or 8 s at any speed; e.g. last off at 0 s, 80 km/h at 1.0 s
            // keeps the warning, at 1.6 s clears it, and at 40 km/h it clears at 8.0 s.
            if ((!offTrack && telemetry.PlayerSpeedKmh >= ReleaseSpeedKmh && elapsed >= RoadReleaseDelay) || elapsed >= MaximumRejoinWindow) { Reset(); return RejoinAssistResult.Hidden("STANDBY"); }

            int candidate = CandidateSeverity(telemetry);
            ApplyHysteresis(candidate, nowUtc);
            // After ApplyHysteresis the displayed severity is the one shown; the raw candidate is
            // used only while nothing is displayed.
            int severity = _displayedSeverity <= 0 ? candidate : _displayedSeverity;
            string level = severity >= 3 ? "WAIT" : severity == 2 ? "CARE" : "CLEAR";
            string message = level;
            // The distance is appended rounded to whole metres, so WAIT with 87.6 m gives "WAIT
            // 88m"; Math.Round rounds halves to even, so 86.5 gives 86.
            if (FiniteNonNegative(telemetry.NearestBehindDistanceMetres)) message += " " + Math.Round(telemetry.NearestBehindDistanceMetres).ToString("0") + "m";
            RejoinAssistResult result = new RejoinAssistResult();
            result.Visible = true; result.State = "ACTIVE"; result.AlertLevel = level; result.Message = message;
            result.Color = severity >= 3 ? "#FFFF3B30" : severity == 2 ? "#FFFFB020" : "#FF29D17D";
            // Only a car behind is modelled, so Side is REAR or NONE.
            result.Side = telemetry.NearestBehindAvailable ? "REAR" : "NONE"; result.NearestCar = telemetry.NearestBehindName ?? String.Empty;
            result.OffTrackWheelCount = telemetry.OffTrackWheelCount; result.TrafficDataAvailable = telemetry.TrafficDataAvailable;
            result.DistanceMetres = ValueOrMinusOne(telemetry.NearestBehindDistanceMetres); result.ClosingSpeedKmh = ValueOrMinusOne(telemetry.ClosingSpeedKmh); result.TimeToArrivalSeconds = ValueOrMinusOne(telemetry.TimeToArrivalSeconds);
            result.Diagnostics = DecisionDiagnostics(telemetry, level);
            return result;
        }
        /// <summary>
        /// Builds the key=value text for the Diagnostics property; the reason checks missing
        /// traffic data, then no car behind, then arrival time, then distance, the same fallback
        /// from arrival time to distance that CandidateSeverity uses.
        /// </summary>
        private static string DecisionDiagnostics(ModuleRejoinTelemetrySnapshot telemetry, string level)
        {
            string reason;
            if (!telemetry.TrafficDataAvailable) reason = "verkeersdata ontbreekt, veiligste advies";
            else if (!telemetry.NearestBehindAvailable) reason = "geen auto achter gedetecteerd";
            else if (FiniteNonNegative(telemetry.TimeToArrivalSeconds)) reason = "tijd tot aankomst " + telemetry.TimeToArrivalSeconds.ToString("0.0") + " s";
            else if (FiniteNonNegative(telemetry.NearestBehindDistanceMetres)) reason = "afstand achter " + telemetry.NearestBehindDistanceMetres.ToString("0") + " m";
            else reason = "afstand onbekend, veiligste advies";
            return "advies=" + level + "; reden=" + reason + "; circuit=" + (String.IsNullOrWhiteSpace(telemetry.TrackIdentifier) ? "onbekend" : telemetry.TrackIdentifier) + "; profiel=" + (String.IsNullOrWhiteSpace(telemetry.TrackProfileSource) ? "geen" : telemetry.TrackProfileSource) + "; bron=generieke live verkeersdata";
        }
        /// <summary>
        /// Grades traffic from 1 (CLEAR) to 3 (WAIT); the order of checks decides which rule wins,
        /// and missing traffic data or a car behind with neither usable arrival time nor distance
        /// grades 3. Example: arrival in 6.0 s gives 2; with no arrival time, 200 m also gives 2.
        /// </summary>
        private static int CandidateSeverity(ModuleRejoinTelemetrySnapshot telemetry)
        {
            if (!telemetry.TrafficDataAvailable) return 3;
            if (!telemetry.NearestBehindAvailable) return 1;
            // A finite closing speed from 0 up to below 3.6 km/h grades 1 before arrival time is
            // looked at.
            if (FiniteNonNegative(telemetry.ClosingSpeedKmh) && telemetry.ClosingSpeedKmh < 3.6) return 1;
            if (FiniteNonNegative(telemetry.TimeToArrivalSeconds)) { if (telemetry.TimeToArrivalSeconds <= 4.5) return 3; if (telemetry.TimeToArrivalSeconds <= 9.0) return 2; return 1; }
            if (FiniteNonNegative(telemetry.NearestBehindDistanceMetres)) { if (telemetry.NearestBehindDistanceMetres <= 120.0) return 3; if (telemetry.NearestBehindDistanceMetres <= 280.0) return 2; return 1; }
            return 3;
        }
        /// <summary>
        /// The first value and any upgrade show at once; a lower candidate replaces the display
        /// only after that same value has persisted for 800 ms. E.g. displayed 3, candidate 2 at 0
        /// ms starts pending and 2 at 800 ms shows 2; a 1 in between restarts the wait, and a 3
        /// cancels it.
        /// </summary>
        private void ApplyHysteresis(int candidate, DateTime nowUtc)
        {
            if (_displayedSeverity <= 0 || candidate > _displayedSeverity) { _displayedSeverity = candidate; _pendingSeverity = 0; _pendingSinceUtc = DateTime.MinValue; return; }
            if (candidate == _displayedSeverity) { _pendingSeverity = 0; _pendingSinceUtc = DateTime.MinValue; return; }
            if (_pendingSeverity != candidate) { _pendingSeverity = candidate; _pendingSinceUtc = nowUtc; return; }
            if (nowUtc - _pendingSinceUtc >= DeescalationDelay) { _displayedSeverity = candidate; _pendingSeverity = 0; _pendingSinceUtc = DateTime.MinValue; }
        }
        private static bool FiniteNonNegative(double value) { return !Double.IsNaN(value) && !Double.IsInfinity(value) && value >= 0.0; }
        /// <summary>
        /// Maps NaN, infinite or negative values to -1, the same value Hidden uses.
        /// </summary>
        private static double ValueOrMinusOne(double value) { return FiniteNonNegative(value) ? value : -1.0; }
    }

    /// <summary>
    /// Hosts the engine and gate in the hub; every member that reads or writes module state does so
    /// under _sync, so telemetry pushes, updates and property reads see consistent values.
    /// </summary>
    public sealed class RejoinAssistModule : IDalroLiaModule, IDalroLiaActivationPreference, IDalroLiaDataUpdateModule, IDalroLiaActionModule, IDalroLiaChoiceSettingsModule, IDalroLiaRejoinInputSink, IDalroLiaRejoinStatusSource, IDalroLiaPropertySource
    {
        private static readonly ModuleManifest ModuleManifest = new ModuleManifest { SchemaVersion = 1, ModuleId = "dalrolia.v2.rejoin-assist", DisplayName = "Rejoin Assist", Version = "0.3.3", MinimumHubVersion = "0.7.41", EntryAssembly = "RC2.RejoinAssist.dll", ReleaseChannel = "test", PackageType = "module" };
        /// <summary>
        /// Each name here has a matching case in GetPropertyValue; adding a property needs both.
        /// </summary>
        private static readonly string[] Properties = new string[] { "DalroLia.Rejoin.Enabled", "DalroLia.Rejoin.SpotterEnabled", "DalroLia.Rejoin.State", "DalroLia.Rejoin.Message", "DalroLia.Rejoin.Visible", "DalroLia.Rejoin.AlertLevel", "DalroLia.Rejoin.DistanceMetres", "DalroLia.Rejoin.TimeToArrivalSeconds", "DalroLia.Rejoin.Side", "DalroLia.Rejoin.Color", "DalroLia.Rejoin.NearestCar", "DalroLia.Rejoin.ClosingSpeedKmh", "DalroLia.Rejoin.OffTrackWheelCount", "DalroLia.Rejoin.TrafficDataAvailable", "DalroLia.Rejoin.Diagnostics", "DalroLia.Rejoin.TrackIdentifier", "DalroLia.Rejoin.TrackProfileSource" };
        private readonly object _sync = new object(); private IModuleContext _context; private RejoinAssistSettingsStore _store; private RejoinAssistSettings _settings = RejoinAssistSettings.Defaults(); private bool _running; private readonly RejoinAssistEngine _engine = new RejoinAssistEngine(); private readonly PitExitTrafficGate _pitTraffic = new PitExitTrafficGate(); private ModuleRejoinTelemetrySnapshot _telemetry; private RejoinAssistResult _result = RejoinAssistResult.Hidden("OFF"); private bool _pitTrafficVisible;
        public ModuleManifest Manifest { get { return ModuleManifest; } }
        public bool DefaultEnabled { get { return true; } }
        public IList<string> PropertyNames { get { return Properties; } }
        /// <summary>
        /// Settings are loaded here, so calling Start before Initialize runs with defaults and no
        /// store.
        /// </summary>
        public void Initialize(IModuleContext context) { if (context == null) throw new ArgumentNullException("context"); lock (_sync) { _context = context; _store = new RejoinAssistSettingsStore(context.ConfigurationDirectory); _settings = _store.Load(); } }
        /// <summary>
        /// Start does nothing if already running; it clears the engine and gate but keeps the last
        /// pushed telemetry, whereas Stop also drops it.
        /// </summary>
        public void Start() { lock (_sync) { if (_running) return; _running = true; _engine.Reset(); _result = RejoinAssistResult.Hidden("STANDBY"); _pitTraffic.Reset(); _pitTrafficVisible = false; if (_context != null) _context.Logger.Information("Rejoin Assist gestart; LMU-verkeersdetectie staat gereed."); } }
        public void Stop() { lock (_sync) { _running = false; _engine.Reset(); _telemetry = null; _result = RejoinAssistResult.Hidden("OFF"); _pitTraffic.Reset(); _pitTrafficVisible = false; } }
        /// <summary>
        /// Degraded states are detected through the State codes set by DataUpdate and the engine.
        /// </summary>
        public ModuleHealth GetHealth() { lock (_sync) { if (!_running) return ModuleHealth.Stopped("Rejoin Assist staat uit."); if (_result.State == "NO_SURFACE_DATA") return new ModuleHealth { State = ModuleHealthState.Degraded, Message = "Wachten op LMU-wieloppervlaktelemetrie." }; if (_result.State == "STALE_DATA") return new ModuleHealth { State = ModuleHealthState.Degraded, Message = "Rejoin wacht op verse LMU-telemetrie." }; string spotter = _settings.SpotterEnabled ? "Spotterkoppeling actief." : "Spotterkoppeling staat uit."; return ModuleHealth.Healthy(_result.Visible ? "Rejoin actief: " + _result.Message + ". " + spotter : "Rejoin-verkeersdetectie gereed. " + spotter); } }
        /// <summary>
        /// The gate sees every snapshot with its own freshness rule, which rejects any future
        /// timestamp. The module's check allows up to 1 s ahead and turns non-UTC or older-than-2 s
        /// data into STALE_DATA with an engine reset. A null snapshot reaches the engine and yields
        /// NO_DATA.
        /// </summary>
        public void DataUpdate() { lock (_sync) { if (!_running) return; DateTime now = DateTime.UtcNow; _pitTrafficVisible = _pitTraffic.Observe(_telemetry, now); if (_telemetry != null && (_telemetry.TimestampUtc.Kind != DateTimeKind.Utc || _telemetry.TimestampUtc > now.AddSeconds(1.0) || (now - _telemetry.TimestampUtc).TotalSeconds > 2.0)) { _engine.Reset(); _result = RejoinAssistResult.Hidden("STALE_DATA"); return; } _result = _engine.Observe(_telemetry, now); } }
        /// <summary>
        /// Only stores the snapshot; it is evaluated at the next DataUpdate.
        /// </summary>
        public void UpdateRejoinTelemetry(ModuleRejoinTelemetrySnapshot snapshot) { lock (_sync) _telemetry = snapshot; }
        public IList<ModuleAction> GetActions() { return new List<ModuleAction>(); }
        public ModuleActionResult ExecuteAction(string actionId) { return ModuleActionResult.Failed("Onbekende Rejoin Assist-actie."); }
        public IList<ModuleChoiceSetting> GetChoiceSettings() { lock (_sync) { return new List<ModuleChoiceSetting> { new ModuleChoiceSetting { SettingId = "SPOTTER_ENABLED", Title = "Spotterkoppeling", Description = "Lewis waarschuwt voor verkeer bij rejoin en pituitgang; geen clear of safe.", Value = _settings.SpotterEnabled ? "ON" : "OFF", Options = new List<ModuleChoiceOption> { new ModuleChoiceOption { Value = "ON", DisplayName = "Aan" }, new ModuleChoiceOption { Value = "OFF", DisplayName = "Uit" } } } }; } }
        public ModuleActionResult SetChoiceSetting(string settingId, string value)
        {
            if (!String.Equals(settingId, "SPOTTER_ENABLED", StringComparison.OrdinalIgnoreCase)) return ModuleActionResult.Failed("Onbekende Rejoin Assist-instelling.");
            bool enabled; if (String.Equals(value, "ON", StringComparison.OrdinalIgnoreCase)) enabled = true; else if (String.Equals(value, "OFF", StringComparison.OrdinalIgnoreCase)) enabled = false; else return ModuleActionResult.Failed("Kies aan of uit.");
            // The in-memory setting changes before saving, so after a failed save it stays in
            // effect until settings are loaded again; a missing store before Initialize also ends
            // in the failure result.
            lock (_sync) { _settings.SpotterEnabled = enabled; try { _store.Save(_settings); return ModuleActionResult.Succeeded(enabled ? "Spotterkoppeling ingeschakeld." : "Spotterkoppeling uitgeschakeld."); } catch (Exception ex) { if (_context != null) _context.Logger.Error("Rejoin Assist-instellingen konden niet worden opgeslagen.", ex); return ModuleActionResult.Failed("Spotterkoppeling kon niet worden opgeslagen."); } }
        }
        public object GetPropertyValue(string propertyName)
        {
            // Flags come back as 1 or 0 ints, numbers as doubles with -1 for unknown, and unknown
            // names as null; names are trimmed but compared case-sensitively.
            lock (_sync) { switch ((propertyName ?? String.Empty).Trim()) { case "DalroLia.Rejoin.Enabled": return _running ? 1 : 0; case "DalroLia.Rejoin.SpotterEnabled": return _settings.SpotterEnabled ? 1 : 0; case "DalroLia.Rejoin.State": return _result.State; case "DalroLia.Rejoin.Message": return _result.Message; case "DalroLia.Rejoin.Visible": return _running && _result.Visible ? 1 : 0; case "DalroLia.Rejoin.AlertLevel": return _result.AlertLevel; case "DalroLia.Rejoin.DistanceMetres": return _result.DistanceMetres; case "DalroLia.Rejoin.TimeToArrivalSeconds": return _result.TimeToArrivalSeconds; case "DalroLia.Rejoin.Side": return _result.Side; case "DalroLia.Rejoin.Color": return _result.Color; case "DalroLia.Rejoin.NearestCar": return _result.NearestCar; case "DalroLia.Rejoin.ClosingSpeedKmh": return _result.ClosingSpeedKmh; case "DalroLia.Rejoin.OffTrackWheelCount": return _result.OffTrackWheelCount; case "DalroLia.Rejoin.TrafficDataAvailable": return _result.TrafficDataAvailable ? 1 : 0; case "DalroLia.Rejoin.Diagnostics": return _result.Diagnostics ?? String.Empty; case "DalroLia.Rejoin.TrackIdentifier": return _telemetry != null ? (_telemetry.TrackIdentifier ?? String.Empty) : String.Empty; case "DalroLia.Rejoin.TrackProfileSource": return _telemetry != null ? (_telemetry.TrackProfileSource ?? String.Empty) : String.Empty; default: return null; } }
        }
        public ModuleRejoinVoiceSnapshot GetRejoinVoiceSnapshot()
        {
            // Pit-exit traffic overrides the alert level with PIT_TRAFFIC and makes the snapshot
            // visible even when the rejoin result is hidden, while Message stays the rejoin
            // message; without telemetry the timestamp falls back to now.
            lock (_sync) return new ModuleRejoinVoiceSnapshot { TimestampUtc = _telemetry == null ? DateTime.UtcNow : _telemetry.TimestampUtc, Running = _running, SpotterEnabled = _settings.SpotterEnabled, Visible = _running && (_pitTrafficVisible || _result.Visible), AlertLevel = _pitTrafficVisible ? "PIT_TRAFFIC" : (_result.AlertLevel ?? String.Empty), Message = _result.Message ?? String.Empty };
        }
    }
}
