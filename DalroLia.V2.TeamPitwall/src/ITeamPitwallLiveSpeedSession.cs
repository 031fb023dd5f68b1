/*
 * Declares a live session driven by caller-supplied delegates that return telemetry readings, each
 * nullable so a reading can be absent, plus a callback that takes server messages; Stop ends it.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    public interface ITeamPitwallLiveSpeedSession
    {
        bool Running { get; }
        string StatusText { get; }
        /// <summary>
        /// Failure comes back as false with text in error, not as an exception; Running and
        /// StatusText report state afterwards.
        /// </summary>
        bool Start(string endpoint,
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
