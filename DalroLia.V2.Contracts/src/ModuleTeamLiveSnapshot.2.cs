/*
 * Serializable, flat snapshot of one car's live state, which IOnlineTeamFeedWorker.Offer takes
 * alongside the leaderboard. It holds identity and session text, then speed, fuel, virtual energy,
 * timing, weather, driver aids, sectors, brake and tyre readings and damage. After those come
 * engineer strategy, pit-window and fuel-lock results, LMU strategy estimates and multipliers.
 * Numeric fields are nullable, so an unread value stays null instead of reading as zero.
 */
using System;

namespace DalroLia.V2.Contracts
{
    [Serializable]
    public sealed class ModuleTeamLiveSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public string DriverName { get; set; }
        /// <summary>
        /// This is a separate flag from DriverName, and the two are set independently.
        /// </summary>
        public bool DriverConfirmedByScoring { get; set; }
        public string TrackName { get; set; }
        public string CarName { get; set; }
        public string SessionType { get; set; }
        /// <summary>
        /// GameRunning and LiveTelemetry are plain booleans, so unlike the nullable readings below
        /// they cannot express an unknown state.
        /// </summary>
        public bool GameRunning { get; set; }
        public bool LiveTelemetry { get; set; }
        public double? SpeedKmh { get; set; }
        public double? FuelLitres { get; set; }
        public double? MaxFuelLitres { get; set; }
        public double? FuelPerLap { get; set; }
        public double? VirtualEnergyPercent { get; set; }
        public double? VirtualEnergyPerLap { get; set; }
        public double? VirtualEnergyLapsRemaining { get; set; }
        public double? SessionTimeLeftSeconds { get; set; }
        public double? LastLapSeconds { get; set; }
        public double? BestLapSeconds { get; set; }
        public int? CurrentLap { get; set; }
        public int? TotalLaps { get; set; }
        public bool InPitLane { get; set; }
        public double? AirCelsius { get; set; }
        public double? RoadCelsius { get; set; }
        public double? RainPercent { get; set; }
        public double? WindKmh { get; set; }
        /// <summary>
        /// Grip, session status, forecast, traction-control and ABS settings are text, not numbers,
        /// so no numeric range applies to them here.
        /// </summary>
        public string TrackGrip { get; set; }
        public string SessionStatus { get; set; }
        public string WeatherForecast { get; set; }
        public string TractionControl { get; set; }
        public string TractionControlCut { get; set; }
        public string TractionControlSlip { get; set; }
        public string AbsLevel { get; set; }
        public double? BrakeBiasPercent { get; set; }
        /// <summary>
        /// CurrentSector is an integer; last and best sector times follow as three separate seconds
        /// fields each, not a collection.
        /// </summary>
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
        /// Pressures are bare doubles, and their unit travels separately in TyrePressureUnit, so
        /// the four readings must be read together with it.
        /// </summary>
        public string TyrePressureUnit { get; set; }
        public double? TyrePressureFrontLeft { get; set; }
        public double? TyrePressureFrontRight { get; set; }
        public double? TyrePressureRearLeft { get; set; }
        public double? TyrePressureRearRight { get; set; }
        /// <summary>
        /// Wear is kept as raw doubles, with no scaling applied by this type.
        /// </summary>
        public double? TyreWearFrontLeftRaw { get; set; }
        public double? TyreWearFrontRightRaw { get; set; }
        public double? TyreWearRearLeftRaw { get; set; }
        public double? TyreWearRearRightRaw { get; set; }
        public double? DamagePercent { get; set; }
        /// <summary>
        /// Engineer outputs for strategy, pit window, fuel lock, brakes and tyres arrive as state,
        /// status and detail strings plus nullable numbers.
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
        public double? EngineerFuelLockVirtualEnergyPercent { get; set; }
        public double? EngineerFuelLockReservePercent { get; set; }
        /// <summary>
        /// A nullable bool gives three states: verified, not verified, or not reported.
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
        /// <summary>
        /// Remaining laps by fuel, by energy and for the race sit side by side as nullable doubles.
        /// </summary>
        public double? EngineerFuelLapsRemaining { get; set; }
        public double? EngineerEnergyLapsRemaining { get; set; }
        public double? EngineerRaceLapsRemaining { get; set; }
        /// <summary>
        /// Track map geometry and the LMU strategy history each travel as a single string, with any
        /// inner structure left to the code that fills and reads them.
        /// </summary>
        public string TrackMapGeometry { get; set; }
        public string LmuStrategyHistory { get; set; }
        /// <summary>
        /// Estimated seconds are split by name into total, normal, damage and penalty values.
        /// </summary>
        public double? LmuStrategyEstimateTotalSeconds { get; set; }
        public double? LmuStrategyEstimateNormalSeconds { get; set; }
        public double? LmuStrategyEstimateDamageSeconds { get; set; }
        public double? LmuStrategyEstimatePenaltySeconds { get; set; }
        /// <summary>
        /// Fuel-usage and tyre-wear multipliers are nullable doubles and stay null when not read.
        /// </summary>
        public double? FuelUsageMultiplier { get; set; }
        public double? TyreWearMultiplier { get; set; }
        public string LmuPlanningModel { get; set; }
    }
}
