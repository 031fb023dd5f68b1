/*
 * Plain data contracts with settable properties and no validation. They describe a telemetry file
 * probe with its laps, a debrief entry that may carry a session snapshot with per-lap figures, and
 * a voice status snapshot. The only logic is the debrief entry's display text.
 */
namespace DalroLia.V2.Contracts
{
    public sealed class ModuleLmuTelemetryProbe
    {
        public string FileName { get; set; }
        public string Driver { get; set; }
        public string Circuit { get; set; }
        public string Layout { get; set; }
        public string Vehicle { get; set; }
        public string VehicleClass { get; set; }
        public string SessionType { get; set; }
        public System.DateTime? RecordedUtc { get; set; }
        public int ChannelCount { get; set; }
        public long GpsSamples { get; set; }
        public int CompleteLaps { get; set; }
        /// <summary>
        /// Nullable, so null can mean no value is available, which an int count like CompleteLaps
        /// cannot express.
        /// </summary>
        public double? BestCompleteLapSeconds { get; set; }
        /// <summary>
        /// No initializer, so this list is null until a caller assigns one. Readers should check
        /// for null before iterating.
        /// </summary>
        public System.Collections.Generic.List<ModuleLmuTelemetryLap> Laps { get; set; }
        public int CheckedLapSamples { get; set; }
        public string LapSampleStatus { get; set; }
        public bool AnalysisReady { get; set; }
        public string AnalysisStatus { get; set; }
        public string DebriefMatchStatus { get; set; }
    }
    /// <summary>
    /// Stores the lap duration and its start and end times as separate values. Nothing here keeps
    /// Seconds equal to EndSeconds minus StartSeconds.
    /// </summary>
    public sealed class ModuleLmuTelemetryLap
    {
        public int LapNumber { get; set; }
        public double Seconds { get; set; }
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
    }
    public sealed class ModuleDebriefEntry
    {
        public string Id { get; set; }
        public string Driver { get; set; }
        public string Circuit { get; set; }
        public string Conditions { get; set; }
        public string Setup { get; set; }
        public string Notes { get; set; }
        public string IncidentLaps { get; set; }
        public int FirstLap { get; set; }
        public int LastLap { get; set; }
        /// <summary>
        /// May be null. ToString then leaves the time part empty.
        /// </summary>
        public ModuleDebriefSnapshot Snapshot { get; set; }

        /// <summary>
        /// Builds time, driver and circuit joined by " · ". The time is StartedUtc converted with
        /// ToLocalTime and formatted as day-month hour:minute. A null Snapshot gives an empty time,
        /// so the text starts with " · ". A null or whitespace Driver shows "Eigen sessie". A null
        /// Circuit concatenates as empty text.
        /// </summary>
        public override string ToString()
        {
            return (Snapshot == null ? "" : Snapshot.StartedUtc.ToLocalTime().ToString("dd-MM HH:mm")) + " · " + (string.IsNullOrWhiteSpace(Driver) ? "Eigen sessie" : Driver) + " · " + Circuit;
        }
    }
    public sealed class ModuleDebriefSnapshot
    {
        public string AutoDriver { get; set; }
        public string AutoCircuit { get; set; }
        public string AutoConditions { get; set; }
        public string AutoNotes { get; set; }
        public string AutoIncidentLaps { get; set; }
        /// <summary>
        /// Nullable, unlike the double lap statistics below, so a missing temperature stays
        /// distinct from zero.
        /// </summary>
        public double? AirCelsius { get; set; }
        public double? RoadCelsius { get; set; }
        public bool HasSession { get; set; }
        public bool IsLive { get; set; }
        public string SessionType { get; set; }
        public string VehicleKey { get; set; }
        /// <summary>
        /// Non-nullable, so it holds DateTime.MinValue until set. ToLocalTime treats an Unspecified
        /// kind as UTC.
        /// </summary>
        public System.DateTime StartedUtc { get; set; }
        public System.DateTime UpdatedUtc { get; set; }
        public int CompletedLaps { get; set; }
        public int CleanLaps { get; set; }
        public int PitStops { get; set; }
        public double BestLapSeconds { get; set; }
        public double ConsistencySeconds { get; set; }
        public double AverageFuelPerLap { get; set; }
        public double AverageVirtualEnergyPerLap { get; set; }
        public string EngineerTip { get; set; }
        /// <summary>
        /// Null until assigned, like the probe's Laps.
        /// </summary>
        public System.Collections.Generic.List<ModuleDebriefLap> Laps { get; set; }
    }
    public sealed class ModuleDebriefLap
    {
        public int LapNumber { get; set; }
        public double LapSeconds { get; set; }
        public double FuelUsedLitres { get; set; }
        public double VirtualEnergyUsedPercent { get; set; }
        public bool PitAffected { get; set; }
    }
    /// <summary>
    /// Flat status copy of the voice output. The counts and percentages are plain ints with no
    /// range enforced here.
    /// </summary>
    public sealed class ModuleVoiceSnapshot
    {
        public bool Running { get; set; }
        public bool ChiefEnabled { get; set; }
        public bool SpotterEnabled { get; set; }
        public bool RaceSignalsAvailable { get; set; }
        public bool Speaking { get; set; }
        public int QueueDepth { get; set; }
        public int ChiefVolumePercent { get; set; }
        public int SpotterVolumePercent { get; set; }
        public string ChiefVoice { get; set; }
        public string SpotterVoice { get; set; }
        public string LastRole { get; set; }
        public string LastMessage { get; set; }
        public System.DateTime LastMessageUtc { get; set; }
    }
}
