/*
 * Defines two sealed, data-only types: a telemetry snapshot for one car, and the track-map points
 * that a snapshot can carry as an array. Neither type has constructors or methods beyond
 * auto-properties, so each value is exactly what the code that fills it assigned. All setters are
 * internal, so only code in this assembly can fill a frame, while any caller can read one.
 * Properties left unassigned keep the C# defaults: null for strings, the array and the nullable
 * flag, zero for numbers and false for booleans, so a reader cannot tell an unset number from a
 * real zero.
 */
using System;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Sequence and TimestampTicks are plain longs set by whoever fills the frame, and nothing in
    /// this type checks that they increase. Any ordering, or dropping of repeated frames from the
    /// same SourceCarId and SourceNodeId, must therefore happen where frames are produced or read.
    /// </summary>
    public sealed class TeamTelemetryFrame
    {
        public string SourceCarId { get; internal set; }
        public string SourceNodeId { get; internal set; }
        public long Sequence { get; internal set; }
        public long TimestampTicks { get; internal set; }
        public string DriverName { get; internal set; }
        public string TrackName { get; internal set; }
        public string CarName { get; internal set; }
        public string SessionType { get; internal set; }
        public bool GameRunning { get; internal set; }
        public bool LiveTelemetry { get; internal set; }
        public double SpeedKmh { get; internal set; }
        public double Rpm { get; internal set; }
        /// <summary>
        /// Gear is a string rather than a number, so any text can be carried as it is. Code that
        /// needs a numeric gear must parse it and handle values that do not parse.
        /// </summary>
        public string Gear { get; internal set; }
        public double FuelLitres { get; internal set; }
        public double MaxFuelLitres { get; internal set; }
        public double FuelPerLap { get; internal set; }
        public double VirtualEnergyPercent { get; internal set; }
        public double VirtualEnergyPerLap { get; internal set; }
        public double VirtualEnergyLapsRemaining { get; internal set; }
        public double SessionTimeLeftSeconds { get; internal set; }
        public double LastLapSeconds { get; internal set; }
        public double BestLapSeconds { get; internal set; }
        public double RemainingLaps { get; internal set; }
        public double DeltaSeconds { get; internal set; }
        public bool PitLimiterOn { get; internal set; }
        public bool InPitLane { get; internal set; }
        public string TractionControl { get; internal set; }
        public string AbsLevel { get; internal set; }
        /// <summary>
        /// CurrentLap is a string while TotalLaps below is an int, so comparing the two means
        /// parsing CurrentLap first. An unset TotalLaps reads as 0.
        /// </summary>
        public string CurrentLap { get; internal set; }
        public int TotalLaps { get; internal set; }
        public string TractionControlCut { get; internal set; }
        public string TractionControlSlip { get; internal set; }
        public double BrakeBiasPercent { get; internal set; }
        public double AirCelsius { get; internal set; }
        public double RoadCelsius { get; internal set; }
        public double RainPercent { get; internal set; }
        public double WindKmh { get; internal set; }
        public string TrackGrip { get; internal set; }
        public string SessionStatus { get; internal set; }
        public string WeatherForecast { get; internal set; }
        public int CurrentSector { get; internal set; }
        public double Sector1LastSeconds { get; internal set; }
        public double Sector2LastSeconds { get; internal set; }
        public double Sector3LastSeconds { get; internal set; }
        public double Sector1BestSeconds { get; internal set; }
        public double Sector2BestSeconds { get; internal set; }
        public double Sector3BestSeconds { get; internal set; }
        public double BrakeFrontLeftC { get; internal set; }
        public double BrakeFrontRightC { get; internal set; }
        public double BrakeRearLeftC { get; internal set; }
        public double BrakeRearRightC { get; internal set; }
        public double TyreTemperatureFrontLeftC { get; internal set; }
        public double TyreTemperatureFrontRightC { get; internal set; }
        public double TyreTemperatureRearLeftC { get; internal set; }
        public double TyreTemperatureRearRightC { get; internal set; }
        /// <summary>
        /// The four pressure values below carry no unit of their own; this string is the only
        /// record of it. Pressures from frames whose unit strings differ are not directly
        /// comparable.
        /// </summary>
        public string TyrePressureUnit { get; internal set; }
        public double TyrePressureFrontLeft { get; internal set; }
        public double TyrePressureFrontRight { get; internal set; }
        public double TyrePressureRearLeft { get; internal set; }
        public double TyrePressureRearRight { get; internal set; }
        /// <summary>
        /// This type applies no scaling or range check to the raw wear values. They hold whatever
        /// number the filling code assigned.
        /// </summary>
        public double TyreWearFrontLeftRaw { get; internal set; }
        public double TyreWearFrontRightRaw { get; internal set; }
        public double TyreWearRearLeftRaw { get; internal set; }
        public double TyreWearRearRightRaw { get; internal set; }
        public double DamagePercent { get; internal set; }
        public string LmuStrategyHistory { get; internal set; }
        public double LmuStrategyEstimateTotalSeconds { get; internal set; }
        public double LmuStrategyEstimateNormalSeconds { get; internal set; }
        public double LmuStrategyEstimateDamageSeconds { get; internal set; }
        public double LmuStrategyEstimatePenaltySeconds { get; internal set; }
        public double FuelUsageMultiplier { get; internal set; }
        public double TyreWearMultiplier { get; internal set; }
        public string LmuPlanningModel { get; internal set; }
        public string EngineerStrategyState { get; internal set; }
        public string EngineerStrategyStatus { get; internal set; }
        public string EngineerStrategyDetail { get; internal set; }
        public string EngineerPitWindowStatus { get; internal set; }
        public string EngineerPitWindowState { get; internal set; }
        public string EngineerPitWindowLimitingResource { get; internal set; }
        public double EngineerPitWindowStintLaps { get; internal set; }
        public double EngineerPitWindowReferenceLapSeconds { get; internal set; }
        public string EngineerFuelLockState { get; internal set; }
        public double EngineerFuelLockTargetPercent { get; internal set; }
        public double EngineerFuelLockTargetLitres { get; internal set; }
        public double EngineerFuelLockAddLitres { get; internal set; }
        public double EngineerFuelLockVirtualEnergyPercent { get; internal set; }
        public double EngineerFuelLockReservePercent { get; internal set; }
        /// <summary>
        /// Unlike the other flags, this one is nullable and has three states. Null means no
        /// verification result was set, which is distinct from an explicit false.
        /// </summary>
        public bool? EngineerFuelLockVerified { get; internal set; }
        public string EngineerFuelLockStatus { get; internal set; }
        public string EngineerBrakeState { get; internal set; }
        public string EngineerTyreState { get; internal set; }
        public string EngineerTyreAttentionWheel { get; internal set; }
        public string EngineerTyreFrontLeftStatus { get; internal set; }
        public string EngineerTyreFrontRightStatus { get; internal set; }
        public string EngineerTyreRearLeftStatus { get; internal set; }
        public string EngineerTyreRearRightStatus { get; internal set; }
        public double EngineerFuelLapsRemaining { get; internal set; }
        public double EngineerEnergyLapsRemaining { get; internal set; }
        public double EngineerRaceLapsRemaining { get; internal set; }
        /// <summary>
        /// The array is null until it is assigned and may also be empty, so readers should check
        /// both before indexing. The getter hands out the array reference itself, so any holder of
        /// the frame can change its elements even though the property setter is internal.
        /// </summary>
        public TeamTrackMapPoint[] TrackMapPoints { get; internal set; }
    }

    /// <summary>
    /// A single point of the track map. X, Y and Progress are doubles and Sector is an int, with no
    /// coordinate space or range enforced here, so their meaning rests entirely with the code that
    /// fills them.
    /// </summary>
    public sealed class TeamTrackMapPoint
    {
        public double X { get; internal set; }
        public double Y { get; internal set; }
        public int Sector { get; internal set; }
        public double Progress { get; internal set; }
    }
}
