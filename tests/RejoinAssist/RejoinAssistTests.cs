/*
 * Tests the rejoin assist through the host example and through RejoinAssistEngine directly, and
 * checks that the voice context accepts rejoin levels. Frame builds one JSON frame line, and Run
 * writes frame lines to a file, enables the given module ids and runs the host. Both are internal,
 * so the StreamDeck tests reuse them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.RejoinAssist;
using DalroLia.V2.Tests.SimHub;
using Xunit;

namespace DalroLia.V2.Tests.RejoinAssist
{
    public class RejoinAssistTests
    {
        /// <summary>One frame of SimHub data: the player at half a lap of 5 km, a rival 50 m behind.</summary>
        internal static string Frame(bool limiter, bool carLeft, bool wheelsOff, double rivalKmh)
        {
            // All four wheels get the same surface type, so wheelsOff takes all four off the track
            // at once.
            string wheel = "{\"mSurfaceType\":" + (wheelsOff ? 2 : 0) + "}";
            // InvariantCulture keeps a dot in the rival speed. Doubled braces are literal JSON
            // braces, and {0} to {3} are the limiter, car left, rival speed and wheel object. The
            // player is at 0.5 and the rival at 0.49 of 5000 m, so 50 m behind; the player's speed
            // is 60 km/h.
            return string.Format(CultureInfo.InvariantCulture,
                "{{\"GameRunning\":true,\"GameName\":\"LMU\",\"NewData\":{{\"SpeedKmh\":60,\"Fuel\":50,\"CurrentLap\":3,\"TotalLaps\":10," +
                "\"TrackId\":\"lemans\",\"TrackLength\":5000,\"TrackPositionPercent\":0.5,\"PitLimiterOn\":{0},\"SpotterCarLeft\":{1}," +
                "\"Opponents\":[{{\"Name\":\"Rival\",\"TrackPositionPercent\":0.49,\"Speed\":{2}}}]}}," +
                "\"Native\":{{\"telemetry\":{{\"activeVehicles\":1,\"telemInfo\":[{{\"mID\":7,\"mWheels\":[{3},{3},{3},{3}]}}]}}," +
                "\"scoring\":{{\"scoringInfo\":{{\"mNumVehicles\":1}},\"vehScoringInfo\":[{{\"mID\":7,\"mIsPlayer\":true}}]}}}}}}",
                limiter ? 1 : 0, carLeft ? 1 : 0, rivalKmh, wheel);
        }

        internal static string Run(string home, IEnumerable<string> frames, params string[] enabled)
        {
            string state = Path.Combine(home, "DalroLia2", "Config", "ModuleState");
            Directory.CreateDirectory(state);
            // Each id gets an enabled flag file; with no ids, none is written.
            foreach (string id in enabled) File.WriteAllText(Path.Combine(state, id + ".enabled"), "true");
            string file = Path.Combine(home, "frames.jsonl");
            File.WriteAllLines(file, frames);
            return HostRun.Run(home, file, "--interval", "0.2");
        }

        /// <summary>
        /// Through the host example: four wheels off with a car closing fast gives WAIT; once the
        /// car no longer closes, the advice falls to CLEAR.
        /// </summary>
        [Fact]
        public void OffTrackWithAClosingCarGivesWaitThenClear()
        {
            // Six frames with the rival at 200 km/h, closing at 140 against the player's 60, then
            // fifteen frames at 60, where it no longer closes.
            var frames = Enumerable.Repeat(Frame(false, false, true, 200), 6).Concat(Enumerable.Repeat(Frame(false, false, true, 60), 15));
            string output = Run(TestFolders.New(), frames);

            // Searching for CLEAR from the WAIT position checks that CLEAR comes after WAIT, not
            // just somewhere in the output.
            int wait = output.IndexOf("DalroLia.Rejoin.AlertLevel = WAIT", StringComparison.Ordinal);
            Assert.True(wait >= 0, output);
            Assert.True(output.IndexOf("DalroLia.Rejoin.AlertLevel = CLEAR", wait, StringComparison.Ordinal) > wait, output);
        }

        [Fact]
        public void LowerAdviceWaitsEightHundredMilliseconds()
        {
            var engine = new RejoinAssistEngine();
            DateTime t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // Every snapshot has all four wheels off and the nearest car 50 m behind. At 120 km/h
            // closing, arrival is 50 / (120 / 3.6) = 1.5 s; -1 marks a car that is not closing.
            Func<double, ModuleRejoinTelemetrySnapshot> offTrack = closing => new ModuleRejoinTelemetrySnapshot
            {
                TimestampUtc = t, LiveTelemetry = true, SurfaceDataAvailable = true, OffTrackWheelCount = 4, PlayerSpeedKmh = 30,
                TrafficDataAvailable = true, NearestBehindAvailable = true, NearestBehindDistanceMetres = 50, ClosingSpeedKmh = closing,
                TimeToArrivalSeconds = closing > 0 ? 50 / (closing / 3.6) : -1
            };
            // Each call passes its own time as the second argument, while every snapshot keeps
            // TimestampUtc at t.
            Assert.Equal("WAIT", engine.Observe(offTrack(120), t).AlertLevel);
            // With closing speed 0 the advice stays WAIT at 100 and 800 ms after the last closing
            // frame and drops to CLEAR only at 900 ms.
            Assert.Equal("WAIT", engine.Observe(offTrack(0), t.AddMilliseconds(100)).AlertLevel);
            Assert.Equal("WAIT", engine.Observe(offTrack(0), t.AddMilliseconds(800)).AlertLevel);
            Assert.Equal("CLEAR", engine.Observe(offTrack(0), t.AddMilliseconds(900)).AlertLevel);
            // A closing car raises the advice back to WAIT at once.
            Assert.Equal("WAIT", engine.Observe(offTrack(120), t.AddMilliseconds(1000)).AlertLevel);
        }

        /// <summary>The levels Rejoin Assist gives pass Core's check on the voice module's reader.</summary>
        [Fact]
        public void VoiceReaderTakesNoneAndPitTraffic()
        {
            foreach (string level in new[] { "NONE", "PIT_TRAFFIC" })
            {
                // Every other dependency of the context is null; only the rejoin voice reader is
                // given, and it returns the level under test.
                var context = new ModuleContext("dalrolia.v2.voice", TestFolders.New(), null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                    readRejoinVoice: () => new ModuleRejoinVoiceSnapshot { TimestampUtc = DateTime.UtcNow, AlertLevel = level });
                ModuleRejoinVoiceSnapshot snapshot;
                // The level is the failure message, so a refused level is named.
                Assert.True(context.TryReadRejoinVoice(out snapshot), level);
            }
        }
    }
}
