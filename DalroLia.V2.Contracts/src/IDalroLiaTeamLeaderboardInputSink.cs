/*
 * Contract for a module that receives ModuleTeamLeaderboardSnapshot updates pushed into it.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaTeamLeaderboardInputSink
    {
        void UpdateTeamLeaderboard(ModuleTeamLeaderboardSnapshot snapshot);
    }
}
