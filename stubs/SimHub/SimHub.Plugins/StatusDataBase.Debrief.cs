// Stand-in of SimHub's game data (SimHub can't be had here): the fields the debrief context and the track-map feed read.
using System;

namespace GameReaderCommon
{
    public partial class StatusDataBase
    {
        public double AirTemperature { get; set; }
        public double RoadTemperature { get; set; }
        public double CarDamagesAvg { get; set; }
        public double? TCLevel { get; set; }
        public double? ABSLevel { get; set; }
        public double BrakeBias { get; set; }
        /// <summary>The player's current sector, 1 to 3.</summary>
        public int CurrentSectorIndex { get; set; }
        public TimeSpan Sector1LastLapTime { get; set; }
        public TimeSpan Sector2LastLapTime { get; set; }
        public TimeSpan Sector3LastLapTime { get; set; }
        public TimeSpan Sector1BestLapTime { get; set; }
        public TimeSpan Sector2BestLapTime { get; set; }
        public TimeSpan Sector3BestLapTime { get; set; }
    }
}
