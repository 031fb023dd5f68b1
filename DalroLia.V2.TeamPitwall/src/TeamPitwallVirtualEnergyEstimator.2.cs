/*
 * Estimates energy used per lap from a stream of lap number and energy percent samples. The first
 * sample of a lap records its starting energy, and later samples in the same lap only watch for a
 * rise. The first sample of the next lap closes the lap, with usage equal to start minus end. A
 * lap number that jumps or goes back restarts tracking and drops the latest value, and Reset
 * clears everything.
 */
namespace DalroLia.V2.TeamPitwall
{
    /// <summary>Bepaalt geldig verbruik per ronde uit complete lokale ronden.</summary>
    public sealed class TeamPitwallVirtualEnergyEstimator
    {
        /// <summary>
        /// A rise of more than 0.05 points within one lap marks the lap invalid, e.g. 40.00 then
        /// 40.06. Smaller rises are ignored.
        /// </summary>
        private const double RechargeTolerancePercent = 0.05;
        /// <summary>
        /// Usage above 50 points per lap is never reported, either by TryObserve or by
        /// TryGetLatest.
        /// </summary>
        private const double MaximumUsagePerLapPercent = 50.0;

        private int _currentLap = -1;
        private double _energyAtLapStart = double.NaN;
        private double _lastEnergyPercent = double.NaN;
        private double _latestUsagePerLap = double.NaN;
        private bool _lapInvalid;

        public bool TryObserve(int currentLap, double energyPercent, out double usagePerLapPercent)
        {
            usagePerLapPercent = double.NaN;
            // Samples outside lap 0–100000 or energy 0–100, or NaN or infinite, are dropped
            // without touching any state.
            if (currentLap < 0 || currentLap > 100000 || double.IsNaN(energyPercent) || double.IsInfinity(energyPercent) || energyPercent < 0.0 || energyPercent > 100.0) return false;

            if (_currentLap < 0)
            {
                BeginLap(currentLap, energyPercent);
                return false;
            }
            if (currentLap == _currentLap)
            {
                if (!double.IsNaN(_lastEnergyPercent) && energyPercent > _lastEnergyPercent + RechargeTolerancePercent)
                    _lapInvalid = true;
                _lastEnergyPercent = energyPercent;
                return false;
            }
            // Any change other than +1, including going back, clears the latest value and starts a
            // fresh lap with no result.
            if (currentLap != _currentLap + 1)
            {
                _latestUsagePerLap = double.NaN;
                BeginLap(currentLap, energyPercent);
                return false;
            }

            // Example: a lap starts at 80.0 and the next lap begins at 76.5, so usage is 3.5 and
            // valid. An end at 80.0 or above gives no value, but the next lap still starts from
            // that sample.
            double usage = _energyAtLapStart - energyPercent;
            bool validLap = !_lapInvalid && !double.IsNaN(usage) && !double.IsInfinity(usage) && usage > 0.0 && usage <= MaximumUsagePerLapPercent;
            BeginLap(currentLap, energyPercent);
            if (!validLap) return false;
            _latestUsagePerLap = usage;
            usagePerLapPercent = usage;
            return true;
        }

        /// <summary>
        /// Returns the value from the last valid lap. It survives invalid laps and is cleared only
        /// by a lap jump or by Reset.
        /// </summary>
        public bool TryGetLatest(out double usagePerLapPercent)
        {
            usagePerLapPercent = _latestUsagePerLap;
            return !double.IsNaN(usagePerLapPercent) && !double.IsInfinity(usagePerLapPercent) && usagePerLapPercent > 0.0 && usagePerLapPercent <= MaximumUsagePerLapPercent;
        }

        public void Reset()
        {
            _currentLap = -1;
            _energyAtLapStart = double.NaN;
            _lastEnergyPercent = double.NaN;
            _latestUsagePerLap = double.NaN;
            _lapInvalid = false;
        }

        private void BeginLap(int currentLap, double energyPercent)
        {
            _currentLap = currentLap;
            _energyAtLapStart = energyPercent;
            _lastEnergyPercent = energyPercent;
            _lapInvalid = false;
        }
    }
}
