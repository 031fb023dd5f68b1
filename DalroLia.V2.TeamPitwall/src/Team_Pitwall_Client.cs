/*
 * Declares the contracts the Team Pitwall client is written against. The first is a message
 * transport whose progress is exposed through TeamPitwallTransportState. The second is a one-shot
 * probe that takes single telemetry readings for a team feed. The third is a live session that
 * pulls the same readings through delegates and passes parsed server messages to a callback.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    public interface ITeamPitwallTransport
    {
        TeamPitwallTransportState State { get; }
        bool BeginOpen(out string error);
        bool TrySend(string message, out string error);
        bool TryReceive(out string message, out string error);
        void Cancel();
        void Close();
    }

    public interface ITeamPitwallLocalFeedProbe
    {
        /// <summary>
        /// Every telemetry reading is nullable, so an absent value is passed as null rather than as
        /// a sentinel number.
        /// </summary>
        bool Run(
            string endpoint,
            string teamId,
            string driverAccess,
            string pitwallAccess,
            double? speedKmh,
            double? fuelLitres,
            double? fuelPerLap,
            int? currentLap,
            string sessionType,
            double? sessionTimeLeftSeconds,
            double? lastLapSeconds,
            double? bestLapSeconds,
            out TeamPitwallLocalFeedResult result,
            out string error);
    }

    public enum TeamPitwallTransportState
    {
        Closed,
        Opening,
        Open,
        Faulted,
        Cancelled
    }

    public interface ITeamPitwallLiveSpeedSession
    {
        bool Running { get; }
        string StatusText { get; }
        /// <summary>
        /// Readings arrive as delegates rather than values, so each call can yield a current
        /// reading while the session runs; receiveFeed takes each parsed TeamPitwallServerMessage.
        /// </summary>
        bool Start(
            string endpoint,
            string teamId,
            string driverAccess,
            string pitwallAccess,
            Func<double?> readSpeedKmh,
            Func<double?> readFuelLitres,
            Func<double?> readFuelPerLap,
            Func<int?> readCurrentLap,
            Func<string> readSessionType,
            Func<double?> readSessionTimeLeftSeconds,
            Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds,
            Action<TeamPitwallServerMessage> receiveFeed,
            out string error);
        void Stop();
    }
}
