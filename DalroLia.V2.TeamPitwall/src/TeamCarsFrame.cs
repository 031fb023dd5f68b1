/*
 * Holds a snapshot of several cars. TeamCarsFrame pairs the source identifiers, a sequence number
 * and a tick timestamp with an array of TeamCarFrame entries, each a flat record of one car's
 * standing and lap values. Every setter is internal, so only code inside this assembly fills these
 * objects and other assemblies can only read them.
 */
namespace DalroLia.V2.TeamPitwall
{
    public sealed class TeamCarFrame
    {
        public string Name { get; internal set; }
        public string TeamName { get; internal set; }
        public string CarName { get; internal set; }
        public string ClassName { get; internal set; }
        public string CarNumber { get; internal set; }
        public int Position { get; internal set; }
        public int PositionInClass { get; internal set; }
        /// <summary>
        /// This is an int here, while TeamTelemetryFrame.CurrentLap is a string, so the two cannot
        /// be compared directly.
        /// </summary>
        public int CurrentLap { get; internal set; }
        public double LastLapSeconds { get; internal set; }
        public double BestLapSeconds { get; internal set; }
        public double GapToLeader { get; internal set; }
        public double TrackPositionPercent { get; internal set; }
        public bool InPit { get; internal set; }
        public bool IsPlayer { get; internal set; }
    }

    public sealed class TeamCarsFrame
    {
        public string SourceCarId { get; internal set; }
        public string SourceNodeId { get; internal set; }
        public long Sequence { get; internal set; }
        public long TimestampTicks { get; internal set; }
        /// <summary>
        /// Nothing here creates the array, so it is null until assembly code assigns one; readers
        /// must handle null as well as an empty array.
        /// </summary>
        public TeamCarFrame[] Cars { get; internal set; }
    }
}
