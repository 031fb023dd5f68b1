/*
 * Turns periodic telemetry reads into a per-session lap debrief and serves it as named properties,
 * health text and a snapshot. Every public entry point takes one lock and calls ObserveIfDue,
 * which samples the readers at most once per 200 ms and feeds a DebriefObservation to
 * DebriefSessionBuilder. The builder tracks completed laps, pit entries and fuel and energy use,
 * and hands back a finished snapshot whenever the session ends. Sessions are finalized on a
 * session change, after five seconds without telemetry, or on Stop. A finalized session with at
 * least one lap is kept in memory and written through DebriefStore, which Initialize also reads
 * back, so Initialize must run before Start.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief
{
    /// <summary>
    /// Exposes the builder's live state while a session is active and the last finalized or loaded
    /// session otherwise. All mutable fields below are read and written only under _sync.
    /// </summary>
    public sealed class DebriefModule : IDalroLiaModule, IDalroLiaActivationPreference, IDalroLiaDataUpdateModule, IDalroLiaPropertySource, IDalroLiaDebriefModule
    {
        /// <summary>
        /// The order and spelling here match the case labels in GetPropertyValue, so a name added
        /// here also needs a case there or it reads as null.
        /// </summary>
        private static readonly string[] Properties = { "DalroLia.Debrief.State", "DalroLia.Debrief.SessionType", "DalroLia.Debrief.Vehicle", "DalroLia.Debrief.CompletedLaps", "DalroLia.Debrief.CleanLaps", "DalroLia.Debrief.PitStops", "DalroLia.Debrief.BestLapSeconds", "DalroLia.Debrief.ConsistencySeconds", "DalroLia.Debrief.AverageFuelPerLap", "DalroLia.Debrief.AverageVirtualEnergyPerLap", "DalroLia.Debrief.EngineerTip" };
        /// <summary>
        /// Guards the builder and every field below, because DataUpdate, GetHealth,
        /// GetPropertyValue and GetDebriefSnapshot can each trigger an observation.
        /// </summary>
        private readonly object _sync = new object();
        private readonly DebriefSessionBuilder _builder = new DebriefSessionBuilder();
        private IModuleContext _context;
        private IModuleTelemetryReader _telemetry;
        private IModuleEnergyTelemetryReader _energy;
        private IModuleSessionTelemetryReader _session;
        private IModuleLapTimeTelemetryReader _lapTimes;
        private IModuleVehicleIdentityReader _vehicle;
        private IModuleBrakeTelemetryReader _brakes;
        private IModulePitMenuBridge _pitMenu;
        private DebriefStore _store;
        /// <summary>
        /// The last finalized snapshot that had laps, or the snapshot loaded at Initialize; shown
        /// whenever the builder is inactive.
        /// </summary>
        private ModuleDebriefSnapshot _last;
        /// <summary>
        /// MinValue means no sample has been taken yet, so the 200 ms throttle lets the next call
        /// through at once.
        /// </summary>
        private DateTime _lastObservationUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the last sample with usable telemetry; the five-second loss timeout is measured
        /// from here.
        /// </summary>
        private DateTime _lastValidUtc = DateTime.MinValue;
        private bool _running;

        public ModuleManifest Manifest { get {
            return new ModuleManifest { SchemaVersion = 1, ModuleId = "dalrolia.v2.debrief", DisplayName = "Debrief", Version = "0.1.0", MinimumHubVersion = "0.7.1", EntryAssembly = "RC2.Debrief.dll", ReleaseChannel = "test", PackageType = "module" };
        }}

        public bool DefaultEnabled { get { return true; } }
        /// <summary>
        /// Returns a fresh list on each call so callers cannot alter the shared array.
        /// </summary>
        public IList<string> PropertyNames { get { return new List<string>(Properties); } }

        public void Initialize(IModuleContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
            // Each capability comes from casting the context, and a null reader is allowed:
            // ObserveIfDue then uses NaN, a default vehicle key or "not in pit" instead.
            _telemetry = context as IModuleTelemetryReader;
            _energy = context as IModuleEnergyTelemetryReader;
            _session = context as IModuleSessionTelemetryReader;
            _lapTimes = context as IModuleLapTimeTelemetryReader;
            _vehicle = context as IModuleVehicleIdentityReader;
            _brakes = context as IModuleBrakeTelemetryReader;
            _pitMenu = context as IModulePitMenuBridge;
            // Load returns an empty snapshot rather than throwing when the file is missing, too
            // large or unreadable, so _last is non-null after Initialize.
            _store = new DebriefStore(context.DataDirectory);
            _last = _store.Load();
            context.Logger.Information("Debrief geinitialiseerd met uitsluitend lokale sessieopslag.");
        }

        public void Start() { lock (_sync) { _running = true; } if (_context != null) _context.Logger.Information("Debrief gestart."); }
        public void Stop()
        {
            lock (_sync)
            {
                // Finalizes and saves the active session before stopping; SaveFinalized ignores it
                // if no lap was completed.
                SaveFinalized(_builder.FinalizeSession(DateTime.UtcNow));
                _running = false;
                // Clearing both timestamps makes the first call after a restart sample immediately
                // and keeps a stale time from triggering the loss timeout.
                _lastObservationUtc = DateTime.MinValue;
                _lastValidUtc = DateTime.MinValue;
            }
            if (_context != null) _context.Logger.Information("Debrief gestopt.");
        }

        public ModuleHealth GetHealth()
        {
            lock (_sync)
            {
                if (!_running) return ModuleHealth.Stopped("Debrief staat uit.");
                // While the builder is active this is live state even with zero laps, so the live
                // message can report 0 laps.
                var snapshot = Snapshot();
                if (snapshot.IsLive) return ModuleHealth.Healthy("Live sessie: " + snapshot.CompletedLaps + " ronde(n) vastgelegd.");
                if (snapshot.HasSession) return ModuleHealth.Healthy("Laatste sessie staat klaar.");
                // Reached only when the builder is inactive and the kept snapshot has no laps, as
                // with the empty snapshot from a fresh install.
                return new ModuleHealth { State = ModuleHealthState.Visible, Message = "Wachten op de eerste volledige ronde." };
            }
        }

        public void DataUpdate() { lock (_sync) ObserveIfDue(); }
        public ModuleDebriefSnapshot GetDebriefSnapshot() { lock (_sync) { ObserveIfDue(); return Snapshot(); } }

        public object GetPropertyValue(string propertyName)
        {
            lock (_sync)
            {
                ObserveIfDue();
                var snapshot = Snapshot();
                // A null name is treated as empty and surrounding spaces are ignored; unknown
                // names fall to the default and return null.
                switch ((propertyName ?? string.Empty).Trim())
                {
                    case "DalroLia.Debrief.State": return snapshot.IsLive ? "LIVE" : (snapshot.HasSession ? "LAST SESSION" : "WAITING");
                    case "DalroLia.Debrief.SessionType": return snapshot.SessionType;
                    case "DalroLia.Debrief.Vehicle": return snapshot.VehicleKey;
                    case "DalroLia.Debrief.CompletedLaps": return snapshot.CompletedLaps;
                    case "DalroLia.Debrief.CleanLaps": return snapshot.CleanLaps;
                    case "DalroLia.Debrief.PitStops": return snapshot.PitStops;
                    // Safe turns NaN or infinite values into null, so consumers get no value
                    // rather than NaN.
                    case "DalroLia.Debrief.BestLapSeconds": return Safe(snapshot.BestLapSeconds);
                    case "DalroLia.Debrief.ConsistencySeconds": return Safe(snapshot.ConsistencySeconds);
                    case "DalroLia.Debrief.AverageFuelPerLap": return Safe(snapshot.AverageFuelPerLap);
                    case "DalroLia.Debrief.AverageVirtualEnergyPerLap": return Safe(snapshot.AverageVirtualEnergyPerLap);
                    case "DalroLia.Debrief.EngineerTip": return snapshot.EngineerTip;
                    default: return null;
                }
            }
        }

        private void ObserveIfDue()
        {
            if (!_running) return;
            var utc = DateTime.UtcNow;
            // Throttles sampling across all callers: with calls at 0, 150 and 220 ms, only the
            // calls at 0 and 220 ms read telemetry.
            if (_lastObservationUtc != DateTime.MinValue && (utc - _lastObservationUtc).TotalMilliseconds < 200) return;
            _lastObservationUtc = utc;
            var lap = 0; var sessionType = string.Empty;
            // Telemetry counts as present only when both the lap and a non-blank session type read
            // succeed; the short-circuit leaves the later reads untried once one fails.
            var hasTelemetry = _telemetry != null && _telemetry.TryReadCurrentLap(out lap) && _session != null && _session.TryReadSessionType(out sessionType) && !string.IsNullOrWhiteSpace(sessionType);
            if (!hasTelemetry)
            {
                // Finalizes after five seconds without telemetry; afterwards the builder is
                // inactive, so later failing samples do nothing until telemetry returns.
                if (_builder.Active && _lastValidUtc != DateTime.MinValue && (utc - _lastValidUtc).TotalSeconds >= 5) SaveFinalized(_builder.FinalizeSession(utc));
                return;
            }
            _lastValidUtc = utc;
            double sessionTimeLeft, lastLapSeconds, fuel, virtualEnergy; bool inPit = false;
            // NaN marks a value that could not be read; the builder checks each number with Finite
            // before using it.
            if (!_session.TryReadSessionTimeLeftSeconds(out sessionTimeLeft)) sessionTimeLeft = double.NaN;
            if (_lapTimes == null || !_lapTimes.TryReadLastLapSeconds(out lastLapSeconds)) lastLapSeconds = double.NaN;
            if (!_telemetry.TryReadFuelLitres(out fuel)) fuel = double.NaN;
            if (_energy == null || !_energy.TryReadVirtualEnergyPercent(out virtualEnergy)) virtualEnergy = double.NaN;
            string vehicle;
            // Uses the same fallback text as the builder's SafeText, so a missing key compares
            // equal to one that was never set.
            if (_vehicle == null || !_vehicle.TryReadVehicleKey(out vehicle)) vehicle = "ONBEKENDE AUTO";
            ModuleBrakeTelemetrySnapshot telemetry; ModulePitMenuSnapshot pitMenu = null;
            // Brake telemetry is preferred for the pit-lane flag; the pit menu is asked only when
            // that read fails or yields null, and inPit stays false if both fail.
            if (_brakes != null && _brakes.TryReadBrakeTelemetry(out telemetry) && telemetry != null) inPit = telemetry.InPitLane;
            else if (_pitMenu != null && _pitMenu.TryReadPitMenu(ref pitMenu) && pitMenu != null) inPit = pitMenu.InPitLane;
            // Observe returns a snapshot only when this sample starts a new session; that snapshot
            // is the previous session, and the usual null is ignored by SaveFinalized.
            SaveFinalized(_builder.Observe(new DebriefObservation { TimestampUtc = utc, SessionType = sessionType, VehicleKey = vehicle, CurrentLap = lap, SessionTimeLeftSeconds = sessionTimeLeft, LastLapSeconds = lastLapSeconds, FuelLitres = fuel, VirtualEnergyPercent = virtualEnergy, InPitLane = inPit }));
        }

        private void SaveFinalized(ModuleDebriefSnapshot snapshot)
        {
            // Snapshots without laps are neither kept nor saved, so an empty session never
            // replaces the last real one.
            if (snapshot == null || !snapshot.HasSession) return;
            _last = snapshot;
            // A failed save is logged rather than thrown, and _last is already updated, so the
            // debrief still shows in memory.
            try { if (_store != null) _store.Save(snapshot); }
            catch (Exception ex) { if (_context != null) _context.Logger.Error("Debrief kon niet worden opgeslagen.", ex); }
        }

        private ModuleDebriefSnapshot Snapshot()
        {
            var live = _builder.CurrentSnapshot;
            if (_builder.Active) return live;
            // This default applies only before Initialize has set _last.
            return _last ?? new ModuleDebriefSnapshot { SessionType = "GEEN SESSIE", VehicleKey = "--", BestLapSeconds = double.NaN, ConsistencySeconds = double.NaN, AverageFuelPerLap = double.NaN, AverageVirtualEnergyPerLap = double.NaN, EngineerTip = "Rijd een sessie om DalroLia Debrief op te bouwen.", Laps = new List<ModuleDebriefLap>() };
        }

        private static object Safe(double value) { return DebriefSessionBuilder.Finite(value) ? (object)value : null; }
    }

    /// <summary>
    /// One telemetry sample; NaN in a double field means the value was unavailable.
    /// </summary>
    public sealed class DebriefObservation
    {
        public DateTime TimestampUtc { get; set; }
        public string SessionType { get; set; }
        public string VehicleKey { get; set; }
        public int CurrentLap { get; set; }
        public double SessionTimeLeftSeconds { get; set; }
        public double LastLapSeconds { get; set; }
        public double FuelLitres { get; set; }
        public double VirtualEnergyPercent { get; set; }
        public bool InPitLane { get; set; }
    }

    /// <summary>
    /// Builds one session's lap list and statistics from successive observations. It has no locking
    /// of its own and relies on the caller to serialize access.
    /// </summary>
    public sealed class DebriefSessionBuilder
    {
        /// <summary>
        /// Capped at 500 entries by AddCompletedLap, which drops the oldest lap.
        /// </summary>
        private readonly List<ModuleDebriefLap> _laps = new List<ModuleDebriefLap>();
        private bool _active;
        private string _sessionType = string.Empty;
        private string _vehicleKey = string.Empty;
        private DateTime _startedUtc;
        private DateTime _updatedUtc;
        /// <summary>
        /// Highest lap counter seen; a higher value in a later sample marks a completed lap.
        /// </summary>
        private int _lastLap;
        /// <summary>
        /// Session time left from the previous sample; IsNewSession treats a large jump upward as a
        /// session restart.
        /// </summary>
        private double _lastSessionTime = double.NaN;
        private double _lapStartFuel = double.NaN;
        private double _lapStartEnergy = double.NaN;
        /// <summary>
        /// Last finite fuel reading, compared with each new sample to detect refuelling.
        /// </summary>
        private double _previousFuel = double.NaN;
        private bool _lapHadPit;
        private bool _hasPitState;
        private bool _previousInPit;
        private int _pitStops;
        public bool Active { get { return _active; } }
        /// <summary>
        /// Builds a fresh snapshot with copied laps on each read, so callers cannot change the
        /// builder's list.
        /// </summary>
        public ModuleDebriefSnapshot CurrentSnapshot { get { return BuildSnapshot(_active); } }

        public ModuleDebriefSnapshot Observe(DebriefObservation observation)
        {
            ModuleDebriefSnapshot finalized = null;
            // Invalid samples are dropped without touching any state.
            if (!Valid(observation)) return null;
            if (!_active) Start(observation);
            else if (IsNewSession(observation)) { finalized = FinalizeSession(observation.TimestampUtc); Start(observation); }
            _updatedUtc = observation.TimestampUtc;
            ObservePit(observation.InPitLane);
            // A fuel rise of more than 0.5 L between samples, such as 20.0 to 20.6, marks the lap
            // as pit-affected even if the pit flag was missed.
            if (Finite(_previousFuel) && Finite(observation.FuelLitres) && observation.FuelLitres > _previousFuel + 0.5) _lapHadPit = true;
            if (Finite(observation.FuelLitres)) _previousFuel = observation.FuelLitres;
            // A rising lap counter completes a lap; a jump of several laps at once still adds a
            // single entry.
            if (observation.CurrentLap > _lastLap)
            {
                AddCompletedLap(observation);
                _lastLap = observation.CurrentLap;
                _lapStartFuel = observation.FuelLitres; _lapStartEnergy = observation.VirtualEnergyPercent;
                // The next lap begins pit-affected if the sample that closed the lap was already
                // in the pit lane.
                _lapHadPit = observation.InPitLane;
            }
            else
            {
                // If the lap began with no finite reading, the first finite one later becomes the
                // baseline.
                if (!Finite(_lapStartFuel) && Finite(observation.FuelLitres)) _lapStartFuel = observation.FuelLitres;
                if (!Finite(_lapStartEnergy) && Finite(observation.VirtualEnergyPercent)) _lapStartEnergy = observation.VirtualEnergyPercent;
            }
            _lastSessionTime = observation.SessionTimeLeftSeconds;
            return finalized;
        }

        public ModuleDebriefSnapshot FinalizeSession(DateTime timestampUtc)
        {
            if (!_active) return null;
            _updatedUtc = timestampUtc;
            // The snapshot is built before _active is cleared, so it carries IsLive false; the
            // laps stay in the list until the next Start clears them.
            var snapshot = BuildSnapshot(false);
            _active = false;
            return snapshot;
        }

        private void Start(DebriefObservation observation)
        {
            _laps.Clear(); _active = true; _sessionType = SafeText(observation.SessionType, "SESSION");
            _vehicleKey = SafeText(observation.VehicleKey, "ONBEKENDE AUTO"); _startedUtc = observation.TimestampUtc; _updatedUtc = observation.TimestampUtc;
            _lastLap = observation.CurrentLap; _lastSessionTime = observation.SessionTimeLeftSeconds;
            _lapStartFuel = observation.FuelLitres; _lapStartEnergy = observation.VirtualEnergyPercent; _previousFuel = observation.FuelLitres;
            // The pit state is primed with the current flag, so a session that starts in the pit
            // lane does not count a stop.
            _lapHadPit = observation.InPitLane; _hasPitState = true; _previousInPit = observation.InPitLane; _pitStops = 0;
        }

        private bool IsNewSession(DebriefObservation observation)
        {
            if (!string.Equals(SafeText(observation.SessionType, "SESSION"), _sessionType, StringComparison.OrdinalIgnoreCase)) return true;
            var vehicle = SafeText(observation.VehicleKey, "ONBEKENDE AUTO");
            if (!string.Equals(vehicle, _vehicleKey, StringComparison.OrdinalIgnoreCase)) return true;
            // Allows the counter to drop by one without a restart: with _lastLap 5, lap 4
            // continues the session but lap 3 starts a new one.
            if (observation.CurrentLap + 1 < _lastLap) return true;
            // A rise of more than 90 s in time left, such as 600 to 720, means the session clock
            // was reset.
            return Finite(_lastSessionTime) && Finite(observation.SessionTimeLeftSeconds) && observation.SessionTimeLeftSeconds > _lastSessionTime + 90;
        }

        private void ObservePit(bool inPitLane)
        {
            if (!_hasPitState) { _hasPitState = true; _previousInPit = inPitLane; return; }
            // Counts only entries into the pit lane, so several samples spent in the pit add one
            // stop.
            if (inPitLane && !_previousInPit) { _pitStops++; _lapHadPit = true; }
            if (inPitLane) _lapHadPit = true;
            _previousInPit = inPitLane;
        }

        private void AddCompletedLap(DebriefObservation observation)
        {
            // A lap time that is NaN or outside 20 to 1800 s is not recorded, yet Observe still
            // advances _lastLap, so that lap is simply absent.
            if (!Finite(observation.LastLapSeconds) || observation.LastLapSeconds < 20 || observation.LastLapSeconds > 1800) return;
            var fuelUsed = Finite(_lapStartFuel) && Finite(observation.FuelLitres) ? _lapStartFuel - observation.FuelLitres : double.NaN;
            var energyUsed = Finite(_lapStartEnergy) && Finite(observation.VirtualEnergyPercent) ? _lapStartEnergy - observation.VirtualEnergyPercent : double.NaN;
            // A negative use, such as starting at 30 L and ending at 40 L (used -10), means
            // refuelling and taints the lap like a pit visit.
            var tainted = _lapHadPit || (Finite(fuelUsed) && fuelUsed < -0.25) || (Finite(energyUsed) && energyUsed < -0.25);
            // Fuel and energy use are kept only for clean laps within 0 to 250 L and 0 to 100
            // percent; otherwise they become NaN and are excluded from the averages.
            _laps.Add(new ModuleDebriefLap { LapNumber = Math.Max(1, observation.CurrentLap), LapSeconds = observation.LastLapSeconds, FuelUsedLitres = !tainted && fuelUsed > 0 && fuelUsed < 250 ? fuelUsed : double.NaN, VirtualEnergyUsedPercent = !tainted && energyUsed > 0 && energyUsed <= 100 ? energyUsed : double.NaN, PitAffected = tainted });
            if (_laps.Count > 500) _laps.RemoveAt(0);
        }

        private ModuleDebriefSnapshot BuildSnapshot(bool live)
        {
            var copy = new List<ModuleDebriefLap>();
            for (var i = 0; i < _laps.Count; i++) { var lap = _laps[i]; copy.Add(new ModuleDebriefLap { LapNumber = lap.LapNumber, LapSeconds = lap.LapSeconds, FuelUsedLitres = lap.FuelUsedLitres, VirtualEnergyUsedPercent = lap.VirtualEnergyUsedPercent, PitAffected = lap.PitAffected }); }
            var best = Best(copy); var consistency = Consistency(copy, best); var fuel = Average(copy, true); var energy = Average(copy, false);
            // A clean lap here is any lap not marked PitAffected, regardless of whether its fuel
            // or energy values are NaN.
            var clean = 0; for (var i = 0; i < copy.Count; i++) if (!copy[i].PitAffected) clean++;
            // HasSession needs at least one recorded lap, which is the test SaveFinalized and the
            // store apply.
            return new ModuleDebriefSnapshot { HasSession = copy.Count > 0, IsLive = live, SessionType = _sessionType, VehicleKey = _vehicleKey, StartedUtc = _startedUtc, UpdatedUtc = _updatedUtc, CompletedLaps = copy.Count, CleanLaps = clean, PitStops = _pitStops, BestLapSeconds = best, ConsistencySeconds = consistency, AverageFuelPerLap = fuel, AverageVirtualEnergyPerLap = energy, EngineerTip = Tip(copy.Count, clean, consistency, fuel, energy), Laps = copy };
        }

        private static double Best(IList<ModuleDebriefLap> laps)
        {
            var best = double.NaN;
            // The best lap comes only from laps not marked PitAffected; with none, it stays NaN.
            for (var i = 0; i < laps.Count; i++) { var v = laps[i].LapSeconds; if (!laps[i].PitAffected && Finite(v) && (!Finite(best) || v < best)) best = v; }
            return best;
        }

        private static double Consistency(IList<ModuleDebriefLap> laps, double best)
        {
            if (!Finite(best)) return double.NaN;
            var values = new List<double>();
            // Keeps clean laps within 115 percent of the best, so slow outliers do not inflate the
            // spread: with best 90 s the limit is 103.5 s.
            for (var i = 0; i < laps.Count; i++) { var v = laps[i].LapSeconds; if (!laps[i].PitAffected && Finite(v) && v <= best * 1.15) values.Add(v); }
            if (values.Count < 2) return double.NaN;
            double mean = 0; for (var i = 0; i < values.Count; i++) mean += values[i]; mean /= values.Count;
            double variance = 0; for (var i = 0; i < values.Count; i++) { var delta = values[i] - mean; variance += delta * delta; }
            // Population standard deviation: laps 90, 91 and 92 give mean 91, variance 2/3 and
            // about 0.82 s.
            return Math.Sqrt(variance / values.Count);
        }

        private static double Average(IList<ModuleDebriefLap> laps, bool fuel)
        {
            double sum = 0; var count = 0;
            // Averages only clean laps with a finite positive value, and returns NaN when none
            // qualify.
            for (var i = 0; i < laps.Count; i++) { if (laps[i].PitAffected) continue; var value = fuel ? laps[i].FuelUsedLitres : laps[i].VirtualEnergyUsedPercent; if (Finite(value) && value > 0) { sum += value; count++; } }
            return count == 0 ? double.NaN : sum / count;
        }

        private static string Tip(int laps, int clean, double consistency, double fuel, double energy)
        {
            // Checks run in order and the first match wins, so too few clean laps hides any pace
            // or fuel advice.
            if (laps == 0) return "Rijd een volledige ronde om de analyse te starten.";
            if (clean < 3) return "Nog " + (3 - clean) + " schone ronde(n) nodig voor betrouwbaar ritme en verbruik.";
            if (Finite(consistency) && consistency > 1.5) return "RITME // Houd rempunten en exits gelijk; de rondes liggen meer dan 1,5 seconde uiteen.";
            if (Finite(consistency) && consistency <= 0.55) return "STERK RITME // Je rondes zijn zeer constant; zoek tijd in één sector tegelijk.";
            if (!Finite(fuel) && !Finite(energy)) return "VERBRUIK // Ritme is bruikbaar; rijd nog schone ronden voor Fuel/NRG-analyse.";
            return "BALANS // Tempo en verbruik zijn stabiel genoeg voor een betrouwbare racestrategie.";
        }

        /// <summary>
        /// The sample must have a timestamp, a non-blank session type and a lap counter from 0 to
        /// 100000.
        /// </summary>
        private static bool Valid(DebriefObservation value) { return value != null && value.TimestampUtc != DateTime.MinValue && !string.IsNullOrWhiteSpace(value.SessionType) && value.CurrentLap >= 0 && value.CurrentLap <= 100000; }
        /// <summary>
        /// Trims the text and cuts it to 80 characters; blank input becomes the fallback.
        /// </summary>
        private static string SafeText(string value, string fallback) { value = (value ?? string.Empty).Trim(); if (value.Length == 0) return fallback; return value.Length <= 80 ? value : value.Substring(0, 80); }
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
