/*
 * Serializable leaderboard made of a timestamp and a list of cars. Each car carries driver, team,
 * car, class and number as text, overall and class position as plain ints, and nullable lap,
 * lap-time, gap and track-position values, plus pit-lane and player flags.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    [Serializable]
    public sealed class ModuleTeamLeaderboardSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        public IList<ModuleTeamLeaderboardCar> Cars { get; set; }
    }

    [Serializable]
    public sealed class ModuleTeamLeaderboardCar
    {
        public string Driver { get; set; }
        public string Team { get; set; }
        public string Car { get; set; }
        public string ClassName { get; set; }
        public string Number { get; set; }
        /// <summary>
        /// Positions are not nullable, so a position that was never set reads as 0 rather than
        /// null.
        /// </summary>
        public int Position { get; set; }
        public int ClassPosition { get; set; }
        public int? CurrentLap { get; set; }
        public double? LastLapSeconds { get; set; }
        public double? BestLapSeconds { get; set; }
        public double? GapToLeaderSeconds { get; set; }
        public double? TrackPositionPercent { get; set; }
        public bool InPitLane { get; set; }
        public bool IsPlayer { get; set; }
    }
}
