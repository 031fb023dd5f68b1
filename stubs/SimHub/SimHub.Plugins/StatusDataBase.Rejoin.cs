// Stand-in of SimHub's game data (SimHub can't be had here): the field the rejoin feed reads.
namespace GameReaderCommon
{
    public partial class StatusDataBase
    {
        /// <summary>The track's length in metres.</summary>
        public double TrackLength { get; set; }
    }
}
