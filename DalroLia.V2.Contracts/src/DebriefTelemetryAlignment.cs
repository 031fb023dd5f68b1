/*
 * Converts a channel sampled below the GPS rate into time-stamped samples, holds irregular samples
 * onto a target timeline, and finds each lap's minimum speed inside a distance zone.
 * StampContinuous emits samples in the shape Align takes as its source. Align walks both
 * time-sorted lists once with a forward-only cursor. The zone analysis rejects a whole lap, rather
 * than trimming it, when its frames fail any validity, ordering, boundary, spacing or gap check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroLia.V2.Contracts
{
    public sealed class DebriefChannelAlignment
    {
        public IList<DebriefAlignedValue> Values { get; internal set; }
        public int AvailableCount { get; internal set; }
        public double Coverage { get; internal set; }
    }

    /// <summary>Validated arithmetic for post-session telemetry series.</summary>
    public static class DebriefTelemetryAlignment
    {
        /// <summary>
        /// The GPS rate must be an exact multiple of the channel rate. For example, GPS at 20 Hz
        /// and the channel at 5 Hz give an interval of 4, so 10 GPS times require (9 / 4) + 1 = 3
        /// channel values, stamped with GPS times 0, 4 and 8.
        /// </summary>
        public static IList<DebriefTelemetrySample> StampContinuous(IList<double> gpsTimes, IList<double> channelValues,
            int gpsFrequency, int channelFrequency)
        {
            if (gpsTimes == null || channelValues == null || gpsTimes.Count == 0 || gpsTimes.Count > 5000000 ||
                gpsFrequency <= 0 || channelFrequency <= 0 || gpsFrequency % channelFrequency != 0)
                throw new ArgumentException("The continuous channel has no supported master clock.");
            int interval = gpsFrequency / channelFrequency;
            int expected = (gpsTimes.Count - 1) / interval + 1;
            if (channelValues.Count != expected) throw new ArgumentException("Channel and GPS sample counts do not match.");
            // Every GPS time is checked, including those skipped by the interval, so gaps or
            // reordering anywhere in the master clock reject the call.
            for (int i = 0; i < gpsTimes.Count; i++)
                if (!Finite(gpsTimes[i]) || gpsTimes[i] < 0 || (i > 0 && gpsTimes[i] <= gpsTimes[i - 1]))
                    throw new ArgumentException("GPS Time must be finite and strictly increasing.");
            var stamped = new List<DebriefTelemetrySample>(expected);
            for (int i = 0; i < expected; i++)
                stamped.Add(new DebriefTelemetrySample { TimeSeconds = gpsTimes[i * interval], Value = channelValues[i] });
            return stamped;
        }

        /// <summary>
        /// Each target takes the latest source sample at or before it, provided that sample is no
        /// older than maxAgeSeconds. Both inputs are copied to lists once, so lazy sequences are
        /// enumerated only a single time.
        /// </summary>
        public static DebriefChannelAlignment Align(IEnumerable<DebriefTelemetrySample> source, IEnumerable<double> targetTimes,
            double maxAgeSeconds)
        {
            if (source == null || targetTimes == null || !Finite(maxAgeSeconds) || maxAgeSeconds <= 0)
                throw new ArgumentException("Telemetry alignment requires channels and a positive maximum age.");
            var values = source.ToList(); var targets = targetTimes.ToList();
            for (int i = 0; i < values.Count; i++)
                if (values[i] == null || !Finite(values[i].TimeSeconds) || values[i].TimeSeconds < 0 ||
                    (i > 0 && values[i].TimeSeconds <= values[i - 1].TimeSeconds))
                    throw new ArgumentException("Source timestamps must be finite and strictly increasing.");
            for (int i = 0; i < targets.Count; i++)
                if (!Finite(targets[i]) || targets[i] < 0 || (i > 0 && targets[i] <= targets[i - 1]))
                    throw new ArgumentException("Target timestamps must be finite and strictly increasing.");
            var result = new List<DebriefAlignedValue>(targets.Count); int cursor = 0;
            DebriefTelemetrySample sample = null; int available = 0;
            foreach (double target in targets)
            {
                while (cursor < values.Count && values[cursor].TimeSeconds <= target) sample = values[cursor++];
                // Every target yields an entry, so the result has the same count and order as
                // targets. Entries that have no usable sample carry only TimeSeconds.
                var value = new DebriefAlignedValue { TimeSeconds = target };
                // A non-finite value still replaces the held sample. Later targets therefore stay
                // empty until a newer sample arrives, instead of reusing an older finite one.
                if (sample != null && Finite(sample.Value))
                {
                    double age = target - sample.TimeSeconds;
                    // The small slack absorbs subtraction rounding. A target of 1.1, a sample at
                    // 1.0 and a maximum of 0.1 give an age of 0.10000000000000009, which would
                    // fail without it.
                    if (age <= maxAgeSeconds + 0.000000001)
                    {
                        value.Value = sample.Value; value.SourceTimeSeconds = sample.TimeSeconds; value.AgeSeconds = age;
                        available++;
                    }
                }
                result.Add(value);
            }
            // With no targets, Coverage is 0 rather than NaN.
            return new DebriefChannelAlignment { Values = result, AvailableCount = available,
                Coverage = targets.Count == 0 ? 0 : (double)available / targets.Count };
        }
            static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    public sealed class DebriefZoneFrame
    {
        public int LapNumber { get; set; }
        public bool CleanLap { get; set; }
        public double TimeSeconds { get; set; }
        public double DistanceMetres { get; set; }
        public double? SpeedKph { get; set; }
    }

    public sealed class DebriefZoneLapMetric
    {
        public int LapNumber { get; internal set; }
        public int Samples { get; internal set; }
        public double MinimumSpeedKph { get; internal set; }
        public double MinimumSpeedDistanceMetres { get; internal set; }
        public double MaximumDistanceStepMetres { get; internal set; }
    }

    /// <summary>Finds the speed-minimum point of a lap-distance zone in clean laps.</summary>
    public static class DebriefZoneAnalysis
    {
        /// <summary>
        /// The zone must be 20 to 1000 m long. For a zone from 100 to 300 m, the length is 200, the
        /// boundary tolerance is min(20, 30) = 20 and the step limit is max(30, 50) = 50. Zone
        /// frames must then start at or before 120 m and end at or after 280 m.
        /// </summary>
        public static IList<DebriefZoneLapMetric> MeasureMinimumSpeed(IEnumerable<DebriefZoneFrame> frames,
            double startMetres, double endMetres)
        {
            if (frames == null || !Finite(startMetres) || !Finite(endMetres) || startMetres < 0 || endMetres - startMetres < 20 ||
                endMetres - startMetres > 1000) throw new ArgumentException("A finite 20-1000 m zone is required.");
            double length = endMetres - startMetres;
            double boundaryTolerance = Math.Min(20, length * 0.15), maximumStep = Math.Max(30, length * 0.25);
            var metrics = new List<DebriefZoneLapMetric>();
            // Null frames and lap numbers of zero or below are dropped before grouping.
            foreach (var lapGroup in frames.Where(f => f != null && f.LapNumber > 0).GroupBy(f => f.LapNumber))
            {
                var lap = lapGroup.OrderBy(f => f.TimeSeconds).ToList();
                // One unclean frame, invalid time or negative distance, or fewer than 5 frames,
                // discards the whole lap.
                if (lap.Count < 5 || lap.Any(f => !(f.CleanLap && Finite(f.TimeSeconds) && f.TimeSeconds >= 0 && Finite(f.DistanceMetres)) || f.DistanceMetres < 0)) continue;
                bool monotonic = true;
                // After sorting by time, a duplicate timestamp or a backward distance step marks
                // the lap unusable.
                for (int i = 1; i < lap.Count; i++)
                    if (lap[i].TimeSeconds <= lap[i - 1].TimeSeconds || lap[i].DistanceMetres < lap[i - 1].DistanceMetres)
                    { monotonic = false; break; }
                if (!monotonic) continue;
                // Both zone bounds are inclusive.
                var zone = lap.Where(f => f.DistanceMetres >= startMetres && f.DistanceMetres <= endMetres).ToList();
                // Every frame in the zone needs a finite speed between 0 and 500.
                if (zone.Count < 5 || zone[0].DistanceMetres > startMetres + boundaryTolerance ||
                    zone[zone.Count - 1].DistanceMetres < endMetres - boundaryTolerance ||
                    zone.Any(f => !f.SpeedKph.HasValue || !Finite(f.SpeedKph.Value) || f.SpeedKph.Value < 0 || f.SpeedKph.Value > 500)) continue;
                double maxStep = 0; bool gap = false;
                for (int i = 1; i < zone.Count; i++)
                {
                    maxStep = Math.Max(maxStep, zone[i].DistanceMetres - zone[i - 1].DistanceMetres);
                    // Any jump of more than 0.25 s between consecutive zone frames counts as a
                    // gap, and the lap is skipped.
                    if (zone[i].TimeSeconds - zone[i - 1].TimeSeconds > 0.25) gap = true;
                }
                if (maxStep > maximumStep || gap) continue;
                // Ties on the lowest speed go to the earliest frame.
                var apex = zone.OrderBy(f => f.SpeedKph.Value).ThenBy(f => f.TimeSeconds).First();
                metrics.Add(new DebriefZoneLapMetric { LapNumber = lapGroup.Key, Samples = zone.Count,
                    MinimumSpeedKph = apex.SpeedKph.Value, MinimumSpeedDistanceMetres = apex.DistanceMetres,
                    MaximumDistanceStepMetres = maxStep });
            }
            // Laps that failed a check are simply absent from the result, which is ordered by lap
            // number.
            return metrics.OrderBy(metric => metric.LapNumber).ToList();
        }
            static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
