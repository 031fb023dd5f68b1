/*
 * Runs the built-in race replay scenarios; on failure, the assertion message lists the name and
 * observed result of each failed scenario.
 */
using System.Linq;
using DalroLia.V2.TeamPitwall.Preview;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    public class NativePlanRaceReplayTests
    {
        [Fact]
        public void BuiltInScenariosPass()
        {
            NativePlanReplayReport report = NativePlanRaceReplay.RunBuiltInScenarios();
            string failed = string.Join("\n", report.Results.Where(r => !r.Passed).Select(r => r.Name + ": " + r.Observed));
            Assert.True(report.Passed, failed);
        }
    }
}
