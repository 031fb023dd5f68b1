/*
 * Two data carriers for tyre-pressure advice: a four-wheel sample holding pressures, optional
 * temperatures and flat or detached signals, and a result with a state, a status code, the
 * attention wheel as name and index, learned sample count, confidence and pressure loss.
 */
using System;

namespace DalroLia.V2.Engineer {
    public sealed class TyrePressureTelemetrySample {
        public DateTime TimestampUtc { get; set; }
        public string VehicleKey { get; set; }
        public double SpeedKmh { get; set; }
        /// <summary>
        /// PressureUnit names the unit of the Pressures values, which are a separate quantity from
        /// the result's PressureLossBar.
        /// </summary>
        public string PressureUnit { get; set; }
        public double[] Pressures { get; set; }
        public bool HasTemperatures { get; set; }
        public double[] TemperaturesC { get; set; }
        public bool HasFlatSignals { get; set; }
        public bool[] Flat { get; set; }
        public bool HasDetachedSignals { get; set; }
        public bool[] Detached { get; set; }
    }

    public sealed class TyrePressureAdvisorResult {
        public TyrePressureAdvisorState State { get; internal set; }
        public string StatusCode { get; internal set; }
        public string AttentionWheel { get; internal set; }
        public int AttentionWheelIndex { get; internal set; }
        public int LearnedSamples { get; internal set; }
        public double Confidence { get; internal set; }
        public double PressureLossBar { get; internal set; }
    }
}
