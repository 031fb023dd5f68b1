/*
 * Holds one strategy calculation as plain settable properties; strings start as null and numbers
 * as zero, so an unfilled field reads the same as a genuine zero.
 */
using System;

namespace DalroLia.V2.Contracts {
    public sealed class ModuleEngineerStrategySnapshot {
        public DateTime CalculatedUtc { get; set; }
        public String SessionType { get; set; }
        public Int32 CurrentLap { get; set; }
        public String State { get; set; }
        public String FuelLockState { get; set; }
        public Double FuelLapsRemaining { get; set; }
        public Double EnergyLapsRemaining { get; set; }
        public Double RaceLapsRemaining { get; set; }
    }
}
