/*
 * Drives TeamPitwallPreviewModule through its actions, settings and properties, each test starting
 * it with its own ModuleContext. The first test copies the team server program beside the host. It
 * checks the local feed from sample packets and then from that server, and runs live telemetry for
 * five seconds. A second test points the plan and team environment variables at a local server and
 * edits the plan through actions. A third supplies leaderboard and LMU stop data through context
 * readers and frames. The last swaps the online feed's worker by reflection to count calls that
 * cross to it. The collection keeps these tests from running in parallel with others that change
 * server address settings.
 */
using System;
using System.IO;
using System.Reflection;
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
        /// <summary>
        /// Initializes with the module id and a fresh folder, then starts, in that order.
        /// </summary>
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
            // Overwrite is true, so repeated runs replace the copy.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TeamServerStandIn.exe"), Path.Combine(package, "TeamServerStandIn.exe"), true);
            TeamPitwallPreviewModule module = StartModule();
            try
            {
                // Without the server the action checks the module's own sample packets.
                var sample = module.ExecuteAction("test-local-feed");
                Assert.True(sample.Success, sample.Message);
                Assert.Equal("Alex Demo", module.GetPropertyValue("DalroLia.Team.DriverName"));
                // This starts the local server; the same toggle in finally turns it off again
                // before Stop.
                var started = module.ExecuteAction("toggle-local-server");
                Assert.True(started.Success, started.Message);
                var feed = module.ExecuteAction("test-local-feed");
                Assert.True(feed.Success, feed.Message);
                Assert.Equal("TEAM LIVE", module.GetPropertyValue("DalroLia.Team.FeedStatus"));
                Assert.Equal(2, module.GetPropertyValue("DalroLia.Team.CarsCount"));
                // Clearing the feed must drop the TEAM LIVE status.
                Assert.True(module.ExecuteAction("clear-local-feed").Success);
                Assert.NotEqual("TEAM LIVE", module.GetPropertyValue("DalroLia.Team.FeedStatus"));
                // Live telemetry runs past the 16 echoes the driver connection can queue (5 Hz).
                Assert.True(module.ExecuteAction("toggle-live-speed").Success);
                Thread.Sleep(5000);
                // Five seconds at 5 Hz is about 25 echoes, past the 16 that can queue; the second
                // toggle must still report a full stop.
                Assert.Equal("Live telemetrie is volledig gestopt.", module.ExecuteAction("toggle-live-speed").Message);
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
                    // The access code and member name are set before native-plan joins the plan.
                    Assert.True(module.SetSecretSetting("team-access", "team-code-1234").Success);
                    Assert.True(module.SetTextSetting("member-name", "Anna").Success);
                    Assert.True(module.ExecuteAction("native-plan").Success);
                    // WaitFor runs DataUpdate before each check; the revision is compared as a
                    // long (0L), because Equals on a boxed int would not match.
                    Assert.True(WaitFor(module, () => Equals(module.GetPropertyValue("DalroLia.Team.Plan.Revision"), 0L)), "geen PLAN_STATE");
                    var add = module.ExecuteAction("native-plan-add");
                    Assert.True(add.Success, add.Message);
                    Assert.True(WaitFor(module, () => Equals(module.GetPropertyValue("DalroLia.Team.Plan.Count"), 1)), "geen nieuwe PLAN_STATE");
                    Assert.Equal(1L, module.GetPropertyValue("DalroLia.Team.Plan.Revision"));
                    Assert.Equal("Anna", module.GetPropertyValue("DalroLia.Team.Plan.Row01.Driver"));
                    // The driver menu for row 1 lists only the one member: option 2 is hidden, and
                    // choosing it fails with the unavailable-driver status.
                    Assert.True(module.ExecuteAction("native-plan-menu-open-driver-1").Success);
                    Assert.Equal("driver", module.GetPropertyValue("DalroLia.Team.Plan.MenuType"));
                    Assert.Equal(1, module.GetPropertyValue("DalroLia.Team.Plan.MenuRow"));
                    Assert.Equal("Anna", module.GetPropertyValue("DalroLia.Team.Plan.MenuOption01Label"));
                    Assert.Equal(false, module.GetPropertyValue("DalroLia.Team.Plan.MenuOption02Visible"));
                    Assert.False(module.ExecuteAction("native-plan-menu-choice-2").Success);
                    Assert.Equal("Deze coureur is niet beschikbaar.", module.GetPropertyValue("DalroLia.Team.Plan.EditStatus"));
                    Assert.True(module.ExecuteAction("native-plan-next").Success);
                    Assert.True(module.ExecuteAction("toggle-live-pitwall").Success);
                }
                finally
                {
                    module.Stop();
                    // Cleared after Stop, so later tests do not inherit the server addresses.
                    Environment.SetEnvironmentVariable("DALROLIA_PLAN_SERVER", null);
                    Environment.SetEnvironmentVariable("DALROLIA_TEAM_SERVER", null);
                }
            }
        }

        [Fact]
        public void LeaderboardAndLmuStopsOfTheLocalDriverReachTrafficAndPitStopMemory()
        {
            // The positional readers return fixed values and the nulls leave those readers unset;
            // the LMU strategy reports one team stop of 48 s with four changed tyres.
            var context = new ModuleContext("dalrolia.v2.teampitwall-preview", TestFolders.New(), () => 180d, () => 60d, () => 3.2, () => 12,
                () => "lmgt3", () => "Race", () => 3000d, () => 122d, () => 121d, () => 70d, null, () => 110d, () => 0, null, null,
                readLmuStrategy: () => new ModuleLmuStrategySnapshot
                {
                    TimestampUtc = DateTime.UtcNow,
                    Teams = new[] { new ModuleLmuStrategyTeam { TeamName = "DalroLia", Stops = new[] { new ModuleLmuStrategyStop { Driver = "Anna", Lap = 10, StopSeconds = 48, TyreSelectionKnown = true, ChangedTyres = 4 } } } }
                });
            // The debrief and content readers name the same driver as the member-name setting,
            // with timestamps 100 ms old.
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
                    // Sleeping 1.1 s keeps successive frames more than a second apart.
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
                // Class position 5 is the player's car, and the single LMU stop is counted once
                // with its 48 seconds.
                Assert.Equal(5, module.GetPropertyValue("DalroLia.Team.Plan.RaceReportClassPosition"));
                Assert.Equal(1, module.GetPropertyValue("DalroLia.Team.Plan.LmuServiceSamples"));
                Assert.Equal(48d, module.GetPropertyValue("DalroLia.Team.Plan.LmuServiceLatestSeconds"));
            }
            finally { module.Stop(); }
        }

        [Fact]
        public void AFrameOffersThePitLaneToTheTeamFeedAndItsReadsCrossToTheWorkerOnce()
        {
            // The brake telemetry reader reports the car in the pit lane.
            var context = new ModuleContext("dalrolia.v2.teampitwall-preview", TestFolders.New(), () => 60d, () => 40d, () => 3.4, () => 6,
                () => "lmh", () => "Race", () => 3000d, () => 123d, () => 122d, () => 70d,
                () => new ModuleBrakeTelemetrySnapshot { TimestampUtc = DateTime.UtcNow, InPitLane = true }, () => 100d, () => 0, null, null);
            context.DebriefContextReader = () => new ModuleDebriefContext { Driver = "Anna", TimestampUtc = DateTime.UtcNow };
            var module = new TeamPitwallPreviewModule();
            module.Initialize(context);
            module.Start();
            Assert.True(module.SetTextSetting("member-name", "Anna").Success);
            // The worker that runs in its own AppDomain, replaced by one that counts the calls.
            var worker = new CountingFeedWorker();
            // Reflection reaches the private _onlineTeamFeed field and replaces its worker field;
            // if either name does not match, GetField returns null and the next call throws.
            object feed = typeof(TeamPitwallPreviewModule).GetField("_onlineTeamFeed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
            feed.GetType().GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(feed, worker);
            try
            {
                // One frame must offer the pit-lane flag to the worker.
                module.DataUpdate();
                Assert.True(worker.Offered.InPitLane);
                // After the reset, reading every property must touch the worker exactly once, so
                // all properties share one read across it.
                worker.Calls = 0;
                foreach (string name in module.PropertyNames) module.GetPropertyValue(name);
                Assert.Equal(1, worker.Calls);
            }
            finally { module.Stop(); }
        }

        /// <summary>
        /// Counts each call to Running, Status, Offer and the two Take methods, and keeps the last
        /// offered telemetry; Initialize, Start and Stop are not counted.
        /// </summary>
        private sealed class CountingFeedWorker : IOnlineTeamFeedWorker
        {
            public int Calls;
            public ModuleTeamLiveSnapshot Offered;
            public bool Running { get { Calls++; return true; } }
            public string Status { get { Calls++; return "LIVE"; } }
            public void Initialize(string nonce) { }
            public void Start(string eventId, string teamId, string token, DateTime expiresUtc, string nodeId) { }
            public void Stop() { }
            public void Offer(ModuleTeamLiveSnapshot telemetry, ModuleTeamLeaderboardSnapshot cars) { Calls++; Offered = telemetry; }
            public string TakeDataPacket() { Calls++; return null; }
            public string TakeCarsPacket() { Calls++; return null; }
        }

        /// <summary>
        /// Up to 100 rounds of DataUpdate followed by a check, 100 ms apart, so about ten seconds.
        /// </summary>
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
