/*
 * Connects a Stream Deck program to the hub through two files in one command directory. Each
 * DataUpdate that passes a 100 ms throttle writes PrisaTo.status from the host's telemetry readers
 * and race signals, reads the command file once, and forwards an allowed command id to the host
 * bridge. GetPropertyValue serves six preview properties from the race signals, refreshed at most
 * every 100 ms. Initialize must run before Start, which throws otherwise. _sync guards the shared
 * run flag, preview and timestamps.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalroLia.V2.StreamDeck {
    public sealed class StreamDeckModule : IDalroLiaModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule {
        /// <summary>The status the Stream Deck program reads, beside the command file.</summary>
        public const string StatusFileName = "PrisaTo.status";
        /// <summary>
        /// Order matters: GetPropertyValue maps each name by its index, so index 0 is the status
        /// text and index 5 the capture time. Reordering the static constructor changes which value
        /// each name returns.
        /// </summary>
        private static readonly IList<string> Properties;
        /// <summary>
        /// These command ids are forwarded in addition to the George question ids. The match is
        /// ordinal, so case must be exact.
        /// </summary>
        private static readonly ISet<string> RoutedIFlagsCommands = new HashSet<string>(new[] {
            "IFLAGS_BRIGHTER",
            "IFLAGS_DIMMER",
            "IFLAGS_YELLOW",
            "IFLAGS_TEST_OFF"
        }, StringComparer.Ordinal);
        /// <summary>
        /// Guards _running, _preview and the two read timestamps, which Start, Stop,
        /// GetPropertyValue and DataUpdate all touch.
        /// </summary>
        private readonly object _sync = new object();
        private IModuleContext _context;
        private IModuleControlDeckCommandBridge _commandBridge;
        private ControlDeckCommandFileReader _commandReader;
        private ControlDeckRaceSignalSource _raceSignalSource;
        private readonly ControlDeckOfflineCoreMapper _coreMapper = new ControlDeckOfflineCoreMapper();
        private ControlDeckStatusModelResult _preview;
        /// <summary>
        /// For both timestamps, DateTime.MinValue means never read, so the next call skips the 100
        /// ms throttle.
        /// </summary>
        private DateTime _lastPreviewReadUtc;
        private DateTime _lastCommandReadUtc;
        private bool _running;

        static StreamDeckModule() {
            List<string> values = new List<string>();
            values.Add("DalroLia.StreamDeck.PreviewStatus");
            values.Add("DalroLia.StreamDeck.PreviewPitLimiter");
            values.Add("DalroLia.StreamDeck.PreviewSpotterLeft");
            values.Add("DalroLia.StreamDeck.PreviewSpotterRight");
            values.Add("DalroLia.StreamDeck.PreviewTrackFlag");
            values.Add("DalroLia.StreamDeck.PreviewCapturedUtc");
            Properties = values.AsReadOnly();
        }
        public bool DefaultEnabled { get { return false; } }
        public IList<string> PropertyNames { get { return Properties; } }
        public ModuleManifest Manifest {
            get {
                return new ModuleManifest {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.streamdeck",
                    DisplayName = "Stream Deck",
                    Version = "0.9.0",
                    MinimumHubVersion = "0.7.4",
                    EntryAssembly = "RC2.StreamDeck.dll",
                    ReleaseChannel = "local-preview",
                    PackageType = "module"
                };
            }
        }
        /// <summary>
        /// Optional capabilities are found by casting the context. Without the command bridge or a
        /// non-blank command directory, no reader is made and DataUpdate does nothing. Without the
        /// race signal reader, the preview never fills. The reader's constructor throws if its
        /// command file resolves outside the directory.
        /// </summary>
        public void Initialize(IModuleContext context) {
            if (context == null) throw new ArgumentNullException("context");
            _context = context;
            _commandBridge = context as IModuleControlDeckCommandBridge;
            _commandReader = _commandBridge == null || String.IsNullOrWhiteSpace(_commandBridge.ControlDeckCommandDirectory) ? null : new ControlDeckCommandFileReader(_commandBridge.ControlDeckCommandDirectory);
            IModuleRaceSignalTelemetryReader signalReader = context as IModuleRaceSignalTelemetryReader;
            _raceSignalSource = signalReader == null ? null : new ControlDeckRaceSignalSource(signalReader);
            _context.Logger.Information("Stream Deck geïnitialiseerd met iFlags en negen George-vraagknoppen.");
        }
        public void Start() {
            EnsureInitialized();
            lock (_sync) {
                _running = true;
                _preview = null;
                _lastPreviewReadUtc = DateTime.MinValue;
                // The result of this read is discarded, so a command already present at start
                // passes through the gate but is never dispatched. Setting the timestamp to now
                // also holds off the first DataUpdate read for 100 ms.
                _lastCommandReadUtc = DateTime.UtcNow;
                if (_commandReader != null) _commandReader.ReadOnce(_lastCommandReadUtc);
            }
            _context.Logger.Information("Stream Deck gestart; vier iFlags-knoppen gebruiken HUB 2.0.");
        }
        /// <summary>
        /// Clearing state under the lock makes a later Start begin from an empty preview. Stop also
        /// works before Initialize, because it only logs when a context exists.
        /// </summary>
        public void Stop() {
            lock (_sync) {
                _running = false;
                _preview = null;
                _lastPreviewReadUtc = DateTime.MinValue;
                _lastCommandReadUtc = DateTime.MinValue;
            }
            if (_context != null) _context.Logger.Information("Stream Deck-fundering schoon gestopt.");
        }
        public object GetPropertyValue(string propertyName) {
            if (!ContainsProperty(propertyName)) return null;
            lock (_sync) {
                // Only the status property (index 0) has text while stopped or without data; every
                // other property returns null in those states.
                if (!_running) return propertyName == Properties[0] ? "MODULE UIT" : (object)null;
                RefreshPreviewIfDue();
                if (_preview == null) return propertyName == Properties[0] ? "WACHT OP DATA" : (object)null;
                if (propertyName == Properties[0]) return "BRON BESCHIKBAAR";
                if (propertyName == Properties[1]) return PreviewBoolean("PitLimiter");
                if (propertyName == Properties[2]) return PreviewBoolean("SpotterLeft");
                if (propertyName == Properties[3]) return PreviewBoolean("SpotterRight");
                if (propertyName == Properties[4]) return PreviewText("TrackFlag");
                // The round-trip "o" format with invariant culture gives an ISO 8601 timestamp
                // independent of the machine's culture.
                if (propertyName == Properties[5]) return _preview.CapturedUtc.ToString("o", CultureInfo.InvariantCulture);
                return null;
            }
        }
        public void DataUpdate() {
            DateTime now = DateTime.UtcNow;
            ControlDeckCommandFileReader reader;
            IModuleControlDeckCommandBridge bridge;
            lock (_sync) {
                if (!_running || _commandReader == null || _commandBridge == null) return;
                // With the last read at 0 ms, a call at 60 ms returns early and a call at 100 ms
                // or later proceeds, so the file is read at most ten times a second.
                if (_lastCommandReadUtc != DateTime.MinValue && now - _lastCommandReadUtc < TimeSpan.FromMilliseconds(100)) return;
                _lastCommandReadUtc = now;
                // Reader and bridge are copied under the lock so that the status write, command
                // read and dispatch below run outside it and do not block property reads.
                reader = _commandReader;
                bridge = _commandBridge;
            }
            WriteStatus(now, reader);
            ControlDeckCommandReadResult command = reader.ReadOnce(now);
            // Only accepted commands are forwarded, and only if their id is in
            // RoutedIFlagsCommands or the George question lookup returns a value for it. Anything
            // else is dropped without a log line.
            if (command == null || !command.Accepted || command.Command == null || (!RoutedIFlagsCommands.Contains(command.Command.CommandId) && Contracts.GeorgeButtonCommands.Question(command.Command.CommandId) == null)) return;
            ModuleActionResult result = bridge.DispatchControlDeckCommand(command.Command.CommandId);
            if (result != null && result.Success) _context.Logger.Information("Control Deck-commando verwerkt: " + command.Command.CommandId + ".");
            else _context.Logger.Warning("Control Deck-commando veilig geweigerd: " + command.Command.CommandId + ".");
        }
        public DalroLia.V2.Contracts.ModuleHealth GetHealth() {
            if (!_running) return DalroLia.V2.Contracts.ModuleHealth.Stopped("Stream Deck staat uit.");
            return new DalroLia.V2.Contracts.ModuleHealth {
                State = DalroLia.V2.Contracts.ModuleHealthState.Healthy,
                Message = "Statuspreview, iFlags en George-vraagknoppen actief via HUB 2.0."
            };
        }
        /// <summary>
        /// Writes the offline status model's key=value lines, from the host's race status readers
        /// and the race signals, to PrisaTo.status. Keys without a value stay absent. A file held
        /// open by the reader is written on the next pass.
        /// </summary>
        private void WriteStatus(DateTime now, ControlDeckCommandFileReader reader) {
            // A failed or unavailable signal read leaves signals null, so only the core status
            // reaches the file.
            ControlDeckStatusModelResult signals;
            if (_raceSignalSource == null || !_raceSignalSource.TryRead(out signals)) signals = null;
            StringBuilder text = new StringBuilder();
            // Core status fields come first, then race signal fields, each written as key=value
            // and ended by '\n'. Both models' Fields are appended unchanged, so a key present in
            // both appears twice.
            foreach (ControlDeckStatusModelResult model in new[] { _coreMapper.Map(ReadCoreStatus(now)), signals })
                if (model != null) foreach (KeyValuePair<string, string> field in model.Fields) text.Append(field.Key).Append('=').Append(field.Value).Append('\n');
            // The status file goes into the same folder as the command file, which is created if
            // it does not exist.
            string folder = Path.GetDirectoryName(reader.CommandFilePath);
            try {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, StatusFileName), text.ToString());
            } catch (IOException) { }
        }
        /// <summary>
        /// Each reader is an optional context capability. Values it does not provide stay unset in
        /// the input, while CapturedUtc is always the pass time.
        /// </summary>
        private ControlDeckCoreStatusInput ReadCoreStatus(DateTime now) {
            ControlDeckCoreStatusInput input = new ControlDeckCoreStatusInput { CapturedUtc = now };
            double value;
            int lap, totalLaps;
            IModuleTelemetryReader telemetry = _context as IModuleTelemetryReader;
            if (telemetry != null && telemetry.TryReadFuelLitres(out value)) input.FuelLitres = value;
            if (telemetry != null && telemetry.TryReadFuelPerLap(out value)) input.FuelPerLapLitres = value;
            if (telemetry != null && telemetry.TryReadCurrentLap(out lap)) input.CurrentLap = lap;
            IModuleStrategyTelemetryReader strategy = _context as IModuleStrategyTelemetryReader;
            // Remaining laps are projected only when both the current lap and the total laps are
            // known, with NaN passed for the three other inputs.
            if (strategy != null && input.CurrentLap.HasValue && strategy.TryReadTotalLaps(out totalLaps)) input.RemainingRaceLaps = RaceFinishPolicy.ProjectRemainingLaps(totalLaps, input.CurrentLap.Value, double.NaN, double.NaN, double.NaN);
            IModuleLapTimeTelemetryReader laps = _context as IModuleLapTimeTelemetryReader;
            if (laps != null && laps.TryReadLastLapSeconds(out value)) input.LastLapSeconds = value;
            if (laps != null && laps.TryReadBestLapSeconds(out value)) input.BestLapSeconds = value;
            IModuleSessionTelemetryReader session = _context as IModuleSessionTelemetryReader;
            if (session != null && session.TryReadSessionTimeLeftSeconds(out value)) input.SessionTimeLeftSeconds = value;
            IModuleBrakeTelemetryReader brakeReader = _context as IModuleBrakeTelemetryReader;
            ModuleBrakeTelemetrySnapshot brakes;
            // Pit-lane state and all four brake temperatures come from one snapshot, so they are
            // either all set or all left unset.
            if (brakeReader != null && brakeReader.TryReadBrakeTelemetry(out brakes)) {
                input.InPitLane = brakes.InPitLane;
                input.BrakeFrontLeftC = brakes.BrakeFrontLeftC; input.BrakeFrontRightC = brakes.BrakeFrontRightC;
                input.BrakeRearLeftC = brakes.BrakeRearLeftC; input.BrakeRearRightC = brakes.BrakeRearRightC;
            }
            return input;
        }
        private void EnsureInitialized() {
            if (_context == null) throw new InvalidOperationException("Stream Deck is nog niet geïnitialiseerd.");
        }
        /// <summary>
        /// Runs under _sync from GetPropertyValue. Between refreshes the cached preview is reused.
        /// A failed read replaces it with null, so the status falls back to the waiting text.
        /// </summary>
        private void RefreshPreviewIfDue() {
            DateTime now = DateTime.UtcNow;
            if (_lastPreviewReadUtc != DateTime.MinValue && now - _lastPreviewReadUtc < TimeSpan.FromMilliseconds(100)) return;
            _lastPreviewReadUtc = now;
            ControlDeckStatusModelResult model;
            _preview = _raceSignalSource != null && _raceSignalSource.TryRead(out model) ? model : null;
        }
        private object PreviewBoolean(string field) {
            string value;
            // Only "1" and "0" map to true and false; a missing field or any other text yields
            // null.
            if (!_preview.Fields.TryGetValue(field, out value)) return null;
            if (value == "1") return true;
            if (value == "0") return false;
            return null;
        }
        private object PreviewText(string field) {
            string value;
            return _preview.Fields.TryGetValue(field, out value) ? value : (object)null;
        }
        /// <summary>
        /// Blank names are rejected before an ordinal, case-sensitive scan of the six names.
        /// </summary>
        private static bool ContainsProperty(string propertyName) {
            if (String.IsNullOrWhiteSpace(propertyName)) return false;
            foreach (string property in Properties) if (String.Equals(property, propertyName, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
