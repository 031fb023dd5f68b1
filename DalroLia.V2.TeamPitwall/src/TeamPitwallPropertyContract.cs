/*
 * Builds one ordered list of team property names when the type is first used, and hands out copies
 * of it, either unchanged or with one of two SimHub prefixes in front. The list holds the base
 * names under LogicalPrefix, then six DriverShareNN blocks, then 64 CarNN blocks. Because every
 * array keeps that order, a given index names the same property in all three arrays. Prefix
 * prepends rather than replaces, so the first legacy name is
 * "DalroLiaHubPlugin.DalroLia.Team.Enabled".
 */
using System.Collections.Generic;
using System.Globalization;

namespace DalroLia.V2.TeamPitwall
{
    public static class TeamPitwallPropertyContract
    {
        public const string LogicalPrefix = "DalroLia.Team.";
        public const string LegacySimHubPrefix = "DalroLiaHubPlugin.";
        public const string V2SimHubPrefix = "DalroLiaHubV2Plugin.";

        /// <summary>
        /// Names without a prefix, and the first entries of every exposed array in this order.
        /// Inserting a name here shifts the index of every later name, including all driver-share
        /// and car names.
        /// </summary>
        private static readonly string[] BaseNames =
        {
            "Enabled", "Status", "FeedStatus", "EventId", "TeamId", "TeamName",
            "CarId", "Role", "DriverName", "TrackName", "CarName", "SessionType",
            "LiveTelemetry", "SpeedKmh", "CurrentLap", "TotalLaps",
            "LastLapSeconds", "BestLapSeconds", "SessionTimeLeftSeconds",
            "FuelLitres", "MaxFuelLitres", "FuelPerLap",
            "VirtualEnergyPercent", "VirtualEnergyPerLap",
            "VirtualEnergyLapsRemaining", "FuelRatio", "TC", "TCC", "TCS", "ABS",
            "BrakeBiasFront", "BrakeBiasRear", "AirCelsius", "RoadCelsius",
            "RainPercent", "WindKmh", "TrackGrip", "SessionStatus",
            "WeatherForecast", "CurrentSector", "Sector1LastSeconds",
            "Sector2LastSeconds", "Sector3LastSeconds", "Sector1BestSeconds",
            "Sector2BestSeconds", "Sector3BestSeconds", "BrakeFrontLeftC",
            "BrakeFrontRightC", "BrakeRearLeftC", "BrakeRearRightC",
            "TyreTemperatureFrontLeftC", "TyreTemperatureFrontRightC",
            "TyreTemperatureRearLeftC", "TyreTemperatureRearRightC",
            "TyrePressureUnit", "TyrePressureFrontLeft", "TyrePressureFrontRight",
            "TyrePressureRearLeft", "TyrePressureRearRight",
            "TyreWearFrontLeftRaw", "TyreWearFrontRightRaw",
            "TyreWearRearLeftRaw", "TyreWearRearRightRaw", "DamagePercent",
            "EngineerStrategyState", "EngineerStrategyStatus",
            "EngineerStrategyDetail", "EngineerPitWindowStatus",
            "EngineerPitWindowState", "EngineerPitWindowLimitingResource",
            "EngineerPitWindowStintLaps", "EngineerPitWindowReferenceLapSeconds",
            "EngineerFuelLockState", "EngineerFuelLockTargetPercent", "EngineerFuelLockTargetLitres", "EngineerFuelLockAddLitres",
            "EngineerFuelLockVirtualEnergyPercent", "EngineerFuelLockReservePercent", "EngineerFuelLockVerified", "EngineerFuelLockStatus",
            "EngineerBrakeState", "EngineerTyreState", "EngineerTyreAttentionWheel",
            "EngineerTyreFrontLeftStatus", "EngineerTyreFrontRightStatus",
            "EngineerTyreRearLeftStatus", "EngineerTyreRearRightStatus",
            "EngineerFuelLapsRemaining", "EngineerEnergyLapsRemaining",
            "EngineerRaceLapsRemaining",
            "TrackMapReady", "TrackMapImagePath0", "TrackMapImagePath1",
            "TrackMapImagePath2", "TrackMapImagePath3", "TrackMapImagePath4",
            "TrackMapImagePath5", "TrackMapImagePath6", "TrackMapImagePath7",
            "Position", "PositionInClass", "TrackPositionPercent", "CarsCount",
            "DriverShareRequiredSeconds", "DriverShareRequiredSource",
            "DriverShareCount", "DriverShareActiveName"
        };

        /// <summary>
        /// Suffixes repeated in each of the six driver-share blocks, after "DriverShareNN.".
        /// </summary>
        private static readonly string[] DriverShareNames =
        {
            "Name", "DrivenSeconds", "RemainingSeconds", "Percent", "Status", "Active"
        };

        /// <summary>
        /// Suffixes repeated in each of the 64 car blocks, after "CarNN.". Its 17 entries set the
        /// block size behind the car count in BuildLogicalNames.
        /// </summary>
        private static readonly string[] CarNames =
        {
            "Name", "TeamName", "CarName", "ClassName", "CarNumber", "Position",
            "PositionInClass", "CurrentLap", "LastLapSeconds", "BestLapSeconds",
            "GapToLeader", "TrackPositionPercent", "MapX", "MapY", "MapVisible",
            "InPit", "IsPlayer"
        };

        /// <summary>
        /// Static field initialisers run in textual order, so this must stay below the three name
        /// arrays. Placed above them, BuildLogicalNames would read null arrays and the type
        /// initialiser would throw.
        /// </summary>
        private static readonly string[] Logical = BuildLogicalNames();

        /// <summary>
        /// Returns a fresh copy on each call, so a caller that writes into the returned array
        /// cannot change the shared list.
        /// </summary>
        public static string[] LogicalNames
        {
            get { return (string[])Logical.Clone(); }
        }

        /// <summary>
        /// Each access allocates a new array and one new string per logical name. A caller reading
        /// many names should keep the result instead of reading the property once per name.
        /// </summary>
        public static string[] LegacySimHubNames
        {
            get { return Prefix(LegacySimHubPrefix, Logical); }
        }

        public static string[] V2SimHubNames
        {
            get { return Prefix(V2SimHubPrefix, Logical); }
        }

        /// <summary>
        /// Fills the list in a fixed order: base names, then driver shares 01 to 06, then cars 01
        /// to 64, with each block's suffixes in array order.
        /// </summary>
        private static string[] BuildLogicalNames()
        {
            var names = new List<string>();
            foreach (string n in BaseNames) names.Add(LogicalPrefix + n);
            for (int i = 1; i <= 6; i++)
            {
                // The "00" format gives two digits, e.g. i = 1 yields
                // "DalroLia.Team.DriverShare01.Name". The six blocks add 6 × 6 = 36 names.
                string p = LogicalPrefix + "DriverShare" + i.ToString(
                    "00",
                    CultureInfo.InvariantCulture) + ".";
                foreach (string n in DriverShareNames) names.Add(p + n);
            }
            for (int i = 1; i <= 64; i++)
            {
                // Same two-digit numbering, e.g. "DalroLia.Team.Car07.MapX". The 64 blocks of 17
                // names add 1088 entries.
                string p = LogicalPrefix + "Car" + i.ToString(
                    "00",
                    CultureInfo.InvariantCulture) + ".";
                foreach (string n in CarNames) names.Add(p + n);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Keeps every index, so result[i] is prefix + values[i]. An empty values array gives an
        /// empty result.
        /// </summary>
        private static string[] Prefix(string prefix, string[] values)
        {
            var result = new string[values.Length];
            for (int i = 0; i < values.Length; i++) result[i] = prefix + values[i];
            return result;
        }
    }
}
