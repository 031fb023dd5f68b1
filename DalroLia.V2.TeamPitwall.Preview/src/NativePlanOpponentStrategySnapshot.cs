/*
 * Plain mutable data holders for strategy results: opponent pit-stop summaries, per-compound tyre
 * wear, weather outlook, damage repair, driver choice and input readiness. Each starts in a
 * not-yet-measured state, with NaN for unknown numbers and preset status texts that stay until a
 * result overwrites them.
 */
namespace DalroLia.V2.TeamPitwall.Preview {
    public sealed class NativePlanOpponentStrategySnapshot {
        public bool Known, SameClassFiltered;
        public int Teams, Stops, TyreKnownStops, NoTyreStops, TwoTyreStops, FourTyreStops, DriverSwapStops, CompoundKnownStops, WetStops, SlickStops, ExpectedPitWaveLap, ExpectedPitWaveCars;
        public double MedianStopSeconds = double.NaN, MedianStintLaps = double.NaN;
        public string Confidence = "LAAG", Summary = "TEGENSTANDERS WORDEN INGEMETEN";
        /// <summary>
        /// Starts as an empty array rather than null, so a snapshot with no rivals reports zero
        /// entries.
        /// </summary>
        public NativePlanOpponentEntry[] Rivals = new NativePlanOpponentEntry[0];
    }
    public sealed class NativePlanOpponentEntry {
        /// <summary>
        /// Only LastChangedTyres is initialised here (to -1); the other ints start at 0, so -1
        /// cannot be mistaken for a real count of zero.
        /// </summary>
        public int ClassPosition, CurrentLap, Stops, LastStopLap, PredictedNextStopLap, LastChangedTyres = -1;
        public string Team = string.Empty;
        public double MedianStintLaps = double.NaN, MedianStopSeconds = double.NaN;
        public string LastCompound = string.Empty, Confidence = "LAAG";
    }
    public sealed class NativePlanTyreCompoundWear {
        public int Samples;
        public string Compound = string.Empty;
        /// <summary>
        /// NaN marks a value not yet measured, distinct from a genuine zero delta; NaN compares
        /// false with everything, so checks need double.IsNaN.
        /// </summary>
        public double WearPerLapPercent = double.NaN, AverageLapSeconds = double.NaN, PaceDeltaSeconds = double.NaN, WarmupLossSeconds = double.NaN;
    }
    public sealed class NativePlanWeatherStrategyResult {
        public bool Known, ForecastKnown, CanCompareDryCompounds, WetExpected, TransitionRisk;
        public int PeakRainPercent;
        public string OptimizationReason = "WEERDATA ONVOLLEDIG", RecommendedCompound = "ONBEKEND", Status = "WEER WORDT INGEMETEN";
    }
    public sealed class NativePlanDamageDecision {
        public bool Known, RepairWorthwhile;
        public double RepairSeconds = double.NaN, LossPerLapSeconds = double.NaN, BreakEvenLaps = double.NaN;
        public string Recommendation = "SCHADE WORDT INGEMETEN";
    }
    public sealed class NativePlanDriverRecommendation {
        public bool Known;
        public string Driver = string.Empty, Reason = "COUREURKEUZE WORDT INGEMETEN";
        public double ScoreSecondsPerLap = double.NaN, ExpectedGainSeconds = double.NaN;
    }
    public sealed class NativePlanInputDiagnostics {
        public bool Ready;
        public int AvailableInputs, TotalInputs;
        public string Missing = string.Empty, Status = "STRATEGIEDATA WORDT GECONTROLEERD";
    }
}
