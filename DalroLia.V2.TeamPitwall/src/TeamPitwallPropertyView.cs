/*
 * Answers dotted property lookups under the "DalroLia.Team." prefix from one team state snapshot,
 * plus an enabled flag and a connection status fixed at construction. GetValue strips the prefix
 * and sends names shaped like "CarNN.Field" to CarValue; every other name goes through one switch
 * over the snapshot's telemetry and the player's car. Missing text comes back as a dash, missing
 * measurements as NaN, and missing counts as 0. Per-car map coordinates come from the track-map
 * point whose progress is nearest the car's lap progress. Names that are not recognised return
 * null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall
{
    public sealed class TeamPitwallPropertyView
    {
        /// <summary>
        /// Returned by Text in place of null, empty or whitespace-only strings, so text properties
        /// never come back null.
        /// </summary>
        private const string EmptyText = "—";
        /// <summary>
        /// The "CarNN" pattern can express 00 to 99, but CarValue only accepts slots 1 to 64.
        /// </summary>
        private const int MaximumCarCount = 64;
        /// <summary>
        /// Every lookup reads this one snapshot, so the view reflects only the state it was built
        /// with.
        /// </summary>
        private readonly TeamPitwallStateSnapshot _snapshot;
        private readonly bool _enabled;
        /// <summary>
        /// Kept trimmed and upper-cased so FeedStatus can compare it ordinally against "LIVE".
        /// </summary>
        private readonly string _connectionStatus;

        public TeamPitwallPropertyView(TeamPitwallStateSnapshot snapshot, bool enabled, string connectionStatus)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            _snapshot = snapshot;
            _enabled = enabled;
            // Example: " live " becomes "LIVE"; null, empty or blank input becomes "UIT".
            _connectionStatus = string.IsNullOrWhiteSpace(connectionStatus) ? "UIT" : connectionStatus.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// The results are boxed bool, string, int, double or null values, depending on the name,
        /// so callers must cope with mixed types and with NaN doubles.
        /// </summary>
        public object GetValue(string logicalPropertyName)
        {
            // Any name outside the "DalroLia.Team." prefix, or an unknown field, returns null
            // rather than a dash, so the caller can tell "not ours" apart from "no data".
            if (string.IsNullOrEmpty(logicalPropertyName) || !logicalPropertyName.StartsWith("DalroLia.Team.", StringComparison.Ordinal))
                return null;
            // Example: "DalroLia.Team.Car03.Name" leaves "Car03.Name", and
            // "DalroLia.Team.FuelLitres" leaves "FuelLitres".
            string name = logicalPropertyName.Substring("DalroLia.Team.".Length);
            // A name is treated as a car lookup only if it has "Car", two digits and a dot.
            // "CarsCount" and "CarId" fail the digit test at index 3 and fall through to the
            // switch below.
            if (name.Length >= 6 && name.StartsWith("Car", StringComparison.Ordinal) && char.IsDigit(name[3]) && char.IsDigit(name[4]) && name[5] == '.')
                return CarValue(name);

            // Telemetry may be null. Each case then falls back to a dash, NaN, 0 or false instead
            // of throwing.
            TeamTelemetryFrame t = _snapshot.Telemetry;
            // This scans the car list on every lookup, including lookups that never use the player
            // car.
            TeamCarFrame player = PlayerCar();
            switch (name)
            {
                case "Enabled": return _enabled;
                // When the view is disabled, Status reports "UIT" whatever the connection status
                // is.
                case "Status": return _enabled ? _connectionStatus : "UIT";
                case "FeedStatus": return FeedStatus();
                case "EventId": return _snapshot.EventId;
                case "TeamId": return _snapshot.TeamId;
                case "TeamName": return TeamPitwallTeamNames.DisplayName(_snapshot.TeamId);
                case "CarId": return _snapshot.CarId;
                // The role enum member's name, upper-cased with invariant culture.
                case "Role": return _snapshot.Role.ToString().ToUpperInvariant();
                case "DriverName": return Text(t == null ? null : t.DriverName);
                case "TrackName": return Text(t == null ? null : t.TrackName);
                case "CarName": return Text(t == null ? null : t.CarName);
                case "SessionType": return Text(t == null ? null : t.SessionType);
                case "LiveTelemetry": return t != null && t.LiveTelemetry;
                case "SpeedKmh": return Number(t == null ? double.NaN : t.SpeedKmh);
                case "CurrentLap": return Text(t == null ? null : t.CurrentLap);
                // Integer fields fall back to 0 rather than NaN when telemetry is missing.
                case "TotalLaps": return t == null ? 0 : t.TotalLaps;
                case "LastLapSeconds": return Number(t == null ? double.NaN : t.LastLapSeconds);
                case "BestLapSeconds": return Number(t == null ? double.NaN : t.BestLapSeconds);
                case "SessionTimeLeftSeconds": return Number(t == null ? double.NaN : t.SessionTimeLeftSeconds);
                case "FuelLitres": return Number(t == null ? double.NaN : t.FuelLitres);
                case "MaxFuelLitres": return Number(t == null ? double.NaN : t.MaxFuelLitres);
                case "FuelPerLap": return Number(t == null ? double.NaN : t.FuelPerLap);
                case "VirtualEnergyPercent": return Number(t == null ? double.NaN : t.VirtualEnergyPercent);
                case "VirtualEnergyPerLap": return Number(t == null ? double.NaN : t.VirtualEnergyPerLap);
                case "VirtualEnergyLapsRemaining": return Number(t == null ? double.NaN : t.VirtualEnergyLapsRemaining);
                case "TC": return Text(t == null ? null : t.TractionControl);
                case "TCC": return Text(t == null ? null : t.TractionControlCut);
                case "TCS": return Text(t == null ? null : t.TractionControlSlip);
                case "ABS": return Text(t == null ? null : t.AbsLevel);
                case "BrakeBiasFront": return Number(t == null ? double.NaN : t.BrakeBiasPercent);
                // Derived from the front bias: 56.5 front gives 43.5 rear. A NaN front value, or
                // missing telemetry, gives NaN rather than a dash.
                case "BrakeBiasRear": return t == null || double.IsNaN(t.BrakeBiasPercent) ? (object)double.NaN : 100d - t.BrakeBiasPercent;
                case "AirCelsius": return Number(t == null ? double.NaN : t.AirCelsius);
                case "RoadCelsius": return Number(t == null ? double.NaN : t.RoadCelsius);
                case "RainPercent": return Number(t == null ? double.NaN : t.RainPercent);
                case "WindKmh": return Number(t == null ? double.NaN : t.WindKmh);
                case "TrackGrip": return Text(t == null ? null : t.TrackGrip);
                case "SessionStatus": return Text(t == null ? null : t.SessionStatus);
                case "WeatherForecast": return Text(t == null ? null : t.WeatherForecast);
                case "CurrentSector": return t == null ? 0 : t.CurrentSector;
                case "Sector1LastSeconds": return Number(t == null ? double.NaN : t.Sector1LastSeconds);
                case "Sector2LastSeconds": return Number(t == null ? double.NaN : t.Sector2LastSeconds);
                case "Sector3LastSeconds": return Number(t == null ? double.NaN : t.Sector3LastSeconds);
                case "Sector1BestSeconds": return Number(t == null ? double.NaN : t.Sector1BestSeconds);
                case "Sector2BestSeconds": return Number(t == null ? double.NaN : t.Sector2BestSeconds);
                case "Sector3BestSeconds": return Number(t == null ? double.NaN : t.Sector3BestSeconds);
                case "BrakeFrontLeftC": return Number(t == null ? double.NaN : t.BrakeFrontLeftC);
                case "BrakeFrontRightC": return Number(t == null ? double.NaN : t.BrakeFrontRightC);
                case "BrakeRearLeftC": return Number(t == null ? double.NaN : t.BrakeRearLeftC);
                case "BrakeRearRightC": return Number(t == null ? double.NaN : t.BrakeRearRightC);
                case "TyreTemperatureFrontLeftC": return Number(t == null ? double.NaN : t.TyreTemperatureFrontLeftC);
                case "TyreTemperatureFrontRightC": return Number(t == null ? double.NaN : t.TyreTemperatureFrontRightC);
                case "TyreTemperatureRearLeftC": return Number(t == null ? double.NaN : t.TyreTemperatureRearLeftC);
                case "TyreTemperatureRearRightC": return Number(t == null ? double.NaN : t.TyreTemperatureRearRightC);
                case "TyrePressureUnit": return Text(t == null ? null : t.TyrePressureUnit);
                case "TyrePressureFrontLeft": return Number(t == null ? double.NaN : t.TyrePressureFrontLeft);
                case "TyrePressureFrontRight": return Number(t == null ? double.NaN : t.TyrePressureFrontRight);
                case "TyrePressureRearLeft": return Number(t == null ? double.NaN : t.TyrePressureRearLeft);
                case "TyrePressureRearRight": return Number(t == null ? double.NaN : t.TyrePressureRearRight);
                case "TyreWearFrontLeftRaw": return Number(t == null ? double.NaN : t.TyreWearFrontLeftRaw);
                case "TyreWearFrontRightRaw": return Number(t == null ? double.NaN : t.TyreWearFrontRightRaw);
                case "TyreWearRearLeftRaw": return Number(t == null ? double.NaN : t.TyreWearRearLeftRaw);
                case "TyreWearRearRightRaw": return Number(t == null ? double.NaN : t.TyreWearRearRightRaw);
                case "DamagePercent": return Number(t == null ? double.NaN : t.DamagePercent);
                case "EngineerStrategyState": return Text(t == null ? null : t.EngineerStrategyState);
                case "EngineerStrategyStatus": return Text(t == null ? null : t.EngineerStrategyStatus);
                case "EngineerStrategyDetail": return Text(t == null ? null : t.EngineerStrategyDetail);
                case "EngineerPitWindowStatus": return Text(t == null ? null : t.EngineerPitWindowStatus);
                case "EngineerPitWindowState": return Text(t == null ? null : t.EngineerPitWindowState);
                case "EngineerPitWindowLimitingResource": return Text(t == null ? null : t.EngineerPitWindowLimitingResource);
                case "EngineerPitWindowStintLaps": return Number(t == null ? double.NaN : t.EngineerPitWindowStintLaps);
                case "EngineerPitWindowReferenceLapSeconds": return Number(t == null ? double.NaN : t.EngineerPitWindowReferenceLapSeconds);
                case "EngineerFuelLockState": return Text(t == null ? null : t.EngineerFuelLockState);
                case "EngineerFuelLockTargetPercent": return Number(t == null ? double.NaN : t.EngineerFuelLockTargetPercent);
                case "EngineerFuelLockTargetLitres": return Number(t == null ? double.NaN : t.EngineerFuelLockTargetLitres);
                case "EngineerFuelLockAddLitres": return Number(t == null ? double.NaN : t.EngineerFuelLockAddLitres);
                case "EngineerFuelLockVirtualEnergyPercent": return Number(t == null ? double.NaN : t.EngineerFuelLockVirtualEnergyPercent);
                case "EngineerFuelLockReservePercent": return Number(t == null ? double.NaN : t.EngineerFuelLockReservePercent);
                // Unlike the other flags, this one is tri-state: it returns null when telemetry is
                // missing or the value is unknown, and only otherwise a bool.
                case "EngineerFuelLockVerified": return t == null || !t.EngineerFuelLockVerified.HasValue ? (object)null : t.EngineerFuelLockVerified.Value;
                case "EngineerFuelLockStatus": return Text(t == null ? null : t.EngineerFuelLockStatus);
                case "EngineerBrakeState": return Text(t == null ? null : t.EngineerBrakeState);
                case "EngineerTyreState": return Text(t == null ? null : t.EngineerTyreState);
                case "EngineerTyreAttentionWheel": return Text(t == null ? null : t.EngineerTyreAttentionWheel);
                case "EngineerTyreFrontLeftStatus": return Text(t == null ? null : t.EngineerTyreFrontLeftStatus);
                case "EngineerTyreFrontRightStatus": return Text(t == null ? null : t.EngineerTyreFrontRightStatus);
                case "EngineerTyreRearLeftStatus": return Text(t == null ? null : t.EngineerTyreRearLeftStatus);
                case "EngineerTyreRearRightStatus": return Text(t == null ? null : t.EngineerTyreRearRightStatus);
                case "EngineerFuelLapsRemaining": return Number(t == null ? double.NaN : t.EngineerFuelLapsRemaining);
                case "EngineerEnergyLapsRemaining": return Number(t == null ? double.NaN : t.EngineerEnergyLapsRemaining);
                case "EngineerRaceLapsRemaining": return Number(t == null ? double.NaN : t.EngineerRaceLapsRemaining);
                // The 24-point threshold matches the one in MapPoint, so a car's MapVisible can
                // only be true while TrackMapReady is true.
                case "TrackMapReady": return t != null && t.TrackMapPoints != null && t.TrackMapPoints.Length >= 24;
                // Taken from the car flagged as player, not from telemetry; with no player car it
                // falls back to 0 or NaN.
                case "Position": return player == null ? 0 : player.Position;
                case "PositionInClass": return player == null ? 0 : player.PositionInClass;
                case "TrackPositionPercent": return Number(player == null ? double.NaN : player.TrackPositionPercent);
                // This is the full array length, which can exceed the 64 slots reachable through
                // "CarNN" names.
                case "CarsCount": return _snapshot.Cars.Length;
                default: return null;
            }
        }

        /// <summary>
        /// Resolves one "CarNN.Field" name against a 1-based slot. "Car07.Position" parses 7, reads
        /// Cars[6] and returns its Position.
        /// </summary>
        private object CarValue(string name)
        {
            // "Car07." passes the shape test in GetValue but has no field after the dot, so it
            // returns null here.
            if (name.Length < 7 || name[5] != '.') return null;
            int number;
            // NumberStyles.None rejects signs and whitespace. "Car00" and "Car65" and higher
            // return null, the same as an unknown name.
            if (!int.TryParse(name.Substring(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > MaximumCarCount)
                return null;
            string field = name.Substring(6);
            // A slot from 1 to 64 that lies past the end of the array yields a null car. Its
            // fields then return dashes, NaN, 0 or false rather than null, so the names of all 64
            // slots stay valid.
            TeamCarFrame car = number <= _snapshot.Cars.Length ? _snapshot.Cars[number - 1] : null;
            switch (field)
            {
                case "Name": return Text(car == null ? null : car.Name);
                case "TeamName": return Text(car == null ? null : car.TeamName);
                case "CarName": return Text(car == null ? null : car.CarName);
                case "ClassName": return Text(car == null ? null : car.ClassName);
                case "CarNumber": return Text(car == null ? null : car.CarNumber);
                case "Position": return car == null ? 0 : car.Position;
                case "PositionInClass": return car == null ? 0 : car.PositionInClass;
                case "CurrentLap": return car == null ? 0 : car.CurrentLap;
                case "LastLapSeconds": return Number(car == null ? double.NaN : car.LastLapSeconds);
                case "BestLapSeconds": return Number(car == null ? double.NaN : car.BestLapSeconds);
                case "GapToLeader": return Number(car == null ? double.NaN : car.GapToLeader);
                case "TrackPositionPercent": return Number(car == null ? double.NaN : car.TrackPositionPercent);
                // Both coordinates come from the same nearest map point, and each is NaN when no
                // point can be matched.
                case "MapX": return MapCoordinate(car, true);
                case "MapY": return MapCoordinate(car, false);
                // True only if MapPoint finds a point, which needs a map of at least 24 points and
                // a finite progress value in range.
                case "MapVisible": return car != null && MapPoint(car) != null;
                case "InPit": return car != null && car.InPit;
                case "IsPlayer": return car != null && car.IsPlayer;
                default: return null;
            }
        }

        /// <summary>
        /// Finds the map point whose progress is closest to the car's lap progress, measuring
        /// distance around the lap so the start/finish line does not split neighbours.
        /// </summary>
        private TeamTrackMapPoint MapPoint(TeamCarFrame car)
        {
            TeamTrackMapPoint[] map = _snapshot.Telemetry == null ? null : _snapshot.Telemetry.TrackMapPoints;
            if (car == null || map == null || map.Length < 24 || double.IsNaN(car.TrackPositionPercent) || double.IsInfinity(car.TrackPositionPercent)) return null;
            double progress = car.TrackPositionPercent;
            // Values above 1.5 are taken as percentages: 42 becomes 0.42. A value such as 1.2 is
            // left as it is and is rejected by the range check below.
            if (progress > 1.5) progress /= 100d;
            if (progress < 0 || progress > 1) return null;
            TeamTrackMapPoint best = null; double bestDistance = double.MaxValue;
            foreach (TeamTrackMapPoint point in map)
            {
                if (point == null) continue;
                // Wrap-around distance: a point at 0.98 and a car at 0.02 give |0.96|, then
                // min(0.96, 0.04) = 0.04.
                double distance = Math.Abs(point.Progress - progress); distance = Math.Min(distance, 1 - distance);
                // The comparison is strict, so on a tie the earlier point in the array wins. If
                // every entry is null, best stays null.
                if (distance < bestDistance) { bestDistance = distance; best = point; }
            }
            return best;
        }
        private object MapCoordinate(TeamCarFrame car, bool x) { TeamTrackMapPoint point = MapPoint(car); return point == null ? double.NaN : (x ? point.X : point.Y); }

        /// <summary>
        /// The checks run in order: disabled gives "UIT", any status other than "LIVE" gives
        /// "VERBINDEN", and only a live connection goes on to the data check.
        /// </summary>
        private string FeedStatus()
        {
            if (!_enabled) return "UIT";
            if (!string.Equals(_connectionStatus, "LIVE", StringComparison.Ordinal)) return "VERBINDEN";
            // Only observers report waiting on stale data; a non-observer on a live connection
            // always gets "TEAM LIVE".
            return _snapshot.IsObserver && !_snapshot.DataFresh ? "WACHTEN OP TEAMDATA" : "TEAM LIVE";
        }

        private TeamCarFrame PlayerCar()
        {
            // Returns the first car flagged as player, or null if none is. With null, Position and
            // PositionInClass read 0 and TrackPositionPercent reads NaN.
            foreach (TeamCarFrame car in _snapshot.Cars) if (car.IsPlayer) return car;
            return null;
        }

        /// <summary>
        /// Whitespace-only strings also become the dash; any other value is returned untrimmed.
        /// </summary>
        private static string Text(string value) { return string.IsNullOrWhiteSpace(value) ? EmptyText : value; }
        /// <summary>
        /// Numbers pass through unchanged, so NaN and infinities reach callers as they are.
        /// </summary>
        private static double Number(double value) { return value; }
    }
}
