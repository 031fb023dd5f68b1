/*
 * Holds pit-stop, service, repair, pace, lift-and-coast, brake-zone and strategy-history figures
 * as public mutable fields, with sample counts and Known flags beside the measured values. Having
 * no methods, the class is filled and read field by field.
 */
namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// A new instance starts with counts at 0, flags false, doubles at NaN and labels at their
    /// defaults, so an unfilled snapshot reads as empty.
    /// </summary>
    public sealed class PitStopMemorySnapshot
    {
        /// <summary>
        /// Count fields default to 0, so zero samples and never-set look the same.
        /// </summary>
        public int SampleCount;
        public int LmuServiceSamples;
        public int DamageRepairSamples;
        public bool ModelKnown;
        public int ModelSamples;
        public bool PaceModelKnown;
        public int PaceModelSamples;
        public bool LiftCoastModelKnown;
        public int LiftCoastModelSamples;
        public bool BrakeZonesKnown;
        public int BrakeZoneCount;
        /// <summary>
        /// The zone sector numbers default to 0, while their matching progress percents default to
        /// NaN.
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
        /// <summary>
        /// NaN rather than 0 marks a missing measurement, so a real zero stays distinct. Any
        /// comparison with NaN is false, so test with double.IsNaN before ordering or averaging
        /// these values.
        /// </summary>
        public double MedianSeconds = double.NaN;
        public double FastestSeconds = double.NaN;
        public double MedianFuelAddedLitres = double.NaN;
        /// <summary>
        /// Labels for the sample-based groups share this default string.
        /// </summary>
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
        /// <summary>
        /// The model groups and brake zones default to this second label instead.
        /// </summary>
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
        /// Left at NaN when no strategy history has been loaded, like the history figures below.
        /// </summary>
        public double StrategyHistoryAgeDays = double.NaN;
        public double StrategyHistoryFuelPerLap = double.NaN;
        public double StrategyHistoryAverageLapSeconds = double.NaN;
        public double StrategyHistoryConsistencySeconds = double.NaN;
        public double StrategyHistoryTyreWearPerLap = double.NaN;
        public double StrategyHistoryPitDeltaSeconds = double.NaN;
        public double StrategyHistoryTrafficLossSeconds = double.NaN;
    }
}
