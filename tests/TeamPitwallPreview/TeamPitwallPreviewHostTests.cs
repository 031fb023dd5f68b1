/*
 * Runs the host example over the sample frames with the team pitwall preview module enabled by its
 * state file. It then checks the printed role and plan status, and that the module wrote a start
 * line to its own log.
 */
using System.IO;
using DalroLia.V2.Tests.SimHub;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    public class TeamPitwallPreviewHostTests
    {
        [Fact]
        public void HostExampleLoadsTheModuleAndPublishesTeamAndPlanProperties()
        {
            string home = TestFolders.New();
            string state = Path.Combine(home, "DalroLia2", "Config", "ModuleState");
            Directory.CreateDirectory(state);
            // The enabled flag is a file named after the module id in Config/ModuleState under the
            // home folder.
            File.WriteAllText(Path.Combine(state, "dalrolia.v2.teampitwall-preview.enabled"), "true");

            string output = HostRun.Run(home, Path.Combine(TestFolders.SimHub, "sample-frames.jsonl"));

            Assert.Contains("DalroLia.Team.Role = PITWALL", output);
            Assert.Contains("DalroLia.Team.Plan.Status = Stintplan niet verbonden", output);
            Assert.Contains("gestart", File.ReadAllText(Path.Combine(home, "DalroLia2", "Logs", "Modules", "dalrolia.v2.teampitwall-preview", "module.log")));
        }
    }
}
