/*
 * Starts a separate listener program, polls the two JSON files it writes, and turns them into
 * validated driver commands and spoken replies built from a telemetry snapshot. VoiceCommandClient
 * owns the child process: Start launches it, TryRead reads its heartbeat file and then its command
 * file, and Stop kills it. VoiceCommandContextGate decides whether the driver may be answered at
 * this moment, with an 8-second cooldown the caller sets through MarkAnswered.
 * VoiceCommandResponsePlanner maps a command to a VoiceCue and uses its own VoiceGapTrendTracker
 * to add a closing-gap remark. Its fallback method, Unavailable, reads the LastStatus that the
 * previous Plan call left.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Voice
{
    /// <summary>
    /// Shape of the command file. A message is accepted only when its Sequence is greater than the
    /// last accepted one and its timestamp is recent.
    /// </summary>
    public sealed class VoiceCommandMessage
    {
        public long Sequence { get; set; }
        public string Command { get; set; }
        public string Text { get; set; }
        public DateTime TimestampUtc { get; set; }
    }

    /// <summary>
    /// Every read goes through files shared with the child process: the listener writes
    /// _commandPath and _statePath, and this class only reads them. Start must succeed before
    /// TryRead can return anything.
    /// </summary>
    public sealed class VoiceCommandClient : System.IDisposable
    {
        /// <summary>
        /// Byte cap for command text. The heartbeat file in TryRead is held to a literal of the
        /// same size, 4096.
        /// </summary>
        private const int MaximumCommandBytes = 4096;
        /// <summary>
        /// Matching ignores case, so "pace" is accepted and later stored upper-cased. The planner
        /// normalises further, turning "STAY_OUT" into "STAYOUT".
        /// </summary>
        private static readonly HashSet<string> AllowedCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PACE", "STAY_OUT", "TYRES", "REJOIN", "SAVE_TARGET", "GAP_AHEAD", "GAP_BEHIND", "PIT_PLAN", "FUEL_STATUS", "QUIET", "CANCEL"
        };
        private readonly string _listenerPath;
        private readonly string _modelPath;
        private readonly string _commandPath;
        private readonly string _statePath;
        private readonly IModuleLogger _logger;
        private Process _process;
        /// <summary>
        /// Seeded with the start time's tick count, so a command is accepted only when its sequence
        /// is larger than DateTime.UtcNow.Ticks at the moment Start ran.
        /// </summary>
        private long _lastSequence;
        private DateTime _startedUtc;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Set in this class to OFF, PACK_MISSING, START_FAILED, STARTING, ERROR, STOPPED or
        /// NO_HEARTBEAT, or to whatever ParseListenerState returns.
        /// </summary>
        private string _state = "OFF";

        /// <summary>
        /// Only builds paths. Nothing is checked or created until Available or Start is used.
        /// </summary>
        public VoiceCommandClient(string moduleDirectory, string configurationDirectory, IModuleLogger logger)
        {
            string package = System.IO.Path.Combine(moduleDirectory, "VoiceCommands");
            _listenerPath = System.IO.Path.Combine(package, "DalroLia.Voice.Listener.exe");
            _modelPath = System.IO.Path.Combine(package, "model");
            _commandPath = System.IO.Path.Combine(configurationDirectory, "voice-command.json");
            _statePath = System.IO.Path.Combine(configurationDirectory, "voice-listener-state.json");
            _logger = logger;
        }

        /// <summary>
        /// Evaluated on each access, so installing the package later makes Start work without
        /// building a new client.
        /// </summary>
        public bool Available { get { return File.Exists(_listenerPath) && Directory.Exists(_modelPath); } }
        public string State { get { return _state; } }

        public bool Start()
        {
            // A live child counts as success, so repeated Start calls while it runs do not launch
            // a second listener.
            if (_process != null && !_process.HasExited) return true;
            if (!Available) { _state = "PACK_MISSING"; return false; }
            try
            {
                // An exited earlier process is disposed before its replacement is launched.
                if (_process != null) { _process.Dispose(); _process = null; }
                _startedUtc = DateTime.UtcNow;
                _lastSequence = _startedUtc.Ticks;
                // The listener writes its output and state files into this directory, so it must
                // exist before launch.
                Directory.CreateDirectory(Path.GetDirectoryName(_commandPath));
                // Paths are quoted and the host's process id is passed as --parent. With no shell
                // and no window, the listener runs invisibly.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = _listenerPath,
                    Arguments = "--model " + Quote(_modelPath) + " --output " + Quote(_commandPath) + " --state " + Quote(_statePath) + " --parent " + Process.GetCurrentProcess().Id,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(_listenerPath),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                _process = Process.Start(info);
                // Process.Start can return null without throwing; that case is reported as
                // START_FAILED.
                if (_process == null) { _state = "START_FAILED"; return false; }
                // STARTING lasts until a heartbeat in the state file reports READY or LISTENING.
                _state = "STARTING";
                return true;
            }
            catch (Exception error)
            {
                _state = "ERROR";
                if (_logger != null) _logger.Error("Lokale George-luisteraar kon niet starten.", error);
                return false;
            }
        }

        /// <summary>
        /// Poll step, meant to be called repeatedly. It reports liveness first, then heartbeat
        /// health, and only then reads a command. It returns true at most once per new sequence
        /// number.
        /// </summary>
        public bool TryRead(out VoiceCommandMessage command)
        {
            command = null;
            if (_process == null) return false;
            // The exited process stays in _process, so every later call keeps reporting STOPPED
            // until Start or Stop runs.
            if (_process != null && _process.HasExited) { _state = "STOPPED"; return false; }
            try
            {
                _state = "STARTING";
                // A missing or oversized state file leaves the state at STARTING.
                // ParseListenerState never returns STARTING itself.
                if (File.Exists(_statePath) && new FileInfo(_statePath).Length <= 4096)
                    _state = ParseListenerState(File.ReadAllText(_statePath, Encoding.UTF8), DateTime.UtcNow, _startedUtc);
                // The 30-second grace therefore applies only while no readable heartbeat file
                // exists. Example: started at 12:00:00 and still without a file at 12:00:31 gives
                // NO_HEARTBEAT.
                if (_state == "STARTING" && (DateTime.UtcNow - _startedUtc).TotalSeconds > 30) _state = "NO_HEARTBEAT";
                // STALE_STATE, INVALID_STATE, ERROR, STOPPED and NO_HEARTBEAT all block reading
                // commands.
                if (_state != "READY" && _state != "LISTENING") return false;
                if (!File.Exists(_commandPath)) return false;
                FileInfo info = new FileInfo(_commandPath);
                // An empty or oversized command file is ignored without being read.
                if (info.Length <= 0 || info.Length > MaximumCommandBytes) return false;
                string json = File.ReadAllText(_commandPath, Encoding.UTF8);
                VoiceCommandMessage parsed;
                // The command file is not deleted after reading. Passing _lastSequence makes a
                // re-read of the same content fail the sequence check.
                if (!TryParseCommand(json, DateTime.UtcNow, _lastSequence, out parsed)) return false;
                // Drops commands stamped before this Start, such as one left in the file by an
                // earlier run.
                if (parsed.TimestampUtc < _startedUtc) return false;
                // Advancing the sequence here is what makes each command deliver only once.
                _lastSequence = parsed.Sequence;
                command = parsed;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception error)
            {
                if (_logger != null) _logger.Error("George-stemcommando kon niet worden gelezen.", error);
                return false;
            }
        }
        /// <summary>
        /// Pure function with no instance state. It returns READY, LISTENING, ERROR, STOPPED,
        /// STALE_STATE or INVALID_STATE. The heartbeat must be no earlier than the start time, no
        /// more than 1 s in the future, and at most 5 s old. Example: start 12:00:00, now 12:00:10,
        /// heartbeat 12:00:04 is 6 s old, so STALE_STATE.
        /// </summary>
        public static string ParseListenerState(string json, DateTime now, DateTime started)
        {
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaximumCommandBytes) return "INVALID_STATE";

            try
            {
                ListenerHeartbeat heartbeat = new JavaScriptSerializer().Deserialize<ListenerHeartbeat>(json);
                // Local-kind times are converted to UTC; UTC and unspecified times are compared
                // unchanged.
                if (heartbeat != null && heartbeat.TimestampUtc.Kind == DateTimeKind.Local) heartbeat.TimestampUtc = heartbeat.TimestampUtc.ToUniversalTime();
                if (heartbeat == null || heartbeat.TimestampUtc < started || heartbeat.TimestampUtc > now.AddSeconds(1)
                    || (now - heartbeat.TimestampUtc).TotalSeconds > 5)
                    return "STALE_STATE";
                // Unlike command names, states are matched with exact case, so "ready" gives
                // INVALID_STATE.
                switch (heartbeat.State)
                {
                    case "READY":
                    case "LISTENING":
                    case "ERROR":
                    case "STOPPED":
                        return heartbeat.State;
                    default:
                        return "INVALID_STATE";
                }
            }
            catch
            {
                return "INVALID_STATE";
            }
        }

        public sealed class ListenerHeartbeat
        {
            public string State { get; set; }
            public DateTime TimestampUtc { get; set; }
        }

        /// <summary>
        /// Static and side-effect free. It checks size, then sequence and allow-list, then a time
        /// window from 15 s before now to 5 s after. On success it returns a normalised copy.
        /// Example: now 12:00:20 and a timestamp of 12:00:04 is 16 s old, so it is rejected.
        /// </summary>
        public static bool TryParseCommand(string json, DateTime nowUtc, long lastSequence, out VoiceCommandMessage command)
        {
            command = null;
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaximumCommandBytes) return false;
            try
            {
                VoiceCommandMessage parsed = new JavaScriptSerializer().Deserialize<VoiceCommandMessage>(json);
                if (parsed == null || parsed.Sequence <= lastSequence || !AllowedCommands.Contains(parsed.Command ?? string.Empty)) return false;
                // An unspecified-kind timestamp is taken as already UTC; only a Local one is
                // shifted.
                DateTime timestamp = parsed.TimestampUtc.Kind == DateTimeKind.Local ? parsed.TimestampUtc.ToUniversalTime() : DateTime.SpecifyKind(parsed.TimestampUtc, DateTimeKind.Utc);
                if (timestamp < nowUtc.AddSeconds(-15) || timestamp > nowUtc.AddSeconds(5)) return false;
                // Stored upper-cased so callers see one spelling whatever case the listener used.
                parsed.Command = parsed.Command.Trim().ToUpperInvariant();
                // A null text becomes empty; longer text is trimmed and cut to 160 characters.
                parsed.Text = Limit(parsed.Text, 160);
                parsed.TimestampUtc = timestamp;
                command = parsed;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// _process is cleared first, so TryRead returns false at once even if killing fails. Kill
        /// errors, such as the child exiting at the same moment, are swallowed. Disposal and the
        /// OFF state always follow.
        /// </summary>
        public void Stop()
        {
            Process process = _process;
            _process = null;
            if (process != null)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        // Waits at most 1.5 s so that Stop, and therefore Dispose, cannot hang on
                        // a stuck child.
                        process.WaitForExit(1500);
                    }
                }
                catch { }
                process.Dispose();
            }
            _state = "OFF";
        }

        public void Dispose() { Stop(); }
        /// <summary>
        /// Embedded quotes are removed before wrapping, so a path cannot split into extra
        /// command-line arguments.
        /// </summary>
        private static string Quote(string value) { return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\""; }
        /// <summary>
        /// Null becomes empty. Text is trimmed before the cut, so leading spaces do not use up the
        /// limit.
        /// </summary>
        private static string Limit(string value, int maximum) { string text = (value ?? string.Empty).Trim(); return text.Length <= maximum ? text : text.Substring(0, maximum); }
    }

    /// <summary>Prevents pit-traffic and control-tower alerts from cutting across a reply.</summary>
    public sealed class VoiceCommandContextGate
    {
        /// <summary>
        /// DateTime.MinValue means no answer since construction or Reset, which disables the
        /// cooldown.
        /// </summary>
        private DateTime _lastAnswer = DateTime.MinValue;
        public void Reset() { _lastAnswer = DateTime.MinValue; }
        public void MarkAnswered(DateTime now) { _lastAnswer = now; }
        /// <summary>
        /// Returns false for a null snapshot or busy traffic or radio output. In the pit lane only
        /// an explicit button press passes. Active flags, the safety car and severe tyre states
        /// also block, as does an answer within the last 8 s.
        /// </summary>
        public bool CanAnswer(ModuleEngineerVoiceSnapshot value, bool trafficBusy, bool radioBusy, DateTime now, bool explicitButton = false)
        {
            if (value == null || trafficBusy || radioBusy) return false;
            bool pitButton = explicitButton && value.InPitLane;
            if (value.InPitLane && !pitButton) return false;
            // Before the first counted lap, a reply needs 60 km/h or more, with NaN or infinite
            // speed counting as too slow. Example: lap 0 at 45 km/h is refused, lap 0 at 80 km/h
            // passes.
            if (!pitButton && value.CurrentLap <= 0 && (double.IsNaN(value.SpeedKmh) || double.IsInfinity(value.SpeedKmh) || value.SpeedKmh < 60)) return false;
            // A flag is honoured only when its matching Available field is true, so an unsupported
            // flag never blocks.
            if ((value.RedFlagAvailable && value.RedFlag) || (value.BlackFlagAvailable && value.BlackFlag)
                || (value.YellowFlagAvailable && value.YellowFlag)
                || (value.SafetyCarAvailable && value.SafetyCarActive)) return false;
            string tyre = (value.TyreState ?? string.Empty).ToUpperInvariant();
            // Compared upper-cased, so "flat" blocks as well.
            if (tyre == "DETACHED" || tyre == "FLAT" || tyre == "CRITICALWEAR") return false;
            // Cooldown example: MarkAnswered at 10:00:00, then a check at 10:00:05 is refused, and
            // one at 10:00:08 passes.
            if (!_lastAnswer.Equals(DateTime.MinValue) && (now - _lastAnswer).TotalSeconds < 8) return false;
            return true;
        }
    }

    /// <summary>Creates low-latency spoken answers from the shared modules' telemetry snapshot.</summary>
    public sealed class VoiceCommandResponsePlanner
    {
        /// <summary>
        /// Rotation counters for requested banter; each call moves to the next clip in its list.
        /// </summary>
        private int _jokeChoice;
        private int _openMicChoice;
        private int _passChoice;
        private readonly VoiceGapTrendTracker _trends = new VoiceGapTrendTracker();
        /// <summary>
        /// NO_FRESH_DATA, NO_FRESH_STRATEGY, NO_RELIABLE_ANSWER or ANSWER_READY after each Plan
        /// call.
        /// </summary>
        public string LastStatus { get; private set; }

        public void Reset() { _trends.Reset(); }
        /// <summary>
        /// Lets the caller feed snapshots between questions so a closing trend can build before the
        /// driver asks.
        /// </summary>
        public void Observe(ModuleEngineerVoiceSnapshot value, DateTime now) { _trends.Observe(value, now); }

        public VoiceCue Plan(string command, ModuleEngineerVoiceSnapshot value)
        {
            return Plan(command, value, DateTime.UtcNow);
        }

        /// <summary>
        /// Both the source and the snapshot timestamps must be at most 2 s old and at most 1 s in
        /// the future. Fuel and pit questions also need a fresh strategy. Banter commands are
        /// handled before telemetry answers, and gap answers may get a closing remark.
        /// </summary>
        public VoiceCue Plan(string command, ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            LastStatus = "NO_RELIABLE_ANSWER";
            if (value == null || value.TimestampUtc == DateTime.MinValue || value.SourceTimestampUtc == DateTime.MinValue
                || value.SourceTimestampUtc > now.AddSeconds(1) || (now - value.SourceTimestampUtc).TotalSeconds > 2
                || value.TimestampUtc > now.AddSeconds(1) || (now - value.TimestampUtc).TotalSeconds > 2)
            {
                LastStatus = "NO_FRESH_DATA";
                // Stale data breaks the trend's time series, so its history is dropped.
                _trends.Reset();
                return null;
            }
            // Observing again here is harmless for repeated snapshots: the tracker skips samples
            // closer than 2 s apart.
            _trends.Observe(value, now);
            string normal = Normal(command);
            if ((normal == "FUELSTATUS" || normal == "STAYOUT" || normal == "PITPLAN") && !FreshStrategy(value, now))
            {
                LastStatus = "NO_FRESH_STRATEGY";
                return null;
            }
            // RequestedFun handles JOKE, OPENMIC and NICEPASS; any other command goes to the
            // telemetry answers.
            VoiceCue fun = RequestedFun(normal), answer = fun ?? Answer(normal, value);
            bool ahead = Normal(command) == "GAPAHEAD";
            // Only cues that carry audio ids are extended, and Gap always supplies them. The
            // rebuilt cue keeps the original CueId and appends an attack or defend clip.
            if (answer != null && answer.AudioCueIds != null && (ahead || Normal(command) == "GAPBEHIND") && _trends.IsClosing(ahead, value, now))
            {
                List<string> cues = new List<string>(answer.AudioCueIds);
                cues.Add(ahead ? "chief_gap_attack" : "chief_gap_defend");
                answer = new VoiceCue(answer.CueId, answer.Message + (ahead
                    ? " You're closing on the car ahead. Keep the pressure on; they look busy."
                    : " The car behind is closing. Keep the exits tidy and make them work for it."), cues.ToArray());
            }
            // A null answer leaves NO_RELIABLE_ANSWER, which Unavailable turns into a
            // question-specific fallback.
            if (answer != null) LastStatus = "ANSWER_READY";
            return answer;
        }

        /// <summary>
        /// Expects an already normalised command. It returns null whenever the needed values are
        /// not Valid, leaving the spoken fallback to Unavailable.
        /// </summary>
        private static VoiceCue Answer(string command, ModuleEngineerVoiceSnapshot value)
        {
            switch (command)
            {
                case "PACE":
                    if (!Valid(value.LastLapSeconds)) return null;
                    // Exact equality with the best lap adds the personal-best remark after the
                    // time.
                    if (value.LastLapSeconds == value.BestLapSeconds)
                        return LapTime(value.LastLapSeconds, Cue("chief_lap_best", "Personal best. Very tidy. Annoyingly competent, in fact."));
                    if (Valid(value.BestLapSeconds) && value.LastLapSeconds > value.BestLapSeconds + 1.5)
                        return LapTime(value.LastLapSeconds);
                    return LapTime(value.LastLapSeconds);
                case "TYRES":
                    return Tyres(value);
                case "GAPAHEAD":
                    // No gap is given when opponent data is missing, the car is not on track, it
                    // is pitting, or the gap is not a positive finite number.
                    if (!value.ClassOpponentDataAvailable || !value.ClassOpponentAheadOnTrack || value.OpponentAheadPitting
                        || !Valid(value.GapAheadSeconds)) return null;
                    return Gap(value.GapAheadSeconds, "ahead");
                case "GAPBEHIND":
                    if (!value.ClassOpponentDataAvailable || !value.ClassOpponentBehindOnTrack || value.OpponentBehindPitting
                        || !Valid(value.GapBehindSeconds)) return null;
                    return Gap(value.GapBehindSeconds, "behind");
                case "FUELSTATUS":
                case "STAYOUT":
                    // Value.Strategy is non-null here because Plan has already passed
                    // FreshStrategy for these commands. Both fuel and energy must cover the
                    // remaining race laps plus 0.75. Example: 10 race laps with fuel 10.8 and
                    // energy 10.9 is on target, but fuel 10.7 is not.
                    if (Normal(value.Strategy.State) == "FINISHWITHOUTSTOP" && Valid(value.FuelLitres)
                        && Valid(value.Strategy.RaceLapsRemaining) && Valid(value.Strategy.FuelLapsRemaining)
                        && Valid(value.Strategy.EnergyLapsRemaining)
                        && value.Strategy.FuelLapsRemaining >= value.Strategy.RaceLapsRemaining + 0.75
                        && value.Strategy.EnergyLapsRemaining >= value.Strategy.RaceLapsRemaining + 0.75)
                        return Cue("chief_fuel_good", "Fuel usage is on target. Carry on; the calculator can relax for a moment.");
                    // Otherwise a fuel question reports the smaller of the fuel and energy ranges,
                    // whichever runs out first.
                    if (command == "FUELSTATUS" && Valid(value.FuelLitres)
                        && Valid(value.Strategy.FuelLapsRemaining) && Valid(value.Strategy.EnergyLapsRemaining))
                        return Range(Math.Min(value.Strategy.FuelLapsRemaining, value.Strategy.EnergyLapsRemaining));
                    // A stay-out question, or a fuel question lacking range data, falls through to
                    // box advice. A stop is confirmed only when the fuel lock reads APPLIED.
                    if (Normal(value.Strategy.State) == "BOXTHISLAP")
                        return Normal(value.Strategy.FuelLockState) == "APPLIED"
                            ? Cue("chief_box_request", "Box this lap. Fuel is set. Try not to reorganise the pit wall.")
                            : BoxUnconfirmed();
                    return null;
                case "PITPLAN":
                    // Checked in priority order: window open, confirmed box, unconfirmed box, then
                    // finish without a stop under the same 0.75-lap margin.
                    if (Normal(value.Strategy.State) == "WINDOWOPEN")
                        return Cue("chief_window_open", "Pit window is open. No rush. For once, timing is on our side.");
                    if (Normal(value.Strategy.State) == "BOXTHISLAP" && Normal(value.Strategy.FuelLockState) == "APPLIED")
                        return Cue("chief_box_request", "Box this lap. Fuel is set. Try not to reorganise the pit wall.");
                    if (Normal(value.Strategy.State) == "BOXTHISLAP")
                        return BoxUnconfirmed();
                    if (Normal(value.Strategy.State) == "FINISHWITHOUTSTOP" && Valid(value.Strategy.RaceLapsRemaining) && Valid(value.Strategy.FuelLapsRemaining)
                        && Valid(value.Strategy.EnergyLapsRemaining)
                        && value.Strategy.FuelLapsRemaining >= value.Strategy.RaceLapsRemaining + 0.75
                        && value.Strategy.EnergyLapsRemaining >= value.Strategy.RaceLapsRemaining + 0.75)
                        return Cue("chief_answer_no_stop", "The current strategy expects no further stop. Keep watching fuel and energy consumption.");
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Each request advances its counter, so clips play in turn and wrap around. Example: the
        /// fourth JOKE uses index 3 % 3 = 0, the first clip again.
        /// </summary>
        private VoiceCue RequestedFun(string question)
        {
            if (question == "JOKE")
            {
                string[] ids = { "chief_banter_sweepstake", "chief_banter_speech", "chief_banter_race_control" };
                string id = ids[_jokeChoice++ % ids.Length];
                return new VoiceCue(id, "Driver-requested joke.");
            }
            if (question == "OPENMIC")
            {
                string[] ids = { "chief_open_mic_coffee", "chief_open_mic_pen", "chief_open_mic_count", "chief_banter_radio_open" };
                string id = ids[_openMicChoice++ % ids.Length];
                return new VoiceCue(id, "Driver-requested open mic moment.");
            }
            if (question == "NICEPASS")
            {
                string id = _passChoice++ % 2 == 0 ? "chief_overtake" : "chief_overtake_alt";
                // The CueId stays fixed while the audio alternates between two overtake clips on
                // each request.
                return new VoiceCue("chief_banter_requested_pass", "Driver-requested overtake reaction; not a telemetry-confirmed pass.", new[] { id });
            }
            return null;
        }

        /// <summary>
        /// The strategy must be at most 2 s old, no more than 1 s in the future, computed for the
        /// same lap, and for the same session type after normalisation.
        /// </summary>
        private static bool FreshStrategy(ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            ModuleEngineerStrategySnapshot strategy = value.Strategy;
            return strategy != null && strategy.CalculatedUtc != DateTime.MinValue && strategy.CalculatedUtc <= now.AddSeconds(1)
                && (now - strategy.CalculatedUtc).TotalSeconds <= 2 && strategy.CurrentLap == value.CurrentLap
                && !string.IsNullOrWhiteSpace(strategy.SessionType) && Normal(strategy.SessionType) == Normal(value.SessionType);
        }

        /// <summary>
        /// Only gaps from 0.1 to 59.9 s are spoken. Example: 2.35 rounds to 24 tenths, giving text
        /// "2.4 seconds" and cues second_02 and digit_4.
        /// </summary>
        private static VoiceCue Gap(double seconds, string side)
        {
            if (seconds < 0.1 || seconds > 59.9) return null;
            int tenths = (int)Math.Round(seconds * 10, MidpointRounding.AwayFromZero);
            string intro = "chief_gap_" + side + "_intro", exact = "chief_gap_" + side + "_exact";
            return new VoiceCue(exact, "Gap " + side + ", " + (tenths / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " seconds.",
                new[] { intro, "chief_lap_second_" + (tenths / 10).ToString("00"), "chief_lap_digit_" + (tenths % 10), "chief_gap_seconds" });
        }

        /// <summary>
        /// Maps the normalised tyre state to a fixed cue; an unknown state returns null so the
        /// fallback is used.
        /// </summary>
        private static VoiceCue Tyres(ModuleEngineerVoiceSnapshot value)
        {
            switch (Normal(value.TyreState))
            {
                case "READY": return Cue("chief_answer_tyres_ready", "Tyre temperatures are inside the learned working window. Keep the inputs smooth.");
                case "COLD": return Cue("chief_answer_tyres_cold", "Tyres are below their learned working temperature. Build the grip gently.");
                case "LEARNING": return Cue("chief_answer_tyres_learning", "I'm still learning the tyre working window. No firm tyre assessment yet.");
                case "DETACHED": return Cue("chief_tyre_detached", "Wheel detached. Slow down safely and stop the car. We are officially missing a component.");
                case "FLAT": return Cue("chief_tyre_flat", "Puncture. Reduce speed, avoid heavy steering inputs, and return to the pits.");
                case "POSSIBLELEAK": return Cue("chief_tyre_leak", "Possible pressure loss. Avoid kerbs and monitor the car; the tyre may be leaking.");
                case "CRITICALWEAR": return Cue("chief_tyre_critical_wear", "Tyre wear is critical. Box as soon as strategy allows; grip has submitted its resignation.");
                case "IMBALANCE": return Cue("chief_tyre_imbalance", "Tyre pressures are uneven. Keep the inputs smooth and watch the affected corner.");
                case "WORN": return Cue("chief_tyre_worn", "Tyres are worn. Protect the exits and stop asking them questions they can no longer answer.");
                case "HOT": return Cue("chief_tyres_hot", "Tyres are getting hot. Easy on the slides. We're racing, not auditioning.");
                default: return null;
            }
        }

        /// <summary>
        /// Call after Plan has returned null, because it relies on that call's LastStatus. Missing
        /// live data takes priority over question-specific reasons.
        /// </summary>
        public VoiceCue Unavailable(string question)
        {
            if (LastStatus == "NO_FRESH_DATA")
                return Cue("chief_answer_no_live", "I'm not receiving fresh race data. Check the LMU connection in the HUB.");
            switch (Normal(question))
            {
                case "FUELSTATUS":
                case "STAYOUT":
                case "PITPLAN":
                    return Cue("chief_answer_strategy_learning", "The fuel and energy strategy is not ready yet. I need more valid running data before giving you a pit recommendation.");
                case "PACE":
                    return Cue("chief_answer_no_lap", "I don't have a completed lap time yet. Ask me again after a timed lap.");
                case "GAPAHEAD":
                case "GAPBEHIND":
                    return Cue("chief_answer_no_gap", "I don't have a reliable gap to that car right now. It may be in the pits, or the timing data is unavailable.");
                case "TYRES":
                    return Cue("chief_answer_no_tyres", "I don't have a reliable tyre reading yet. Check the tyre display while the data builds up.");
                default:
                    return null;
            }
        }

        private static VoiceCue BoxUnconfirmed()
        {
            return Cue("chief_answer_box_unconfirmed", "The strategy calls for a stop this lap, but the pit energy setting is not confirmed. Check the MFD before entering.");
        }

        /// <summary>
        /// Floors instead of rounding, so the spoken range never exceeds the estimate. Example:
        /// 3.97 laps gives 39 tenths, spoken as 3.9.
        /// </summary>
        private static VoiceCue Range(double laps)
        {
            if (laps < 0.1 || laps > 59.9) return null;
            int tenths = (int)Math.Floor(laps * 10);
            return new VoiceCue("chief_answer_range", "Estimated range " + (tenths / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " laps; not a finish guarantee.",
                new[] { "chief_answer_range_intro", "chief_lap_second_" + (tenths / 10).ToString("00"), "chief_lap_digit_" + (tenths % 10), "chief_answer_range_end" });
        }

        /// <summary>
        /// Works in whole milliseconds. Example: 83.4567 s becomes 83457 ms, giving cues minute_1,
        /// second_23 and digits 4, 5, 7, and text "1:23.457". The upper bound keeps the rounded
        /// total below 600000 ms, so the minute is at most 9. Times under a minute get no minute
        /// cue.
        /// </summary>
        private static VoiceCue LapTime(double seconds, VoiceCue feedback = null)
        {
            if (seconds < 1 || seconds >= 599.9995) return null;
            int total = (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
            List<string> cues = new List<string> { "chief_lap_time_intro" };
            if (total >= 60000) cues.Add("chief_lap_minute_" + (total / 60000));
            cues.Add("chief_lap_second_" + ((total / 1000) % 60).ToString("00"));
            foreach (char digit in (total % 1000).ToString("000")) cues.Add("chief_lap_digit_" + digit);
            string text = "Lap time " + (total / 60000) + ":" + ((total / 1000) % 60).ToString("00") + "." + (total % 1000).ToString("000") + ".";
            if (feedback != null) { cues.Add(feedback.CueId); text += " " + feedback.Message; }
            // With feedback, the feedback's CueId identifies the whole cue and its audio follows
            // the time digits.
            return new VoiceCue(feedback == null ? "chief_answer_lap_time" : feedback.CueId, text, cues.ToArray());
        }

        private static VoiceCue Cue(string id, string text) { return new VoiceCue(id, text); }
        /// <summary>
        /// Zero and negative values count as missing, just like NaN and infinity.
        /// </summary>
        private static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0; }
        /// <summary>
        /// Null-safe. It removes spaces, underscores and hyphens, so "stay_out", "Stay Out" and
        /// "STAYOUT" all compare equal.
        /// </summary>
        private static string Normal(string value) { return (value ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty); }
    }

    /// <summary>Bounded closing-trend estimate for different opponents, pit exits and safety cars.</summary>
    public sealed class VoiceGapTrendTracker
    {
        /// <summary>
        /// Rolling gap history for one side, tied to a single opponent id and holding at most 16
        /// samples.
        /// </summary>
        private sealed class History
        {
            private sealed class Sample { public DateTime Time; public double Gap; }
            private readonly List<Sample> _samples = new List<Sample>(16);
            private string _id;
            public void Reset() { _id = null; _samples.Clear(); }
            public void Observe(string id, bool onTrack, double gap, DateTime time)
            {
                // An off-track, unnamed, non-finite or out-of-range sample clears the history
                // instead of being stored.
                if (!onTrack || string.IsNullOrWhiteSpace(id) || !Finite(gap) || gap < 0.1 || gap > 59.9) { Reset(); return; }
                // A different opponent id starts a new history.
                if (id != _id) { Reset(); _id = id; }
                if (_samples.Count > 0)
                {
                    Sample last = _samples[_samples.Count - 1];
                    // A jump of more than 3 s restarts the history from this sample, as after a
                    // pit stop or position swap. Otherwise samples less than 2 s after the last
                    // stored one are skipped.
                    if (Math.Abs(gap - last.Gap) > 3) { Reset(); _id = id; }
                    else if ((time - last.Time).TotalSeconds < 2) return;
                }
                _samples.Add(new Sample { Time = time, Gap = gap });
                // Keeps the 16 most recent samples, roughly 30 s at the minimum 2-second spacing.
                if (_samples.Count > 16) _samples.RemoveAt(0);
            }
            /// <summary>
            /// Closing needs at least 11 samples spanning 20 s or more, a total gain of 0.8 s or
            /// more, and at least 75% of steps shrinking by 0.02 or more. The newest gap must also
            /// be more than 0.04 below the sample two steps earlier. Example: with 11 samples there
            /// are 10 steps, so Math.Ceiling(7.5) = 8 must be closing.
            /// </summary>
            public bool IsClosing(string id)
            {
                if (id != _id || _samples.Count < 11) return false;
                Sample first = _samples[0], last = _samples[_samples.Count - 1];
                if ((last.Time - first.Time).TotalSeconds < 20 || first.Gap - last.Gap < 0.8) return false;
                int closing = 0;
                for (int i = 1; i < _samples.Count; i++) if (_samples[i - 1].Gap - _samples[i].Gap >= 0.02) closing++;
                return closing >= Math.Ceiling((_samples.Count - 1) * 0.75)
                    && last.Gap < _samples[_samples.Count - 3].Gap - 0.04;
            }
        }

        private readonly History _ahead = new History();
        private readonly History _behind = new History();
        /// <summary>
        /// These continuity keys decide when both histories must be thrown away.
        /// </summary>
        private DateTime _lastSource = DateTime.MinValue;
        private int _lap = -1;
        private string _session;
        private double _timeLeft = double.NaN;
        public void Reset() { _ahead.Reset(); _behind.Reset(); _lastSource = DateTime.MinValue; _lap = -1; _session = null; _timeLeft = double.NaN; }
        /// <summary>
        /// Rejecting a snapshot resets everything. That happens when it is stale or future-dated,
        /// in the pit lane, before lap 1, without opponent data, or under a yellow, red or safety
        /// car.
        /// </summary>
        public void Observe(ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            if (value == null || value.SourceTimestampUtc == DateTime.MinValue || (now - value.SourceTimestampUtc).TotalSeconds > 2
                || value.SourceTimestampUtc > now.AddSeconds(1) || value.InPitLane || value.CurrentLap <= 0
                || !value.ClassOpponentDataAvailable || (value.YellowFlagAvailable && value.YellowFlag)
                || (value.RedFlagAvailable && value.RedFlag) || (value.SafetyCarAvailable && value.SafetyCarActive))
            { Reset(); return; }
            string session = (value.SessionType ?? string.Empty).Trim().ToUpperInvariant();
            DateTime source = value.SourceTimestampUtc;
            // Also resets when source time goes backwards or jumps more than 5 s, the lap number
            // drops, the session type changes, or time left grows by more than 10 s.
            if (_lastSource != DateTime.MinValue && (source < _lastSource || (source - _lastSource).TotalSeconds > 5 || value.CurrentLap < _lap
                || session != _session || (Finite(_timeLeft) && Finite(value.SessionTimeLeftSeconds) && value.SessionTimeLeftSeconds > _timeLeft + 10)))
                Reset();
            _lastSource = source; _session = session; _lap = value.CurrentLap; _timeLeft = value.SessionTimeLeftSeconds;
            // A pitting or off-track opponent counts as not on track, which clears that side's
            // history.
            _ahead.Observe(value.ClassOpponentAheadId, value.ClassOpponentAheadOnTrack && !value.OpponentAheadPitting, value.GapAheadSeconds, source);
            _behind.Observe(value.ClassOpponentBehindId, value.ClassOpponentBehindOnTrack && !value.OpponentBehindPitting, value.GapBehindSeconds, source);
        }
        /// <summary>
        /// Reports no trend unless the tracker was fed within the last 2 s. The asked-about
        /// opponent must also be the one the history was built for.
        /// </summary>
        public bool IsClosing(bool ahead, ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            if (value == null || (now - _lastSource).TotalSeconds > 2 || _lastSource > now.AddSeconds(1)) return false;
            return (ahead ? _ahead : _behind).IsClosing(ahead ? value.ClassOpponentAheadId : value.ClassOpponentBehindId);
        }
        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
    }
}
