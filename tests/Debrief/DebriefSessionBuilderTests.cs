using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DalroLia.V2.Contracts;
using Xunit;

namespace DalroLia.V2.Tests.Debrief
{
    public class DebriefSessionBuilderTests
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 10, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The module's own assembly, as the host loads it from its module folder (the probe finds
        /// duckdb.exe beside it, so the tests hold no second copy).
        /// </summary>
        private static readonly Assembly Module = Assembly.LoadFrom(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules", "debrief", "RC2.Debrief.dll"));

        private static dynamic NewBuilder() { return Activator.CreateInstance(Module.GetType("DalroLia.V2.Debrief.DebriefSessionBuilder")); }

        private static void Observe(dynamic builder, int lap, double left, double last)
        {
            dynamic observation = Activator.CreateInstance(Module.GetType("DalroLia.V2.Debrief.DebriefObservation"));
            observation.TimestampUtc = Start.AddSeconds(7200 - left);
            observation.SessionType = "RACE";
            observation.VehicleKey = "Ferrari 499P";
            observation.CurrentLap = lap;
            observation.SessionTimeLeftSeconds = left;
            observation.LastLapSeconds = last;
            observation.FuelLitres = double.NaN;
            observation.VirtualEnergyPercent = double.NaN;
            builder.Observe(observation);
        }

        [Fact]
        public void ALapAfterAGapInTheLapCountOrReplayedAfterARewindOrOfImplausibleLengthIsNotCounted()
        {
            dynamic builder = NewBuilder();
            Observe(builder, 1, 5000, double.NaN);
            Observe(builder, 2, 4910, 90);     // lap 1, numbered by the lap then begun
            Observe(builder, 5, 4640, 90.3);   // frames missed: laps 2 to 4 not counted
            Observe(builder, 6, 4550, 90.1);   // counted
            Observe(builder, 5, 4600, 90.1);   // rewind by one lap: same session
            Observe(builder, 6, 4550, 90.1);   // the same line again: not counted twice
            Observe(builder, 7, 4460, 90.2);   // counted
            Observe(builder, 8, 2560, 1900);   // a lap of more than 1800 s: not counted

            ModuleDebriefSnapshot snapshot = builder.CurrentSnapshot;
            Assert.Equal(new[] { 2, 6, 7 }, snapshot.Laps.Select(l => l.LapNumber));
        }

        [Fact]
        public void OnlyTheLast2000LapsAreKept()
        {
            dynamic builder = NewBuilder();
            for (int lap = 1; lap <= 2002; lap++) Observe(builder, lap, 1800 - lap * 30.0, 30);

            ModuleDebriefSnapshot snapshot = builder.CurrentSnapshot;
            Assert.Equal(2000, snapshot.CompletedLaps);
            Assert.Equal(3, snapshot.Laps[0].LapNumber); // laps 2 to 2002 were recorded
        }
    }
}
