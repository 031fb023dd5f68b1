/*
 * Loads plug-in modules from the subdirectories of a modules root, each described by a
 * manifest.json, instantiates the module type in its entry assembly and initializes it with a
 * ModuleContext built from the telemetry reader delegates handed to the host. Selected module IDs
 * get extra capabilities in their context: control-deck command dispatch, pit-menu access,
 * engineer voice snapshots assembled from other loaded modules, strategy, rejoin and lap-quality
 * readers. Start and Stop change each runtime's health and persist a per-module enabled file under
 * the user root, which Discover reads to decide auto-start. Cross-module readers find peers by ID
 * and return null when a peer is absent, stopped, faulted, stale or throws. Discover must run
 * first, since Start, Stop and dispatch only search the list it fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core
{
    /// <summary>
    /// The host owns the list of module runtimes and the readers given at construction; every peer
    /// lookup is a linear, case-insensitive scan of that list by module ID.
    /// </summary>
    public sealed class ModuleHost
    {
        /// <summary>
        /// Absolute path whose immediate subdirectories are each treated as one module candidate by
        /// Discover.
        /// </summary>
        private readonly string _modulesRoot;
        /// <summary>
        /// Absolute base for the per-module enabled files under Config/ModuleState; its parent
        /// directory also hosts the control-deck command directory.
        /// </summary>
        private readonly string _userRoot;
        /// <summary>
        /// Any of these readers may be null; every use in this class checks for null before
        /// calling, and the same delegates are passed unchanged into each module's context.
        /// </summary>
        private readonly Func<double?> _readSpeedKmh;
        private readonly Func<double?> _readFuelLitres;
        private readonly Func<double?> _readFuelPerLap;
        private readonly Func<int?> _readCurrentLap;
        private readonly Func<string> _readVehicleKey;
        private readonly Func<string> _readSessionType;
        private readonly Func<double?> _readSessionTimeLeftSeconds;
        private readonly Func<double?> _readLastLapSeconds;
        private readonly Func<double?> _readBestLapSeconds;
        private readonly Func<double?> _readVirtualEnergyPercent;
        /// <summary>
        /// Snapshot readers for brake, tyre and race-signal data; the race-signal reader is also
        /// consumed here to resolve the local yellow flag.
        /// </summary>
        private readonly Func<ModuleBrakeTelemetrySnapshot> _readBrakeTelemetry;
        private readonly Func<ModuleTyreTelemetrySnapshot> _readTyreTelemetry;
        private readonly Func<ModuleRaceSignalTelemetrySnapshot> _readRaceSignals;
        private readonly Func<double?> _readMaxFuelLitres;
        private readonly Func<int?> _readTotalLaps;
        /// <summary>
        /// These four are handed only to specific module IDs in Discover or used by the host's own
        /// cross-module readers, never to every module.
        /// </summary>
        private readonly Func<ModulePitMenuSnapshot> _readPitMenu;
        private readonly Func<ModulePitFuelTarget, ModuleActionResult> _applyPitFuelTarget;
        private readonly Func<ModuleVoiceRaceContextSnapshot> _readVoiceRaceContext;
        private readonly Func<ModuleLmuStrategySnapshot> _readLmuStrategy;
        /// <summary>
        /// One entry per subdirectory that has a manifest.json, including entries that failed to
        /// load and carry Faulted health with a null Manifest.
        /// </summary>
        private readonly List<ModuleRuntime> _modules = new List<ModuleRuntime>();
        /// <summary>
        /// Used only to deserialize manifest.json into ModuleManifest.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Can be set after Discover: each context calls through a wrapper that reads this property
        /// at call time, so a later assignment still reaches initialized modules.
        /// </summary>
        public Func<ModuleDebriefContext> DebriefContextReader { get; set; }
        /// <summary>
        /// Read both by the wrappers given to contexts and by ReadContentTelemetry; null means
        /// modules receive null instead of a snapshot.
        /// </summary>
        public Func<ModuleContentTelemetrySnapshot> ContentTelemetryReader { get; set; }

        /// <summary>
        /// Each shorter overload forwards null for the readers it lacks, so all paths end in the
        /// full constructor where every missing reader stays null.
        /// </summary>
        public ModuleHost(string modulesRoot, string userRoot)
            : this(modulesRoot, userRoot, null, null, null, null) { }
        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh)
            : this(modulesRoot, userRoot, readSpeedKmh, null, null, null) { }
        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, null, null) { }
        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, null) { }
        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, readCurrentLap, null) { }

        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap,
                readCurrentLap, readVehicleKey, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap,
                readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap,
                readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds,
                readLastLapSeconds, readBestLapSeconds, null) { }

        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap,
                readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds,
                readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent, null) { }

        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap,
                readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds,
                readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent,
                readBrakeTelemetry, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry,
            Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap,
                readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds,
                readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent,
                readBrakeTelemetry, readMaxFuelLitres, readTotalLaps, null) { }

        /// <summary>
        /// This overload also passes null for the race-signal reader and all four optional trailing
        /// readers.
        /// </summary>
        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry,
            Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps,
            Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap,
                readCurrentLap, readVehicleKey, readSessionType, readSessionTimeLeftSeconds,
                readLastLapSeconds, readBestLapSeconds, readVirtualEnergyPercent,
                readBrakeTelemetry, readMaxFuelLitres, readTotalLaps, readTyreTelemetry, null, null, null, null, null) { }

        /// <summary>
        /// The four trailing readers are optional, so callers that only add race signals can still
        /// use this constructor directly.
        /// </summary>
        public ModuleHost(string modulesRoot, string userRoot, Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent, Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry,
            Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps,
            Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry,
            Func<ModuleRaceSignalTelemetrySnapshot> readRaceSignals,
            Func<ModulePitMenuSnapshot> readPitMenu = null,
            Func<ModulePitFuelTarget, ModuleActionResult> applyPitFuelTarget = null,
            Func<ModuleVoiceRaceContextSnapshot> readVoiceRaceContext = null,
            Func<ModuleLmuStrategySnapshot> readLmuStrategy = null)
        {
            // Both roots are stored as full paths, resolved against the current directory when
            // given relative; a null or empty root makes Path.GetFullPath throw here.
            _modulesRoot = Path.GetFullPath(modulesRoot);
            _userRoot = Path.GetFullPath(userRoot);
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
            _readTyreTelemetry = readTyreTelemetry;
            _readMaxFuelLitres = readMaxFuelLitres;
            _readTotalLaps = readTotalLaps;
            _readRaceSignals = readRaceSignals;
            _readPitMenu = readPitMenu;
            _applyPitFuelTarget = applyPitFuelTarget;
            _readVoiceRaceContext = readVoiceRaceContext;
            _readLmuStrategy = readLmuStrategy;
        }

        /// <summary>
        /// A read-only wrapper over the live list, so a later Discover changes what holders of this
        /// view see.
        /// </summary>
        public IList<ModuleRuntime> Modules { get { return _modules.AsReadOnly(); } }

        /// <summary>
        /// Rebuilds the module list from disk, loading, validating and initializing each candidate,
        /// and auto-starts those whose preference or default says so.
        /// </summary>
        public void Discover()
        {
            // Rediscovery replaces the whole list; runtimes from an earlier call are no longer
            // found by ID afterwards.
            _modules.Clear();
            // Ensures the root exists so GetDirectories does not throw on a first run; it does
            // nothing when the folder is already there.
            Directory.CreateDirectory(_modulesRoot);
            foreach (string directory in Directory.GetDirectories(_modulesRoot))
            {
                // Created before the try block so that a load failure still produces a list entry
                // carrying the Faulted health and the exception.
                ModuleRuntime runtime = new ModuleRuntime();
                try
                {
                    string manifestPath = Path.Combine(directory, "manifest.json");
                    // The continue skips the Add below as well, so a folder without a manifest
                    // leaves no entry at all.
                    if (!File.Exists(manifestPath)) continue;
                    // Malformed JSON throws and is recorded as a faulted entry by the catch below.
                    var manifest = _json.Deserialize<ModuleManifest>(File.ReadAllText(manifestPath));
                    ManifestValidator.Validate(manifest, directory);
                    // Only entries that loaded fully have a Manifest, so the first successful
                    // folder in GetDirectories order keeps an ID and any later folder with the
                    // same ID, compared case-insensitively, becomes faulted.
                    if (_modules.Any(m => string.Equals(m.Manifest == null ? null : m.Manifest.ModuleId, manifest.ModuleId, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException("Dubbele module-ID: " + manifest.ModuleId);
                    // EntryAssembly is resolved relative to the module's own folder.
                    Assembly assembly = Assembly.LoadFrom(Path.Combine(directory, manifest.EntryAssembly));
                    // The first concrete IDalroLiaModule type in GetTypes order is used. A
                    // type-load failure throws and faults the entry.
                    Type moduleType = assembly.GetTypes().FirstOrDefault(t =>
                        typeof(IDalroLiaModule).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
                    if (moduleType == null) throw new InvalidDataException("Geen IDalroLiaModule gevonden.");
                    // Activator needs a public parameterless constructor; without one it throws
                    // and the entry is faulted.
                    var instance = (IDalroLiaModule)Activator.CreateInstance(moduleType);
                    // The instance must report the same module ID as its manifest, ignoring case,
                    // or loading fails.
                    if (instance.Manifest == null || !string.Equals(instance.Manifest.ModuleId, manifest.ModuleId, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Assembly en manifest hebben niet dezelfde module-ID.");
                    // Capabilities differ by ID: streamdeck gets the command directory and
                    // DispatchControlDeckCommand, engineer gets the pit-menu reader and
                    // fuel-target action, voice gets the engineer and rejoin voice readers, and
                    // teampitwall-preview gets the planner engineer reader and the LMU strategy
                    // reader; every other ID receives null for these.
                    var context = new ModuleContext(manifest.ModuleId, _userRoot, _readSpeedKmh,
                        _readFuelLitres, _readFuelPerLap, _readCurrentLap, _readVehicleKey,
                        _readSessionType, _readSessionTimeLeftSeconds,
                        _readLastLapSeconds, _readBestLapSeconds, _readVirtualEnergyPercent,
                        _readBrakeTelemetry, _readMaxFuelLitres, _readTotalLaps, _readTyreTelemetry,
                        _readRaceSignals,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.streamdeck", StringComparison.OrdinalIgnoreCase)
                            ? ControlDeckCommandDirectory() : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.streamdeck", StringComparison.OrdinalIgnoreCase)
                            ? (Func<string, ModuleActionResult>)DispatchControlDeckCommand : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.engineer", StringComparison.OrdinalIgnoreCase)
                            ? _readPitMenu : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.engineer", StringComparison.OrdinalIgnoreCase)
                            ? _applyPitFuelTarget : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.voice", StringComparison.OrdinalIgnoreCase)
                            ? (Func<ModuleEngineerVoiceSnapshot>)ReadEngineerVoiceSnapshot
                            : string.Equals(manifest.ModuleId, "dalrolia.v2.teampitwall-preview", StringComparison.OrdinalIgnoreCase)
                            ? (Func<ModuleEngineerVoiceSnapshot>)ReadPlannerEngineerSnapshot : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.teampitwall-preview", StringComparison.OrdinalIgnoreCase)
                            ? _readLmuStrategy : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.voice", StringComparison.OrdinalIgnoreCase)
                            ? (Func<ModuleRejoinVoiceSnapshot>)ReadRejoinVoiceSnapshot : null);
                    // The lambda defers to the host property at call time and yields null while no
                    // reader is set.
                    context.DebriefContextReader = delegate
                    {
                        return DebriefContextReader == null ? null : DebriefContextReader();
                    };
                    // Lap-quality data is wired only for the planner and engineer modules.
                    if (string.Equals(manifest.ModuleId, "dalrolia.v2.teampitwall-preview", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(manifest.ModuleId, "dalrolia.v2.engineer", StringComparison.OrdinalIgnoreCase))
                        context.LapQualityReader = ReadLapQualitySnapshot;
                    context.ContentTelemetryReader = delegate
                    {
                        return ContentTelemetryReader == null ? null : ContentTelemetryReader();
                    };
                    // Manifest and Instance are assigned only after Initialize succeeds, so a
                    // throwing Initialize leaves the entry faulted with a null Manifest, invisible
                    // to Find and to the duplicate check.
                    instance.Initialize(context);
                    runtime.Manifest = manifest;
                    runtime.Instance = instance;
                    // Successful loading ends in Stopped health; the module runs only if the
                    // auto-start check below starts it.
                    runtime.Health = ModuleHealth.Stopped("Gereed om te starten.");
                }
                catch (Exception ex)
                {
                    // The exception message becomes the health message and the exception itself is
                    // kept in LastError.
                    runtime.Health = new ModuleHealth { State = ModuleHealthState.Faulted, Message = ex.Message };
                    runtime.LastError = ex;
                }
                _modules.Add(runtime);
                // Auto-start happens inside the loop, so a module started here can find only peers
                // from folders already processed; passing false leaves the preference file
                // unchanged.
                if (runtime.Manifest != null && runtime.Instance != null && ShouldAutoStart(runtime))
                    StartRuntime(runtime, false);
            }
        }

        /// <summary>
        /// Starts a module by ID and, on success, records it as enabled for the next Discover; an
        /// unknown ID returns false.
        /// </summary>
        public bool Start(string moduleId)
        {
            return StartRuntime(Find(moduleId), true);
        }

        /// <summary>
        /// Shared start path: reports success only when the module's own health after Start is
        /// non-null and not Faulted.
        /// </summary>
        private bool StartRuntime(ModuleRuntime runtime, bool rememberEnabled)
        {
            if (runtime == null || runtime.Instance == null) return false;
            try
            {
                // Starting is set first so that concurrent readers see the module as neither
                // Stopped nor Faulted while Start runs.
                runtime.Health = new ModuleHealth { State = ModuleHealthState.Starting, Message = "Module wordt gestart." };
                runtime.Instance.Start();
                // The module's reported health replaces Starting; a null health counts as failure.
                runtime.Health = runtime.Instance.GetHealth();
                bool successfullyStarted = runtime.Health != null &&
                                           runtime.Health.State != ModuleHealthState.Faulted;
                // An exception while writing the preference file lands in the catch below, which
                // marks the runtime Faulted and returns false although Start returned.
                if (successfullyStarted && rememberEnabled)
                    SaveEnabledPreference(runtime.Manifest.ModuleId, true);
                return successfullyStarted;
            }
            catch (Exception ex)
            {
                runtime.LastError = ex;
                runtime.Health = new ModuleHealth { State = ModuleHealthState.Faulted, Message = "Starten mislukt: " + ex.Message };
                return false;
            }
        }

        /// <summary>
        /// A user stop by ID, which also records the module as disabled for the next Discover.
        /// </summary>
        public bool Stop(string moduleId)
        {
            return Stop(moduleId, true);
        }

        /// <summary>
        /// Routes a control-deck command either to the voice module as a button question or, for
        /// four fixed IDs, to the iFlags module, and always answers with a result rather than an
        /// exception.
        /// </summary>
        public ModuleActionResult DispatchControlDeckCommand(string commandId)
        {
            // Null becomes empty and surrounding whitespace is removed; only the iFlags switch
            // below uses this trimmed form.
            string normalized = (commandId ?? string.Empty).Trim();

            // The button-question lookup gets the raw command ID, not the trimmed one, and the
            // same raw ID is forwarded to the voice module. This route checks only that the voice
            // module is loaded and implements IDalroLiaActionModule, not its health state.
            if (GeorgeButtonCommands.Question(commandId) != null)
            {
                ModuleRuntime voice = Find("dalrolia.v2.voice");
                var action = voice == null ? null
                    : voice.Instance as IDalroLiaActionModule;
                if (action == null)
                    return ModuleActionResult.Failed("George is niet beschikbaar.");
                try
                {
                    return action.ExecuteAction(commandId)
                        ?? ModuleActionResult.Failed("Geen antwoord van George.");
                }
                catch
                {
                    return ModuleActionResult.Failed("George-opdracht veilig geweigerd.");
                }
            }

            // The match is exact and case-sensitive after trimming: " IFLAGS_DIMMER " maps to
            // brightness-down, while "iflags_dimmer" falls to the default refusal.
            string iFlagsAction;
            switch (normalized)
            {
                case "IFLAGS_BRIGHTER": iFlagsAction = "brightness-up"; break;
                case "IFLAGS_DIMMER": iFlagsAction = "brightness-down"; break;
                case "IFLAGS_YELLOW": iFlagsAction = "test-yellow"; break;
                case "IFLAGS_TEST_OFF": iFlagsAction = "test-off"; break;
                default:
                    return ModuleActionResult.Failed("Control Deck-commando is niet voor HUB 2.0 vrijgegeven.");
            }
            // Unlike the question route, this path also requires a health state other than Stopped
            // or Faulted, so a Starting or running module is accepted.
            ModuleRuntime target = Find("dalrolia.v2.iflags");
            if (target == null || target.Instance == null || target.Health == null
                || target.Health.State == ModuleHealthState.Stopped
                || target.Health.State == ModuleHealthState.Faulted)
                return ModuleActionResult.Failed("Schakel de nieuwe iFlags-module eerst in.");
            // The module must also implement IDalroLiaActionModule to receive the mapped action
            // name.
            IDalroLiaActionModule iFlagsModule = target.Instance as IDalroLiaActionModule;
            if (iFlagsModule == null)
                return ModuleActionResult.Failed("De nieuwe iFlags-module heeft geen commandoroute.");
            // An exception or a null result from the module is turned into a failed result.
            try
            {
                return iFlagsModule.ExecuteAction(iFlagsAction)
                    ?? ModuleActionResult.Failed("De nieuwe iFlags-module gaf geen resultaat.");
            }
            catch
            {
                return ModuleActionResult.Failed("De nieuwe iFlags-actie kon niet veilig worden uitgevoerd.");
            }
        }

        /// <summary>
        /// Stops a loaded module; rememberDisabled controls whether the disabled state is written
        /// to its preference file.
        /// </summary>
        public bool Stop(string moduleId, bool rememberDisabled)
        {
            ModuleRuntime runtime = Find(moduleId);
            if (runtime == null || runtime.Instance == null) return false;
            // Een handmatige stop is wat de gebruiker expliciet kiest; bij de
            // volgende start wint die keuze.
            if (rememberDisabled)
                SaveEnabledPreference(runtime.Manifest.ModuleId, false);
            // The preference is written before Stop is called, so a disabled choice persists even
            // when Stop throws; a failing write throws out of this method before Stop runs.
            try
            {
                runtime.Instance.Stop();
                // A clean stop always sets Stopped health regardless of what the module reports.
                runtime.Health = ModuleHealth.Stopped("Module is gestopt.");
                return true;
            }
            catch (Exception ex)
            {
                runtime.LastError = ex;
                runtime.Health = new ModuleHealth { State = ModuleHealthState.Faulted, Message = "Stoppen mislukt: " + ex.Message };
                return false;
            }
        }

        /// <summary>
        /// Entries with a null Manifest, meaning those that failed to load, are never returned; on
        /// several matches the first in list order wins.
        /// </summary>
        private ModuleRuntime Find(string moduleId)
        {
            return _modules.FirstOrDefault(m => m.Manifest != null && string.Equals(m.Manifest.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Combines the voice race context with the current lap, and returns null unless the
        /// context timestamp is set, not in the future and at most 2 seconds old and the lap is
        /// zero or more.
        /// </summary>
        private ModuleLapQualityTelemetrySnapshot ReadLapQualitySnapshot()
        {
            ModuleVoiceRaceContextSnapshot context = _readVoiceRaceContext == null ? null : _readVoiceRaceContext();
            int? currentLap = _readCurrentLap == null ? (int?)null : _readCurrentLap();
            DateTime now = DateTime.UtcNow;
            // Example: a context stamped 1.5 s ago passes and one stamped 2.5 s ago yields null;
            // unlike FreshEngineerFacts, the DateTimeKind is not checked here.
            if (context == null || !currentLap.HasValue || currentLap.Value < 0
                || context.TimestampUtc == DateTime.MinValue || context.TimestampUtc > now
                || (now - context.TimestampUtc).TotalSeconds > 2.0)
                return null;
            return new ModuleLapQualityTelemetrySnapshot
            {
                TimestampUtc = context.TimestampUtc,
                CurrentLap = currentLap.Value,
                CurrentLapIsValid = context.CurrentLapIsValid,
                InPitLane = context.InPitLane,
                DamagePercent = context.CarDamageMaximum
            };
        }

        /// <summary>
        /// Gives the planner module the engineer's own voice snapshot, but only when the engineer
        /// is loaded, not Stopped or Faulted, implements IModuleEngineerVoiceReader, and its data
        /// agrees with current telemetry.
        /// </summary>
        private ModuleEngineerVoiceSnapshot ReadPlannerEngineerSnapshot()
        {
            ModuleRuntime runtime = Find("dalrolia.v2.engineer");
            if (runtime == null || runtime.Health == null
                || runtime.Health.State == ModuleHealthState.Stopped
                || runtime.Health.State == ModuleHealthState.Faulted)
                return null;
            IModuleEngineerVoiceReader reader = runtime.Instance as IModuleEngineerVoiceReader;
            if (reader == null) return null;
            try
            {
                ModuleVoiceRaceContextSnapshot context =
                    _readVoiceRaceContext == null ? null : _readVoiceRaceContext();
                // The race context must be fresh before the engineer is queried at all.
                if (context == null || !FreshEngineerFacts(context.TimestampUtc))
                    return null;
                ModuleEngineerVoiceSnapshot snapshot;
                // Both snapshot timestamps must also pass the 2-second freshness test, and a
                // missing lap reader rules the snapshot out.
                if (!reader.TryReadEngineerVoice(out snapshot)
                    || snapshot == null
                    || !FreshEngineerFacts(snapshot.TimestampUtc)
                    || !FreshEngineerFacts(snapshot.SourceTimestampUtc)
                    || _readCurrentLap == null)
                    return null;
                int? currentLap = _readCurrentLap();
                // The lap must be present and equal the snapshot's lap; session types are compared
                // trimmed and ignoring case, with null treated as empty, so a null and an empty
                // type match.
                if (currentLap.GetValueOrDefault() != snapshot.CurrentLap
                    || !currentLap.HasValue || _readSessionType == null
                    || !string.Equals(
                        (_readSessionType() ?? string.Empty).Trim(),
                        (snapshot.SessionType ?? string.Empty).Trim(),
                        StringComparison.OrdinalIgnoreCase))
                    return null;
                // The returned snapshot carries no planner advice, and its damage, pit-lane,
                // lap-validity and sector fields are overwritten with the fresh context values.
                snapshot.PlannerAdvice = null;
                snapshot.CarDamageMaximum = context.CarDamageMaximum;
                snapshot.InPitLane = context.InPitLane;
                snapshot.CurrentLapIsValid = context.CurrentLapIsValid;
                snapshot.CurrentSector = context.CurrentSector;
                return snapshot;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only for a UTC-kind timestamp that is set, not later than now and at most 2.0 s
        /// old; a Local or Unspecified value fails even for the same instant.
        /// </summary>
        private static bool FreshEngineerFacts(DateTime timestamp)
        {
            DateTime now = DateTime.UtcNow;
            // Example: with now 12:00:03 UTC, 12:00:01 passes at exactly 2.0 s, while 12:00:00.5
            // fails at 2.5 s.
            return timestamp != DateTime.MinValue
                   && timestamp.Kind == DateTimeKind.Utc
                   && timestamp <= now
                   && (now - timestamp).TotalSeconds <= 2.0;
        }

        /// <summary>
        /// Assembles the voice module's engineer snapshot from host telemetry, the race context,
        /// pit menu, race signals, planner advice and the engineer's published properties; returns
        /// null if the engineer is not usable or anything in the try block throws.
        /// </summary>
        private ModuleEngineerVoiceSnapshot ReadEngineerVoiceSnapshot()
        {
            ModuleRuntime runtime = Find("dalrolia.v2.engineer");
            if (runtime == null || runtime.Instance == null || runtime.Health == null
                || runtime.Health.State == ModuleHealthState.Stopped
                || runtime.Health.State == ModuleHealthState.Faulted)
                return null;
            IDalroLiaPropertySource engineer = runtime.Instance as IDalroLiaPropertySource;
            if (engineer == null)
                return null;
            try
            {
                // -1 marks an unknown lap, used when the reader is missing or reports a value
                // outside 0 to 100000.
                int currentLap = -1;
                int? reportedLap = _readCurrentLap == null ? (int?)null : _readCurrentLap();
                if (reportedLap.HasValue && reportedLap.Value >= 0 && reportedLap.Value <= 100000)
                    currentLap = reportedLap.Value;
                // A missing or out-of-range total lap count becomes 0.
                int totalLaps = Number(_readTotalLaps, 0, 100000, 0);
                // Missing, non-finite or out-of-range doubles become NaN; for example a speed
                // reading of 1200 km/h is reported as NaN.
                double speed = Number(_readSpeedKmh, 0d, 1000d);
                double lastLap = Number(_readLastLapSeconds, 0d, 86400d);
                double bestLap = Number(_readBestLapSeconds, 0d, 86400d);
                double fuel = Number(_readFuelLitres, 0d, 100000d);
                double fuelPerLap = Number(_readFuelPerLap, 0d, 10000d);
                double remaining = Number(_readSessionTimeLeftSeconds, 0d, 604800d);
                ModuleVoiceRaceContextSnapshot context = _readVoiceRaceContext == null
                    ? null : _readVoiceRaceContext();
                ModulePitMenuSnapshot pit = null;
                if (_readPitMenu != null)
                {
                    // Een verouderde of ontbrekende SimHub-pitinterface mag niet
                    // het laatste stabiele engineermoment blokkeren.
                    try { pit = _readPitMenu(); }
                    catch { pit = null; }
                }
                // A throwing race-signal reader is treated like an absent one, leaving every flag
                // field false.
                ModuleRaceSignalTelemetrySnapshot signals = null;
                if (_readRaceSignals != null)
                {
                    try { signals = _readRaceSignals(); }
                    catch { signals = null; }
                }
                // The local yellow follows the sector taken from the race context, or -1 when
                // there is none.
                bool yellowAvailable;
                bool yellow;
                ResolveLocalYellow(signals, context == null ? -1 : context.CurrentSector,
                                   out yellowAvailable, out yellow);
                ModuleEngineerStrategySnapshot strategy = null;
                IModuleEngineerStrategyReader strategyReader =
                    runtime.Instance as IModuleEngineerStrategyReader;
                // The Try result is not checked, so strategy holds whatever the reader assigned to
                // its out parameter.
                if (strategyReader != null)
                    strategyReader.TryReadEngineerStrategy(out strategy);
                // Null when the planner module is absent, not running, or lacks any of its three
                // required boolean properties.
                ModulePlannerVoiceAdviceSnapshot plannerAdvice = ReadPlannerVoiceAdvice();
                bool fuelLockVerified;
                bool fuelLockVerifiedAvailable = PropertyBoolean(
                    engineer, "DalroLia.Engineer.FuelLockVerified", out fuelLockVerified);
                // Without a race context, gaps and sector times become NaN, names and IDs empty,
                // positions 0, the sector -1 and CurrentLapIsValid true. Private-qualifying,
                // white, black, checkered and safety-car values are true only when their
                // availability flag is also set, while red, blue, green and per-sector yellows
                // copy the raw value. Text properties are read directly, so a throwing property
                // makes the whole method return null.
                return new ModuleEngineerVoiceSnapshot
                {
                    Strategy = strategy,
                    PlannerAdvice = plannerAdvice,
                    TimestampUtc = DateTime.UtcNow,
                    SourceTimestampUtc = context == null ? DateTime.MinValue : context.TimestampUtc,
                    CurrentLap = currentLap,
                    TotalLaps = totalLaps,
                    SessionType = _readSessionType == null ? string.Empty : _readSessionType() ?? string.Empty,
                    SessionTimeLeftSeconds = remaining,
                    SpeedKmh = speed,
                    LastLapSeconds = lastLap,
                    BestLapSeconds = bestLap,
                    FuelLitres = fuel,
                    FuelPerLap = fuelPerLap,
                    OverallPosition = context == null ? 0 : context.OverallPosition,
                    ClassPosition = context == null ? 0 : context.ClassPosition,
                    ClassOpponentDataAvailable = context != null
                        && context.ClassOpponentDataAvailable,
                    ClassOpponentAheadId = context == null ? string.Empty
                        : context.ClassOpponentAheadId,
                    ClassOpponentAheadName = context == null ? string.Empty
                        : context.ClassOpponentAheadName,
                    ClassOpponentAheadOnTrack = context != null
                        && context.ClassOpponentAheadOnTrack,
                    ClassOpponentBehindId = context == null ? string.Empty
                        : context.ClassOpponentBehindId,
                    ClassOpponentBehindName = context == null ? string.Empty
                        : context.ClassOpponentBehindName,
                    ClassOpponentBehindOnTrack = context != null
                        && context.ClassOpponentBehindOnTrack,
                    GapAheadSeconds = context == null ? double.NaN : context.GapAheadSeconds,
                    GapBehindSeconds = context == null ? double.NaN : context.GapBehindSeconds,
                    SlowerClassAhead = context != null && context.SlowerClassAhead,
                    SlowerClassAheadGapSeconds = context == null
                        ? double.NaN : context.SlowerClassAheadGapSeconds,
                    FasterClassBehind = context != null && context.FasterClassBehind,
                    FasterClassBehindGapSeconds = context == null
                        ? double.NaN : context.FasterClassBehindGapSeconds,
                    SlowCarAhead = context != null && context.SlowCarAhead,
                    SlowCarAheadGapSeconds = context == null
                        ? double.NaN : context.SlowCarAheadGapSeconds,
                    OpponentAheadPitting = context != null && context.OpponentAheadPitting,
                    OpponentBehindPitting = context != null && context.OpponentBehindPitting,
                    ClosestCarBehindGapSeconds = context == null
                        ? double.NaN : context.ClosestCarBehindGapSeconds,
                    CarDamageMaximum = context == null ? double.NaN : context.CarDamageMaximum,
                    Impact = context == null ? null : context.Impact,
                    CurrentSector = context == null ? -1 : context.CurrentSector,
                    Sector1LastSeconds = context == null
                        ? double.NaN : context.Sector1LastSeconds,
                    Sector2LastSeconds = context == null
                        ? double.NaN : context.Sector2LastSeconds,
                    Sector3LastSeconds = context == null
                        ? double.NaN : context.Sector3LastSeconds,
                    Sector1BestSeconds = context == null
                        ? double.NaN : context.Sector1BestSeconds,
                    Sector2BestSeconds = context == null
                        ? double.NaN : context.Sector2BestSeconds,
                    Sector3BestSeconds = context == null
                        ? double.NaN : context.Sector3BestSeconds,
                    PenaltyCount = context == null ? 0 : context.PenaltyCount,
                    TrackLimitsSteps = context == null
                        ? double.NaN : context.TrackLimitsSteps,
                    FlagsAvailable = signals != null && signals.FlagsAvailable,
                    RedFlagAvailable = signals != null && signals.RedFlagAvailable,
                    RedFlag = signals != null && signals.RedFlag,
                    YellowFlagAvailable = yellowAvailable,
                    YellowFlag = yellow,
                    Sector1YellowAvailable = signals != null && signals.Sector1YellowAvailable,
                    Sector1Yellow = signals != null && signals.Sector1Yellow,
                    Sector2YellowAvailable = signals != null && signals.Sector2YellowAvailable,
                    Sector2Yellow = signals != null && signals.Sector2Yellow,
                    Sector3YellowAvailable = signals != null && signals.Sector3YellowAvailable,
                    Sector3Yellow = signals != null && signals.Sector3Yellow,
                    BlueFlagAvailable = signals != null && signals.BlueFlagAvailable,
                    BlueFlag = signals != null && signals.BlueFlag,
                    GreenFlagAvailable = signals != null && signals.GreenFlagAvailable,
                    GreenFlag = signals != null && signals.GreenFlag,
                    GamePhaseAvailable = signals != null && signals.GamePhaseAvailable,
                    GamePhase = signals == null ? 0 : signals.GamePhase,
                    PrivateQualifyingAvailable = signals != null
                        && signals.PrivateQualifyingAvailable,
                    PrivateQualifying = signals != null
                        && signals.PrivateQualifyingAvailable
                        && signals.PrivateQualifying,
                    WhiteFlagAvailable = signals != null && signals.WhiteFlagAvailable,
                    WhiteFlag = signals != null && signals.WhiteFlagAvailable
                        && signals.WhiteFlag,
                    BlackFlagAvailable = signals != null && signals.BlackFlagAvailable,
                    BlackFlag = signals != null && signals.BlackFlagAvailable
                        && signals.BlackFlag,
                    CheckeredFlagAvailable = signals != null
                        && signals.CheckeredFlagAvailable,
                    CheckeredFlag = signals != null
                        && signals.CheckeredFlagAvailable
                        && signals.CheckeredFlag,
                    SafetyCarAvailable = signals != null && signals.SafetyCarAvailable,
                    SafetyCarActive = signals != null && signals.SafetyCarAvailable
                        && signals.SafetyCarActive,
                    PenaltyType = pit == null ? string.Empty : pit.ActivePenaltyType ?? string.Empty,
                    InPitLane = context != null && context.InPitLane,
                    CurrentLapIsValid = context == null || context.CurrentLapIsValid,
                    PitWindowStatus = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.PitWindowStatus")),
                    PitWindowState = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.PitWindowState")),
                    StrategyStatus = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.StrategyStatus")),
                    StrategyDetail = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.StrategyDetail")),
                    PitWindowLimitingResource = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.PitWindowLimitingResource")),
                    PitWindowStintLaps = PropertyNumber(engineer, "DalroLia.Engineer.PitWindowStintLaps"),
                    PitWindowReferenceLapSeconds = PropertyNumber(engineer, "DalroLia.Engineer.PitWindowReferenceLapSeconds"),
                    FuelLockState = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.FuelLockState")),
                    FuelLockTrigger = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.FuelLockTrigger")),
                    FuelLockTargetPercent = PropertyNumber(engineer, "DalroLia.Engineer.FuelLockTargetPercent"),
                    FuelLockTargetLitres = PropertyNumber(engineer, "DalroLia.Engineer.FuelLockTargetLitres"),
                    FuelLockAddLitres = PropertyNumber(engineer, "DalroLia.Engineer.FuelLockAddLitres"),
                    FuelLockVirtualEnergyPercent = PropertyNumber(engineer, "DalroLia.Engineer.FuelLockVirtualEnergyPercent"),
                    FuelLockReservePercent = PropertyNumber(engineer, "DalroLia.Engineer.FuelLockReservePercent"),
                    FuelLockVerified = fuelLockVerified,
                    FuelLockVerifiedAvailable = fuelLockVerifiedAvailable,
                    FuelLockStatus = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.FuelLockStatus")),
                    BrakeState = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.BrakeState")),
                    TyreState = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.TyreState")),
                    TyreAttentionWheel = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.TyreAttentionWheel")),
                    TyreFrontLeftStatus = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.TyreFrontLeftStatus")),
                    TyreFrontRightStatus = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.TyreFrontRightStatus")),
                    TyreRearLeftStatus = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.TyreRearLeftStatus")),
                    TyreRearRightStatus = Convert.ToString(engineer.GetPropertyValue("DalroLia.Engineer.TyreRearRightStatus"))
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Chooses the sector yellow for the car's current sector: 0 reads sector 1, 1 reads sector
        /// 2, and both 2 and 3 read sector 3.
        /// </summary>
        private static void ResolveLocalYellow(ModuleRaceSignalTelemetrySnapshot signals,
                                               int currentSector,
                                               out bool available,
                                               out bool yellow)
        {
            available = false;
            yellow = false;
            // Without signals, or for any other sector value such as -1, both outputs stay false.
            if (signals == null)
                return;
            if (currentSector == 0)
            {
                available = signals.Sector1YellowAvailable;
                yellow = available && signals.Sector1Yellow;
            }
            else if (currentSector == 1)
            {
                available = signals.Sector2YellowAvailable;
                yellow = available && signals.Sector2Yellow;
            }
            else if (currentSector == 2 || currentSector == 3)
            {
                available = signals.Sector3YellowAvailable;
                yellow = available && signals.Sector3Yellow;
            }
        }

        /// <summary>
        /// Returns the reader's value only when present, finite and within the inclusive range; a
        /// null reader, a null value, NaN, infinity, an out-of-range value or an exception all give
        /// NaN.
        /// </summary>
        private static double Number(Func<double?> reader, double minimum, double maximum)
        {
            if (reader == null)
                return double.NaN;
            try
            {
                double? value = reader();
                return value.HasValue && !double.IsNaN(value.Value)
                    && !double.IsInfinity(value.Value)
                    && value.Value >= minimum && value.Value <= maximum
                    ? value.Value : double.NaN;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Public entry to the content telemetry reader; a missing reader or an exception yields
        /// null.
        /// </summary>
        public ModuleContentTelemetrySnapshot ReadContentTelemetry()
        {
            try
            {
                return ContentTelemetryReader == null ? null : ContentTelemetryReader();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Forwards to the rejoin-assist module when it is loaded, not Stopped or Faulted and
        /// implements IDalroLiaRejoinStatusSource; otherwise null.
        /// </summary>
        private ModuleRejoinVoiceSnapshot ReadRejoinVoiceSnapshot()
        {
            ModuleRuntime runtime = Find("dalrolia.v2.rejoin-assist");
            if (runtime == null || runtime.Instance == null || runtime.Health == null
                || runtime.Health.State == ModuleHealthState.Stopped
                || runtime.Health.State == ModuleHealthState.Faulted)
                return null;
            IDalroLiaRejoinStatusSource status = runtime.Instance as IDalroLiaRejoinStatusSource;
            return status == null ? null : status.GetRejoinVoiceSnapshot();
        }

        /// <summary>
        /// Builds planner advice from the teampitwall-preview module's published properties,
        /// requiring a loaded module that is not Stopped or Faulted and implements
        /// IDalroLiaPropertySource.
        /// </summary>
        private ModulePlannerVoiceAdviceSnapshot ReadPlannerVoiceAdvice()
        {
            ModuleRuntime runtime = Find("dalrolia.v2.teampitwall-preview");
            if (runtime == null || runtime.Instance == null || runtime.Health == null
                || runtime.Health.State == ModuleHealthState.Stopped
                || runtime.Health.State == ModuleHealthState.Faulted)
                return null;
            IDalroLiaPropertySource planner = runtime.Instance as IDalroLiaPropertySource;
            if (planner == null) return null;
            bool fresh;
            bool race;
            bool advice;
            // All three flags must be readable as booleans; if any is missing or unparseable the
            // whole advice is null instead of defaulting to false.
            if (!PropertyBoolean(planner, "DalroLia.Team.Plan.AutoTelemetryFresh", out fresh)
                || !PropertyBoolean(planner, "DalroLia.Team.Plan.AutoRaceSession", out race)
                || !PropertyBoolean(planner, "DalroLia.Team.Plan.AdviceAvailable", out advice))
                return null;
            // Count falls back to -1 when missing, so HasStintPlan is false; other numbers become
            // NaN or -1 and texts empty when unreadable.
            return new ModulePlannerVoiceAdviceSnapshot
            {
                HasStintPlan = PropertyInteger(planner, "DalroLia.Team.Plan.Count") > 0,
                TelemetryFresh = fresh,
                TelemetryAgeSeconds = PropertyNumber(planner, "DalroLia.Team.Plan.AutoTelemetryAgeSeconds"),
                RaceSession = race,
                AdviceAvailable = advice,
                AdviceMessage = PropertyText(planner, "DalroLia.Team.Plan.AdviceMessage"),
                ReplanReason = PropertyText(planner, "DalroLia.Team.Plan.ReplanReason"),
                ConfidencePercent = PropertyInteger(planner, "DalroLia.Team.Plan.StrategyConfidencePercent"),
                RangeLaps = PropertyNumber(planner, "DalroLia.Team.Plan.AutoRangeLaps"),
                PlannedStintRemainingSeconds = PropertyNumber(planner, "DalroLia.Team.Plan.CurrentRemainingSeconds"),
                ReferenceLapSeconds = PropertyNumber(planner, "DalroLia.Team.Plan.AutoReferenceLapSeconds"),
                LimitingResource = PropertyText(planner, "DalroLia.Team.Plan.AutoCurrentRangeResource"),
                PitStops = PropertyInteger(planner, "DalroLia.Team.Plan.AutoPitStops")
            };
        }

        /// <summary>
        /// Truncates toward zero and returns -1 for missing, negative or too-large values: 3.7
        /// gives 3, -2 gives -1.
        /// </summary>
        private static int PropertyInteger(IDalroLiaPropertySource source, string propertyName)
        {
            double value = PropertyNumber(source, propertyName);
            return !double.IsNaN(value) && value >= 0
                && value <= int.MaxValue
                ? (int)value : -1;
        }

        /// <summary>
        /// Null values and exceptions both give an empty string.
        /// </summary>
        private static string PropertyText(IDalroLiaPropertySource source, string propertyName)
        {
            try { return Convert.ToString(source.GetPropertyValue(propertyName)) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Converts with invariant culture, so a string "1.5" gives 1.5; null, non-finite or
        /// unconvertible values give NaN.
        /// </summary>
        private static double PropertyNumber(IDalroLiaPropertySource source, string propertyName)
        {
            try
            {
                object value = source == null ? null : source.GetPropertyValue(propertyName);
                if (value == null) return double.NaN;
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return double.IsNaN(number) || double.IsInfinity(number) ? double.NaN : number;
            }
            catch { return double.NaN; }
        }

        /// <summary>
        /// Returns whether a usable boolean was read and puts it in value: a bool is taken as is,
        /// then any number counts with nonzero as true, then the text "true" or "false" ignoring
        /// case.
        /// </summary>
        private static bool PropertyBoolean(IDalroLiaPropertySource source, string propertyName,
                                            out bool value)
        {
            value = false;
            try
            {
                object raw = source == null ? null : source.GetPropertyValue(propertyName);
                if (raw == null) return false;
                if (raw is bool) { value = (bool)raw; return true; }
                double number;
                // Example: "0" gives false and "2.5" gives true, both reported as readable, while
                // "yes" fails both parses and returns false.
                if (double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                                    NumberStyles.Float, CultureInfo.InvariantCulture,
                                    out number))
                {
                    value = number != 0.0;
                    return true;
                }
                return bool.TryParse(Convert.ToString(raw), out value);
            }
            catch { return false; }
        }

        /// <summary>
        /// Integer counterpart of Number: a null reader, null value, out-of-range value or
        /// exception gives the caller's fallback.
        /// </summary>
        private static int Number(Func<int?> reader, int minimum, int maximum, int fallback)
        {
            if (reader == null)
                return fallback;
            try
            {
                int? value = reader();
                return value.HasValue && value.Value >= minimum && value.Value <= maximum ? value.Value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// The command directory is a "DalroLia Voice" folder under the parent of the user root. A
        /// user root with no parent yields null.
        /// </summary>
        private string ControlDeckCommandDirectory()
        {
            // Directory.GetParent returns null for a root such as a drive root.
            DirectoryInfo user = Directory.GetParent(_userRoot);
            return user == null ? null : ManifestValidator.SafeChildPath(user.FullName, "DalroLia Voice");
        }

        /// <summary>
        /// A saved preference file always wins over the module's DefaultEnabled. Content that is
        /// not "true" or "false" after trimming leaves the module off and does not fall back to the
        /// default. With no file, only modules implementing IDalroLiaActivationPreference with
        /// DefaultEnabled start.
        /// </summary>
        private bool ShouldAutoStart(ModuleRuntime runtime)
        {
            // Example: a file containing " true " starts the module, while "false", "yes" or an
            // empty file keeps it off.
            string preferenceFile = EnabledPreferenceFile(runtime.Manifest.ModuleId);
            if (File.Exists(preferenceFile))
            {
                bool enabled;
                return bool.TryParse(File.ReadAllText(preferenceFile).Trim(), out enabled) && enabled;
            }
            IDalroLiaActivationPreference activation = runtime.Instance as IDalroLiaActivationPreference;
            return activation != null && activation.DefaultEnabled;
        }

        /// <summary>
        /// Writes the literal "true" or "false" that ShouldAutoStart parses on the next Discover.
        /// </summary>
        private void SaveEnabledPreference(string moduleId, bool enabled)
        {
            string file = EnabledPreferenceFile(moduleId);
            // Creates Config/ModuleState on first use so the write does not fail on a fresh user
            // root.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, enabled ? "true" : "false");
        }

        /// <summary>
        /// Each module's preference lives at Config/ModuleState/&lt;moduleId&gt;.enabled under the
        /// user root, with the path built through ManifestValidator.SafeChildPath.
        /// </summary>
        private string EnabledPreferenceFile(string moduleId)
        {
            return ManifestValidator.SafeChildPath(Path.Combine(_userRoot, "Config", "ModuleState"), moduleId + ".enabled");
        }
    }
}
