/*
 * Builds one team-leaderboard snapshot per frame from SimHub's opponent list, attaching fuel from
 * LMU's native sample to each car whose trimmed name is a key of the fuel map, and hands it to
 * every running team-leaderboard sink. Every read uses the frame and stamp that DataUpdate set
 * just before calling FeedTeamLeaderboard. Without game data or cars no snapshot is sent, so sinks
 * keep their previous one.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The team leaderboard feed (IDalroLiaTeamLeaderboardInputSink): SimHub's list of cars, with
    /// each car's fuel from LMU's native telemetry where the game hands it over.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        private void FeedTeamLeaderboard()
        {
            StatusDataBase d = Data();
            // An empty or missing opponent list returns before any sink is called: modules never
            // receive an empty car list from here.
            if (d == null || d.Opponents == null || d.Opponents.Count == 0) return;
            DateTime now = _frameUtc;
            string fuelStatus;
            // The status string is passed on unchanged as the snapshot's NativeFuelStatus.
            IDictionary<string, LmuOpponentFuelReader.Fuel> fuel = LmuOpponentFuelReader.Read(_nativeSamples.Read(now), out fuelStatus);
            var cars = new List<ModuleTeamLeaderboardCar>();
            int nativeFuelCars = 0;
            foreach (Opponent car in d.Opponents)
            {
                // The team contract carries at most 64 cars.
                if (car == null || cars.Count >= 64) continue;
                LmuOpponentFuelReader.Fuel carFuel = null;
                // The lookup uses the trimmed name while Driver keeps the name as SimHub gives it;
                // a blank name never matches.
                bool fuelKnown = !string.IsNullOrWhiteSpace(car.Name) && fuel.TryGetValue(car.Name.Trim(), out carFuel);
                // Counted only for cars actually added, because the 64-car cap skips a car before
                // this line.
                if (fuelKnown) nativeFuelCars++;
                cars.Add(new ModuleTeamLeaderboardCar
                {
                    Driver = car.Name,
                    Team = car.TeamName,
                    Car = car.CarName,
                    ClassName = car.CarClass,
                    Number = car.CarNumber,
                    Position = car.Position,
                    ClassPosition = car.PositionInClass,
                    CurrentLap = car.CurrentLap,
                    LastLapSeconds = LapSeconds(car.LastLapTime),
                    BestLapSeconds = LapSeconds(car.BestLapTime),
                    GapToLeaderSeconds = car.GaptoLeader,
                    TrackPositionPercent = car.TrackPositionPercent,
                    InPitLane = car.IsCarInPitLane || car.IsCarInPit,
                    IsPlayer = car.IsPlayer,
                    FuelLitres = fuelKnown ? carFuel.Litres : (double?)null,
                    FuelCapacityLitres = fuelKnown ? carFuel.CapacityLitres : (double?)null,
                    NativeVehicleId = fuelKnown ? carFuel.VehicleId : (int?)null
                });
            }
            // NativeFuelCars lets a module tell how many of the listed cars carry native fuel,
            // e.g. 12 of 30.
            var snapshot = new ModuleTeamLeaderboardSnapshot { TimestampUtc = now, Cars = cars, NativeFuelCars = nativeFuelCars, NativeFuelStatus = fuelStatus };
            foreach (ModuleRuntime runtime in _host.Modules)
            {
                var sink = runtime.Instance as IDalroLiaTeamLeaderboardInputSink;
                if (sink == null || !Running(runtime)) continue;
                // A throwing sink only gets LastError set; its health is left as it was, so it
                // still receives the next frame.
                try { sink.UpdateTeamLeaderboard(snapshot); }
                catch (Exception ex) { runtime.LastError = ex; }
            }
        }

        /// <summary>A lap time SimHub has not timed (none or zero) is no lap time.</summary>
        private static double? LapSeconds(TimeSpan? time)
        {
            // A zero or negative time gives null, so an untimed lap is not read as a 0-second lap;
            // 1:32.5 gives 92.5.
            return time.HasValue && time.Value > TimeSpan.Zero ? time.Value.TotalSeconds : (double?)null;
        }
    }
}
