/*
 * Gives a module a guarded view of host telemetry and a few host actions, and prepares the
 * module's own configuration, data and log folders under a user root. Each reading or action is a
 * delegate handed in at construction, except content telemetry and debrief context, which are set
 * later through properties. The TryRead methods call their delegate on demand, reject absent,
 * non-finite or out-of-range results, and turn any exception into a false return. The action
 * methods instead wrap each failure as a failed ModuleActionResult. Every shorter constructor
 * forwards to the next longer one, filling omitted readers with null, until the last one does the
 * setup.
 */
using System;
using System.IO;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core
{
    /// <summary>
    /// Implements many narrow reader and bridge interfaces on one object, so the same context can
    /// be handed out under any of them; whichever interface is used, calls reach the delegates
    /// stored below.
    /// </summary>
    public sealed class ModuleContext : IModuleContext, IModuleTelemetryReader, IModuleEnergyTelemetryReader, IModuleSessionTelemetryReader, IModuleStrategyTelemetryReader, IModuleLapTimeTelemetryReader, IModuleVehicleIdentityReader, IModuleDebriefContextReader, IModuleBrakeTelemetryReader, IModuleTyreTelemetryReader, IModuleRaceSignalTelemetryReader, IModuleEngineerVoiceReader, IModuleRejoinVoiceReader, IModuleControlDeckCommandBridge, IModulePitMenuBridge, IModuleLmuStrategyReader, IModuleContentTelemetryReader
    {
        /// <summary>
        /// Delegates supplied by the host; any may be null when the matching constructor argument
        /// was omitted, and then the matching TryRead method returns false without calling
        /// anything. Each is invoked afresh on every read, with no caching in this class.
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
        /// <summary>
        /// The two action delegates take input from the module and return a result;
        /// DispatchControlDeckCommand and ApplyPitFuelTarget wrap them so a null delegate, a null
        /// result or an exception each becomes a failed ModuleActionResult.
        /// </summary>
        private readonly Func<string, ModuleActionResult> _dispatchControlDeckCommand;
        private readonly Func<ModulePitMenuSnapshot> _readPitMenu;
        private readonly Func<ModulePitFuelTarget, ModuleActionResult> _applyPitFuelTarget;
        private readonly Func<ModuleLmuStrategySnapshot> _readLmuStrategy;
        /// <summary>
        /// Unlike the readonly delegate fields, this reader is a public settable property, so the
        /// host can attach or swap it after construction; TryReadContentTelemetry reads the
        /// property at each call, so a change takes effect on the next read.
        /// </summary>
        public Func<ModuleContentTelemetrySnapshot> ContentTelemetryReader { get; set; }

        /// <summary>
        /// These are set only by the constructor; the private setters stop code outside this class
        /// from redirecting the folders or the logger.
        /// </summary>
        public string ModuleId { get; private set; }
        public string ConfigurationDirectory { get; private set; }
        public string DataDirectory { get; private set; }
        /// <summary>
        /// Null when no command directory was given or it was blank; otherwise an absolute path
        /// resolved with Path.GetFullPath at construction, so a relative input is fixed against the
        /// process current directory at that moment.
        /// </summary>
        public string ControlDeckCommandDirectory { get; private set; }
        public IModuleLogger Logger { get; private set; }

        /// <summary>
        /// Shortest overload, with identity and folders only: every reader is null, so each TryRead
        /// method on such a context returns false and both action methods return failed results.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot)
            : this(moduleId, userRoot, null, null, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh)
            : this(moduleId, userRoot, readSpeedKmh, null, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, null)
        {
        }

        /// <summary>
        /// This overload passes null for both the session-type and the session-time readers and
        /// lands on the nine-reader form.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, readVehicleKey, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent, null)
        {
        }

        /// <summary>
        /// Passes two nulls onward, for maximum fuel and total laps, landing on the overload that
        /// adds those readers.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent, readBrakeTelemetry, null, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry, Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent, readBrakeTelemetry, readMaxFuelLitres, readTotalLaps, null)
        {
        }

        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry, Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps, Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry)
            : this(moduleId, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent, readBrakeTelemetry, readMaxFuelLitres, readTotalLaps, readTyreTelemetry, null)
        {
        }

        /// <summary>
        /// The constructor every shorter overload ends in; the trailing command, pit-menu, voice
        /// and strategy delegates are optional parameters, so callers name only the ones they have.
        /// It creates folders on disk, so constructing a context has file-system side effects, and
        /// any exception from Directory.CreateDirectory reaches the caller.
        /// </summary>
        public ModuleContext(string moduleId, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap, Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds, Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry, Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps, Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry, Func<ModuleRaceSignalTelemetrySnapshot> readRaceSignals, string controlDeckCommandDirectory = null, Func<string, ModuleActionResult> dispatchControlDeckCommand = null, Func<ModulePitMenuSnapshot> readPitMenu = null, Func<ModulePitFuelTarget, ModuleActionResult> applyPitFuelTarget = null, Func<ModuleEngineerVoiceSnapshot> readEngineerVoice = null, Func<ModuleLmuStrategySnapshot> readLmuStrategy = null, Func<ModuleRejoinVoiceSnapshot> readRejoinVoice = null)
        {
            ModuleId = moduleId;
            // The three module folders share one pattern: a fixed area (Config, Data or Logs) plus
            // Modules under userRoot, joined with the module id through
            // ManifestValidator.SafeChildPath. Path.Combine throws on a null userRoot, so that
            // argument must be non-null.
            ConfigurationDirectory = ManifestValidator.SafeChildPath(
                Path.Combine(userRoot, "Config", "Modules"),
                moduleId);
            DataDirectory = ManifestValidator.SafeChildPath(
                Path.Combine(userRoot, "Data", "Modules"),
                moduleId);
            // The log folder is kept only in this local; modules reach it through Logger, not
            // through a property.
            string logDirectory = ManifestValidator.SafeChildPath(
                Path.Combine(userRoot, "Logs", "Modules"),
                moduleId);
            // The folders are created before the logger is built, so the parent folder of
            // module.log exists when FileModuleLogger gets its path; CreateDirectory does nothing
            // for a folder that already exists, so building a second context for the same id does
            // not fail on it.
            Directory.CreateDirectory(ConfigurationDirectory);
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(logDirectory);
            // Each context gets its own logger pointed at module.log in the module's log folder.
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
            // The blank check comes first because Path.GetFullPath throws on a null or empty
            // string.
            ControlDeckCommandDirectory = string.IsNullOrWhiteSpace(controlDeckCommandDirectory) ? null : Path.GetFullPath(controlDeckCommandDirectory);
            _dispatchControlDeckCommand = dispatchControlDeckCommand;
            _readPitMenu = readPitMenu;
            _applyPitFuelTarget = applyPitFuelTarget;
            _readEngineerVoice = readEngineerVoice;
            _readLmuStrategy = readLmuStrategy;
            _readRejoinVoice = readRejoinVoice;
        }

        /// <summary>
        /// Returns true only for a snapshot with a set timestamp, an alert level of empty, CLEAR,
        /// CARE or WAIT, and a message of at most 80 characters; a null level or message counts as
        /// empty. When a returned snapshot fails these checks, the out parameter keeps it while the
        /// method returns false, so callers must go by the return value, not by a non-null
        /// snapshot.
        /// </summary>
        public bool TryReadRejoinVoice(out ModuleRejoinVoiceSnapshot snapshot)
        {
            snapshot = null;
            if (_readRejoinVoice == null)
                return false;
            try
            {
                // The delegate runs inside the try, so any exception it throws becomes a false
                // return with snapshot reset to null.
                snapshot = _readRejoinVoice();
                if (snapshot == null || snapshot.TimestampUtc == DateTime.MinValue)
                    return false;
                string level = snapshot.AlertLevel ?? string.Empty;
                string message = snapshot.Message ?? string.Empty;
                // String equality here is ordinal and case-sensitive, so "care" or " CLEAR" is
                // rejected; any level that passes the list check is already shorter than 16
                // characters.
                return level.Length <= 16 && message.Length <= 80 && (level.Length == 0 || level == "CLEAR" || level == "CARE" || level == "WAIT");
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Reads the property, not a field, so it sees whichever delegate was last assigned. A
        /// snapshot whose TimestampUtc is still DateTime.MinValue, the default of an unset
        /// DateTime, is rejected, and as with rejoin voice the snapshot stays in the out parameter
        /// on that false return.
        /// </summary>
        public bool TryReadContentTelemetry(out ModuleContentTelemetrySnapshot snapshot)
        {
            snapshot = null;
            if (ContentTelemetryReader == null)
                return false;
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
        /// Leaves every check to SafeLmuStrategy; on rejection the fetched snapshot is left in the
        /// out parameter.
        /// </summary>
        public bool TryReadLmuStrategy(out ModuleLmuStrategySnapshot snapshot)
        {
            snapshot = null;
            if (_readLmuStrategy == null)
            {
                return false;
            }

            try
            {
                snapshot = _readLmuStrategy();
                return SafeLmuStrategy(snapshot);
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Walks the whole snapshot and rejects it at the first part out of bounds: at most 128
        /// non-null teams, each with a non-blank name of at most 160 characters and at most 100
        /// stops. A null team list is rejected, but an empty one passes the loops and is then
        /// judged only on the service and estimate fields.
        /// </summary>
        private static bool SafeLmuStrategy(ModuleLmuStrategySnapshot snapshot)
        {
            if (snapshot == null || snapshot.TimestampUtc == DateTime.MinValue ||
                snapshot.Teams == null || snapshot.Teams.Count > 128)
            {
                return false;
            }
            foreach (ModuleLmuStrategyTeam team in snapshot.Teams)
            {
                if (team == null || string.IsNullOrWhiteSpace(team.TeamName) || team.TeamName.Length > 160 ||
                    team.Stops == null || team.Stops.Count > 100)
                {
                    return false;
                }
                foreach (ModuleLmuStrategyStop stop in team.Stops)
                {
                    // Each stop needs a lap in 0..100000, a finite stop time above 0 and at most
                    // 1800 seconds, a driver name of at most 80 characters (null counts as empty)
                    // and 0 to 4 changed tyres. Example: one stop of 0 or 1800.5 seconds fails the
                    // whole snapshot, not just that stop.
                    if (stop == null || stop.Lap < 0 || stop.Lap > 100000 ||
                        double.IsNaN(stop.StopSeconds) || double.IsInfinity(stop.StopSeconds) ||
                        stop.StopSeconds <= 0 || stop.StopSeconds > 1800 ||
                        (stop.Driver ?? string.Empty).Length > 80 || stop.ChangedTyres < 0 || stop.ChangedTyres > 4)
                    {
                        return false;
                    }
                }
            }
            // Standard service time is checked only when StandardServiceKnown is set, and then
            // must be finite and within 5..1800 seconds; with the flag clear, any value, NaN
            // included, is ignored.
            if (snapshot.StandardServiceKnown && (double.IsNaN(snapshot.StandardServiceSeconds) ||
                double.IsInfinity(snapshot.StandardServiceSeconds) || snapshot.StandardServiceSeconds < 5 ||
                snapshot.StandardServiceSeconds > 1800))
            {
                return false;
            }
            // The estimate fields count only when EstimateKnown is true: TotalSeconds must then be
            // finite in (0, 1800] and NormalServiceSeconds finite in [0, 1800], so a zero normal
            // service passes but a zero total does not.
            return !snapshot.EstimateKnown || (!double.IsNaN(snapshot.TotalSeconds) && !double.IsInfinity(snapshot.TotalSeconds) &&
                snapshot.TotalSeconds > 0 && snapshot.TotalSeconds <= 1800 && !double.IsNaN(snapshot.NormalServiceSeconds) &&
                !double.IsInfinity(snapshot.NormalServiceSeconds) && snapshot.NormalServiceSeconds >= 0 && snapshot.NormalServiceSeconds <= 1800);
        }

        /// <summary>
        /// Accepts a snapshot only when every field passes; the single boolean chain stops at the
        /// first failure. CurrentLap and CurrentSector allow -1, TotalLaps and PenaltyCount must be
        /// non-negative, and the gap and damage numbers and TrackLimitsSteps may be NaN, which
        /// passes.
        /// </summary>
        public bool TryReadEngineerVoice(out ModuleEngineerVoiceSnapshot snapshot)
        {
            snapshot = null;
            if (_readEngineerVoice == null)
            {
                return false;
            }

            try
            {
                snapshot = _readEngineerVoice();
                // Example: a snapshot with CurrentLap -1, TotalLaps 0, CurrentSector 3 and every
                // gap NaN passes, while one gap of 3600.1, a PenaltyCount of 101 or a TyreState
                // holding a line break fails.
                return snapshot != null &&
                    snapshot.TimestampUtc != DateTime.MinValue &&
                    snapshot.CurrentLap >= -1 && snapshot.CurrentLap <= 100000 &&
                    snapshot.TotalLaps >= 0 && snapshot.TotalLaps <= 100000 &&
                    SafeEngineerVoiceText(snapshot.SessionType) && SafeEngineerVoiceText(snapshot.PitWindowStatus) &&
                    SafeEngineerVoiceText(snapshot.PitWindowState) && SafeEngineerVoiceText(snapshot.FuelLockState) &&
                    SafeEngineerVoiceText(snapshot.FuelLockTrigger) && SafeEngineerVoiceText(snapshot.BrakeState) &&
                    SafeEngineerVoiceText(snapshot.TyreState) && SafeEngineerVoiceText(snapshot.TyreAttentionWheel) &&
                    SafeEngineerVoiceText(snapshot.PenaltyType) && snapshot.CurrentSector >= -1 && snapshot.CurrentSector <= 3 &&
                    snapshot.PenaltyCount >= 0 && snapshot.PenaltyCount <= 100 &&
                    SafeEngineerVoiceNumber(snapshot.SlowerClassAheadGapSeconds, 3600) && SafeEngineerVoiceNumber(snapshot.FasterClassBehindGapSeconds, 3600) &&
                    SafeEngineerVoiceNumber(snapshot.SlowCarAheadGapSeconds, 3600) && SafeEngineerVoiceNumber(snapshot.ClosestCarBehindGapSeconds, 3600) &&
                    SafeEngineerVoiceNumber(snapshot.CarDamageMaximum, 10000) && (double.IsNaN(snapshot.TrackLimitsSteps) ||
                        (!double.IsInfinity(snapshot.TrackLimitsSteps) && snapshot.TrackLimitsSteps >= 0 && snapshot.TrackLimitsSteps <= 1000000));
            }
            catch
            {
                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Null is treated as empty and passes; otherwise the text must be at most 48 characters
        /// with no control characters, so a tab or line break anywhere rejects it.
        /// </summary>
        private static bool SafeEngineerVoiceText(string value)
        {
            string safe = value ?? string.Empty;
            if (safe.Length > 48)
            {
                return false;
            }
            for (int index = 0; index < safe.Length; index++)
            {
                if (char.IsControl(safe[index]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// NaN passes outright; any other value must be finite and in [0, maximum]. Example with
        /// maximum 3600: NaN, 0 and 3600 pass, while -0.5 and positive infinity fail.
        /// </summary>
        private static bool SafeEngineerVoiceNumber(double value, double maximum)
        {
            return double.IsNaN(value) || (!double.IsInfinity(value) && value >= 0 && value <= maximum);
        }

        /// <summary>
        /// Only a null snapshot and an unset timestamp are rejected; the menu contents are not
        /// range-checked here, and a rejected snapshot stays in the out parameter.
        /// </summary>
        public bool TryReadPitMenu(out ModulePitMenuSnapshot snapshot)
        {
            snapshot = null;
            if (_readPitMenu == null)
            {
                return false;
            }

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
        /// No delegate, a null result and a thrown exception each map to a different failed-result
        /// message, so the delegate's exceptions never reach the module. The target is passed
        /// through without any checks.
        /// </summary>
        public ModuleActionResult ApplyPitFuelTarget(ModulePitFuelTarget target)
        {
            if (_applyPitFuelTarget == null) return ModuleActionResult.Failed("LMU-pitmenu-aansturing is niet beschikbaar.");
            try { return _applyPitFuelTarget(target) ?? ModuleActionResult.Failed("LMU-pitmenu gaf geen resultaat."); }
            catch { return ModuleActionResult.Failed("LMU-pitmenu kon niet veilig worden bijgewerkt."); }
        }

        /// <summary>
        /// Same three-way wrapping as ApplyPitFuelTarget, for a command id that is handed to the
        /// delegate unchecked; a null id is forwarded as it is.
        /// </summary>
        public ModuleActionResult DispatchControlDeckCommand(string commandId)
        {
            if (_dispatchControlDeckCommand == null)
            {
                return ModuleActionResult.Failed("Control Deck-commandoroute is niet beschikbaar.");
            }
            try
            {
                return _dispatchControlDeckCommand(commandId) ?? ModuleActionResult.Failed("Control Deck-commando gaf geen resultaat.");
            }
            catch
            {
                return ModuleActionResult.Failed("Control Deck-commando kon niet veilig worden uitgevoerd.");
            }
        }

        /// <summary>
        /// Accepts only a finite capacity above 0 and at most 500; zero is refused here, unlike
        /// TryReadFuelLitres, which accepts an empty tank of 0.
        /// </summary>
        public bool TryReadMaxFuelLitres(out double maxFuelLitres)
        {
            // On every false path the out value is left at or reset to 0, so a failed read never
            // hands back a partial value; the other scalar readers follow the same pattern.
            maxFuelLitres = 0;
            if (_readMaxFuelLitres == null)
            {
                return false;
            }
            try
            {
                double? value = _readMaxFuelLitres();
                if (!value.HasValue ||
                    double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) ||
                    value.Value <= 0 ||
                    value.Value > 500)
                {
                    return false;
                }
                maxFuelLitres = value.Value;
                return true;
            }
            catch
            {
                maxFuelLitres = 0;
                return false;
            }
        }

        /// <summary>
        /// Total laps must be 1 to 100000, whereas TryReadCurrentLap also accepts 0.
        /// </summary>
        public bool TryReadTotalLaps(out int totalLaps)
        {
            totalLaps = 0;
            if (_readTotalLaps == null)
            {
                return false;
            }
            try
            {
                int? value = _readTotalLaps();
                if (!value.HasValue || value.Value <= 0 || value.Value > 100000)
                {
                    return false;
                }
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
        /// The brake, tyre and race-signal reads keep the result in a local and assign the out
        /// parameter only after validation, so on false the snapshot is null, unlike the rejoin,
        /// content, strategy, engineer-voice and pit-menu reads.
        /// </summary>
        public bool TryReadBrakeTelemetry(out ModuleBrakeTelemetrySnapshot snapshot)
        {
            snapshot = null;
            if (_readBrakeTelemetry == null)
            {
                return false;
            }
            try
            {
                ModuleBrakeTelemetrySnapshot value = _readBrakeTelemetry();
                if (!ValidBrakeSnapshot(value))
                {
                    return false;
                }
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
            if (_readTyreTelemetry == null)
            {
                return false;
            }
            try
            {
                ModuleTyreTelemetrySnapshot value = _readTyreTelemetry();
                if (!ValidTyreSnapshot(value))
                {
                    return false;
                }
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
            if (_readRaceSignals == null)
            {
                return false;
            }
            try
            {
                ModuleRaceSignalTelemetrySnapshot value = _readRaceSignals();
                if (!ValidRaceSignalSnapshot(value))
                {
                    return false;
                }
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
        /// Requires a timestamp whose Kind is Utc, a rule no other snapshot check has, and at least
        /// one availability flag set, so a snapshot with every signal unavailable is refused.
        /// Example: a timestamp taken from DateTime.Now has Kind Local and fails even with flags
        /// set.
        /// </summary>
        private static bool ValidRaceSignalSnapshot(ModuleRaceSignalTelemetrySnapshot value)
        {
            return value != null && value.TimestampUtc != DateTime.MinValue && value.TimestampUtc.Kind == DateTimeKind.Utc &&
                (value.PitLimiterAvailable || value.SpotterLeftAvailable || value.SpotterRightAvailable ||
                 value.Sector1YellowAvailable || value.Sector2YellowAvailable || value.Sector3YellowAvailable || value.FlagsAvailable);
        }

        /// <summary>
        /// All seven numbers must be finite and in range: BrakeInput 0..1.2, DecelerationG 0..5,
        /// SteeringMagnitude 0..1, and each of the four brake temperature fields 0..2000. One NaN
        /// anywhere rejects the snapshot.
        /// </summary>
        private static bool ValidBrakeSnapshot(ModuleBrakeTelemetrySnapshot value)
        {
            return value != null &&
                value.TimestampUtc != DateTime.MinValue &&
                FiniteRange(value.BrakeInput, 0, 1.2) &&
                FiniteRange(value.DecelerationG, 0, 5) &&
                FiniteRange(value.SteeringMagnitude, 0, 1) &&
                FiniteRange(value.BrakeFrontLeftC, 0, 2000) &&
                FiniteRange(value.BrakeFrontRightC, 0, 2000) &&
                FiniteRange(value.BrakeRearLeftC, 0, 2000) &&
                FiniteRange(value.BrakeRearRightC, 0, 2000);
        }

        /// <summary>
        /// Each group is optional, but once its Has flag is set all four wheels of that group must
        /// be in range, and a claimed but invalid group rejects the whole snapshot. After that, at
        /// least one valid group or a flat or detached signal flag must be present. Example:
        /// HasTemperatures with one wheel at 350 fails; no groups at all but HasFlatSignals set
        /// passes.
        /// </summary>
        private static bool ValidTyreSnapshot(ModuleTyreTelemetrySnapshot value)
        {
            if (value == null || value.TimestampUtc == DateTime.MinValue)
                return false;
            // Each validX flag is false both when its group is absent and when it is out of range;
            // the check below separates those two cases by looking at the Has flag again.
            bool validTemperatures = value.HasTemperatures &&
                FiniteRange(value.TemperatureFrontLeftC, -100, 300) &&
                FiniteRange(value.TemperatureFrontRightC, -100, 300) &&
                FiniteRange(value.TemperatureRearLeftC, -100, 300) &&
                FiniteRange(value.TemperatureRearRightC, -100, 300);
            // Pressures must also agree with the per-wheel flat and detached flags, which
            // ValidTyrePressureDamageRelationship checks.
            bool validPressures = value.HasPressures &&
                FiniteRange(value.PressureFrontLeft, 0, 5000) &&
                FiniteRange(value.PressureFrontRight, 0, 5000) &&
                FiniteRange(value.PressureRearLeft, 0, 5000) &&
                FiniteRange(value.PressureRearRight, 0, 5000) &&
                ValidTyrePressureDamageRelationship(value);
            // Raw wear allows -1 as well as 0..100000, so a reading of -1 passes the range check.
            bool validWear = value.HasWear &&
                FiniteRange(value.WearFrontLeftRaw, -1, 100000) &&
                FiniteRange(value.WearFrontRightRaw, -1, 100000) &&
                FiniteRange(value.WearRearLeftRaw, -1, 100000) &&
                FiniteRange(value.WearRearRightRaw, -1, 100000);
            if ((value.HasTemperatures && !validTemperatures) ||
                (value.HasPressures && !validPressures) ||
                (value.HasWear && !validWear))
                return false;
            return validTemperatures || validPressures || validWear || value.HasFlatSignals || value.HasDetachedSignals;
        }

        /// <summary>
        /// Index 0..3 is front-left, front-right, rear-left, rear-right in all three arrays, so a
        /// wheel's pressure is paired with its own flat and detached flags. A wheel reading 0.001
        /// or less is accepted only if that same wheel is flagged and the matching Has flag is set.
        /// Example: pressures 170, 170, 0, 170 pass with FlatRearLeft and HasFlatSignals, but fail
        /// if only FlatRearRight is set.
        /// </summary>
        private static bool ValidTyrePressureDamageRelationship(ModuleTyreTelemetrySnapshot value)
        {
            var pressures = new[] {
                value.PressureFrontLeft,
                value.PressureFrontRight,
                value.PressureRearLeft,
                value.PressureRearRight
            };
            var flats = new[] { value.FlatFrontLeft, value.FlatFrontRight, value.FlatRearLeft, value.FlatRearRight };
            var detached = new[] { value.DetachedFrontLeft, value.DetachedFrontRight, value.DetachedRearLeft, value.DetachedRearRight };
            bool anyPressure = false;
            for (int wheel = 0; wheel < pressures.Length; wheel++)
            {
                if (pressures[wheel] > 0.001)
                {
                    anyPressure = true;
                    continue;
                }
                bool flatSource = value.HasFlatSignals && flats[wheel];
                bool detachedSource = value.HasDetachedSignals && detached[wheel];
                if (!flatSource && !detachedSource)
                {
                    return false;
                }
            }
            return anyPressure || value.HasFlatSignals || value.HasDetachedSignals;
        }

        /// <summary>
        /// Shared bound check, inclusive on both ends; NaN and both infinities fail whatever the
        /// bounds.
        /// </summary>
        private static bool FiniteRange(double value, double minimum, double maximum)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= minimum && value <= maximum;
        }

        /// <summary>
        /// Percent must be finite and within 0..100 inclusive, so an empty 0 is a valid reading.
        /// </summary>
        public bool TryReadVirtualEnergyPercent(out double percent)
        {
            percent = 0;
            if (_readVirtualEnergyPercent == null)
            {
                return false;
            }
            try
            {
                double? value = _readVirtualEnergyPercent();
                if (!value.HasValue ||
                    double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) ||
                    value.Value < 0 ||
                    value.Value > 100)
                {
                    return false;
                }
                percent = value.Value;
                return true;
            }
            catch
            {
                percent = 0;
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
        /// Shared by the last-lap and best-lap reads so both use the same bounds: finite, above 0
        /// and at most 86400 seconds, one day. A lap time of 0 returns false.
        /// </summary>
        private static bool TryReadLapSeconds(Func<double?> reader, out double seconds)
        {
            seconds = 0;
            if (reader == null)
            {
                return false;
            }
            try
            {
                double? value = reader();
                if (!value.HasValue ||
                    double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) ||
                    value.Value <= 0 ||
                    value.Value > 86400)
                {
                    return false;
                }
                seconds = value.Value;
                return true;
            }
            catch
            {
                seconds = 0;
                return false;
            }
        }

        /// <summary>
        /// Trims before checking, then requires 1 to 40 characters with no control characters and
        /// no '|'. Example: "  Race " becomes "Race" and passes; a whitespace-only string trims to
        /// empty and fails.
        /// </summary>
        public bool TryReadSessionType(out string sessionType)
        {
            sessionType = null;
            if (_readSessionType == null)
            {
                return false;
            }
            try
            {
                // A null from the delegate is mapped to empty before trimming, so it fails the
                // length check instead of throwing.
                string value = (_readSessionType() ?? string.Empty).Trim();
                if (value.Length < 1 || value.Length > 40)
                {
                    return false;
                }
                for (int index = 0; index < value.Length; index++)
                {
                    char character = value[index];
                    if (char.IsControl(character) || character == '|')
                    {
                        return false;
                    }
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
        /// Allows 0 up to 604800 seconds, seven days, both ends inclusive.
        /// </summary>
        public bool TryReadSessionTimeLeftSeconds(out double seconds)
        {
            seconds = 0;
            if (_readSessionTimeLeftSeconds == null)
            {
                return false;
            }
            try
            {
                double? value = _readSessionTimeLeftSeconds();
                if (!value.HasValue ||
                    double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) ||
                    value.Value < 0 ||
                    value.Value > 604800)
                {
                    return false;
                }
                seconds = value.Value;
                return true;
            }
            catch
            {
                seconds = 0;
                return false;
            }
        }

        /// <summary>
        /// Settable after construction like ContentTelemetryReader; no constructor takes this
        /// reader.
        /// </summary>
        public Func<ModuleDebriefContext> DebriefContextReader { get; set; }

        /// <summary>Reads the debrief context; null when unavailable or the callback fails.</summary>
        public ModuleDebriefContext ReadDebriefContext()
        {
            try { return DebriefContextReader == null ? null : DebriefContextReader(); }
            catch { return null; }
        }

        /// <summary>
        /// Trims, then requires 3 to 96 characters with no control characters, slash or backslash.
        /// Example: " GT3 " trims to "GT3" and passes; "a/b" and "ab" fail.
        /// </summary>
        public bool TryReadVehicleKey(out string vehicleKey)
        {
            vehicleKey = null;
            if (_readVehicleKey == null)
            {
                return false;
            }
            try
            {
                string value = (_readVehicleKey() ?? string.Empty).Trim();
                if (value.Length < 3 || value.Length > 96)
                {
                    return false;
                }
                for (int index = 0; index < value.Length; index++)
                {
                    char character = value[index];
                    if (char.IsControl(character) || character == '\\' || character == '/')
                    {
                        return false;
                    }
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
        /// Speed must be finite and within 0..600 inclusive, so a standing car at 0 passes.
        /// </summary>
        public bool TryReadSpeedKmh(out double speedKmh)
        {
            speedKmh = 0;
            if (_readSpeedKmh == null)
            {
                return false;
            }
            try
            {
                double? value = _readSpeedKmh();
                if (!value.HasValue ||
                    double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) ||
                    value.Value < 0 ||
                    value.Value > 600)
                {
                    return false;
                }
                speedKmh = value.Value;
                return true;
            }
            catch
            {
                speedKmh = 0;
                return false;
            }
        }

        /// <summary>
        /// Fuel must be finite and within 0..500 inclusive; an empty tank of 0 passes.
        /// </summary>
        public bool TryReadFuelLitres(out double fuelLitres)
        {
            fuelLitres = 0;
            if (_readFuelLitres == null)
            {
                return false;
            }
            try
            {
                double? value = _readFuelLitres();
                if (!value.HasValue ||
                    double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) ||
                    value.Value < 0 ||
                    value.Value > 500)
                {
                    return false;
                }
                fuelLitres = value.Value;
                return true;
            }
            catch
            {
                fuelLitres = 0;
                return false;
            }
        }

        /// <summary>
        /// Use per lap must be above 0 and at most 100, so zero consumption is rejected, unlike
        /// fuel in the tank.
        /// </summary>
        public bool TryReadFuelPerLap(out double fuelPerLap)
        {
            fuelPerLap = 0;
            if (_readFuelPerLap == null)
            {
                return false;
            }
            try
            {
                double? value = _readFuelPerLap();
                if (!value.HasValue ||
                    double.IsNaN(value.Value) ||
                    double.IsInfinity(value.Value) ||
                    value.Value <= 0 ||
                    value.Value > 100)
                {
                    return false;
                }
                fuelPerLap = value.Value;
                return true;
            }
            catch
            {
                fuelPerLap = 0;
                return false;
            }
        }

        /// <summary>
        /// Laps 0 through 100000 pass and negative values fail, although the engineer-voice
        /// snapshot allows a lap of -1.
        /// </summary>
        public bool TryReadCurrentLap(out int currentLap)
        {
            currentLap = 0;
            if (_readCurrentLap == null)
            {
                return false;
            }
            try
            {
                int? value = _readCurrentLap();
                if (!value.HasValue ||
                    value.Value < 0 ||
                    value.Value > 100000)
                {
                    return false;
                }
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
