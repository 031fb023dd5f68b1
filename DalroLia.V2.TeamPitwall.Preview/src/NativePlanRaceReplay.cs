/*
 * Runs an offline regression suite against NativePlanView and reports the results. Each plain
 * scenario gets a freshly loaded view and a fresh default telemetry set from BaseData. The
 * scenario changes some inputs, pushes them through ApplyAutomaticData, and reads published values
 * back by name to check for expected advice. Stateful scenarios start from an unloaded view and
 * call ReplayStep repeatedly, reloading the plan at chosen race-clock points and recording one
 * trace entry per step. RunBuiltInScenarios gathers every result into one report, which the Json
 * and Text entry points serialize or format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// All state lives in locals created per scenario, so scenarios cannot leak settings into each
    /// other through this class; only the view they are given carries state between steps.
    /// </summary>
    public static class NativePlanRaceReplay
    {
        /// <summary>
        /// Must match the eventId and teamId inside all three plan packets, because every Load call
        /// passes these two constants alongside the packet.
        /// </summary>
        const string EventId = "DalroLia-Replay";
        const string TeamId = "Offline-Test";
        /// <summary>
        /// Two-driver plan of four 60-minute stints with 52-second stops after the first three, so
        /// its planned length is 4 × 3600 + 3 × 52 = 14556 seconds. That total is TeamPlanSeconds.
        /// </summary>
        const string PlanPacket = "{\"type\":\"PLAN_STATE\",\"version\":3,\"eventId\":\"DalroLia-Replay\",\"teamId\":\"Offline-Test\",\"revision\":1,\"plan\":{\"version\":1,\"minimumMinutes\":30,\"event\":\"Offline Race\",\"team\":\"DalroLia Replay\",\"drivers\":[{\"id\":\"a\",\"name\":\"Rijder A\"},{\"id\":\"b\",\"name\":\"Rijder B\"}],\"stints\":[{\"driver\":\"a\",\"minutes\":60,\"pitSeconds\":52,\"tyres\":\"all\",\"note\":\"\"},{\"driver\":\"b\",\"minutes\":60,\"pitSeconds\":52,\"tyres\":\"all\",\"note\":\"\"},{\"driver\":\"a\",\"minutes\":60,\"pitSeconds\":52,\"tyres\":\"all\",\"note\":\"\"},{\"driver\":\"b\",\"minutes\":60,\"pitSeconds\":0,\"tyres\":\"none\",\"note\":\"\"}]}}";
        /// <summary>
        /// Single-driver plan of 40 + 35 minutes with one 45-second stop: 2400 + 2100 + 45 = 4545
        /// seconds, the value of SoloPlanSeconds. The revision is 2, distinguishing it from the
        /// team packet.
        /// </summary>
        const string SoloPlanPacket = "{\"type\":\"PLAN_STATE\",\"version\":3,\"eventId\":\"DalroLia-Replay\",\"teamId\":\"Offline-Test\",\"revision\":2,\"plan\":{\"version\":1,\"minimumMinutes\":0,\"event\":\"Solo 75 minuten\",\"team\":\"DalroLia Replay\",\"drivers\":[{\"id\":\"solo\",\"name\":\"Solo Rijder\"}],\"stints\":[{\"driver\":\"solo\",\"minutes\":40,\"pitSeconds\":45,\"tyres\":\"all\",\"note\":\"\"},{\"driver\":\"solo\",\"minutes\":35,\"pitSeconds\":0,\"tyres\":\"none\",\"note\":\"\"}]}}";
        /// <summary>
        /// One 45-minute stint with no stop, so the planned length is exactly 2700 seconds and no
        /// pit phase exists in the plan.
        /// </summary>
        const string SprintPlanPacket = "{\"type\":\"PLAN_STATE\",\"version\":3,\"eventId\":\"DalroLia-Replay\",\"teamId\":\"Offline-Test\",\"revision\":3,\"plan\":{\"version\":1,\"minimumMinutes\":0,\"event\":\"Solo 45 minuten\",\"team\":\"DalroLia Replay\",\"drivers\":[{\"id\":\"solo\",\"name\":\"Solo Rijder\"}],\"stints\":[{\"driver\":\"solo\",\"minutes\":45,\"pitSeconds\":0,\"tyres\":\"none\",\"note\":\"\"}]}}";
        /// <summary>
        /// Each value is the sum of stint minutes and pit seconds in its packet. ReplayStep derives
        /// the remaining race time from them, so changing a packet without updating its total
        /// shifts every expected phase.
        /// </summary>
        const double TeamPlanSeconds = 14556;
        const double SoloPlanSeconds = 4545;
        const double SprintPlanSeconds = 2700;

        /// <summary>
        /// Runs the single-shot scenarios in a fixed order, then the stateful ones, and builds the
        /// summary counts. A scenario that throws is still recorded, as failed, so one broken check
        /// never stops the rest.
        /// </summary>
        public static NativePlanReplayReport RunBuiltInScenarios()
        {
            var results = new List<NativePlanReplayResult>();
            // Each Run call receives a freshly loaded view and a new BaseData object. The delegate
            // only sets the fields that differ from the defaults and returns true when every
            // published value matches.
            Run(results, "Droge basisrace", "strategiedata gereed; alleen slijtagevergelijking bij bevestigd droog", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Zero forecast peak and zero observed rain and wetness give a confirmed dry
                // track. The check expects a compound comparison, not a weather compound
                // recommendation, which must stay ONBEKEND.
                SetWeather(data, 0, 0, 0, 0);
                // Replaces whatever compound list the default data carries with a single HARD
                // entry, so HARD is the only candidate the compound strategy can return.
                data.LmuTyreCompounds = new NativePlanTyreCompoundWear[] { new NativePlanTyreCompoundWear { Compound = "HARD", WearPerLapPercent = 0.5 } };
                view.ApplyAutomaticData(data);
                string hard = Text(view, "CompoundStrategyRecommended");
                return Bool(view, "StrategyInputsReady") && Text(view, "WeatherRecommendedCompound") == "ONBEKEND" && hard == "HARD" && Text(view, "WeatherStrategyStatus").Contains("BAAN DROOG");
            });
            Run(results, "Regenovergang", "hoge kans zichtbaar zonder verzonnen regenbandadvies", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Only the forecast peak is raised to 85 percent while observed rain stays zero.
                // The view must report that wet weather is expected without choosing a compound or
                // marking the compound strategy known.
                SetWeather(data, 85, 0, 0, 0);
                view.ApplyAutomaticData(data);
                return Bool(view, "WeatherWetExpected") && Text(view, "WeatherRecommendedCompound") == "ONBEKEND" && !Bool(view, "CompoundStrategyKnown") && Text(view, "WeatherStrategyStatus").Contains("BAAN DROOG");
            });
            Run(results, "Schadeherstel", "actuele herstelduur tonen zonder pace als bewezen schadeverlies te behandelen", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // 18 percent damage with an 18-second repair estimate, and an average lap of 126
                // against the default 122. The pace loss alone must not be treated as proven
                // damage cost, so the break-even stays unknown and the text must contain both
                // HERSTEL 18 S and WINST ONBEWEZEN.
                data.DamagePercent = 18;
                data.LmuEstimateKnown = true;
                data.LmuEstimateDamageSeconds = 18;
                data.LiveTrend.AverageLapSeconds = 126;
                view.ApplyAutomaticData(data);
                return !Bool(view, "DamageBreakEvenKnown") && !Bool(view, "DamageRepairWorthwhile") && Text(view, "DamageRepairRecommendation").Contains("HERSTEL 18 S") && Text(view, "DamageRepairRecommendation").Contains("WINST ONBEWEZEN");
            });
            Run(results, "Coureurswissel", "snelste geldige coureur aanbevelen", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // No inputs change. The expected driver comes from BaseData's driver comparison,
                // where Rijder B has the smaller pace delta (0.2 against 0.8) and the faster
                // average lap (121.4 against 122).
                view.ApplyAutomaticData(data);
                return Bool(view, "DriverStrategyKnown") && Text(view, "DriverStrategyRecommendedDriver") == "Rijder B";
            });
            Run(results, "Pitgolf tegenstanders", "zelfde klasse en pitgolf in strategie meenemen", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // A known, class-filtered opponent snapshot whose pit wave involves 3 cars. The
                // check passes when the view republishes at least that many cars.
                data.OpponentStrategy = new NativePlanOpponentStrategySnapshot { Known = true, SameClassFiltered = true, Teams = 4, Stops = 8, ExpectedPitWaveLap = 14, ExpectedPitWaveCars = 3, MedianStopSeconds = 48, MedianStintLaps = 13, Confidence = "HOOG", Summary = "4 TEAMS // PITGOLF R14" };
                view.ApplyAutomaticData(data);
                return Bool(view, "OpponentStrategyKnown") && Number(view, "OpponentPitWaveCars") >= 3;
            });
            Run(results, "Geen vroeg pittraffic-advies", "verkeer ver voor de geplande stop leidt niet tot BOX NU", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // The six-car traffic fixture is applied with the default 13800 seconds left,
                // which is 600 seconds into a 3600-second first stint. This is far from the
                // planned stop, so pit traffic must stay unknown and the recommendation must stay
                // INMETEN.
                data.Traffic = TrafficFixture();
                view.ApplyAutomaticData(data);
                return !Bool(view, "PitTrafficKnown") && Text(view, "PitTrafficRecommendation") == "INMETEN";
            });
            Run(results, "Fuel besparen", "hoger werkelijk verbruik activeert herberekening", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // 3.65 litres per lap against the 3.35 default trend average is a higher burn, and
                // the check expects the recalculation trigger to name FUEL.
                data.LiveTrend.AverageFuelUsedLitres = 3.65;
                view.ApplyAutomaticData(data);
                return Text(view, "LiveRecalculationTrigger") == "FUEL";
            });
            Run(results, "Safety-car randgeval", "advies blijft voorwaardelijk", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // With a safety car active, the live recalculation must be both conditional and
                // triggered by SAFETY CAR.
                data.SafetyCarActive = true;
                view.ApplyAutomaticData(data);
                return Bool(view, "LiveRecalculationConditional") && Text(view, "LiveRecalculationTrigger") == "SAFETY CAR";
            });
            Run(results, "Telemetrieverlies", "geen verzonnen strategie bij ontbrekende data", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Only the freshness flag is cleared. All other telemetry stays populated, so the
                // check proves that staleness by itself blocks the strategy inputs.
                data.TelemetryFresh = false;
                view.ApplyAutomaticData(data);
                return !Bool(view, "StrategyInputsReady") && Text(view, "AutoDataStatus") == "GEEN DATA";
            });
            Run(results, "Racefinish en debrief", "advieskeuzes en klassewinst worden vastgelegd", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Start class position 7 and final class position 4 give the expected position
                // gain of 7 − 4 = 3. The summary must also report the 2 accepted pieces of advice.
                data.RaceFinished = true;
                data.RaceTimeLeftSeconds = 0;
                data.AdviceAcceptedThisRace = 2;
                data.AdviceRejectedThisRace = 1;
                data.AdviceStartClassPosition = 7;
                data.RaceReport = new NativePlanRaceReportSnapshot { Ready = true, DataKnown = true, CleanLaps = 40, PitStops = 3, PlannedStops = 3, ClassPositionKnown = true, ClassPosition = 4 };
                view.ApplyAutomaticData(data);
                return Text(view, "RaceReportAdviceSummary").IndexOf("2 ADVIES OVERGENOMEN", StringComparison.Ordinal) >= 0 && Number(view, "RaceReportAdvicePositionGain") == 3;
            });
            Run(results, "Practice blijft informatief", "practice rekent wel data maar toont geen raceherplan", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // The session type text and the race flag are both changed. The view must still
                // publish the session type but offer no replan outside a race.
                data.SessionType = "Practice";
                data.RaceSession = false;
                view.ApplyAutomaticData(data);
                return Text(view, "AutoSessionType") == "Practice" && !Bool(view, "ReplanAvailable");
            });
            Run(results, "Kwalificatie blijft informatief", "kwalificatie start geen racestrategie", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.SessionType = "Qualifying";
                data.RaceSession = false;
                view.ApplyAutomaticData(data);
                return Text(view, "AutoSessionType") == "Qualifying" && !Bool(view, "ReplanAvailable");
            });
            Run(results, "Race op ronden", "resterende ronden komen rechtstreeks uit het racedistancesignaal", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // NaN duration and time left remove the time-based format. The expected 40
                // remaining laps equals 60 − 21 + 1, so the current lap counts as one still to
                // run.
                data.TotalLaps = 60;
                data.CurrentLap = 21;
                data.RaceDurationSeconds = double.NaN;
                data.RaceTimeLeftSeconds = double.NaN;
                view.ApplyAutomaticData(data);
                return Text(view, "AutoRaceFormat") == "LAPS" && Number(view, "AutoRemainingLaps") == 40;
            });
            Run(results, "Race op tijd", "vier-uursrace houdt TIME als leidend formaat", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Unchanged BaseData has a 14400-second duration and 13800 seconds left. That is
                // enough for the view to choose TIME as the format and mark both clock values
                // known.
                view.ApplyAutomaticData(data);
                return Text(view, "AutoRaceFormat") == "TIME" && Bool(view, "AutoRaceClockKnown") && Bool(view, "AutoRaceDurationKnown");
            });
            Run(results, "Dubbel fuelverbruik", "LMU 2x fuel blijft zichtbaar en begrensd", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // The multiplier needs its Known flag set. The status text must include 2X, and
                // the numeric value must come back as exactly 2.
                data.FuelUsageMultiplierKnown = true;
                data.FuelUsageMultiplier = 2;
                view.ApplyAutomaticData(data);
                return Number(view, "AutoFuelUsageMultiplier") == 2 && Text(view, "AutoUsageMultiplierStatus").IndexOf("2X", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Dubbele bandenslijtage", "LMU 2x tyre wear blijft zichtbaar en begrensd", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.TyreWearMultiplierKnown = true;
                data.TyreWearMultiplier = 2;
                view.ApplyAutomaticData(data);
                return Number(view, "AutoTyreWearMultiplier") == 2 && Text(view, "AutoUsageMultiplierStatus").IndexOf("BANDEN 2X", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Fuelverbruik uit", "uitgeschakeld fuelverbruik wordt niet als onbekend behandeld", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // A known multiplier of zero must produce the explicit FUEL UIT status rather than
                // an unknown state. The tyre-wear case below checks the same rule with BANDEN UIT.
                data.FuelUsageMultiplierKnown = true;
                data.FuelUsageMultiplier = 0;
                view.ApplyAutomaticData(data);
                return Text(view, "AutoUsageMultiplierStatus").IndexOf("FUEL UIT", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Bandenslijtage uit", "uitgeschakelde slijtage plant geen verplichte banden", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.TyreWearMultiplierKnown = true;
                data.TyreWearMultiplier = 0;
                view.ApplyAutomaticData(data);
                return Text(view, "AutoUsageMultiplierStatus").IndexOf("BANDEN UIT", StringComparison.Ordinal) >= 0;
            });
            Run(results, "LMU startwaarden", "Fuel VE en tyre seeds blijven afzonderlijk beschikbaar", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Fuel, energy and tyre-wear starting values are each set with their own Known
                // flag. The view must republish all three unchanged, so no one seed overwrites
                // another.
                data.ExpectedFuelPerLapKnown = true;
                data.ExpectedFuelPerLapLitres = 3.4;
                data.ExpectedVirtualEnergyPerLapKnown = true;
                data.ExpectedVirtualEnergyPerLapPercent = 3.1;
                data.ExpectedTyreWearPerLapKnown = true;
                data.ExpectedTyreWearPerLapPercent = 0.75;
                view.ApplyAutomaticData(data);
                return Bool(view, "AutoPlanningSeedKnown") && Number(view, "AutoExpectedFuelPerLap") == 3.4 && Number(view, "AutoExpectedEnergyPerLap") == 3.1 && Number(view, "AutoExpectedTyreWearPerLap") == 0.75;
            });
            Run(results, "Geen bandenwissel", "LMU-keuze nul banden blijft expliciet zichtbaar", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Zero changed tyres is a real selection, not missing data. The count must read 0
                // and the status must state GEEN BANDENWISSEL.
                data.LmuCurrentTyreSelectionKnown = true;
                data.LmuCurrentChangedTyres = 0;
                data.LmuCurrentTyreCompound = "MEDIUM";
                view.ApplyAutomaticData(data);
                return Number(view, "LiveTyreChangedCount") == 0 && Text(view, "LiveTyreSelectionStatus").IndexOf("GEEN BANDENWISSEL", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Twee banden", "LMU-keuze twee banden blijft los van fuel en driver", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.LmuCurrentTyreSelectionKnown = true;
                data.LmuCurrentChangedTyres = 2;
                data.LmuCurrentTyreCompound = "MEDIUM";
                view.ApplyAutomaticData(data);
                return Number(view, "LiveTyreChangedCount") == 2 && Text(view, "LiveTyreSelectionStatus").IndexOf("2 BANDEN", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Vier regenbanden", "vier geselecteerde regenbanden blijven pitkeuze, geen gemonteerde band", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Four WET tyres are selected while the weather reads as raining. The selection
                // must appear as the live compound only; the weather status must not call it the
                // current tyre, and the weather recommendation stays ONBEKEND.
                data.LmuCurrentTyreSelectionKnown = true;
                data.LmuCurrentChangedTyres = 4;
                data.LmuCurrentTyreCompound = "WET";
                SetWeather(data, 90, 5, 0.1, 0.3);
                view.ApplyAutomaticData(data);
                return Number(view, "LiveTyreChangedCount") == 4 && Text(view, "LiveTyreCompound") == "WET" && Text(view, "WeatherRecommendedCompound") == "ONBEKEND" && !Text(view, "WeatherStrategyStatus").Contains("HUIDIGE BAND");
            });
            Run(results, "Schade-only service", "schadereparatie blijft apart van normale service", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Total 20 = normal 0 + damage 20 + penalty 0. The status must show only the
                // damage part, with no STRAF text.
                data.LmuEstimateKnown = true;
                data.LmuEstimateTotalSeconds = 20;
                data.LmuEstimateNormalSeconds = 0;
                data.LmuEstimateDamageSeconds = 20;
                data.LmuEstimatePenaltySeconds = 0;
                view.ApplyAutomaticData(data);
                return Bool(view, "AutomaticPitEstimateKnown") && Text(view, "AutomaticPitStatus").IndexOf("SCHADE 20 S", StringComparison.Ordinal) >= 0 && Text(view, "AutomaticPitStatus").IndexOf("STRAF", StringComparison.Ordinal) < 0;
            });
            Run(results, "Straf-only service", "straftijd blijft apart van schade en normale service", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Total 10 = penalty 10 with zero normal and damage time, so the status must
                // contain STRAF 10 S and no SCHADE text.
                data.LmuEstimateKnown = true;
                data.LmuEstimateTotalSeconds = 10;
                data.LmuEstimateNormalSeconds = 0;
                data.LmuEstimateDamageSeconds = 0;
                data.LmuEstimatePenaltySeconds = 10;
                view.ApplyAutomaticData(data);
                return Text(view, "AutomaticPitStatus").IndexOf("STRAF 10 S", StringComparison.Ordinal) >= 0 && Text(view, "AutomaticPitStatus").IndexOf("SCHADE", StringComparison.Ordinal) < 0;
            });
            Run(results, "Gecombineerde service", "normale service schade en straf blijven drie componenten", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // 55 = 35 + 12 + 8, so all three parts must appear with their own seconds in one
                // status string.
                data.LmuEstimateKnown = true;
                data.LmuEstimateTotalSeconds = 55;
                data.LmuEstimateNormalSeconds = 35;
                data.LmuEstimateDamageSeconds = 12;
                data.LmuEstimatePenaltySeconds = 8;
                view.ApplyAutomaticData(data);
                string status = Text(view, "AutomaticPitStatus");
                return status.IndexOf("SERVICE 35 S", StringComparison.Ordinal) >= 0 && status.IndexOf("SCHADE 12 S", StringComparison.Ordinal) >= 0 && status.IndexOf("STRAF 8 S", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Dynamische stoptijd", "actuele Fuel VE banden en swap leveren één stopraming", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Relies on BaseData's service rules and pit model only. The stop estimate must be
                // positive with a non-negative uncertainty.
                view.ApplyAutomaticData(data);
                return Bool(view, "DynamicStopKnown") && Number(view, "DynamicStopPlanSeconds") > 0 && Number(view, "DynamicStopUncertaintySeconds") >= 0;
            });
            Run(results, "Banden overslaan", "stopmodel berekent expliciet het verschil zonder banden", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Dropping tyres must never make the stop longer. The no-tyres time may not exceed
                // the planned stop time, and its delta must be zero or negative. The driver-swap
                // case below follows the same rule.
                view.ApplyAutomaticData(data);
                return Bool(view, "DynamicStopKnown") && Number(view, "DynamicStopNoTyresSeconds") <= Number(view, "DynamicStopPlanSeconds") && Number(view, "DynamicStopNoTyresDeltaSeconds") <= 0;
            });
            Run(results, "Coureurswissel overslaan", "stopmodel berekent expliciet het verschil zonder swap", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                view.ApplyAutomaticData(data);
                return Bool(view, "DynamicStopKnown") && Number(view, "DynamicStopNoSwapSeconds") <= Number(view, "DynamicStopPlanSeconds") && Number(view, "DynamicStopNoSwapDeltaSeconds") <= 0;
            });
            Run(results, "Bandenvoorraad", "geplande sets worden van de LMU-voorraad afgetrokken", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // BaseData reports 6 new tyres available. The remaining count may be at most that
                // number once planned sets are subtracted.
                view.ApplyAutomaticData(data);
                return Bool(view, "TyreStockKnown") && Number(view, "TyresAvailable") == 6 && Number(view, "TyresPlanned") >= 0 && Number(view, "TyresRemaining") <= 6;
            });
            Run(results, "Pitgeheugen", "gemeten pitstraatdata blijft als lokale bron herkenbaar", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Local pit-lane memory values must be republished as given, separate from the LMU
                // service memory in the next scenario.
                data.PitMemorySamples = 4;
                data.PitMemoryMedianSeconds = 51;
                data.PitMemoryFastestSeconds = 49;
                data.PitMemoryMedianFuelAddedLitres = 72;
                data.PitMemoryConfidence = "HOOG";
                view.ApplyAutomaticData(data);
                return Bool(view, "PitMemoryKnown") && Number(view, "PitMemorySamples") == 4 && Number(view, "PitMemoryMedianSeconds") == 51;
            });
            Run(results, "LMU servicegeheugen", "officiele stoptijden blijven los van lokale pitstraatdata", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.LmuServiceSamples = 5;
                data.LmuServiceMedianSeconds = 52;
                data.LmuServiceLatestSeconds = 37;
                data.LmuServiceConfidence = "HOOG";
                view.ApplyAutomaticData(data);
                return Bool(view, "LmuServiceKnown") && Number(view, "LmuServiceSamples") == 5 && Number(view, "LmuServiceLatestSeconds") == 37;
            });
            Run(results, "Schadegeheugen", "gemeten reparatietijd vervuilt gewone service niet", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Repair-time memory is checked on its own fields so it stays apart from ordinary
                // service timing.
                data.DamageRepairSamples = 3;
                data.DamageRepairMedianSeconds = 18;
                data.DamageRepairConfidence = "MIDDEL";
                view.ApplyAutomaticData(data);
                return Bool(view, "DamageRepairKnown") && Number(view, "DamageRepairSamples") == 3 && Number(view, "DamageRepairMedianSeconds") == 18;
            });
            Run(results, "Geel randgeval", "geel verandert niet op zichzelf het verbruik, herplan of strategisch vertrouwen", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // The first apply records the trigger, replan reason and confidence without a
                // yellow flag. The same data object is then applied again with only YellowFlag
                // set, so any difference in those three values can come only from the flag.
                view.ApplyAutomaticData(data);
                string baseTrigger = Text(view, "LiveRecalculationTrigger"); string baseReason = Text(view, "ReplanReason"); double baseConfidence = Number(view, "StrategyConfidencePercent");
                data.YellowFlag = true;
                view.ApplyAutomaticData(data);
                return Bool(view, "AutoYellowFlag") && !Bool(view, "LiveRecalculationConditional") && Text(view, "LiveRecalculationTrigger") == baseTrigger && Text(view, "ReplanReason") == baseReason && Number(view, "StrategyConfidencePercent") == baseConfidence;
            });
            Run(results, "In pitlane", "tijdens service wordt geen nieuw plan opgedrongen", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.InPitLane = true;
                view.ApplyAutomaticData(data);
                return Bool(view, "AutoInPitLane") && !Bool(view, "ReplanAvailable");
            });
            Run(results, "Tegenstanders bandenmix", "nul twee vier banden en swaps blijven apart geteld", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.OpponentStrategy = new NativePlanOpponentStrategySnapshot { Known = true, SameClassFiltered = true, Teams = 6, Stops = 12, TyreKnownStops = 10, NoTyreStops = 3, TwoTyreStops = 2, FourTyreStops = 5, DriverSwapStops = 4, ExpectedPitWaveLap = 15, ExpectedPitWaveCars = 4, Confidence = "HOOG", Summary = "6 TEAMS" };
                view.ApplyAutomaticData(data);
                return Bool(view, "OpponentStrategySameClass") && Number(view, "OpponentNoTyreStops") == 3 && Number(view, "OpponentTwoTyreStops") == 2 && Number(view, "OpponentFourTyreStops") == 5 && Number(view, "OpponentDriverSwapStops") == 4;
            });
            Run(results, "Verouderde tegenstanderdata", "onbewezen pitgolf blijft onbekend", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // A default-constructed snapshot is not known, so the view must report GEEN
                // BETROUWBARE instead of a pit wave.
                data.OpponentStrategy = new NativePlanOpponentStrategySnapshot();
                view.ApplyAutomaticData(data);
                return !Bool(view, "OpponentStrategyKnown") && Text(view, "OpponentStrategyRecommendation").IndexOf("GEEN BETROUWBARE", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Telemetrie weg met oude pitgolf", "een bewaarde pitgolf wordt niet als actuele strategie gebruikt", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.OpponentStrategy = new NativePlanOpponentStrategySnapshot { Known = true, SameClassFiltered = true, Teams = 4, Stops = 8, ExpectedPitWaveLap = 13, ExpectedPitWaveCars = 3, Confidence = "HOOG" };
                // Returns false at once if the fresh snapshot is not accepted. Otherwise the later
                // unknown result would pass without proving that stale telemetry is what discards
                // the stored pit wave.
                view.ApplyAutomaticData(data); if (!Bool(view, "OpponentStrategyKnown")) return false; data.TelemetryFresh = false; view.ApplyAutomaticData(data);
                return !Bool(view, "OpponentStrategyKnown") && Number(view, "OpponentPitWaveCars") == 0 && Text(view, "OpponentStrategyRecommendation").IndexOf("GEEN BETROUWBARE", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Rijtijdregel", "LMU minimumtijd wordt als harde plannerbeperking gebruikt", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // The rule says 1800 seconds each, with 1200 and 900 seconds already driven. The
                // check only confirms that the requirement and its LMU source are carried through.
                data.DriverTime = new NativePlanDriverTimeSnapshot { DataKnown = true, RuleKnown = true, RequiredSeconds = 1800, RequiredSource = "LMU", ActiveName = "Rijder A", Drivers = new NativePlanDriverTimeEntry[] { new NativePlanDriverTimeEntry { Name = "Rijder A", DrivenSeconds = 1200, Stints = 1, Active = true }, new NativePlanDriverTimeEntry { Name = "Rijder B", DrivenSeconds = 900, Stints = 1 } } };
                view.ApplyAutomaticData(data);
                return Bool(view, "DriverTimeRulesKnown") && Number(view, "DriverTimeRequiredSeconds") == 1800 && Text(view, "DriverTimeRequiredSource") == "LMU";
            });
            Run(results, "Strategiehistorie", "eerdere races blijven alleen als gemeten startpunt zichtbaar", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // History supplies fuel and tyre starting rates and the fuel-seeded flag is set.
                // The message must say STARTWAARDE, marking history as a starting point only.
                data.StrategyHistory = new PitStopMemorySnapshot { StrategyHistoryKnown = true, StrategyHistorySamples = 6, StrategyHistoryTypicalStops = 3, StrategyHistoryFuelKnown = true, StrategyHistoryFuelPerLap = 3.4, StrategyHistoryTyreKnown = true, StrategyHistoryTyreWearPerLap = 0.8, StrategyHistoryAgeDays = 2, StrategyHistoryConfidence = "HOOG" };
                data.StrategyHistoryFuelSeeded = true;
                view.ApplyAutomaticData(data);
                return Bool(view, "StrategyHistoryKnown") && Number(view, "StrategyHistorySamples") == 6 && Bool(view, "StrategyHistoryFuelSeeded") && Text(view, "StrategyHistoryMessage").IndexOf("STARTWAARDE", StringComparison.Ordinal) >= 0;
            });
            Run(results, "Brake-zone coaching", "geleerde remzones blijven aan lift-and-coast gekoppeld", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Three zones with increasing progress percentages, each in its own sector. The
                // check reads back the count and the third zone's sector.
                data.BrakeZonesKnown = true; data.BrakeZoneCount = 3; data.BrakeZone1ProgressPercent = 18; data.BrakeZone1Sector = 1; data.BrakeZone2ProgressPercent = 52; data.BrakeZone2Sector = 2; data.BrakeZone3ProgressPercent = 84; data.BrakeZone3Sector = 3; data.BrakeZoneConfidence = "HOOG";
                view.ApplyAutomaticData(data);
                return Bool(view, "BrakeZonesKnown") && Number(view, "BrakeZoneCount") == 3 && Number(view, "BrakeZone3Sector") == 3;
            });
            Run(results, "Fuel besparen binnen model", "gemeten lager verbruik vergroot het bereik", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Expected 3.6 litres per lap against a measured 3.2 gives a positive saving of
                // 0.4 litres per lap, which must mark fuel saving both known and active.
                data.ExpectedFuelPerLapKnown = true;
                data.ExpectedFuelPerLapLitres = 3.6;
                data.LiveTrend.AverageFuelUsedLitres = 3.2;
                view.ApplyAutomaticData(data);
                return Bool(view, "FuelSavingKnown") && Bool(view, "FuelSavingActive") && Number(view, "FuelSavingLitresPerLap") > 0;
            });
            Run(results, "VE besparen binnen model", "gemeten lager VE-verbruik vergroot het bereik", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Uses the instantaneous VirtualEnergyPerLap rather than the live trend, expecting
                // the same 3.6 to 3.2 comparison to produce an active energy saving.
                data.ExpectedVirtualEnergyPerLapKnown = true;
                data.ExpectedVirtualEnergyPerLapPercent = 3.6;
                data.VirtualEnergyPerLap = 3.2;
                view.ApplyAutomaticData(data);
                return Bool(view, "EnergySavingKnown") && Bool(view, "EnergySavingActive") && Number(view, "EnergySavingPercentPerLap") > 0;
            });
            Run(results, "Extra bandenslijtage", "afwijkende slijtage activeert een nieuwe berekening", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // 1.3 percent wear per lap against the default trend of 0.8 must trigger BANDEN
                // and mark the tyre deviation known.
                data.LiveTrend.AverageTyreWearPercent = 1.3;
                view.ApplyAutomaticData(data);
                return Text(view, "LiveRecalculationTrigger") == "BANDEN" && Bool(view, "LiveTyreDeviationKnown");
            });
            Run(results, "Road Atlanta 2026", "nieuwe LMU track-key blijft exact in de plannercontext", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // The track key must come back exactly as given and must not block strategy
                // readiness.
                data.TrackKey = "roadatlanta-2026"; view.ApplyAutomaticData(data);
                return Text(view, "AutoTrackKey") == "roadatlanta-2026" && Bool(view, "StrategyInputsReady");
            });
            Run(results, "Long Beach 2026", "nieuwe LMU track-key blijft exact in de plannercontext", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                data.TrackKey = "longbeach-2026"; view.ApplyAutomaticData(data);
                return Text(view, "AutoTrackKey") == "longbeach-2026" && Bool(view, "StrategyInputsReady");
            });
            Run(results, "Rejoin versus nieuwe race", "korte telemetrieonderbreking bewaart S2 maar een nieuwe race reset", delegate(NativePlanView view, NativePlanAutomaticData data)
            {
                // Calls the static reset test directly with no view state. The first two calls
                // keep the same session key and lap 42 to 42 or 43 with clock values 5000 to 4995
                // or 4880, and must not reset. The last three must reset: lap 42 to 1 with 14400,
                // lap 42 to 42 with 14400, and a null first key with the second flag false.
                return !NativePlanView.ShouldResetLiveSession(true, true, "RACE|SILVERSTONE|GT3", "RACE|SILVERSTONE|GT3", 42, 42, 5000, 4995)
                    && !NativePlanView.ShouldResetLiveSession(true, true, "RACE|SILVERSTONE|GT3", "RACE|SILVERSTONE|GT3", 42, 43, 5000, 4880)
                    && NativePlanView.ShouldResetLiveSession(true, true, "RACE|SILVERSTONE|GT3", "RACE|SILVERSTONE|GT3", 42, 1, 5000, 14400)
                    && NativePlanView.ShouldResetLiveSession(true, true, "RACE|SILVERSTONE|GT3", "RACE|SILVERSTONE|GT3", 42, 42, 5000, 14400)
                    && NativePlanView.ShouldResetLiveSession(true, false, null, "RACE|SILVERSTONE|GT3", 0, 1, double.NaN, 14400);
            });
            // Appends the stateful results to the same list, so report counts cover both kinds of
            // scenario.
            RunStatefulScenarios(results);
            // A pass count equal to the list size is what sets the overall Passed flag. One
            // failure in either group makes the whole report fail.
            int passed = 0; foreach (NativePlanReplayResult result in results) if (result.Passed) passed++;
            int statefulCount = 0, statefulPassed = 0, statefulSteps = 0;
            foreach (NativePlanReplayResult result in results)
            {
                if (!result.Stateful) continue;
                // Steps adds up the trace entries of every stateful scenario, whether it passed or
                // not.
                statefulCount++; statefulSteps += result.Steps; if (result.Passed) statefulPassed++;
            }
            // The timestamp uses the round-trip "o" format with invariant culture, so the text is
            // the same on any machine locale.
            return new NativePlanReplayReport { Schema = "dalrolia-planner-replay-v3", GeneratedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), Passed = passed == results.Count, Scenarios = results.Count, PassedScenarios = passed, StatefulScenarios = statefulCount, PassedStatefulScenarios = statefulPassed, StatefulSteps = statefulSteps, Results = results };
        }
        /// <summary>
        /// JavaScriptSerializer throws when the output exceeds MaxJsonLength. The limit is raised
        /// to 200000 characters so a full report with every trace fits.
        /// </summary>
        public static string RunBuiltInScenariosJson() { return new JavaScriptSerializer { MaxJsonLength = 200000 }.Serialize(RunBuiltInScenarios()); }
        /// <summary>
        /// Runs the whole suite again on each call and turns the report into a readable block with
        /// one header and up to five lines per scenario.
        /// </summary>
        public static string RunBuiltInScenariosText()
        {
            NativePlanReplayReport report = RunBuiltInScenarios();
            List<string> lines = new List<string>();
            lines.Add("DALROLIA PLANNER OFFLINE RACE-REPLAY");
            lines.Add(report.Passed ? "UITKOMST: ALLE SCENARIO'S GESLAAGD" : "UITKOMST: CONTROLE NODIG");
            lines.Add("SCENARIO'S: " + report.PassedScenarios.ToString(CultureInfo.InvariantCulture) + "/" + report.Scenarios.ToString(CultureInfo.InvariantCulture));
            lines.Add("DOORLOPENDE RACES: " + report.PassedStatefulScenarios.ToString(CultureInfo.InvariantCulture) + "/" + report.StatefulScenarios.ToString(CultureInfo.InvariantCulture) + " // " + report.StatefulSteps.ToString(CultureInfo.InvariantCulture) + " STAPPEN");
            lines.Add(string.Empty);
            foreach (NativePlanReplayResult r in report.Results)
            {
                // Stateful scenarios get the extra TIJDLIJN tag so timeline results stand out from
                // single-shot checks.
                lines.Add((r.Passed ? "[OK] " : "[FOUT] ") + (r.Stateful ? "[TIJDLIJN] " : string.Empty) + r.Name);
                lines.Add("  Verwacht: " + r.Expected);
                lines.Add("  Gezien: " + r.Observed);
                // Advice and reason lines are skipped when blank. The risk text is only printed
                // when a reason exists, joined after it.
                if (!string.IsNullOrWhiteSpace(r.Advice)) lines.Add("  Advies: " + r.Advice);
                if (!string.IsNullOrWhiteSpace(r.Reason)) lines.Add("  Reden/risico: " + r.Reason + " / " + r.Risk);
            }
            return string.Join(Environment.NewLine, lines.ToArray());
        }
        /// <summary>
        /// Single-shot checks receive a loaded view and default data; timeline checks receive an
        /// unloaded view and a trace list to fill.
        /// </summary>
        delegate bool Scenario(NativePlanView view, NativePlanAutomaticData data);
        delegate bool StatefulScenario(NativePlanView view, List<string> trace);
        /// <summary>
        /// Loads the team plan as if 13800 seconds remain, with no live shift, no completed stints
        /// and no pit entry. This matches BaseData's 13800 seconds left.
        /// </summary>
        static void Run(List<NativePlanReplayResult> results, string name, string expected, Scenario scenario)
        {
            NativePlanView view = new NativePlanView(); bool loaded = view.Load(PlanPacket, EventId, TeamId, 0, 13800, 0, 0, true, false, -1, double.NaN, 0, 0);
            NativePlanAutomaticData data = BaseData(); bool passed = false; string failure = string.Empty;
            // Because of the short-circuit &&, a failed Load skips the scenario entirely and
            // records a failure. An exception becomes the observed text, and passed stays false.
            try { passed = loaded && scenario(view, data); } catch (Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; }
            // When nothing throws, the observed text is a snapshot of four published values,
            // whatever the scenario tested. This gives a failing result context even when its own
            // checks are not named here.
            string observed = failure.Length > 0 ? failure : Text(view, "StrategyInputsStatus") + " // WEER " + Text(view, "WeatherRecommendedCompound") + " // SCHADE " + Text(view, "DamageRepairRecommendation") + " // COUREUR " + Text(view, "DriverStrategyRecommendedDriver");
            // The advice gain and uncertainty become null in the result when missing or not
            // finite, because Number returns NaN in those cases.
            double gain = Number(view, "AdviceExpectedGainSeconds"); double uncertainty = Number(view, "AdviceUncertaintyDisplaySeconds");
            results.Add(new NativePlanReplayResult { Passed = passed, Name = name, Expected = expected, Observed = observed, Advice = Text(view, "AdviceMessage"), Reason = Text(view, "AdviceReasonDisplay"), Risk = Text(view, "AdviceRiskDisplay"), ExpectedGainSeconds = Finite(gain) ? (double?)gain : null, UncertaintySeconds = Finite(uncertainty) ? (double?)uncertainty : null });
        }

        static void RunStateful(List<NativePlanReplayResult> results, string name, string expected, StatefulScenario scenario)
        {
            // No Load happens here. The first ReplayStep loads the packet, and scenarios that
            // never call ReplayStep leave the view empty.
            NativePlanView view = new NativePlanView(); List<string> trace = new List<string>();
            bool passed = false; string failure = string.Empty;
            try { passed = scenario(view, trace); } catch (Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; }
            double gain = Number(view, "AdviceExpectedGainSeconds"); double uncertainty = Number(view, "AdviceUncertaintyDisplaySeconds");
            // The observed text joins the trace entries with arrows, so a failing timeline shows
            // each step's phase and stint in order.
            results.Add(new NativePlanReplayResult { Passed = passed, Name = name, Expected = expected, Observed = failure.Length > 0 ? failure : string.Join(" -> ", trace.ToArray()), Advice = Text(view, "AdviceMessage"), Reason = Text(view, "AdviceReasonDisplay"), Risk = Text(view, "AdviceRiskDisplay"), ExpectedGainSeconds = Finite(gain) ? (double?)gain : null, UncertaintySeconds = Finite(uncertainty) ? (double?)uncertainty : null, Stateful = true, Steps = trace.Count });
        }

        static void RunStatefulScenarios(List<NativePlanReplayResult> results)
        {
            // Three steps at the same clock point: first with no net pit-loss basis, then with a
            // fresh one, then with the same basis aged 30 seconds. The same data object is mutated
            // between steps.
            RunStateful(results, "Pittraffic bij naderende stop", "servicetijd blijft onbekend; getypeerde netto basis geeft alleen een lage-confidence raming en vervalt bij veroudering", delegate(NativePlanView view, List<string> trace)
            {
                // previous tracks the highest stint number seen so far and is passed by reference
                // so each ReplayStep can enforce that it never goes down.
                int previous = 0; NativePlanAutomaticData data = BaseData(); data.Traffic = TrafficFixture();
                // 3480 seconds elapsed gives 14556 − 3480 = 11076 seconds left, 120 seconds before
                // the first planned stop at 3600.
                bool ok = ReplayStep(view, PlanPacket, TeamPlanSeconds, 3480, 0, false, -1, double.NaN, 0, 28, "SERVICE ZONDER NETTO BASIS", 1, "STINT", trace, ref previous, data);
                ok &= !Bool(view, "PitTrafficKnown") && !Bool(view, "PitLossKnown") && Text(view, "PitTrafficStatus") == "NETTO PITVERLIES ONBEKEND";
                // Values captured before the pit-loss basis arrives, so the checks after the next
                // step can prove the basis changes traffic projection only.
                object decisionScore = view.Value("DalroLia.Team.Plan.DecisionMarginScore"), decisionReason = view.Value("DalroLia.Team.Plan.DecisionMarginReason");
                object scanBest = view.Value("DalroLia.Team.Plan.RaceFlowScanBestWinPercent"), scanAdvantage = view.Value("DalroLia.Team.Plan.RaceFlowScanAdvantagePercent");
                // Duration 60 and equivalent track section 20 give the net loss of 60 − 20 = 40
                // seconds that the next check expects, at LAAG confidence.
                data.PitLossBasis = new NativePlanPitLossBasis { TrackKey = data.TrackKey, VehicleKey = data.VehicleKey, CalculatedUtc = DateTime.UtcNow, StopStintNumber = 1, Input = new DalroLia.V2.Contracts.StrategyPitLossInput { TimingKind = DalroLia.V2.Contracts.StrategyPitTimingKind.ComplaintFree, DurationSeconds = 60, EquivalentTrackSectionSeconds = 20, ComparableEvidence = true, DurationUncertaintySeconds = 1, TrackTimeUncertaintySeconds = 3 } };
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 3480, 0, false, -1, double.NaN, 0, 28, "GECONTROLEERDE NETTO BASIS", 1, "STINT", trace, ref previous, data);
                ok &= Bool(view, "PitTrafficKnown") && Number(view, "PitLossSeconds") == 40 && Text(view, "PitTrafficConfidence") == "LAAG" && Text(view, "PitTrafficRecommendation") == "VERKEERSRAMING";
                ok &= object.Equals(decisionScore, view.Value("DalroLia.Team.Plan.DecisionMarginScore")) && object.Equals(decisionReason, view.Value("DalroLia.Team.Plan.DecisionMarginReason"));
                ok &= object.Equals(scanBest, view.Value("DalroLia.Team.Plan.RaceFlowScanBestWinPercent")) && object.Equals(scanAdvantage, view.Value("DalroLia.Team.Plan.RaceFlowScanAdvantagePercent"));
                // Backdating the calculation by 30 seconds must make the basis stale. Pit traffic
                // and pit loss return to unknown, and the projected position becomes NaN.
                data.PitLossBasis.CalculatedUtc = DateTime.UtcNow.AddSeconds(-30);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 3480, 0, false, -1, double.NaN, 0, 28, "BASIS VEROUDERD", 1, "STINT", trace, ref previous, data);
                return ok && !Bool(view, "PitTrafficKnown") && !Bool(view, "PitLossKnown") && double.IsNaN(Number(view, "PitTrafficProjectedPosition"));
            });
            RunStateful(results, "Volledige vier-uurs teamrace", "S1 tot en met S4, drie pitfasen en finish zonder terugvallende stint", delegate(NativePlanView view, List<string> trace)
            {
                int previous = 0; bool ok = true;
                // Stint ends follow the packet: stint 1 ends at 3600, stint 2 at 3600 + 52 + 3600
                // = 7252, stint 3 at 7252 + 52 + 3600 = 10904. Those are the pit-entry times
                // passed for the three pit steps.
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 300, 0, false, -1, double.NaN, 0, 0, "START", 1, "STINT", trace, ref previous, null);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 3580, 0, false, -1, double.NaN, 0, 29, "EINDE S1", 1, "STINT", trace, ref previous, null);
                // 20 seconds after entering at 3600, with pit index 0 and one stint completed. The
                // view must report a PIT phase while still numbering the stint as 1.
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 3620, 1, true, 0, 3600, 1, 30, "PIT 1", 1, "PIT", trace, ref previous, null);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 3700, 1, false, -1, double.NaN, 1, 31, "S2", 2, "STINT", trace, ref previous, null);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 7270, 2, true, 1, 7252, 2, 60, "PIT 2", 2, "PIT", trace, ref previous, null);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 7350, 2, false, -1, double.NaN, 2, 61, "S3", 3, "STINT", trace, ref previous, null);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 10920, 3, true, 2, 10904, 3, 90, "PIT 3", 3, "PIT", trace, ref previous, null);
                NativePlanAutomaticData finish = BaseData(); finish.RaceFinished = true; finish.RaceReport = new NativePlanRaceReportSnapshot { Ready = true, DataKnown = true, CleanLaps = 115, PitStops = 3, PlannedStops = 3, ClassPositionKnown = true, ClassPosition = 1 };
                // 14550 elapsed leaves 6 seconds. The finish data carries a ready report with
                // class position 1, which the final check reads back.
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 14550, 3, false, -1, double.NaN, 3, 118, "FINISH", 4, "STINT", trace, ref previous, finish);
                return ok && Bool(view, "RaceReportReady") && Number(view, "RaceReportClassPosition") == 1;
            });
            RunStateful(results, "Solo 75 minuten met pitstop", "dezelfde rijder rijdt beide stints en de planner volgt de pitfase", delegate(NativePlanView view, List<string> trace)
            {
                int previous = 0; bool ok = true;
                // RaceDurationSeconds set here is overwritten by ReplayStep with the same
                // planSeconds value; only ActualDriver changes the outcome.
                NativePlanAutomaticData start = BaseData(); start.ActualDriver = "Solo Rijder"; start.RaceDurationSeconds = SoloPlanSeconds;
                ok &= ReplayStep(view, SoloPlanPacket, SoloPlanSeconds, 120, 0, false, -1, double.NaN, 0, 2, "SOLO START", 1, "STINT", trace, ref previous, start);
                NativePlanAutomaticData pit = BaseData(); pit.ActualDriver = "Solo Rijder";
                // Entry at 2400 matches the end of the 40-minute first stint in the solo packet.
                ok &= ReplayStep(view, SoloPlanPacket, SoloPlanSeconds, 2415, 1, true, 0, 2400, 1, 21, "SOLO PIT", 1, "PIT", trace, ref previous, pit);
                NativePlanAutomaticData secondStint = BaseData(); secondStint.ActualDriver = "Solo Rijder";
                ok &= ReplayStep(view, SoloPlanPacket, SoloPlanSeconds, 2500, 1, false, -1, double.NaN, 1, 22, "SOLO S2", 2, "STINT", trace, ref previous, secondStint);
                NativePlanAutomaticData finish = BaseData(); finish.ActualDriver = "Solo Rijder"; finish.RaceFinished = true; finish.RaceReport = new NativePlanRaceReportSnapshot { Ready = true, DataKnown = true, CleanLaps = 37, PitStops = 1, PlannedStops = 1 };
                // 4540 elapsed is 5 seconds before the 4545-second plan end. The finish step keeps
                // S2, and the current driver must still be the single solo driver.
                ok &= ReplayStep(view, SoloPlanPacket, SoloPlanSeconds, 4540, 1, false, -1, double.NaN, 1, 38, "SOLO FINISH", 2, "STINT", trace, ref previous, finish);
                return ok && Text(view, "CurrentDriver") == "Solo Rijder" && Bool(view, "RaceReportReady");
            });
            RunStateful(results, "Solo 45 minuten zonder geplande stop", "één stint blijft actief tot finish zonder verzonnen pitfase", delegate(NativePlanView view, List<string> trace)
            {
                int previous = 0; bool ok = true;
                NativePlanAutomaticData start = BaseData(); start.ActualDriver = "Solo Rijder";
                ok &= ReplayStep(view, SprintPlanPacket, SprintPlanSeconds, 120, 0, false, -1, double.NaN, 0, 2, "SPRINT START", 1, "STINT", trace, ref previous, start);
                NativePlanAutomaticData mid = BaseData(); mid.ActualDriver = "Solo Rijder";
                ok &= ReplayStep(view, SprintPlanPacket, SprintPlanSeconds, 1350, 0, false, -1, double.NaN, 0, 12, "SPRINT HALVERWEGE", 1, "STINT", trace, ref previous, mid);
                NativePlanAutomaticData finish = BaseData(); finish.ActualDriver = "Solo Rijder"; finish.RaceFinished = true; finish.RaceReport = new NativePlanRaceReportSnapshot { Ready = true, DataKnown = true, CleanLaps = 22, PitStops = 0, PlannedStops = 0 };
                // Elapsed equals the plan length, so remaining is exactly 0. This checks that a
                // zero clock still counts as finite and non-negative and stays in S1 with no pit
                // phase.
                ok &= ReplayStep(view, SprintPlanPacket, SprintPlanSeconds, SprintPlanSeconds, 0, false, -1, double.NaN, 0, 23, "SPRINT FINISH", 1, "STINT", trace, ref previous, finish);
                return ok && Bool(view, "RaceReportReady") && Number(view, "RaceReportPitStops") == 0;
            });
            RunStateful(results, "Herverbinding halverwege", "stale data onderdrukt strategie en een foutieve teller springt niet voorbij de raceklok", delegate(NativePlanView view, List<string> trace)
            {
                // At 5000 seconds elapsed with one stint completed the plan is in S2. Every later
                // step must keep S2 despite stale data or a jumped counter.
                int previous = 0; bool ok = ReplayStep(view, PlanPacket, TeamPlanSeconds, 5000, 1, false, -1, double.NaN, 1, 42, "LIVE", 2, "STINT", trace, ref previous, null);
                NativePlanAutomaticData stale = BaseData(); stale.TelemetryFresh = false;
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5000, 1, false, -1, double.NaN, 1, 42, "VERBINDING WEG", 2, "STINT", trace, ref previous, stale);
                ok &= !Bool(view, "StrategyInputsReady") && Text(view, "AutoDataStatus") == "GEEN DATA";
                // Passes 3 completed stints while the clock still says 5000. The step expects S2,
                // so a jumped counter must not move the stint past what the race clock allows.
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5000, 3, false, -1, double.NaN, 1, 42, "TELLER VOORUIT", 2, "STINT", trace, ref previous, null);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5120, 1, false, -1, double.NaN, 1, 43, "HERSTELD", 2, "STINT", trace, ref previous, null);
                return ok && Bool(view, "StrategyInputsReady");
            });
            RunStateful(results, "Weersomslag tijdens dezelfde stint", "droog, overgang, regen en opdrogen blijven één doorlopende S2", delegate(NativePlanView view, List<string> trace)
            {
                int previous = 0; bool ok = true;
                // Four weather states across one stint using fresh BaseData each time. Each step
                // expects S2, so weather changes must never restart or advance the stint.
                NativePlanAutomaticData dry = BaseData(); SetWeather(dry, 0, 0, 0, 0);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5000, 1, false, -1, double.NaN, 1, 42, "DROOG", 2, "STINT", trace, ref previous, dry);
                ok &= Text(view, "WeatherStrategyStatus").Contains("BAAN DROOG");
                NativePlanAutomaticData transition = BaseData(); SetWeather(transition, 45, 0, 0, 0);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5060, 1, false, -1, double.NaN, 1, 43, "OVERGANG", 2, "STINT", trace, ref previous, transition);
                ok &= Bool(view, "WeatherTransitionRisk") && Text(view, "WeatherRecommendedCompound") == "ONBEKEND";
                NativePlanAutomaticData rain = BaseData(); SetWeather(rain, 90, 10, 0.2, 0.3);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5120, 1, false, -1, double.NaN, 1, 43, "REGEN", 2, "STINT", trace, ref previous, rain);
                ok &= Text(view, "WeatherStrategyStatus").Contains("NU REGEN") && Text(view, "WeatherRecommendedCompound") == "ONBEKEND";
                // Zero rain but small wetness readings must show BAANVOCHT and keep the compound
                // strategy unknown.
                NativePlanAutomaticData dry2 = BaseData(); SetWeather(dry2, 0, 0, 0.02, 0.04);
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5180, 1, false, -1, double.NaN, 1, 44, "DROOGT OP", 2, "STINT", trace, ref previous, dry2);
                ok &= Text(view, "WeatherStrategyStatus").Contains("BAANVOCHT") && !Bool(view, "CompoundStrategyKnown");
                return ok;
            });
            RunStateful(results, "2x verbruik en slijtage over een stint", "fuel- en bandenbereik dalen zonder negatieve of ongeldige waarden", delegate(NativePlanView view, List<string> trace)
            {
                // Both previous values start at double.MaxValue so the first measurement always
                // passes the non-increasing check.
                int previous = 0; bool ok = true; double lastFuel = double.MaxValue; double lastTyre = double.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    // Fuel drops 95, 75, 55, 35 and tyre life 92, 74, 56, 38 over elapsed 900,
                    // 1600, 2300 and 3000 seconds. All four points stay inside the first
                    // 3600-second stint.
                    NativePlanAutomaticData data = BaseData(); data.FuelUsageMultiplierKnown = true; data.FuelUsageMultiplier = 2; data.TyreWearMultiplierKnown = true; data.TyreWearMultiplier = 2; data.FuelLitres = 95 - i * 20; data.TyreRemainingPercent = 92 - i * 18;
                    ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 900 + i * 700, 0, false, -1, double.NaN, 0, 8 + i * 6, "MEETPUNT " + (i + 1).ToString(CultureInfo.InvariantCulture), 1, "STINT", trace, ref previous, data);
                    double fuel = Number(view, "AutoFuelLaps"), tyre = Number(view, "AutoTyreRemainingPercent");
                    // Each reading must be finite, non-negative and no higher than the previous
                    // one. A fuel-laps value that rises between measurements fails the scenario.
                    ok &= Finite(fuel) && fuel >= 0 && fuel <= lastFuel && Finite(tyre) && tyre >= 0 && tyre <= lastTyre;
                    lastFuel = fuel; lastTyre = tyre;
                }
                return ok && Number(view, "AutoFuelUsageMultiplier") == 2 && Number(view, "AutoTyreWearMultiplier") == 2;
            });
            RunStateful(results, "Adviesrust en urgentie", "normaal advies wacht 90 seconden en vijf minuten na afhandeling; urgent advies mag direct", delegate(NativePlanView view, List<string> trace)
            {
                // Calls the static eligibility test directly. The trace entries record the
                // intended outcome of each call, not the returned value, so only the final boolean
                // shows what actually happened.
                bool fast = TeamPitwallPreviewModule.ProposalPresentationEligible(true, false, 30d, 600d); trace.Add("30S=WACHT"); bool shown = TeamPitwallPreviewModule.ProposalPresentationEligible(true, false, 90d, 600d); trace.Add("90S=TOON");
                bool afterResolution = TeamPitwallPreviewModule.ProposalPresentationEligible(true, false, 180d, 120d); trace.Add("2M NA KEUZE=WACHT"); bool later = TeamPitwallPreviewModule.ProposalPresentationEligible(true, false, 180d, 300d); trace.Add("5M NA KEUZE=TOON");
                bool urgent = TeamPitwallPreviewModule.ProposalPresentationEligible(true, true, 0d, 1d); trace.Add("URGENT=DIRECT");
                // Expects a hold at 30 seconds, display at 90, a hold 120 seconds after the last
                // decision, display at 300, and immediate display for the urgent case.
                return !fast && shown && !afterResolution && later && urgent;
            });
            RunStateful(results, "Handmatige tijdcorrectie", "live verschuiving verandert tijden maar houdt S2 actief", delegate(NativePlanView view, List<string> trace)
            {
                // Three loads at the same clock point, differing only in the live shift of 0, +300
                // and −200 seconds.
                int previous = 0; bool ok = ReplayStep(view, PlanPacket, TeamPlanSeconds, 5000, 1, false, -1, double.NaN, 1, 42, "BASIS", 2, "STINT", trace, ref previous, null, 0);
                string basePeriod = Text(view, "Row02.Start");
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5000, 1, false, -1, double.NaN, 1, 42, "+300S", 2, "STINT", trace, ref previous, null, 300);
                string plusPeriod = Text(view, "Row02.Start"); ok &= Number(view, "LiveShiftSeconds") == 300;
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 5000, 1, false, -1, double.NaN, 1, 42, "-200S", 2, "STINT", trace, ref previous, null, -200);
                string minusPeriod = Text(view, "Row02.Start"); ok &= Number(view, "LiveShiftSeconds") == -200;
                // All three Row02.Start texts must differ from each other, while every step still
                // expects S2 as a STINT.
                return ok && !string.Equals(basePeriod, plusPeriod, StringComparison.Ordinal) && !string.Equals(basePeriod, minusPeriod, StringComparison.Ordinal) && !string.Equals(plusPeriod, minusPeriod, StringComparison.Ordinal);
            });
            RunStateful(results, "Finish gevolgd door nieuwe sessie", "debrief verschijnt bij finish en lekt niet naar de volgende practice", delegate(NativePlanView view, List<string> trace)
            {
                int previous = 0; NativePlanAutomaticData finish = BaseData(); finish.RaceFinished = true; finish.RaceReport = new NativePlanRaceReportSnapshot { Ready = true, DataKnown = true, CleanLaps = 110, PitStops = 3, PlannedStops = 3, ClassPositionKnown = true, ClassPosition = 2 };
                bool ok = ReplayStep(view, PlanPacket, TeamPlanSeconds, 14550, 3, false, -1, double.NaN, 3, 115, "RACE FINISH", 4, "STINT", trace, ref previous, finish);
                ok &= Bool(view, "RaceReportReady");
                // previous is reset to 0 because the new session starts again at S1. Without this,
                // the monotonic check would fail against the finished race's S4.
                NativePlanAutomaticData practice = BaseData(); practice.SessionType = "Practice"; practice.RaceSession = false; practice.RaceFinished = false; practice.RaceReport = new NativePlanRaceReportSnapshot(); previous = 0;
                ok &= ReplayStep(view, PlanPacket, TeamPlanSeconds, 60, 0, false, -1, double.NaN, 0, 1, "NIEUWE PRACTICE", 1, "STINT", trace, ref previous, practice);
                return ok && !Bool(view, "RaceReportReady") && !Bool(view, "ReplanAvailable") && Text(view, "AutoSessionType") == "Practice";
            });
        }

        /// <summary>
        /// Convenience overload that runs a step with no live time shift.
        /// </summary>
        static bool ReplayStep(NativePlanView view, string packet, double planSeconds, double elapsed, int completed, bool inPit, int pitIndex, double pitEntry, int confirmed, int lap, string label, int expectedNumber, string expectedPhase, List<string> trace, ref int previous, NativePlanAutomaticData supplied) { return ReplayStep(view, packet, planSeconds, elapsed, completed, inPit, pitIndex, pitEntry, confirmed, lap, label, expectedNumber, expectedPhase, trace, ref previous, supplied, 0d); }
        static bool ReplayStep(NativePlanView view, string packet, double planSeconds, double elapsed, int completed, bool inPit, int pitIndex, double pitEntry, int confirmed, int lap, string label, int expectedNumber, string expectedPhase, List<string> trace, ref int previous, NativePlanAutomaticData supplied, double liveShift)
        {
            // Clamped at zero, so an elapsed time past the plan length never yields a negative
            // remaining time.
            double remaining = Math.Max(0d, planSeconds - elapsed);
            // Reloads the packet on every step. Run uses the same argument order, which shows
            // which values describe remaining time, shift, completed stints, pit state and
            // confirmed stints.
            bool loaded = view.Load(packet, EventId, TeamId, 0, remaining, liveShift, completed, true, inPit, pitIndex, pitEntry, 0, confirmed);
            // Clock, lap and pit-lane fields are always overwritten from this step's arguments,
            // even when the caller supplied data. Only the other fields of supplied data affect
            // the result.
            NativePlanAutomaticData data = supplied ?? BaseData(); data.RaceDurationSeconds = planSeconds; data.RaceTimeLeftSeconds = remaining; data.CurrentLap = lap; data.InPitLane = inPit; view.ApplyAutomaticData(data);
            int number = (int)Number(view, "CurrentNumber"); string phase = Text(view, "CurrentPhase"); double current = Number(view, "CurrentRemainingSeconds"); double plan = Number(view, "PlanRemainingSeconds");
            // Example entry: "PIT 1=PIT S1 R" followed by the rounded remaining seconds of the
            // current stint.
            trace.Add(label + "=" + phase + " S" + number.ToString(CultureInfo.InvariantCulture) + " R" + ClockShort(current));
            // A lower stint number than the highest seen so far fails the step, but previous is
            // never lowered, so the following steps are judged against the highest value.
            bool monotonic = number >= previous; if (number > previous) previous = number;
            // Passes only when the load succeeded, stint number and phase match, the stint number
            // has not gone back, and both remaining-time values are finite and non-negative.
            return loaded && number == expectedNumber && phase == expectedPhase && monotonic && Finite(current) && current >= 0 && Finite(plan) && plan >= 0;
        }
        /// <summary>
        /// Rounds to whole seconds with Math.Round's default to-even rule (12.5 gives "12s"). NaN,
        /// infinite or negative input gives "--".
        /// </summary>
        static string ClockShort(double seconds) { return Finite(seconds) && seconds >= 0 ? Math.Round(seconds).ToString(CultureInfo.InvariantCulture) + "s" : "--"; }

        /// <summary>
        /// The forecast text puts the peak at the 50 percent mark. For example, a peak of 85 gives
        /// "START 0% / 25% 0% / 50% 85% / 75% 0% / FINISH 0%". Observed values are marked fresh so
        /// the view uses them.
        /// </summary>
        static void SetWeather(NativePlanAutomaticData data, int peak, double rain, double average, double maximum)
        {
            data.LmuWeatherForecast = "START 0% / 25% 0% / 50% " + peak.ToString(CultureInfo.InvariantCulture) + "% / 75% 0% / FINISH 0%";
            data.WeatherObservationFresh = true; data.ObservedRainPercent = rain; data.ObservedAverageWetnessRaw = average; data.ObservedMaximumWetnessRaw = maximum;
        }
        /// <summary>
        /// Returns a new object on every call, so changes made by one scenario never reach another.
        /// It describes a healthy race 600 seconds into 14400, with Rijder A driving, 6 of 8 tyres
        /// available, confident pit, pace and lift-and-coast models, and two compared drivers.
        /// </summary>
        static NativePlanAutomaticData BaseData() { return new NativePlanAutomaticData { TelemetryFresh = true, TelemetryAgeSeconds = 0.2, SessionKnown = true, SessionType = "Race", RaceSession = true, RaceDurationSeconds = 14400, RaceTimeLeftSeconds = 13800, CurrentLap = 12, LastLapSeconds = 122, BestLapSeconds = 121.5, TrackKey = "silverstone", VehicleKey = "lmgt3", ActualDriver = "Rijder A", FuelLitres = 74, MaxFuelLitres = 110, FuelPerLap = 3.45, VirtualEnergyPercent = 72, VirtualEnergyPerLap = 3.2, TyreRemainingPercent = 82, TrafficAgeSeconds = 0.3, LmuWeatherForecast = "START 0% / 25% 0% / 50% 5% / 75% 10%", LmuCurrentTyreSelectionKnown = true, LmuCurrentChangedTyres = 4, LmuCurrentTyreCompound = "MEDIUM", LmuTyreInventoryKnown = true, LmuNewTyresAvailable = 6, LmuMaximumTyresAvailable = 8, LmuServiceRulesKnown = true, LmuServiceUsesVirtualEnergy = true, LmuVirtualEnergyFullFillSeconds = 22, LmuFourTyreSeconds = 25, LmuDriverChangeSeconds = 18, LmuResourceConcurrent = true, LmuTyreConcurrent = true, LmuDriverConcurrent = true, PitModelKnown = true, PitModelSamples = 8, PitModelBaseSeconds = 8, PitModelRefuelLitresPerSecond = 3.2, PitModelFourTyreSeconds = 25, PitModelDriverSwapSeconds = 18, PitModelRmseSeconds = 2.5, PitModelConfidence = "HOOG", PaceModelKnown = true, PaceModelSamples = 20, PaceModelBaseLapSeconds = 119, PaceModelFuelSecondsPerLitre = 0.02, PaceModelTyreSecondsPerPercentUsed = 0.02, PaceModelTyreWearPerLap = 0.8, PaceModelRmseSeconds = 1, PaceModelConfidence = "HOOG", LiftCoastModelKnown = true, LiftCoastModelSamples = 12, LiftCoastBaselineFuelPerLap = 3.35, LiftCoastSecondsPerLitreSaved = 5, LiftCoastMaximumObservedSavingLitres = 0.35, LiftCoastModelRmseSeconds = 0.5, LiftCoastModelConfidence = "HOOG", LiveTrend = new NativePlanLiveTrendSnapshot { SampleCount = 6, PaceKnown = true, AverageLapSeconds = 122, FuelKnown = true, AverageFuelUsedLitres = 3.35, TyreKnown = true, AverageTyreWearPercent = 0.8 }, DriverComparison = new NativePlanDriverComparisonSnapshot { Known = true, MeasuredDrivers = 2, MinimumLaps = 3, Drivers = new NativePlanDriverComparisonEntry[] { new NativePlanDriverComparisonEntry { Name = "Rijder A", Samples = 6, Active = true, PaceKnown = true, PaceDeltaSeconds = 0.8, AveragePaceSeconds = 122, ConsistencySeconds = 0.6, FuelKnown = true, FuelPerLap = 3.5, TyreKnown = true, TyreWearPerLap = 0.9 }, new NativePlanDriverComparisonEntry { Name = "Rijder B", Samples = 6, PaceKnown = true, PaceDeltaSeconds = 0.2, AveragePaceSeconds = 121.4, ConsistencySeconds = 0.4, FuelKnown = true, FuelPerLap = 3.35, TyreKnown = true, TyreWearPerLap = 0.8 } } }, LearnedTyreCompounds = new NativePlanTyreCompoundWear[] { new NativePlanTyreCompoundWear { Compound = "MEDIUM", WearPerLapPercent = 0.8, Samples = 8, PaceDeltaSeconds = 0.1, WarmupLossSeconds = 0.4 }, new NativePlanTyreCompoundWear { Compound = "HARD", WearPerLapPercent = 0.6, Samples = 8, PaceDeltaSeconds = 0.5, WarmupLossSeconds = 1.5 }, new NativePlanTyreCompoundWear { Compound = "WET", WearPerLapPercent = 0.7, Samples = 5, PaceDeltaSeconds = 0.2, WarmupLossSeconds = 0.6 } }, Traffic = new NativePlanTrafficSnapshot { Cars = new NativePlanTrafficCar[] { new NativePlanTrafficCar { IsPlayer = true, Position = 8, ClassPosition = 5, Driver = "Rijder A", Team = "DalroLia", ClassName = "LMGT3", CurrentLap = 12, LastLapSeconds = 122 }, new NativePlanTrafficCar { Position = 1, ClassPosition = 1, Driver = "Leider", Team = "Rivaal", ClassName = "LMGT3", CurrentLap = 12, LastLapSeconds = 121 } } }, OpponentStrategy = new NativePlanOpponentStrategySnapshot(), RaceReport = new NativePlanRaceReportSnapshot() }; }
        /// <summary>
        /// Six cars around the player, who is 30 seconds behind the leader, with class rivals at
        /// 22, 35, 40 and 65 seconds. Used where a scenario needs positions and gaps that
        /// BaseData's two-car traffic lacks.
        /// </summary>
        static NativePlanTrafficSnapshot TrafficFixture() { return new NativePlanTrafficSnapshot { Cars = new NativePlanTrafficCar[] { new NativePlanTrafficCar { IsPlayer = true, Position = 8, ClassPosition = 5, GapToLeaderSeconds = 30, LastLapSeconds = 122 }, new NativePlanTrafficCar { Position = 1, ClassPosition = 1, GapToLeaderSeconds = 0, LastLapSeconds = 121 }, new NativePlanTrafficCar { Position = 5, ClassPosition = 2, GapToLeaderSeconds = 22, LastLapSeconds = 121.5 }, new NativePlanTrafficCar { Position = 9, ClassPosition = 6, GapToLeaderSeconds = 35, LastLapSeconds = 122.3 }, new NativePlanTrafficCar { Position = 10, ClassPosition = 7, GapToLeaderSeconds = 40, LastLapSeconds = 122.8 }, new NativePlanTrafficCar { Position = 15, ClassPosition = 9, GapToLeaderSeconds = 65, LastLapSeconds = 123 } } }; }
        /// <summary>
        /// All published values share the "DalroLia.Team.Plan." prefix. A missing value reads as an
        /// empty string, so text checks fail by mismatch instead of throwing.
        /// </summary>
        static string Text(NativePlanView view, string field) { return Convert.ToString(view.Value("DalroLia.Team.Plan." + field) ?? string.Empty, CultureInfo.InvariantCulture); }
        /// <summary>
        /// True only for a boxed true. A missing value or any non-bool value reads as false.
        /// </summary>
        static bool Bool(NativePlanView view, string field) { object value = view.Value("DalroLia.Team.Plan." + field); return value is bool && (bool)value; }
        /// <summary>
        /// Missing or unconvertible values become NaN. Every == or &lt;= comparison with NaN is
        /// false, so an unpublished number fails its check.
        /// </summary>
        static double Number(NativePlanView view, string field) { object value = view.Value("DalroLia.Team.Plan." + field); if (value == null) return double.NaN; try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { return double.NaN; } }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
