/*
 * Observe checks a four-wheel tyre sample and classifies it, using a temperature window that it
 * learns separately for each vehicle. A valid sample refreshes or creates that vehicle's profile.
 * Detached and flat signals are checked first, then the lowest remaining wear, and only then the
 * temperatures compared with the learned window. Profiles live in a shared dictionary capped at 16
 * entries, and the least recently seen profile is evicted. Each profile keeps up to 300 average
 * tyre temperatures, taken at least 150 ms apart. From the 30th sample on, it derives its working
 * window from the 30th and 90th percentiles. Result adds a label for each wheel, using the same
 * thresholds.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Engineer {
    public sealed class TyreTelemetrySample {
        public DateTime TimestampUtc { get; set; }
        public string VehicleKey { get; set; }
        public double SpeedKmh { get; set; }
        public bool HasTemperatures { get; set; }
        public double[] TemperaturesC { get; set; }
        public bool HasWear { get; set; }
        public double[] WearRemainingPercent { get; set; }
        public bool HasFlatSignals { get; set; }
        public bool[] Flat { get; set; }
        public bool HasDetachedSignals { get; set; }
        public bool[] Detached { get; set; }
    }

    public sealed class TyreAdvisorResult {
        public TyreAdvisorState State { get; internal set; }
        public string StatusCode { get; internal set; }
        public string AttentionWheel { get; internal set; }
        public string[] WheelStatus { get; internal set; }
        public int LearnedSamples { get; internal set; }
        public double Confidence { get; internal set; }
        public double LearnedLowC { get; internal set; }
        public double LearnedHighC { get; internal set; }
    }

    public sealed class TyreAdvisorEngine {
        /// <summary>
        /// Until a profile holds this many samples, temperature verdicts are withheld and Learning
        /// is returned.
        /// </summary>
        private const int MinimumLearningSamples = 30;
        /// <summary>
        /// This is a rolling limit: once it is exceeded, the oldest temperature is dropped.
        /// </summary>
        private const int MaximumSamplesPerVehicle = 300;
        private const int MaximumVehicleProfiles = 16;
        public int ProfileCount { get { return _profiles.Count; } }

        /// <summary>
        /// Keys compare without regard to case, so "abc" and "ABC" share one profile.
        /// </summary>
        private readonly Dictionary<string, VehicleTyreProfile> _profiles =
            new Dictionary<string, VehicleTyreProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index 0 to 3 of every four-element sample array maps to these names in this order.
        /// </summary>
        private static readonly string[] WheelNames = {
            "VOOR LINKS", "VOOR RECHTS", "ACHTER LINKS", "ACHTER RECHTS"
        };

        public TyreAdvisorResult Observe(TyreTelemetrySample sample) {
            // A rejected sample returns before any profile is touched, so it neither creates nor
            // refreshes one.
            if (!IsValidSample(sample)) return NoData();
            // The profile is chosen before the damage checks, so detached or flat samples still
            // refresh its LastSeenUtc.
            VehicleTyreProfile profile = SelectProfile(sample.VehicleKey, sample.TimestampUtc);

            // Detached outranks flat, and the lowest index wins: Detached {false, true, true,
            // false} reports wheel 1.
            int wheel = FirstTrue(sample.HasDetachedSignals, sample.Detached);
            if (wheel >= 0) return Result(TyreAdvisorState.Detached, "WIEL LOS", wheel, profile, sample);
            wheel = FirstTrue(sample.HasFlatSignals, sample.Flat);
            if (wheel >= 0) return Result(TyreAdvisorState.Flat, "LEKKE BAND", wheel, profile, sample);

            // The worst wheel decides. Wear {50, 14, 60, 70} picks wheel 1 at 14 %, which is at or
            // below 15, so the result is critical. A value of 30 would give Worn instead.
            if (sample.HasWear) {
                wheel = IndexOfMinimum(sample.WearRemainingPercent);
                double wear = sample.WearRemainingPercent[wheel];
                if (wear <= 15.0) return Result(TyreAdvisorState.CriticalWear, "BAND KRITIEK", wheel, profile, sample);
                if (wear <= 35.0) return Result(TyreAdvisorState.Worn, "BANDEN VERSLETEN", wheel, profile, sample);
            }

            // A learning sample stores the average of all four temperatures. A sample with no
            // temperatures returns Learning even after the profile has learned.
            if (CanLearn(sample)) profile.Add(Average(sample.TemperaturesC), sample.TimestampUtc);
            if (profile.SampleCount < MinimumLearningSamples || !sample.HasTemperatures)
                return Result(TyreAdvisorState.Learning, "BANDEN LEREN", -1, profile, sample);

            profile.CalculateWindow();
            // The margin is 20 % of the window width, but at least 3 °C. With a window of 80 to
            // 100 it is 4, so a wheel is cold below 76 and hot above 104. Because the window is at
            // least 12 wide, the margin is 3 whenever the width is under 15.
            double margin = Math.Max(3.0, (profile.WorkingHighC - profile.WorkingLowC) * 0.2);
            // The coldest wheel is checked first, so a sample with one cold wheel and one hot
            // wheel reports Cold.
            wheel = IndexOfMinimum(sample.TemperaturesC);
            if (sample.TemperaturesC[wheel] < profile.WorkingLowC - margin)
                return Result(TyreAdvisorState.Cold, "BANDEN KOUD", wheel, profile, sample);
            wheel = IndexOfMaximum(sample.TemperaturesC);
            if (sample.TemperaturesC[wheel] > profile.WorkingHighC + margin)
                return Result(TyreAdvisorState.Hot, "BANDEN HEET", wheel, profile, sample);
            return Result(TyreAdvisorState.Ready, "WERKVENSTER GOED", -1, profile, sample);
        }

        private VehicleTyreProfile SelectProfile(string vehicleKey, DateTime timestampUtc) {
            VehicleTyreProfile profile;
            if (!_profiles.TryGetValue(vehicleKey, out profile)) {
                // Eviction runs before the insert, so the dictionary never holds more than
                // MaximumVehicleProfiles entries.
                if (_profiles.Count >= MaximumVehicleProfiles) RemoveOldestProfile();
                profile = new VehicleTyreProfile();
                _profiles.Add(vehicleKey, profile);
            }
            // Recency comes from the sample timestamp, not the clock, so eviction follows
            // telemetry time.
            profile.LastSeenUtc = timestampUtc;
            return profile;
        }

        /// <summary>
        /// Removes the entry with the smallest LastSeenUtc. On a tie, the first entry met during
        /// enumeration is removed.
        /// </summary>
        private void RemoveOldestProfile() {
            string oldestKey = null;
            DateTime oldest = DateTime.MaxValue;
            foreach (KeyValuePair<string, VehicleTyreProfile> item in _profiles) {
                if (item.Value.LastSeenUtc < oldest) {
                    oldest = item.Value.LastSeenUtc;
                    oldestKey = item.Key;
                }
            }
            if (oldestKey != null) _profiles.Remove(oldestKey);
        }

        private static TyreAdvisorResult Result(TyreAdvisorState state, string status, int attentionWheel,
            VehicleTyreProfile profile, TyreTelemetrySample sample) {
            var wheelStatus = new string[4];
            for (int i = 0; i < wheelStatus.Length; i++) wheelStatus[i] = WheelState(i, profile, sample);
            return new TyreAdvisorResult {
                State = state,
                StatusCode = status,
                AttentionWheel = attentionWheel >= 0 ? WheelNames[attentionWheel] : "--",
                WheelStatus = wheelStatus,
                LearnedSamples = profile == null ? 0 : profile.SampleCount,
                Confidence = profile == null ? 0.0 : Math.Min(1.0, profile.SampleCount / 100.0),
                LearnedLowC = profile == null ? double.NaN : profile.WorkingLowC,
                LearnedHighC = profile == null ? double.NaN : profile.WorkingHighC
            };
        }

        /// <summary>
        /// Applies the same checks in the same order, but to one wheel. Labels can therefore differ
        /// from the overall state: one wheel LEK while the others show GOED.
        /// </summary>
        private static string WheelState(int wheel, VehicleTyreProfile profile, TyreTelemetrySample sample) {
            if (sample.HasDetachedSignals && sample.Detached[wheel]) return "LOS";
            if (sample.HasFlatSignals && sample.Flat[wheel]) return "LEK";
            if (sample.HasWear) {
                if (sample.WearRemainingPercent[wheel] <= 15.0) return "KRITIEK";
                if (sample.WearRemainingPercent[wheel] <= 35.0) return "VERSLETEN";
            }
            if (profile == null || profile.SampleCount < MinimumLearningSamples || !sample.HasTemperatures)
                return "LEREN";
            double margin = Math.Max(3.0, (profile.WorkingHighC - profile.WorkingLowC) * 0.2);
            if (sample.TemperaturesC[wheel] < profile.WorkingLowC - margin) return "KOUD";
            if (sample.TemperaturesC[wheel] > profile.WorkingHighC + margin) return "HEET";
            return "GOED";
        }

        /// <summary>
        /// Learning needs temperatures, at least 60 km/h, no flat or detached signal, and a lowest
        /// wear of at least 40 % when wear is present. Samples outside these conditions never enter
        /// the profile.
        /// </summary>
        private static bool CanLearn(TyreTelemetrySample sample) {
            if (!sample.HasTemperatures || sample.SpeedKmh < 60.0) return false;
            if (FirstTrue(sample.HasFlatSignals, sample.Flat) >= 0 ||
                FirstTrue(sample.HasDetachedSignals, sample.Detached) >= 0) return false;
            if (sample.HasWear && sample.WearRemainingPercent[IndexOfMinimum(sample.WearRemainingPercent)] < 40.0)
                return false;
            return true;
        }

        private static bool IsValidSample(TyreTelemetrySample sample) {
            // A MinValue timestamp is rejected, which matters because VehicleTyreProfile uses
            // MinValue to mean no sample yet.
            if (sample == null || sample.TimestampUtc == DateTime.MinValue || !SafeVehicleKey(sample.VehicleKey) ||
                !InRange(sample.SpeedKmh, 0.0, 600.0)) return false;
            if (!ValidGroup(sample.TemperaturesC, sample.HasTemperatures, 0.0, 250.0) ||
                !ValidGroup(sample.WearRemainingPercent, sample.HasWear, 0.0, 100.0) ||
                !ValidSignals(sample.Flat, sample.HasFlatSignals) ||
                !ValidSignals(sample.Detached, sample.HasDetachedSignals)) return false;
            // At least one data group must be present, otherwise the sample counts as no data.
            return sample.HasTemperatures || sample.HasWear || sample.HasFlatSignals || sample.HasDetachedSignals;
        }

        /// <summary>
        /// A group marked absent passes whatever its array holds. A present group needs exactly
        /// four finite values within the inclusive bounds.
        /// </summary>
        private static bool ValidGroup(double[] values, bool available, double minimum, double maximum) {
            if (!available) return true;
            if (values == null || values.Length != 4) return false;
            for (int i = 0; i < values.Length; i++) if (!InRange(values[i], minimum, maximum)) return false;
            return true;
        }

        private static bool ValidSignals(bool[] values, bool available) {
            return !available || (values != null && values.Length == 4);
        }

        /// <summary>
        /// Only the trimmed key is checked: it must be 3 to 96 characters, with no control
        /// characters or slashes. The caller still uses the untrimmed key.
        /// </summary>
        private static bool SafeVehicleKey(string value) {
            value = (value ?? string.Empty).Trim();
            if (value.Length < 3 || value.Length > 96) return false;
            for (int i = 0; i < value.Length; i++)
                if (char.IsControl(value[i]) || value[i] == '/' || value[i] == '\\') return false;
            return true;
        }

        /// <summary>
        /// Returns -1 when the signals are unavailable or not exactly four long, so callers treat
        /// malformed input as no hit.
        /// </summary>
        private static int FirstTrue(bool available, bool[] values) {
            if (!available || values == null || values.Length != 4) return -1;
            for (int i = 0; i < values.Length; i++) if (values[i]) return i;
            return -1;
        }

        /// <summary>
        /// Ties keep the lower index. The array must be non-empty.
        /// </summary>
        private static int IndexOfMinimum(double[] values) {
            int best = 0;
            for (int i = 1; i < values.Length; i++) if (values[i] < values[best]) best = i;
            return best;
        }

        private static int IndexOfMaximum(double[] values) {
            int best = 0;
            for (int i = 1; i < values.Length; i++) if (values[i] > values[best]) best = i;
            return best;
        }

        private static double Average(double[] values) {
            return (values[0] + values[1] + values[2] + values[3]) / 4.0;
        }

        private static bool InRange(double value, double minimum, double maximum) {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= minimum && value <= maximum;
        }

        /// <summary>
        /// Interpolates linearly on a sorted copy, so the caller's list keeps its insertion order.
        /// With 30 samples and p = 0.30, rank 8.7 gives values[8]*0.3 + values[9]*0.7. With p =
        /// 0.90, rank 26.1 gives values[26]*0.9 + values[27]*0.1.
        /// </summary>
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

        /// <summary>
        /// LearnedSamples and Confidence stay at their default of 0.
        /// </summary>
        private static TyreAdvisorResult NoData() {
            return new TyreAdvisorResult {
                State = TyreAdvisorState.NoData,
                StatusCode = "GEEN DATA",
                AttentionWheel = "--",
                WheelStatus = new[] { "--", "--", "--", "--" },
                LearnedLowC = double.NaN,
                LearnedHighC = double.NaN
            };
        }

        private sealed class VehicleTyreProfile {
            private readonly List<double> _temperatures = new List<double>();
            /// <summary>
            /// LastSeenUtc changes on every valid sample for the vehicle, while LastSampleUtc
            /// changes only when a temperature is accepted.
            /// </summary>
            public DateTime LastSeenUtc;
            public DateTime LastSampleUtc;
            public double WorkingLowC = double.NaN;
            public double WorkingHighC = double.NaN;
            public int SampleCount { get { return _temperatures.Count; } }

            public void Add(double temperatureC, DateTime timestampUtc) {
                // The first sample always passes. After that, a timestamp that is earlier or
                // equal, or less than 150 ms later, is dropped: 100 ms later is skipped, 150 ms
                // later is kept.
                if (LastSampleUtc != DateTime.MinValue &&
                    (timestampUtc <= LastSampleUtc || (timestampUtc - LastSampleUtc).TotalMilliseconds < 150.0)) return;
                LastSampleUtc = timestampUtc;
                _temperatures.Add(temperatureC);
                if (_temperatures.Count > TyreAdvisorEngine.MaximumSamplesPerVehicle)
                    _temperatures.RemoveAt(0);
                // Once the profile holds 30 or more samples, the window is recalculated with every
                // accepted sample.
                CalculateWindow();
            }

            public void CalculateWindow() {
                if (_temperatures.Count < TyreAdvisorEngine.MinimumLearningSamples) return;
                WorkingLowC = Percentile(_temperatures, 0.30);
                WorkingHighC = Percentile(_temperatures, 0.90);
                // Forces a width of at least 12 °C: a 30th percentile of 85 and a 90th of 90 give
                // a window of 85 to 97.
                if (WorkingHighC < WorkingLowC + 12.0) WorkingHighC = WorkingLowC + 12.0;
            }
        }
    }
}
