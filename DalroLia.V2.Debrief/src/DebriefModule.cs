/*
 * Collects telemetry on each poll from whichever reader interfaces the host context implements,
 * passes it to a session builder, and keeps each snapshot that holds a session in a single-slot
 * store and in an archive. Initialize must run first: it resolves the readers, loads the stored
 * snapshot and reconciles it with the archive. DataUpdate, property reads and snapshot requests
 * all go through ObserveIfDue under one lock. That method throttles polling and closes a session
 * after a gap in valid telemetry. Snapshot returns the builder's live state while a session is
 * active, and otherwise the last saved snapshot or a placeholder.
 */
using DalroLia.V2.Contracts;
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Debrief
{
    public sealed class DebriefModule : IDalroLiaModule, IDalroLiaActivationPreference, IDalroLiaDataUpdateModule, IDalroLiaPropertySource, IDalroLiaDebriefModule, IDalroLiaDebriefArchive, IDalroLiaLmuTelemetryProbe
    {
        /// <summary>
        /// Each name here must match a case label in GetPropertyValue; a name without a matching
        /// case reads as null.
        /// </summary>
        static readonly string[] Properties = new[]{"DalroLia.Debrief.State","DalroLia.Debrief.SessionType","DalroLia.Debrief.Vehicle","DalroLia.Debrief.CompletedLaps","DalroLia.Debrief.CleanLaps","DalroLia.Debrief.PitStops","DalroLia.Debrief.BestLapSeconds","DalroLia.Debrief.ConsistencySeconds","DalroLia.Debrief.AverageFuelPerLap","DalroLia.Debrief.AverageVirtualEnergyPerLap","DalroLia.Debrief.EngineerTip"};
        /// <summary>
        /// Most public methods hold this lock around the builder, archive and cached snapshot;
        /// ProbeTelemetryFile holds it only while loading the archive.
        /// </summary>
        readonly object _sync = new object();
        readonly DebriefSessionBuilder _builder = new DebriefSessionBuilder();
        IModuleContext _context;
        IModuleTelemetryReader _telemetry;
        IModuleEnergyTelemetryReader _energy;
        IModuleSessionTelemetryReader _session;
        IModuleLapTimeTelemetryReader _lapTimes;
        IModuleVehicleIdentityReader _vehicle;
        IModuleBrakeTelemetryReader _brakes;
        IModuleRaceSignalTelemetryReader _raceSignals;
        IModulePitMenuBridge _pitMenu;
        IModuleDebriefContextReader _contextReader;
        DebriefArchive _archive;
        DebriefStore _store;
        ModuleDebriefSnapshot _last;
        bool _running;
        /// <summary>
        /// Starting at MinValue makes the first observation that holds a session produce a
        /// checkpoint straight away.
        /// </summary>
        DateTime _lastCheckpoint = DateTime.MinValue;
        /// <summary>
        /// Stop resets this, so the first poll after a restart is never throttled.
        /// </summary>
        DateTime _lastObservationUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue means no valid sample yet, and the gap rule in ObserveIfDue never times a gap
        /// from it.
        /// </summary>
        DateTime _lastValidUtc = DateTime.MinValue;

        public ModuleManifest Manifest { get { return new ModuleManifest{SchemaVersion=1,ModuleId="dalrolia.v2.debrief",DisplayName="Debrief",Version="0.3.2",MinimumHubVersion="0.7.1",EntryAssembly="RC2.Debrief.dll",ReleaseChannel="test",PackageType="module"}; } }
        public bool DefaultEnabled { get { return true; } }
        /// <summary>
        /// Returns a new list, so callers cannot change the shared array.
        /// </summary>
        public IList<string> PropertyNames { get { return new List<string>(Properties); } }

        public void Initialize(IModuleContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
            // Each reader is optional: the cast leaves null when the context lacks that interface,
            // and ObserveIfDue checks the readers before use.
            _contextReader = context as IModuleDebriefContextReader;
            _telemetry = context as IModuleTelemetryReader;
            _energy = context as IModuleEnergyTelemetryReader;
            _session = context as IModuleSessionTelemetryReader;
            _lapTimes = context as IModuleLapTimeTelemetryReader;
            _vehicle = context as IModuleVehicleIdentityReader;
            _brakes = context as IModuleBrakeTelemetryReader;
            _raceSignals = context as IModuleRaceSignalTelemetryReader;
            _pitMenu = context as IModulePitMenuBridge;
            _store = new DebriefStore(context.DataDirectory);
            _last = _store.Load();
            _archive = new DebriefArchive(context.DataDirectory);
            try
            {
                ModuleDebriefSnapshot recorded = null;
                // Takes the first entry, in archive order, whose id starts with "local-" and that
                // holds a session; later entries are not compared.
                foreach (ModuleDebriefEntry item in _archive.Load())
                {
                    if (item != null && item.Id != null && item.Id.StartsWith("local-", StringComparison.Ordinal) && item.Snapshot != null && item.Snapshot.HasSession)
                    {
                        recorded = item.Snapshot;
                        break;
                    }
                }
                // The archived snapshot wins if the store has no session, if it started later, or
                // if both started together and it was updated later. Example: both started at
                // 10:00, archive updated 10:40, store 10:30, so the archive is used. Otherwise a
                // stored session is captured into the archive.
                if (recorded != null && (!_last.HasSession || recorded.StartedUtc > _last.StartedUtc || (recorded.StartedUtc == _last.StartedUtc && recorded.UpdatedUtc > _last.UpdatedUtc)))
                {
                    _last = recorded;
                }
                else if (_last.HasSession)
                {
                    _archive.Capture(_last);
                }
            }
            catch (Exception ex)
            {
                // A failed restore is logged, and initialization goes on with whatever _last holds
                // at that point.
                context.Logger.Error("Vorige Debrief kon niet uit het archief worden hersteld.", ex);
            }
            context.Logger.Information("Debrief geinitialiseerd met uitsluitend lokale sessieopslag.");
        }

        public void Start()
        {
            lock (_sync) { _running = true; }
            if (_context != null) _context.Logger.Information("Debrief gestart.");
        }

        public void Stop()
        {
            // Finalising freezes the session immediately when the module is stopped.
            lock (_sync)
            {
                // SaveFinalized ignores a null or sessionless result, so stopping with no active
                // session saves nothing.
                SaveFinalized(_builder.FinalizeSession(DateTime.UtcNow));
                _running = false;
                _lastObservationUtc = DateTime.MinValue;
                // With this cleared, an old valid time cannot finalize a session on the first
                // invalid poll after a restart.
                _lastValidUtc = DateTime.MinValue;
            }
            if (_context != null) _context.Logger.Information("Debrief gestopt.");
        }

        public ModuleHealth GetHealth()
        {
            lock (_sync)
            {
                if (!_running) return ModuleHealth.Stopped("Debrief staat uit.");
                ModuleDebriefSnapshot s = Snapshot();
                if (s.IsLive) return ModuleHealth.Healthy("Live sessie: " + s.CompletedLaps + " ronde(n) vastgelegd.");
                if (s.HasSession) return ModuleHealth.Healthy("Laatste sessie staat klaar.");
                // Degraded is reported only while running with neither a live session nor a saved
                // one.
                return new ModuleHealth { State = ModuleHealthState.Degraded, Message = "Wachten op de eerste volledige ronde." };
            }
        }

        public void DataUpdate() { lock (_sync) { ObserveIfDue(); } }
        public ModuleDebriefSnapshot GetDebriefSnapshot() { lock (_sync) { ObserveIfDue(); return Snapshot(); } }
        public IList<ModuleDebriefEntry> GetSessions() { lock (_sync) { return _archive == null ? new List<ModuleDebriefEntry>() : _archive.Load(); } }

        public ModuleDebriefEntry SaveSession(ModuleDebriefEntry entry)
        {
            lock (_sync)
            {
                if (_archive == null) throw new InvalidOperationException("Debrief is nog niet gereed.");
                // With no entry, the current snapshot is captured, live or last saved.
                if (entry == null) return _archive.Capture(Snapshot());
                var snapshot = Snapshot();
                // When the entry is the archived copy of the live session, matched by its "local-"
                // id and start time, its snapshot is replaced with the current live one before
                // saving.
                if (snapshot.IsLive && entry.Id != null && entry.Id.StartsWith("local-") && entry.Snapshot.StartedUtc == snapshot.StartedUtc) entry.Snapshot = snapshot;
                return _archive.Save(entry);
            }
        }
        public ModuleDebriefEntry ImportSession(string path) { lock (_sync) { return _archive.Import(path); } }

        public ModuleLmuTelemetryProbe ProbeTelemetryFile(string path)
        {
            string directory = System.IO.Path.GetDirectoryName(typeof(DebriefModule).Assembly.Location);
            // The duckdb.exe path is taken from the directory of this module's assembly.
            var result = LmuTelemetryProbe.Inspect(path, System.IO.Path.Combine(directory, "duckdb.exe"));
            IList<ModuleDebriefEntry> localSessions;
            // Inspect runs outside the lock; only the archive load is locked, so the probe does
            // not hold up polling.
            lock (_sync) { localSessions = _archive == null ? new List<ModuleDebriefEntry>() : _archive.Load(); }
            result.DebriefMatchStatus = DebriefTelemetrySessionMatcher.Describe(result, localSessions);
            return result;
        }
        public void ExportSession(ModuleDebriefEntry entry, string path) { lock (_sync) { _archive.Write(entry, path); } }

        public object GetPropertyValue(string propertyName)
        {
            lock (_sync)
            {
                ObserveIfDue();
                ModuleDebriefSnapshot s = Snapshot();
                // A null name is treated as empty and falls to default; surrounding whitespace is
                // trimmed; matching is case-sensitive.
                switch (propertyName == null ? string.Empty : propertyName.Trim())
                {
                    case "DalroLia.Debrief.State": return s.IsLive ? "LIVE" : (!s.HasSession ? "WAITING" : "LAST SESSION");
                    case "DalroLia.Debrief.SessionType": return s.SessionType;
                    case "DalroLia.Debrief.Vehicle": return s.VehicleKey;
                    case "DalroLia.Debrief.CompletedLaps": return s.CompletedLaps;
                    case "DalroLia.Debrief.CleanLaps": return s.CleanLaps;
                    case "DalroLia.Debrief.PitStops": return s.PitStops;
                    // Safe turns NaN or infinite values into null.
                    case "DalroLia.Debrief.BestLapSeconds": return Safe(s.BestLapSeconds);
                    case "DalroLia.Debrief.ConsistencySeconds": return Safe(s.ConsistencySeconds);
                    case "DalroLia.Debrief.AverageFuelPerLap": return Safe(s.AverageFuelPerLap);
                    case "DalroLia.Debrief.AverageVirtualEnergyPerLap": return Safe(s.AverageVirtualEnergyPerLap);
                    case "DalroLia.Debrief.EngineerTip": return s.EngineerTip;
                    default: return null;
                }
            }
        }

        void ObserveIfDue()
        {
            if (!_running) return;
            DateTime now = DateTime.UtcNow;
            // Do not poll SimHub several times within a single UI/hotkey call.
            const double MinimumObservationIntervalMs = 200D;
            // Example: after a poll at t=0, a call at 150 ms returns at once, and a call at 200 ms
            // polls.
            if (_lastObservationUtc != DateTime.MinValue && (now - _lastObservationUtc).TotalMilliseconds < MinimumObservationIntervalMs) return;
            _lastObservationUtc = now;
            // Without a context reader the telemetry is treated as live.
            ModuleDebriefContext context = _contextReader == null ? null : _contextReader.ReadDebriefContext();
            bool liveContext = context == null || context.IsLiveTelemetry;
            int lap = 0; string session = string.Empty;
            // Valid needs a live context, a readable current lap and a non-blank session type;
            // short-circuiting reads the session type only after the lap read succeeds.
            bool valid = liveContext && _telemetry != null && _telemetry.TryReadCurrentLap(out lap) && _session != null && _session.TryReadSessionType(out session) && !string.IsNullOrWhiteSpace(session);
            if (!valid)
            {
                // A gap shorter than five seconds is kept open; a longer gap
                // finalizes the active session.
                if (_builder.Active && _lastValidUtc != DateTime.MinValue && (now - _lastValidUtc).TotalSeconds >= 5D) SaveFinalized(_builder.FinalizeSession(now));
                return;
            }
            _lastValidUtc = now;
            // NaN marks a value that could not be read, as distinct from a real zero.
            double time; if (!_session.TryReadSessionTimeLeftSeconds(out time)) time = double.NaN;
            double lastLap; if (_lapTimes == null || !_lapTimes.TryReadLastLapSeconds(out lastLap)) lastLap = double.NaN;
            double fuel; if (!_telemetry.TryReadFuelLitres(out fuel)) fuel = double.NaN;
            double energy; if (_energy == null || !_energy.TryReadVirtualEnergyPercent(out energy)) energy = double.NaN;
            string vehicle; if (_vehicle == null || !_vehicle.TryReadVehicleKey(out vehicle)) vehicle = "ONBEKENDE AUTO";
            bool inPitLane = false;
            ModuleBrakeTelemetrySnapshot brakeSnapshot;
            ModulePitMenuSnapshot pitSnapshot = null;
            // Brake telemetry takes precedence; the pit menu is read only when the brake read
            // fails or yields null.
            if (_brakes != null && _brakes.TryReadBrakeTelemetry(out brakeSnapshot) && brakeSnapshot != null)
            {
                inPitLane = brakeSnapshot.InPitLane;
            }
            else if (_pitMenu != null && _pitMenu.TryReadPitMenu(out pitSnapshot) && pitSnapshot != null)
            {
                // Without brake telemetry, fall back to the pit bridge's
                // InPitLane value.
                inPitLane = pitSnapshot.InPitLane;
            }
            bool movingBeforeGreen = false;
            // The check applies only when the session type contains RACE, in any case, and a race
            // signal reader exists.
            if (session.IndexOf("RACE", StringComparison.OrdinalIgnoreCase) >= 0 && _raceSignals != null)
            {
                ModuleRaceSignalTelemetrySnapshot signalSnapshot = null;
                // The signal must report a game phase from 2 to 4 and be at most 2 s old, not in
                // the future. Example: stamped 1.5 s ago, phase 3, speed 25 km/h sets the flag;
                // stamped 3 s ago does not.
                if (_raceSignals.TryReadRaceSignals(out signalSnapshot) && signalSnapshot != null &&
                    signalSnapshot.GamePhaseAvailable && signalSnapshot.GamePhase >= 2 && signalSnapshot.GamePhase <= 4 &&
                    signalSnapshot.TimestampUtc <= now && (now - signalSnapshot.TimestampUtc).TotalSeconds <= 2D)
                {
                    double speed; if (_telemetry.TryReadSpeedKmh(out speed) && speed > 10D) movingBeforeGreen = true;
                }
            }
            // Whatever Observe returns passes through SaveFinalized, which keeps it only if it
            // holds a session.
            SaveFinalized(_builder.Observe(new DebriefObservation { Context = context, TimestampUtc = now, SessionType = session, VehicleKey = vehicle, CurrentLap = lap, SessionTimeLeftSeconds = time, LastLapSeconds = lastLap, FuelLitres = fuel, VirtualEnergyPercent = energy, InPitLane = inPitLane, MovingBeforeGreen = movingBeforeGreen }));
            // Example: last checkpoint at 12:00:00, so a poll at 12:00:29 skips and one at
            // 12:00:30 saves the current snapshot to the store and archive.
            if ((now - _lastCheckpoint).TotalSeconds >= 30D && _builder.CurrentSnapshot.HasSession) { _lastCheckpoint = now; SaveFinalized(_builder.CurrentSnapshot); }
        }

        // Only a snapshot that holds a session is kept, stored and archived.
        void SaveFinalized(ModuleDebriefSnapshot snapshot)
        {
            // The store and archive writes are caught separately, so a failure in one still lets
            // the other run.
            if (snapshot == null || !snapshot.HasSession) return;
            _last = snapshot;
            try { if (_store != null) _store.Save(snapshot); }
            catch (Exception ex) { if (_context != null) _context.Logger.Error("Laatste Debrief kon niet worden opgeslagen.", ex); }
            try { if (_archive != null) _archive.Capture(snapshot); }
            catch (Exception ex) { if (_context != null) _context.Logger.Error("Debrief-archief kon niet worden opgeslagen.", ex); }
        }

        ModuleDebriefSnapshot Snapshot()
        {
            var live = _builder.CurrentSnapshot;
            // During an active session the live snapshot always wins over the saved one.
            if (_builder.Active) return live;
            // The placeholder has NaN metrics and an empty lap list, so property reads give null
            // for numeric values.
            return _last ?? new ModuleDebriefSnapshot { SessionType="GEEN SESSIE", VehicleKey="--", BestLapSeconds=double.NaN, ConsistencySeconds=double.NaN, AverageFuelPerLap=double.NaN, AverageVirtualEnergyPerLap=double.NaN, EngineerTip="Rijd een sessie om DalroLia Debrief op te bouwen.", Laps=new List<ModuleDebriefLap>() };
        }

        /// <summary>
        /// Uses the builder's finiteness test, so property consumers get null instead of NaN or
        /// infinity.
        /// </summary>
        static object Safe(double value) { return DebriefSessionBuilder.Finite(value) ? (object)value : null; }
    }
}
