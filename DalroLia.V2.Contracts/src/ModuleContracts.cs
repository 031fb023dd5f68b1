/*
 * Declares plain, mutable data classes for race events, content and track telemetry, pit menu and
 * fuel targets, strategy estimates, debrief records, voice status, brake, tyre and rejoin
 * telemetry, track maps, and IFlags setup data. Only two members hold logic: the
 * ModuleDebriefContext constructor and ModuleDebriefEntry.ToString. Every other member is an
 * auto-property with a public getter and setter, so each value is whatever a producer last wrote.
 * A missing value shows up in one of two ways: as a nullable number, or as a Has, Known or
 * Available boolean beside a non-nullable number. In the second case the boolean is the only way
 * to tell an unset reading from a real zero, and nothing here enforces the pairing. Nested lists,
 * such as zones, teams, stops, laps, points and cars, are never created by these classes, so each
 * starts null.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleRaceEventSnapshot
    {
        /// <summary>
        /// Left unset, TimestampUtc is DateTime.MinValue with Kind Unspecified; the Utc suffix is a
        /// naming convention only, since the setter neither converts nor checks Kind.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public string EventId { get; set; }
        public string DisplayName { get; set; }
        public string TrackIdentifier { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Several identity fields have a Raw counterpart: track identifier, track name, layout and
    /// vehicle. They are independent properties, so nothing here derives one from the other or
    /// keeps them in step.
    /// </summary>
    public sealed class ModuleContentTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public bool Connected { get; set; }
        /// <summary>
        /// ConnectionEpoch is a plain long with no increment logic here; any comparison between
        /// epochs relies entirely on the producer.
        /// </summary>
        public long ConnectionEpoch { get; set; }
        public string ConnectionReason { get; set; }
        public string TrackIdentifier { get; set; }
        public string RawTrackIdentifier { get; set; }
        public string TrackDisplayName { get; set; }
        public string RawTrackName { get; set; }
        public string LayoutIdentifier { get; set; }
        public string RawLayoutName { get; set; }
        /// <summary>
        /// Track length, sector count, current sector and lap distance are nullable, so null marks
        /// an unknown value rather than zero; TrackLengthSource is separate text and is not checked
        /// against whether a length is present.
        /// </summary>
        public double? TrackLengthMetres { get; set; }
        public string TrackLengthSource { get; set; }
        public int? SectorCount { get; set; }
        public int? CurrentSector { get; set; }
        public double? LapDistancePercent { get; set; }
        public string VehicleIdentifier { get; set; }
        public string RawVehicleIdentifier { get; set; }
        public string VehicleIdentitySource { get; set; }
        public string VehicleClass { get; set; }
        public string PlayerName { get; set; }
        public string SessionType { get; set; }
        public string SessionIdentifier { get; set; }
        public string ServerIdentifier { get; set; }
        /// <summary>
        /// TrackProfile may be null, and its own SectorCount and LengthMetres are separate from the
        /// SectorCount and TrackLengthMetres above, so the two can disagree.
        /// </summary>
        public ModuleTrackProfileSnapshot TrackProfile { get; set; }
        /// <summary>
        /// Both lists start null, so readers must check for null as well as for empty before
        /// iterating.
        /// </summary>
        public IList<ModuleDiagnosticValue> RawValues { get; set; }
        public IList<string> UnknownValues { get; set; }
    }

    /// <summary>
    /// Value is stored as text whatever its origin; Available lets a reader tell a missing value
    /// from one whose text happens to be empty or null.
    /// </summary>
    public sealed class ModuleDiagnosticValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
        public bool Available { get; set; }
    }

    public sealed class ModuleTrackProfileSnapshot
    {
        public string Identifier { get; set; }
        public string DisplayName { get; set; }
        public string LayoutIdentifier { get; set; }
        public double? LengthMetres { get; set; }
        public double? PitLaneLossSeconds { get; set; }
        public int? SectorCount { get; set; }
        /// <summary>
        /// Nullable booleans give three states: true, false, or null for not known.
        /// </summary>
        public bool? MultiClassSuitable { get; set; }
        public bool? EnduranceSuitable { get; set; }
        public string Notes { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// All four zone and fuel-reference lists stay null until a producer assigns them.
        /// </summary>
        public IList<ModuleTrackZone> BrakeZones { get; set; }
        public IList<ModuleTrackZone> RejoinRiskZones { get; set; }
        public IList<ModuleTrackZone> LiftAndCoastZones { get; set; }
        public IList<ModuleTrackFuelReference> FuelReferences { get; set; }
    }

    /// <summary>
    /// StartPercent and EndPercent are plain doubles with no range check and no rule tying one to
    /// the other, so a zone whose start exceeds its end is stored as given and any wrap-around
    /// handling is left to the reader.
    /// </summary>
    public sealed class ModuleTrackZone
    {
        public string Name { get; set; }
        public double StartPercent { get; set; }
        public double EndPercent { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// LitresPerLap is non-nullable, so a reference with no figure reads 0; nothing here prevents
    /// two entries for the same VehicleClass.
    /// </summary>
    public sealed class ModuleTrackFuelReference
    {
        public string VehicleClass { get; set; }
        public double LitresPerLap { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Selected settings are always plain numbers, while each recommended value has its own Has
    /// flag; with the flag false, the recommended number keeps its default 0 and carries no
    /// meaning.
    /// </summary>
    public sealed class ModulePitMenuSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public bool InPitLane { get; set; }
        public bool PitRequested { get; set; }
        public bool HasVirtualEnergy { get; set; }
        public double SelectedFuelSetting { get; set; }
        public string SelectedFuelText { get; set; }
        public double SelectedVirtualEnergyPercent { get; set; }
        public string SelectedVirtualEnergyText { get; set; }
        public bool HasRecommendedVirtualEnergy { get; set; }
        public double RecommendedVirtualEnergyPercent { get; set; }
        public bool HasRecommendedFuelSetting { get; set; }
        public double RecommendedFuelSetting { get; set; }
        public string RecommendedFuelText { get; set; }
        public string ActivePenaltyType { get; set; }
        /// <summary>
        /// Read HasApplyResult before the LastApply fields: left unset, LastApplySucceeded is false
        /// and both apply times are DateTime.MinValue, which looks the same as a recorded failure.
        /// </summary>
        public bool HasApplyResult { get; set; }
        public bool LastApplySucceeded { get; set; }
        public DateTime LastApplyAttemptUtc { get; set; }
        public DateTime LastApplyCompletedUtc { get; set; }
        public string LastApplyMessage { get; set; }
    }

    /// <summary>
    /// TargetFuelLitres and TargetFuelPercent are stored independently; nothing here recomputes one
    /// from the other or from CurrentFuelLitres, so a producer that sets only litres leaves the
    /// percent at 0.
    /// </summary>
    public sealed class ModulePitFuelTarget
    {
        public double CurrentFuelLitres { get; set; }
        public double TargetFuelLitres { get; set; }
        public double TargetFuelPercent { get; set; }
        public bool HasVirtualEnergyTarget { get; set; }
        public double TargetVirtualEnergyPercent { get; set; }
        public bool HasExactFuelSettingTarget { get; set; }
        public double ExactFuelSettingTarget { get; set; }
    }

    /// <summary>
    /// Most figure groups come with a Known boolean: the estimate, standard service, service rules,
    /// both multipliers, the three per-lap expectations and the tyre inventory. Without it a 0
    /// cannot show whether the figure was measured as zero or never set.
    /// </summary>
    public sealed class ModuleLmuStrategySnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public bool EstimateKnown { get; set; }
        /// <summary>
        /// EstimateKnown covers TotalSeconds and the per-item seconds that follow; the class does
        /// not require TotalSeconds to equal their sum.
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
        public bool StandardServiceKnown { get; set; }
        public double StandardServiceSeconds { get; set; }
        /// <summary>
        /// ServiceRulesKnown covers the Service timing and concurrency values; the six concurrency
        /// booleans read false whenever the rules were never filled.
        /// </summary>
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
        /// <summary>
        /// With FuelUsageMultiplierKnown false, FuelUsageMultiplier is 0, and any unchecked
        /// multiplication by it would turn every derived fuel figure into zero.
        /// </summary>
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
        /// <summary>
        /// NewTyresAvailable and MaximumTyresAvailable are plain ints with no check that the first
        /// stays at or below the second.
        /// </summary>
        public int NewTyresAvailable { get; set; }
        public int MaximumTyresAvailable { get; set; }
        public string WeatherForecast { get; set; }
        /// <summary>
        /// Teams, and each team's Stops list, start null.
        /// </summary>
        public IList<ModuleLmuStrategyTeam> Teams { get; set; }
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
        /// <summary>
        /// Unlike the Percent-named energy fields elsewhere here, this one is named as a fraction;
        /// the class enforces neither scale nor range.
        /// </summary>
        public double VirtualEnergyFraction { get; set; }
        public bool DriverSwap { get; set; }
        public bool Penalty { get; set; }
        public int ChangedTyres { get; set; }
    }

    public sealed class ModuleDebriefContext
    {
        /// <summary>
        /// Sets IsLiveTelemetry to true, so every new context starts as live; an initializer
        /// wanting a non-live context must set it to false explicitly, while all other members
        /// start at their type defaults.
        /// </summary>
        public ModuleDebriefContext()
        {
            IsLiveTelemetry = true;
        }

        public bool IsLiveTelemetry { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string Driver { get; set; }
        public bool DriverConfirmedByScoring { get; set; }
        public string Circuit { get; set; }
        public double? AirCelsius { get; set; }
        public double? RoadCelsius { get; set; }
        public double? Damage { get; set; }
        public double? RainPercent { get; set; }
        public double? WindKmh { get; set; }
        public string TrackGrip { get; set; }
        public string SessionStatus { get; set; }
        public string WeatherForecast { get; set; }
        public string TractionControl { get; set; }
        public string TractionControlCut { get; set; }
        public string TractionControlSlip { get; set; }
        public string AbsLevel { get; set; }
        public double? BrakeBiasPercent { get; set; }
        /// <summary>
        /// CurrentSector is a non-nullable int, unlike the nullable sector times below, so an unset
        /// sector reads 0.
        /// </summary>
        public int CurrentSector { get; set; }
        /// <summary>
        /// Exactly three last and three best slots exist, whatever a track's sector count; null
        /// marks a missing time.
        /// </summary>
        public double? Sector1LastSeconds { get; set; }
        public double? Sector2LastSeconds { get; set; }
        public double? Sector3LastSeconds { get; set; }
        public double? Sector1BestSeconds { get; set; }
        public double? Sector2BestSeconds { get; set; }
        public double? Sector3BestSeconds { get; set; }
    }

    public sealed class ModuleDebriefEntry
    {
        /// <summary>
        /// Driver and Circuit here are separate from the snapshot's AutoDriver and AutoCircuit, and
        /// ToString reads only these two.
        /// </summary>
        public string Id { get; set; }
        public string Driver { get; set; }
        public string Circuit { get; set; }
        public string Conditions { get; set; }
        public string Setup { get; set; }
        public string Notes { get; set; }
        public string IncidentLaps { get; set; }
        /// <summary>
        /// FirstLap and LastLap are stored as given, with no check that FirstLap is at or below
        /// LastLap.
        /// </summary>
        public int FirstLap { get; set; }
        public int LastLap { get; set; }
        public ModuleDebriefSnapshot Snapshot { get; set; }

        /// <summary>
        /// Builds a list label from three parts joined by " · ". The start time goes through
        /// ToLocalTime, which treats an Unspecified DateTime as UTC and leaves a Local one
        /// unchanged, then is formatted "dd-MM HH:mm"; a local start of 14:05 on 3 March gives
        /// "03-03 14:05". A null or whitespace Driver becomes the literal "Eigen sessie". With
        /// Snapshot null the label begins with " · ", and a null Circuit adds nothing after the
        /// last separator.
        /// </summary>
        public override string ToString()
        {
            return (Snapshot == null ? "" : Snapshot.StartedUtc.ToLocalTime().ToString("dd-MM HH:mm")) + " · " + (string.IsNullOrWhiteSpace(Driver) ? "Eigen sessie" : Driver) + " · " + Circuit;
        }
    }

    public sealed class ModuleDebriefSnapshot
    {
        /// <summary>
        /// The Auto texts sit beside the entry's own Driver, Circuit, Conditions, Notes and
        /// IncidentLaps; nothing in these classes copies values between the two sets.
        /// </summary>
        public string AutoDriver { get; set; }
        public string AutoCircuit { get; set; }
        public string AutoConditions { get; set; }
        public string AutoNotes { get; set; }
        public string AutoIncidentLaps { get; set; }
        public double? AirCelsius { get; set; }
        public double? RoadCelsius { get; set; }
        public bool HasSession { get; set; }
        public bool IsLive { get; set; }
        public string SessionType { get; set; }
        public string VehicleKey { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// These counts are stored values and are not recomputed from Laps, so they can differ from
        /// Laps.Count if filled separately.
        /// </summary>
        public int CompletedLaps { get; set; }
        public int CleanLaps { get; set; }
        public int PitStops { get; set; }
        /// <summary>
        /// Best lap, consistency and averages are non-nullable; left unset they read 0, which looks
        /// the same as a computed zero, and HasSession is the only presence flag at this level.
        /// </summary>
        public double BestLapSeconds { get; set; }
        public double ConsistencySeconds { get; set; }
        public double AverageFuelPerLap { get; set; }
        public double AverageVirtualEnergyPerLap { get; set; }
        public string EngineerTip { get; set; }
        /// <summary>
        /// Laps is a concrete List that starts null.
        /// </summary>
        public List<ModuleDebriefLap> Laps { get; set; }
    }

    public sealed class ModuleDebriefLap
    {
        public int LapNumber { get; set; }
        public double LapSeconds { get; set; }
        public double FuelUsedLitres { get; set; }
        public double VirtualEnergyUsedPercent { get; set; }
        /// <summary>
        /// PitAffected is only a marker; no logic here excludes such laps from any average.
        /// </summary>
        public bool PitAffected { get; set; }
    }

    public sealed class ModuleVoiceSnapshot
    {
        public bool Running { get; set; }
        public bool ChiefEnabled { get; set; }
        public bool SpotterEnabled { get; set; }
        public bool RaceSignalsAvailable { get; set; }
        public bool Speaking { get; set; }
        public int QueueDepth { get; set; }
        /// <summary>
        /// Both volumes are ints named as percents but carry no range check, so values outside 0 to
        /// 100 are stored as given.
        /// </summary>
        public int ChiefVolumePercent { get; set; }
        public int SpotterVolumePercent { get; set; }
        public string ChiefVoice { get; set; }
        public string SpotterVoice { get; set; }
        public string LastRole { get; set; }
        public string LastMessage { get; set; }
        /// <summary>
        /// With no message yet, LastMessageUtc reads DateTime.MinValue and LastRole and LastMessage
        /// read null.
        /// </summary>
        public DateTime LastMessageUtc { get; set; }
    }

    /// <summary>
    /// Repeats most of ModuleVoiceRaceContextSnapshot's fields under the same names, but neither
    /// class derives from or converts to the other, so a field added to one must be added and
    /// copied by hand to keep them matching.
    /// </summary>
    public sealed class ModuleEngineerVoiceSnapshot
    {
        /// <summary>
        /// Strategy may be null.
        /// </summary>
        public ModuleEngineerStrategySnapshot Strategy { get; set; }
        public DateTime TimestampUtc { get; set; }
        /// <summary>
        /// TimestampUtc and SourceTimestampUtc are stored separately, so data age can be taken as
        /// their difference; nothing here keeps them ordered.
        /// </summary>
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
        public bool ClassOpponentDataAvailable { get; set; }
        public string ClassOpponentAheadId { get; set; }
        public string ClassOpponentAheadName { get; set; }
        public bool ClassOpponentAheadOnTrack { get; set; }
        public string ClassOpponentBehindId { get; set; }
        public string ClassOpponentBehindName { get; set; }
        public bool ClassOpponentBehindOnTrack { get; set; }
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
        /// Each flag has an Available partner, and both default to false; a false flag means "not
        /// shown" only when its partner is true.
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
        /// Pit window, strategy, fuel lock, brake and tyre states are free text; no allowed values
        /// are defined here, so comparisons must match the producer's exact strings.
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
        /// FuelLockVerified is meaningful only alongside FuelLockVerifiedAvailable, since both read
        /// false when unset.
        /// </summary>
        public bool FuelLockVerified { get; set; }
        public bool FuelLockVerifiedAvailable { get; set; }
        public string FuelLockStatus { get; set; }
        public string BrakeState { get; set; }
        public string TyreState { get; set; }
        public string TyreAttentionWheel { get; set; }
        public string TyreFrontLeftStatus { get; set; }
        public string TyreFrontRightStatus { get; set; }
        public string TyreRearLeftStatus { get; set; }
        public string TyreRearRightStatus { get; set; }
    }

    public sealed class ModuleEngineerStrategySnapshot
    {
        public DateTime CalculatedUtc { get; set; }
        public string SessionType { get; set; }
        public int CurrentLap { get; set; }
        public string State { get; set; }
        public string FuelLockState { get; set; }
        /// <summary>
        /// The laps remaining for fuel, energy and race are separate doubles; nothing here takes
        /// their minimum or compares them.
        /// </summary>
        public double FuelLapsRemaining { get; set; }
        public double EnergyLapsRemaining { get; set; }
        public double RaceLapsRemaining { get; set; }
    }

    public sealed class ModuleVoiceRaceContextSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public int OverallPosition { get; set; }
        public int ClassPosition { get; set; }
        public bool ClassOpponentDataAvailable { get; set; }
        public string ClassOpponentAheadId { get; set; }
        public string ClassOpponentAheadName { get; set; }
        public bool ClassOpponentAheadOnTrack { get; set; }
        public string ClassOpponentBehindId { get; set; }
        public string ClassOpponentBehindName { get; set; }
        public bool ClassOpponentBehindOnTrack { get; set; }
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
        public double TrackLimitsSteps { get; set; }
        public bool InPitLane { get; set; }
        public bool CurrentLapIsValid { get; set; }
    }

    /// <summary>
    /// Unlike the tyre snapshot, this class has no unit strings or availability flags, so an absent
    /// reading is indistinguishable from 0.
    /// </summary>
    public sealed class ModuleBrakeTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public double BrakeInput { get; set; }
        public double DecelerationG { get; set; }
        public double SteeringMagnitude { get; set; }
        public bool AbsActive { get; set; }
        public bool InPitLane { get; set; }
        public bool SafetyCarActive { get; set; }
        public double BrakeFrontLeftC { get; set; }
        public double BrakeFrontRightC { get; set; }
        public double BrakeRearLeftC { get; set; }
        public double BrakeRearRightC { get; set; }
    }

    /// <summary>
    /// Readings come in groups of four wheels, each group with its own Has flag, and the
    /// temperature and pressure groups also carry unit and source text; with a Has flag false, that
    /// group's four values stay 0 or false.
    /// </summary>
    public sealed class ModuleTyreTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public string VehicleKey { get; set; }

        public bool HasTemperatures { get; set; }
        public string TemperatureUnit { get; set; }
        public string TemperatureSource { get; set; }
        public double TemperatureFrontLeftC { get; set; }
        public double TemperatureFrontRightC { get; set; }
        public double TemperatureRearLeftC { get; set; }
        public double TemperatureRearRightC { get; set; }

        public bool HasPressures { get; set; }
        public string PressureUnit { get; set; }
        public string PressureSource { get; set; }
        public double PressureFrontLeft { get; set; }
        public double PressureFrontRight { get; set; }
        public double PressureRearLeft { get; set; }
        public double PressureRearRight { get; set; }

        public bool HasWear { get; set; }
        public string WearSource { get; set; }
        /// <summary>
        /// Wear values are kept raw with no stated scale, and the class does not normalise them.
        /// </summary>
        public double WearFrontLeftRaw { get; set; }
        public double WearFrontRightRaw { get; set; }
        public double WearRearLeftRaw { get; set; }
        public double WearRearRightRaw { get; set; }

        public bool HasFlatSignals { get; set; }
        public bool FlatFrontLeft { get; set; }
        public bool FlatFrontRight { get; set; }
        public bool FlatRearLeft { get; set; }
        public bool FlatRearRight { get; set; }

        public bool HasDetachedSignals { get; set; }
        public bool DetachedFrontLeft { get; set; }
        public bool DetachedFrontRight { get; set; }
        public bool DetachedRearLeft { get; set; }
        public bool DetachedRearRight { get; set; }
    }

    /// <summary>
    /// Marked [Serializable], like ModuleRejoinTelemetrySnapshot and unlike every other class in
    /// this file, so only these two are accepted by runtime serializers that require the attribute;
    /// the auto-property backing fields are what get serialized.
    /// </summary>
    [Serializable]
    public sealed class ModuleRejoinVoiceSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public bool Running { get; set; }
        public bool SpotterEnabled { get; set; }

        public bool Visible { get; set; }
        /// <summary>
        /// AlertLevel and Message are free text with no defined set of values here.
        /// </summary>
        public string AlertLevel { get; set; }
        public string Message { get; set; }
    }

    [Serializable]
    public sealed class ModuleRejoinTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public bool LiveTelemetry { get; set; }

        /// <summary>
        /// SurfaceDataAvailable and TrafficDataAvailable each head a group; when false,
        /// OffTrackWheelCount and the traffic values keep their 0 defaults, which would otherwise
        /// read as no wheels off track and a car at zero gap.
        /// </summary>
        public bool SurfaceDataAvailable { get; set; }
        public int OffTrackWheelCount { get; set; }
        public bool InPitLane { get; set; }
        public bool InGarage { get; set; }
        public double PlayerSpeedKmh { get; set; }

        public bool TrafficDataAvailable { get; set; }
        /// <summary>
        /// NearestBehindAvailable is a second, separate check inside the traffic group: traffic
        /// data can be present with no car behind.
        /// </summary>
        public bool NearestBehindAvailable { get; set; }
        public string NearestBehindName { get; set; }
        public double NearestBehindSpeedKmh { get; set; }
        public double NearestBehindGapSeconds { get; set; }
        public double NearestBehindDistanceMetres { get; set; }
        public double ClosingSpeedKmh { get; set; }
        public double TimeToArrivalSeconds { get; set; }

        public string TrackIdentifier { get; set; }
        public string TrackProfileSource { get; set; }
        /// <summary>
        /// LapDistancePercent is nullable, unlike the other numeric fields in this class, so null
        /// marks an unknown position.
        /// </summary>
        public double? LapDistancePercent { get; set; }
    }

    public sealed class ModuleTrackMapSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public string TrackKey { get; set; }
        /// <summary>
        /// MapIsComplete is independent of TrackPoints, which may hold points while it is false;
        /// both lists start null.
        /// </summary>
        public bool MapIsComplete { get; set; }
        public IList<ModuleTrackMapPoint> TrackPoints { get; set; }
        public IList<ModuleTrackMapCar> Cars { get; set; }
    }

    public sealed class ModuleTrackMapPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public int Sector { get; set; }
        public double TrackPositionPercent { get; set; }
    }

    public sealed class ModuleTrackMapCar
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double TrackPositionPercent { get; set; }
        /// <summary>
        /// Cars carry HasTrackPosition to qualify TrackPositionPercent, while map points have no
        /// such flag.
        /// </summary>
        public bool HasTrackPosition { get; set; }
        public string Label { get; set; }
        public int Position { get; set; }
        /// <summary>
        /// IsPlayer is set per car, with no rule that exactly one car has it.
        /// </summary>
        public bool IsPlayer { get; set; }
    }

    public sealed class IFlagsSetupStatus
    {
        /// <summary>
        /// The three booleans are independent; nothing forces ProfileActiveForLmu to imply
        /// ProfileInstalled or SettingsFileFound.
        /// </summary>
        public bool SettingsFileFound { get; set; }
        public bool ProfileInstalled { get; set; }
        public bool ProfileActiveForLmu { get; set; }
        public string ActiveProfileName { get; set; }
        public string LayoutMode { get; set; }
        public string Detail { get; set; }
    }

    public sealed class IFlagsStudioProfile
    {
        public string LayoutMode { get; set; }
        /// <summary>
        /// Effects starts null.
        /// </summary>
        public IList<IFlagsStudioEffect> Effects { get; set; }
    }

    public sealed class IFlagsStudioEffect
    {
        public string EffectId { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// ColorHex and both patterns are free text with no format check here.
        /// </summary>
        public string ColorHex { get; set; }
        public string LeftPattern { get; set; }
        public string RightPattern { get; set; }
    }
}
