using System;
using System.IO;
using System.Threading;
using DalroLia.V2.Contracts;
using DalroLia.V2.SimHub;
using DalroLia.V2.Stubs.Lmu;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

namespace DalroLia.V2.Tests.Debrief
{
    /// <summary>Tests that serve the game's REST API on its fixed port share one collection, run one at a time.</summary>
    [Collection("LMU REST 6397")]
    public class DebriefContextTests
    {
        private const string Weather = "{{\"trackName\":\"Circuit de la Sarthe\",\"session\":\"RACE1\",\"raining\":{0},\"averagePathWetness\":{1},\"maxPathWetness\":{2}}}";

        [Fact]
        public void ThePluginsDebriefContextCarriesSimHubDataAndTheGamesSessionWeather()
        {
            string folder = TestFolders.New(), weather = Path.Combine(folder, "weather.json"), menu = Path.Combine(folder, "pitmenu.json");
            File.WriteAllText(menu, "[]");
            File.WriteAllText(weather, string.Format(System.Globalization.CultureInfo.InvariantCulture, Weather, 0, 0, 0));
            using (new LmuRest(6397, menu, Path.Combine(folder, "tyres.json"), weather))
            {
                var plugin = new DalroLiaV2Plugin();
                var manager = new PluginManager();
                plugin.Init(manager);
                var data = new GameData { GameRunning = true, GameName = "LMU", NewData = new StatusDataBase { PlayerName = "Jan Smit", TrackName = "Circuit de la Sarthe", SessionTypeName = "Race", AirTemperature = 21, RoadTemperature = 30, CarDamagesAvg = 1.5, TCLevel = 3, ABSLevel = 2, BrakeBias = 54.5, CurrentSectorIndex = 2, Sector1LastLapTime = TimeSpan.FromSeconds(31.2) } };
                plugin.DataUpdate(manager, ref data);

                ModuleDebriefContext dry = Read(plugin, c => c.RainPercent.HasValue);
                Assert.Equal("Jan Smit", dry.Driver);
                Assert.Equal("Circuit de la Sarthe", dry.Circuit);
                Assert.Equal(21.0, dry.AirCelsius);
                Assert.Equal(30.0, dry.RoadCelsius);
                Assert.Equal(1.5, dry.Damage);
                Assert.Equal("3", dry.TractionControl);
                Assert.Equal("2", dry.AbsLevel);
                Assert.Equal(54.5, dry.BrakeBiasPercent);
                Assert.Equal(31.2, dry.Sector1LastSeconds);
                Assert.Null(dry.Sector2LastSeconds);
                Assert.Equal(0.0, dry.RainPercent);
                Assert.Equal(false, dry.RainDetected);
                Assert.Equal(0.0, dry.MaximumPathWetnessRaw);

                File.WriteAllText(weather, string.Format(System.Globalization.CultureInfo.InvariantCulture, Weather, 0.4, 0.2, 0.5));
                ModuleDebriefContext wet = Read(plugin, c => c.RainDetected == true);
                Assert.Null(wet.RainPercent);
                Assert.Equal(0.2, wet.AveragePathWetnessRaw);
                Assert.Equal(0.5, wet.MaximumPathWetnessRaw);
            }
        }

        /// <summary>Reads the context until it shows the weather asked for (the plug-in fetches it in the background).</summary>
        private static ModuleDebriefContext Read(DalroLiaV2Plugin plugin, Func<ModuleDebriefContext, bool> until)
        {
            ModuleDebriefContext context = null;
            for (int i = 0; i < 50 && (context == null || !until(context)); i++)
            {
                Thread.Sleep(100);
                context = plugin.Host.DebriefContextReader();
            }
            return context;
        }
    }
}
