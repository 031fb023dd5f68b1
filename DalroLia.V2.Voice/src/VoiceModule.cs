/*
 * Each tick, DataUpdate reads the race-signal, engineer and rejoin snapshots from the context,
 * when it offers those readers, and passes them through gates that decide whether the Spotter or
 * the Chief speaks. QueueChief and QueueSpotter look up a clip in the assets, hand it to the one
 * scheduler, and record the last role and message only when the scheduler accepts it. Voice
 * commands from the listener and deck buttons go through Answer, which shares the planner and
 * scheduler with the automatic calls. Initialize must run before Start, because Start uses the
 * context and the loaded settings. Stop disposes the scheduler, and every Start builds a new one.
 * All mutable state is guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Voice
{
    /// <summary>
    /// The radio: the Spotter calls traffic from the race signals and the rejoin snapshot, the
    /// Chief (George) speaks from the engineer snapshot, and both go through one playback
    /// scheduler. George also answers the driver's voice commands and the control-deck buttons.
    /// </summary>
    public sealed class VoiceModule : IDalroLiaModule, IDalroLiaVoiceModule, IDalroLiaActionModule,
        IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaPropertySource
    {
        /// <summary>
        /// ExecuteAction checks this id before it looks the action up among the George button
        /// commands, so no button command may reuse it.
        /// </summary>
        private const string TestActionId = "voice-test";
        /// <summary>
        /// GetPropertyValue switches on these same strings, so a name added here also needs a case
        /// there, or it reads as null.
        /// </summary>
        private static readonly string[] Properties =
        {
            "DalroLia.Voice.LastRole", "DalroLia.Voice.LastMessage", "DalroLia.Voice.PlaybackCue",
            "DalroLia.Voice.PlaybackStatus", "DalroLia.Voice.PlaybackError", "DalroLia.Voice.QueueDepth",
            "DalroLia.Voice.ListenerState"
        };

        /// <summary>
        /// Start, Stop, DataUpdate, ExecuteAction, the setters and the snapshot and property reads
        /// all take this lock before they touch the scheduler or the settings.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Start calls this factory again on every start, so each new scheduler gets its own
        /// backend.
        /// </summary>
        private readonly Func<IVoiceAudioBackend> _backend;
        /// <summary>
        /// Every time read the module makes goes through this function, and the scheduler is given
        /// the same one.
        /// </summary>
        private readonly Func<DateTime> _clock;
        /// <summary>
        /// These gates keep their history between ticks, and Start resets each of them, so a
        /// restart begins without earlier debounces or timings.
        /// </summary>
        private readonly VoiceSpotterDebouncer _spotter = new VoiceSpotterDebouncer();
        private readonly VoicePitLaneGate _pitLane = new VoicePitLaneGate();
        private readonly VoiceChiefCueGate _chief = new VoiceChiefCueGate();
        private readonly VoiceAutomaticCueGate _automatic = new VoiceAutomaticCueGate();
        private readonly VoiceImpactCueGate _impact = new VoiceImpactCueGate();
        private readonly VoiceCommandResponsePlanner _planner = new VoiceCommandResponsePlanner();
        private readonly VoiceCommandContextGate _answers = new VoiceCommandContextGate();
        private IModuleContext _context;
        private VoiceSettings _settings = new VoiceSettings();
        private VoiceAssets _assets;
        private VoiceAudioScheduler _scheduler;
        private VoiceCommandClient _commands;
        /// <summary>
        /// This is replaced on every tick. The relevance check handed to the scheduler reads this
        /// field, not the snapshot of the tick that queued the cue, so it always sees the latest
        /// signals.
        /// </summary>
        private volatile ModuleRaceSignalTelemetrySnapshot _signals;
        private ModuleEngineerVoiceSnapshot _engineer;
        /// <summary>
        /// Holds the last rejoin level seen: empty, CARE, WAIT or CLEAR. Rejoin speaks only when
        /// this value changes.
        /// </summary>
        private string _rejoinLevel = string.Empty;
        /// <summary>
        /// QUIET sets this flag and only Start clears it, so optional coaching stays off for the
        /// rest of the run.
        /// </summary>
        private bool _quiet;
        private bool _running;
        /// <summary>
        /// The last message the scheduler accepted, with its time; Queued is the only code that
        /// writes these three fields.
        /// </summary>
        private string _lastRole = string.Empty;
        private string _lastMessage = string.Empty;
        private DateTime _lastMessageUtc = DateTime.MinValue;

        /// <summary>
        /// The default wiring plays WAV clips and uses the system UTC clock.
        /// </summary>
        public VoiceModule() : this(() => new WavAudioBackend(), () => DateTime.UtcNow) { }

        internal VoiceModule(Func<IVoiceAudioBackend> backend, Func<DateTime> clock)
        {
            _backend = backend;
            _clock = clock;
        }

        public ModuleManifest Manifest
        {
            get
            {
                return new ModuleManifest
                {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.voice",
                    DisplayName = "George & Spotter",
                    Version = "0.1.0",
                    MinimumHubVersion = "0.1.0",
                    EntryAssembly = "RC2.Voice.dll",
                    ReleaseChannel = "test",
                    PackageType = "module",
                };
            }
        }

        /// <summary>
        /// Race signals and impact telemetry count as fresh when stamped in UTC, not in the future
        /// and at most 2 s old.
        /// </summary>
        public static bool FreshRadioTimestamp(DateTime timestamp, DateTime now)
        {
            // For example, with now at 12:00:03.0, a stamp at 12:00:01.5 is 1.5 s old and fresh,
            // while one at 12:00:00.9 is 2.1 s old and stale. A stamp of Local or Unspecified kind
            // fails even with the same value, and MinValue means it was never stamped.
            return timestamp != DateTime.MinValue && timestamp.Kind == DateTimeKind.Utc && timestamp <= now
                && (now - timestamp).TotalSeconds <= 2.0;
        }

        public void Initialize(IModuleContext context)
        {
            _context = context;
            // Settings are loaded here, not in Start, so changes saved while the radio is stopped
            // survive a restart.
            _settings = VoiceSettings.Load(context.ConfigurationDirectory);
            _context.Logger.Information("Radiomodule geïnitialiseerd.");
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_running) return;
                // The assets are built once and kept across restarts; only the completeness
                // warning repeats.
                if (_assets == null) _assets = new VoiceAssets();
                if (!_assets.Complete) _context.Logger.Warning("Niet alle radioclips zijn aanwezig.");
                _spotter.Reset();
                _pitLane.Reset();
                _chief.Reset();
                _automatic.Reset();
                _impact.Reset();
                _planner.Reset();
                _answers.Reset();
                _rejoinLevel = string.Empty;
                _quiet = false;
                // A new scheduler is needed because Stop disposes the previous one.
                _scheduler = new VoiceAudioScheduler(_backend(), _clock);
                string moduleDirectory = Path.GetDirectoryName(typeof(VoiceModule).Assembly.Location);
                _commands = new VoiceCommandClient(moduleDirectory, _context.ConfigurationDirectory, _context.Logger);
                // A listener that fails to start leaves the radio running without voice commands;
                // its State shows up in the health text.
                if (!_commands.Start()) _context.Logger.Warning("Spraakcommando's niet actief: " + _commands.State + ".");
                _running = true;
                _context.Logger.Information("Radiomodule gestart.");
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (!_running) return;
                _running = false;
                _commands.Stop();
                // The disposed scheduler stays in the field, so reads of the last playback still
                // return its values; only QueueDepth and Speaking check _running first.
                _scheduler.Dispose();
                _context.Logger.Information("Radiomodule gestopt.");
            }
        }

        public ModuleHealth GetHealth()
        {
            // The stopped check comes first, because before the first Start _assets is still null.
            if (!_running) return ModuleHealth.Stopped("Radio staat uit.");
            if (!_assets.Complete)
                return new ModuleHealth { State = ModuleHealthState.Warning, Message = "Radio actief, maar niet alle radioclips zijn aanwezig." };
            return ModuleHealth.Healthy("Radio actief; spraakcommando's: " + _commands.State + ".");
        }

        /// <summary>One tick: spotter, rejoin, Chief and then a pending voice command.</summary>
        public void DataUpdate()
        {
            lock (_sync)
            {
                if (!_running) return;
                ModuleRaceSignalTelemetrySnapshot signals;
                var signalReader = _context as IModuleRaceSignalTelemetryReader;
                // A context that does not implement the reader, or has nothing to read, leaves
                // null. That turns the Spotter off and resets the Chief gates further on.
                _signals = signalReader != null && signalReader.TryReadRaceSignals(out signals) ? signals : null;
                ModuleEngineerVoiceSnapshot engineer;
                var engineerReader = _context as IModuleEngineerVoiceReader;
                _engineer = engineerReader != null && engineerReader.TryReadEngineerVoice(out engineer) ? engineer : null;
                // Read after the snapshots, whose stamps may not lie in the future.
                DateTime now = _clock();
                // The pit-lane decision is made once per tick and is used only by the Spotter.
                bool pitLane = _pitLane.Suppress(_signals, _engineer, now);
                Spotter(pitLane, now);
                Rejoin();
                Chief(now);
                VoiceCommandMessage command;
                // At most one voice command is taken per tick. Its result is only logged, because
                // no caller waits for it.
                if (_commands.TryRead(out command))
                    _context.Logger.Information("Spraakcommando " + command.Command + ": " + Answer(command.Command, false, now).Message);
            }
        }

        private void Spotter(bool pitLane, DateTime now)
        {
            ModuleRaceSignalTelemetrySnapshot signals = _signals;
            // Resetting while the Spotter is off, blind or in the pit lane keeps an old debounce
            // from firing the moment conditions return.
            if (!_settings.SpotterEnabled || signals == null || pitLane) { _spotter.Reset(); return; }
            // The race start runs the slowest debounce, so a full grid does not chatter.
            bool start = _engineer != null && _engineer.CurrentLap <= 1
                && (_engineer.SessionType ?? string.Empty).IndexOf("RACE", StringComparison.OrdinalIgnoreCase) >= 0;
            VoiceCue cue = _spotter.Observe(signals.SpotterLeftAvailable, signals.SpotterLeft,
                signals.SpotterRightAvailable, signals.SpotterRight, now, start ? "START" : _settings.SpotterSensitivity);
            if (cue == null || (_settings.RaceFocused && !VoiceRaceFocusPolicy.Allows(cue.CueId, "SPOTTER", false))) return;
            string id = cue.CueId;
            // A car call still plays only while that car is still there.
            Func<bool> current = id == "car_left" || id == "car_right" || id == "three_wide"
                ? () => VoiceRaceFocusPolicy.OccupiedCueIsCurrent(id, _signals, _clock()) : (Func<bool>)null;
            QueueSpotter(cue, current);
        }

        /// <summary>Speaks each new rejoin alert level; CLEAR only after a CARE or WAIT.</summary>
        private void Rejoin()
        {
            ModuleRejoinVoiceSnapshot rejoin = null;
            var reader = _context as IModuleRejoinVoiceReader;
            // The snapshot counts only when the read succeeded and it is running, visible and has
            // the spotter on; otherwise rejoin is forced to null below.
            bool shown = reader != null && reader.TryReadRejoinVoice(out rejoin) && rejoin.Running && rejoin.Visible && rejoin.SpotterEnabled;
            rejoin = shown ? rejoin : null;
            string level = rejoin == null ? string.Empty : rejoin.AlertLevel ?? string.Empty;
            // Only CARE, WAIT and CLEAR have a rejoin call; any other level counts as none.
            if (level != "CARE" && level != "WAIT" && level != "CLEAR") level = string.Empty;
            string previous = _rejoinLevel;
            // The same level on consecutive ticks is ignored, so each level speaks at most once
            // per change.
            if (level == previous) return;
            // The level is stored before the filters, so a level skipped here, for example while
            // the Spotter is off, is not spoken later while it lasts. For example, empty to CLEAR
            // stays silent, CARE to CLEAR says rejoin_clear, and WAIT to empty stays silent.
            _rejoinLevel = level;
            if (level.Length == 0 || !_settings.SpotterEnabled || (level == "CLEAR" && previous.Length == 0)) return;
            // rejoin is never null here, because any non-empty level came from a shown snapshot.
            var cue = new VoiceCue("rejoin_" + level.ToLowerInvariant(), rejoin.Message);
            if (_settings.RaceFocused && !VoiceRaceFocusPolicy.Allows(cue.CueId, "SPOTTER", false)) return;
            QueueSpotter(cue, null);
        }

        private void Chief(DateTime now)
        {
            ModuleEngineerVoiceSnapshot engineer = _engineer;
            // With no engineer data or George off, the impact and automatic gates are reset so
            // they start fresh when the Chief returns.
            if (engineer == null || !_settings.ChiefEnabled) { _impact.Reset(); _automatic.Reset(); return; }
            // The planner observes every tick, even when nothing is spoken, so later questions
            // have data to answer from.
            _planner.Observe(engineer, now);
            if (engineer.InPitLane) _scheduler.CancelPitEntryAdvice();
            VoiceCue crash = _impact.Observe(engineer.Impact, _settings, now);
            // The impact gate is told about the call only when the scheduler accepted it.
            if (crash != null && QueueChief(crash, false)) _impact.Queued(now);
            // The pause is read after a possible impact call, so a call queued this tick already
            // holds the normal Chief cues.
            bool pause = _impact.HoldsNormalChief(now);
            if (!_automatic.Allows(engineer, now)) return;
            ModuleRaceSignalTelemetrySnapshot signals = _signals;
            VoiceCue cue = _chief.Observe(engineer, Occupied(signals), _settings.RaceFocused, pause);
            // During an impact pause, only cues the impact gate allows get through.
            if (cue == null || (pause && !VoiceImpactCueGate.AllowedDuringPause(cue.CueId))) return;
            if (_settings.RaceFocused && !VoiceRaceFocusPolicy.Allows(cue.CueId, "CHIEF", false)) return;
            if (_quiet && VoiceQuietPolicy.IsOptional(cue.CueId)) return;
            QueueChief(cue, false);
        }

        /// <summary>
        /// Answers one question, from the listener or a George button (explicit). QUIET clears the
        /// optional coaching and automatic traffic calls and keeps coaching off until the next
        /// start; CANCEL stops the Chief.
        /// </summary>
        private ModuleActionResult Answer(string command, bool explicitButton, DateTime now)
        {
            // Commands are compared after trimming and upper-casing, so " quiet " counts as QUIET.
            string question = (command ?? string.Empty).Trim().ToUpperInvariant();
            // QUIET and CANCEL are checked before the ChiefEnabled test, so they still work with
            // George turned off.
            if (question == "QUIET")
            {
                _quiet = true;
                _scheduler.CancelPendingCoaching();
                _scheduler.CancelAutomaticTraffic();
                return ModuleActionResult.Succeeded("George houdt het kort.");
            }
            if (question == "CANCEL")
            {
                _scheduler.CancelChief();
                return ModuleActionResult.Succeeded("George-berichten geannuleerd.");
            }
            if (!_settings.ChiefEnabled) return ModuleActionResult.Failed("George staat uit.");
            VoiceAudioMessage active = _scheduler.IsSpeaking ? _scheduler.LastStarted : null;
            // The Spotter only counts as speaking when the scheduler is playing and the last
            // message it started has the SPOTTER role.
            bool spotterSpeaking = active != null && string.Equals(active.Role, "SPOTTER", StringComparison.OrdinalIgnoreCase);
            if (!_answers.CanAnswer(_engineer, Occupied(_signals), spotterSpeaking, now, explicitButton))
                return ModuleActionResult.Failed("George kan nu niet veilig antwoorden.");
            // When the planner has no answer, Unavailable may still supply a spoken refusal; if
            // both return null, the question fails.
            VoiceCue cue = _planner.Plan(question, _engineer, now) ?? _planner.Unavailable(question);
            if (cue == null || !QueueChief(cue, true)) return ModuleActionResult.Failed("George heeft geen betrouwbaar antwoord.");
            // The answer is marked only after the scheduler accepts it, so a rejected answer does
            // not count toward the gate's timing.
            _answers.MarkAnswered(now);
            return ModuleActionResult.Succeeded("George: " + cue.Message);
        }

        private static bool Occupied(ModuleRaceSignalTelemetrySnapshot signals)
        {
            // A side counts only when its signal is both available and set.
            return signals != null && ((signals.SpotterLeftAvailable && signals.SpotterLeft)
                || (signals.SpotterRightAvailable && signals.SpotterRight));
        }

        /// <summary>
        /// Returns false when there is no clip or the scheduler rejects the message; callers use
        /// this to decide whether to report success.
        /// </summary>
        private bool QueueChief(VoiceCue cue, bool requested)
        {
            byte[] audio = Audio(cue);
            if (audio == null) return false;
            string topic = VoiceRadioPolicy.Topic(cue.CueId);
            var message = new VoiceAudioMessage
            {
                CueId = cue.CueId,
                Role = "CHIEF",
                Text = cue.Message,
                Audio = audio,
                VolumePercent = _settings.ChiefVolumePercent,
                IsRequestedAnswer = requested,
                IsAutomaticTraffic = !requested && (topic == "traffic_ahead" || topic == "traffic_behind")
            };
            return Queued(_scheduler.EnqueueChief(message), message);
        }

        private void QueueSpotter(VoiceCue cue, Func<bool> stillRelevant)
        {
            byte[] audio = Audio(cue);
            if (audio == null) return;
            var message = new VoiceAudioMessage
            {
                CueId = cue.CueId,
                Role = "SPOTTER",
                Text = cue.Message,
                Audio = audio,
                VolumePercent = _settings.SpotterVolumePercent,
                StillRelevant = stillRelevant
            };
            // A rejected Spotter message is simply dropped and leaves the last-message fields
            // unchanged.
            Queued(_scheduler.EnqueueSpotter(message), message);
        }

        private byte[] Audio(VoiceCue cue)
        {
            // The clip depends on the chosen voices, so a voice change takes effect on the next
            // cue.
            byte[] audio = _assets.Get(cue, _settings.ChiefVoice, _settings.SpotterVoice);
            if (audio == null) _context.Logger.Warning("Geen radioclip voor " + cue.CueId + ".");
            return audio;
        }

        private bool Queued(bool queued, VoiceAudioMessage message)
        {
            if (!queued) return false;
            _lastRole = message.Role;
            _lastMessage = message.Text ?? string.Empty;
            _lastMessageUtc = _clock();
            _context.Logger.Information(message.Role + " " + message.CueId + ": " + _lastMessage);
            return true;
        }

        public ModuleVoiceSnapshot GetVoiceSnapshot()
        {
            lock (_sync)
            {
                // Speaking and QueueDepth check _running because the scheduler is null before the
                // first Start and disposed after Stop.
                return new ModuleVoiceSnapshot
                {
                    Running = _running,
                    ChiefEnabled = _settings.ChiefEnabled,
                    SpotterEnabled = _settings.SpotterEnabled,
                    RaceSignalsAvailable = _signals != null,
                    Speaking = _running && _scheduler.IsSpeaking,
                    QueueDepth = _running ? _scheduler.QueueDepth : 0,
                    ChiefVolumePercent = _settings.ChiefVolumePercent,
                    SpotterVolumePercent = _settings.SpotterVolumePercent,
                    ChiefVoice = _settings.ChiefVoice,
                    SpotterVoice = _settings.SpotterVoice,
                    LastRole = _lastRole,
                    LastMessage = _lastMessage,
                    LastMessageUtc = _lastMessageUtc
                };
            }
        }

        public IList<ModuleAction> GetActions()
        {
            var actions = new List<ModuleAction>
            {
                new ModuleAction { ActionId = TestActionId, Title = "Radiotest", Description = "George doet een korte radiocheck.", ButtonLabel = "Test", IsTestAction = true }
            };
            // Adds one action per George button command, titled with the question it asks.
            foreach (string id in GeorgeButtonCommands.All)
                actions.Add(new ModuleAction { ActionId = id, Title = "George: " + GeorgeButtonCommands.Question(id), Description = "Vraag of opdracht aan George.", ButtonLabel = "Vraag" });
            return actions;
        }

        public ModuleActionResult ExecuteAction(string actionId)
        {
            lock (_sync)
            {
                if (!_running) return ModuleActionResult.Failed("De radio staat uit.");
                // The radio test is queued as a requested answer and, unlike the button questions,
                // skips the answer gates.
                if (actionId == TestActionId)
                    return QueueChief(new VoiceCue("chief_test", "Radio check."), true)
                        ? ModuleActionResult.Succeeded("Radiotest staat in de wachtrij.")
                        : ModuleActionResult.Failed("Radiotest kon niet worden afgespeeld.");
                string question = GeorgeButtonCommands.Question(actionId);
                // An unknown id gets no question and fails here, before Answer runs.
                return question == null ? ModuleActionResult.Failed("Onbekende radio-opdracht.") : Answer(question, true, _clock());
            }
        }

        public IList<ModuleSetting> GetSettings()
        {
            return new List<ModuleSetting>
            {
                new ModuleSetting { SettingId = "chief-volume", Title = "Volume George", Description = "Volume van de Chief.", Minimum = 0, Maximum = 100, Step = 5, Value = _settings.ChiefVolumePercent, Suffix = "%" },
                new ModuleSetting { SettingId = "spotter-volume", Title = "Volume spotter", Description = "Volume van de spotter.", Minimum = 0, Maximum = 100, Step = 5, Value = _settings.SpotterVolumePercent, Suffix = "%" }
            };
        }

        public ModuleActionResult SetSetting(string settingId, double value)
        {
            // The range check runs before the lock, and NaN is rejected. Math.Round rounds halves
            // to even, so 47.5 becomes 48 and 42.5 becomes 42.
            if (double.IsNaN(value) || value < 0 || value > 100) return ModuleActionResult.Failed("Volume moet tussen 0 en 100 liggen.");
            lock (_sync)
            {
                if (settingId == "chief-volume") _settings.ChiefVolumePercent = (int)Math.Round(value);
                else if (settingId == "spotter-volume") _settings.SpotterVolumePercent = (int)Math.Round(value);
                else return ModuleActionResult.Failed("Onbekende instelling.");
                // The new value stays in memory even if saving fails, so it applies until the next
                // Initialize.
                return Save();
            }
        }

        public IList<ModuleChoiceSetting> GetChoiceSettings()
        {
            return new List<ModuleChoiceSetting>
            {
                Choice("chief-enabled", "George", "Chief-berichten aan of uit.", _settings.ChiefEnabled ? "true" : "false", "true", "Aan", "false", "Uit"),
                Choice("spotter-enabled", "Spotter", "Spotter-berichten aan of uit.", _settings.SpotterEnabled ? "true" : "false", "true", "Aan", "false", "Uit"),
                Choice("chief-voice", "Stem George", "Stem van de Chief.", _settings.ChiefVoice, "GEORGE", "George", "MAARTEN", "Maarten", "ARNAUD", "Arnaud"),
                Choice("spotter-voice", "Stem spotter", "Stem van de spotter.", _settings.SpotterVoice, "LEWIS", "Lewis", "FENNA", "Fenna", "COLETTE", "Colette", "DENA", "Dena"),
                Choice("spotter-sensitivity", "Spotter-reactie", "Hoe snel de spotter een auto naast je meldt.", _settings.SpotterSensitivity, "FAST", "Snel", "NORMAL", "Normaal", "CALM", "Rustig"),
                Choice("race-focus", "Racefocus", "Alleen berichten die in de race tellen.", _settings.RaceFocused ? "true" : "false", "true", "Aan", "false", "Uit")
            };
        }

        public ModuleActionResult SetChoiceSetting(string settingId, string value)
        {
            lock (_sync)
            {
                // The valid options are rebuilt from GetChoiceSettings, so the list shown to the
                // user and the validation come from one place.
                foreach (ModuleChoiceSetting setting in GetChoiceSettings())
                {
                    if (setting.SettingId != settingId) continue;
                    bool known = false;
                    // Values are compared exactly: "true" is accepted and "True" is rejected.
                    foreach (ModuleChoiceOption option in setting.Options) known |= option.Value == value;
                    if (!known) return ModuleActionResult.Failed("Onbekende keuze.");
                    if (settingId == "chief-enabled") _settings.ChiefEnabled = value == "true";
                    else if (settingId == "spotter-enabled") _settings.SpotterEnabled = value == "true";
                    else if (settingId == "chief-voice") _settings.ChiefVoice = value;
                    else if (settingId == "spotter-voice") _settings.SpotterVoice = value;
                    else if (settingId == "spotter-sensitivity") _settings.SpotterSensitivity = value;
                    else _settings.RaceFocused = value == "true";
                    // Turning George off also cancels his automatic messages already queued; the
                    // check on _running protects the scheduler before the first Start.
                    if (_running && settingId == "chief-enabled" && !_settings.ChiefEnabled) _scheduler.CancelAutomaticChief();
                    return Save();
                }
                return ModuleActionResult.Failed("Onbekende instelling.");
            }
        }

        private ModuleActionResult Save()
        {
            try
            {
                _settings.Save(_context.ConfigurationDirectory);
                return ModuleActionResult.Succeeded("Instelling opgeslagen.");
            }
            catch (Exception ex)
            {
                _context.Logger.Error("Radio-instellingen konden niet worden opgeslagen.", ex);
                return ModuleActionResult.Failed("Instelling kon niet worden opgeslagen.");
            }
        }

        private static ModuleChoiceSetting Choice(string id, string title, string description, string value, params string[] options)
        {
            var list = new List<ModuleChoiceOption>();
            // Options come in value and display-name pairs; a trailing unpaired value is ignored.
            for (int i = 0; i + 1 < options.Length; i += 2) list.Add(new ModuleChoiceOption { Value = options[i], DisplayName = options[i + 1] });
            return new ModuleChoiceSetting { SettingId = id, Title = title, Description = description, Value = value, Options = list };
        }

        public IList<string> PropertyNames { get { return Properties; } }

        public object GetPropertyValue(string propertyName)
        {
            lock (_sync)
            {
                switch (propertyName)
                {
                    case "DalroLia.Voice.LastRole": return _lastRole;
                    case "DalroLia.Voice.LastMessage": return _lastMessage;
                    // Before the first Start there is no scheduler, so these read as empty and
                    // IDLE.
                    case "DalroLia.Voice.PlaybackCue": return _scheduler == null ? string.Empty : _scheduler.LastPlaybackCue;
                    case "DalroLia.Voice.PlaybackStatus": return _scheduler == null ? "IDLE" : _scheduler.LastPlaybackStatus;
                    case "DalroLia.Voice.PlaybackError": return _scheduler == null ? string.Empty : _scheduler.LastPlaybackError;
                    case "DalroLia.Voice.QueueDepth": return _running ? _scheduler.QueueDepth : 0;
                    // Before the first Start there is no listener, so its state reads OFF.
                    case "DalroLia.Voice.ListenerState": return _commands == null ? "OFF" : _commands.State;
                    default: return null;
                }
            }
        }
    }
}
