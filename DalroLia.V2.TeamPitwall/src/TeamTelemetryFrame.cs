/*
 * Carries one flat telemetry snapshot tagged with source car and node identifiers, a sequence
 * number and a tick timestamp. It covers session state, driver aids, fuel and virtual energy,
 * timing and sectors, brake and tyre readings, weather, damage, strategy estimates and engineer
 * pit-window, fuel-lock and tyre results, plus an optional array of TeamTrackMapPoint entries. The
 * class holds only auto-properties with internal setters and computes nothing itself. Code inside
 * the assembly assigns each value, and outside callers only read them. Any property left unset
 * keeps the language default: null for strings, the array and the nullable flag, zero for numbers
 * and false for booleans.
 */
namespace DalroLia.V2.TeamPitwall
{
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
        /// Gear is typed as a string, not a number, so readers get whatever text the producer set
        /// and must not assume it parses as an integer.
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
        /// <summary>
        /// This is stored as text, like AbsLevel and the two TractionControl cut and slip fields,
        /// so no numeric range is enforced here.
        /// </summary>
        public string TractionControl { get; internal set; }
        public string AbsLevel { get; internal set; }
        /// <summary>
        /// CurrentLap is a string while TotalLaps is an int, so any lap-progress arithmetic has to
        /// parse CurrentLap first and handle text that does not parse.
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
        /// <summary>
        /// This sector index is an int, while the sector times below are split into three fixed
        /// last and best pairs rather than an array.
        /// </summary>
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
        /// The four pressure doubles that follow carry no unit of their own, so they are only
        /// meaningful when read together with this string.
        /// </summary>
        public string TyrePressureUnit { get; internal set; }
        public double TyrePressureFrontLeft { get; internal set; }
        public double TyrePressureFrontRight { get; internal set; }
        public double TyrePressureRearLeft { get; internal set; }
        public double TyrePressureRearRight { get; internal set; }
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
        /// <summary>
        /// These engineer values are plain doubles with no recorded unset state, so a value that
        /// was never assigned reads as zero and looks the same as a computed zero.
        /// </summary>
        public double EngineerPitWindowStintLaps { get; internal set; }
        public double EngineerPitWindowReferenceLapSeconds { get; internal set; }
        public string EngineerFuelLockState { get; internal set; }
        public double EngineerFuelLockTargetPercent { get; internal set; }
        public double EngineerFuelLockTargetLitres { get; internal set; }
        public double EngineerFuelLockAddLitres { get; internal set; }
        public double EngineerFuelLockVirtualEnergyPercent { get; internal set; }
        public double EngineerFuelLockReservePercent { get; internal set; }
        /// <summary>
        /// Being nullable, this flag has three states. Null is also its default when never
        /// assigned, and it is distinct from false, so readers should check HasValue rather than
        /// folding null into false.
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
        /// Nothing here creates this array, so a frame can arrive with it null; consumers must
        /// handle null as well as empty.
        /// </summary>
        public TeamTrackMapPoint[] TrackMapPoints { get; internal set; }
    }
}
