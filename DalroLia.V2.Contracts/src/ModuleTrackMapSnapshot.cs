/*
 * A track map snapshot keyed by TrackKey. It holds a list of outline points, each with a sector
 * and a track-position percentage, and a list of cars, each with coordinates, a label, a race
 * position and a player marker.
 */
using System;
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleTrackMapSnapshot
    {
        public DateTime TimestampUtc { get; set; }

        public string TrackKey { get; set; }

        public bool MapIsComplete { get; set; }

        /// <summary>
        /// The class never creates either list, so both are null until a producer assigns them.
        /// </summary>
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
        /// TrackPositionPercent defaults to 0, so this flag is what separates a car with no track
        /// position from one actually at 0.
        /// </summary>
        public bool HasTrackPosition { get; set; }

        public string Label { get; set; }

        public int Position { get; set; }

        public bool IsPlayer { get; set; }
    }
}
