/*
 * Gathers the conditions, car settings and sector times for a debrief into one mutable object;
 * nullable numbers let each reading be left unknown, while settings and statuses are kept as plain
 * text.
 */
using System;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleDebriefContext
    {
        /// <summary>
        /// IsLiveTelemetry starts true, so an instance counts as live unless a caller clears it;
        /// every other property keeps its type default (null, false or 0).
        /// </summary>
        public ModuleDebriefContext() { IsLiveTelemetry = true; }
        public bool IsLiveTelemetry { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string Driver { get; set; }
        public bool DriverConfirmedByScoring { get; set; }
        public string Circuit { get; set; }
        public double? AirCelsius { get; set; }
        public double? RoadCelsius { get; set; }
        public double? Damage { get; set; }
        public double? RainPercent { get; set; }
        public double? AveragePathWetnessRaw { get; set; }
        public double? MaximumPathWetnessRaw { get; set; }
        public bool? RainDetected { get; set; }
        public double? WindKmh { get; set; }
        public string TrackGrip { get; set; }
        public string SessionStatus { get; set; }
        public string WeatherForecast { get; set; }
        public string TractionControl { get; set; }
        public string TractionControlCut { get; set; }
        public string TractionControlSlip { get; set; }
        public string AbsLevel { get; set; }
        public double? BrakeBiasPercent { get; set; }
        /// <summary>
        /// CurrentSector is not nullable, so an unset sector reads 0, unlike the nullable sector
        /// times below.
        /// </summary>
        public int CurrentSector { get; set; }
        public double? Sector1LastSeconds { get; set; }
        public double? Sector2LastSeconds { get; set; }
        public double? Sector3LastSeconds { get; set; }
        public double? Sector1BestSeconds { get; set; }
        public double? Sector2BestSeconds { get; set; }
        public double? Sector3BestSeconds { get; set; }
    }
}
