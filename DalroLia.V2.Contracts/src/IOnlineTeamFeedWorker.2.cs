/*
 * Feed worker contract with Initialize, Start and Stop. It is offered a live snapshot and a
 * leaderboard snapshot together and hands out separate data and cars packets as strings.
 */
using System;
namespace DalroLia.V2.Contracts
{
    public interface IOnlineTeamFeedWorker
    {
        void Initialize(string nonce);
        void Start(string eventId, string teamId, string token, DateTime expiresUtc, string nodeId);
        void Stop();
        bool Running { get; }
        string Status { get; }
        void Offer(ModuleTeamLiveSnapshot telemetry, ModuleTeamLeaderboardSnapshot cars);
        string TakeDataPacket();
        string TakeCarsPacket();
    }
}
