/*
 * Holds the outcome of replaying plan scenarios: one result object per scenario, plus a report
 * carrying totals and the list of results. Both are plain settable data; nothing here derives the
 * report's counts from Results, so they agree only if the code filling the report sets them so.
 */
using System.Collections.Generic;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed class NativePlanReplayResult
    {
        public bool Passed { get; set; }
        public string Name { get; set; }
        public string Expected { get; set; }
        public string Observed { get; set; }
        public string Advice { get; set; }
        public string Reason { get; set; }
        public string Risk { get; set; }
        /// <summary>
        /// Nullable, so a result may carry no gain or uncertainty figure.
        /// </summary>
        public double? ExpectedGainSeconds { get; set; }
        public double? UncertaintySeconds { get; set; }
        public bool Stateful { get; set; }
        public int Steps { get; set; }
    }

    public sealed class NativePlanReplayReport
    {
        public string Schema { get; set; }
        /// <summary>
        /// Kept as a string, so its format is set by whoever fills it.
        /// </summary>
        public string GeneratedUtc { get; set; }
        public bool Passed { get; set; }
        public int Scenarios { get; set; }
        public int PassedScenarios { get; set; }
        public int StatefulScenarios { get; set; }
        public int PassedStatefulScenarios { get; set; }
        public int StatefulSteps { get; set; }
        public List<NativePlanReplayResult> Results { get; set; }
    }
}
