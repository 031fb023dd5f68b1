/*
 * Loads plan-state JSON built by Plan and Stint into NativePlanView and checks the properties it
 * publishes under the DalroLia.Team.Plan. prefix. The tests cover the current and next stint on a
 * race clock, paging of stint rows, clearing, and refusal of plans for another team or with an
 * unknown driver.
 */
using System.Linq;
using DalroLia.V2.TeamPitwall.Preview;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    public class NativePlanViewTests
    {
        private const string Prefix = "DalroLia.Team.Plan.";

        /// <summary>
        /// Wraps the stints in a revision-4 plan for event E and team T whose roster has drivers a
        /// and b.
        /// </summary>
        private static string Plan(params string[] stints)
        {
            return "{\"type\":\"PLAN_STATE\",\"version\":3,\"eventId\":\"E\",\"teamId\":\"T\",\"revision\":4,\"plan\":{\"version\":1,\"minimumMinutes\":20," +
                "\"drivers\":[{\"id\":\"a\",\"name\":\"Anna\"},{\"id\":\"b\",\"name\":\"Bram\"}],\"stints\":[" + string.Join(",", stints) + "]}}";
        }

        /// <summary>
        /// Builds one stint with an empty note; minutes and pitSeconds are written as bare numbers.
        /// </summary>
        private static string Stint(string driver, int minutes, int pit, string tyres)
        {
            return "{\"driver\":\"" + driver + "\",\"minutes\":" + minutes + ",\"pitSeconds\":" + pit + ",\"tyres\":\"" + tyres + "\",\"note\":\"\"}";
        }

        [Fact]
        public void ThreeStintPlanOnTheRaceClockGivesCurrentAndNextStint()
        {
            var view = new NativePlanView();
            // S1 0-3600, pit 50, S2 3650-6350, pit 40, S3 6390-8190: 4190 s left is 4000 s in.
            Assert.True(view.Load(Plan(Stint("a", 60, 50, "all"), Stint("b", 45, 40, "left"), Stint("a", 30, 0, "none")), "E", "T", 0, 4190d, 0d, 1));
            // The total is 3600 + 50 + 2700 + 40 + 1800 = 8190 s. Stint 2 runs 3650 to 6350, so
            // 2350 s remain at 4000 s. Its 6350 s end is 01:45:50, and its 40 s stop is the
            // upcoming one.
            Assert.Equal(8190d, view.Value(Prefix + "TotalSeconds"));
            Assert.Equal(2, view.Value(Prefix + "CurrentNumber"));
            Assert.Equal("Bram", view.Value(Prefix + "CurrentDriver"));
            Assert.Equal("Anna", view.Value(Prefix + "NextDriver"));
            Assert.Equal(2350d, view.Value(Prefix + "CurrentRemainingSeconds"));
            Assert.Equal("01:45:50", view.Value(Prefix + "NextPitAt"));
            Assert.Equal(40d, view.Value(Prefix + "UpcomingStopPitSeconds"));
            Assert.Equal(2, view.Value(Prefix + "TyresPlanned"));

            // Clear drops every published value and the roster, while Count reads 0 rather than
            // null.
            view.Clear("Stintplan niet verbonden");
            Assert.Null(view.Value(Prefix + "CurrentDriver"));
            Assert.Null(view.Value(Prefix + "Row01.Driver"));
            Assert.Equal(0, view.Value(Prefix + "Count"));
            Assert.Empty(view.RosterDrivers());
        }

        [Fact]
        public void SecondPageShowsTheSeventhStint()
        {
            var view = new NativePlanView();
            string[] stints = Enumerable.Range(0, 7).Select(i => Stint(i % 2 == 0 ? "a" : "b", 30, i == 6 ? 0 : 45, "all")).ToArray();
            // Seven stints make two pages, and page index 1 starts at stint 7, so a page holds six
            // rows; an unused row reads number 0.
            Assert.True(view.Load(Plan(stints), "E", "T", 1, null));
            Assert.Equal(2, view.Value(Prefix + "Pages"));
            Assert.Equal(7, view.Value(Prefix + "Row01.Number"));
            Assert.Equal("Anna", view.Value(Prefix + "Row01.Driver"));
            Assert.Equal(0, view.Value(Prefix + "Row02.Number"));
        }

        [Fact]
        public void APlanForAnotherTeamOrWithAnUnknownDriverIsRefused()
        {
            var view = new NativePlanView();
            // Team Other does not match T, and driver x is not on the roster; neither load leaves
            // any rows.
            Assert.False(view.Load(Plan(Stint("a", 60, 0, "none")), "E", "Other", 0, null));
            Assert.False(view.Load(Plan(Stint("x", 60, 0, "none")), "E", "T", 0, null));
            Assert.Equal(0, view.Value(Prefix + "Count"));
        }
    }
}
