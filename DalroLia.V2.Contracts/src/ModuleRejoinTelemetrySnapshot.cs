/*
 * Holds one moment of rejoin telemetry: where the player's car is (surface, pit lane, garage,
 * speed, track position) and how the nearest car behind is closing on it. The class has no logic,
 * so any property a producer leaves unset keeps its default of false, zero or null.
 */
using System;

namespace DalroLia.V2.Contracts
{
    /// <summary>
    /// This attribute lets serializers that require it accept the type; none of the other contracts
    /// in this namespace carry it.
    /// </summary>
    [Serializable]
    public sealed class ModuleRejoinTelemetrySnapshot
    {
        public DateTime TimestampUtc { get; set; }

        public bool LiveTelemetry { get; set; }

        public bool SurfaceDataAvailable { get; set; }

        public int OffTrackWheelCount { get; set; }

        public bool InPitLane { get; set; }

        public bool InGarage { get; set; }

        public double PlayerSpeedKmh { get; set; }

        public bool TrafficDataAvailable { get; set; }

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
        /// Because the property is nullable, a missing track position reads as null rather than a
        /// real zero percent.
        /// </summary>
        public double? LapDistancePercent { get; set; }
    }
}
