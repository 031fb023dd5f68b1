using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using Xunit;

namespace DalroLia.V2.Tests.Debrief
{
    public class LmuTelemetryProbeTests
    {
        /// <summary>
        /// A small LMU telemetry file: metadata, three channels, 10 Hz GPS rows from 95 s to 381 s
        /// and line crossings at 100, 190, 282 and 373 s (laps of 90, 92 and 91 s).
        /// </summary>
        private const string TelemetrySql =
            "CREATE TABLE metadata(key VARCHAR, value VARCHAR);" +
            "INSERT INTO metadata VALUES ('DriverName','Jan Smit'),('TrackName','Circuit de la Sarthe'),('TrackLayout','24h'),('CarName','Ferrari 499P'),('CarClass','Hypercar'),('SessionType','RACE'),('RecordingTime','2026-01-10T10:05:00Z');" +
            "CREATE TABLE channelsList(channelName VARCHAR, frequency INTEGER, unit VARCHAR);" +
            "INSERT INTO channelsList VALUES ('GPS Time',10,'s'),('GPS Speed',10,'km/h'),('Lap Dist',10,'m');" +
            "CREATE TABLE \"GPS Time\" AS SELECT 95 + i / 10.0 AS value FROM range(0, 2860) t(i);" +
            "CREATE TABLE \"GPS Speed\" AS SELECT 200.0 AS value FROM range(0, 2860) t(i);" +
            "CREATE TABLE \"Lap Dist\" AS SELECT greatest(0, (i / 10.0 - 5) * 50) AS value FROM range(0, 2860) t(i);" +
            "CREATE TABLE \"Lap\"(ts DOUBLE, value INTEGER);" +
            "INSERT INTO \"Lap\" VALUES (100,1),(190,2),(282,3),(373,4);";

        [Fact]
        public void TheProbeDescribesATelemetryFileAndTheMatcherPairsItWithItsSession()
        {
            string file = Path.Combine(TestFolders.New(), "Circuit de la Sarthe_RACE.duckdb");
            // The SQL quotes table names that hold spaces; those quotes are escaped because the
            // whole script is one quoted argument.
            var write = new ProcessStartInfo(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules", "debrief", "duckdb.exe"), "\"" + file + "\" -c \"" + TelemetrySql.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardError = true };
            // Standard error is read to the end before WaitForExit so a full pipe cannot stall the
            // process; its text becomes the failure message.
            using (var process = Process.Start(write)) { string error = process.StandardError.ReadToEnd(); process.WaitForExit(); Assert.True(process.ExitCode == 0, error); }
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), TestFolders.New());
            host.Discover();
            object module = host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.debrief").Instance;
            ((IDalroLiaDebriefArchive)module).SaveSession(new ModuleDebriefEntry
            {
                Snapshot = new ModuleDebriefSnapshot
                {
                    HasSession = true, SessionType = "RACE", VehicleKey = "LMH|Ferrari 499P", AutoDriver = "Jan Smit", AutoCircuit = "Circuit de la Sarthe",
                    StartedUtc = new DateTime(2026, 1, 10, 10, 0, 0, DateTimeKind.Utc), UpdatedUtc = new DateTime(2026, 1, 10, 10, 30, 0, DateTimeKind.Utc),
                    Laps = new[] { 95.0, 90.0, 92.0, 91.0 }.Select((s, i) => new ModuleDebriefLap { LapNumber = i + 1, LapSeconds = s }).ToList(),
                },
            });

            // The saved session's laps were 95, 90, 92 and 91 s, so the file's three laps match it
            // from its second lap on.
            ModuleLmuTelemetryProbe probe = ((IDalroLiaLmuTelemetryProbe)module).ProbeTelemetryFile(file);

            Assert.True(probe.AnalysisReady, probe.AnalysisStatus);
            Assert.Equal(new[] { "Jan Smit", "Circuit de la Sarthe", "24h", "Ferrari 499P", "Hypercar", "RACE" }, new[] { probe.Driver, probe.Circuit, probe.Layout, probe.Vehicle, probe.VehicleClass, probe.SessionType });
            // ToUniversalTime makes the comparison hold whatever DateTimeKind the probe returns.
            Assert.Equal(new DateTime(2026, 1, 10, 10, 5, 0, DateTimeKind.Utc), probe.RecordedUtc.Value.ToUniversalTime());
            Assert.Equal(3, probe.ChannelCount);
            Assert.Equal(2860, probe.GpsSamples);
            // Crossings at 100, 190, 282 and 373 s give laps of 90, 92 and 91 s; the rows before
            // 100 s and after 373 s form no lap.
            Assert.Equal(new[] { 90.0, 92.0, 91.0 }, probe.Laps.Select(l => l.Seconds));
            Assert.Equal(3, probe.CompleteLaps);
            Assert.Equal(90.0, probe.BestCompleteLapSeconds);
            // 900 rows are 90 s of 10 Hz data, the length of the best lap.
            Assert.Equal(900, probe.CheckedLapSamples);
            Assert.StartsWith("Mogelijke Debrief-sessie", probe.DebriefMatchStatus);
            // VehicleKey has text before the bar, yet the car name is still reported as matching.
            Assert.Contains("autonaam komt overeen", probe.DebriefMatchStatus);
            Assert.Contains("3 opeenvolgende rondetijden", probe.DebriefMatchStatus);
        }
    }
}
