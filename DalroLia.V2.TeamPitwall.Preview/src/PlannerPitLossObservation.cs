/*
 * Plain data record for one planner pit-loss sample: timestamps, lap and track position, pit and
 * neutralization flags, conditions, and identifying strings for its context.
 */
using System;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public struct PlannerPitLossObservation
    {
        public DateTime Utc, SourceUtc;
        public DateTime PassageSourceUtc;
        public bool Eligible, QualityKnown, LapValid, PitKnown, InPit, NeutralizationKnown, Neutralized, YellowFlag;
        public int Lap; public double Progress, TrackLengthMetres, SpeedKmh, DamagePercent, RainPercent, MaximumWetness;
        public string Epoch, Track, Vehicle, Driver, Session, ComparisonBlockers;
    }
}
