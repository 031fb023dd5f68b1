// Stand-in of SimHub's plug-in API: SimHub is the host program and can't be had here.
// Only the members the DalroLia plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using GameReaderCommon;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    /// <summary>
    /// Holds the properties plug-ins publish and the host's own game properties, by name.
    /// </summary>
    public class PluginManager
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _published = new List<string>();

        public void AddProperty(string propertyName, Type pluginType, object defaultValue)
        {
            lock (_properties)
            {
                if (!_published.Contains(propertyName)) _published.Add(propertyName);
                _properties[propertyName] = defaultValue;
            }
        }

        public void SetPropertyValue(string propertyName, Type pluginType, object value)
        {
            lock (_properties)
            {
                if (!_published.Contains(propertyName)) throw new InvalidOperationException("Property not added: " + propertyName);
                _properties[propertyName] = value;
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            lock (_properties) { object value; return _properties.TryGetValue(propertyName, out value) ? value : null; }
        }

        /// <summary>The host's side: sets a game property that plug-ins read.</summary>
        public void SetGameProperty(string propertyName, object value)
        {
            lock (_properties) _properties[propertyName] = value;
        }

        public IList<string> PublishedProperties { get { lock (_properties) return _published.ToArray(); } }
    }
}

namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }
        public string GameName { get; set; }
        public StatusDataBase NewData { get; set; }
        public StatusDataBase OldData { get; set; }
    }

    /// <summary>
    /// One frame of normalised game data. The fields of single feeds stand in the other
    /// StatusDataBase*.cs files.
    /// </summary>
    public partial class StatusDataBase
    {
        public double SpeedKmh { get; set; }
        public double Fuel { get; set; }
        public double MaxFuel { get; set; }
        public int CurrentLap { get; set; }
        public int TotalLaps { get; set; }
        public string CarModel { get; set; }
        public string SessionTypeName { get; set; }
        public TimeSpan SessionTimeLeft { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public TimeSpan BestLapTime { get; set; }

        public string PlayerName { get; set; }
        public string TrackName { get; set; }
        public string TrackId { get; set; }
        public double TrackPositionPercent { get; set; }
        public double[] CarCoordinates { get; set; }
        public int Position { get; set; }
        public TimeSpan CurrentLapTime { get; set; }
        public int IsInPitLane { get; set; }
        public int IsInPit { get; set; }
        public int PitLimiterOn { get; set; }
        public int SpotterCarLeft { get; set; }
        public int SpotterCarRight { get; set; }
        public int Flag_Yellow { get; set; }
        public int Flag_Blue { get; set; }
        public int Flag_Green { get; set; }
        public int Flag_Black { get; set; }
        public int Flag_Checkered { get; set; }
        public int EngineIgnitionOn { get; set; }
        public int EngineStarted { get; set; }
        public List<Opponent> Opponents { get; set; }

        /// <summary>The reader's raw data object; for LMU it carries the native telemetry.</summary>
        public object RawData { get; set; }

        public object GetRawDataObject() { return RawData; }
    }

    /// <summary>Another car of the session, as the game reader lists it (the player's car too).</summary>
    public class Opponent
    {
        public string Name { get; set; }
        public string TeamName { get; set; }
        public string CarName { get; set; }
        public string CarClass { get; set; }
        public string CarNumber { get; set; }
        public int Position { get; set; }
        public int PositionInClass { get; set; }
        public int? CurrentLap { get; set; }
        public TimeSpan? LastLapTime { get; set; }
        public TimeSpan? BestLapTime { get; set; }
        public double? GaptoLeader { get; set; }
        public bool IsPlayer { get; set; }
        public double? TrackPositionPercent { get; set; }
        public double? Speed { get; set; }
        public double? GaptoPlayer { get; set; }
        public double[] Coordinates { get; set; }
        public bool IsCarInPitLane { get; set; }
        public bool IsCarInPit { get; set; }
    }

    /// <summary>LMU's raw data object: the native shared-memory telemetry the game reader hands over.</summary>
    public class LmuRawData
    {
        public LMUNativeTelemetry LMUNativeTelemetry;
    }
}
