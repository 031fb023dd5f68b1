/*
 * Holds the result of pairing one observed pit stop with LMU's reported stop history, as public
 * fields whose defaults (-1, NaN, DateTime.MinValue, NO_STOP) mean not yet known, plus a one-line
 * summary for display.
 */
using System;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Best-effort, process-local coupling of one observed stop with LMU's running history.
    /// </summary>
    public sealed class PlannerPitServiceReview
    {
        public string Status = "NO_STOP", Reason = "NO_OBSERVATION";
        public string ObservationId, Team, Driver, Compound;
        public int EntryLap = -1, ExitLap = -1, ReportedLap = -1, ChangedTyres = -1;
        public bool Matched, TyresKnown, DriverSwapReported, PenaltyReported;
        public double EntryEstimateSeconds = double.NaN, PitLaneSeconds = double.NaN, ReportedStopSeconds = double.NaN;
        public DateTime EstimateSourceUtc = DateTime.MinValue, HistorySourceUtc = DateTime.MinValue;
        /// <summary>
        /// Shallow copy; all fields are value types or immutable strings, so changing the copy
        /// leaves the original unchanged.
        /// </summary>
        internal PlannerPitServiceReview Copy() { return (PlannerPitServiceReview)MemberwiseClone(); }
        public string Summary
        {
            get
            {
                // A match takes precedence over Status. The pit-menu estimate is shown only when
                // finite, and any status not listed shows the failure text with Reason.
                if (Matched)
                    return "LAATSTE STOP // LMU " + ReportedStopSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        + " S" + (Finite(EntryEstimateSeconds) ? " // PITMENU VOORAF " + EntryEstimateSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " S"
                            : " // VOORSPELLING ONBEKEND")
                        + " // UITGEVOERDE SERVICE NIET VOLLEDIG BEVESTIGD";
                if (Status == "WAITING_FOR_EXIT") return "PITSTOP WORDT GEVOLGD";
                if (Status == "WAITING_FOR_HISTORY") return "PITPASSAGE GEREED // WACHT OP LMU-STOPREGEL";
                if (Status == "NO_STOP") return "NOG GEEN PITSTOP GEVOLGD";
                return "PITSTOP NIET BETROUWBAAR GEKOPPELD // " + Reason;
            }
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
