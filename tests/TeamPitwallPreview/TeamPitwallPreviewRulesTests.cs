using System;
using DalroLia.V2.Core;
using DalroLia.V2.TeamPitwall.Preview;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwallPreview
{
    public class TeamPitwallPreviewRulesTests
    {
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
            Assert.False(module.SetSetting("MINIMUM_DRIVER_MINUTES", -1).Success);
            Assert.False(module.SetSetting("MINIMUM_DRIVER_MINUTES", 360.1).Success);
            Assert.False(module.SetSetting("MINIMUM_DRIVER_MINUTES", double.NaN).Success);
            Assert.True(module.SetSetting("MINIMUM_DRIVER_MINUTES", 45.26).Success);
            Assert.Contains("45.3", module.SetSetting("MINIMUM_DRIVER_MINUTES", 45.26).Message);
            Assert.True(module.SetSetting("MINIMUM_DRIVER_MINUTES", 360).Success);
        }

        [Fact]
        public void TeamAccessCodeNeedsEightToOneHundredTwentyEightCharacters()
        {
            TeamPitwallPreviewModule module = Module(TestFolders.New());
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
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(9.9, "HOOG", "LAAG", false, false, false));
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(60, "HOOG", "LAAG", false, true, false));
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(60, "MIDDEL", "LAAG", false, false, false));
            Assert.False(TeamPitwallPreviewModule.SafeAutomaticProposalEligible(60, "HOOG", "MIDDEL", false, false, true));
            // A dismissed proposal stays dismissed for its fingerprint, or for its decision in the same revision.
            Assert.True(TeamPitwallPreviewModule.ProposalDismissalMatches("f", "k", 3, "f", "x", 1));
            Assert.True(TeamPitwallPreviewModule.ProposalDismissalMatches("g", "k", 3, "f", "k", 3));
            Assert.False(TeamPitwallPreviewModule.ProposalDismissalMatches("g", "k", 4, "f", "k", 3));
        }
    }
}
