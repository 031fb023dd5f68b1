// Stand-in of SimHub's game data (SimHub can't be had here): the field the track-map feed reads.
namespace GameReaderCommon
{
    public partial class StatusDataBase
    {
        /// <summary>The player's current sector, 1 to 3.</summary>
        public int CurrentSectorIndex { get; set; }
    }
}
