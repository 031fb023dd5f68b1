/*
 * Serializable data classes for a leaderboard snapshot. The snapshot holds a UTC timestamp, a list
 * of cars and native fuel counters. Each car holds identity, overall and class position, lap
 * times, gap, track position, pit and player flags, and fuel. Nullable members can hold null, so a
 * missing value stays distinct from zero.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    [Serializable]
    public sealed class ModuleTeamLeaderboardSnapshot
    {
        public DateTime TimestampUtc { get; set; }
        /// <summary>
        /// Cars has no initializer, so it stays null until it is assigned.
        /// </summary>
        public IList<ModuleTeamLeaderboardCar> Cars { get; set; }
        public int NativeFuelCars { get; set; }
        public string NativeFuelStatus { get; set; }
    }

    [Serializable]
    public sealed class ModuleTeamLeaderboardCar
    {
        public string Driver { get; set; }
        public string Team { get; set; }
        public string Car { get; set; }
        public string ClassName { get; set; }
        public string Number { get; set; }
        public int Position { get; set; }
        public int ClassPosition { get; set; }
        public int? CurrentLap { get; set; }
        public double? LastLapSeconds { get; set; }
        public double? BestLapSeconds { get; set; }
        public double? GapToLeaderSeconds { get; set; }
        public double? TrackPositionPercent { get; set; }
        public bool InPitLane { get; set; }
        public bool IsPlayer { get; set; }
        public double? FuelLitres { get; set; }
        public double? FuelCapacityLitres { get; set; }
        public int? NativeVehicleId { get; set; }
    }
}
