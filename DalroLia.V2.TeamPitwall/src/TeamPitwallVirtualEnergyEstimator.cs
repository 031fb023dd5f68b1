/*
 * Derives virtual energy use per lap from a stream of lap and energy-percent readings. It keeps
 * the energy at the start of the current lap. When the lap number rises by exactly one, it reports
 * start minus current energy: a lap begun at 80.0 and read as 76.5 on the next lap gives 3.5. A
 * lap is discarded if it touched the pit lane, if energy rose by more than the tolerance within
 * it, or if the usage is not above 0 and at most 50. The last valid value stays available through
 * TryGetLatest.
 */
namespace DalroLia.V2.TeamPitwall
{
    public sealed class TeamPitwallVirtualEnergyEstimator
    {
        /// <summary>
        /// Rises within a lap of up to 0.05 points are ignored: 70.00 then 70.04 keeps the lap,
        /// while 70.00 then 70.06 discards it.
        /// </summary>
        private const double RechargeTolerancePercent = 0.05;
        private const double MaximumUsagePerLapPercent = 50.0;

        /// <summary>
        /// -1 means nothing has been observed yet; Reset returns the estimator to this value.
        /// </summary>
        private int _currentLap = -1;
        private double _energyAtLapStart = double.NaN;
        private double _lastEnergyPercent = double.NaN;
        private double _latestUsagePerLap = double.NaN;
        private bool _lapInvalid;

        public bool TryObserve(
            int currentLap,
            double energyPercent,
            out double usagePerLapPercent,
            bool inPitLane = false)
        {
            usagePerLapPercent = double.NaN;
            // Out-of-range readings are ignored entirely and change no state.
            if (currentLap < 0 || currentLap > 100000
                || double.IsNaN(energyPercent)
                || double.IsInfinity(energyPercent)
                || energyPercent < 0.0 || energyPercent > 100.0)
                return false;

            if (_currentLap < 0)
            {
                BeginLap(currentLap, energyPercent);
                // Ein erster Beobachtungspunkt in der Boxengasse bleibt unvollstaendig.
                _lapInvalid = inPitLane;
                return false;
            }

            // Compares with the previous reading rather than the lap start, so a rise is caught
            // even while energy is still below the start value.
            if (currentLap == _currentLap)
            {
                if (inPitLane) _lapInvalid = true;
                if (!double.IsNaN(_lastEnergyPercent)
                    && energyPercent > _lastEnergyPercent
                    + RechargeTolerancePercent)
                    _lapInvalid = true;
                _lastEnergyPercent = energyPercent;
                return false;
            }

            // Also catches a lap number that goes down or skips ahead, for example 5 or 9 after 7.
            if (currentLap != _currentLap + 1)
            {
                // Sprünge in der Rundenzahl setzen die Ableitung zurueck.
                _latestUsagePerLap = double.NaN;
                BeginLap(currentLap, energyPercent);
                _lapInvalid = inPitLane;
                return false;
            }

            double usage = _energyAtLapStart - energyPercent;
            bool valid = !_lapInvalid && !inPitLane
                && !double.IsNaN(usage) && !double.IsInfinity(usage)
                && usage > 0.0 && usage <= MaximumUsagePerLapPercent;

            // The reading that closes one lap becomes the baseline for the next, even when the
            // finished lap is discarded.
            BeginLap(currentLap, energyPercent);
            _lapInvalid = inPitLane;
            if (!valid) return false;
            _latestUsagePerLap = usage;
            usagePerLapPercent = usage;
            return true;
        }

        /// <summary>
        /// Returns false after Reset, before the first valid lap, and after a lap-number jump has
        /// cleared the value.
        /// </summary>
        public bool TryGetLatest(out double usagePerLapPercent)
        {
            usagePerLapPercent = _latestUsagePerLap;
            return !double.IsNaN(usagePerLapPercent)
                && !double.IsInfinity(usagePerLapPercent)
                && usagePerLapPercent > 0.0
                && usagePerLapPercent <= MaximumUsagePerLapPercent;
        }

        /// <summary>
        /// Returns to the first-observation state, so the next reading only sets a baseline.
        /// </summary>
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
