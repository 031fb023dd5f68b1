using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using Xunit;

namespace DalroLia.V2.Tests.Debrief
{
    public class DebriefModuleTests
    {
        private const string Id = "dalrolia.v2.debrief";

        /// <summary>
        /// Defaults are the state before the first frame: lap 1, 1800 s left, no last lap yet, 60 L
        /// in the tank.
        /// </summary>
        private sealed class Car { public int Lap = 1; public double Left = 1800, Last, Fuel = 60; public bool Pit; }

        private static ModuleHost Host(string userRoot, Car car)
        {
            // Each reader closes over car, so a changed field is what the module reads on its next
            // update. A last lap of 0 reaches the module as null, meaning no lap time yet.
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), userRoot,
                () => 150.0, () => car.Fuel, null, () => car.Lap, () => "Ferrari 499P", () => "Race", () => car.Left,
                () => car.Last > 0 ? car.Last : (double?)null, null, null,
                () => new ModuleBrakeTelemetrySnapshot { TimestampUtc = DateTime.UtcNow, InPitLane = car.Pit }, null, null, null, null);
            host.Discover();
            return host;
        }

        /// <summary>
        /// Single fails the test when discovery finds the module not at all or more than once.
        /// </summary>
        private static object Module(ModuleHost host) { return host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == Id).Instance; }

        [Fact]
        public void ThreeLapsWithAPitStopGiveADebriefWithBestLapConsistencyAndOneStop()
        {
            string userRoot = TestFolders.New();
            var car = new Car();
            ModuleHost host = Host(userRoot, car);
            var update = (IDalroLiaDataUpdateModule)Module(host);
            Action<int, double, double, double, bool> frame = (lap, left, last, fuel, pit) =>
            {
                car.Lap = lap; car.Left = left; car.Last = last; car.Fuel = fuel; car.Pit = pit;
                update.DataUpdate();
                Thread.Sleep(220); // the module observes at most every 200 ms
            };
            frame(1, 1800, 0, 60, false);
            frame(2, 1710, 90, 57, false);
            frame(3, 1619.5, 90.5, 54, false);
            frame(3, 1580, 90.5, 53, true);
            frame(3, 1560, 90.5, 80, false);
            frame(4, 1520, 99.5, 79, false);
            // The asserts below read the properties of the stopped module.
            host.Stop(Id, false);

            var properties = (IDalroLiaPropertySource)Module(host);
            Assert.Equal("LAST SESSION", properties.GetPropertyValue("DalroLia.Debrief.State"));
            Assert.Equal(3, properties.GetPropertyValue("DalroLia.Debrief.CompletedLaps"));
            Assert.Equal(1, properties.GetPropertyValue("DalroLia.Debrief.PitStops"));
            // Laps were 90, 90.5 and 99.5 s, the last one holding the stop. 90 and 90.5 each lie
            // 0.25 s from their mean of 90.25, and each used 3 L (60 to 57, 57 to 54); the refuel
            // to 80 L stays out of the fuel average.
            Assert.Equal(90.0, properties.GetPropertyValue("DalroLia.Debrief.BestLapSeconds"));
            Assert.Equal(0.25, (double)properties.GetPropertyValue("DalroLia.Debrief.ConsistencySeconds"), 6);
            Assert.Equal(3.0, (double)properties.GetPropertyValue("DalroLia.Debrief.AverageFuelPerLap"), 6);
            Assert.True(File.Exists(Path.Combine(userRoot, "Data", "Modules", Id, "last-session.json")));

            // A restart reads the session back from last-session.json and the archive.
            var restarted = (IDalroLiaDebriefArchive)Module(Host(userRoot, car));
            Assert.Equal(3, restarted.GetSessions().Single().Snapshot.Laps.Count);
        }

        [Fact]
        public void ASavedSessionExportsAndImportsWithItsLapsAndUnknownNumbers()
        {
            var archive = (IDalroLiaDebriefArchive)Module(Host(TestFolders.New(), new Car()));
            var snapshot = new ModuleDebriefSnapshot
            {
                HasSession = true, SessionType = "RACE", VehicleKey = "LMH|Ferrari 499P", AutoDriver = "Jan Smit", AutoCircuit = "Circuit de la Sarthe",
                StartedUtc = new DateTime(2026, 1, 10, 10, 0, 0, DateTimeKind.Utc), UpdatedUtc = new DateTime(2026, 1, 10, 10, 30, 0, DateTimeKind.Utc),
                CompletedLaps = 3, CleanLaps = 3, BestLapSeconds = 90, ConsistencySeconds = double.NaN, AverageFuelPerLap = 3.1, AverageVirtualEnergyPerLap = double.NaN,
                Laps = new List<ModuleDebriefLap>
                {
                    new ModuleDebriefLap { LapNumber = 1, LapSeconds = 90, FuelUsedLitres = 3.1, VirtualEnergyUsedPercent = double.NaN },
                    new ModuleDebriefLap { LapNumber = 2, LapSeconds = 92, FuelUsedLitres = double.NaN, VirtualEnergyUsedPercent = double.NaN, PitAffected = true },
                    new ModuleDebriefLap { LapNumber = 3, LapSeconds = 91, FuelUsedLitres = 3.1, VirtualEnergyUsedPercent = double.NaN },
                },
            };
            ModuleDebriefEntry saved = archive.SaveSession(new ModuleDebriefEntry { Driver = "Jan Smit", Notes = "Banden koud in ronde 1.", IncidentLaps = "2", Snapshot = snapshot });
            string file = Path.Combine(TestFolders.New(), "sessie.json");

            archive.ExportSession(saved, file);
            ModuleDebriefEntry imported = archive.ImportSession(file);

            // An import gets its own id, so the archive keeps it beside the saved entry and holds
            // two sessions.
            Assert.StartsWith("import-", imported.Id);
            Assert.Equal(new[] { 90.0, 92.0, 91.0 }, imported.Snapshot.Laps.Select(l => l.LapSeconds));
            Assert.True(imported.Snapshot.Laps[1].PitAffected);
            // NaN marks an unknown number and must come back as NaN, not as 0.
            Assert.True(double.IsNaN(imported.Snapshot.Laps[1].FuelUsedLitres));
            Assert.True(double.IsNaN(imported.Snapshot.ConsistencySeconds));
            Assert.Equal("Banden koud in ronde 1.", imported.Notes);
            // ToUniversalTime makes the comparison hold whatever DateTimeKind the import returns.
            Assert.Equal(snapshot.StartedUtc, imported.Snapshot.StartedUtc.ToUniversalTime());
            Assert.Equal(2, archive.GetSessions().Count);
        }
    }
}
