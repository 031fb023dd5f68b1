/*
 * Feeds the plugin two SimHub frames and reads the content telemetry its host publishes. The first
 * frame checks the mapping: the car model becomes a lower-case hyphenated vehicle id while the raw
 * name is kept, and a track position of 0.25 becomes 25 percent. Reading twice keeps the same
 * connection epoch. A second frame with another track id must move the epoch.
 */
using DalroLia.V2.Contracts;
using DalroLia.V2.SimHub;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    public class ContentTelemetryFeedTests
    {
        [Fact]
        public void ThePluginsContentTelemetryNamesTrackCarSessionAndDriverAndMovesItsEpochOnAChange()
        {
            var plugin = new DalroLiaV2Plugin();
            var manager = new PluginManager();
            plugin.Init(manager);
            var data = new GameData { GameRunning = true, GameName = "LMU", NewData = new StatusDataBase { TrackId = "silverstone", TrackName = "Silverstone", CarModel = "Porsche 911 LMGT3", SessionTypeName = "Race", PlayerName = "Anna", TrackPositionPercent = 0.25 } };
            plugin.DataUpdate(manager, ref data);
            ModuleContentTelemetrySnapshot first = plugin.Host.ReadContentTelemetry();
            Assert.True(first.Connected);
            Assert.Equal("silverstone", first.TrackIdentifier);
            Assert.Equal("porsche-911-lmgt3", first.VehicleIdentifier);
            Assert.Equal("Porsche 911 LMGT3", first.RawVehicleIdentifier);
            Assert.Equal("Race", first.SessionType);
            Assert.Equal("Anna", first.PlayerName);
            Assert.Equal(25.0, first.LapDistancePercent);
            // A second read with no new frame must keep the same epoch.
            Assert.Equal(first.ConnectionEpoch, plugin.Host.ReadContentTelemetry().ConnectionEpoch);

            // Only the track id differs from the first frame in the fields that are checked.
            data = new GameData { GameRunning = true, GameName = "LMU", NewData = new StatusDataBase { TrackId = "spa", CarModel = "Porsche 911 LMGT3", SessionTypeName = "Race", PlayerName = "Anna" } };
            plugin.DataUpdate(manager, ref data);
            Assert.NotEqual(first.ConnectionEpoch, plugin.Host.ReadContentTelemetry().ConnectionEpoch);
        }
    }
}
