/*
 * Holds one track-map point: X and Y coordinates, an int sector and a progress value, all settable
 * only within the assembly.
 */
namespace DalroLia.V2.TeamPitwall
{
    using System;

    public sealed class TeamTrackMapPoint
    {
        public double X { get; internal set; }
        public double Y { get; internal set; }
        public int Sector { get; internal set; }
        public double Progress { get; internal set; }
    }
}
