/*
 * Projects the laps left in a race and the fuel or energy they need. Lap-limited races count from
 * the current lap; timed races divide time left by a plausible lap time and add a boundary lap.
 * RequiredResource turns a lap count into an amount with a reserve, and invalid input yields 0
 * laps or NaN.
 */
using System;

namespace DalroLia.V2.Contracts
{
    public static class RaceFinishPolicy
    {
        public const double ResourceReserveLaps = 1.0;
        public const int TimedBoundaryLaps = 1;

        /// <summary>
        /// Example: 20 total laps on lap 18 gives 3, since the current lap counts; lap 0 or past
        /// the total gives 0.
        /// </summary>
        public static int ProjectRemainingLaps(int totalLaps, int currentLap, double timeLeftSeconds, double playerLapSeconds, double leaderLapSeconds)
        {
            if (totalLaps > 0)
                return currentLap > 0 && currentLap <= totalLaps ? totalLaps - currentLap + 1 : 0;
            return ProjectTimedRemainingLaps(timeLeftSeconds, playerLapSeconds, leaderLapSeconds);
        }

        public static int ProjectTimedRemainingLaps(double timeLeftSeconds, double playerLapSeconds, double leaderLapSeconds)
        {
            if (!Finite(timeLeftSeconds) || timeLeftSeconds < 0.0)
                return 0;
            // The leader's lap is preferred; the player's is used only when the leader's falls
            // outside 20 to 1800 seconds.
            double lap = LapTime(leaderLapSeconds) ? leaderLapSeconds : playerLapSeconds;
            if (!LapTime(lap))
                return 0;
            // Example: 600 s left at 95 s per lap gives ceil(6.32) + 1 = 8.
            double estimate = Math.Ceiling(timeLeftSeconds / lap) + TimedBoundaryLaps;
            return Finite(estimate) && estimate <= int.MaxValue ? (int)estimate : 0;
        }

        // The requirement is the remaining laps plus a reserve of at least one
        // extra lap of consumption, or the configured reserve if that is larger.
        public static double RequiredResource(double remainingLaps, double consumptionPerLap, double configuredReserve)
        {
            if (!Finite(remainingLaps) || remainingLaps <= 0.0 || !Finite(consumptionPerLap) || consumptionPerLap <= 0.0 || !Finite(configuredReserve) || configuredReserve < 0.0)
                return double.NaN;
            // Example: 10 laps at 3.0 per lap with reserve 2 gives 30 + max(3, 2) = 33.
            double required = remainingLaps * consumptionPerLap + Math.Max(ResourceReserveLaps * consumptionPerLap, configuredReserve);
            return Finite(required) ? required : double.NaN;
        }

        private static bool LapTime(double seconds) { return Finite(seconds) && seconds >= 20.0 && seconds <= 1800.0; }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
