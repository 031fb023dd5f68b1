using System;
using System.IO;
using System.Threading;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.Stubs.TeamServer;
using DalroLia.V2.TeamPitwall.Preview;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    [Collection("Server address settings")]
    public class TeamPitwallPreviewModuleTests
    {
        private static TeamPitwallPreviewModule StartModule()
        {
            var module = new TeamPitwallPreviewModule();
            module.Initialize(new ModuleContext("dalrolia.v2.teampitwall-preview", TestFolders.New()));
            module.Start();
            return module;
        }

        [Fact]
        public void TestLocalFeedGetsTeamLiveFromTheLocalServer()
        {
            // The local server package folder beside the host, as the build lays it out.
            string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalroLia2", "TeamServer");
            Directory.CreateDirectory(package);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TeamServerStandIn.exe"), Path.Combine(package, "TeamServerStandIn.exe"), true);
            TeamPitwallPreviewModule module = StartModule();
            try
            {
                // Without the server the action checks the module's own sample packets.
                var sample = module.ExecuteAction("test-local-feed");
                Assert.True(sample.Success, sample.Message);
                Assert.Equal("Alex Demo", module.GetPropertyValue("DalroLia.Team.DriverName"));
                var started = module.ExecuteAction("toggle-local-server");
                Assert.True(started.Success, started.Message);
                var feed = module.ExecuteAction("test-local-feed");
                Assert.True(feed.Success, feed.Message);
                Assert.Equal("TEAM LIVE", module.GetPropertyValue("DalroLia.Team.FeedStatus"));
                Assert.Equal(2, module.GetPropertyValue("DalroLia.Team.CarsCount"));
                Assert.True(module.ExecuteAction("clear-local-feed").Success);
                Assert.NotEqual("TEAM LIVE", module.GetPropertyValue("DalroLia.Team.FeedStatus"));
            }
            finally { module.ExecuteAction("toggle-local-server"); module.Stop(); }
        }

        [Fact]
        public void PlanEditReachesThePlanServerAndComesBackInTheNextPlanState()
        {
            using (var server = new TeamServerStandIn(0, null, null))
            {
                Environment.SetEnvironmentVariable("DALROLIA_PLAN_SERVER", server.PlanEndpoint);
                Environment.SetEnvironmentVariable("DALROLIA_TEAM_SERVER", server.TeamEndpoint);
                TeamPitwallPreviewModule module = StartModule();
                try
                {
                    Assert.True(module.SetSecretSetting("team-access", "team-code-1234").Success);
                    Assert.True(module.SetTextSetting("member-name", "Anna").Success);
                    Assert.True(module.ExecuteAction("native-plan").Success);
                    Assert.True(WaitFor(module, () => Equals(module.GetPropertyValue("DalroLia.Team.Plan.Revision"), 0L)), "geen PLAN_STATE");
                    var add = module.ExecuteAction("native-plan-add");
                    Assert.True(add.Success, add.Message);
                    Assert.True(WaitFor(module, () => Equals(module.GetPropertyValue("DalroLia.Team.Plan.Count"), 1)), "geen nieuwe PLAN_STATE");
                    Assert.Equal(1L, module.GetPropertyValue("DalroLia.Team.Plan.Revision"));
                    Assert.Equal("Anna", module.GetPropertyValue("DalroLia.Team.Plan.Row01.Driver"));
                    Assert.True(module.ExecuteAction("native-plan-next").Success);
                    Assert.True(module.ExecuteAction("toggle-live-pitwall").Success);
                }
                finally
                {
                    module.Stop();
                    Environment.SetEnvironmentVariable("DALROLIA_PLAN_SERVER", null);
                    Environment.SetEnvironmentVariable("DALROLIA_TEAM_SERVER", null);
                }
            }
        }

        [Fact]
        public void LeaderboardAndLmuStopsOfTheLocalDriverReachTrafficAndPitStopMemory()
        {
            var context = new ModuleContext("dalrolia.v2.teampitwall-preview", TestFolders.New(), () => 180d, () => 60d, () => 3.2, () => 12,
                () => "lmgt3", () => "Race", () => 3000d, () => 122d, () => 121d, () => 70d, null, () => 110d, () => 0, null, null,
                readLmuStrategy: () => new ModuleLmuStrategySnapshot
                {
                    TimestampUtc = DateTime.UtcNow,
                    Teams = new[] { new ModuleLmuStrategyTeam { TeamName = "DalroLia", Stops = new[] { new ModuleLmuStrategyStop { Driver = "Anna", Lap = 10, StopSeconds = 48, TyreSelectionKnown = true, ChangedTyres = 4 } } } }
                });
            context.DebriefContextReader = () => new ModuleDebriefContext { Driver = "Anna", IsLiveTelemetry = true, TimestampUtc = DateTime.UtcNow.AddMilliseconds(-100), Circuit = "Silverstone" };
            context.ContentTelemetryReader = () => new ModuleContentTelemetrySnapshot { Connected = true, TimestampUtc = DateTime.UtcNow.AddMilliseconds(-100), TrackIdentifier = "silverstone", VehicleIdentifier = "lmgt3", SessionType = "Race", PlayerName = "Anna" };
            var module = new TeamPitwallPreviewModule();
            module.Initialize(context);
            module.Start();
            try
            {
                Assert.True(module.SetTextSetting("member-name", "Anna").Success);
                // Frames arrive once a second, as SimHub feeds them; the first race tick opens the live session.
                for (int tick = 0; tick < 3; tick++)
                {
                    if (tick > 0) Thread.Sleep(1100);
                    module.UpdateTeamLeaderboard(new ModuleTeamLeaderboardSnapshot
                    {
                        TimestampUtc = DateTime.UtcNow,
                        Cars = new[]
                        {
                            new ModuleTeamLeaderboardCar { Driver = "Anna", Team = "DalroLia", ClassName = "LMGT3", IsPlayer = true, Position = 8, ClassPosition = 5, GapToLeaderSeconds = 30, LastLapSeconds = 122 },
                            new ModuleTeamLeaderboardCar { Driver = "Rivaal", Team = "Rivaal", ClassName = "LMGT3", Position = 1, ClassPosition = 1, GapToLeaderSeconds = 0, LastLapSeconds = 121 }
                        }
                    });
                    module.DataUpdate();
                }
                Assert.Equal(5, module.GetPropertyValue("DalroLia.Team.Plan.RaceReportClassPosition"));
                Assert.Equal(1, module.GetPropertyValue("DalroLia.Team.Plan.LmuServiceSamples"));
                Assert.Equal(48d, module.GetPropertyValue("DalroLia.Team.Plan.LmuServiceLatestSeconds"));
            }
            finally { module.Stop(); }
        }

        private static bool WaitFor(TeamPitwallPreviewModule module, Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                module.DataUpdate();
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
