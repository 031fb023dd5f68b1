/*
 * Gives one module its own configuration, data and log folders under a user root, plus a logger
 * that writes into that log folder. It then exposes host-supplied reader and action delegates
 * through many narrow interfaces. The host passes most delegates at construction and may assign
 * the content, lap-quality and debrief readers as properties later; a null delegate makes the
 * matching capability report unavailable. Each Try-read calls its delegate anew and returns false
 * when the delegate is missing, throws, or yields a value that fails its checks. The two action
 * methods likewise turn a missing delegate, a null result or an exception into a failed result
 * instead of throwing.
 */
using System;
using System.IO;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core
{
    /// <summary>Joins RC2-owned context to a host-owned per-module logger.</summary>
    public sealed class ModuleContext : IModuleContext, IModuleTelemetryReader, IModuleEnergyTelemetryReader, IModuleSessionTelemetryReader, IModuleStrategyTelemetryReader, IModuleLapTimeTelemetryReader, IModuleLapQualityTelemetryReader, IModuleVehicleIdentityReader, IModuleDebriefContextReader, IModuleBrakeTelemetryReader, IModuleTyreTelemetryReader, IModuleRaceSignalTelemetryReader, IModuleEngineerVoiceReader, IModuleRejoinVoiceReader, IModuleControlDeckCommandBridge, IModulePitMenuBridge, IModuleLmuStrategyReader, IModuleContentTelemetryReader
    {
        /// <summary>
        /// Host delegates; any of them may be null. They are invoked again on every read and
        /// nothing is cached, so each value reflects the host at the moment of the call.
        /// </summary>
        private readonly Func<double?> _readSpeedKmh;
        private readonly Func<double?> _readFuelLitres;
        private readonly Func<double?> _readFuelPerLap;
        private readonly Func<double?> _readVirtualEnergyPercent;
        private readonly Func<int?> _readCurrentLap;
        private readonly Func<string> _readVehicleKey;
        private readonly Func<string> _readSessionType;
        private readonly Func<double?> _readSessionTimeLeftSeconds;
        private readonly Func<double?> _readLastLapSeconds;
        private readonly Func<double?> _readBestLapSeconds;
        private readonly Func<double?> _readMaxFuelLitres;
        private readonly Func<int?> _readTotalLaps;
        private readonly Func<ModuleBrakeTelemetrySnapshot> _readBrakeTelemetry;
        private readonly Func<ModuleTyreTelemetrySnapshot> _readTyreTelemetry;
        private readonly Func<ModuleRaceSignalTelemetrySnapshot> _readRaceSignals;
        private readonly Func<ModuleEngineerVoiceSnapshot> _readEngineerVoice;
        private readonly Func<ModuleRejoinVoiceSnapshot> _readRejoinVoice;
        private readonly Func<string, ModuleActionResult> _dispatchControlDeckCommand;
        private readonly Func<ModulePitMenuSnapshot> _readPitMenu;
        private readonly Func<ModulePitFuelTarget, ModuleActionResult> _applyPitFuelTarget;
        private readonly Func<ModuleLmuStrategySnapshot> _readLmuStrategy;

        /// <summary>
        /// Unlike the constructor-injected readers, this one can be assigned or replaced at any
        /// time after construction. While it is null, TryReadContentTelemetry returns false.
        /// </summary>
        public Func<ModuleContentTelemetrySnapshot> ContentTelemetryReader { get; set; }

        public string ModuleId { get; private set; }
        /// <summary>
        /// Set once in the constructor from the user root and module id. The log folder is created
        /// alongside these but is not exposed as a property; it is reached only through Logger.
        /// </summary>
        public string ConfigurationDirectory { get; private set; }
        public string DataDirectory { get; private set; }
        public string ControlDeckCommandDirectory { get; private set; }
        /// <summary>
        /// Created in the constructor and not replaced afterwards; it writes to module.log inside
        /// the module's own log folder.
        /// </summary>
        public IModuleLogger Logger { get; private set; }

        /// <summary>
        /// Each shorter overload forwards to a longer one and fills the readers it lacks with null.
        /// All construction therefore ends in the full constructor, and every omitted capability
        /// reads as unavailable.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot)
            : this(moduleId, userRoot, null, null, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh)
            : this(moduleId, userRoot, readSpeedKmh, null, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, null)
        {
        }

        /// <summary>
        /// Passes two nulls because it jumps straight to the overload that also takes session type
        /// and time left, supplying neither.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap,
                readVehicleKey, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap,
                readVehicleKey, readSessionType, readSessionTimeLeftSeconds, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap,
                readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds,
                readBestLapSeconds, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap,
                readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds,
                readBestLapSeconds, readVirtualEnergyPercent, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap,
                readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds,
                readBestLapSeconds, readVirtualEnergyPercent, readBrakeTelemetry, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry, Func<double?> readMaxFuelLitres,
            Func<int?> readTotalLaps)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap,
                readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds,
                readBestLapSeconds, readVirtualEnergyPercent, readBrakeTelemetry, readMaxFuelLitres,
                readTotalLaps, null)
        {
        }

        /// <summary>
        /// The eight trailing nulls fill the race-signal reader and all seven optional parameters
        /// of the full constructor. A context built through this overload therefore has no command
        /// directory, command route, pit menu, fuel-target action, engineer voice, strategy or
        /// rejoin reader.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry, Func<double?> readMaxFuelLitres,
            Func<int?> readTotalLaps, Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap,
                readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds,
                readBestLapSeconds, readVirtualEnergyPercent, readBrakeTelemetry, readMaxFuelLitres,
                readTotalLaps, readTyreTelemetry, null, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Does all the real work. It derives and creates the three per-module folders, opens the
        /// logger, then stores every delegate. Exceptions from path building or folder creation are
        /// not caught here and propagate to the caller.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry, Func<double?> readMaxFuelLitres,
            Func<int?> readTotalLaps, Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry,
            Func<ModuleRaceSignalTelemetrySnapshot> readRaceSignals,
            string controlDeckCommandDirectory = null, Func<string, ModuleActionResult> dispatchControlDeckCommand = null,
            Func<ModulePitMenuSnapshot> readPitMenu = null, Func<ModulePitFuelTarget, ModuleActionResult> applyPitFuelTarget = null,
            Func<ModuleEngineerVoiceSnapshot> readEngineerVoice = null, Func<ModuleLmuStrategySnapshot> readLmuStrategy = null,
            Func<ModuleRejoinVoiceSnapshot> readRejoinVoice = null)
        {
            ModuleId = moduleId;
            // Each folder is built by ManifestValidator.SafeChildPath from a fixed sub-tree of
            // userRoot (Config/Modules, Data/Modules or Logs/Modules) and the module id. Any
            // exception that call raises ends construction.
            ConfigurationDirectory = ManifestValidator.SafeChildPath(
                Path.Combine(userRoot, "Config", "Modules"), moduleId);
            DataDirectory = ManifestValidator.SafeChildPath(
                Path.Combine(userRoot, "Data", "Modules"), moduleId);
            string logDirectory = ManifestValidator.SafeChildPath(
                Path.Combine(userRoot, "Logs", "Modules"), moduleId);
            // Directory.CreateDirectory creates missing parent folders and does not fail when the
            // folder already exists, so constructing a context twice for the same module and root
            // works.
            Directory.CreateDirectory(ConfigurationDirectory);
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(logDirectory);
            // Every context gets its own module.log inside its log folder, which was created just
            // above.
            Logger = new FileModuleLogger(Path.Combine(logDirectory, "module.log"));
            _readSpeedKmh = readSpeedKmh;
            _readFuelLitres = readFuelLitres;
            _readFuelPerLap = readFuelPerLap;
            _readCurrentLap = readCurrentLap;
            _readVehicleKey = readVehicleKey;
            _readSessionType = readSessionType;
            _readSessionTimeLeftSeconds = readSessionTimeLeftSeconds;
            _readLastLapSeconds = readLastLapSeconds;
            _readBestLapSeconds = readBestLapSeconds;
            _readVirtualEnergyPercent = readVirtualEnergyPercent;
            _readBrakeTelemetry = readBrakeTelemetry;
            _readMaxFuelLitres = readMaxFuelLitres;
            _readTotalLaps = readTotalLaps;
            _readTyreTelemetry = readTyreTelemetry;
            _readRaceSignals = readRaceSignals;
            // Blank or whitespace-only input becomes null. Anything else is made absolute with
            // Path.GetFullPath, which resolves a relative path against the process's current
            // directory; for example, "cmds" becomes "<current directory>\cmds". An exception from
            // GetFullPath is not caught.
            ControlDeckCommandDirectory = string.IsNullOrWhiteSpace(controlDeckCommandDirectory)
                ? null
                : Path.GetFullPath(controlDeckCommandDirectory);
            _dispatchControlDeckCommand = dispatchControlDeckCommand;
            _readPitMenu = readPitMenu;
            _applyPitFuelTarget = applyPitFuelTarget;
            _readEngineerVoice = readEngineerVoice;
            _readLmuStrategy = readLmuStrategy;
            _readRejoinVoice = readRejoinVoice;
        }

        /// <summary>
        /// Hands back the host's rejoin snapshot when it has a set timestamp and passes the text
        /// checks below. If validation fails after the delegate returned an object, the out value
        /// still holds that object while the result is false; only a thrown exception resets it to
        /// null.
        /// </summary>
        public bool TryReadRejoinVoice(out ModuleRejoinVoiceSnapshot snapshot)
        {
            snapshot = null;
            if (_readRejoinVoice == null) return false;
            try
            {
                snapshot = _readRejoinVoice();
                // DateTime.MinValue, the default of an unset DateTime, counts as no data.
                if (snapshot == null || snapshot.TimestampUtc == DateTime.MinValue) return false;
                string level = snapshot.AlertLevel ?? string.Empty;
                string message = snapshot.Message ?? string.Empty;
                // AlertLevel must be empty or one of the levels Rejoin Assist gives (NONE, CLEAR,
                // CARE, WAIT, PIT_TRAFFIC), with null treated as empty; the message may be up to 80
                // characters.
                return level.Length <= 16 && message.Length <= 80 &&
                    (level.Length == 0 || level == "NONE" || level == "CLEAR" || level == "CARE" || level == "WAIT" || level == "PIT_TRAFFIC");
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Accepts content telemetry after only a null and timestamp check; its fields are passed
        /// through without range checks. A snapshot with a MinValue timestamp is still left in the
        /// out value alongside false.
        /// </summary>
        public bool TryReadContentTelemetry(out ModuleContentTelemetrySnapshot snapshot)
        {
            snapshot = null;
            if (ContentTelemetryReader == null) return false;
            try
            {
                snapshot = ContentTelemetryReader();
                return snapshot != null && snapshot.TimestampUtc != DateTime.MinValue;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// The out value keeps whatever the delegate returned even when SafeLmuStrategy rejects it,
        /// so the return value is what tells callers whether the snapshot is usable.
        /// </summary>
        public bool TryReadLmuStrategy(out ModuleLmuStrategySnapshot snapshot)
        {
            snapshot = null;
            if (_readLmuStrategy == null) return false;
            try
            {
                snapshot = _readLmuStrategy();
                return SafeLmuStrategy(snapshot);
            }
            catch { snapshot = null; return false; }
        }

        /// <summary>
        /// Accepts a strategy snapshot only if the team list is present with at most 128 teams.
        /// Each team needs a non-blank name of up to 160 characters and a stop list of at most 100
        /// stops. One bad team or stop rejects the whole snapshot rather than being skipped.
        /// </summary>
        private static bool SafeLmuStrategy(ModuleLmuStrategySnapshot snapshot)
        {
            if (snapshot == null || snapshot.TimestampUtc == DateTime.MinValue ||
                snapshot.Teams == null || snapshot.Teams.Count > 128) return false;
            foreach (ModuleLmuStrategyTeam team in snapshot.Teams)
            {
                if (team == null || string.IsNullOrWhiteSpace(team.TeamName) || team.TeamName.Length > 160 ||
                    team.Stops == null || team.Stops.Count > 100) return false;
                foreach (ModuleLmuStrategyStop stop in team.Stops)
                {
                    // Example: a stop on lap 42 lasting 27.5 seconds, with 4 changed tyres and a
                    // null driver, passes. The same stop with StopSeconds of 0, NaN or 2000, or
                    // with 5 changed tyres, fails.
                    if (stop == null || stop.Lap < 0 || stop.Lap > 100000 ||
                        double.IsNaN(stop.StopSeconds) || double.IsInfinity(stop.StopSeconds) ||
                        stop.StopSeconds <= 0d || stop.StopSeconds > 1800d ||
                        (stop.Driver ?? string.Empty).Length > 80 || stop.ChangedTyres < 0 ||
                        stop.ChangedTyres > 4) return false;
                }
            }
            // Standard service time is checked only when it is flagged known, and then it must lie
            // within 5..1800 seconds. A value of 3.0 with StandardServiceKnown true rejects the
            // snapshot, while any value with the flag false is ignored.
            if (snapshot.StandardServiceKnown &&
                (double.IsNaN(snapshot.StandardServiceSeconds) || double.IsInfinity(snapshot.StandardServiceSeconds) ||
                 snapshot.StandardServiceSeconds < 5d || snapshot.StandardServiceSeconds > 1800d)) return false;
            // The estimate is checked only when EstimateKnown is true. Total must then be in (0,
            // 1800] and normal service in [0, 1800], so a zero total is rejected but a zero normal
            // service time is accepted.
            return !snapshot.EstimateKnown ||
                (!double.IsNaN(snapshot.TotalSeconds) && !double.IsInfinity(snapshot.TotalSeconds) &&
                 snapshot.TotalSeconds > 0d && snapshot.TotalSeconds <= 1800d &&
                 !double.IsNaN(snapshot.NormalServiceSeconds) && !double.IsInfinity(snapshot.NormalServiceSeconds) &&
                 snapshot.NormalServiceSeconds >= 0d && snapshot.NormalServiceSeconds <= 1800d);
        }

        /// <summary>
        /// Settable after construction like ContentTelemetryReader; while it is null,
        /// TryReadLapQuality returns false.
        /// </summary>
        public Func<ModuleLapQualityTelemetrySnapshot> LapQualityReader { get; set; }

        /// <summary>
        /// Like the race-signal check, this one also requires the timestamp Kind to be Utc. A
        /// timestamp built as Local or Unspecified therefore fails even when its value is current.
        /// Lap must be 0..100000 and DamagePercent a finite value in 0..100.
        /// </summary>
        public bool TryReadLapQuality(out ModuleLapQualityTelemetrySnapshot snapshot)
        {
            snapshot = null;
            try
            {
                snapshot = LapQualityReader == null ? null : LapQualityReader();
                return snapshot != null && snapshot.TimestampUtc.Kind == DateTimeKind.Utc
                    && snapshot.TimestampUtc != DateTime.MinValue && snapshot.CurrentLap >= 0
                    && snapshot.CurrentLap <= 100000 && !double.IsNaN(snapshot.DamagePercent)
                    && !double.IsInfinity(snapshot.DamagePercent)
                    && snapshot.DamagePercent >= 0d && snapshot.DamagePercent <= 100d;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Text fields must each pass SafeEngineerVoiceText. CurrentLap and CurrentSector also
        /// allow -1 besides their normal ranges, while TotalLaps and PenaltyCount must be zero or
        /// more. As with the rejoin reader, a rejected snapshot is still left in the out value.
        /// </summary>
        public bool TryReadEngineerVoice(out ModuleEngineerVoiceSnapshot snapshot)
        {
            snapshot = null;
            if (_readEngineerVoice == null) return false;
            try
            {
                snapshot = _readEngineerVoice();
                // Gap and damage numbers use NaN for unknown and accept it; otherwise they must be
                // finite within 0..maximum. For example, a slower-class gap of NaN or 12.4 passes,
                // while -0.5 or 4000 fails. TrackLimitsSteps follows the same rule inline with a
                // 1,000,000 ceiling.
                return snapshot != null
                    && snapshot.TimestampUtc != DateTime.MinValue
                    && snapshot.CurrentLap >= -1 && snapshot.CurrentLap <= 100000
                    && snapshot.TotalLaps >= 0 && snapshot.TotalLaps <= 100000
                    && SafeEngineerVoiceText(snapshot.SessionType)
                    && SafeEngineerVoiceText(snapshot.PitWindowStatus)
                    && SafeEngineerVoiceText(snapshot.PitWindowState)
                    && SafeEngineerVoiceText(snapshot.FuelLockState)
                    && SafeEngineerVoiceText(snapshot.FuelLockTrigger)
                    && SafeEngineerVoiceText(snapshot.BrakeState)
                    && SafeEngineerVoiceText(snapshot.TyreState)
                    && SafeEngineerVoiceText(snapshot.TyreAttentionWheel)
                    && SafeEngineerVoiceText(snapshot.PenaltyType)
                    && snapshot.CurrentSector >= -1 && snapshot.CurrentSector <= 3
                    && snapshot.PenaltyCount >= 0 && snapshot.PenaltyCount <= 100
                    && SafeEngineerVoiceNumber(snapshot.SlowerClassAheadGapSeconds, 3600d)
                    && SafeEngineerVoiceNumber(snapshot.FasterClassBehindGapSeconds, 3600d)
                    && SafeEngineerVoiceNumber(snapshot.SlowCarAheadGapSeconds, 3600d)
                    && SafeEngineerVoiceNumber(snapshot.ClosestCarBehindGapSeconds, 3600d)
                    && SafeEngineerVoiceNumber(snapshot.CarDamageMaximum, 10000d)
                    && (double.IsNaN(snapshot.TrackLimitsSteps) ||
                        (!double.IsInfinity(snapshot.TrackLimitsSteps) &&
                         snapshot.TrackLimitsSteps >= 0d && snapshot.TrackLimitsSteps <= 1000000d));
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Null counts as empty and passes. Otherwise the text may hold at most 48 characters and
        /// no control characters such as newline or tab, so "A\nB" fails.
        /// </summary>
        private static bool SafeEngineerVoiceText(string value)
        {
            string text = value ?? string.Empty;
            if (text.Length > 48) return false;
            for (int i = 0; i < text.Length; i++)
                if (char.IsControl(text[i])) return false;
            return true;
        }

        /// <summary>
        /// True for NaN (unknown) or a finite value in [0, maximum]; negatives and infinities fail.
        /// </summary>
        private static bool SafeEngineerVoiceNumber(double value, double maximum)
        {
            return double.IsNaN(value) ||
                (!double.IsInfinity(value) && value >= 0d && value <= maximum);
        }

        /// <summary>
        /// Accepts any non-null pit-menu snapshot with a set timestamp; its contents are not
        /// range-checked here. A snapshot with a MinValue timestamp is still left in the out value
        /// alongside false.
        /// </summary>
        public bool TryReadPitMenu(out ModulePitMenuSnapshot snapshot)
        {
            snapshot = null;
            if (_readPitMenu == null) return false;
            try
            {
                snapshot = _readPitMenu();
                return snapshot != null && snapshot.TimestampUtc != DateTime.MinValue;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Does not throw. A missing delegate, a null result and an exception from the delegate
        /// each become a failed result with its own message, so the three cases stay
        /// distinguishable. The target is passed to the delegate without any checks here.
        /// </summary>
        public ModuleActionResult ApplyPitFuelTarget(ModulePitFuelTarget target)
        {
            if (_applyPitFuelTarget == null)
                return ModuleActionResult.Failed("LMU-pitmenu-aansturing is niet beschikbaar.");
            try
            {
                return _applyPitFuelTarget(target) ??
                    ModuleActionResult.Failed("LMU-pitmenu gaf geen resultaat.");
            }
            catch
            {
                return ModuleActionResult.Failed("LMU-pitmenu kon niet veilig worden bijgewerkt.");
            }
        }

        /// <summary>
        /// Follows the same pattern as ApplyPitFuelTarget. commandId is forwarded as given,
        /// including null or empty, so any checking of it is left to the host delegate.
        /// </summary>
        public ModuleActionResult DispatchControlDeckCommand(string commandId)
        {
            if (_dispatchControlDeckCommand == null)
            {
                return ModuleActionResult.Failed(
                    "Control Deck-commandoroute is niet beschikbaar.");
            }
            try
            {
                return _dispatchControlDeckCommand(commandId) ??
                    ModuleActionResult.Failed("Control Deck-commando gaf geen resultaat.");
            }
            catch
            {
                return ModuleActionResult.Failed("Control Deck-commando kon niet veilig worden uitgevoerd.");
            }
        }

        /// <summary>
        /// Tank capacity must be above zero and at most 500 litres. Zero is rejected here, unlike
        /// in TryReadFuelLitres, where 0 is a valid reading. For example, 90 passes, while 0 or 600
        /// returns false with 0 in the out value.
        /// </summary>
        public bool TryReadMaxFuelLitres(out double maxFuelLitres)
        {
            maxFuelLitres = 0d;
            if (_readMaxFuelLitres == null) return false;
            try
            {
                double? value = _readMaxFuelLitres();
                if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
                    value.Value <= 0d || value.Value > 500d)
                {
                    return false;
                }
                maxFuelLitres = value.Value;
                return true;
            }
            catch
            {
                maxFuelLitres = 0d;
                return false;
            }
        }

        /// <summary>
        /// Total laps must be 1..100000. Zero, a negative count or a missing value returns false
        /// with 0 in the out value.
        /// </summary>
        public bool TryReadTotalLaps(out int totalLaps)
        {
            totalLaps = 0;
            if (_readTotalLaps == null) return false;
            try
            {
                int? value = _readTotalLaps();
                if (!value.HasValue || value.Value <= 0 || value.Value > 100000) return false;
                totalLaps = value.Value;
                return true;
            }
            catch
            {
                totalLaps = 0;
                return false;
            }
        }

        /// <summary>
        /// The brake, tyre and race-signal reads set the out value only after validation succeeds,
        /// so whenever they return false it is null.
        /// </summary>
        public bool TryReadBrakeTelemetry(out ModuleBrakeTelemetrySnapshot snapshot)
        {
            snapshot = null;
            if (_readBrakeTelemetry == null) return false;
            try
            {
                ModuleBrakeTelemetrySnapshot value = _readBrakeTelemetry();
                if (!ValidBrakeSnapshot(value)) return false;
                snapshot = value;
                return true;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        public bool TryReadTyreTelemetry(out ModuleTyreTelemetrySnapshot snapshot)
        {
            snapshot = null;
            if (_readTyreTelemetry == null) return false;
            try
            {
                ModuleTyreTelemetrySnapshot value = _readTyreTelemetry();
                if (!ValidTyreSnapshot(value)) return false;
                snapshot = value;
                return true;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        public bool TryReadRaceSignals(out ModuleRaceSignalTelemetrySnapshot snapshot)
        {
            snapshot = null;
            if (_readRaceSignals == null) return false;
            try
            {
                ModuleRaceSignalTelemetrySnapshot value = _readRaceSignals();
                if (!ValidRaceSignalSnapshot(value)) return false;
                snapshot = value;
                return true;
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Requires a UTC timestamp and at least one signal marked available. A snapshot with every
        /// availability flag false counts as no data.
        /// </summary>
        private static bool ValidRaceSignalSnapshot(ModuleRaceSignalTelemetrySnapshot value)
        {
            return value != null && value.TimestampUtc != DateTime.MinValue &&
                value.TimestampUtc.Kind == DateTimeKind.Utc &&
                (value.PitLimiterAvailable || value.SpotterLeftAvailable || value.SpotterRightAvailable ||
                 value.Sector1YellowAvailable || value.Sector2YellowAvailable ||
                 value.Sector3YellowAvailable || value.FlagsAvailable);
        }

        /// <summary>
        /// All seven channels must be finite and inside inclusive ranges: brake input 0..1.2,
        /// deceleration 0..5 g, steering 0..1 and each brake temperature 0..2000 °C. There is no
        /// partial acceptance, so one NaN temperature rejects the whole snapshot.
        /// </summary>
        private static bool ValidBrakeSnapshot(ModuleBrakeTelemetrySnapshot value)
        {
            return value != null && value.TimestampUtc != DateTime.MinValue &&
                FiniteRange(value.BrakeInput, 0d, 1.2d) &&
                FiniteRange(value.DecelerationG, 0d, 5d) &&
                FiniteRange(value.SteeringMagnitude, 0d, 1d) &&
                FiniteRange(value.BrakeFrontLeftC, 0d, 2000d) &&
                FiniteRange(value.BrakeFrontRightC, 0d, 2000d) &&
                FiniteRange(value.BrakeRearLeftC, 0d, 2000d) &&
                FiniteRange(value.BrakeRearRightC, 0d, 2000d);
        }

        /// <summary>
        /// Temperatures, pressures and wear are separate groups, each gated by its own Has flag. A
        /// flagged group must be fully valid or the snapshot is rejected, and an unflagged group is
        /// ignored. The snapshot is then accepted if at least one flagged group is valid or flat or
        /// detached signals are present.
        /// </summary>
        private static bool ValidTyreSnapshot(ModuleTyreTelemetrySnapshot value)
        {
            if (value == null || value.TimestampUtc == DateTime.MinValue) return false;
            // Example: temperatures 80, 82, 75 and 78 with HasTemperatures true and every other
            // flag false are accepted. The same data with one value at 320 is rejected by the
            // check below. With all Has flags false, the final return rejects the snapshot.
            bool temperatures = value.HasTemperatures &&
                FiniteRange(value.TemperatureFrontLeftC, -100d, 300d) &&
                FiniteRange(value.TemperatureFrontRightC, -100d, 300d) &&
                FiniteRange(value.TemperatureRearLeftC, -100d, 300d) &&
                FiniteRange(value.TemperatureRearRightC, -100d, 300d);
            bool pressure = value.HasPressures &&
                FiniteRange(value.PressureFrontLeft, 0d, 5000d) &&
                FiniteRange(value.PressureFrontRight, 0d, 5000d) &&
                FiniteRange(value.PressureRearLeft, 0d, 5000d) &&
                FiniteRange(value.PressureRearRight, 0d, 5000d) &&
                ValidTyrePressureDamageRelationship(value);
            bool wear = value.HasWear &&
                FiniteRange(value.WearFrontLeftRaw, -1d, 100000d) &&
                FiniteRange(value.WearFrontRightRaw, -1d, 100000d) &&
                FiniteRange(value.WearRearLeftRaw, -1d, 100000d) &&
                FiniteRange(value.WearRearRightRaw, -1d, 100000d);
            if (value.HasTemperatures && !temperatures) return false;
            if (value.HasPressures && !pressure) return false;
            if (value.HasWear && !wear) return false;
            return temperatures || pressure || wear ||
                value.HasFlatSignals || value.HasDetachedSignals;
        }

        /// <summary>
        /// Wheels are matched by index across the three arrays (front left, front right, rear left,
        /// rear right), so every array must list them in the same order.
        /// </summary>
        private static bool ValidTyrePressureDamageRelationship(ModuleTyreTelemetrySnapshot value)
        {
            double[] pressures =
            {
                value.PressureFrontLeft,
                value.PressureFrontRight,
                value.PressureRearLeft,
                value.PressureRearRight
            };
            bool[] flats =
            {
                value.FlatFrontLeft,
                value.FlatFrontRight,
                value.FlatRearLeft,
                value.FlatRearRight
            };
            bool[] detached =
            {
                value.DetachedFrontLeft,
                value.DetachedFrontRight,
                value.DetachedRearLeft,
                value.DetachedRearRight
            };
            bool anyPressure = false;
            for (int i = 0; i < pressures.Length; i++)
            {
                // A pressure above 0.001 counts as inflated. At or below it, the wheel must be
                // reported flat or detached with the matching Has flag set, or the whole snapshot
                // fails. For example, pressures 180, 0, 176 and 175 pass only if the front-right
                // wheel is flagged flat or detached.
                if (pressures[i] > 0.001d)
                {
                    anyPressure = true;
                    continue;
                }
                bool hasPositiveFlatSignal = value.HasFlatSignals && flats[i];
                bool hasDetachedSignal = value.HasDetachedSignals && detached[i];
                if (!hasPositiveFlatSignal && !hasDetachedSignal) return false;
            }
            // Reached only when every zero-pressure wheel was explained by a flat or detached
            // signal.
            return anyPressure || value.HasFlatSignals || value.HasDetachedSignals;
        }

        /// <summary>
        /// Both bounds are inclusive, and NaN or an infinity always fails.
        /// </summary>
        private static bool FiniteRange(double value, double minimum, double maximum)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) &&
                value >= minimum && value <= maximum;
        }

        /// <summary>
        /// The percentage must be finite within 0..100 inclusive, so an empty store at 0 is valid.
        /// </summary>
        public bool TryReadVirtualEnergyPercent(out double percent)
        {
            percent = 0d;
            if (_readVirtualEnergyPercent == null) return false;
            try
            {
                double? value = _readVirtualEnergyPercent();
                if (!value.HasValue || double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) || value.Value < 0d || value.Value > 100d)
                {
                    return false;
                }
                percent = value.Value;
                return true;
            }
            catch
            {
                percent = 0d;
                return false;
            }
        }

        public bool TryReadLastLapSeconds(out double seconds)
        {
            return TryReadLapSeconds(_readLastLapSeconds, out seconds);
        }

        public bool TryReadBestLapSeconds(out double seconds)
        {
            return TryReadLapSeconds(_readBestLapSeconds, out seconds);
        }

        /// <summary>
        /// Shared by the last-lap and best-lap reads. A lap time must be above zero and at most
        /// 86400 seconds, so 93.512 passes while 0 or a negative value returns false with 0 in the
        /// out value.
        /// </summary>
        private static bool TryReadLapSeconds(Func<double?> reader, out double seconds)
        {
            seconds = 0d;
            if (reader == null) return false;
            try
            {
                double? value = reader();
                if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
                    value.Value <= 0d || value.Value > 86400d)
                {
                    return false;
                }

                seconds = value.Value;
                return true;
            }
            catch
            {
                seconds = 0d;
                return false;
            }
        }

        /// <summary>
        /// Trims the host's text, then requires 1..40 characters with no control characters and no
        /// '|'. Example: "  Race " becomes "Race", while "   " trims to empty and fails, as does
        /// "Race|Q".
        /// </summary>
        public bool TryReadSessionType(out string sessionType)
        {
            sessionType = null;
            if (_readSessionType == null) return false;
            try
            {
                string value = (_readSessionType() ?? string.Empty).Trim();
                if (value.Length < 1 || value.Length > 40) return false;
                for (int i = 0; i < value.Length; i++)
                {
                    char character = value[i];
                    if (char.IsControl(character) || character == '|') return false;
                }

                sessionType = value;
                return true;
            }
            catch
            {
                sessionType = null;
                return false;
            }
        }

        /// <summary>
        /// Time left must be finite within 0..604800 seconds (seven days), and zero is accepted.
        /// </summary>
        public bool TryReadSessionTimeLeftSeconds(out double seconds)
        {
            seconds = 0d;
            if (_readSessionTimeLeftSeconds == null) return false;
            try
            {
                double? value = _readSessionTimeLeftSeconds();
                if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
                    value.Value < 0d || value.Value > 604800d)
                {
                    return false;
                }
                seconds = value.Value;
                return true;
            }
            catch
            {
                seconds = 0d;
                return false;
            }
        }

        /// <summary>Read End-of-Session-context als de host er een toewijst.</summary>
        public Func<ModuleDebriefContext> DebriefContextReader { get; set; }

        /// <summary>
        /// Returns the host's debrief context unchanged, with no validation. Null means no reader
        /// is assigned, the reader returned null, or it threw.
        /// </summary>
        public ModuleDebriefContext ReadDebriefContext()
        {
            try
            {
                return DebriefContextReader == null ? null : DebriefContextReader();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Trims, then requires 3..96 characters with no control characters and no backslash or
        /// forward slash. A key like "ab" or "team/car" fails, while "gt3_car_12" passes.
        /// </summary>
        public bool TryReadVehicleKey(out string vehicleKey)
        {
            vehicleKey = null;
            if (_readVehicleKey == null) return false;
            try
            {
                string value = (_readVehicleKey() ?? string.Empty).Trim();
                if (value.Length < 3 || value.Length > 96) return false;
                for (int i = 0; i < value.Length; i++)
                {
                    char character = value[i];
                    if (char.IsControl(character) || character == '\\' || character == '/') return false;
                }
                vehicleKey = value;
                return true;
            }
            catch
            {
                vehicleKey = null;
                return false;
            }
        }

        /// <summary>
        /// Speed must be finite within 0..600 km/h, and standing still at 0 is valid.
        /// </summary>
        public bool TryReadSpeedKmh(out double speedKmh)
        {
            speedKmh = 0d;
            if (_readSpeedKmh == null) return false;
            try
            {
                double? value = _readSpeedKmh();
                if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
                    value.Value < 0d || value.Value > 600d)
                {
                    return false;
                }
                speedKmh = value.Value;
                return true;
            }
            catch
            {
                speedKmh = 0d;
                return false;
            }
        }

        /// <summary>
        /// Fuel on board must be finite within 0..500 litres. Zero is a valid empty-tank reading,
        /// unlike in the max-fuel and per-lap reads.
        /// </summary>
        public bool TryReadFuelLitres(out double fuelLitres)
        {
            fuelLitres = 0d;
            if (_readFuelLitres == null) return false;
            try
            {
                double? value = _readFuelLitres();
                if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
                    value.Value < 0d || value.Value > 500d)
                {
                    return false;
                }
                fuelLitres = value.Value;
                return true;
            }
            catch
            {
                fuelLitres = 0d;
                return false;
            }
        }

        /// <summary>
        /// Consumption per lap must be above 0 and at most 100 litres, so a zero reading is
        /// reported as unavailable.
        /// </summary>
        public bool TryReadFuelPerLap(out double fuelPerLap)
        {
            fuelPerLap = 0d;
            if (_readFuelPerLap == null) return false;
            try
            {
                double? value = _readFuelPerLap();
                if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) ||
                    value.Value <= 0d || value.Value > 100d)
                {
                    return false;
                }
                fuelPerLap = value.Value;
                return true;
            }
            catch
            {
                fuelPerLap = 0d;
                return false;
            }
        }

        /// <summary>
        /// The lap must be 0..100000, so lap 0 is valid here even though TryReadTotalLaps rejects
        /// 0.
        /// </summary>
        public bool TryReadCurrentLap(out int currentLap)
        {
            currentLap = 0;
            if (_readCurrentLap == null) return false;
            try
            {
                int? value = _readCurrentLap();
                if (!value.HasValue || value.Value < 0 || value.Value > 100000) return false;
                currentLap = value.Value;
                return true;
            }
            catch
            {
                currentLap = 0;
                return false;
            }
        }
    }
}
