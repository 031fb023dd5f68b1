/*
 * Describes a strategy state as one snapshot object that owns two lists: per-compound tyre wear
 * entries and teams, and each team owns its own list of stop records. Most numeric values are
 * non-nullable and come with a separate Known flag, so whether a value was actually supplied is
 * read from the flag rather than from the number. None of the classes has a constructor, so both
 * lists and every string start as null until a caller assigns them.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleLmuStrategySnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public bool EstimateKnown { get; set; }
        /// <summary>
        /// TotalSeconds is set independently of the component times that follow; nothing here keeps
        /// it equal to their sum.
        /// </summary>
        public double TotalSeconds { get; set; }
        public double NormalServiceSeconds { get; set; }
        public double FuelSeconds { get; set; }
        public double TyreSeconds { get; set; }
        public double BrakeSeconds { get; set; }
        public double BrakeDuctSeconds { get; set; }
        public double DamageSeconds { get; set; }
        public double DriverSwapSeconds { get; set; }
        public double PenaltySeconds { get; set; }
        public double VirtualEnergySeconds { get; set; }
        /// <summary>
        /// CurrentChangedTyres is an int, so an unknown selection still reads 0; check
        /// CurrentTyreSelectionKnown first.
        /// </summary>
        public bool CurrentTyreSelectionKnown { get; set; }
        public int CurrentChangedTyres { get; set; }
        public string CurrentTyreCompound { get; set; }
        public string CurrentDamageRepairMode { get; set; }

        /// <summary>
        /// This flag and the others ending in Known default to false, while their paired doubles
        /// and ints default to 0, so a 0 with the flag false means not supplied rather than zero.
        /// </summary>
        public bool StandardServiceKnown { get; set; }
        public double StandardServiceSeconds { get; set; }
        public bool ServiceRulesKnown { get; set; }
        public bool ServiceUsesVirtualEnergy { get; set; }
        public double ServiceVirtualEnergyFullFillSeconds { get; set; }
        public double ServiceVirtualEnergyInsertSeconds { get; set; }
        public double ServiceFuelLitresPerSecond { get; set; }
        public double ServiceFuelInsertSeconds { get; set; }
        public double ServiceTwoTyreSeconds { get; set; }
        public double ServiceFourTyreSeconds { get; set; }
        public double ServiceDriverChangeSeconds { get; set; }
        public double ServiceBrakeChangeSeconds { get; set; }
        public double ServiceAeroDamageSeconds { get; set; }
        public double ServiceAllDamageSeconds { get; set; }
        public bool ServiceResourceConcurrent { get; set; }
        public bool ServiceTyreConcurrent { get; set; }
        public bool ServiceDriverConcurrent { get; set; }
        public bool ServiceBrakeConcurrent { get; set; }
        public bool ServiceDamageConcurrent { get; set; }
        public bool ServicePenaltyConcurrent { get; set; }

        public bool FuelUsageMultiplierKnown { get; set; }
        public double FuelUsageMultiplier { get; set; }
        public bool TyreWearMultiplierKnown { get; set; }
        public double TyreWearMultiplier { get; set; }

        public bool ExpectedFuelPerLapKnown { get; set; }
        public double ExpectedFuelPerLapLitres { get; set; }
        public bool ExpectedVirtualEnergyPerLapKnown { get; set; }
        public double ExpectedVirtualEnergyPerLapPercent { get; set; }
        public bool ExpectedTyreWearPerLapKnown { get; set; }
        public double ExpectedTyreWearPerLapPercent { get; set; }
        public bool TyreInventoryKnown { get; set; }
        public int NewTyresAvailable { get; set; }
        public int MaximumTyresAvailable { get; set; }
        public string WeatherForecast { get; set; }
        public IList<ModuleLmuTyreCompoundUsage> TyreCompounds { get; set; }
        public IList<ModuleLmuStrategyTeam> Teams { get; set; }
    }

    /// <summary>
    /// Compound is not required to be unique within TyreCompounds, so a lookup by name may find
    /// more than one entry.
    /// </summary>
    public sealed class ModuleLmuTyreCompoundUsage
    {
        public string Compound { get; set; }
        public double WearPerLapPercent { get; set; }
    }

    public sealed class ModuleLmuStrategyTeam
    {
        public string TeamName { get; set; }
        public IList<ModuleLmuStrategyStop> Stops { get; set; }
    }

    public sealed class ModuleLmuStrategyStop
    {
        public string Driver { get; set; }
        public int Lap { get; set; }
        public double StopSeconds { get; set; }
        public double PreviousStintSeconds { get; set; }
        public double VirtualEnergyFraction { get; set; }
        public bool DriverSwap { get; set; }
        public bool Penalty { get; set; }

        /// <summary>
        /// Mirrors the snapshot's current tyre fields per stop: when TyreSelectionKnown is false,
        /// ChangedTyres still reads 0 and TyreCompound null.
        /// </summary>
        public bool TyreSelectionKnown { get; set; }
        public int ChangedTyres { get; set; }
        public string TyreCompound { get; set; }
    }
}
