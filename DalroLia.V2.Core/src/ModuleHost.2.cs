/*
 * Loads plug-in modules from the subdirectories of a modules root and manages their start and stop
 * lifecycle. Each subdirectory holds a manifest.json and an entry assembly. Discover builds one
 * ModuleRuntime for each directory that has a manifest, gives each instance a ModuleContext wired
 * to the host's telemetry reader delegates, and auto-starts those whose saved or default
 * preference asks for it. Start and Stop change a runtime's health and write a per-module enabled
 * flag under the user root, which the next Discover reads back. Some modules reach others through
 * the host: commands go to the voice and iflags modules, and the voice module gets engineer and
 * rejoin snapshots built here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core
{
    public sealed class ModuleHost
    {
        /// <summary>
        /// Absolute path, resolved once in the constructor; every subdirectory of it is a candidate
        /// module.
        /// </summary>
        private readonly string _modulesRoot;
        /// <summary>
        /// Absolute per-user root. Modules receive it through their context, enabled-preference
        /// files live under its Config/ModuleState folder, and its parent directory anchors the
        /// command directory handed to the streamdeck module.
        /// </summary>
        private readonly string _userRoot;
        /// <summary>
        /// Each of these readers may be null. This class checks for null before each call it makes,
        /// and the Number helpers turn a null reader into NaN or into a fallback.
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
        private readonly Func<ModuleBrakeTelemetrySnapshot> _readBrakeTelemetry;
        private readonly Func<ModuleTyreTelemetrySnapshot> _readTyreTelemetry;
        private readonly Func<ModuleRaceSignalTelemetrySnapshot> _readRaceSignals;
        private readonly Func<double?> _readMaxFuelLitres;
        private readonly Func<int?> _readTotalLaps;
        private readonly Func<ModulePitMenuSnapshot> _readPitMenu;
        /// <summary>
        /// Writes a fuel target through the pit menu; only the engineer module's context is given
        /// it.
        /// </summary>
        private readonly Func<ModulePitFuelTarget, ModuleActionResult> _applyPitFuelTarget;
        /// <summary>
        /// Used in this class only by ReadEngineerVoiceSnapshot and never passed to a module
        /// context.
        /// </summary>
        private readonly Func<ModuleVoiceRaceContextSnapshot> _readVoiceRaceContext;
        /// <summary>
        /// Passed only to the teampitwall-preview module's context.
        /// </summary>
        private readonly Func<ModuleLmuStrategySnapshot> _readLmuStrategy;
        /// <summary>
        /// Rebuilt from scratch by each Discover; entries for directories whose load failed keep a
        /// null Manifest and a null Instance.
        /// </summary>
        private readonly List<ModuleRuntime> _modules = new List<ModuleRuntime>();
        /// <summary>
        /// Shared deserializer for every manifest.json read by Discover.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Convenience overloads: each one passes null for the readers it lacks and forwards to the
        /// next longer overload, until the last one stores them all.
        /// </summary>
        public ModuleHost(string modulesRoot, string userRoot)
            : this(modulesRoot, userRoot, null, null, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh)
            : this(modulesRoot, userRoot, readSpeedKmh, null, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres, readFuelPerLap, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, null) { }

        /// <summary>
        /// This overload supplies null for both readSessionType and readSessionTimeLeftSeconds.
        /// </summary>
        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, readVehicleKey, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType,
                   readSessionTimeLeftSeconds, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType,
                   readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType,
                   readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds,
                   readVirtualEnergyPercent, null) { }

        /// <summary>
        /// Goes to the overload that adds max fuel and total laps, passing null for both.
        /// </summary>
        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType,
                   readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds,
                   readVirtualEnergyPercent, readBrakeTelemetry, null, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry,
            Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType,
                   readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds,
                   readVirtualEnergyPercent, readBrakeTelemetry, readMaxFuelLitres,
                   readTotalLaps, null) { }

        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry,
            Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps,
            Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry)
            : this(modulesRoot, userRoot, readSpeedKmh, readFuelLitres,
                   readFuelPerLap, readCurrentLap, readVehicleKey, readSessionType,
                   readSessionTimeLeftSeconds, readLastLapSeconds, readBestLapSeconds,
                   readVirtualEnergyPercent, readBrakeTelemetry, readMaxFuelLitres,
                   readTotalLaps, readTyreTelemetry, null) { }

        /// <summary>
        /// Full overload. readRaceSignals must be supplied positionally, while the pit menu, pit
        /// fuel writer, voice race context and strategy readers default to null.
        /// </summary>
        public ModuleHost(string modulesRoot, string userRoot,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readVehicleKey, Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds, Func<double?> readBestLapSeconds,
            Func<double?> readVirtualEnergyPercent,
            Func<ModuleBrakeTelemetrySnapshot> readBrakeTelemetry,
            Func<double?> readMaxFuelLitres, Func<int?> readTotalLaps,
            Func<ModuleTyreTelemetrySnapshot> readTyreTelemetry,
            Func<ModuleRaceSignalTelemetrySnapshot> readRaceSignals,
            Func<ModulePitMenuSnapshot> readPitMenu = null,
            Func<ModulePitFuelTarget, ModuleActionResult> applyPitFuelTarget = null,
            Func<ModuleVoiceRaceContextSnapshot> readVoiceRaceContext = null,
            Func<ModuleLmuStrategySnapshot> readLmuStrategy = null)
        {
            // Path.GetFullPath throws on a null or invalid path, so both roots must be usable
            // strings. A relative root is fixed against the working directory at construction
            // time, not when Discover runs.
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
        /// A read-only wrapper over the live list, so a caller holding it sees the entries that a
        /// later Discover puts in.
        /// </summary>
        public IList<ModuleRuntime> Modules { get { return _modules.AsReadOnly(); } }
        /// <summary>
        /// Can be set at any time: module contexts read this property through a lambda on each
        /// call, so a reader assigned after Discover still reaches modules that are already loaded.
        /// </summary>
        public Func<ModuleDebriefContext> DebriefContextReader { get; set; }
        public Func<ModuleContentTelemetrySnapshot> ContentTelemetryReader { get; set; }

        /// <summary>
        /// Reloads the module list from disk; calling it again replaces every runtime in the list
        /// with a freshly loaded one.
        /// </summary>
        public void Discover()
        {
            _modules.Clear();
            // Creating the root first lets GetDirectories succeed on a fresh install, where it
            // then yields no modules.
            Directory.CreateDirectory(_modulesRoot);

            foreach (var dir in Directory.GetDirectories(_modulesRoot))
            {
                // The runtime is created before the try so that a failure still leaves an entry
                // that carries the error and Failed health.
                var runtime = new ModuleRuntime();

                try
                {
                    var manifestPath = Path.Combine(dir, "manifest.json");
                    // A directory without manifest.json is skipped completely: continue jumps past
                    // the Add, so no runtime appears for it.
                    if (!File.Exists(manifestPath)) continue;

                    var manifest = _json.Deserialize<ModuleManifest>(File.ReadAllText(manifestPath));
                    // Validation runs before any assembly is loaded from the directory; an
                    // exception from it ends this module's load in the catch below.
                    ManifestValidator.Validate(manifest, dir);

                    // Failed entries have a null Manifest and are ignored here. The first
                    // directory enumerated with a given ID wins, and later directories with the
                    // same ID, compared without case, become Failed entries.
                    if (_modules.Any(m => string.Equals(
                        m.Manifest == null ? null : m.Manifest.ModuleId,
                        manifest.ModuleId,
                        StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidDataException("Dubbele module-ID: " + manifest.ModuleId);
                    }

                    // EntryAssembly from the manifest is joined to the module directory and loaded
                    // into the current process with LoadFrom.
                    var assemblyPath = Path.Combine(dir, manifest.EntryAssembly);
                    var assembly = System.Reflection.Assembly.LoadFrom(assemblyPath);

                    // The first concrete class implementing IDalroLiaModule is used; if an
                    // assembly holds more than one, which one is picked depends on GetTypes order.
                    var type = assembly.GetTypes().FirstOrDefault(t =>
                        typeof(IDalroLiaModule).IsAssignableFrom(t)
                        && !t.IsAbstract && !t.IsInterface);
                    // An assembly with no concrete implementation turns this directory into a
                    // Failed entry.
                    if (type == null) throw new InvalidDataException("Geen IDalroLiaModule gevonden.");

                    // Activator.CreateInstance needs a public parameterless constructor; a missing
                    // constructor or one that throws ends up in the catch.
                    var instance = (IDalroLiaModule)Activator.CreateInstance(type);
                    // The ID declared by the instance must match the manifest's, ignoring case,
                    // and a null instance Manifest also fails. This keeps the manifest on disk and
                    // the code it loads from naming different modules.
                    if (instance.Manifest == null || !string.Equals(
                        instance.Manifest.ModuleId,
                        manifest.ModuleId,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Assembly en manifest hebben niet dezelfde module-ID.");
                    }

                    // Capabilities are granted by ModuleId. Only dalrolia.v2.streamdeck receives
                    // the command directory and DispatchControlDeckCommand, only
                    // dalrolia.v2.engineer gets the pit menu reader and fuel-target writer, only
                    // dalrolia.v2.voice gets the engineer and rejoin snapshot readers, and only
                    // dalrolia.v2.teampitwall-preview gets the strategy reader. Every other module
                    // gets null for these.
                    var context = new ModuleContext(manifest.ModuleId, _userRoot,
                        _readSpeedKmh, _readFuelLitres, _readFuelPerLap, _readCurrentLap,
                        _readVehicleKey, _readSessionType, _readSessionTimeLeftSeconds,
                        _readLastLapSeconds, _readBestLapSeconds,
                        _readVirtualEnergyPercent, _readBrakeTelemetry,
                        _readMaxFuelLitres, _readTotalLaps, _readTyreTelemetry,
                        _readRaceSignals,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.streamdeck", StringComparison.OrdinalIgnoreCase)
                            ? ControlDeckCommandDirectory()
                            : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.streamdeck", StringComparison.OrdinalIgnoreCase)
                            ? (Func<string, ModuleActionResult>)DispatchControlDeckCommand
                            : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.engineer", StringComparison.OrdinalIgnoreCase)
                            ? _readPitMenu
                            : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.engineer", StringComparison.OrdinalIgnoreCase)
                            ? _applyPitFuelTarget
                            : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.voice", StringComparison.OrdinalIgnoreCase)
                            ? (Func<ModuleEngineerVoiceSnapshot>)ReadEngineerVoiceSnapshot
                            : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.teampitwall-preview", StringComparison.OrdinalIgnoreCase)
                            ? _readLmuStrategy
                            : null,
                        string.Equals(manifest.ModuleId, "dalrolia.v2.voice", StringComparison.OrdinalIgnoreCase)
                            ? (Func<ModuleRejoinVoiceSnapshot>)ReadRejoinVoiceSnapshot
                            : null);
                    // These are lambdas rather than the current values, so each call reads the
                    // host property at that moment. A null property gives the module null instead
                    // of an exception; a reader that throws is not caught here.
                    context.DebriefContextReader = () => DebriefContextReader == null ? null : DebriefContextReader();
                    context.ContentTelemetryReader = () => ContentTelemetryReader == null ? null : ContentTelemetryReader();
                    // Initialize runs before the runtime gets its Manifest and Instance. If it
                    // throws, the entry stays Failed with both null and cannot be found by ID.
                    instance.Initialize(context);

                    runtime.Manifest = manifest;
                    runtime.Instance = instance;
                    // A loaded module starts out Stopped; only the auto-start check below may
                    // start it during Discover.
                    runtime.Health = ModuleHealth.Stopped("Gereed om te starten.");
                }
                catch (Exception ex)
                {
                    // A load error becomes the entry's Failed health with the exception message,
                    // and the exception is kept in LastError. One bad module directory does not
                    // stop the loop.
                    runtime.Health = new ModuleHealth { State = ModuleHealthState.Failed, Message = ex.Message };
                    runtime.LastError = ex;
                }

                // Failed entries are still listed so their error is visible, but only fully loaded
                // entries are considered for auto-start.
                _modules.Add(runtime);
                // Auto-start passes rememberEnabled as false, so starting from a saved or default
                // preference never rewrites the preference file.
                if (runtime.Manifest != null && runtime.Instance != null && ShouldAutoStart(runtime))
                    StartRuntime(runtime, false);
            }
        }

        /// <summary>
        /// A start on request records the enabled preference when it succeeds, so the module
        /// auto-starts on the next Discover. An unknown ID or a failed load returns false.
        /// </summary>
        public bool Start(string moduleId)
        {
            var runtime = Find(moduleId);
            return StartRuntime(runtime, true);
        }

        private bool StartRuntime(ModuleRuntime runtime, bool rememberEnabled)
        {
            if (runtime == null || runtime.Instance == null) return false;
            try
            {
                // Health reads Starting while Start runs, so any reader that rejects only Stopped
                // and Failed already treats the module as available during that time.
                runtime.Health = new ModuleHealth { State = ModuleHealthState.Starting, Message = "Module wordt gestart." };
                runtime.Instance.Start();
                // After Start the module reports its own health. A null report or a Failed state
                // counts as not running, and a null report leaves Health null, which the lookups
                // in this class treat as unavailable.
                runtime.Health = runtime.Instance.GetHealth();
                var running = runtime.Health != null && runtime.Health.State != ModuleHealthState.Failed;
                if (running && rememberEnabled)
                    SaveEnabledPreference(runtime.Manifest.ModuleId, true);
                return running;
            }
            catch (Exception ex)
            {
                // When Start throws, the exception is kept, the runtime is marked Failed, and
                // nothing is written to the preference file.
                runtime.LastError = ex;
                runtime.Health = new ModuleHealth { State = ModuleHealthState.Failed, Message = "Starten mislukt: " + ex.Message };
                return false;
            }
        }

        /// <summary>
        /// A stop on request also records the module as disabled, so it stays off after the next
        /// Discover.
        /// </summary>
        public bool Stop(string moduleId) { return Stop(moduleId, true); }

        /// <summary>
        /// Routes a control-deck command id to a module and reports the outcome as a
        /// ModuleActionResult. Every failure path, including exceptions thrown by the target
        /// module, returns a Failed result instead of throwing.
        /// </summary>
        public ModuleActionResult DispatchControlDeckCommand(string commandId)
        {
            // Commands that GeorgeButtonCommands.Question recognises go to the voice module with
            // the original id. The only check is that the instance implements
            // IDalroLiaActionModule; its health is not checked.
            var question = GeorgeButtonCommands.Question(commandId);
            if (question != null)
            {
                var voice = Find("dalrolia.v2.voice");
                var voiceAction = voice == null ? null : voice.Instance as IDalroLiaActionModule;
                // A missing voice module, or one without the action interface, yields a Failed
                // result rather than an exception.
                if (voiceAction == null) return ModuleActionResult.Failed("George is niet beschikbaar.");
                try { return voiceAction.ExecuteAction(commandId) ?? ModuleActionResult.Failed("Geen antwoord van George."); }
                catch { return ModuleActionResult.Failed("George-opdracht veilig geweigerd."); }
            }

            string messageId;
            // The id is trimmed and then matched case-sensitively: " IFLAGS_DIMMER " becomes
            // brightness-down, while iflags_dimmer falls to the default and is refused. A null id
            // is treated as empty and is also refused.
            switch ((commandId ?? string.Empty).Trim())
            {
                case "IFLAGS_BRIGHTER": messageId = "brightness-up"; break;
                case "IFLAGS_DIMMER": messageId = "brightness-down"; break;
                case "IFLAGS_YELLOW": messageId = "test-yellow"; break;
                case "IFLAGS_TEST_OFF": messageId = "test-off"; break;
                default: return ModuleActionResult.Failed("Control Deck-commando is niet voor HUB 2.0 vrijgegeven.");
            }

            // Dit menu praat alleen met de nieuwe iFlags-module.
            var iFlags = Find("dalrolia.v2.iflags");
            // The iflags module must be loaded and in a state other than Stopped or Failed; a null
            // health counts as not available.
            if (iFlags == null || iFlags.Instance == null || iFlags.Health == null
                || iFlags.Health.State == ModuleHealthState.Stopped
                || iFlags.Health.State == ModuleHealthState.Failed)
            {
                return ModuleActionResult.Failed("Schakel de nieuwe iFlags-module eerst in.");
            }

            // A loaded module does not have to accept actions, so the interface is checked before
            // anything is sent.
            var action = iFlags.Instance as IDalroLiaActionModule;
            if (action == null)
            {
                return ModuleActionResult.Failed("De nieuwe iFlags-module heeft geen commandoroute.");
            }

            try
            {
                // The iflags module receives the mapped message id, not the incoming command id. A
                // null result or an exception becomes a Failed result.
                return action.ExecuteAction(messageId)
                    ?? ModuleActionResult.Failed("De nieuwe iFlags-module gaf geen resultaat.");
            }
            catch
            {
                return ModuleActionResult.Failed("De nieuwe iFlags-actie kon niet veilig worden uitgevoerd.");
            }
        }

        /// <summary>
        /// An unknown ID or a failed load returns false without writing anything. Otherwise the
        /// disabled preference is written before the module's Stop is called, so it is saved even
        /// when Stop throws.
        /// </summary>
        public bool Stop(string moduleId, bool rememberDisabled)
        {
            var runtime = Find(moduleId);
            if (runtime == null || runtime.Instance == null) return false;
            if (rememberDisabled) SaveEnabledPreference(runtime.Manifest.ModuleId, false);
            try
            {
                runtime.Instance.Stop();
                // A clean stop always sets Stopped health from the host, not from the module's own
                // GetHealth.
                runtime.Health = ModuleHealth.Stopped("Module is gestopt.");
                return true;
            }
            catch (Exception ex)
            {
                runtime.LastError = ex;
                runtime.Health = new ModuleHealth { State = ModuleHealthState.Failed, Message = "Stoppen mislukt: " + ex.Message };
                return false;
            }
        }

        /// <summary>
        /// Looks up a runtime by ModuleId without regard to case. Entries whose load failed have no
        /// Manifest and are never returned. Discover rejects duplicate IDs among loaded entries, so
        /// at most one entry matches.
        /// </summary>
        private ModuleRuntime Find(string moduleId)
        {
            return _modules.FirstOrDefault(m => m.Manifest != null && string.Equals(m.Manifest.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the snapshot handed to the voice module from host telemetry, the voice race
        /// context, the pit menu, race signals and properties published by the engineer module.
        /// Returns null when the engineer module is missing, Stopped, Failed or has null health, or
        /// when it does not implement IDalroLiaPropertySource. Also returns null when any step that
        /// is not guarded on its own throws.
        /// </summary>
        private ModuleEngineerVoiceSnapshot ReadEngineerVoiceSnapshot()
        {
            var engineer = Find("dalrolia.v2.engineer");
            if (engineer == null || engineer.Instance == null || engineer.Health == null
                || engineer.Health.State == ModuleHealthState.Stopped
                || engineer.Health.State == ModuleHealthState.Failed)
            {
                return null;
            }
            var source = engineer.Instance as IDalroLiaPropertySource;
            if (source == null) return null;
            try
            {
                // -1 marks an unknown lap; a null reader value, or one outside 0 to 100000, keeps
                // it.
                int currentLap = -1;
                var currentLapValue = _readCurrentLap == null ? null : _readCurrentLap();
                if (currentLapValue != null && currentLapValue.Value >= 0 && currentLapValue.Value <= 100000)
                    currentLap = currentLapValue.Value;
                // Total laps falls back to 0 when unknown or outside 0 to 100000. The double
                // readers below give NaN instead, each with its own range.
                int totalLaps = Number(_readTotalLaps, 0, 100000, 0);
                double speedKmh = Number(_readSpeedKmh, 0, 1000);
                double lastLapSeconds = Number(_readLastLapSeconds, 0, 86400);
                double bestLapSeconds = Number(_readBestLapSeconds, 0, 86400);
                double fuelLitres = Number(_readFuelLitres, 0, 100000);
                double fuelPerLap = Number(_readFuelPerLap, 0, 10000);
                // Seven days in seconds, 604800, is the largest session time left that is
                // accepted.
                double sessionTimeLeftSeconds = Number(_readSessionTimeLeftSeconds, 0, 7 * 24 * 60 * 60);
                // This reader is not guarded on its own, so if it throws the whole snapshot
                // becomes null through the outer catch.
                var context = _readVoiceRaceContext == null ? null : _readVoiceRaceContext();
                ModulePitMenuSnapshot pitMenu = null;
                if (_readPitMenu != null)
                {
                    // The pit menu and race signal reads are guarded separately, so a reader that
                    // fails blanks only its own fields.
                    try { pitMenu = _readPitMenu(); }
                    catch { pitMenu = null; }
                }
                ModuleRaceSignalTelemetrySnapshot raceSignals = null;
                if (_readRaceSignals != null)
                {
                    try { raceSignals = _readRaceSignals(); }
                    catch { raceSignals = null; }
                }
                bool localYellowAvailable;
                bool localYellow;
                // The local yellow comes from the sector the car is in, taken from the race
                // context. Without a context the sector is -1 and no yellow is available.
                ResolveLocalYellow(raceSignals,
                    context == null ? -1 : context.CurrentSector,
                    out localYellowAvailable,
                    out localYellow);
                // The strategy stays at its default unless the engineer implements
                // IModuleEngineerStrategyReader. The call's boolean result is ignored; only what
                // it writes into strategy is used.
                var strategy = default(ModuleEngineerStrategySnapshot);
                var strategyReader = engineer.Instance as IModuleEngineerStrategyReader;
                if (strategyReader != null) strategyReader.TryReadEngineerStrategy(ref strategy);
                bool fuelLockVerified;
                // The return value tells whether the property could be read and is kept apart from
                // the flag itself, so a false flag and an unreadable flag stay distinguishable in
                // the snapshot.
                bool fuelLockVerifiedAvailable = PropertyBoolean(source,
                    "DalroLia.Engineer.FuelLockVerified", out fuelLockVerified);
                // Without a race context, positions and penalty count are 0, text fields are
                // empty, and gaps, sector times, damage and track-limit steps are NaN. The sector
                // is then -1 and CurrentLapIsValid is true. The private qualifying, white, black,
                // checkered and safety car values are masked by their Available flag, while red,
                // blue, green and the sector yellows copy the raw values. Convert.ToString turns a
                // missing engineer property into an empty string, and PropertyNumber turns it into
                // NaN.
                return new ModuleEngineerVoiceSnapshot
                {
                    Strategy = strategy,
                    TimestampUtc = DateTime.UtcNow,
                    SourceTimestampUtc = context == null ? DateTime.MinValue : context.TimestampUtc,
                    CurrentLap = currentLap,
                    TotalLaps = totalLaps,
                    SessionType = _readSessionType == null ? string.Empty : (_readSessionType() ?? string.Empty),
                    SessionTimeLeftSeconds = sessionTimeLeftSeconds,
                    SpeedKmh = speedKmh,
                    LastLapSeconds = lastLapSeconds,
                    BestLapSeconds = bestLapSeconds,
                    FuelLitres = fuelLitres,
                    FuelPerLap = fuelPerLap,
                    OverallPosition = context == null ? 0 : context.OverallPosition,
                    ClassPosition = context == null ? 0 : context.ClassPosition,
                    ClassOpponentDataAvailable = context != null && context.ClassOpponentDataAvailable,
                    ClassOpponentAheadId = context == null ? string.Empty : context.ClassOpponentAheadId,
                    ClassOpponentAheadName = context == null ? string.Empty : context.ClassOpponentAheadName,
                    ClassOpponentAheadOnTrack = context != null && context.ClassOpponentAheadOnTrack,
                    ClassOpponentBehindId = context == null ? string.Empty : context.ClassOpponentBehindId,
                    ClassOpponentBehindName = context == null ? string.Empty : context.ClassOpponentBehindName,
                    ClassOpponentBehindOnTrack = context != null && context.ClassOpponentBehindOnTrack,
                    GapAheadSeconds = context == null ? double.NaN : context.GapAheadSeconds,
                    GapBehindSeconds = context == null ? double.NaN : context.GapBehindSeconds,
                    SlowerClassAhead = context != null && context.SlowerClassAhead,
                    SlowerClassAheadGapSeconds = context == null ? double.NaN : context.SlowerClassAheadGapSeconds,
                    FasterClassBehind = context != null && context.FasterClassBehind,
                    FasterClassBehindGapSeconds = context == null ? double.NaN : context.FasterClassBehindGapSeconds,
                    SlowCarAhead = context != null && context.SlowCarAhead,
                    SlowCarAheadGapSeconds = context == null ? double.NaN : context.SlowCarAheadGapSeconds,
                    OpponentAheadPitting = context != null && context.OpponentAheadPitting,
                    OpponentBehindPitting = context != null && context.OpponentBehindPitting,
                    ClosestCarBehindGapSeconds = context == null ? double.NaN : context.ClosestCarBehindGapSeconds,
                    CarDamageMaximum = context == null ? double.NaN : context.CarDamageMaximum,
                    CurrentSector = context == null ? -1 : context.CurrentSector,
                    Sector1LastSeconds = context == null ? double.NaN : context.Sector1LastSeconds,
                    Sector2LastSeconds = context == null ? double.NaN : context.Sector2LastSeconds,
                    Sector3LastSeconds = context == null ? double.NaN : context.Sector3LastSeconds,
                    Sector1BestSeconds = context == null ? double.NaN : context.Sector1BestSeconds,
                    Sector2BestSeconds = context == null ? double.NaN : context.Sector2BestSeconds,
                    Sector3BestSeconds = context == null ? double.NaN : context.Sector3BestSeconds,
                    PenaltyCount = context == null ? 0 : context.PenaltyCount,
                    PenaltyType = pitMenu == null ? string.Empty : (pitMenu.ActivePenaltyType ?? string.Empty),
                    TrackLimitsSteps = context == null ? double.NaN : context.TrackLimitsSteps,
                    FlagsAvailable = raceSignals != null && raceSignals.FlagsAvailable,
                    RedFlagAvailable = raceSignals != null && raceSignals.RedFlagAvailable,
                    RedFlag = raceSignals != null && raceSignals.RedFlag,
                    YellowFlagAvailable = localYellowAvailable,
                    YellowFlag = localYellow,
                    Sector1YellowAvailable = raceSignals != null && raceSignals.Sector1YellowAvailable,
                    Sector1Yellow = raceSignals != null && raceSignals.Sector1Yellow,
                    Sector2YellowAvailable = raceSignals != null && raceSignals.Sector2YellowAvailable,
                    Sector2Yellow = raceSignals != null && raceSignals.Sector2Yellow,
                    Sector3YellowAvailable = raceSignals != null && raceSignals.Sector3YellowAvailable,
                    Sector3Yellow = raceSignals != null && raceSignals.Sector3Yellow,
                    BlueFlagAvailable = raceSignals != null && raceSignals.BlueFlagAvailable,
                    BlueFlag = raceSignals != null && raceSignals.BlueFlag,
                    GreenFlagAvailable = raceSignals != null && raceSignals.GreenFlagAvailable,
                    GreenFlag = raceSignals != null && raceSignals.GreenFlag,
                    GamePhaseAvailable = raceSignals != null && raceSignals.GamePhaseAvailable,
                    GamePhase = raceSignals == null ? 0 : raceSignals.GamePhase,
                    PrivateQualifyingAvailable = raceSignals != null && raceSignals.PrivateQualifyingAvailable,
                    PrivateQualifying = raceSignals != null && raceSignals.PrivateQualifyingAvailable && raceSignals.PrivateQualifying,
                    WhiteFlagAvailable = raceSignals != null && raceSignals.WhiteFlagAvailable,
                    WhiteFlag = raceSignals != null && raceSignals.WhiteFlagAvailable && raceSignals.WhiteFlag,
                    BlackFlagAvailable = raceSignals != null && raceSignals.BlackFlagAvailable,
                    BlackFlag = raceSignals != null && raceSignals.BlackFlagAvailable && raceSignals.BlackFlag,
                    CheckeredFlagAvailable = raceSignals != null && raceSignals.CheckeredFlagAvailable,
                    CheckeredFlag = raceSignals != null && raceSignals.CheckeredFlagAvailable && raceSignals.CheckeredFlag,
                    SafetyCarAvailable = raceSignals != null && raceSignals.SafetyCarAvailable,
                    SafetyCarActive = raceSignals != null && raceSignals.SafetyCarAvailable && raceSignals.SafetyCarActive,
                    InPitLane = context != null && context.InPitLane,
                    CurrentLapIsValid = context == null || context.CurrentLapIsValid,
                    PitWindowStatus = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.PitWindowStatus")),
                    PitWindowState = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.PitWindowState")),
                    StrategyStatus = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.StrategyStatus")),
                    StrategyDetail = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.StrategyDetail")),
                    PitWindowLimitingResource = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.PitWindowLimitingResource")),
                    PitWindowStintLaps = PropertyNumber(source, "DalroLia.Engineer.PitWindowStintLaps"),
                    PitWindowReferenceLapSeconds = PropertyNumber(source, "DalroLia.Engineer.PitWindowReferenceLapSeconds"),
                    FuelLockState = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.FuelLockState")),
                    FuelLockTrigger = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.FuelLockTrigger")),
                    FuelLockTargetPercent = PropertyNumber(source, "DalroLia.Engineer.FuelLockTargetPercent"),
                    FuelLockTargetLitres = PropertyNumber(source, "DalroLia.Engineer.FuelLockTargetLitres"),
                    FuelLockAddLitres = PropertyNumber(source, "DalroLia.Engineer.FuelLockAddLitres"),
                    FuelLockVirtualEnergyPercent = PropertyNumber(source, "DalroLia.Engineer.FuelLockVirtualEnergyPercent"),
                    FuelLockReservePercent = PropertyNumber(source, "DalroLia.Engineer.FuelLockReservePercent"),
                    FuelLockVerified = fuelLockVerified,
                    FuelLockVerifiedAvailable = fuelLockVerifiedAvailable,
                    FuelLockStatus = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.FuelLockStatus")),
                    BrakeState = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.BrakeState")),
                    TyreState = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.TyreState")),
                    TyreAttentionWheel = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.TyreAttentionWheel")),
                    TyreFrontLeftStatus = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.TyreFrontLeftStatus")),
                    TyreFrontRightStatus = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.TyreFrontRightStatus")),
                    TyreRearLeftStatus = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.TyreRearLeftStatus")),
                    TyreRearRightStatus = Convert.ToString(source.GetPropertyValue("DalroLia.Engineer.TyreRearRightStatus"))
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks the yellow for the car's current sector. Indices 0, 1 and 2 select sectors 1, 2
        /// and 3, and 3 also selects sector 3; for example, currentSector 1 uses
        /// Sector2YellowAvailable and Sector2Yellow. Any other index, or null signals, leaves both
        /// outputs false. A yellow is reported only when its Available flag is set.
        /// </summary>
        private static void ResolveLocalYellow(ModuleRaceSignalTelemetrySnapshot signals,
            int currentSector, out bool available, out bool yellow)
        {
            available = false;
            yellow = false;
            if (signals == null) return;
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
        /// Returns NaN when the reader is null or throws, or when it yields no value, NaN,
        /// infinity, or a value outside minimum to maximum inclusive. For example, a speed of 1200
        /// against the 0 to 1000 range becomes NaN.
        /// </summary>
        private static double Number(Func<double?> reader,
                                     double minimum,
                                     double maximum)
        {
            if (reader == null) return double.NaN;
            try
            {
                var value = reader();
                if (!value.HasValue
                    || double.IsNaN(value.Value)
                    || double.IsInfinity(value.Value)
                    || value.Value < minimum
                    || value.Value > maximum)
                {
                    return double.NaN;
                }
                return value.Value;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Public pass-through to ContentTelemetryReader that returns null both when no reader is
        /// set and when the reader throws.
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
        /// Gives the voice module the rejoin-assist module's snapshot, using the same availability
        /// rules as the engineer lookup. A module that does not implement
        /// IDalroLiaRejoinStatusSource yields null. The GetRejoinVoiceSnapshot call is not wrapped
        /// here, so its exceptions reach the caller.
        /// </summary>
        private ModuleRejoinVoiceSnapshot ReadRejoinVoiceSnapshot()
        {
            var module = Find("dalrolia.v2.rejoin-assist");
            if (module == null || module.Instance == null || module.Health == null
                || module.Health.State == ModuleHealthState.Stopped
                || module.Health.State == ModuleHealthState.Failed)
            {
                return null;
            }
            var source = module.Instance as IDalroLiaRejoinStatusSource;
            return source == null ? null : source.GetRejoinVoiceSnapshot();
        }

        /// <summary>
        /// Converts an engineer property with the invariant culture, so the string "1.5" reads as
        /// 1.5 whatever the machine's locale. Null, unconvertible values and non-finite results all
        /// become NaN.
        /// </summary>
        private static double PropertyNumber(IDalroLiaPropertySource source,
                                             string propertyName)
        {
            try
            {
                var value = source == null ? null : source.GetPropertyValue(propertyName);
                if (value == null) return double.NaN;
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return double.IsNaN(number) || double.IsInfinity(number) ? double.NaN : number;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Returns whether a boolean could be read and puts the result in value, which is false
        /// whenever nothing could be read. A real bool is used as it is. Otherwise, text that
        /// parses as an invariant-culture number counts as true when nonzero, so "0" gives false
        /// and "2.5" gives true. Failing that, bool.TryParse accepts text such as "True" or
        /// "false".
        /// </summary>
        private static bool PropertyBoolean(IDalroLiaPropertySource source,
                                            string propertyName,
                                            out bool value)
        {
            value = false;
            try
            {
                var propertyValue = source == null ? null : source.GetPropertyValue(propertyName);
                if (propertyValue == null) return false;
                if (propertyValue is bool)
                {
                    value = (bool)propertyValue;
                    return true;
                }
                double number;
                // Numbers are tried before bool.TryParse so that numeric text such as "1" counts
                // as true instead of failing to parse as a boolean.
                if (double.TryParse(Convert.ToString(propertyValue, CultureInfo.InvariantCulture),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    value = number != 0.0;
                    return true;
                }
                return bool.TryParse(Convert.ToString(propertyValue), out value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Integer counterpart of Number: a null reader, a throw, a null value, or one outside
        /// minimum to maximum inclusive, all give fallback. ReadEngineerVoiceSnapshot uses it for
        /// total laps with the range 0 to 100000 and fallback 0.
        /// </summary>
        private static int Number(Func<int?> reader, int minimum, int maximum, int fallback)
        {
            if (reader == null) return fallback;
            try
            {
                var value = reader();
                return value != null && value.Value >= minimum && value.Value <= maximum
                    ? value.Value : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Gives the streamdeck module a folder named DalroLia Voice beside the user root. For a
        /// user root of D:\Sim\User, it passes D:\Sim and that folder name to SafeChildPath. When
        /// the user root has no parent, as for a drive root, the result is null.
        /// </summary>
        private string ControlDeckCommandDirectory()
        {
            var siblingRoot = Directory.GetParent(_userRoot);
            return siblingRoot == null
                ? null
                : ManifestValidator.SafeChildPath(siblingRoot.FullName, "DalroLia Voice");
        }

        /// <summary>
        /// A saved preference file decides on its own: its trimmed text must parse as a boolean, so
        /// "true" or "True" starts the module and unparseable text counts as false. Without a file,
        /// the module's DefaultEnabled is used when it implements IDalroLiaActivationPreference;
        /// otherwise the module stays stopped.
        /// </summary>
        private bool ShouldAutoStart(ModuleRuntime runtime)
        {
            var file = EnabledPreferenceFile(runtime.Manifest.ModuleId);
            bool value;
            if (File.Exists(file))
                return bool.TryParse(File.ReadAllText(file).Trim(), out value) ? value : false;
            var preference = runtime.Instance as IDalroLiaActivationPreference;
            return preference != null && preference.DefaultEnabled;
        }

        /// <summary>
        /// Writes the lowercase text that ShouldAutoStart parses back. It creates the ModuleState
        /// folder first so the write does not fail on a new user root. File system errors are not
        /// caught here.
        /// </summary>
        private void SaveEnabledPreference(string moduleId, bool enabled)
        {
            var file = EnabledPreferenceFile(moduleId);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, enabled ? "true" : "false");
        }

        /// <summary>
        /// One file per module in the user root's Config/ModuleState folder, named after the
        /// ModuleId as given plus .enabled, built through ManifestValidator.SafeChildPath.
        /// </summary>
        private string EnabledPreferenceFile(string moduleId)
        {
            var configDir = Path.Combine(_userRoot, "Config", "ModuleState");
            return ManifestValidator.SafeChildPath(configDir, moduleId + ".enabled");
        }
    }
}
