using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class NativePlanView
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<string> rosterNames = new List<string>();
        private List<PlanStint> baseTimeline = new List<PlanStint>();
    }

    /// <summary>One stint of the plan with its planned place on the race clock.</summary>
    internal sealed class PlanStint
    {
        public int Number;
        public string DriverId;
        public string Driver;
        public double Minutes;
        public double PitSeconds;
        public string Tyres;
        public string Note;
        public double Start;
        public double End;
    }

    /// <summary>Seeded random numbers for the race-flow scan, so one seed always gives the same runs.</summary>
    internal sealed class ScenarioRandom
    {
        private readonly Random random;
        private double spare = double.NaN;

        public ScenarioRandom(int seed) { random = new Random(seed); }

        /// <summary>A number in [0, 1).</summary>
        public double Unit() { return random.NextDouble(); }

        /// <summary>A standard normal number (Box-Muller).</summary>
        public double Normal()
        {
            if (!double.IsNaN(spare)) { double value = spare; spare = double.NaN; return value; }
            double u1 = 1d - random.NextDouble(), u2 = random.NextDouble();
            double radius = Math.Sqrt(-2d * Math.Log(u1));
            spare = radius * Math.Sin(2d * Math.PI * u2);
            return radius * Math.Cos(2d * Math.PI * u2);
        }
    }
}
