/*
 * Declares a one-shot probe that takes fixed telemetry values instead of delegates, returns
 * success as a bool, and gives the outcome through result and any failure through error.
 */
namespace DalroLia.V2.TeamPitwall
{
    public interface ITeamPitwallLocalFeedProbe
    {
        bool Run(string endpoint,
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
}
