/*
 * Drives the voice module through its data updates with hand-made telemetry, engineer and rejoin
 * snapshots, and records what reaches the radio. The test class fields are the shared state: the
 * context's reader delegates read them on each update, and Tick rewrites the clock, the left
 * spotter flag and the engineer timestamps before calling DataUpdate. RecordingRadio is the audio
 * backend here, and tests poll it with WaitFor before asserting on the played cues. Other tests go
 * through the module host and control deck, the listener's command file, or the spotter state
 * machine on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.Voice;
using Xunit;

namespace DalroLia.V2.Tests.Voice
{
    public class VoiceModuleTests
    {
        /// <summary>
        /// This is the current test time. The telemetry reader in Context moves it on by 1 ms on
        /// each read, and Tick resets it.
        /// </summary>
        private DateTime _now = new DateTime(2026, 6, 13, 14, 0, 0, DateTimeKind.Utc);
        private bool _left;
        private bool _pitLimiter;
        private ModuleEngineerVoiceSnapshot _engineer;
        /// <summary>
        /// This is the rejoin alert level; null means the rejoin reader returns no snapshot at all.
        /// </summary>
        private string _rejoin;

        [Fact]
        public void ACarAlongsideThenClearGivesCarLeftThenClearOnTheSpotter()
        {
            var radio = new RecordingRadio();
            VoiceModule module = Start(radio, () => _now);

            // The side is clear at 0 ms, then a car sits on the left at 100 ms and is still there
            // at 400 ms before the first call is awaited.
            Tick(module, 0, false);
            Tick(module, 100, true);
            Tick(module, 400, true);
            radio.WaitFor(1);
            // The side stays empty from 500 to 1500 ms before the clear call is awaited.
            Tick(module, 500, false);
            Tick(module, 1500, false);
            radio.WaitFor(2);
            module.Stop();

            Assert.Equal(new[] { "car_left", "clear" }, radio.Played);
            Assert.Equal("SPOTTER", module.GetVoiceSnapshot().LastRole);
        }

        [Fact]
        public void ARejoinWarningThenClearIsCalledByTheSpotter()
        {
            var radio = new RecordingRadio();
            VoiceModule module = Start(radio, () => _now);

            _rejoin = "WAIT";
            module.DataUpdate();
            radio.WaitFor(1);
            // A second update at the same WAIT level adds no clip, as the exact two-clip result
            // below shows.
            module.DataUpdate();
            _rejoin = "CLEAR";
            module.DataUpdate();
            radio.WaitFor(2);
            module.Stop();

            Assert.Equal(new[] { "rejoin_wait", "rejoin_clear" }, radio.Played);
        }

        [Fact]
        public void AnEngineerSnapshotWithBoxThisLapQueuesTheBoxCall()
        {
            var radio = new RecordingRadio();
            _engineer = Racing(_now);
            // The box status together with an applied fuel lock gives exactly one clip, the box
            // request.
            _engineer.PitWindowStatus = "BOX THIS LAP";
            _engineer.FuelLockState = "APPLIED";
            VoiceModule module = Start(radio, () => _now);

            module.DataUpdate();
            radio.WaitFor(1);
            module.Stop();

            Assert.Equal(new[] { "chief_box_request" }, radio.Played);
        }

        /// <summary>LMU clears the invalid flag as the next lap begins; the lap it closed stays unreported.</summary>
        [Fact]
        public void AnInvalidatedLapGetsNoLapCallAndTheNextCleanLapDoes()
        {
            var radio = new RecordingRadio();
            _engineer = Racing(_now);
            _engineer.CurrentLapIsValid = false;
            VoiceModule module = Start(radio, () => _now);

            // Lap 5 starts invalid. At 1000 ms lap 6 begins valid with a 130 s last lap, which
            // belongs to the invalid lap and so gets no call.
            Tick(module, 0, false);
            _engineer.CurrentLap = 6; _engineer.CurrentLapIsValid = true; _engineer.LastLapSeconds = 130;
            Tick(module, 1000, false);
            // Lap 7 closes the clean lap 6 at 112.4 s, and this is the first call expected.
            _engineer.CurrentLap = 7; _engineer.LastLapSeconds = 112.4;
            Tick(module, 2000, false);
            radio.WaitFor(1);
            module.Stop();

            Assert.StartsWith("chief_lap_good", radio.Played[0]);
        }

        [Fact]
        public void ACommandFromTheListenerGetsItsAnswer()
        {
            var radio = new RecordingRadio();
            string config;
            // Uses the real clock so that the command's timestamp and the engineer snapshots line
            // up with it.
            VoiceModule module = Start(radio, () => DateTime.UtcNow, out config);
            try
            {
                string state = Path.Combine(config, "voice-listener-state.json");
                // The listener must write its state file in the configuration folder within 20 s
                // before a command is dropped in.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(state), 20000), "De luisteraar schreef geen status.");
                // Sequence takes the current ticks, so each run's command carries a fresh number.
                File.WriteAllText(Path.Combine(config, "voice-command.json"), new JavaScriptSerializer().Serialize(
                    new { Sequence = DateTime.UtcNow.Ticks, Command = "PACE", Text = "pace", TimestampUtc = DateTime.UtcNow }));

                Assert.True(SpinWait.SpinUntil(() =>
                {
                    // Each poll restamps the engineer snapshot with the current time and runs an
                    // update, so the answer can be built from current data at any point in the 10
                    // s wait.
                    _engineer = Racing(DateTime.UtcNow);
                    module.DataUpdate();
                    return radio.Played.Contains("chief_answer_lap_time");
                }, 10000), "Geen antwoord op PACE.");
                // The 112.4 s last lap is reported as 1:52.400.
                Assert.Equal("Lap time 1:52.400.", module.GetVoiceSnapshot().LastMessage);
            }
            finally { module.Stop(); }
        }

        [Fact]
        public void AGeorgeCommandFromTheControlDeckReachesTheVoiceModule()
        {
            string userRoot = TestFolders.New();
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), userRoot);
            host.Discover();
            // The voice module is picked by its manifest id from the modules discovered in the
            // built folder.
            ModuleRuntime voice = host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.voice");
            _engineer = Racing(DateTime.UtcNow);
            // Initialized by hand with the test context, so that its readers return this class's
            // snapshots, and only then started by the host.
            voice.Instance.Initialize(Context(userRoot));
            Assert.True(host.Start("dalrolia.v2.voice"));
            try
            {
                ((IDalroLiaDataUpdateModule)voice.Instance).DataUpdate();

                ModuleActionResult result = host.DispatchControlDeckCommand("GEORGE_PACE");

                Assert.True(result.Success, result.Message);
                // The control deck reply puts George in front of the same 1:52.400 lap time
                // answer.
                Assert.Equal("George: Lap time 1:52.400.", result.Message);
                Assert.True(host.DispatchControlDeckCommand("GEORGE_CANCEL").Success);
            }
            finally { host.Stop("dalrolia.v2.voice"); }
        }

        /// <summary>Through the host example: the module loads from its folder and its listener stand-in runs.</summary>
        [Fact]
        public void TheHostExampleStartsTheVoiceModuleWithItsListener()
        {
            string home = TestFolders.New();
            string state = Path.Combine(home, "DalroLia2", "Config", "ModuleState");
            Directory.CreateDirectory(state);
            // A file named after the module id and containing true enables the module for the host
            // run.
            File.WriteAllText(Path.Combine(state, "dalrolia.v2.voice.enabled"), "true");

            string output = DalroLia.V2.Tests.SimHub.HostRun.Run(home, Path.Combine(TestFolders.SimHub, "sample-frames.jsonl"));

            Assert.Contains("DalroLia.Voice.ListenerState = LISTENING", output);
            // Stopping the module writes this line to the module's own log under Logs/Modules.
            Assert.Contains("Radiomodule gestopt.", File.ReadAllText(Path.Combine(home, "DalroLia2", "Logs", "Modules", "dalrolia.v2.voice", "module.log")));
        }

        [Fact]
        public void TheSpotterIsSilentInThePitLane()
        {
            var radio = new RecordingRadio();
            VoiceModule module = Start(radio, () => _now);
            // In the first round the pit limiter is on while a car is alongside from 100 to 600
            // ms.
            _pitLimiter = true;
            Tick(module, 0, false);
            Tick(module, 100, true);
            Tick(module, 600, true);
            // In the second round the limiter is off, but the engineer snapshot reports the pit
            // lane.
            _pitLimiter = false;
            _engineer = Racing(_now);
            _engineer.InPitLane = true;
            Tick(module, 700, false);
            Tick(module, 800, true);
            Tick(module, 1400, true);
            // Gives any queued clip time to play before checking that none did.
            Thread.Sleep(200);
            module.Stop();

            Assert.Empty(radio.Played);
        }

        [Fact]
        public void TheSpotterCallsThreeWideAndWhichSideCleared()
        {
            var machine = new VoiceSpotterStateMachine();
            // In order: the fourth flag alone gives car_right, adding the second gives three_wide,
            // and dropping the fourth then gives clear_right.
            Assert.Equal("car_right", machine.Observe(true, false, true, true).CueId);
            Assert.Equal("three_wide", machine.Observe(true, true, true, true).CueId);
            Assert.Equal("clear_right", machine.Observe(true, true, true, false).CueId);
            // With the third flag false, no cue comes out.
            Assert.Null(machine.Observe(true, true, false, true));
            // With the second and fourth flags both false, the cue is clear.
            Assert.Equal("clear", machine.Observe(true, false, true, false).CueId);
        }

        private VoiceModule Start(RecordingRadio radio, Func<DateTime> clock)
        {
            string config;
            return Start(radio, clock, out config);
        }

        private VoiceModule Start(RecordingRadio radio, Func<DateTime> clock, out string config)
        {
            string userRoot = TestFolders.New();
            // The backend factory hands back the same recording radio every time, and the injected
            // clock lets each test decide the time.
            var module = new VoiceModule(() => radio, clock);
            ModuleContext context = Context(userRoot);
            // The listener's state and command files live in this configuration directory.
            config = context.ConfigurationDirectory;
            module.Initialize(context);
            module.Start();
            return module;
        }

        private ModuleContext Context(string userRoot)
        {
            // Only the race-signal telemetry, engineer and rejoin readers are supplied; the other
            // readers are null. Reading telemetry both stamps and advances _now, so a rejoin
            // snapshot read afterwards carries that later time. The right spotter flag is never
            // set, so only the left side can show a car.
            return new ModuleContext("dalrolia.v2.voice", userRoot, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                () => new ModuleRaceSignalTelemetrySnapshot
                {
                    // Stamped as read, a moment after the tick began, as the plug-in does.
                    TimestampUtc = _now = _now.AddMilliseconds(1), PitLimiterAvailable = true, PitLimiterOn = _pitLimiter,
                    SpotterLeftAvailable = true, SpotterLeft = _left, SpotterRightAvailable = true
                },
                readEngineerVoice: () => _engineer,
                readRejoinVoice: () => _rejoin == null ? null : new ModuleRejoinVoiceSnapshot
                {
                    TimestampUtc = _now, Running = true, SpotterEnabled = true, Visible = true, AlertLevel = _rejoin, Message = _rejoin
                });
        }

        private void Tick(VoiceModule module, int milliseconds, bool left)
        {
            // Resets from the fixed base time, so the 1 ms steps added by each telemetry read do
            // not pile up across ticks.
            _now = new DateTime(2026, 6, 13, 14, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
            _left = left;
            // Restamps the engineer snapshot to the tick time, so it is as fresh as the telemetry.
            if (_engineer != null) _engineer.TimestampUtc = _engineer.SourceTimestampUtc = _now;
            module.DataUpdate();
        }

        /// <summary>
        /// Returns a race snapshot on lap 5 with a 112.4 s last lap, which the lap time answers
        /// read as 1:52.400. The gaps are set to NaN rather than zero.
        /// </summary>
        private static ModuleEngineerVoiceSnapshot Racing(DateTime now)
        {
            return new ModuleEngineerVoiceSnapshot
            {
                TimestampUtc = now, SourceTimestampUtc = now, SessionType = "RACE", CurrentLap = 5, TotalLaps = 0,
                SpeedKmh = 200, LastLapSeconds = 112.4, BestLapSeconds = 111.9, CurrentLapIsValid = true,
                GapAheadSeconds = double.NaN, GapBehindSeconds = double.NaN, ClosestCarBehindGapSeconds = double.NaN
            };
        }
    }

    /// <summary>A radio that records each clip the scheduler plays; Hold keeps a clip playing until Stop.</summary>
    internal sealed class RecordingRadio : IVoiceAudioBackend
    {
        private readonly List<string> _played = new List<string>();
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
        internal bool Hold;

        /// <summary>
        /// Copies the list under the same lock that Play adds under, so a caller on another thread
        /// gets a consistent array.
        /// </summary>
        internal string[] Played { get { lock (_played) return _played.ToArray(); } }

        public void Play(VoiceAudioMessage message)
        {
            lock (_played) _played.Add(message.CueId);
            // When holding, Play blocks until Stop is called or 5 s pass. It then resets the event
            // so that the next held clip blocks again.
            if (Hold) { _stopped.Wait(5000); _stopped.Reset(); }
        }

        public void Stop() { _stopped.Set(); }

        public void Dispose() { }

        internal void WaitFor(int count)
        {
            // Polls for up to 5 s; a failure message lists every cue played so far.
            Assert.True(SpinWait.SpinUntil(() => Played.Length >= count, 5000), "Gespeeld: " + string.Join(", ", Played));
        }
    }
}
