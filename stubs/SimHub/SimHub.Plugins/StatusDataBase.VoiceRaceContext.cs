// Stand-in of SimHub's game data (SimHub can't be had here): the fields the voice race context
// reads beyond those of the other StatusDataBase*.cs files.
namespace GameReaderCommon
{
    public partial class StatusDataBase
    {
        public double CarDamagesMax { get; set; }
        public bool LapInvalidated { get; set; }
    }
}
