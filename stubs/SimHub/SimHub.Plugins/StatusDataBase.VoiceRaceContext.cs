// Stand-in of SimHub's game data (SimHub can't be had here): the fields the voice race context reads.
using System;

namespace GameReaderCommon
{
    public partial class StatusDataBase
    {
        public int CurrentSectorIndex { get; set; }
        public TimeSpan Sector1LastLapTime { get; set; }
        public TimeSpan Sector2LastLapTime { get; set; }
        public TimeSpan Sector3LastLapTime { get; set; }
        public TimeSpan Sector1BestLapTime { get; set; }
        public TimeSpan Sector2BestLapTime { get; set; }
        public TimeSpan Sector3BestLapTime { get; set; }
        public double CarDamagesMax { get; set; }
        public bool LapInvalidated { get; set; }
    }
}
