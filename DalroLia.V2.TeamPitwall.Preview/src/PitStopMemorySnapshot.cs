/*
 * Carries learned pit-stop and strategy statistics as one flat record: sample counts, known flags
 * and measured values for service times, pit-stop, pace and lift-and-coast models, brake zones,
 * strategy history and advice outcomes. Each value group pairs with a known flag or sample count,
 * NaN marks a value not yet measured, and the default text fields describe the state with no data
 * or still measuring.
 */
namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed class PitStopMemorySnapshot
    {
        /// <summary>
        /// Counts start at zero, so with no samples every related median or model value keeps its
        /// NaN default.
        /// </summary>
        public int SampleCount;
        public int LmuServiceSamples;
        public int DamageRepairSamples;
        /// <summary>
        /// A known flag should be checked before using the matching model values, which stay NaN
        /// until the model is known.
        /// </summary>
        public bool ModelKnown;
        public int ModelSamples;
        public bool PaceModelKnown;
        public int PaceModelSamples;
        public bool LiftCoastModelKnown;
        public int LiftCoastModelSamples;
        public bool BrakeZonesKnown;
        public int BrakeZoneCount;
        /// <summary>
        /// Sector and progress fields for brake zones 1 to 3 are meaningful only up to
        /// BrakeZoneCount.
        /// </summary>
        public int BrakeZone1Sector;
        public int BrakeZone2Sector;
        public int BrakeZone3Sector;
        public bool StrategyHistoryKnown;
        public int StrategyHistorySamples;
        public int StrategyHistoryTypicalStops;
        public bool StrategyHistoryFuelKnown;
        public bool StrategyHistoryPaceKnown;
        public bool StrategyHistoryTyreKnown;
        public bool StrategyHistoryPitDeltaKnown;
        public bool StrategyHistoryTrafficKnown;
        public bool AdviceLearningKnown;
        public int AdviceLearningSamples;
        public int AdviceAccepted;
        public int AdviceRejected;
        /// <summary>
        /// Median and fastest stop times are in seconds, and fuel added is in litres.
        /// </summary>
        public double MedianSeconds = double.NaN;
        public double FastestSeconds = double.NaN;
        public double MedianFuelAddedLitres = double.NaN;
        public string Confidence = "GEEN DATA";
        public double LmuServiceMedianSeconds = double.NaN;
        public double LmuServiceLatestSeconds = double.NaN;
        public string LmuServiceConfidence = "GEEN DATA";
        public double DamageRepairMedianSeconds = double.NaN;
        public string DamageRepairConfidence = "GEEN DATA";
        public double ModelBaseSeconds = double.NaN;
        public double ModelRefuelLitresPerSecond = double.NaN;
        public double ModelTwoTyreSeconds = double.NaN;
        public double ModelFourTyreSeconds = double.NaN;
        public double ModelDriverSwapSeconds = double.NaN;
        public double ModelRmseSeconds = double.NaN;
        public string ModelConfidence = "INMETEN";
        public double PaceModelBaseLapSeconds = double.NaN;
        public double PaceModelFuelSecondsPerLitre = double.NaN;
        public double PaceModelTyreSecondsPerPercentUsed = double.NaN;
        public double PaceModelTyreWearPerLap = double.NaN;
        public double PaceModelRmseSeconds = double.NaN;
        public string PaceModelConfidence = "INMETEN";
        public double LiftCoastBaselineFuelPerLap = double.NaN;
        public double LiftCoastSecondsPerLitreSaved = double.NaN;
        public double LiftCoastMaximumObservedSavingLitres = double.NaN;
        public double LiftCoastModelRmseSeconds = double.NaN;
        public string LiftCoastModelConfidence = "INMETEN";
        public double BrakeZone1ProgressPercent = double.NaN;
        public double BrakeZone2ProgressPercent = double.NaN;
        public double BrakeZone3ProgressPercent = double.NaN;
        public string BrakeZoneConfidence = "INMETEN";
        public string StrategyHistoryConfidence = "GEEN DATA";
        /// <summary>
        /// Age is in days and stays NaN when no strategy history exists.
        /// </summary>
        public double StrategyHistoryAgeDays = double.NaN;
        public double StrategyHistoryFuelPerLap = double.NaN;
        public double StrategyHistoryAverageLapSeconds = double.NaN;
        public double StrategyHistoryConsistencySeconds = double.NaN;
        public double StrategyHistoryTyreWearPerLap = double.NaN;
        public double StrategyHistoryPitDeltaSeconds = double.NaN;
        public double StrategyHistoryTrafficLossSeconds = double.NaN;
        public double AdviceAcceptancePercent = double.NaN;
        public double AdviceAverageClassPositionGain = double.NaN;
        /// <summary>
        /// Starts as an empty array rather than null, so consumers can enumerate it without a null
        /// check.
        /// </summary>
        public NativePlanTyreCompoundWear[] CompoundModels = new NativePlanTyreCompoundWear[0];
    }
}
