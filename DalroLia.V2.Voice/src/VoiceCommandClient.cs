/*
 * Runs a local speech-listener executable as a child process and reads its output through two
 * small JSON files: a heartbeat state file and a command file. VoiceCommandClient launches the
 * listener. On each TryRead it re-derives the listener state from the heartbeat, and only while
 * that state is READY or LISTENING does it accept a command that is newer than the last one
 * accepted and is on a fixed allow-list. VoiceCommandContextGate decides from a telemetry snapshot
 * whether answering is appropriate at all, and spaces answers at least 8 seconds apart.
 * VoiceCommandResponsePlanner turns a command and a fresh snapshot into a VoiceCue, or null, and
 * records the reason in LastStatus so that Unavailable can choose a fallback line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Voice
{
    /// <summary>
    /// Shape of the command file as read by JavaScriptSerializer, so the property names must match
    /// the JSON keys.
    /// </summary>
    public sealed class VoiceCommandMessage
    {
        /// <summary>
        /// Accepted only when strictly greater than the last accepted sequence, which starts at the
        /// tick count of the start time.
        /// </summary>
        public long Sequence { get; set; }
        public string Command { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// TryParseCommand rewrites this with UTC kind after checking it against the acceptance
        /// window.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
    }

    public sealed class VoiceCommandClient : IDisposable
    {
        /// <summary>
        /// Shared cap for both file sizes and for the UTF-8 byte count of any text passed to the
        /// static parsers.
        /// </summary>
        private const int MaximumCommandBytes = 4096;
        /// <summary>
        /// Matched case-insensitively against the raw Command value; anything not listed here makes
        /// TryParseCommand reject the whole message.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> AllowedCommands = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PACE","STAY_OUT","TYRES","REJOIN","SAVE_TARGET","GAP_AHEAD","GAP_BEHIND","PIT_PLAN","FUEL_STATUS","QUIET","CANCEL"
        };
        private readonly string _listenerPath;
        private readonly string _modelPath;
        private readonly string _commandPath;
        private readonly string _statePath;
        private readonly IModuleLogger _logger;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Null before the first Start and after Stop; an exited process is kept here until Start
        /// or Stop disposes it.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Highest sequence accepted so far, so the same command file re-read on a later poll is
        /// rejected.
        /// </summary>
        private long _lastSequence;
        /// <summary>
        /// Heartbeats and commands stamped earlier than this are treated as belonging to an earlier
        /// run.
        /// </summary>
        private DateTime _startedUtc;
        /// <summary>
        /// Status string exposed through State: OFF, PACK_MISSING, START_FAILED, STARTING, ERROR,
        /// STOPPED, NO_HEARTBEAT, or any result of ParseListenerState.
        /// </summary>
        private string _state = "OFF";

        /// <summary>
        /// Only builds paths, with the executable and model under the VoiceCommands folder and both
        /// JSON files in the configuration directory; nothing is touched on disk here.
        /// </summary>
        public VoiceCommandClient(string moduleDirectory, string configurationDirectory, IModuleLogger logger)
        {
            var pack = Path.Combine(moduleDirectory, "VoiceCommands");
            _listenerPath = Path.Combine(pack, "DalroLia.Voice.Listener.exe");
            _modelPath = Path.Combine(pack, "model");
            _commandPath = Path.Combine(configurationDirectory, "voice-command.json");
            _statePath = Path.Combine(configurationDirectory, "voice-listener-state.json");
            _logger = logger;
        }

        /// <summary>
        /// Re-checked on every read, so it reflects files added or removed while the module runs.
        /// </summary>
        public bool Available { get { return File.Exists(_listenerPath) && Directory.Exists(_modelPath); } }
        public string State { get { return _state; } }

        /// <summary>
        /// Returns true once the process is launched, not once it is listening; readiness only
        /// becomes visible through the heartbeat in TryRead. Calling it while the listener runs
        /// does nothing.
        /// </summary>
        public bool Start()
        {
            if (_process != null && !_process.HasExited) return true;
            if (!Available) { _state = "PACK_MISSING"; return false; }
            try
            {
                // A previous listener that has exited is disposed before a new one is launched.
                if (_process != null) { _process.Dispose(); _process = null; }
                _startedUtc = DateTime.UtcNow;
                // Seeding with the start ticks means any command file whose Sequence is at or
                // below this value, such as one left from an earlier run, is ignored.
                _lastSequence = _startedUtc.Ticks;
                // The listener writes into this directory, so it has to exist before launch.
                Directory.CreateDirectory(Path.GetDirectoryName(_commandPath));
                // The current process id is passed as --parent, and every path is wrapped by
                // Quote.
                var startInfo = new ProcessStartInfo
                {
                    FileName = _listenerPath,
                    Arguments = "--model " + Quote(_modelPath) + " --output " + Quote(_commandPath) + " --state " + Quote(_statePath) + " --parent " + Process.GetCurrentProcess().Id,
                    WorkingDirectory = Path.GetDirectoryName(_listenerPath),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                _process = Process.Start(startInfo);
                // Process.Start can return null without throwing, which is reported separately
                // from an exception.
                if (_process == null) { _state = "START_FAILED"; return false; }
                _state = "STARTING";
                return true;
            }
            catch (Exception ex)
            {
                _state = "ERROR";
                if (_logger != null) _logger.Error("Lokale George-luisteraar kon niet starten.", ex);
                return false;
            }
        }

        /// <summary>
        /// Polling call: each invocation re-reads the heartbeat, updates State, and returns true
        /// only for a new, allowed, fresh command.
        /// </summary>
        public bool TryRead(out VoiceCommandMessage command)
        {
            command = null;
            if (_process == null) return false;
            // Reports STOPPED but keeps the process object, so a later Start disposes it and
            // relaunches.
            if (_process != null && _process.HasExited) { _state = "STOPPED"; return false; }
            try
            {
                // Reset on every poll; if the state file is missing or larger than the cap, the
                // state stays STARTING.
                _state = "STARTING";
                if (File.Exists(_statePath) && new FileInfo(_statePath).Length <= MaximumCommandBytes) _state = ParseListenerState(File.ReadAllText(_statePath, System.Text.Encoding.UTF8), DateTime.UtcNow, _startedUtc);
                // For example, 31 seconds after Start with still no parsed heartbeat, the state
                // becomes NO_HEARTBEAT. STALE_STATE and INVALID_STATE are left unchanged.
                if (_state == "STARTING" && (DateTime.UtcNow - _startedUtc).TotalSeconds > 30) _state = "NO_HEARTBEAT";
                // Only these two listener states allow reading a command; every other state blocks
                // it.
                if (_state != "READY" && _state != "LISTENING") return false;
                if (!File.Exists(_commandPath)) return false;
                var info = new FileInfo(_commandPath);
                // Empty or oversized files are skipped before any read.
                if (info.Length <= 0 || info.Length > MaximumCommandBytes) return false;
                string data = File.ReadAllText(_commandPath, System.Text.Encoding.UTF8);
                VoiceCommandMessage parsed;
                // The command file is never deleted; the sequence check is what stops the same
                // command from being returned twice.
                if (!TryParseCommand(data, DateTime.UtcNow, _lastSequence, out parsed)) return false;
                // Compares the timestamp already normalized to UTC by TryParseCommand.
                if (parsed.TimestampUtc < _startedUtc) return false;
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
            catch (Exception ex)
            {
                if (_logger != null) _logger.Error("George-stemcommando kon niet worden gelezen.", ex);
                return false;
            }
        }
        /// <summary>
        /// Pure function of its arguments. A heartbeat counts only if its timestamp is not before
        /// started, not more than 1 second ahead of now, and at most 5 seconds old. For example,
        /// with now at 12:00:10 a heartbeat stamped 12:00:04 is 6 seconds old and gives
        /// STALE_STATE.
        /// </summary>
        public static string ParseListenerState(string json, DateTime now, DateTime started)
        {
            if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumCommandBytes) return "INVALID_STATE";
            try
            {
                var heartbeat = new JavaScriptSerializer().Deserialize<ListenerHeartbeat>(json);
                // Only Local timestamps are converted; Utc and Unspecified values are compared as
                // they are.
                if (heartbeat != null && heartbeat.TimestampUtc.Kind == DateTimeKind.Local) heartbeat.TimestampUtc = heartbeat.TimestampUtc.ToUniversalTime();
                if (heartbeat == null || heartbeat.TimestampUtc < started || heartbeat.TimestampUtc > now.AddSeconds(1) || (now - heartbeat.TimestampUtc).TotalSeconds > 5) return "STALE_STATE";
                // Any other state name, a deserialization failure, or an oversized text all end in
                // INVALID_STATE.
                switch (heartbeat.State) { case "READY": case "LISTENING": case "ERROR": case "STOPPED": return heartbeat.State; }
            }
            catch { }
            return "INVALID_STATE";
        }

        /// <summary>
        /// Accepts a message only when its sequence exceeds lastSequence, its command is allowed,
        /// and its timestamp lies between 15 seconds before and 5 seconds after nowUtc. For
        /// example, with nowUtc at 12:00:00 a command stamped 11:59:44 is rejected. Any exception
        /// counts as rejection.
        /// </summary>
        public static bool TryParseCommand(string json, DateTime nowUtc, long lastSequence, out VoiceCommandMessage command)
        {
            command = null;
            if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumCommandBytes) return false;
            try
            {
                var parsed = new JavaScriptSerializer().Deserialize<VoiceCommandMessage>(json);
                if (parsed == null || parsed.Sequence <= lastSequence || !AllowedCommands.Contains(parsed.Command ?? string.Empty)) return false;
                // An Unspecified kind is taken as already UTC rather than converted.
                DateTime timestamp = parsed.TimestampUtc.Kind == DateTimeKind.Local ? parsed.TimestampUtc.ToUniversalTime() : DateTime.SpecifyKind(parsed.TimestampUtc, DateTimeKind.Utc);
                if (timestamp < nowUtc.AddSeconds(-15) || timestamp > nowUtc.AddSeconds(5)) return false;
                // Trimming and upper-casing happen only after the allow-list check, so callers
                // receive a canonical spelling.
                parsed.Command = parsed.Command.Trim().ToUpperInvariant();
                // Text is trimmed and cut to at most 160 characters, and null becomes empty.
                parsed.Text = Limit(parsed.Text, 160);
                parsed.TimestampUtc = timestamp;
                command = parsed;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the field before killing, so State and TryRead stop using the process right away.
        /// Waits up to 1.5 seconds for exit and ignores kill failures.
        /// </summary>
        public void Stop()
        {
            Process process = _process;
            _process = null;
            if (process != null)
            {
                try { if (!process.HasExited) { process.Kill(); process.WaitForExit(1500); } } catch { }
                process.Dispose();
            }
            _state = "OFF";
        }

        public void Dispose() { Stop(); }
        /// <summary>
        /// Removes embedded double quotes instead of escaping them, so a"b becomes "ab"; null gives
        /// an empty quoted argument.
        /// </summary>
        private static string Quote(string value) { return "\"" + (value ?? string.Empty).Replace("\"", "") + "\""; }
        private static string Limit(string value, int maximum) { string text = (value ?? string.Empty).Trim(); return text.Length <= maximum ? text : text.Substring(0, maximum); }
        /// <summary>
        /// Shape of the heartbeat file as read by JavaScriptSerializer.
        /// </summary>
        public sealed class ListenerHeartbeat { public string State { get; set; } public DateTime TimestampUtc { get; set; } }
    }


    /// <summary>
    /// CanAnswer only reads the spacing timestamp; callers must call MarkAnswered after speaking
    /// for the 8-second spacing to apply.
    /// </summary>
    public sealed class VoiceCommandContextGate
    {
        private DateTime _lastAnswer = DateTime.MinValue;
        public void Reset() { _lastAnswer = DateTime.MinValue; }
        public void MarkAnswered(DateTime now) { _lastAnswer = now; }
        /// <summary>
        /// Returns false when traffic or radio is busy, during an unwanted pit-lane context, before
        /// proper running, under any flag that is reported as available, or with a serious tyre
        /// problem.
        /// </summary>
        public bool CanAnswer(ModuleEngineerVoiceSnapshot value, bool trafficBusy, bool radioBusy, DateTime now, bool explicitButton = false)
        {
            if (value == null || trafficBusy || radioBusy) return false;
            // In the pit lane an answer is allowed only when the driver pressed the explicit
            // button.
            bool safePitButton = explicitButton && value.InPitLane;
            if (value.InPitLane && !safePitButton) return false;
            // Before the first lap counts, at least 60 km/h is required unless the pit button
            // applies; for example, lap 0 at 45 km/h or a NaN speed blocks the answer.
            if (!safePitButton && value.CurrentLap <= 0 && (double.IsNaN(value.SpeedKmh) || double.IsInfinity(value.SpeedKmh) || value.SpeedKmh < 60)) return false;
            // Each flag counts only when its matching availability flag is set.
            if ((value.RedFlagAvailable && value.RedFlag) || (value.BlackFlagAvailable && value.BlackFlag) || (value.YellowFlagAvailable && value.YellowFlag) || (value.SafetyCarAvailable && value.SafetyCarActive)) return false;
            string tyre = (value.TyreState ?? string.Empty).ToUpperInvariant();
            if (tyre == "DETACHED" || tyre == "FLAT" || tyre == "CRITICALWEAR") return false;
            // For example, answered at t=10.0 s: t=17.5 s gives false and t=18.0 s gives true.
            // MinValue means no answer has been given yet.
            return _lastAnswer == DateTime.MinValue || (now - _lastAnswer).TotalSeconds >= 8;
        }
    }

    /// <summary>
    /// Holds gap-trend history plus three rotating counters for the fun cues. LastStatus keeps the
    /// outcome of the latest Plan call for Unavailable.
    /// </summary>
    public sealed class VoiceCommandResponsePlanner
    {
        private readonly VoiceGapTrendTracker _trends = new VoiceGapTrendTracker();
        private int _jokeChoice;
        private int _openMicChoice;
        private int _passChoice;
        public string LastStatus { get; private set; }
        /// <summary>
        /// Clears only the trend history; the rotation counters and LastStatus persist.
        /// </summary>
        public void Reset() { _trends.Reset(); }
        public void Observe(ModuleEngineerVoiceSnapshot value, DateTime now) { _trends.Observe(value, now); }

        public VoiceCue Plan(string command, ModuleEngineerVoiceSnapshot value) { return Plan(command, value, DateTime.UtcNow); }
        /// <summary>
        /// Both snapshot timestamps must be at most 2 seconds old and at most 1 second in the
        /// future. Strategy questions also need FreshStrategy. Driver-requested fun is tried before
        /// telemetry answers, and gap answers can gain a closing remark.
        /// </summary>
        public VoiceCue Plan(string command, ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            LastStatus = "NO_RELIABLE_ANSWER";
            // For example, a source timestamp 2.5 seconds old gives NO_FRESH_DATA and clears the
            // trends, so stale samples do not feed the closing detection.
            if (value == null || value.TimestampUtc == DateTime.MinValue || value.SourceTimestampUtc == DateTime.MinValue || value.SourceTimestampUtc > now.AddSeconds(1) || (now - value.SourceTimestampUtc).TotalSeconds > 2 || value.TimestampUtc > now.AddSeconds(1) || (now - value.TimestampUtc).TotalSeconds > 2)
            {
                LastStatus = "NO_FRESH_DATA";
                _trends.Reset();
                return null;
            }
            _trends.Observe(value, now);
            // Normal strips spaces, underscores and hyphens, so GAP_AHEAD and gap-ahead both
            // become GAPAHEAD.
            string question = Normal(command);
            if (IsStrategyQuestion(question) && !FreshStrategy(value, now)) { LastStatus = "NO_FRESH_STRATEGY"; return null; }
            VoiceCue result = RequestedFun(question) ?? Answer(question, value);
            bool closingOnAhead = Normal(command) == "GAPAHEAD";
            // Builds a new cue that keeps the CueId, appends one extra clip id and a sentence, and
            // leaves the original cue untouched.
            if (result != null && result.AudioCueIds != null && (closingOnAhead || Normal(command) == "GAPBEHIND") && _trends.IsClosing(closingOnAhead, value, now))
            {
                var cueIds = new System.Collections.Generic.List<string>(result.AudioCueIds);
                cueIds.Add(closingOnAhead ? "chief_gap_attack" : "chief_gap_defend");
                result = new VoiceCue(result.CueId, result.Message + (closingOnAhead ? " You're closing on the car ahead. Keep the pressure on; they look busy." : " The car behind is closing. Keep the exits tidy and make them work for it."), cueIds.ToArray());
            }
            // When there is no answer, the status stays NO_RELIABLE_ANSWER unless a shared stint
            // plan explains why a strategy question got none.
            if (result != null) LastStatus = "ANSWER_READY";
            else if (IsStrategyQuestion(question) && HasSharedPlan(value)) LastStatus = "SHARED_PLAN_REQUIRES_CHECK";
            return result;
        }

        /// <summary>
        /// Unprompted fuel update, only in sessions whose normalized type contains RACE, out of the
        /// pit lane, at 35 km/h or more, with no red, yellow or safety car, no shared plan, and no
        /// box call this lap.
        /// </summary>
        public VoiceCue PlanPeriodicStrategy(ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            if (value == null || Normal(value.SessionType).IndexOf("RACE", StringComparison.Ordinal) < 0 || value.InPitLane || !Valid(value.SpeedKmh) || value.SpeedKmh < 35 || value.RedFlag || value.YellowFlag || value.SafetyCarActive || HasSharedPlan(value) || value.Strategy == null || Normal(value.Strategy.State) == "BOXTHISLAP") return null;
            return Plan("FUEL_STATUS", value, now);
        }

        /// <summary>
        /// Normalizes its own input, so both raw and already-normalized commands work.
        /// </summary>
        public static bool IsStrategyQuestion(string question) { string normalized = Normal(question); return normalized == "FUELSTATUS" || normalized == "STAYOUT" || normalized == "PITPLAN"; }
        /// <summary>
        /// Two cues are the same when CueId, Message and the ordered clip ids match; a null clip
        /// array counts as empty.
        /// </summary>
        public static bool SameResponse(VoiceCue expected, VoiceCue current) { return expected != null && current != null && expected.CueId == current.CueId && expected.Message == current.Message && string.Join("|", expected.AudioCueIds ?? new string[0]) == string.Join("|", current.AudioCueIds ?? new string[0]); }

        internal static bool HasSharedPlan(ModuleEngineerVoiceSnapshot value) { return value.PlannerAdvice != null && value.PlannerAdvice.HasStintPlan; }

        /// <summary>
        /// Needs at least one spare lap of both fuel and energy. For example, 10 race laps left,
        /// fuel 11.2 and energy 10.8 gives false because energy is below 11. Strategy must be
        /// non-null.
        /// </summary>
        private static bool CanConfirmFinish(ModuleEngineerVoiceSnapshot value)
        {
            return !HasSharedPlan(value) && Normal(value.SessionType).IndexOf("RACE", StringComparison.Ordinal) >= 0 && Normal(value.Strategy.State) == "FINISHWITHOUTSTOP" && Valid(value.FuelLitres) && Valid(value.Strategy.RaceLapsRemaining) && Valid(value.Strategy.FuelLapsRemaining) && Valid(value.Strategy.EnergyLapsRemaining) && value.Strategy.FuelLapsRemaining >= value.Strategy.RaceLapsRemaining + 1.0 && value.Strategy.EnergyLapsRemaining >= value.Strategy.RaceLapsRemaining + 1.0;
        }

        /// <summary>
        /// Expects an already-normalized command; unknown commands give null.
        /// </summary>
        private static VoiceCue Answer(string command, ModuleEngineerVoiceSnapshot value)
        {
            switch (command)
            {
                // A last lap equal to the best gets the personal-best remark appended; every other
                // valid last lap is read out plainly.
                case "PACE": return Valid(value.LastLapSeconds) ? (value.LastLapSeconds == value.BestLapSeconds ? LapTime(value.LastLapSeconds, Cue("chief_lap_best", "Personal best. Very tidy. Annoyingly competent, in fact.")) : Valid(value.BestLapSeconds) && value.LastLapSeconds > value.BestLapSeconds + 1.5 ? LapTime(value.LastLapSeconds) : LapTime(value.LastLapSeconds)) : null;
                case "TYRES": return Tyres(value);
                // A gap is given only with class opponent data, a car on track on that side, that
                // car not pitting, and a positive finite gap.
                case "GAPAHEAD": return value.ClassOpponentDataAvailable && value.ClassOpponentAheadOnTrack && !value.OpponentAheadPitting && Valid(value.GapAheadSeconds) ? Gap(value.GapAheadSeconds, "ahead") : null;
                case "GAPBEHIND": return value.ClassOpponentDataAvailable && value.ClassOpponentBehindOnTrack && !value.OpponentBehindPitting && Valid(value.GapBehindSeconds) ? Gap(value.GapBehindSeconds, "behind") : null;
                case "FUELSTATUS":
                case "STAYOUT":
                    if (CanConfirmFinish(value)) return Cue("chief_fuel_good", "Fuel usage is on target. Carry on; the calculator can relax for a moment.");
                    // STAYOUT skips this range answer. FUELSTATUS reports the smaller of the fuel
                    // and energy lap ranges.
                    if (command == "FUELSTATUS" && Valid(value.FuelLitres) && Valid(value.Strategy.FuelLapsRemaining) && Valid(value.Strategy.EnergyLapsRemaining)) return Range(Math.Min(value.Strategy.FuelLapsRemaining, value.Strategy.EnergyLapsRemaining));
                    return Normal(value.Strategy.State) == "BOXTHISLAP" ? (Normal(value.Strategy.FuelLockState) == "APPLIED" ? Cue("chief_box_request", "Box this lap. Fuel is set. Try not to reorganise the pit wall.") : BoxUnconfirmed()) : null;
                case "PITPLAN":
                    // With a shared stint plan, only a box-this-lap call is still voiced.
                    if (HasSharedPlan(value) && Normal(value.Strategy.State) != "BOXTHISLAP") return null;
                    if (Normal(value.Strategy.State) == "WINDOWOPEN") return Cue("chief_window_open", "Pit window is open. No rush. For once, timing is on our side.");
                    if (Normal(value.Strategy.State) == "BOXTHISLAP" && Normal(value.Strategy.FuelLockState) == "APPLIED") return Cue("chief_box_request", "Box this lap. Fuel is set. Try not to reorganise the pit wall.");
                    if (Normal(value.Strategy.State) == "BOXTHISLAP") return BoxUnconfirmed();
                    return CanConfirmFinish(value) ? Cue("chief_answer_no_stop", "The current strategy expects no further stop. Keep watching fuel and energy consumption.") : null;
                case "SAVETARGET":
                case "REJOIN": return null;
            }
            return null;
        }

        /// <summary>
        /// Each counter indexes its list modulo its length, so a fourth JOKE wraps back to the
        /// first clip. NICEPASS alternates between two overtake clips.
        /// </summary>
        private VoiceCue RequestedFun(string question)
        {
            if (question == "JOKE") { var jokes = new[] { "chief_banter_sweepstake", "chief_banter_speech", "chief_banter_race_control" }; return new VoiceCue(jokes[_jokeChoice++ % jokes.Length], "Driver-requested joke."); }
            if (question == "OPENMIC") { var moments = new[] { "chief_open_mic_coffee", "chief_open_mic_pen", "chief_open_mic_count", "chief_banter_radio_open" }; return new VoiceCue(moments[_openMicChoice++ % moments.Length], "Driver-requested open mic moment."); }
            if (question == "NICEPASS") return new VoiceCue("chief_banter_requested_pass", "Driver-requested overtake reaction; not a telemetry-confirmed pass.", ((_passChoice++ % 2) == 0 ? "chief_overtake" : "chief_overtake_alt"));
            return null;
        }

        /// <summary>
        /// Strategy counts as fresh only if it was calculated within the last 2 seconds, no more
        /// than 1 second ahead, and for the same lap and normalized session type as the snapshot.
        /// </summary>
        private static bool FreshStrategy(ModuleEngineerVoiceSnapshot value, DateTime now)
        {
            ModuleEngineerStrategySnapshot s = value.Strategy;
            return s != null && s.CalculatedUtc != DateTime.MinValue && s.CalculatedUtc <= now.AddSeconds(1) && (now - s.CalculatedUtc).TotalSeconds <= 2 && s.CurrentLap == value.CurrentLap && !string.IsNullOrWhiteSpace(s.SessionType) && Normal(s.SessionType) == Normal(value.SessionType);
        }
        /// <summary>
        /// Accepts 0.1 to 59.9 seconds and rounds to tenths. For example, 3.46 becomes 35 tenths,
        /// read as "3.5" with clips second_03 and digit_5.
        /// </summary>
        private static VoiceCue Gap(double seconds, string side)
        {
            if (seconds < 0.1 || seconds > 59.9) return null;
            int tenths = (int)Math.Round(seconds * 10, MidpointRounding.AwayFromZero);
            return new VoiceCue("chief_gap_" + side + "_exact", "Gap " + side + ", " + (tenths / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " seconds.", "chief_gap_" + side + "_intro", "chief_lap_second_" + (tenths / 10).ToString("00"), "chief_lap_digit_" + (tenths % 10), "chief_gap_seconds");
        }

        /// <summary>
        /// Works on normalized state names, so POSSIBLE_LEAK matches POSSIBLELEAK; unknown states
        /// give null.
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
        /// Depends on LastStatus from the preceding Plan call, so it should follow Plan for the
        /// same question. A data or shared-plan status takes priority over the question-specific
        /// line.
        /// </summary>
        public VoiceCue Unavailable(string question)
        {
            if (LastStatus == "NO_FRESH_DATA") return Cue("chief_answer_no_live", "I'm not receiving fresh race data. Check the LMU connection in the HUB.");
            if (LastStatus == "SHARED_PLAN_REQUIRES_CHECK") return Cue("chief_answer_unavailable", "I can't give you a reliable answer to that yet. Check the display; I won't guess.");
            switch (Normal(question))
            {
                case "FUELSTATUS":
                case "STAYOUT":
                case "PITPLAN": return Cue("chief_answer_strategy_learning", "The fuel and energy strategy is not ready yet. I need more valid running data before giving you a pit recommendation.");
                case "PACE": return Cue("chief_answer_no_lap", "I don't have a completed lap time yet. Ask me again after a timed lap.");
                case "GAPAHEAD":
                case "GAPBEHIND": return Cue("chief_answer_no_gap", "I don't have a reliable gap to that car right now. It may be in the pits, or the timing data is unavailable.");
                case "TYRES": return Cue("chief_answer_no_tyres", "I don't have a reliable tyre reading yet. Check the tyre display while the data builds up.");
            }
            return null;
        }

        private static VoiceCue BoxUnconfirmed()
        {
            return Cue("chief_answer_box_unconfirmed", "The strategy calls for a stop this lap, but the pit energy setting is not confirmed. Check the MFD before entering.");
        }

        /// <summary>
        /// Floors rather than rounds, so the range is never overstated: 4.97 laps becomes 49
        /// tenths, read as "4.9".
        /// </summary>
        private static VoiceCue Range(double laps)
        {
            if (laps < 0.1 || laps > 59.9) return null;
            int tenths = (int)Math.Floor(laps * 10);
            return new VoiceCue("chief_answer_range", "Estimated range " + (tenths / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " laps; not a finish guarantee.", "chief_answer_range_intro", "chief_lap_second_" + (tenths / 10).ToString("00"), "chief_lap_digit_" + (tenths % 10), "chief_answer_range_end");
        }

        /// <summary>
        /// Accepts 1 s up to just under 600 s, so the rounded time stays below 10 minutes. For
        /// example, 83.4567 becomes 83457 ms, giving minute_1, second_23, digits 4, 5 and 7, and
        /// the text "Lap time 1:23.457.". Below 60 s no minute clip is added.
        /// </summary>
        private static VoiceCue LapTime(double seconds, VoiceCue feedback = null)
        {
            if (seconds < 1 || seconds >= 599.9995) return null;
            int ms = (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
            var ids = new System.Collections.Generic.List<string>();
            ids.Add("chief_lap_time_intro");
            if (ms >= 60000) ids.Add("chief_lap_minute_" + (ms / 60000));
            ids.Add("chief_lap_second_" + ((ms / 1000) % 60).ToString("00"));
            foreach (char digit in (ms % 1000).ToString("000")) ids.Add("chief_lap_digit_" + digit);
            string spoken = "Lap time " + (ms / 60000) + ":" + ((ms / 1000) % 60).ToString("00") + "." + (ms % 1000).ToString("000") + ".";
            // With feedback, its clip is appended and its CueId replaces the plain lap-time id.
            if (feedback != null) { ids.Add(feedback.CueId); spoken += " " + feedback.Message; }
            return new VoiceCue(feedback == null ? "chief_answer_lap_time" : feedback.CueId, spoken, ids.ToArray());
        }
        private static VoiceCue Cue(string id, string text) { return new VoiceCue(id, text); }
        /// <summary>
        /// Treats zero and negative values as missing, just like NaN and infinity.
        /// </summary>
        private static bool Valid(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0; }
        /// <summary>
        /// Null becomes empty, so callers can normalize optional fields without checking for null.
        /// </summary>
        private static string Normal(string value) { return (value ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty).Replace("_", string.Empty).Replace("-", string.Empty); }
    }
}
