/*
 * Turns one team pitwall snapshot into display values looked up by dotted property names, and
 * holds an event, team and token-hash identity. GetValue strips the "DalroLia.Team." prefix and
 * sends names shaped like "CarNN.<property>" to CarValue. It answers every other name from the
 * snapshot's telemetry, from the player's car frame, or from the enabled flag and connection
 * status given to the constructor. A car's map position comes from matching its track-position
 * fraction to the nearest telemetry track-map point, wrapping around the end of the lap. All state
 * is set in the constructor, so every lookup on one instance reads the same snapshot.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Read-only view over one snapshot that maps "DalroLia.Team.&lt;name&gt;" or
    /// "DalroLia.Team.CarNN.&lt;property&gt;" to display values. Missing text reads as a dash,
    /// missing doubles as NaN, missing counts as 0. Names it does not know return null.
    /// </summary>
    public sealed class TeamPitwallPropertyView
    {
        private const string EmptyText = "—";
        private readonly TeamPitwallStateSnapshot _snapshot;
        private readonly bool _enabled;
        private readonly string _connectionStatus;

        public TeamPitwallPropertyView(TeamPitwallStateSnapshot snapshot, bool enabled, string connectionStatus)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            _snapshot = snapshot;
            _enabled = enabled;
            // A blank status becomes "UIT"; anything else is trimmed and uppercased, so " live "
            // becomes "LIVE", the exact ordinal value FeedStatus checks for.
            _connectionStatus = string.IsNullOrWhiteSpace(connectionStatus) ? "UIT" : connectionStatus.Trim().ToUpperInvariant();
        }

        public object GetValue(string logicalPropertyName)
        {
            // The prefix match is ordinal and case-sensitive, so "dalrolia.team.Enabled" returns
            // null like any unknown name.
            if (string.IsNullOrEmpty(logicalPropertyName) || !logicalPropertyName.StartsWith("DalroLia.Team.", StringComparison.Ordinal)) return null;
            string name = logicalPropertyName.Substring("DalroLia.Team.".Length);
            // Only a two-digit form passes: "Car07.Name" has 'C','a','r', digits at 3 and 4 and
            // '.' at 5, so it goes to CarValue. "Car7.Name" fails the test, matches no case below
            // and returns null.
            if (name.Length >= 6 && name.StartsWith("Car", StringComparison.Ordinal) && char.IsDigit(name[3]) && char.IsDigit(name[4]) && name[5] == '.') return CarValue(name);
            // Both the telemetry and the player car are fetched before the switch for every
            // non-car name. PlayerCar scans the whole Cars array even when the requested property
            // does not use it.
            var t = _snapshot.Telemetry;
            var player = PlayerCar();
            switch (name)
            {
                case "Enabled": return _enabled;
                // When disabled, this returns "UIT" whatever connection status was passed in.
                case "Status": return _enabled ? _connectionStatus : "UIT";
                case "FeedStatus": return FeedStatus();
                case "EventId": return _snapshot.EventId;
                case "TeamId": return _snapshot.TeamId;
                case "TeamName": return TeamPitwallTeamNames.DisplayName(_snapshot.TeamId);
                case "CarId": return _snapshot.CarId;
                // The enum member name is uppercased, so it reads in capitals rather than as a
                // number.
                case "Role": return _snapshot.Role.ToString().ToUpperInvariant();
                case "DriverName": return Text(t == null ? null : t.DriverName);
                case "TrackName": return Text(t == null ? null : t.TrackName);
                case "CarName": return Text(t == null ? null : t.CarName);
                case "SessionType": return Text(t == null ? null : t.SessionType);
                // No telemetry reads as false rather than null.
                case "LiveTelemetry": return t != null && t.LiveTelemetry;
                case "SpeedKmh": return t == null ? double.NaN : Number(t.SpeedKmh);
                case "CurrentLap": return Text(t == null ? null : t.CurrentLap);
                case "TotalLaps": return t == null ? 0 : t.TotalLaps;
                case "LastLapSeconds": return t == null ? double.NaN : Number(t.LastLapSeconds);
                case "BestLapSeconds": return t == null ? double.NaN : Number(t.BestLapSeconds);
                case "SessionTimeLeftSeconds": return t == null ? double.NaN : Number(t.SessionTimeLeftSeconds);
                case "FuelLitres": return t == null ? double.NaN : Number(t.FuelLitres);
                case "MaxFuelLitres": return t == null ? double.NaN : Number(t.MaxFuelLitres);
                case "FuelPerLap": return t == null ? double.NaN : Number(t.FuelPerLap);
                case "VirtualEnergyPercent": return t == null ? double.NaN : Number(t.VirtualEnergyPercent);
                case "VirtualEnergyPerLap": return t == null ? double.NaN : Number(t.VirtualEnergyPerLap);
                case "VirtualEnergyLapsRemaining": return t == null ? double.NaN : Number(t.VirtualEnergyLapsRemaining);
                case "TC": return Text(t == null ? null : t.TractionControl);
                case "TCC": return Text(t == null ? null : t.TractionControlCut);
                case "TCS": return Text(t == null ? null : t.TractionControlSlip);
                case "ABS": return Text(t == null ? null : t.AbsLevel);
                case "BrakeBiasFront": return t == null ? double.NaN : Number(t.BrakeBiasPercent);
                // The rear share is the complement of the front share: a front bias of 56 gives
                // 44. NaN stays NaN instead of giving 100 minus NaN.
                case "BrakeBiasRear": return t == null || double.IsNaN(t.BrakeBiasPercent) ? double.NaN : 100d - t.BrakeBiasPercent;
                case "AirCelsius": return t == null ? double.NaN : Number(t.AirCelsius);
                case "RoadCelsius": return t == null ? double.NaN : Number(t.RoadCelsius);
                case "RainPercent": return t == null ? double.NaN : Number(t.RainPercent);
                case "WindKmh": return t == null ? double.NaN : Number(t.WindKmh);
                case "TrackGrip": return Text(t == null ? null : t.TrackGrip);
                case "SessionStatus": return Text(t == null ? null : t.SessionStatus);
                case "WeatherForecast": return Text(t == null ? null : t.WeatherForecast);
                case "CurrentSector": return t == null ? 0 : t.CurrentSector;
                case "Sector1LastSeconds": return t == null ? double.NaN : Number(t.Sector1LastSeconds);
                case "Sector2LastSeconds": return t == null ? double.NaN : Number(t.Sector2LastSeconds);
                case "Sector3LastSeconds": return t == null ? double.NaN : Number(t.Sector3LastSeconds);
                case "Sector1BestSeconds": return t == null ? double.NaN : Number(t.Sector1BestSeconds);
                case "Sector2BestSeconds": return t == null ? double.NaN : Number(t.Sector2BestSeconds);
                case "Sector3BestSeconds": return t == null ? double.NaN : Number(t.Sector3BestSeconds);
                case "BrakeFrontLeftC": return t == null ? double.NaN : Number(t.BrakeFrontLeftC);
                case "BrakeFrontRightC": return t == null ? double.NaN : Number(t.BrakeFrontRightC);
                case "BrakeRearLeftC": return t == null ? double.NaN : Number(t.BrakeRearLeftC);
                case "BrakeRearRightC": return t == null ? double.NaN : Number(t.BrakeRearRightC);
                case "TyreTemperatureFrontLeftC": return t == null ? double.NaN : Number(t.TyreTemperatureFrontLeftC);
                case "TyreTemperatureFrontRightC": return t == null ? double.NaN : Number(t.TyreTemperatureFrontRightC);
                case "TyreTemperatureRearLeftC": return t == null ? double.NaN : Number(t.TyreTemperatureRearLeftC);
                case "TyreTemperatureRearRightC": return t == null ? double.NaN : Number(t.TyreTemperatureRearRightC);
                case "TyrePressureUnit": return Text(t == null ? null : t.TyrePressureUnit);
                case "TyrePressureFrontLeft": return t == null ? double.NaN : Number(t.TyrePressureFrontLeft);
                case "TyrePressureFrontRight": return t == null ? double.NaN : Number(t.TyrePressureFrontRight);
                case "TyrePressureRearLeft": return t == null ? double.NaN : Number(t.TyrePressureRearLeft);
                case "TyrePressureRearRight": return t == null ? double.NaN : Number(t.TyrePressureRearRight);
                case "TyreWearFrontLeftRaw": return t == null ? double.NaN : Number(t.TyreWearFrontLeftRaw);
                case "TyreWearFrontRightRaw": return t == null ? double.NaN : Number(t.TyreWearFrontRightRaw);
                case "TyreWearRearLeftRaw": return t == null ? double.NaN : Number(t.TyreWearRearLeftRaw);
                case "TyreWearRearRightRaw": return t == null ? double.NaN : Number(t.TyreWearRearRightRaw);
                case "DamagePercent": return t == null ? double.NaN : Number(t.DamagePercent);
                case "EngineerStrategyState": return Text(t == null ? null : t.EngineerStrategyState);
                case "EngineerStrategyStatus": return Text(t == null ? null : t.EngineerStrategyStatus);
                case "EngineerStrategyDetail": return Text(t == null ? null : t.EngineerStrategyDetail);
                case "EngineerPitWindowStatus": return Text(t == null ? null : t.EngineerPitWindowStatus);
                case "EngineerPitWindowState": return Text(t == null ? null : t.EngineerPitWindowState);
                case "EngineerPitWindowLimitingResource": return Text(t == null ? null : t.EngineerPitWindowLimitingResource);
                case "EngineerPitWindowStintLaps": return t == null ? double.NaN : Number(t.EngineerPitWindowStintLaps);
                case "EngineerPitWindowReferenceLapSeconds": return t == null ? double.NaN : Number(t.EngineerPitWindowReferenceLapSeconds);
                case "EngineerFuelLockState": return Text(t == null ? null : t.EngineerFuelLockState);
                case "EngineerFuelLockTargetPercent": return t == null ? double.NaN : Number(t.EngineerFuelLockTargetPercent);
                case "EngineerFuelLockTargetLitres": return t == null ? double.NaN : Number(t.EngineerFuelLockTargetLitres);
                case "EngineerFuelLockAddLitres": return t == null ? double.NaN : Number(t.EngineerFuelLockAddLitres);
                case "EngineerFuelLockVirtualEnergyPercent": return t == null ? double.NaN : Number(t.EngineerFuelLockVirtualEnergyPercent);
                case "EngineerFuelLockReservePercent": return t == null ? double.NaN : Number(t.EngineerFuelLockReservePercent);
                // This nullable flag is boxed when set and stays null when absent. A missing value
                // therefore looks the same to the caller as an unknown property name, unlike the
                // dash, NaN or 0 defaults elsewhere.
                case "EngineerFuelLockVerified": return t == null || t.EngineerFuelLockVerified == null ? (object)null : t.EngineerFuelLockVerified.Value;
                case "EngineerFuelLockStatus": return Text(t == null ? null : t.EngineerFuelLockStatus);
                case "EngineerBrakeState": return Text(t == null ? null : t.EngineerBrakeState);
                case "EngineerTyreState": return Text(t == null ? null : t.EngineerTyreState);
                case "EngineerTyreAttentionWheel": return Text(t == null ? null : t.EngineerTyreAttentionWheel);
                case "EngineerTyreFrontLeftStatus": return Text(t == null ? null : t.EngineerTyreFrontLeftStatus);
                case "EngineerTyreFrontRightStatus": return Text(t == null ? null : t.EngineerTyreFrontRightStatus);
                case "EngineerTyreRearLeftStatus": return Text(t == null ? null : t.EngineerTyreRearLeftStatus);
                case "EngineerTyreRearRightStatus": return Text(t == null ? null : t.EngineerTyreRearRightStatus);
                case "EngineerFuelLapsRemaining": return t == null ? double.NaN : Number(t.EngineerFuelLapsRemaining);
                case "EngineerEnergyLapsRemaining": return t == null ? double.NaN : Number(t.EngineerEnergyLapsRemaining);
                case "EngineerRaceLapsRemaining": return t == null ? double.NaN : Number(t.EngineerRaceLapsRemaining);
                // The 24-point threshold matches the one in MapPoint. A map marked ready is
                // therefore long enough for car positions to be placed on it.
                case "TrackMapReady": return t != null && t.TrackMapPoints != null && t.TrackMapPoints.Length >= 24;
                // Position, class position and track position come from the player's own car
                // frame, not from telemetry. With no player car they read 0, 0 and NaN.
                case "Position": return player == null ? 0 : player.Position;
                case "PositionInClass": return player == null ? 0 : player.PositionInClass;
                case "TrackPositionPercent": return player == null ? double.NaN : player.TrackPositionPercent;
                case "CarsCount": return _snapshot.Cars.Length;
                default: return null;
            }
        }

        /// <summary>
        /// Receives the part after the prefix, for example "Car03.Position", and returns null for
        /// malformed names, out-of-range slots or unknown properties.
        /// </summary>
        private object CarValue(string name)
        {
            // This requires at least one character after the dot, so "Car01." returns null.
            if (name.Length < 7 || name[5] != '.') return null;
            int index;
            // The two digits are parsed with NumberStyles.None, so no sign or whitespace is
            // allowed. Only slots 1 to 64 are accepted: "Car00.Name" and "Car65.Name" return null.
            if (!int.TryParse(name.Substring(3, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out index) || index < 1 || index > 64) return null;
            string property = name.Substring(6);
            // Slots are one-based into the Cars array. A valid slot past the end, such as Car12
            // with ten cars, gives no car, and known properties then read as a dash, 0, NaN or
            // false rather than null.
            var car = index <= _snapshot.Cars.Length ? _snapshot.Cars[index - 1] : null;
            switch (property)
            {
                case "Name": return Text(car == null ? null : car.Name);
                case "TeamName": return Text(car == null ? null : car.TeamName);
                case "CarName": return Text(car == null ? null : car.CarName);
                case "ClassName": return Text(car == null ? null : car.ClassName);
                case "CarNumber": return Text(car == null ? null : car.CarNumber);
                case "Position": return car == null ? 0 : car.Position;
                case "PositionInClass": return car == null ? 0 : car.PositionInClass;
                case "CurrentLap": return car == null ? 0 : car.CurrentLap;
                case "LastLapSeconds": return car == null ? double.NaN : Number(car.LastLapSeconds);
                case "BestLapSeconds": return car == null ? double.NaN : Number(car.BestLapSeconds);
                case "GapToLeader": return car == null ? double.NaN : Number(car.GapToLeader);
                case "TrackPositionPercent": return car == null ? double.NaN : Number(car.TrackPositionPercent);
                // Both coordinates come from the same nearest map point. They are NaN when no
                // point can be matched.
                case "MapX": return MapCoordinate(car, true);
                case "MapY": return MapCoordinate(car, false);
                // True only when MapPoint finds a point, so it agrees with whether MapX and MapY
                // are numbers.
                case "MapVisible": return car != null && MapPoint(car) != null;
                case "InPit": return car != null && car.InPit;
                case "IsPlayer": return car != null && car.IsPlayer;
                default: return null;
            }
        }

        /// <summary>
        /// Finds the track-map point whose Progress is closest to the car's track position. Returns
        /// null if there is no car, the map has fewer than 24 points, the position is NaN or
        /// infinite, or the position falls outside 0 to 1.
        /// </summary>
        private TeamTrackMapPoint MapPoint(TeamCarFrame car)
        {
            var points = _snapshot.Telemetry == null ? null : _snapshot.Telemetry.TrackMapPoints;
            if (car == null || points == null || points.Length < 24 || double.IsNaN(car.TrackPositionPercent) || double.IsInfinity(car.TrackPositionPercent)) return null;
            double p = car.TrackPositionPercent;
            // Values above 1.5 are treated as percentages, so 37.5 becomes 0.375. A value such as
            // 1.2 is left as it is and then rejected by the range check below.
            if (p > 1.5) p /= 100d;
            if (p < 0d || p > 1d) return null;
            TeamTrackMapPoint nearest = null;
            double best = double.MaxValue;
            foreach (var point in points)
            {
                if (point == null) continue;
                // Distance is measured around the lap. With Progress 0.98 and position 0.02, the
                // plain difference 0.96 is replaced by 1 − 0.96 = 0.04, so points across the start
                // line still count as near.
                double distance = Math.Abs(point.Progress - p);
                distance = Math.Min(distance, 1d - distance);
                // The comparison is strict, so among points at equal distance the first in array
                // order wins. Null entries are skipped, and if every entry is null the result
                // stays null.
                if (distance < best) { best = distance; nearest = point; }
            }
            return nearest;
        }

        private object MapCoordinate(TeamCarFrame car, bool x)
        {
            var point = MapPoint(car);
            // The NaN is cast to object so both branches of the conditional have one type. Either
            // way the caller gets a boxed double.
            return point == null ? (object)double.NaN : (x ? point.X : point.Y);
        }

        /// <summary>
        /// The checks run in order: disabled gives "UIT"; any status other than exactly "LIVE"
        /// gives "VERBINDEN"; an observer without fresh data gives "WACHTEN OP TEAMDATA".
        /// Everything else, including a non-observer with stale data, gives "TEAM LIVE".
        /// </summary>
        private string FeedStatus()
        {
            if (!_enabled) return "UIT";
            if (!string.Equals(_connectionStatus, "LIVE", StringComparison.Ordinal)) return "VERBINDEN";
            if (_snapshot.IsObserver && !_snapshot.DataFresh) return "WACHTEN OP TEAMDATA";
            return "TEAM LIVE";
        }

        private TeamCarFrame PlayerCar()
        {
            // Returns the first car flagged IsPlayer in array order. If several cars carry the
            // flag, the later ones are ignored.
            foreach (var car in _snapshot.Cars) if (car.IsPlayer) return car;
            return null;
        }

        private static string Text(string value)
        {
            // Whitespace-only text counts as missing as well as null or empty, so "  " also shows
            // as the dash.
            return string.IsNullOrWhiteSpace(value) ? EmptyText : value;
        }

        private static double Number(double value)
        {
            // Passes the value through unchanged, so NaN and infinities reach the caller as they
            // are.
            return value;
        }
    }

    /// <summary>
    /// Stores the event id, team id and token hash. A null argument becomes an empty string, so the
    /// properties never read as null, and private setters fix them after construction.
    /// </summary>
    public sealed class TeamPitwallIdentity
    {
        public string EventId { get; private set; }
        public string TeamId { get; private set; }
        public string TokenHash { get; private set; }
        public TeamPitwallIdentity(string eventId, string teamId, string tokenHash)
        {
            EventId = eventId ?? string.Empty;
            TeamId = teamId ?? string.Empty;
            TokenHash = tokenHash ?? string.Empty;
        }
    }
}
