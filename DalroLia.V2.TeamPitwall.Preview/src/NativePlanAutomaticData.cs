/*
 * Holds the data that feeds the plan view: one NativePlanAutomaticData per update, plus traffic,
 * race-report, live-trend and driver-comparison snapshots. Two trackers build two of these
 * snapshots from clean race laps. NativePlanLiveTrendTracker keeps a rolling window of at most
 * twelve laps in memory. NativePlanDriverComparisonTracker stores each roster driver's laps for
 * one session in a JSON document, which Flush writes to disk only after a change. Both trackers
 * ignore laps that are not clean or whose time lies outside 30–900 s. SetSession decides when
 * stored laps belong to a finished session, and SetRoster limits which drivers Observe accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// One snapshot of everything the plan view needs from live telemetry, memory and LMU. Numbers
    /// start as NaN (unknown): readers test IsNaN on values nobody set.
    /// </summary>
    public sealed class NativePlanAutomaticData
    {
        public string ActualDriver;
        public int AdviceAcceptedThisRace;
        public int AdviceRejectedThisRace;
        /// <summary>
        /// Must be above 0 for the race report to show a class-place gain against the final class
        /// position.
        /// </summary>
        public int AdviceStartClassPosition;
        public double BestLapSeconds = double.NaN;
        public double BrakeZone1ProgressPercent = double.NaN;
        /// <summary>
        /// Sector numbers are plain ints, so 0 is their unset value; the view publishes them as
        /// given.
        /// </summary>
        public int BrakeZone1Sector;
        public double BrakeZone2ProgressPercent = double.NaN;
        public int BrakeZone2Sector;
        public double BrakeZone3ProgressPercent = double.NaN;
        public int BrakeZone3Sector;
        public string BrakeZoneConfidence;
        public int BrakeZoneCount;
        public bool BrakeZonesKnown;
        public int CurrentLap;
        /// <summary>
        /// Only a finite value above 0 counts as damage; NaN or 0 shows no damage.
        /// </summary>
        public double DamagePercent = double.NaN;
        public string DamageRepairConfidence;
        public double DamageRepairMedianSeconds = double.NaN;
        public int DamageRepairSamples;
        public NativePlanDriverComparisonSnapshot DriverComparison;
        public NativePlanDriverTimeSnapshot DriverTime;
        /// <summary>
        /// Each Expected…Known flag decides whether its paired value is used at all; with the flag
        /// false the view publishes NaN even if the number is set.
        /// </summary>
        public bool ExpectedFuelPerLapKnown;
        public double ExpectedFuelPerLapLitres = double.NaN;
        public bool ExpectedTyreWearPerLapKnown;
        public double ExpectedTyreWearPerLapPercent = double.NaN;
        public bool ExpectedVirtualEnergyPerLapKnown;
        public double ExpectedVirtualEnergyPerLapPercent = double.NaN;
        /// <summary>
        /// FuelLitres and FuelPerLap together give the fuel range: 30 L at 3 L a lap is 10 laps.
        /// Litres must be 0 or more and use per lap above 0.
        /// </summary>
        public double FuelLitres = double.NaN;
        public double FuelPerLap = double.NaN;
        public double FuelUsageMultiplier = double.NaN;
        public bool FuelUsageMultiplierKnown;
        /// <summary>
        /// While set, the view offers no replan.
        /// </summary>
        public bool InPitLane;
        public double LastCompletedStintEndSeconds = double.NaN;
        /// <summary>
        /// The view's reference lap is this value when it is 20 s or more, otherwise BestLapSeconds
        /// under the same 20 s floor, otherwise NaN.
        /// </summary>
        public double LastLapSeconds = double.NaN;
        public double LastPitExitElapsedSeconds = double.NaN;
        public double LastPitSeconds = double.NaN;
        public NativePlanTyreCompoundWear[] LearnedTyreCompounds;
        public double LiftCoastBaselineFuelPerLap = double.NaN;
        public double LiftCoastMaximumObservedSavingLitres = double.NaN;
        public string LiftCoastModelConfidence;
        public bool LiftCoastModelKnown;
        public double LiftCoastModelRmseSeconds = double.NaN;
        public int LiftCoastModelSamples;
        public double LiftCoastSecondsPerLitreSaved = double.NaN;
        public NativePlanLiveTrendSnapshot LiveTrend;
        /// <summary>
        /// LMU's pit-menu tyre count; the view clamps it to 0–4 and uses it only with
        /// LmuCurrentTyreSelectionKnown set and fresh telemetry.
        /// </summary>
        public int LmuCurrentChangedTyres;
        public string LmuCurrentTyreCompound;
        public bool LmuCurrentTyreSelectionKnown;
        public double LmuDriverChangeSeconds = double.NaN;
        public bool LmuDriverConcurrent;
        public double LmuEstimateDamageSeconds = double.NaN;
        public bool LmuEstimateKnown;
        public double LmuEstimateNormalSeconds = double.NaN;
        public double LmuEstimatePenaltySeconds = double.NaN;
        public double LmuEstimateTotalSeconds = double.NaN;
        /// <summary>
        /// The time for four tyres; a stop that changes two is charged half of it.
        /// </summary>
        public double LmuFourTyreSeconds = double.NaN;
        public int LmuMaximumTyresAvailable;
        /// <summary>
        /// Used as the tyre stock only when LmuTyreInventoryKnown is true; otherwise the plan's own
        /// tyreStock count is used.
        /// </summary>
        public int LmuNewTyresAvailable;
        public bool LmuResourceConcurrent;
        public string LmuServiceConfidence;
        public double LmuServiceLatestSeconds = double.NaN;
        public double LmuServiceMedianSeconds = double.NaN;
        public bool LmuServiceRulesKnown;
        public int LmuServiceSamples;
        public bool LmuServiceUsesVirtualEnergy;
        public NativePlanTyreCompoundWear[] LmuTyreCompounds;
        public bool LmuTyreConcurrent;
        public bool LmuTyreInventoryKnown;
        /// <summary>
        /// Seconds to refill virtual energy from 0 to 100 %; a stop adding 50 % is charged half of
        /// it.
        /// </summary>
        public double LmuVirtualEnergyFullFillSeconds = double.NaN;
        public string LmuWeatherForecast;
        public double MaxFuelLitres = double.NaN;
        public double ObservedAverageWetnessRaw = double.NaN;
        public double ObservedMaximumWetnessRaw = double.NaN;
        public double ObservedRaceElapsedSeconds = double.NaN;
        /// <summary>
        /// Null leaves rain detection unknown, unlike a measured false.
        /// </summary>
        public bool? ObservedRainDetected;
        public double ObservedRainPercent = double.NaN;
        public Dictionary<int, double> ObservedStintEnds;
        public Dictionary<int, double> ObservedStintStarts;
        public NativePlanOpponentStrategySnapshot OpponentStrategy;
        public double PaceModelBaseLapSeconds = double.NaN;
        public string PaceModelConfidence;
        public double PaceModelFuelSecondsPerLitre = double.NaN;
        public bool PaceModelKnown;
        public double PaceModelRmseSeconds = double.NaN;
        public int PaceModelSamples;
        public double PaceModelTyreSecondsPerPercentUsed = double.NaN;
        /// <summary>
        /// Also serves as the tyre-wear baseline for the live trend when LMU's expected wear is
        /// unknown.
        /// </summary>
        public double PaceModelTyreWearPerLap = double.NaN;
        public NativePlanPitLossBasis PitLossBasis;
        public PlannerPitLossEvidence PitLossEvidence;
        public string PitMemoryConfidence;
        public double PitMemoryFastestSeconds = double.NaN;
        public double PitMemoryMedianFuelAddedLitres = double.NaN;
        public double PitMemoryMedianSeconds = double.NaN;
        public int PitMemorySamples;
        public double PitModelBaseSeconds = double.NaN;
        public string PitModelConfidence;
        public double PitModelDriverSwapSeconds = double.NaN;
        public double PitModelFourTyreSeconds = double.NaN;
        public bool PitModelKnown;
        public double PitModelRefuelLitresPerSecond = double.NaN;
        /// <summary>
        /// Serves as the stop-time uncertainty in the view, with 2 s taken instead when it is not
        /// finite in the LMU-rules case.
        /// </summary>
        public double PitModelRmseSeconds = double.NaN;
        public int PitModelSamples;
        public double PitModelTwoTyreSeconds = double.NaN;
        public PlannerPitServiceReview PitServiceReview;
        public int PitStops;
        public double PracticeBasisEnergyPerLap = double.NaN;
        public double PracticeBasisFuelPerLap = double.NaN;
        public string PracticeCollectionStatus;
        public bool PracticeEnergySeeded;
        public bool PracticeFuelSeeded;
        public int PracticeLearningSamples;
        public string PracticeLearningStatus;
        public bool PracticePreparationIdentityKnown;
        public double PracticeReferenceLapSeconds = double.NaN;
        /// <summary>
        /// Only a finite value above 0 counts as a known duration; the race format is decided by
        /// RaceTimeLeftSeconds, not by this.
        /// </summary>
        public double RaceDurationSeconds = double.NaN;
        public bool RaceFinished;
        public NativePlanRaceReportSnapshot RaceReport;
        public bool RaceSession;
        /// <summary>
        /// A finite value of 0 or more makes the race format TIME and is used directly as the
        /// remaining race time.
        /// </summary>
        public double RaceTimeLeftSeconds = double.NaN;
        public bool SafetyCarActive;
        public bool SessionKnown;
        public string SessionType;
        /// <summary>
        /// Null means no earlier races; the view then publishes the history figures as unknown.
        /// </summary>
        public PitStopMemorySnapshot StrategyHistory;
        public bool StrategyHistoryFuelSeeded;
        public double TelemetryAgeSeconds = double.NaN;
        /// <summary>
        /// False makes the view treat the whole snapshot as stale: resources, estimates, options
        /// and advice stay unknown.
        /// </summary>
        public bool TelemetryFresh;
        /// <summary>
        /// TotalLaps above 0 with CurrentLap 0 or more makes the format LAPS when no race clock is
        /// known.
        /// </summary>
        public int TotalLaps;
        public string TrackKey;
        public NativePlanTrafficSnapshot Traffic;
        /// <summary>
        /// Pit traffic is judged only when this age lies between 0 and 3 s.
        /// </summary>
        public double TrafficAgeSeconds = double.NaN;
        public double TyreRemainingPercent = double.NaN;
        public double TyreWearMultiplier = double.NaN;
        public bool TyreWearMultiplierKnown;
        public string VehicleKey;
        public double VirtualEnergyLaps = double.NaN;
        public double VirtualEnergyPerLap = double.NaN;
        public double VirtualEnergyPercent = double.NaN;
        public bool WeatherObservationFresh;
        public bool YellowFlag;
    }

    /// <summary>
    /// Cars around the own car for the pit-exit check; exactly one entry must be marked IsPlayer or
    /// the check reports nothing.
    /// </summary>
    public sealed class NativePlanTrafficSnapshot
    {
        public NativePlanTrafficCar[] Cars;
    }

    /// <summary>
    /// A car with a NaN gap is skipped, and one in the pit lane is only counted as pitting.
    /// </summary>
    public sealed class NativePlanTrafficCar
    {
        public bool IsPlayer;
        public bool InPitLane;
        public int Position;
        public int ClassPosition;
        public string Driver;
        public string Team;
        public string ClassName;
        public int CurrentLap;
        public double GapToLeaderSeconds = double.NaN;
        public double LastLapSeconds = double.NaN;
        public double BestLapSeconds = double.NaN;
    }

    /// <summary>
    /// The race summary; the view shows it only when Ready is set and the race is finished, and
    /// works out the stop difference itself from PitStops and PlannedStops.
    /// </summary>
    public sealed class NativePlanRaceReportSnapshot
    {
        public bool Ready;
        public bool DataKnown;
        public int CleanLaps;
        public int PitStops;
        public int PlannedStops;
        public int StopDifference;
        public bool PositionKnown;
        public int Position;
        public bool ClassPositionKnown;
        public int ClassPosition;
        public bool PaceKnown;
        public double AverageLapSeconds = double.NaN;
        public double BestLapSeconds = double.NaN;
        public double ConsistencySeconds = double.NaN;
        public bool FuelKnown;
        public double AverageFuelPerLap = double.NaN;
        public bool TyreKnown;
        public double AverageTyreWearPerLap = double.NaN;
        public bool PitDeltaKnown;
        public int PitComparedStops;
        public double TotalPitDeltaSeconds = double.NaN;
        public bool TrafficKnown;
        public int TrafficLaps;
        public int ClearLaps;
        public double EstimatedTrafficLossSeconds = double.NaN;
        public bool ScheduleDeltaKnown;
        public double ScheduleDeltaSeconds = double.NaN;
    }

    /// <summary>
    /// Made by NativePlanLiveTrendTracker.Snapshot; each Known flag tells whether its paired
    /// average or trend is a real number.
    /// </summary>
    public sealed class NativePlanLiveTrendSnapshot
    {
        public int SampleCount;
        public bool PaceKnown;
        public double AverageLapSeconds = double.NaN;
        public bool FuelKnown;
        public double AverageFuelUsedLitres = double.NaN;
        public bool TyreKnown;
        public double AverageTyreWearPercent = double.NaN;
        public bool PaceTrendKnown;
        public double PaceTrendSeconds = double.NaN;
        public bool FuelTrendKnown;
        public double FuelTrendLitres = double.NaN;
        public bool TyreTrendKnown;
        public double TyreTrendPercent = double.NaN;
    }

    /// <summary>
    /// Keeps the last clean race laps of the current stint run and reports their averages and the
    /// trend (newer half minus older half).
    /// </summary>
    public sealed class NativePlanLiveTrendTracker
    {
        /// <summary>
        /// With a full window a trend compares the oldest six laps against the newest six.
        /// </summary>
        private const int MaximumSamples = 12;
        private readonly List<double[]> samples = new List<double[]>();
        /// <summary>
        /// -1 lets the first lap through; afterwards the same lap number reported twice in a row is
        /// taken once.
        /// </summary>
        private int lastLap = -1;

        public void Reset() { samples.Clear(); lastLap = -1; }

        public void Observe(int lap, bool clean, double lapSeconds, double fuelUsedLitres, double tyreWearPercent)
        {
            // A lap counts only if it is clean, numbered above 0, new and between 30 and 900 s.
            if (!clean || lap <= 0 || lap == lastLap || !Finite(lapSeconds) || lapSeconds < 30d || lapSeconds > 900d) return;
            lastLap = lap;
            // Fuel outside 0–50 L or wear outside 0–100 % is stored as NaN, so that channel skips
            // this lap while its lap time still counts.
            samples.Add(new[] { lapSeconds, Finite(fuelUsedLitres) && fuelUsedLitres >= 0d && fuelUsedLitres <= 50d ? fuelUsedLitres : double.NaN, Finite(tyreWearPercent) && tyreWearPercent >= 0d && tyreWearPercent <= 100d ? tyreWearPercent : double.NaN });
            // Oldest lap goes first, keeping the window at twelve.
            if (samples.Count > MaximumSamples) samples.RemoveAt(0);
        }

        public NativePlanLiveTrendSnapshot Snapshot()
        {
            var snapshot = new NativePlanLiveTrendSnapshot { SampleCount = samples.Count };
            double average, trend;
            // Each channel reports known as soon as it has one value; its trend stays NaN below
            // six values, so the trend flags follow Finite.
            snapshot.PaceKnown = Channel(0, out average, out trend); snapshot.AverageLapSeconds = average;
            snapshot.PaceTrendKnown = Finite(trend); snapshot.PaceTrendSeconds = trend;
            snapshot.FuelKnown = Channel(1, out average, out trend); snapshot.AverageFuelUsedLitres = average;
            snapshot.FuelTrendKnown = Finite(trend); snapshot.FuelTrendLitres = trend;
            snapshot.TyreKnown = Channel(2, out average, out trend); snapshot.AverageTyreWearPercent = average;
            snapshot.TyreTrendKnown = Finite(trend); snapshot.TyreTrendPercent = trend;
            return snapshot;
        }

        /// <summary>
        /// Averages one column of the window over its finite values and, from six values on, gives
        /// the newer half's mean minus the older half's. Six laps of 100, 100, 100, 101, 101, 101 s
        /// give an average of 100.5 and a trend of (303 − 300) / 3 = +1.0 s, so a positive trend
        /// means rising times or use.
        /// </summary>
        private bool Channel(int index, out double average, out double trend)
        {
            var values = new List<double>();
            foreach (double[] sample in samples) if (Finite(sample[index])) values.Add(sample[index]);
            average = trend = double.NaN;
            if (values.Count == 0) return false;
            double sum = 0d; foreach (double value in values) sum += value;
            average = sum / values.Count;
            // A trend needs at least three values in each half.
            if (values.Count >= 6)
            {
                // With an odd count the middle value falls in neither half: seven values give half
                // = 3 and leave the fourth out.
                int half = values.Count / 2;
                double older = 0d, newer = 0d;
                for (int i = 0; i < half; i++) older += values[i];
                for (int i = values.Count - half; i < values.Count; i++) newer += values[i];
                trend = (newer - older) / half;
            }
            return true;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    public sealed class NativePlanDriverComparisonSnapshot
    {
        /// <summary>
        /// True once at least two drivers have measured pace.
        /// </summary>
        public bool Known;
        public int MeasuredDrivers;
        public int MinimumLaps;
        public string Status;
        public NativePlanDriverComparisonEntry[] Drivers;
    }

    public sealed class NativePlanDriverComparisonEntry
    {
        public string Name;
        public int Samples;
        public bool Active;
        public bool PaceKnown;
        public bool PaceAdjusted;
        public double AveragePaceSeconds = double.NaN;
        public double PaceDeltaSeconds = double.NaN;
        public double ConsistencySeconds = double.NaN;
        public bool FuelKnown;
        public double FuelPerLap = double.NaN;
        public bool TyreKnown;
        public double TyreWearPerLap = double.NaN;
    }

    /// <summary>
    /// Compares the clean race laps of each roster driver within one session. The session's laps
    /// are saved as driver-comparison.json in the configuration folder, so a restart of SimHub in
    /// the same race keeps them.
    /// </summary>
    public sealed class NativePlanDriverComparisonTracker
    {
        /// <summary>
        /// Pace, fuel and tyre figures each need at least this many laps carrying them.
        /// </summary>
        private const int MinimumLaps = 3;
        /// <summary>
        /// Cap on stored laps per driver name, compared without case.
        /// </summary>
        private const int MaximumLapsPerDriver = 200;
        /// <summary>
        /// Stays null with the parameterless constructor, so Flush writes nothing and laps live
        /// only in memory.
        /// </summary>
        private readonly string path;
        private ComparisonDocument document = new ComparisonDocument();
        private readonly List<string> roster = new List<string>();
        /// <summary>
        /// Set by every change to the document and cleared only by a successful Flush.
        /// </summary>
        private bool dirty;

        public NativePlanDriverComparisonTracker() { }

        /// <summary>
        /// Creates the folder and loads an earlier document from it; a file with another schema
        /// version is ignored and an empty document is kept. Reading or parsing errors are not
        /// caught here and leave the constructor.
        /// </summary>
        public NativePlanDriverComparisonTracker(string configurationDirectory)
        {
            if (string.IsNullOrWhiteSpace(configurationDirectory)) throw new ArgumentException("configurationDirectory");
            Directory.CreateDirectory(configurationDirectory);
            path = Path.Combine(configurationDirectory, "driver-comparison.json");
            if (File.Exists(path))
            {
                var loaded = new JavaScriptSerializer().Deserialize<ComparisonDocument>(File.ReadAllText(path));
                if (loaded != null && loaded.SchemaVersion == 1) document = loaded;
            }
            // A stored document can come back with a null lap list; an empty one is put in so
            // Observe and Snapshot can enumerate it.
            if (document.Laps == null) document.Laps = new List<ComparisonLap>();
        }

        /// <summary>
        /// The driver who started a completed lap owns it; a driver change seen during that lap
        /// makes the boundary unsafe.
        /// </summary>
        public static bool IsStableCompletedLapDriver(string lapDriver, string currentDriver, bool driverChangedDuringLap)
        {
            return !string.IsNullOrWhiteSpace(lapDriver) && !driverChangedDuringLap;
        }

        public void Reset()
        {
            document = new ComparisonDocument();
            // Marking dirty makes the next Flush overwrite the file with the empty document.
            dirty = true;
        }

        /// <summary>
        /// A new session identity, a lap count that went back, or more time left than before
        /// starts the comparison again.
        /// </summary>
        public void SetSession(string identity, int lap, double timeLeftSeconds, DateTime utcNow)
        {
            string clean = (identity ?? string.Empty).Trim();
            // Three checks start over. The trimmed identity differs (compared ordinally, null as
            // empty). Or the lap count drops by two or more: with LastLap 20, lap 18 restarts
            // because 19 < 20, while lap 19 does not. Or the clock gains over 60 s: 3000 s last
            // time and 3061 s now restarts, 3050 s does not.
            bool restart = !string.Equals(clean, document.SessionIdentity ?? string.Empty, StringComparison.Ordinal) ||
                (lap > 0 && document.LastLap > 1 && lap + 1 < document.LastLap) ||
                (Finite(timeLeftSeconds) && document.LastTimeLeftSeconds > 0d && timeLeftSeconds > document.LastTimeLeftSeconds + 60d);
            if (restart)
            {
                // The fresh document keeps only the new identity; LastLap and LastTimeLeftSeconds
                // start from zero.
                document = new ComparisonDocument { SessionIdentity = clean };
                dirty = true;
            }
            // Updated after the checks, so the next call compares against this call's values.
            if (lap > 0) document.LastLap = lap;
            if (Finite(timeLeftSeconds) && timeLeftSeconds >= 0d) document.LastTimeLeftSeconds = timeLeftSeconds;
        }

        public void SetRoster(IList<string> names)
        {
            roster.Clear();
            if (names == null) return;
            // Blank names are dropped and repeats are dropped regardless of case; names are stored
            // trimmed.
            foreach (string name in names)
                if (!string.IsNullOrWhiteSpace(name) && IndexOf(roster, name) < 0) roster.Add(name.Trim());
        }

        public void Observe(string driver, int lap, bool clean, double lapSeconds, double fuelUsedLitres, double tyreWearPercent, bool paceAdjusted)
        {
            string name = (driver ?? string.Empty).Trim();
            if (!clean || name.Length == 0 || lap <= 0 || !Finite(lapSeconds) || lapSeconds < 30d || lapSeconds > 900d) return;
            // An empty roster accepts any driver.
            if (roster.Count > 0 && IndexOf(roster, name) < 0) return;
            // Each lap number is stored once across all drivers; the first report wins.
            foreach (ComparisonLap existing in document.Laps) if (existing.Lap == lap) return;
            int count = 0;
            foreach (ComparisonLap existing in document.Laps) if (string.Equals(existing.Driver, name, StringComparison.OrdinalIgnoreCase)) count++;
            if (count >= MaximumLapsPerDriver) return;
            // -1 marks a missing fuel or tyre figure; Snapshot counts only values of 0 or more.
            document.Laps.Add(new ComparisonLap { Driver = name, Lap = lap, LapSeconds = lapSeconds, FuelUsedLitres = Finite(fuelUsedLitres) && fuelUsedLitres >= 0d ? fuelUsedLitres : -1d, TyreWearPercent = Finite(tyreWearPercent) && tyreWearPercent >= 0d ? tyreWearPercent : -1d, PaceAdjusted = paceAdjusted });
            dirty = true;
        }

        /// <summary>
        /// Builds one entry per non-blank name, in the order given, up to six entries; laps are
        /// matched to names without case.
        /// </summary>
        public NativePlanDriverComparisonSnapshot Snapshot(IList<string> names, string activeDriver)
        {
            var entries = new List<NativePlanDriverComparisonEntry>();
            string active = (activeDriver ?? string.Empty).Trim();
            if (names != null)
            {
                foreach (string raw in names)
                {
                    if (string.IsNullOrWhiteSpace(raw) || entries.Count >= 6) continue;
                    string name = raw.Trim();
                    var laps = new List<double>(); double fuel = 0d, tyre = 0d; int fuelCount = 0, tyreCount = 0; bool adjusted = false;
                    foreach (ComparisonLap lap in document.Laps)
                    {
                        if (!string.Equals(lap.Driver, name, StringComparison.OrdinalIgnoreCase)) continue;
                        laps.Add(lap.LapSeconds); adjusted |= lap.PaceAdjusted;
                        if (lap.FuelUsedLitres >= 0d) { fuel += lap.FuelUsedLitres; fuelCount++; }
                        if (lap.TyreWearPercent >= 0d) { tyre += lap.TyreWearPercent; tyreCount++; }
                    }
                    // Active marks the entry whose name equals the trimmed active driver, ignoring
                    // case.
                    var entry = new NativePlanDriverComparisonEntry { Name = name, Samples = laps.Count, Active = active.Length > 0 && string.Equals(name, active, StringComparison.OrdinalIgnoreCase), PaceAdjusted = adjusted };
                    if (laps.Count >= MinimumLaps)
                    {
                        double mean = 0d; foreach (double value in laps) mean += value; mean /= laps.Count;
                        double variance = 0d; foreach (double value in laps) variance += (value - mean) * (value - mean);
                        entry.PaceKnown = true; entry.AveragePaceSeconds = mean;
                        // Consistency is the sample standard deviation: laps of 100, 101 and 102 s
                        // give mean 101, squared deviations 2, 2 / (3 − 1) = 1, so 1.0 s.
                        entry.ConsistencySeconds = Math.Sqrt(variance / (laps.Count - 1));
                        // Fuel and tyre become known independently of pace, each with its own
                        // count of laps that carried it.
                        entry.FuelKnown = fuelCount >= MinimumLaps; if (entry.FuelKnown) entry.FuelPerLap = fuel / fuelCount;
                        entry.TyreKnown = tyreCount >= MinimumLaps; if (entry.TyreKnown) entry.TyreWearPerLap = tyre / tyreCount;
                    }
                    entries.Add(entry);
                }
            }
            double best = double.NaN; int measured = 0;
            foreach (var entry in entries) if (entry.PaceKnown) { measured++; if (double.IsNaN(best) || entry.AveragePaceSeconds < best) best = entry.AveragePaceSeconds; }
            // The delta is to the fastest measured average, so the fastest driver shows 0 and the
            // rest positive seconds.
            foreach (var entry in entries) if (entry.PaceKnown) entry.PaceDeltaSeconds = entry.AveragePaceSeconds - best;
            return new NativePlanDriverComparisonSnapshot { Known = measured >= 2, MeasuredDrivers = measured, MinimumLaps = MinimumLaps, Status = measured >= 2 ? "COUREURS VERGELEKEN" : "INMETEN", Drivers = entries.ToArray() };
        }

        public void Flush()
        {
            if (!dirty || path == null) return;
            // Writing to a .tmp file first means the old file is deleted only after the new text
            // has been fully written.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(document));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
            dirty = false;
        }

        private static int IndexOf(List<string> names, string name)
        {
            // The searched name is trimmed before each compare; stored names are already trimmed
            // by SetRoster.
            for (int i = 0; i < names.Count; i++) if (string.Equals(names[i], name.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// The saved form; its constructor sets schema version 1 and an empty lap list, which the
        /// loading constructor checks.
        /// </summary>
        private sealed class ComparisonDocument
        {
            public int SchemaVersion { get; set; }
            public string SessionIdentity { get; set; }
            public int LastLap { get; set; }
            public double LastTimeLeftSeconds { get; set; }
            public List<ComparisonLap> Laps { get; set; }
            public ComparisonDocument() { SchemaVersion = 1; Laps = new List<ComparisonLap>(); }
        }

        private sealed class ComparisonLap
        {
            public string Driver { get; set; }
            public int Lap { get; set; }
            public double LapSeconds { get; set; }
            public double FuelUsedLitres { get; set; }
            public double TyreWearPercent { get; set; }
            public bool PaceAdjusted { get; set; }
        }
    }
}
