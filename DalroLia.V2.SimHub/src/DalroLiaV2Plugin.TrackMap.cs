/*
 * Builds one track-map snapshot per frame: at most one outline point, the player's current
 * coordinates while outside the pit lane, plus a marker for every non-null car of the session, and
 * hands it to every running track-map sink. The outline grows only inside the module, one point
 * per frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    public partial class DalroLiaV2Plugin
    {
        /// <summary>
        /// The track-map feed: the player's own point on the lap as it is driven (the module learns
        /// the outline from these) and every car of the session, to each running track-map module.
        /// </summary>
        private void FeedTrackMap()
        {
            StatusDataBase data = Data();
            if (data == null) return;
            // Holds zero or one point; it stays empty with fewer than three coordinates or in the
            // pit lane.
            var points = new List<ModuleTrackMapPoint>();
            // Points in the pit lane are no part of the track's outline.
            if (data.CarCoordinates != null && data.CarCoordinates.Length >= 3 && data.IsInPitLane == 0)
                points.Add(new ModuleTrackMapPoint
                {
                    X = data.CarCoordinates[0], Y = data.CarCoordinates[1], Z = data.CarCoordinates[2],
                    Sector = data.CurrentSectorIndex, TrackPositionPercent = data.TrackPositionPercent
                });
            var snapshot = new ModuleTrackMapSnapshot
            {
                TimestampUtc = _frameUtc,
                TrackKey = string.IsNullOrWhiteSpace(data.TrackId) ? data.TrackName : data.TrackId,
                TrackPoints = points,
                Cars = (data.Opponents ?? new List<Opponent>()).Where(car => car != null).Select(car => new ModuleTrackMapCar
                {
                    X = Coordinate(car.Coordinates, 0), Y = Coordinate(car.Coordinates, 1), Z = Coordinate(car.Coordinates, 2),
                    HasTrackPosition = car.TrackPositionPercent.HasValue,
                    TrackPositionPercent = car.TrackPositionPercent ?? 0,
                    Label = car.Position > 0 ? car.Position.ToString(CultureInfo.InvariantCulture) : car.Name,
                    Position = car.Position, IsPlayer = car.IsPlayer
                }).ToList()
            };
            foreach (ModuleRuntime runtime in _host.Modules)
            {
                var sink = runtime.Instance as IDalroLiaTrackMapInputSink;
                if (sink == null || !Running(runtime)) continue;
                // A throwing sink only gets LastError set and is fed again next frame.
                try { sink.UpdateTrackMap(snapshot); }
                catch (Exception ex) { runtime.LastError = ex; }
            }
        }

        private static double Coordinate(double[] coordinates, int axis)
        {
            // A missing axis reads 0: a null array or a two-element array asked for axis 2 gives
            // 0, so such a car sits at the origin on that axis.
            return coordinates != null && coordinates.Length > axis ? coordinates[axis] : 0;
        }
    }
}
