using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Engineer {
    public sealed class BrakeAdvisorResult {
        public BrakeAdvisorState State { get; internal set; }
        public string StatusCode { get; internal set; }
        public int LearnedSamples { get; internal set; }
        public double Confidence { get; internal set; }
        public double LearnedLowC { get; internal set; }
        public double LearnedHighC { get; internal set; }
    }

    /// <summary>
    /// Learns a normal front brake temperature window for each vehicle from firm, straight braking,
    /// in the same way the tyre advisor learns its tyre window. It keeps at most 16 vehicles, each
    /// with at most 300 samples.
    /// </summary>
    public sealed class BrakeAdvisorEngine {
        private const int MinimumLearningSamples = 30;
        private const int MaximumSamplesPerVehicle = 300;
        private const int MaximumVehicleProfiles = 16;
        private const double LagDifferenceC = 80.0;
        public int ProfileCount { get { return _profiles.Count; } }

        private readonly Dictionary<string, VehicleBrakeProfile> _profiles =
            new Dictionary<string, VehicleBrakeProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order of checks: learning, pit lane or safety car, fade, front lag, cold, then bite. A
        /// hot brake outranks a lagging one, so the fade call is never hidden behind a lag call.
        /// </summary>
        public BrakeAdvisorResult Observe(string vehicleKey, ModuleBrakeTelemetrySnapshot sample) {
            if (!IsValidSample(vehicleKey, sample)) return NoData();
            VehicleBrakeProfile profile = SelectProfile(vehicleKey, sample.TimestampUtc);
            double front = (sample.BrakeFrontLeftC + sample.BrakeFrontRightC) / 2.0;
            double difference = sample.BrakeFrontLeftC - sample.BrakeFrontRightC;
            // The sample is learned before the count is checked, as in the tyre advisor.
            if (CanLearn(sample)) profile.Add(front, difference, sample.TimestampUtc);
            if (profile.SampleCount < MinimumLearningSamples)
                return Result(BrakeAdvisorState.Learning, "REMMEN LEREN", profile);
            profile.CalculateWindow();
            // In the pit lane or behind the safety car brakes cool by design; they are watched, not
            // judged.
            if (sample.InPitLane || sample.SafetyCarActive)
                return Result(BrakeAdvisorState.Monitoring, "REMMEN BEWAAKT", profile);

            // The margin is 20% of the window width with a 25 °C floor. For a 450–650 window the
            // margin is 40, so fade risk starts above 690 and cold below 410.
            double margin = Math.Max(25.0, (profile.WorkingHighC - profile.WorkingLowC) * 0.2);
            double hottest = Math.Max(sample.BrakeFrontLeftC, sample.BrakeFrontRightC);
            double coldest = Math.Min(sample.BrakeFrontLeftC, sample.BrakeFrontRightC);
            if (hottest > profile.WorkingHighC + margin)
                return Result(BrakeAdvisorState.FadeRisk, "REMFADE RISICO", profile);
            // The learned left-right difference is the car's normal; only a departure of 80 °C or
            // more from it counts. The cooler side is the one lagging.
            double residual = difference - profile.DifferenceBaselineC;
            if (residual <= -LagDifferenceC)
                return Result(BrakeAdvisorState.FrontLeftLag, "LINKSVOOR ACHTER", profile);
            if (residual >= LagDifferenceC)
                return Result(BrakeAdvisorState.FrontRightLag, "RECHTSVOOR ACHTER", profile);
            if (coldest < profile.WorkingLowC - margin)
                return Result(BrakeAdvisorState.BrakesCold, "REMMEN KOUD", profile);
            return Result(BrakeAdvisorState.BiteReady, "REMMEN GEREED", profile);
        }

        private VehicleBrakeProfile SelectProfile(string vehicleKey, DateTime timestampUtc) {
            VehicleBrakeProfile profile;
            if (!_profiles.TryGetValue(vehicleKey, out profile)) {
                if (_profiles.Count >= MaximumVehicleProfiles) RemoveOldestProfile();
                profile = new VehicleBrakeProfile();
                _profiles.Add(vehicleKey, profile);
            }
            profile.LastSeenUtc = timestampUtc;
            return profile;
        }

        private void RemoveOldestProfile() {
            string oldestKey = null;
            DateTime oldest = DateTime.MaxValue;
            foreach (KeyValuePair<string, VehicleBrakeProfile> item in _profiles) {
                if (item.Value.LastSeenUtc < oldest) {
                    oldest = item.Value.LastSeenUtc;
                    oldestKey = item.Key;
                }
            }
            if (oldestKey != null) _profiles.Remove(oldestKey);
        }

        private static BrakeAdvisorResult Result(BrakeAdvisorState state, string status, VehicleBrakeProfile profile) {
            return new BrakeAdvisorResult {
                State = state,
                StatusCode = status,
                LearnedSamples = profile.SampleCount,
                Confidence = Math.Min(1.0, profile.SampleCount / 100.0),
                LearnedLowC = profile.WorkingLowC,
                LearnedHighC = profile.WorkingHighC
            };
        }

        /// <summary>
        /// Learns only from firm (half pedal or more, 0.8 g or more), nearly straight braking on
        /// track without ABS, so the window reflects normal hard stops.
        /// </summary>
        private static bool CanLearn(ModuleBrakeTelemetrySnapshot sample) {
            return !sample.InPitLane && !sample.SafetyCarActive && !sample.AbsActive &&
                sample.BrakeInput >= 0.5 && sample.DecelerationG >= 0.8 && sample.SteeringMagnitude <= 0.25;
        }

        private static bool IsValidSample(string vehicleKey, ModuleBrakeTelemetrySnapshot sample) {
            if (sample == null || sample.TimestampUtc == DateTime.MinValue || !SafeVehicleKey(vehicleKey)) return false;
            return InRange(sample.BrakeFrontLeftC, 0.0, 2000.0) && InRange(sample.BrakeFrontRightC, 0.0, 2000.0) &&
                InRange(sample.BrakeInput, 0.0, 1.2) && InRange(sample.DecelerationG, 0.0, 5.0) &&
                InRange(sample.SteeringMagnitude, 0.0, 1.0);
        }

        private static bool SafeVehicleKey(string value) {
            value = (value ?? string.Empty).Trim();
            if (value.Length < 3 || value.Length > 96) return false;
            for (int i = 0; i < value.Length; i++)
                if (char.IsControl(value[i]) || value[i] == '/' || value[i] == '\\') return false;
            return true;
        }

        private static bool InRange(double value, double minimum, double maximum) {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= minimum && value <= maximum;
        }

        private static double Percentile(List<double> values, double percentile) {
            if (values == null || values.Count == 0) return double.NaN;
            values = new List<double>(values);
            values.Sort();
            double rank = (values.Count - 1) * percentile;
            int low = (int)Math.Floor(rank);
            int high = (int)Math.Ceiling(rank);
            if (low == high) return values[low];
            double fraction = rank - low;
            return values[low] * (1.0 - fraction) + values[high] * fraction;
        }

        private static BrakeAdvisorResult NoData() {
            return new BrakeAdvisorResult {
                State = BrakeAdvisorState.NoData,
                StatusCode = "GEEN DATA",
                LearnedLowC = double.NaN,
                LearnedHighC = double.NaN
            };
        }

        private sealed class VehicleBrakeProfile {
            private readonly List<double> _temperatures = new List<double>();
            private readonly List<double> _differences = new List<double>();
            public DateTime LastSeenUtc;
            public DateTime LastSampleUtc;
            public double WorkingLowC = double.NaN;
            public double WorkingHighC = double.NaN;
            public double DifferenceBaselineC;
            public int SampleCount { get { return _temperatures.Count; } }

            /// <summary>
            /// Samples under 150 ms apart or out of order are ignored, as in the tyre profile.
            /// </summary>
            public void Add(double temperatureC, double differenceC, DateTime timestampUtc) {
                if (LastSampleUtc != DateTime.MinValue &&
                    (timestampUtc <= LastSampleUtc || (timestampUtc - LastSampleUtc).TotalMilliseconds < 150.0)) return;
                LastSampleUtc = timestampUtc;
                _temperatures.Add(temperatureC);
                _differences.Add(differenceC);
                if (_temperatures.Count > MaximumSamplesPerVehicle) {
                    _temperatures.RemoveAt(0);
                    _differences.RemoveAt(0);
                }
                CalculateWindow();
            }

            public void CalculateWindow() {
                if (_temperatures.Count < MinimumLearningSamples) return;
                WorkingLowC = Percentile(_temperatures, 0.30);
                WorkingHighC = Percentile(_temperatures, 0.90);
                // Enforces a window at least 100 °C wide.
                if (WorkingHighC < WorkingLowC + 100.0) WorkingHighC = WorkingLowC + 100.0;
                DifferenceBaselineC = Percentile(_differences, 0.50);
            }
        }
    }
}
