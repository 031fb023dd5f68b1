/*
 * Gathers race-session readings into one flat, mutable object: three nested snapshots plus many
 * scalar values. There is no constructor, validation or behaviour. Every property starts at its
 * CLR default until a caller sets it: null for references and strings, zero for numbers, false for
 * bools and DateTime.MinValue for timestamps. Readers must therefore treat those defaults as
 * possibly unset, unless a companion flag shows the value was supplied.
 */
using System;

namespace DalroLia.V2.Contracts
{
    /// <summary>
    /// The class is sealed, so no subclass can add members. Every setter is public, so any holder
    /// of a reference can change values at any time, and the type gives no thread-safety of its
    /// own.
    /// </summary>
    public sealed class ModuleEngineerVoiceSnapshot
    {
        /// <summary>
        /// These three references are null on a new instance, so code must check for null before
        /// reading their members.
        /// </summary>
        public ModuleImpactTelemetrySnapshot Impact { get; set; }
        public ModuleEngineerStrategySnapshot Strategy { get; set; }
        public ModulePlannerVoiceAdviceSnapshot PlannerAdvice { get; set; }
        /// <summary>
        /// Two separate timestamps are kept. Nothing here sets or checks DateTime.Kind, so the Utc
        /// suffix is a convention the code that fills them must honour, not something this type
        /// enforces.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public DateTime SourceTimestampUtc { get; set; }
        public int CurrentLap { get; set; }
        public int TotalLaps { get; set; }
        public string SessionType { get; set; }
        public double SessionTimeLeftSeconds { get; set; }
        public double SpeedKmh { get; set; }
        public double LastLapSeconds { get; set; }
        public double BestLapSeconds { get; set; }
        public double FuelLitres { get; set; }
        public double FuelPerLap { get; set; }
        public int OverallPosition { get; set; }
        public int ClassPosition { get; set; }
        /// <summary>
        /// A false value here is the only way to tell that the opponent fields below carry no data.
        /// Null names and false on-track flags are also those fields' defaults.
        /// </summary>
        public bool ClassOpponentDataAvailable { get; set; }
        public string ClassOpponentAheadId { get; set; }
        public string ClassOpponentAheadName { get; set; }
        public bool ClassOpponentAheadOnTrack { get; set; }
        public string ClassOpponentBehindId { get; set; }
        public string ClassOpponentBehindName { get; set; }
        public bool ClassOpponentBehindOnTrack { get; set; }
        /// <summary>
        /// Gap values default to 0, so a zero gap cannot be told apart from an unset one except
        /// through its presence flag. For example, SlowerClassAheadGapSeconds goes with
        /// SlowerClassAhead.
        /// </summary>
        public double GapAheadSeconds { get; set; }
        public double GapBehindSeconds { get; set; }
        public bool SlowerClassAhead { get; set; }
        public double SlowerClassAheadGapSeconds { get; set; }
        public bool FasterClassBehind { get; set; }
        public double FasterClassBehindGapSeconds { get; set; }
        public bool SlowCarAhead { get; set; }
        public double SlowCarAheadGapSeconds { get; set; }
        public bool OpponentAheadPitting { get; set; }
        public bool OpponentBehindPitting { get; set; }
        public double ClosestCarBehindGapSeconds { get; set; }
        public double CarDamageMaximum { get; set; }
        public int CurrentSector { get; set; }
        public double Sector1LastSeconds { get; set; }
        public double Sector2LastSeconds { get; set; }
        public double Sector3LastSeconds { get; set; }
        public double Sector1BestSeconds { get; set; }
        public double Sector2BestSeconds { get; set; }
        public double Sector3BestSeconds { get; set; }
        public int PenaltyCount { get; set; }
        public string PenaltyType { get; set; }
        public double TrackLimitsSteps { get; set; }
        /// <summary>
        /// Each flag below is paired with an Available bool, and both default to false. A false
        /// flag therefore means clear only when its Available partner is true. GamePhase follows
        /// the same rule, where 0 is also its default.
        /// </summary>
        public bool FlagsAvailable { get; set; }
        public bool RedFlagAvailable { get; set; }
        public bool RedFlag { get; set; }
        public bool YellowFlagAvailable { get; set; }
        public bool YellowFlag { get; set; }
        public bool Sector1YellowAvailable { get; set; }
        public bool Sector1Yellow { get; set; }
        public bool Sector2YellowAvailable { get; set; }
        public bool Sector2Yellow { get; set; }
        public bool Sector3YellowAvailable { get; set; }
        public bool Sector3Yellow { get; set; }
        public bool BlueFlagAvailable { get; set; }
        public bool BlueFlag { get; set; }
        public bool GreenFlagAvailable { get; set; }
        public bool GreenFlag { get; set; }
        public bool GamePhaseAvailable { get; set; }
        public int GamePhase { get; set; }
        public bool PrivateQualifyingAvailable { get; set; }
        public bool PrivateQualifying { get; set; }
        public bool WhiteFlagAvailable { get; set; }
        public bool WhiteFlag { get; set; }
        public bool BlackFlagAvailable { get; set; }
        public bool BlackFlag { get; set; }
        public bool CheckeredFlagAvailable { get; set; }
        public bool CheckeredFlag { get; set; }
        public bool SafetyCarAvailable { get; set; }
        public bool SafetyCarActive { get; set; }
        public bool InPitLane { get; set; }
        public bool CurrentLapIsValid { get; set; }
        /// <summary>
        /// Pit-window, strategy, fuel-lock, brake and tyre states are plain strings. No enum limits
        /// their values, and each is null until assigned.
        /// </summary>
        public string PitWindowStatus { get; set; }
        public string PitWindowState { get; set; }
        public string StrategyStatus { get; set; }
        public string StrategyDetail { get; set; }
        public string PitWindowLimitingResource { get; set; }
        public double PitWindowStintLaps { get; set; }
        public double PitWindowReferenceLapSeconds { get; set; }
        public string FuelLockState { get; set; }
        public string FuelLockTrigger { get; set; }
        public double FuelLockTargetPercent { get; set; }
        public double FuelLockTargetLitres { get; set; }
        public double FuelLockAddLitres { get; set; }
        public double FuelLockVirtualEnergyPercent { get; set; }
        public double FuelLockReservePercent { get; set; }
        /// <summary>
        /// As with the flags, FuelLockVerified is meaningful only when FuelLockVerifiedAvailable is
        /// true.
        /// </summary>
        public bool FuelLockVerified { get; set; }
        public bool FuelLockVerifiedAvailable { get; set; }
        public string FuelLockStatus { get; set; }
        public string BrakeState { get; set; }
        public string TyreState { get; set; }
        /// <summary>
        /// TyreAttentionWheel sits beside four per-wheel status strings. Nothing in this type ties
        /// the named wheel to any one of them.
        /// </summary>
        public string TyreAttentionWheel { get; set; }
        public string TyreFrontLeftStatus { get; set; }
        public string TyreFrontRightStatus { get; set; }
        public string TyreRearLeftStatus { get; set; }
        public string TyreRearRightStatus { get; set; }
    }
}
