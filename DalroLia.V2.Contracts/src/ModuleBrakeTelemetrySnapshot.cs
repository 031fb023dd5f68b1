/*
 * Carries one brake telemetry reading as a sealed, mutable holder with public setters and no
 * validation; a new instance holds DateTime.MinValue, zeros and false until each property is
 * assigned.
 */
using System;

namespace DalroLia.V2.Contracts {
    public sealed class ModuleBrakeTelemetrySnapshot {
        public DateTime TimestampUtc { get; set; }
        public Double BrakeInput { get; set; }
        public Double DecelerationG { get; set; }
        public Double SteeringMagnitude { get; set; }
        public Boolean AbsActive { get; set; }
        public Boolean InPitLane { get; set; }
        public Boolean SafetyCarActive { get; set; }
        public Double BrakeFrontLeftC { get; set; }
        public Double BrakeFrontRightC { get; set; }
        public Double BrakeRearLeftC { get; set; }
        public Double BrakeRearRightC { get; set; }
    }
}
