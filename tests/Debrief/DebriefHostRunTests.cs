using System;
using System.Collections.Generic;
using System.IO;
using DalroLia.V2.Tests.SimHub;
using Xunit;

namespace DalroLia.V2.Tests.Debrief
{
    public class DebriefHostRunTests
    {
        [Fact]
        public void HostExampleFramesGiveTheDebriefPropertiesAndLastSessionWithTheContextsDriverAndCircuit()
        {
            string home = TestFolders.New(), frames = Path.Combine(home, "frames.jsonl");
            var lines = new List<string>();
            foreach (int lap in new[] { 1, 2, 3 })
                for (int i = 0; i < 4; i++)
                    lines.Add("{\"GameRunning\":true,\"GameName\":\"LMU\",\"NewData\":{\"SpeedKmh\":180,\"Fuel\":" + (60 - 3 * lap - i * 0.1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"CurrentLap\":" + lap + ",\"CarModel\":\"Ferrari 499P\",\"SessionTypeName\":\"Race\",\"SessionTimeLeft\":\"" + TimeSpan.FromSeconds(3600 - 90 * lap - i).ToString("c") + "\",\"LastLapTime\":\"00:01:" + (28 + lap) + ".000\",\"PlayerName\":\"Jan Smit\",\"TrackName\":\"Circuit de la Sarthe\",\"AirTemperature\":21,\"RoadTemperature\":30}}");
            File.WriteAllLines(frames, lines);

            string output = HostRun.Run(home, frames);

            Assert.Contains("DalroLia.Debrief.State = LIVE", output);
            Assert.Contains("DalroLia.Debrief.CompletedLaps = 2", output);
            Assert.Contains("DalroLia.Debrief.BestLapSeconds = 90" + Environment.NewLine, output);
            string last = File.ReadAllText(Path.Combine(home, "DalroLia2", "Data", "Modules", "dalrolia.v2.debrief", "last-session.json"));
            Assert.Contains("\"AutoDriver\":\"Jan Smit\"", last);
            Assert.Contains("\"AutoCircuit\":\"Circuit de la Sarthe\"", last);
            Assert.Contains("Lucht 21.0 C / Baan 30.0 C", last);
        }

        [Fact]
        public void AFormationLapInLmusGamePhase3IsNoRaceLap()
        {
            string home = TestFolders.New(), frames = Path.Combine(home, "frames.jsonl");
            var lines = new List<string>();
            // Lap 1 is the formation lap (phase 3, moving, 1.5 L); laps 2 and 3 are green (phase 5, 3 L each).
            foreach (int lap in new[] { 1, 2, 3, 4 })
                for (int i = 0; i < 4; i++)
                    lines.Add("{\"GameRunning\":true,\"GameName\":\"LMU\",\"NewData\":{\"SpeedKmh\":120,\"Fuel\":" + (lap == 1 ? "60" : (64.5 - 3 * lap).ToString(System.Globalization.CultureInfo.InvariantCulture)) + ",\"CurrentLap\":" + lap + ",\"SessionTypeName\":\"Race\",\"LastLapTime\":\"00:01:30.000\"},\"Native\":{\"scoring\":{\"scoringInfo\":{\"mGamePhase\":" + (lap == 1 ? 3 : 5) + "}}}}");
            File.WriteAllLines(frames, lines);

            string output = HostRun.Run(home, frames);

            Assert.Contains("DalroLia.Debrief.CompletedLaps = 2", output);
            Assert.Contains("DalroLia.Debrief.AverageFuelPerLap = 3" + Environment.NewLine, output);
        }
    }
}
