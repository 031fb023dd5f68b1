/*
 * Groups one sample's lap number, lap validity, pit-lane flag and damage; none are nullable, so
 * unset fields read as 0 or false.
 */
using System;

namespace DalroLia.V2.Contracts
{
    /// <summary>Live telemetry sample for lap-quality checking.</summary>
    public sealed class ModuleLapQualityTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public int CurrentLap { get; set; }
        public bool CurrentLapIsValid { get; set; }
        public bool InPitLane { get; set; }
        public double DamagePercent { get; set; }
    }
}
