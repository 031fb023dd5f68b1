/*
 * Gathers one race-context reading for voice output: positions, class opponents ahead and behind,
 * gaps, traffic flags, damage, sector times, penalties and lap validity, plus a nested impact
 * snapshot. It is a flat mutable holder with no logic. Keeping related fields consistent, such as
 * a gap and the flag beside it, rests entirely on whoever fills it.
 */
using System;

namespace DalroLia.V2.Contracts {
    public sealed class ModuleVoiceRaceContextSnapshot {
        /// <summary>
        /// This is a reference-type property, so it is null on a new instance until assigned.
        /// </summary>
        public ModuleImpactTelemetrySnapshot Impact { get; set; }
        public DateTime TimestampUtc { get; set; }
        public Int32 OverallPosition { get; set; }
        public Int32 ClassPosition { get; set; }
        public Boolean ClassOpponentDataAvailable { get; set; }
        public String ClassOpponentAheadId { get; set; }
        public String ClassOpponentAheadName { get; set; }
        public Boolean ClassOpponentAheadOnTrack { get; set; }
        public String ClassOpponentBehindId { get; set; }
        public String ClassOpponentBehindName { get; set; }
        public Boolean ClassOpponentBehindOnTrack { get; set; }
        /// <summary>
        /// Gaps default to 0 when unset, which reads the same as a true zero gap.
        /// </summary>
        public Double GapAheadSeconds { get; set; }
        public Double GapBehindSeconds { get; set; }
        public Boolean SlowerClassAhead { get; set; }
        public Double SlowerClassAheadGapSeconds { get; set; }
        public Boolean FasterClassBehind { get; set; }
        public Double FasterClassBehindGapSeconds { get; set; }
        public Boolean SlowCarAhead { get; set; }
        public Double SlowCarAheadGapSeconds { get; set; }
        public Boolean OpponentAheadPitting { get; set; }
        public Boolean OpponentBehindPitting { get; set; }
        public Double ClosestCarBehindGapSeconds { get; set; }
        public Double CarDamageMaximum { get; set; }
        public Int32 CurrentSector { get; set; }
        /// <summary>
        /// Each sector time defaults to 0, and no flag marks whether it was filled.
        /// </summary>
        public Double Sector1LastSeconds { get; set; }
        public Double Sector2LastSeconds { get; set; }
        public Double Sector3LastSeconds { get; set; }
        public Double Sector1BestSeconds { get; set; }
        public Double Sector2BestSeconds { get; set; }
        public Double Sector3BestSeconds { get; set; }
        public Int32 PenaltyCount { get; set; }
        public Double TrackLimitsSteps { get; set; }
        public Boolean InPitLane { get; set; }
        public Boolean CurrentLapIsValid { get; set; }
    }
}
