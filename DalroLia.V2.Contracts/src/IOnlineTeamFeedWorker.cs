/*
 * Contract for a team feed worker: initialize it with a nonce, start it for an event and team,
 * offer it live and leaderboard snapshots, and take data and cars packets from it as strings.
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
