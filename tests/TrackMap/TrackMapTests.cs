/*
 * Exercises the track map module in two ways. The first runs it end to end through the host runner
 * and checks its published properties and the eight map images it writes. The second feeds
 * synthetic sets of lap points straight into its input sink and reads its property source to see
 * when the map counts as ready.
 */
using System.IO;
using System.Linq;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.Tests.SimHub;
using Xunit;

namespace DalroLia.V2.Tests.TrackMap
{
    public class TrackMapTests
    {
        [Fact]
        public void ALapOfFramesMakesTheTrackMapReadyWithItsImages()
        {
            string home = TestFolders.New();

            string output = HostRun.Run(home, Path.Combine(TestFolders.SimHub, "lap-frames.jsonl"), "--hz", "200");

            Assert.Contains("DalroLia.TrackMap.Ready = True", output);
            Assert.Contains("DalroLia.TrackMap.TrackKey = Sebring", output);
            Assert.Contains("DalroLia.TrackMap.Car01.IsPlayer = True", output);
            Assert.Contains("DalroLia.TrackMap.Car03.Visible = True", output);
            // Masks 0 to 7 each get their own image path property and file, and each file's first
            // four bytes must be the PNG signature.
            for (int mask = 0; mask < 8; mask++)
            {
                string image = Path.Combine(home, "DalroLia2", "Data", "Modules", "dalrolia.v2.trackmap", "trackmap-" + mask + ".png");
                Assert.Contains("DalroLia.TrackMap.ImagePath" + mask + " = " + image, output);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(image).Take(4).ToArray());
            }
        }

        [Fact]
        public void StaysLearningUntilTheLearnedPointsCoverNineTenthsOfTheLap()
        {
            // Loads the module from the built SimHub module folder with a fresh user root, then
            // reaches it through two of the interfaces it implements.
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), TestFolders.New());
            host.Discover();
            var module = host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.trackmap").Instance;
            var sink = (IDalroLiaTrackMapInputSink)module;
            var source = (IDalroLiaPropertySource)module;

            // Hundredths 0 to 84 cover 85% of the lap, short of nine tenths; adding 85 to 94
            // brings coverage to 95%.
            sink.UpdateTrackMap(Lap(0, 85));
            Assert.Equal(false, source.GetPropertyValue("DalroLia.TrackMap.Ready"));
            sink.UpdateTrackMap(Lap(85, 95));
            Assert.Equal(true, source.GetPropertyValue("DalroLia.TrackMap.Ready"));
            // A null property name gives back null.
            Assert.Null(source.GetPropertyValue(null));

            // A lap begun just before the line: its first points lie at 0.96-0.99.
            sink.UpdateTrackMap(Lap(96, 100, "Grid"));
            // With the new track key Grid, the earlier coverage no longer counts. The 4 points
            // from 96 to 99 plus the 76 from 0 to 75 make 80%, so the map is not ready.
            sink.UpdateTrackMap(Lap(0, 76, "Grid"));
            Assert.Equal(false, source.GetPropertyValue("DalroLia.TrackMap.Ready"));
            // Points 76 to 87 add 12 more for 92% in all, which crosses the threshold.
            sink.UpdateTrackMap(Lap(76, 88, "Grid"));
            Assert.Equal(true, source.GetPropertyValue("DalroLia.TrackMap.Ready"));
        }

        /// <summary>Points on a circle at each hundredth of the lap from first to last (exclusive).</summary>
        private static ModuleTrackMapSnapshot Lap(int first, int last, string key = "Testbaan")
        {
            // The angle i·π/50 makes index 100 a full turn, on an ellipse 300 across in X and 200
            // in Z. Sector uses integer division: 0–33 are sector 1, 34–67 sector 2 and 68–99
            // sector 3.
            return new ModuleTrackMapSnapshot
            {
                TrackKey = key,
                TrackPoints = Enumerable.Range(first, last - first).Select(i => new ModuleTrackMapPoint
                {
                    X = 300 * System.Math.Cos(i * System.Math.PI / 50), Z = 200 * System.Math.Sin(i * System.Math.PI / 50),
                    Sector = 1 + i / 34, TrackPositionPercent = i / 100.0
                }).ToList()
            };
        }
    }
}
