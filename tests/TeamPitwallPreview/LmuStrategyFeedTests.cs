/*
 * Checks that the plugin reads the tyre choice from the game's pit menu through the local REST
 * server on port 6397. The menu has four wheel entries built from Wheel: the front two are set to
 * option 1, a new wet tyre, and the rear two to option 0, No Change, so two changed tyres of
 * compound WET are expected. The read is asynchronous, so after one data update the test polls
 * ReadLmuStrategy every 100 ms, 50 times, for up to five seconds.
 */
using System;
using System.IO;
using System.Threading;
using DalroLia.V2.Contracts;
using DalroLia.V2.SimHub;
using DalroLia.V2.Stubs.Lmu;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    [Collection("LMU REST 6397")]
    public class LmuStrategyFeedTests
    {
        /// <summary>
        /// Format string for one wheel entry: {0} is the wheel prefix and {1} the chosen option
        /// index; doubled braces become literal JSON braces.
        /// </summary>
        private const string Wheel = "{{\"name\":\"{0} TIRE:\",\"currentSetting\":{1},\"settings\":[{{\"text\":\"No Change\"}},{{\"text\":\"Wet New\",\"type\":\"Wet\",\"isUsed\":false}}]}}";

        [Fact]
        public void ThePluginReadsTheTyresChosenInTheGamesPitMenu()
        {
            string folder = TestFolders.New(), menu = Path.Combine(folder, "pitmenu.json");
            File.WriteAllText(menu, "[" + string.Format(Wheel, "FL", 1) + "," + string.Format(Wheel, "FR", 1) + "," + string.Format(Wheel, "RL", 0) + "," + string.Format(Wheel, "RR", 0) + "]");
            using (new LmuRest(6397, menu, Path.Combine(folder, "tyres.json"), Path.Combine(folder, "weather.json")))
            {
                var plugin = new DalroLiaV2Plugin();
                var manager = new PluginManager();
                plugin.Init(manager);
                var data = new GameData { GameRunning = true, GameName = "LMU", NewData = new StatusDataBase { SessionTypeName = "Race" } };
                plugin.DataUpdate(manager, ref data);
                ModuleLmuStrategySnapshot strategy = null;
                for (int i = 0; i < 50 && strategy == null; i++) { Thread.Sleep(100); strategy = plugin.ReadLmuStrategy(); }
                Assert.NotNull(strategy);
                Assert.True(strategy.CurrentTyreSelectionKnown);
                Assert.Equal(2, strategy.CurrentChangedTyres);
                Assert.Equal("WET", strategy.CurrentTyreCompound);
            }
        }
    }
}
