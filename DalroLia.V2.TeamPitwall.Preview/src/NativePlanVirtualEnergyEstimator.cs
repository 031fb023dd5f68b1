/*
 * Adds lap-continuity tracking around `TeamPitwallVirtualEnergyEstimator`. A first observation, a
 * lap that goes backwards or a skipped lap resets both this wrapper and the inner estimator.
 * Observations stay marked partial until the lap number rises by exactly one, and the partial flag
 * is passed in the same argument as the pit-lane flag.
 */
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    internal sealed class NativePlanVirtualEnergyEstimator
    {
        private readonly TeamPitwallVirtualEnergyEstimator estimator = new TeamPitwallVirtualEnergyEstimator();
        private int lap = -1;
        private bool partial = true;

        public void Reset() { lap = -1; partial = true; estimator.Reset(); }
        public bool TryObserve(int currentLap, double energy, out double used, bool inPitLane = false)
        {
            used = double.NaN;
            if (currentLap < 0 || currentLap > 100000 || double.IsNaN(energy) || double.IsInfinity(energy) || energy < 0.0 || energy > 100.0) return false;
            // Example: laps 5 then 6 clear `partial` at lap 6. Laps 5 then 8 reset, so lap 8
            // counts as partial again.
            if (lap < 0 || currentLap < lap || currentLap > lap + 1) Reset();
            else if (currentLap == lap + 1) partial = false;
            lap = currentLap;
            return estimator.TryObserve(currentLap, energy, out used, inPitLane || partial);
        }
        public bool TryGetLatest(out double used) { return estimator.TryGetLatest(out used); }
    }
}
