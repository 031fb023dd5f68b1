using System;
using System.IO;
using System.Threading;
using DalroLia.V2.Core;
using DalroLia.V2.Stubs.TeamServer;
using DalroLia.V2.TeamPitwall.Preview;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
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
                }
                finally { module.Stop(); Environment.SetEnvironmentVariable("DALROLIA_PLAN_SERVER", null); }
            }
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
