using System;
using System.Collections;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    public partial class DalroLiaV2Plugin
    {
        /// <summary>
        /// Hands this frame's rejoin telemetry to every running module that takes it (null
        /// without a running game). A sink's fault stays on its own entry.
        /// </summary>
        private void FeedRejoin()
        {
            ModuleRejoinTelemetrySnapshot snapshot = ReadRejoinTelemetry();
            foreach (ModuleRuntime runtime in _host.Modules)
            {
                var sink = runtime.Instance as IDalroLiaRejoinInputSink;
                if (sink == null || !Running(runtime)) continue;
                try { sink.UpdateRejoinTelemetry(snapshot); }
                catch (Exception ex) { runtime.LastError = ex; }
            }
        }

        /// <summary>
        /// The player's surface, pit state and speed, and the nearest car behind on track by lap
        /// position. Numbers that can't be had read -1, which the rejoin module takes as "no value".
        /// </summary>
        internal ModuleRejoinTelemetrySnapshot ReadRejoinTelemetry()
        {
            StatusDataBase d = Data();
            if (d == null) return null;
            DateTime now = _frameUtc;
            int offTrack = OffTrackWheels(_nativeSamples.Read(now));
            var snapshot = new ModuleRejoinTelemetrySnapshot
            {
                TimestampUtc = now, LiveTelemetry = true,
                SurfaceDataAvailable = offTrack >= 0, OffTrackWheelCount = Math.Max(0, offTrack),
                InPitLane = d.IsInPitLane != 0, InGarage = d.IsInPit != 0, PlayerSpeedKmh = d.SpeedKmh,
                TrafficDataAvailable = d.Opponents != null,
                NearestBehindSpeedKmh = -1, NearestBehindGapSeconds = -1, NearestBehindDistanceMetres = -1,
                ClosingSpeedKmh = -1, TimeToArrivalSeconds = -1,
                TrackIdentifier = d.TrackId, LapDistancePercent = d.TrackPositionPercent * 100.0
            };
            Opponent nearest = null;
            double behind = 0.5;
            foreach (Opponent car in d.Opponents ?? new System.Collections.Generic.List<Opponent>())
            {
                if (car == null || car.IsPlayer || car.IsCarInPitLane || !car.TrackPositionPercent.HasValue) continue;
                // Lap fraction from the car up to the player, across the line; behind is under half a lap.
                double delta = d.TrackPositionPercent - car.TrackPositionPercent.Value;
                if (delta < 0) delta += 1.0;
                if (delta > 0 && delta < behind) { nearest = car; behind = delta; }
            }
            if (nearest == null) return snapshot;
            snapshot.NearestBehindAvailable = true;
            snapshot.NearestBehindName = nearest.Name;
            if (nearest.GaptoPlayer.HasValue) snapshot.NearestBehindGapSeconds = Math.Abs(nearest.GaptoPlayer.Value);
            if (d.TrackLength > 0) snapshot.NearestBehindDistanceMetres = behind * d.TrackLength;
            if (!nearest.Speed.HasValue) return snapshot;
            snapshot.NearestBehindSpeedKmh = nearest.Speed.Value;
            // A car that is not faster than the player is not closing.
            snapshot.ClosingSpeedKmh = Math.Max(0.0, nearest.Speed.Value - d.SpeedKmh);
            if (snapshot.ClosingSpeedKmh > 0 && snapshot.NearestBehindDistanceMetres >= 0)
                snapshot.TimeToArrivalSeconds = snapshot.NearestBehindDistanceMetres / (snapshot.ClosingSpeedKmh / 3.6);
            return snapshot;
        }

        /// <summary>
        /// Wheels of the local player's car on grass, dirt or gravel (LMU surface types 2 to 4) in
        /// the native telemetry; -1 when the frame, the player or its four wheels are missing.
        /// </summary>
        private static int OffTrackWheels(object native)
        {
            object scoring = LmuOpponentFuelReader.Member(native, "scoring"), telemetry = LmuOpponentFuelReader.Member(native, "telemetry");
            var scored = LmuOpponentFuelReader.Member(scoring, "vehScoringInfo") as IList;
            var telem = LmuOpponentFuelReader.Member(telemetry, "telemInfo") as IList;
            if (scored == null || telem == null) return -1;
            int scoredCount = Math.Min(scored.Count, LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(LmuOpponentFuelReader.Member(scoring, "scoringInfo"), "mNumVehicles")));
            int activeCount = Math.Min(telem.Count, LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(telemetry, "activeVehicles")));
            int id = -1;
            for (int i = 0; i < scoredCount; i++)
                if (Equals(LmuOpponentFuelReader.Member(scored[i], "mIsPlayer"), true)) id = LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(scored[i], "mID"));
            if (id < 0) return -1;
            for (int i = 0; i < activeCount; i++)
            {
                if (LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(telem[i], "mID")) != id) continue;
                var wheels = LmuOpponentFuelReader.Member(telem[i], "mWheels") as IList;
                if (wheels == null || wheels.Count != 4) return -1;
                int off = 0;
                foreach (object wheel in wheels)
                {
                    int surface = LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(wheel, "mSurfaceType"));
                    if (surface >= 2 && surface <= 4) off++;
                }
                return off;
            }
            return -1;
        }
    }
}
