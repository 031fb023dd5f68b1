using System;

namespace DalroLia.V2.Contracts
{
    /// <summary>
    /// Live module-team snapshot. One record per running DalroLia module for each
    /// player team. This is intentionally separate from the Bridge leaderboard
    /// TeamSnapshot, because the module also carries setup/fuel/tyre telemetry.
    /// </summary>
    [Serializable]
    public sealed class ModuleTeamLiveSnapshot
    {
        /// <summary>
        /// Nothing here checks DateTime.Kind, so the writer alone makes this value UTC.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public string DriverName { get; set; }
        public bool DriverConfirmedByScoring { get; set; }
        public string TrackName { get; set; }
        public string CarName { get; set; }
        public string SessionType { get; set; }

        /// <summary>
        /// Plain bools default to false, so "not running" cannot be told apart from "never set".
        /// </summary>
        public bool GameRunning { get; set; }
        public bool LiveTelemetry { get; set; }

        /// <summary>
        /// Null on any nullable value means no reading was supplied. Readers should not substitute
        /// zero, since zero is a real reading for speed, fuel or rain.
        /// </summary>
        public double? SpeedKmh { get; set; }
        public double? FuelLitres { get; set; }
        public double? MaxFuelLitres { get; set; }
        public double? FuelPerLap { get; set; }
        // LMU-native fuel and battery percentages from the same live player telemetry.
        // FuelPerLap mirrors the active-resource per-lap consumption for comparison.
        public double? VirtualEnergyPercent { get; set; }
        public double? VirtualEnergyPerLap { get; set; }
        public double? VirtualEnergyLapsRemaining { get; set; }
        public double? SessionTimeLeftSeconds { get; set; }

        public double? LastLapSeconds { get; set; }
        public double? BestLapSeconds { get; set; }
        public int? CurrentLap { get; set; }
        /// <summary>
        /// RaceFinishPolicy.ProjectRemainingLaps treats a lap total of zero or less as a timed
        /// session and uses the time left instead.
        /// </summary>
        public int? TotalLaps { get; set; }
        public bool InPitLane { get; set; }

        public double? AirCelsius { get; set; }
        public double? RoadCelsius { get; set; }
        public double? RainPercent { get; set; }

        // ---- Extended live values kept in the same low-rate mirror. -------
        // The watchdog does not poll more often. LmuBridge copies these fields
        // from the Engineer fuel/tyre/brake snapshot that Dashboard already
        // reads for the live Race page. All remain optional so existing readers
        // and non-LMU integrations stay compatible.
        public double? WindKmh { get; set; }
        /// <summary>
        /// Grip, status, forecast and driver-aid settings are kept as text and are not parsed or
        /// validated by this contract.
        /// </summary>
        public string TrackGrip { get; set; }
        public string SessionStatus { get; set; }
        public string WeatherForecast { get; set; }
        public string TractionControl { get; set; }
        public string TractionControlCut { get; set; }
        public string TractionControlSlip { get; set; }
        public string AbsLevel { get; set; }
        public double? BrakeBiasPercent { get; set; }
        public int? CurrentSector { get; set; }
        public double? Sector1LastSeconds { get; set; }
        public double? Sector2LastSeconds { get; set; }
        public double? Sector3LastSeconds { get; set; }
        public double? Sector1BestSeconds { get; set; }
        public double? Sector2BestSeconds { get; set; }
        public double? Sector3BestSeconds { get; set; }
        public double? BrakeFrontLeftC { get; set; }
        public double? BrakeFrontRightC { get; set; }
        public double? BrakeRearLeftC { get; set; }
        public double? BrakeRearRightC { get; set; }
        public double? TyreTemperatureFrontLeftC { get; set; }
        public double? TyreTemperatureFrontRightC { get; set; }
        public double? TyreTemperatureRearLeftC { get; set; }
        public double? TyreTemperatureRearRightC { get; set; }
        /// <summary>
        /// The four pressure values carry no unit of their own. This string is their only record of
        /// it, so compare pressures only when the units match.
        /// </summary>
        public string TyrePressureUnit { get; set; }
        public double? TyrePressureFrontLeft { get; set; }
        public double? TyrePressureFrontRight { get; set; }
        public double? TyrePressureRearLeft { get; set; }
        public double? TyrePressureRearRight { get; set; }
        /// <summary>
        /// Wear values are stored as read, with no scaling or clamping here.
        /// </summary>
        public double? TyreWearFrontLeftRaw { get; set; }
        public double? TyreWearFrontRightRaw { get; set; }
        public double? TyreWearRearLeftRaw { get; set; }
        public double? TyreWearRearRightRaw { get; set; }
        public double? DamagePercent { get; set; }

        /// <summary>
        /// Engineer state and status strings are free text here; no set of allowed values is
        /// enforced.
        /// </summary>
        public string EngineerStrategyState { get; set; }
        public string EngineerStrategyStatus { get; set; }
        public string EngineerStrategyDetail { get; set; }
        public string EngineerPitWindowStatus { get; set; }
        public string EngineerPitWindowState { get; set; }
        public string EngineerPitWindowLimitingResource { get; set; }
        public double? EngineerPitWindowStintLaps { get; set; }
        public double? EngineerPitWindowReferenceLapSeconds { get; set; }
        public string EngineerFuelLockState { get; set; }
        public double? EngineerFuelLockTargetPercent { get; set; }
        public double? EngineerFuelLockTargetLitres { get; set; }
        public double? EngineerFuelLockAddLitres { get; set; }
        // Exact live percentages behind the Engineer's FUEL_LOCK reservations,
        // captured during the same low-rate Race-page update as the displayed
        // target and add values.
        public double? EngineerFuelLockVirtualEnergyPercent { get; set; }
        public double? EngineerFuelLockReservePercent { get; set; }
        /// <summary>
        /// Null here means no verification result, which is distinct from an explicit false.
        /// </summary>
        public bool? EngineerFuelLockVerified { get; set; }
        public string EngineerFuelLockStatus { get; set; }
        public string EngineerBrakeState { get; set; }
        public string EngineerTyreState { get; set; }
        public string EngineerTyreAttentionWheel { get; set; }
        public string EngineerTyreFrontLeftStatus { get; set; }
        public string EngineerTyreFrontRightStatus { get; set; }
        public string EngineerTyreRearLeftStatus { get; set; }
        public string EngineerTyreRearRightStatus { get; set; }

        // Observed fuel/virtual-energy autonomy only, using the same currently
        // active LMU resource model that feeds FuelLitres and FuelPerLap. It is
        // deliberately not the actual race distance remaining and not an LMU
        // refuel-capacity estimate.
        public double? EngineerFuelLapsRemaining { get; set; }
        public double? EngineerEnergyLapsRemaining { get; set; }
        /// <summary>
        /// Race distance remaining is kept apart from the autonomy values above; comparing the two
        /// shows whether the current resource reaches the finish.
        /// </summary>
        public double? EngineerRaceLapsRemaining { get; set; }

        public string TrackMapGeometry { get; set; }
        public string LmuStrategyHistory { get; set; }
        public double? LmuStrategyEstimateTotalSeconds { get; set; }
        public double? LmuStrategyEstimateNormalSeconds { get; set; }
        public double? LmuStrategyEstimateDamageSeconds { get; set; }
        public double? LmuStrategyEstimatePenaltySeconds { get; set; }
        // LMU's own Player.gen usage multipliers.  TyreWearMultiplier is
        // normalized for race length (1.00 = normal, 1.20 = faster wear);
        // FuelUsageMultiplier is the native LMU factor.  The display/precision
        // policy intentionally does not live in this frozen shared contract.
        public double? FuelUsageMultiplier { get; set; }
        public double? TyreWearMultiplier { get; set; }
        public string LmuPlanningModel { get; set; }
    }
}
