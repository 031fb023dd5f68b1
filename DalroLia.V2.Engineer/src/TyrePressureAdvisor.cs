/*
 * Detects tyre pressure problems for each vehicle by comparing the left-right pressure difference
 * on each axle against a learned baseline. Observe first checks flat and detached signals, which
 * take priority over any pressure analysis. It then validates the sample, converts pressures to
 * bar and temperature-corrects them, and passes the front and rear differences into a per-vehicle
 * profile. A profile learns until it holds 30 samples taken at 60 km/h or more; after that, the
 * median of its stored differences is the baseline, and deviations from it drive a timed warning
 * and leak confirmation. Profiles are keyed case-insensitively, with at most 16 kept, and the
 * least recently seen is evicted when a new one is needed.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Engineer
{
    public enum TyrePressureAdvisorState
    {
        NoData = 0,
        Learning,
        Stable,
        Imbalance,
        PossibleLeak,
        Flat,
        Detached
    }

    public sealed class TyrePressureAdvisorEngine
    {
        /// <summary>
        /// Stored-sample count a profile must reach before a baseline exists and deviations are
        /// judged.
        /// </summary>
        private const int MinimumLearningSamples = 30;
        /// <summary>
        /// Rolling window size; once a 301st sample is stored, the oldest pair is dropped.
        /// </summary>
        private const int MaximumSamplesPerVehicle = 300;
        private const int MaximumVehicleProfiles = 16;
        /// <summary>
        /// Samples slower than this are neither learned nor judged.
        /// </summary>
        private const double MinimumLearningSpeedKmh = 60.0;
        /// <summary>
        /// A loss of at least 0.09 bar starts the warning timer, and one of at least 0.14 bar also
        /// starts the leak timer. Only samples with a loss of at most 0.055 bar are added to the
        /// baseline window, so losses between 0.055 and 0.09 are neither learned nor warned about.
        /// </summary>
        private const double WarningDifferenceBar = 0.09;
        private const double LeakDifferenceBar = 0.14;
        private const double StableDifferenceBar = 0.055;
        /// <summary>
        /// Also used as the largest gap between observations before a running confirmation is
        /// dropped.
        /// </summary>
        private const double WarningConfirmationSeconds = 2.0;
        private const double LeakConfirmationSeconds = 2.5;
        /// <summary>
        /// Added to readings to make them absolute for the gas-law correction, so readings are
        /// treated as gauge pressure.
        /// </summary>
        private const double AtmosphereBar = 1.01325;
        /// <summary>
        /// Indexed by wheel: 0 and 1 form the front axle pair and 2 and 3 the rear pair, matching
        /// the order in which differences are taken.
        /// </summary>
        private static readonly string[] WheelNames = { "VOOR LINKS", "VOOR RECHTS", "ACHTER LINKS", "ACHTER RECHTS" };

        private readonly Dictionary<string, VehiclePressureProfile> _profiles =
            new Dictionary<string, VehiclePressureProfile>(StringComparer.OrdinalIgnoreCase);

        public int ProfileCount
        {
            get { return _profiles.Count; }
        }

        /// <summary>
        /// Returns one result per sample and updates the vehicle's profile as a side effect;
        /// results other than damage and NoData carry the profile's sample count and confidence.
        /// </summary>
        public TyrePressureAdvisorResult Observe(TyrePressureTelemetrySample sample)
        {
            // Damage signals are checked before pressures are validated, so flat or detached is
            // reported even when pressures are missing or in an unknown unit.
            TyrePressureAdvisorResult damage;
            if (TryDamageResult(sample, out damage))
                return damage;

            double[] pressureBar;
            if (!TryNormalize(sample, out pressureBar))
                return NoData();

            // The profile is created or touched only for samples that passed validation, which
            // updates the time used for eviction.
            VehiclePressureProfile profile = SelectProfile(sample.VehicleKey, sample.TimestampUtc);
            // Temperatures are used only when flagged; TryNormalize has already rejected flagged
            // samples with an invalid temperature group.
            double[] corrected = TemperatureCorrectedPressure(
                pressureBar, sample.HasTemperatures ? sample.TemperaturesC : null);
            // Each difference is the lower-index wheel minus the higher-index wheel on the same
            // axle.
            double frontDifference = corrected[0] - corrected[1];
            double rearDifference = corrected[2] - corrected[3];

            // During learning the result is always Learning, even when a slow sample was not
            // stored.
            if (profile.SampleCount < MinimumLearningSamples)
            {
                if (sample.SpeedKmh >= MinimumLearningSpeedKmh)
                    profile.Add(frontDifference, rearDifference, sample.TimestampUtc);

                return Result(
                    TyrePressureAdvisorState.Learning,
                    "DRUK LEREN", -1, profile, 0.0);
            }

            profile.CalculateBaseline();
            // Slow samples clear any running confirmation, so a timer cannot carry over a slow
            // section of track.
            if (sample.SpeedKmh < MinimumLearningSpeedKmh)
            {
                profile.ResetConfirmation();
                return Result(
                    TyrePressureAdvisorState.Stable,
                    "DRUK BEWAAKT", -1, profile, 0.0);
            }

            // Example: front baseline 0.02 and front difference -0.10 give a residual of -0.12. A
            // rear residual of 0.03 is smaller, so wheel 0 is suspected with a loss of 0.12, which
            // is enough for a warning but not for a leak.
            double frontResidual = frontDifference - profile.FrontBaseline;
            double rearResidual = rearDifference - profile.RearBaseline;
            int suspect = SuspectWheel(frontResidual, rearResidual);
            double loss = SuspectedLoss(suspect, frontResidual, rearResidual);

            // Runs on every fast sample, so a small loss also clears the timers.
            profile.ObserveConfirmation(
                suspect, loss, sample.TimestampUtc);
            // Only samples near the baseline feed the window, so a slow leak does not drag the
            // baseline toward itself.
            if (loss <= StableDifferenceBar)
                profile.Add(frontDifference, rearDifference, sample.TimestampUtc);

            // Leak is checked first because a confirmed leak also has a confirmed warning: the
            // warning starts no later and needs only 2 s against 2.5 s.
            if (profile.ConfirmedLeak(sample.TimestampUtc))
            {
                return Result(
                    TyrePressureAdvisorState.PossibleLeak,
                    "MOGELIJK LEK", profile.SuspectWheel,
                    profile, profile.SuspectLossBar);
            }

            if (profile.ConfirmedWarning(sample.TimestampUtc))
            {
                return Result(
                    TyrePressureAdvisorState.Imbalance,
                    "CONTROLEER DRUK", profile.SuspectWheel,
                    profile, profile.SuspectLossBar);
            }

            return Result(
                TyrePressureAdvisorState.Stable,
                "DRUK STABIEL", -1, profile, 0.0);
        }

        /// <summary>
        /// The profile is evicted before a new one is added, so the count never exceeds 16;
        /// LastSeenUtc is stamped on every call and is the eviction key.
        /// </summary>
        private VehiclePressureProfile SelectProfile(
            string vehicleKey, DateTime timestampUtc)
        {
            VehiclePressureProfile profile;
            if (!_profiles.TryGetValue(vehicleKey, out profile))
            {
                if (_profiles.Count >= MaximumVehicleProfiles)
                    RemoveOldestProfile();

                profile = new VehiclePressureProfile();
                _profiles.Add(vehicleKey, profile);
            }

            profile.LastSeenUtc = timestampUtc;
            return profile;
        }

        /// <summary>
        /// A linear scan for the smallest LastSeenUtc; on a tie, the first entry enumerated is
        /// removed, and an empty dictionary removes nothing.
        /// </summary>
        private void RemoveOldestProfile()
        {
            string oldestKey = null;
            DateTime oldest = DateTime.MaxValue;
            foreach (KeyValuePair<string, VehiclePressureProfile> pair in _profiles)
            {
                if (pair.Value.LastSeenUtc < oldest)
                {
                    oldest = pair.Value.LastSeenUtc;
                    oldestKey = pair.Key;
                }
            }

            if (oldestKey != null)
                _profiles.Remove(oldestKey);
        }

        /// <summary>
        /// Converts to bar by dividing by the unit's factor; for example, 30 PSI becomes about
        /// 2.068 bar. The unit is trimmed and upper-cased first, so " psi" is accepted, and every
        /// converted value must lie within 0.2 to 8.0 bar.
        /// </summary>
        private static bool TryNormalize(
            TyrePressureTelemetrySample sample, out double[] pressureBar)
        {
            pressureBar = null;
            // DateTime.MinValue is the profile's marker for "unset", so a sample carrying it is
            // rejected.
            if (sample == null || sample.TimestampUtc == DateTime.MinValue ||
                !SafeVehicleKey(sample.VehicleKey) ||
                !InRange(sample.SpeedKmh, 0.0, 600.0) ||
                sample.Pressures == null || sample.Pressures.Length != 4)
                return false;

            if (sample.HasTemperatures && !ValidGroup(sample.TemperaturesC, 0.0, 250.0))
                return false;
            if (!ValidSignals(sample.Flat, sample.HasFlatSignals) ||
                !ValidSignals(sample.Detached, sample.HasDetachedSignals))
                return false;

            double divisor;
            string unit = (sample.PressureUnit ?? string.Empty).Trim().ToUpperInvariant();
            switch (unit)
            {
                case "BAR": divisor = 1.0; break;
                case "PSI": divisor = 14.5037738; break;
                case "KPA": divisor = 100.0; break;
                case "PA": divisor = 100000.0; break;
                default: return false;
            }

            pressureBar = new double[4];
            for (int i = 0; i < pressureBar.Length; i++)
            {
                pressureBar[i] = sample.Pressures[i] / divisor;
                if (!InRange(pressureBar[i], 0.2, 8.0))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Works on a clone so the caller's array is untouched, and returns the uncorrected copy
        /// when the temperatures are absent or invalid.
        /// </summary>
        private static double[] TemperatureCorrectedPressure(
            double[] pressureBar, double[] temperaturesC)
        {
            double[] output = (double[])pressureBar.Clone();
            if (!ValidGroup(temperaturesC, 0.0, 250.0))
                return output;

            CorrectAxle(output, temperaturesC, 0, 1);
            CorrectAxle(output, temperaturesC, 2, 3);
            return output;
        }

        /// <summary>
        /// Scales each wheel's absolute pressure to the axle's mean temperature, as for a gas at
        /// fixed volume, so a temperature gap is not read as a pressure gap. Example: 2.0 bar at 80
        /// °C and 2.0 bar at 60 °C, with a mean of 343.15 K, become about 1.915 and 2.090 bar.
        /// </summary>
        private static void CorrectAxle(
            double[] pressureBar, double[] temperaturesC, int left, int right)
        {
            double axleTemperatureK =
                273.15 + (temperaturesC[left] + temperaturesC[right]) / 2.0;
            pressureBar[left] = (pressureBar[left] + AtmosphereBar) *
                axleTemperatureK / (temperaturesC[left] + 273.15) - AtmosphereBar;
            pressureBar[right] = (pressureBar[right] + AtmosphereBar) *
                axleTemperatureK / (temperaturesC[right] + 273.15) - AtmosphereBar;
        }

        /// <summary>
        /// The axle with the larger absolute residual is chosen, and ties go to the front. A
        /// negative residual suspects the lower index and zero or positive suspects the higher
        /// index.
        /// </summary>
        private static int SuspectWheel(double frontResidual, double rearResidual)
        {
            if (Math.Abs(frontResidual) >= Math.Abs(rearResidual))
                return frontResidual < 0.0 ? 0 : 1;
            return rearResidual < 0.0 ? 2 : 3;
        }

        private static double SuspectedLoss(
            int wheel, double frontResidual, double rearResidual)
        {
            return wheel < 2 ? Math.Abs(frontResidual) : Math.Abs(rearResidual);
        }

        /// <summary>
        /// Detached outranks flat, and within each the lowest flagged index wins. No profile is
        /// touched, so learning and timers are unaffected.
        /// </summary>
        private static bool TryDamageResult(
            TyrePressureTelemetrySample sample,
            out TyrePressureAdvisorResult result)
        {
            result = null;
            if (sample == null || sample.TimestampUtc == DateTime.MinValue ||
                !SafeVehicleKey(sample.VehicleKey) ||
                !ValidSignals(sample.Flat, sample.HasFlatSignals) ||
                !ValidSignals(sample.Detached, sample.HasDetachedSignals))
                return false;

            int wheel = FirstTrue(sample.HasDetachedSignals, sample.Detached);
            if (wheel >= 0)
            {
                result = Result(TyrePressureAdvisorState.Detached, "WIEL LOS", wheel, null, double.NaN);
                return true;
            }

            wheel = FirstTrue(sample.HasFlatSignals, sample.Flat);
            if (wheel >= 0)
            {
                result = Result(TyrePressureAdvisorState.Flat, "LEK BEVESTIGD", wheel, null, double.NaN);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Confidence is the sample count divided by 100, capped at 1: 30 samples give 0.3, and 100
        /// or more give 1.0. An index of -1 yields "--".
        /// </summary>
        private static TyrePressureAdvisorResult Result(
            TyrePressureAdvisorState state, string status, int attentionWheel,
            VehiclePressureProfile profile, double lossBar)
        {
            return new TyrePressureAdvisorResult
            {
                State = state,
                StatusCode = status,
                AttentionWheel = attentionWheel >= 0 ? WheelNames[attentionWheel] : "--",
                AttentionWheelIndex = attentionWheel,
                LearnedSamples = profile == null ? 0 : profile.SampleCount,
                Confidence = profile == null ? 0.0 : Math.Min(
                    1.0, profile.SampleCount / 100.0),
                PressureLossBar = lossBar
            };
        }

        /// <summary>
        /// After trimming, the key must be 3 to 96 characters long with no control characters or
        /// slashes.
        /// </summary>
        private static bool SafeVehicleKey(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length < 3 || value.Length > 96)
                return false;
            for (int i = 0; i < value.Length; i++)
                if (char.IsControl(value[i]) || value[i] == '/' || value[i] == '\\')
                    return false;
            return true;
        }

        private static bool ValidGroup(double[] values, double minimum, double maximum)
        {
            if (values == null || values.Length != 4)
                return false;
            for (int i = 0; i < values.Length; i++)
                if (!InRange(values[i], minimum, maximum))
                    return false;
            return true;
        }

        /// <summary>
        /// Missing or wrong-length arrays are accepted when the signal is flagged as unavailable.
        /// </summary>
        private static bool ValidSignals(bool[] values, bool available)
        {
            return !available || (values != null && values.Length == 4);
        }

        private static int FirstTrue(bool available, bool[] values)
        {
            if (!available || values == null || values.Length != 4)
                return -1;
            for (int i = 0; i < values.Length; i++)
                if (values[i]) return i;
            return -1;
        }

        /// <summary>
        /// Both bounds are inclusive, and NaN or infinite values are rejected.
        /// </summary>
        private static bool InRange(double value, double minimum, double maximum)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) &&
                value >= minimum && value <= maximum;
        }

        /// <summary>
        /// Sorts a copy so the stored oldest-first order, which drives window trimming, is kept.
        /// With 30 values, index 15 is computed and elements 14 and 15 are averaged.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0)
                return double.NaN;

            List<double> ordered = new List<double>(values);
            ordered.Sort();
            int index = ordered.Count / 2;

            return ordered.Count % 2 == 0
                ? (ordered[index - 1] + ordered[index]) / 2.0
                : ordered[index];
        }

        /// <summary>
        /// LearnedSamples and Confidence keep their defaults of zero.
        /// </summary>
        private static TyrePressureAdvisorResult NoData()
        {
            return new TyrePressureAdvisorResult
            {
                State = TyrePressureAdvisorState.NoData,
                StatusCode = "GEEN DRUKDATA",
                AttentionWheel = "--",
                AttentionWheelIndex = -1,
                PressureLossBar = double.NaN
            };
        }

        /// <summary>
        /// Front and rear lists always grow and shrink together, so a given index refers to the
        /// same sample in both.
        /// </summary>
        private sealed class VehiclePressureProfile
        {
            private readonly List<double> _frontDifferences = new List<double>();
            private readonly List<double> _rearDifferences = new List<double>();
            /// <summary>
            /// LastSeenUtc drives eviction, LastSampleUtc throttles storage, and LastObservationUtc
            /// detects gaps. WarningSinceUtc and LeakSinceUtc hold MinValue while their timer is
            /// not running.
            /// </summary>
            public DateTime LastSeenUtc;
            public DateTime LastSampleUtc;
            public DateTime LastObservationUtc;
            public DateTime WarningSinceUtc;
            public DateTime LeakSinceUtc;
            /// <summary>
            /// Baselines stay NaN until 30 samples exist.
            /// </summary>
            public double FrontBaseline = double.NaN;
            public double RearBaseline = double.NaN;
            public int SuspectWheel = -1;
            public double SuspectLossBar;

            public int SampleCount
            {
                get { return _frontDifferences.Count; }
            }

            /// <summary>
            /// Ignores samples that are not strictly later than, or come within 150 ms of, the last
            /// stored one, so 300 samples span at least 45 s.
            /// </summary>
            public void Add(
                double frontDifference, double rearDifference,
                DateTime timestampUtc)
            {
                if (LastSampleUtc != DateTime.MinValue &&
                    (timestampUtc <= LastSampleUtc ||
                     (timestampUtc - LastSampleUtc).TotalMilliseconds < 150.0))
                    return;
                LastSampleUtc = timestampUtc;

                _frontDifferences.Add(frontDifference);
                _rearDifferences.Add(rearDifference);
                if (_frontDifferences.Count > MaximumSamplesPerVehicle)
                {
                    _frontDifferences.RemoveAt(0);
                    _rearDifferences.RemoveAt(0);
                }
                CalculateBaseline();
            }

            public void CalculateBaseline()
            {
                if (_frontDifferences.Count < MinimumLearningSamples)
                    return;

                FrontBaseline = Median(_frontDifferences);
                RearBaseline = Median(_rearDifferences);
            }

            /// <summary>
            /// The timers reset on a gap longer than 2 s, a loss below 0.09, or a change of suspect
            /// wheel. A loss falling below 0.14 stops only the leak timer. Example: losses of 0.15,
            /// 0.16 and 0.15 at 0, 1 and 2.5 s confirm a warning at 2 s and a leak at 2.5 s.
            /// </summary>
            public void ObserveConfirmation(
                int wheel, double lossBar, DateTime timestampUtc)
            {
                if (LastObservationUtc != DateTime.MinValue &&
                    (timestampUtc - LastObservationUtc).TotalSeconds >
                        WarningConfirmationSeconds)
                    ResetConfirmation();
                LastObservationUtc = timestampUtc;

                if (lossBar < WarningDifferenceBar)
                {
                    ResetConfirmation();
                    return;
                }

                if (SuspectWheel != wheel)
                {
                    ResetConfirmation();
                    SuspectWheel = wheel;
                }

                SuspectLossBar = lossBar;
                if (WarningSinceUtc == DateTime.MinValue)
                    WarningSinceUtc = timestampUtc;

                if (lossBar >= LeakDifferenceBar)
                {
                    if (LeakSinceUtc == DateTime.MinValue)
                        LeakSinceUtc = timestampUtc;
                }
                else
                {
                    LeakSinceUtc = DateTime.MinValue;
                }
            }

            /// <summary>
            /// True once the warning has run for at least 2 s.
            /// </summary>
            public bool ConfirmedWarning(DateTime timestampUtc)
            {
                return WarningSinceUtc != DateTime.MinValue &&
                    (timestampUtc - WarningSinceUtc).TotalSeconds >= WarningConfirmationSeconds;
            }

            /// <summary>
            /// True once the leak timer has run for at least 2.5 s.
            /// </summary>
            public bool ConfirmedLeak(DateTime timestampUtc)
            {
                return LeakSinceUtc != DateTime.MinValue &&
                    (timestampUtc - LeakSinceUtc).TotalSeconds >= LeakConfirmationSeconds;
            }

            public void ResetConfirmation()
            {
                WarningSinceUtc = DateTime.MinValue;
                LeakSinceUtc = DateTime.MinValue;
                SuspectWheel = -1;
                SuspectLossBar = 0.0;
            }
        }
    }
}
