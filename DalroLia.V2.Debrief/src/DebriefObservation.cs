/*
 * Carries one poll's readings from the module to the session builder; values that could not be
 * read arrive as NaN, and an unknown vehicle arrives as a fallback key.
 */
using DalroLia.V2.Contracts;
using System;

namespace DalroLia.V2.Debrief
{
    // One data sample observed by the module.
    public sealed class DebriefObservation
    {
        public ModuleDebriefContext Context { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string SessionType { get; set; }
        public string VehicleKey { get; set; }
        public int CurrentLap { get; set; }
        public double SessionTimeLeftSeconds { get; set; }
        public double LastLapSeconds { get; set; }
        public double FuelLitres { get; set; }
        public double VirtualEnergyPercent { get; set; }
        public bool InPitLane { get; set; }
        /// <summary>
        /// True only in a race session when a recent game-phase signal and a speed above 10 km/h
        /// were seen.
        /// </summary>
        public bool MovingBeforeGreen { get; set; }
    }
}
