/*
 * Builds the flat list of plan property names under one prefix and supplies small helpers for the
 * rest of the partial class. Names assembles that list from grouped suffix arrays and from
 * numbered families for driver comparisons, driver times, roster names, menu options and table
 * rows. Obj, Get, Text and Number check parsed dictionary input and throw FormatException on the
 * first mismatch, so one bad field rejects the whole payload. Clock, LapClock and UsageLabel turn
 * numbers into display text, StableFuelPerLap picks a fuel rate from driver comparison data, and
 * Value, ResolveRosterDriver and RosterDrivers read the values and rosterNames state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class NativePlanView
    {
        /// <summary>
        /// Every published name starts with this text, for example Prefix plus "Status" gives
        /// "DalroLia.Team.Plan.Status", so names from this list and lookups through Value must use
        /// the same full string.
        /// </summary>
        public const string Prefix = "DalroLia.Team.Plan.";

        /// <summary>
        /// Returns a new list on each call, so callers may change it freely. Order follows the
        /// groups below, and no step checks for repeats. RaceFinishNoSwapSafe sits in both the
        /// intelligence and driver time groups, so it is added twice.
        /// </summary>
        public static IList<string> Names()
        {
            var names = new List<string>();
            // Core plan, live stint, automatic telemetry, pit memory, pit model, dynamic stop,
            // race pit model and advice scalars. Each suffix is joined to Prefix in the order
            // written.
            foreach (string scalar in new[]{"Status","Event","Team","Revision","Count","Page","Pages",
            "SelectedNumber","EditStatus","MinimumDriverMinutes","TotalSeconds","TotalDriveSeconds",
            "TotalPitSeconds","Live","CurrentPhase","CurrentNumber","CurrentDriver",
            "CurrentRemainingSeconds","CurrentPitElapsedSeconds","NextDriver","NextPitAt",
            "UpcomingStopKnown","UpcomingStopStintNumber","UpcomingStopAt","UpcomingStopDriver",
            "UpcomingStopPitSeconds","UpcomingStopPitMode","UpcomingStopPitSourceSamples",
            "UpcomingStopTyres","UpcomingStopNextStintSeconds",
            "RaceElapsedSeconds","PlanRemainingSeconds","LiveShiftSeconds","CompletedCount",
            "LastPitDeltaSeconds","TyreStockKnown","TyresAvailable","TyresPlanned","TyresRemaining",
            "CommandMode","CommandLabel","CommandBy","CommandUpdatedAt","CommandActive",
            "AutoTelemetryFresh","AutoTelemetryAgeSeconds","AutoDataStatus","AutoRaceFinished",
            "AutoSessionKnown","AutoSessionType","AutoTrackKey","AutoVehicleKey",
            "AutoActualDriver","AutoActualDriverRecognized","AutoDriverMatchesPlan",
            "AutoRaceSession","AutoRaceFormat","AutoRaceDurationSeconds","AutoRaceTimeLeftSeconds",
            "AutoEstimatedRaceRemainingSeconds","AutoTotalLaps","AutoCurrentLap",
            "AutoRemainingLaps","AutoLastLapSeconds","AutoBestLapSeconds",
            "AutoReferenceLapSeconds","AutoReferenceLapKnown","AutoRaceClockKnown",
            "AutoRaceDurationKnown","AutoFuelKnown","AutoFuelLitres","AutoMaxFuelLitres",
            "AutoFuelPerLap","AutoFuelLaps","AutoFuelUsageMultiplierKnown","AutoFuelUsageMultiplier",
            "AutoTyreWearMultiplierKnown","AutoTyreWearMultiplier","AutoUsageMultiplierStatus",
            "AutoEnergyKnown","AutoEnergyPercent","AutoEnergyPerLap","AutoEnergyLaps",
            "AutoTyreKnown","AutoLimitingResource","AutoRangeLaps","AutoRangeKnown",
            "AutoDataComplete","AutoMissingData","AutoInPitLane","AutoSafetyCarActive",
            "AutoYellowFlag","AutoPitStops","AutoLastPitSeconds","PitMemoryKnown",
            "PitMemorySamples","PitMemoryMedianSeconds","PitMemoryFastestSeconds",
            "PitMemoryMedianFuelAddedLitres","PitMemoryConfidence","LmuServiceKnown",
            "LmuServiceSamples","LmuServiceMedianSeconds","LmuServiceLatestSeconds",
            "LmuServiceConfidence","DamageRepairKnown","DamageRepairSamples",
            "DamageRepairMedianSeconds","DamageRepairConfidence","LmuEstimateKnown",
            "LmuEstimateTotalSeconds","LmuEstimateNormalSeconds","LmuEstimateDamageSeconds",
            "LmuEstimatePenaltySeconds",
            "AutomaticPitEstimateKnown","AutomaticPitEstimateSeconds",
            "AutomaticPitEstimateConfidence","AutomaticPitStatus",
            "PitModelKnown","PitModelSamples","PitModelBaseSeconds",
            "PitModelRefuelLitresPerSecond","PitModelTwoTyreSeconds",
            "PitModelFourTyreSeconds","PitModelDriverSwapSeconds",
            "PitModelRmseSeconds","PitModelConfidence",
            "DynamicStopKnown","DynamicStopFuelAtStopLitres",
            "DynamicStopTargetFuelLitres","DynamicStopFuelAddLitres",
            "DynamicStopEnergyAtStopPercent","DynamicStopTargetEnergyPercent",
            "DynamicStopEnergyAddPercent","DynamicStopPlanSeconds",
            "DynamicStopUncertaintySeconds","DynamicStopFullFuelSeconds",
            "DynamicStopFullFuelDeltaSeconds","DynamicStopNoTyresSeconds",
            "DynamicStopNoTyresDeltaSeconds","DynamicStopNoSwapSeconds",
            "DynamicStopNoSwapDeltaSeconds",
            "RacePitModelKnown","RacePitModelPlanStops","RacePitModelFullStops",
            "RacePitModelMandatoryServiceStops","RacePitModelFuelLitres",
            "RacePitModelEnergyPercent",
            "RacePitModelPlanSeconds","RacePitModelFullSeconds",
            "RacePitModelFullDeltaSeconds","RacePitModelNoTyresSeconds",
            "RacePitModelNoTyresDeltaSeconds","RacePitModelNoSwapSeconds",
            "RacePitModelNoSwapDeltaSeconds","RacePitModelUncertaintySeconds",
            "RacePitModelConfidence","RacePitModelCaveat",
            "PlanDifferenceSeconds","PlanFitsRace","SuggestedStintSeconds","SuggestedStintLaps",
            "SuggestedStintCount","SuggestedRemainingStops","AdviceConfidence","AdviceAvailable",
            "AdviceMessage"})
                names.Add(Prefix + scalar);
            // Planning seed, expected per-lap usage, tyre inventory and weather scalars. They are
            // kept in their own array and added after the core group.
            string[] directPreviewScalars={
                "AutoPlanningSeedKnown","AutoPlanningSeedStatus",
                "AutoExpectedFuelPerLap","AutoExpectedEnergyPerLap",
                "AutoExpectedTyreWearPerLap","AutoLmuTyreInventoryKnown",
                "AutoLmuNewTyresAvailable","AutoLmuMaximumTyresAvailable",
                "AutoLmuWeatherForecast" };
            foreach (string suffix in directPreviewScalars)
                names.Add(Prefix + suffix);
            // A single tyre percentage name is added on its own, between the seed group and the
            // intelligence group.
            names.Add(Prefix + "AutoTyreRemainingPercent");
            // Pace model, lift and coast model, race finish model, strategy solver and lift and
            // coast advice scalars.
            string[] intelligencePageScalars = new[] {
                "PaceModelKnown","PaceModelSamples","PaceModelBaseLapSeconds",
                "PaceModelFuelSecondsPerLitre","PaceModelTyreSecondsPerPercentUsed",
                "PaceModelTyreWearPerLap","PaceModelRmseSeconds","PaceModelConfidence",
                "LiftCoastModelKnown","LiftCoastModelSamples","LiftCoastBaselineFuelPerLap",
                "LiftCoastSecondsPerLitreSaved","LiftCoastMaximumObservedSavingLitres",
                "LiftCoastModelRmseSeconds","LiftCoastModelConfidence",
                "RaceFinishModelKnown","RaceFinishPlanSeconds","RaceFinishFullSeconds",
                "RaceFinishFullDeltaSeconds","RaceFinishNoTyresSeconds",
                "RaceFinishNoTyresDeltaSeconds","RaceFinishNoTyresSafe",
                "RaceFinishNoSwapSeconds","RaceFinishNoSwapDeltaSeconds",
                "RaceFinishUncertaintySeconds","RaceFinishBestSafe",
                "RaceFinishConfidence","RaceFinishDriverRulesKnown","RaceFinishCaveat",
                "StrategySolverAvailable","StrategySolverKnown","StrategySolverRecommended",
                "StrategySolverWithinLearnedRange","StrategySolverObjective",
                "StrategySolverTargetFuelPerLap","StrategySolverSavingLitresPerLap",
                "StrategySolverSavingPercent","StrategySolverAffectedLaps",
                "StrategySolverStopsSaved","StrategySolverServiceSecondsSaved",
                "StrategySolverTrackSecondsLost","StrategySolverNetGainSeconds",
                "StrategySolverUncertaintySeconds","StrategySolverProvenGainSeconds",
                "StrategySolverMessage",
                "LiftCoastAvailable","LiftCoastObjective","LiftCoastTargetFuelPerLap",
                "LiftCoastSavingLitresPerLap","LiftCoastSavingPercent",
                "LiftCoastAffectedLaps","LiftCoastExtraLaps","LiftCoastStopsSaved",
                "LiftCoastLapTimeCostSeconds","LiftCoastTotalTimeCostSeconds",
                "LiftCoastPitTimeSavedSeconds","LiftCoastNetGainSeconds",
                "LiftCoastNetKnown","LiftCoastRecommended","LiftCoastConfidence",
                "LiftCoastMessage" };
            foreach (string suffix in intelligencePageScalars) names.Add(Prefix + suffix);
            // Brake zone data covers a fixed three numbered zones, each with a progress percent
            // and a sector, plus guidance for lifting earlier per zone.
            string[] brakeZonePageScalars = new[] {
                "BrakeZonesKnown","BrakeZoneCount",
                "BrakeZone1ProgressPercent","BrakeZone1Sector",
                "BrakeZone2ProgressPercent","BrakeZone2Sector",
                "BrakeZone3ProgressPercent","BrakeZone3Sector",
                "BrakeZoneConfidence","LiftCoastGuidanceKnown",
                "LiftCoastSecondsEarlierPerZone","LiftCoastGuidance" };
            foreach (string suffix in brakeZonePageScalars)
                names.Add(Prefix + suffix);
            // Pit traffic scalars: status, risk, gaps ahead and behind, projected position and pit
            // loss.
            string[] pitTrafficPageScalars = new[] {
                "PitTrafficKnown","PitTrafficStatus","PitTrafficRecommendation",
                "PitTrafficRisk","PitTrafficConfidence","PitTrafficWindowOffsetLaps",
                "PitTrafficProjectedPosition","PitTrafficCarsWithinFiveSeconds",
                "PitTrafficPittingCars","PitTrafficGapAheadSeconds",
                "PitTrafficGapBehindSeconds","PitTrafficPitLossSeconds",
                "PitTrafficMessage" };
            foreach (string suffix in pitTrafficPageScalars) names.Add(Prefix + suffix);
            // Drivertijd en actuele herplanning.
            string[] driverTimePageScalars = new[] {
                "DriverTimeDataKnown","DriverTimeRulesKnown",
                "DriverTimeRequiredSeconds","DriverTimeRequiredSource",
                "DriverTimeActiveName","DriverTimePlanSafe","DriverTimeNoSwapSafe",
                "DriverTimePlanDeficitSeconds","DriverTimeStatus","RaceFinishNoSwapSafe" };
            foreach (string suffix in driverTimePageScalars) names.Add(Prefix + suffix);
            // Replan scalars, including the proposal text fields and the flags that show the
            // proposal and allow it to be applied.
            string[] replanPageScalars = new[] {
                "ReplanAvailable","ReplanStatus","ReplanReason",
                "ReplanConfidence","ReplanConstraintsKnown","ReplanSafe",
                "ReplanPlannedStops","ReplanSuggestedStops",
                "ReplanSuggestedStintLaps","ReplanSuggestedStintSeconds",
                "ReplanSuggestedPitSeconds","ReplanTargetFuelLitres",
                "ReplanTargetEnergyPercent","ReplanSuggestedNextDriver",
                "ReplanSuggestedTyres","ReplanScheduleDeltaSeconds",
                "ReplanPitDeltaSeconds","ReplanProvenGainSeconds",
                "ReplanUncertaintySeconds",
                "ReplanProposalMain","ReplanProposalService",
                "ReplanProposalVisible","ReplanCanApply",
                "ReplanActionStatus","ReplanMessage" };
            foreach (string suffix in replanPageScalars) names.Add(Prefix + suffix);
            // Strategy confidence and action alert scalars. ActionFingerprint sits beside the
            // blink and urgent flags in this group.
            string[] confidenceAlertPageScalars = new[] {
                "StrategyConfidencePercent","StrategyConfidenceLabel",
                "StrategyConfidenceReason",
                "ActionRequired","ActionUrgent","ActionFingerprint",
                "ActionAlertActive","ActionAlertBlink","ActionAlertUrgent" };
            foreach (string suffix in confidenceAlertPageScalars)
                names.Add(Prefix + suffix);
            // Live recalculation trigger and summary, with fuel, pace and tyre deviation pairs.
            // Each value has its own Known flag.
            string[] liveMonitorPageScalars = new[] {
                "LiveRecalculationKnown","LiveRecalculationTrigger",
                "LiveRecalculationSummary","LiveRecalculationConditional","LiveTrendSamples",
                "LiveFuelDeviationKnown","LiveFuelDeviationPercent",
                "LivePaceDeviationKnown","LivePaceDeviationSeconds",
                "LiveTyreDeviationKnown","LiveTyreWearDeviationPercent" };
            foreach (string suffix in liveMonitorPageScalars)
                names.Add(Prefix + suffix);
            // Stint balance status, split into pace, fuel and tyre parts, each with its own delta.
            string[] stintBalancePageScalars = new[] {
                "StintBalanceKnown","StintBalanceActionRequired","StintBalanceSamples",
                "StintBalanceStatus","StintBalancePaceStatus","StintBalanceFuelStatus",
                "StintBalanceTyreStatus","StintBalancePaceDeltaSeconds",
                "StintBalanceFuelDeltaLitres","StintBalanceTyreDeltaPercent",
                "StintBalanceMessage" };
            foreach (string suffix in stintBalancePageScalars) names.Add(Prefix + suffix);
            // Summary fields for the driver comparison. The per-driver slots follow in the loop
            // below.
            string[] driverComparePageScalars = new[] {
                "DriverCompareKnown","DriverCompareMeasuredDrivers",
                "DriverCompareMinimumLaps","DriverCompareStatus" };
            foreach (string suffix in driverComparePageScalars) names.Add(Prefix + suffix);
            // Six comparison slots, numbered with two digits. Slot 3 gives names such as
            // "DalroLia.Team.Plan.DriverCompare03.FuelPerLap". The literal prefix used there
            // spells out Prefix plus "DriverCompare", with a dot before each suffix.
            for (int driverIndex = 1; driverIndex <= 6; driverIndex++) {
                // Eighteen fields per slot, so this loop adds 6 × 18 = 108 names.
                foreach (string suffix in new[] { "Name","Samples","Active",
                    "PaceKnown","PaceAdjusted","AveragePaceSeconds","PaceDeltaSeconds",
                    "ConsistencySeconds","FuelKnown","FuelPerLap","TyreKnown",
                    "TyreWearPerLap","DriverTimeKnown","DriverTimeActive",
                    "DriverTimeStatus","DrivenSeconds","Stints",
                    "DriverTimeRemainingSeconds" })
                    names.Add("DalroLia.Team.Plan.DriverCompare" + driverIndex.ToString("00") + "." + suffix);
            }
            // End-of-race report scalars: counts, positions, pace, fuel, tyre, pit delta, traffic
            // and summary text.
            foreach (string suffix in new[] { "RaceReportReady","RaceReportDataKnown",
                "RaceReportCleanLaps","RaceReportPitStops","RaceReportPlannedStops",
                "RaceReportStopDifference","RaceReportPositionKnown",
                "RaceReportPosition","RaceReportClassPositionKnown",
                "RaceReportClassPosition","RaceReportPaceKnown",
                "RaceReportAverageLapSeconds","RaceReportBestLapSeconds",
                "RaceReportConsistencySeconds","RaceReportFuelKnown",
                "RaceReportAverageFuelPerLap","RaceReportTyreKnown",
                "RaceReportAverageTyreWearPerLap","RaceReportPitDeltaKnown",
                "RaceReportPitComparedStops","RaceReportTotalPitDeltaSeconds",
                "RaceReportTrafficKnown","RaceReportTrafficLaps",
                "RaceReportClearLaps","RaceReportEstimatedTrafficLossSeconds",
                "RaceReportScheduleDeltaKnown","RaceReportScheduleDeltaSeconds",
                "RaceReportSummary","RaceReportPitSummary",
                "RaceReportPerformanceSummary","RaceReportTrafficSummary" })
                names.Add(Prefix + suffix);
            // Strategy history scalars, drawn from earlier data, including how old it is in days
            // and whether it seeded the fuel figure.
            foreach (string suffix in new[] { "StrategyHistoryKnown","StrategyHistorySamples",
                "StrategyHistoryConfidence","StrategyHistoryAgeDays",
                "StrategyHistoryTypicalStops","StrategyHistoryFuelKnown",
                "StrategyHistoryFuelPerLap","StrategyHistoryPaceKnown",
                "StrategyHistoryAverageLapSeconds","StrategyHistoryConsistencySeconds",
                "StrategyHistoryTyreKnown","StrategyHistoryTyreWearPerLap",
                "StrategyHistoryPitDeltaKnown","StrategyHistoryPitDeltaSeconds",
                "StrategyHistoryTrafficKnown","StrategyHistoryTrafficLossSeconds",
                "StrategyHistoryFuelSeeded","StrategyHistoryMessage" })
                names.Add(Prefix + suffix);
            // Header for the strategy alternatives. The three lettered options follow.
            foreach (string suffix in new[] {
                "StrategyAlternativesKnown","StrategyAlternativeCount","StrategyAlternativesText" })
                names.Add(Prefix + suffix);
            // Options A, B and C each get ten fields, joined straight to the letter with no dot.
            // For example, "StrategyOptionBFinishSeconds".
            foreach (string letter in new[] { "A","B","C" }) {
                foreach (string suffix in new[] {
                    "Known","Code","Service","FinishSeconds","DeltaSeconds",
                    "UncertaintySeconds","Stops","Risk","ConfidencePercent","Text" })
                    names.Add(Prefix + "StrategyOption" + letter + suffix);
            }
            // Race flow scan summary fields. The best option is given both as a code and as a
            // letter.
            foreach (string suffix in new[] {
                "RaceFlowScanKnown","RaceFlowScanRuns","RaceFlowScanBestCode",
                "RaceFlowScanBestLetter","RaceFlowScanBestWinPercent",
                "RaceFlowScanAdvantagePercent","RaceFlowScanStrength",
                "RaceFlowScanMessage","RaceFlowScanCaveat" }) {
                names.Add(Prefix + suffix);
            }
            // One win percentage per lettered option, matching the A to C options above.
            foreach (string letter in new[] { "A","B","C" })
                names.Add(Prefix + "RaceFlowScanOption" + letter + "WinPercent");
            // Sixteen driver time slots with seven fields each, using a dot separator, for example
            // "DriverTime07.Compliant". That adds 112 names.
            for(int d=1;d<=16;d++) {
                foreach(string suffix in new[]{"Name","DrivenSeconds","PlannedRemainingSeconds",
                    "ProjectedSeconds","Stints","Active","Compliant"})
                    names.Add(Prefix+"DriverTime"+d.ToString("00")+"."+suffix);
            }
            // DriverCount tells a reader how many of the sixteen Driver00Name slots below are in
            // use.
            names.Add(Prefix+"DriverCount");
            // Flat roster name slots with no dot, for example "Driver01Name" to "Driver16Name".
            for(int d=1;d<=16;d++) names.Add(Prefix+"Driver"+d.ToString("00")+"Name");
            foreach(string suffix in new[]{"MenuOpen","MenuTitle","MenuRow","MenuType"})
                names.Add(Prefix+suffix);
            // Sixteen menu options, each with a label and a visibility flag. That makes 32 names,
            // two-digit numbered.
            for(int i=1;i<=16;i++) {
                names.Add(Prefix+"MenuOption"+i.ToString("00")+"Label");
                names.Add(Prefix+"MenuOption"+i.ToString("00")+"Visible");
            }
            // One block of seventeen fields per table row, for RowsPerPage rows. The row count
            // comes from that constant, so changing it changes the length of the list.
            for(int row=1;row<=RowsPerPage;row++)
                foreach(string suffix in new[]{"Number","Driver","Start","End","Minutes",
                    "PitSeconds","PitMode","PitSourceSamples","Tyres",
                    "Note","FuelTargetLitres","FuelTargetMode","FuelTargetDisplay",
                    "EnergyTargetPercent","EnergyTargetMode","EnergyTargetDisplay",
                    "ServiceTargetEditable"})
                    names.Add(Prefix+"Row"+row.ToString("00")+"."+suffix);
            return names;
        }

        /// <summary>
        /// Accepts only a Dictionary&lt;string,object&gt;. Anything else, null included, throws
        /// FormatException.
        /// </summary>
        private static Dictionary<string,object> Obj(object value)
        {
            var d=value as Dictionary<string,object>;
            if(d==null) throw new FormatException();
            return d;
        }
        /// <summary>
        /// A missing key throws FormatException. A key that is present with a null value is
        /// returned as null, so the next check must reject it.
        /// </summary>
        private static object Get(Dictionary<string,object> d,string key)
        {
            object value;
            if(!d.TryGetValue(key,out value)) throw new FormatException();
            return value;
        }
        /// <summary>
        /// Rejects null, non-string values, strings longer than max, and strings that are empty or
        /// only whitespace. A valid string is returned untrimmed, so padding around real text is
        /// kept.
        /// </summary>
        private static string Text(object value,int max)
        {
            var s=value as string;
            if(s==null||s.Length>max||s.Trim().Length==0) throw new FormatException();
            return s;
        }
        /// <summary>
        /// Checks that a parsed value is a number and that it lies within min and max, both
        /// inclusive.
        /// </summary>
        private static double Number(object value,double min,double max)
        {
            // Only these four boxed types pass. A float, short or numeric string fails here even
            // when its value would fit.
            if(!(value is int||value is long||value is double||value is decimal))
                throw new FormatException();
            // Converting a decimal or long to double can lose precision, and the range check then
            // uses that converted value.
            double n=Convert.ToDouble(value,CultureInfo.InvariantCulture);
            // NaN and infinity are rejected as well as values outside the range, so callers only
            // ever get finite numbers.
            if(double.IsNaN(n)||double.IsInfinity(n)||n<min||n>max)
                throw new FormatException();
            return n;
        }
        /// <summary>
        /// Formats a duration as hours, minutes and seconds.
        /// </summary>
        private static string Clock(double seconds)
        {
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            // For example, 3725.4 rounds to 3725, which is 1 hour, 2 minutes and 5 seconds, giving
            // "01:02:05".
            long s=(long)Math.Round(seconds);
            // Hours are not limited to 24 or 99, so 360000 seconds prints "100:00:00".
            return (s/3600).ToString("00")+":"+(s/60%60).ToString("00")+":"+(s%60).ToString("00");
        }
        /// <summary>
        /// Formats a lap time as minutes and seconds with one decimal. For example, 95.34 gives 1
        /// minute and 35.34 seconds, printed "1:35.3".
        /// </summary>
        private static string LapClock(double seconds)
        {
            // Non-finite, zero or negative times give the placeholder "--:--.-", so missing laps
            // still show a string of fixed shape.
            if(!Finite(seconds)||seconds<=0.0) return "--:--.-";
            // Floor keeps the whole minutes, and the remainder in seconds is shown with two
            // digits, so 65.0 prints "1:05.0".
            int minutes=(int)Math.Floor(seconds/60.0);
            return minutes.ToString(CultureInfo.InvariantCulture)+":"+
                (seconds-(minutes*60)).ToString("00.0",CultureInfo.InvariantCulture);
        }
        private static bool Finite(double value)
        {
            return !double.IsNaN(value)&&!double.IsInfinity(value);
        }
        /// <summary>
        /// Builds a label for a usage multiplier, such as fuel use or tyre wear.
        /// </summary>
        private static string UsageLabel(bool known,double value)
        {
            // The unknown label is used when the known flag is false or the value is NaN or
            // infinity.
            if(!known||!Finite(value)) return "ONBEKEND";
            // Values at or below 0.001, negatives included, count as the feature being off.
            if(value<=0.001) return "UIT";
            // Up to two decimals are shown, then X. So 1.5 gives "1.5X", 2.0 gives "2X" and 1.234
            // gives "1.23X".
            return value.ToString("0.##",CultureInfo.InvariantCulture)+"X";
        }
        /// <summary>
        /// Returns the fuel per lap of the first suitable comparison driver, or NaN when there is
        /// none. Callers should test the result with Finite before using it.
        /// </summary>
        private static double StableFuelPerLap(NativePlanAutomaticData data)
        {
            // Stale telemetry counts as no data, so the fuel rate disappears when telemetry is not
            // fresh.
            if(data==null||!data.TelemetryFresh||data.DriverComparison==null||
                    data.DriverComparison.Drivers==null) return double.NaN;
            // A null actual driver becomes an empty string, and then only active drivers can
            // match.
            string actual=(data.ActualDriver??"").Trim();
            foreach(var driver in data.DriverComparison.Drivers) {
                // Drivers without a known, finite, positive fuel rate are skipped.
                if(driver==null||!driver.FuelKnown||!Finite(driver.FuelPerLap)||driver.FuelPerLap<=0.0)
                    continue;
                // A driver qualifies if marked active, or if their trimmed name equals the actual
                // driver's name, ignoring case. With no actual driver set, only the active flag
                // counts.
                if(!driver.Active&&(actual.Length==0||!string.Equals(
                        (driver.Name??"").Trim(),actual,StringComparison.OrdinalIgnoreCase)))
                    continue;
                // The first driver that qualifies in list order wins, even if a later entry also
                // matches.
                return driver.FuelPerLap;
            }
            return double.NaN;
        }
        /// <summary>
        /// Looks up a full prefixed name in the values dictionary.
        /// </summary>
        public object Value(string name)
        {
            object value;
            // A missing name returns null, the same as a stored null, so callers cannot tell the
            // two apart.
            return values.TryGetValue(name,out value)?value:null;
        }

        /// <summary>
        /// Matches a typed name to the roster, ignoring case and outer spaces, and returns the
        /// roster's own spelling. For example, " driver b " matches "Driver B" and returns "Driver
        /// B".
        /// </summary>
        public string ResolveRosterDriver(string candidate)
        {
            // Null, empty or whitespace-only input returns null right away.
            string clean=(candidate??"").Trim();
            if(clean.Length==0) return null;
            // The first roster entry that matches wins, so if two entries differ only in case, the
            // earlier one is returned.
            foreach(string roster in rosterNames)
                if(string.Equals(roster,clean,StringComparison.OrdinalIgnoreCase)) return roster;
            return null;
        }

        /// <summary>
        /// Returns a new list built from rosterNames, so changes to the returned list do not reach
        /// the roster.
        /// </summary>
        public IList<string> RosterDrivers()
        {
            return new List<string>(rosterNames);
        }
    }
}
