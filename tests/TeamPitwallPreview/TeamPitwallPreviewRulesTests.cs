/*
 * Checks the pit wall preview rules through the module's public surface. A module initialized
 * against a fresh user folder bounds its numeric and secret settings. Static predicates decide
 * when a proposal may be applied automatically or stays dismissed. A pit passage tracker drops a
 * measured pass once the driver changes. Each test builds its own module or tracker, so no state
 * carries between them.
 */
using System;
using DalroLia.V2.Core;
using DalroLia.V2.TeamPitwall.Preview;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    public class TeamPitwallPreviewRulesTests
    {
        /// <summary>
        /// Initializes the module with its id and the given user root before returning it, so every
        /// test only works with a module that is already set up.
        /// </summary>
        private static TeamPitwallPreviewModule Module(string userRoot)
        {
            var module = new TeamPitwallPreviewModule();
            module.Initialize(new ModuleContext("dalrolia.v2.teampitwall-preview", userRoot));
            return module;
        }

        [Fact]
        public void MinimumDriverMinutesStayWithinZeroAndSixHours()
        {
            TeamPitwallPreviewModule module = Module(TestFolders.New());
            // The accepted range is 0 to 360 minutes inclusive: -1 and 360.1 fall outside, NaN is
            // rejected as well, and 360 itself passes.
            Assert.False(module.SetSetting("MINIMUM_DRIVER_MINUTES", -1).Success);
            Assert.False(module.SetSetting("MINIMUM_DRIVER_MINUTES", 360.1).Success);
            Assert.False(module.SetSetting("MINIMUM_DRIVER_MINUTES", double.NaN).Success);
            Assert.True(module.SetSetting("MINIMUM_DRIVER_MINUTES", 45.26).Success);
            // The reply reports the value to one decimal, so 45.26 comes back as 45.3.
            Assert.Contains("45.3", module.SetSetting("MINIMUM_DRIVER_MINUTES", 45.26).Message);
            Assert.True(module.SetSetting("MINIMUM_DRIVER_MINUTES", 360).Success);
        }

        [Fact]
        public void TeamAccessCodeNeedsEightToOneHundredTwentyEightCharacters()
        {
            TeamPitwallPreviewModule module = Module(TestFolders.New());
            // The length bounds are inclusive: 7 and 129 characters fail, while 8 and 128 pass.
            Assert.False(module.SetSecretSetting("team-access", "1234567").Success);
            Assert.False(module.SetSecretSetting("team-access", new string('x', 129)).Success);
            Assert.True(module.SetSecretSetting("team-access", "12345678").Success);
            Assert.True(module.SetSecretSetting("team-access", new string('x', 128)).Success);
        }

        [Fact]
        public void AProposalIsHeldUntilItIsSafeAndSettled()
        {
            // Automatic application: 10 s stable, green flag, out of the pit lane, sure and low risk.
            Assert.True(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(10, "hoog", "laag", false, false, false));
            // 10 seconds passes while 9.9 fails, so the stable-time bound is inclusive; the
            // lowercase values above pass where the other cases use uppercase.
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(9.9, "HOOG", "LAAG", false, false, false));
            // Setting only the fifth flag is enough to block automatic application, even with 60
            // seconds stable.
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(60, "HOOG", "LAAG", false, true, false));
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(60, "MIDDEL", "LAAG", false, false, false));
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(60, "HOOG", "MIDDEL", false, false, true));
            // A dismissed proposal stays dismissed for its fingerprint, or for its decision in the same revision.
            Assert.True(TeamPitwallPreviewModule.ProposalDismissalMatches("f", "k", 3, "f", "x", 1));
            // The arguments run as current fingerprint, decision and revision, then the dismissed
            // ones. Different fingerprints still match here because decision k and revision 3 are
            // equal on both sides.
            Assert.True(TeamPitwallPreviewModule.ProposalDismissalMatches("g", "k", 3, "f", "k", 3));
            // Revision 4 against 3 breaks the match, so the same decision does not carry into a
            // new revision.
            Assert.False(TeamPitwallPreviewModule.ProposalDismissalMatches("g", "k", 4, "f", "k", 3));
        }

        [Fact]
        public void APitPassageOfOneDriverIsNotKeptForTheNextDriver()
        {
            var tracker = new PlannerPitPassageTracker();
            var start = new DateTime(2026, 6, 13, 14, 0, 0, DateTimeKind.Utc);
            // Builds a sample the given number of seconds after start, with matching Utc and
            // SourceUtc. Only pit state, driver and eligibility vary; every other field stays
            // fixed, so track, car, session or lap can't explain the result.
            Func<int, bool, string, bool, PlannerPitLossObservation> sample = (second, inPit, driver, eligible) => new PlannerPitLossObservation
            {
                Utc = start.AddSeconds(second), SourceUtc = start.AddSeconds(second), Eligible = eligible, QualityKnown = true, LapValid = true,
                PitKnown = true, InPit = inPit, Lap = 3, SpeedKmh = 100, Epoch = "1", Track = "Spa", Vehicle = "Hypercar", Driver = driver, Session = "RACE"
            };
            // Out, in, out for driver A is a complete pass, which the tracker reports as known.
            tracker.Observe(sample(0, false, "A", true), null);
            tracker.Observe(sample(1, true, "A", true), null);
            tracker.Observe(sample(2, false, "A", true), null);
            Assert.True(tracker.Snapshot().Known);

            // One sample that can't be used, then the next driver.
            tracker.Observe(sample(3, false, "A", false), null);
            tracker.Observe(sample(4, false, "B", true), null);

            // The pass measured for A is no longer reported once B is at the wheel.
            Assert.False(tracker.Snapshot().Known);
        }
    }
}
