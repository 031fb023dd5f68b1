/*
 * Turns live telemetry, stint timelines and candidate strategies into scores, status words and
 * display text for the race plan view. Most helpers are static and keep no state;
 * SetStrategyOption writes into the shared values store, and PlanTyreExposure reads baseTimeline
 * and a live value through Value. CalculateStrategyConfidencePercent yields a percent.
 * RankSafeStrategyOptions filters and orders candidates, which RunRaceFlowScan then simulates.
 * EvaluateDecisionMargin takes a confidence percent and scan figures of the kind those methods
 * produce. Invalid numbers mostly fall back to neutral defaults, NaN or an unknown result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class NativePlanView
    {
        /// <summary>
        /// Finds which stint the race clock is in. Stints from index completedStints onward are
        /// moved by liveShiftSeconds; finished ones keep their planned times. The first stint whose
        /// shifted [start, end) holds raceElapsed wins. Otherwise the nearest stint is returned,
        /// with earlier indices winning ties. Example: stints [0,600) and [600,1200),
        /// completedStints 1, shift 30, elapsed 615 gives a distance of 15 to each, so 0 is
        /// returned. Returns -1 only for an empty or null timeline.
        /// </summary>
        private static int ClockStintIndex(
            IList<PlanStint> timeline,
            double raceElapsed,
            double liveShiftSeconds,
            int completedStints)
        {
            if (timeline == null || timeline.Count == 0) return -1;

            int fallback = 0;
            double fallbackDistance = double.PositiveInfinity;
            for (int index = 0; index < timeline.Count; index++)
            {
                PlanStint stint = timeline[index];
                // Only stints not yet completed take the live shift, so stints that have already
                // run stay where they happened.
                double shift = index >= completedStints ? liveShiftSeconds : 0d;
                double start = stint.Start + shift;
                double end = stint.End + shift;
                if (raceElapsed >= start && raceElapsed < end) return index;

                // Gap to the nearer edge of the interval. Comparing with a strict less-than keeps
                // the earliest stint when two are equally far.
                double distance = raceElapsed < start ? start - raceElapsed : raceElapsed - end;
                if (distance < fallbackDistance)
                {
                    fallbackDistance = distance;
                    fallback = index;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Sector 1 to 3 becomes "S1" to "S3"; anything else becomes "BAAN". Progress is rounded to
        /// a whole percent, so sector 3 at 42.6 reads "S3 43%".
        /// </summary>
        private static string BrakeZoneText(int sector, double progress)
        {
            string zone = sector >= 1 && sector <= 3
                ? "S" + sector.ToString(CultureInfo.InvariantCulture)
                : "BAAN";
            return zone + " " + progress.ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Returns whichever label ranks lower under ConfidenceRank, and the first one on a tie. A
        /// null winner becomes "LAAG". Unknown text ranks like "LAAG", so it can be returned as it
        /// stands.
        /// </summary>
        private static string LowerConfidence(string first, string second)
        {
            return ConfidenceRank(first) <= ConfidenceRank(second) ? (first ?? "LAAG") : (second ?? "LAAG");
        }

        /// <summary>
        /// Case-insensitive rank of 3, 2 or 1. Null and any other text fall to 1.
        /// </summary>
        private static int ConfidenceRank(string value)
        {
            if (string.Equals(value, "HOOG", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(value, "MIDDEL", StringComparison.OrdinalIgnoreCase)) return 2;
            return 1;
        }

        /// <summary>
        /// Builds a 1 to 99 score from six weighted parts: freshness up to 20, measured share up to
        /// 30, model label 8/17/25, samples up to 10, margin against error up to 10, and 5 for
        /// known constraints. Example: age 1 s gives 14, 3 of 4 inputs gives 22.5, "MIDDEL" gives
        /// 17, 20 samples give 5, margin 6 against error 2 gives 7.5, plus 5, for 71. Stale
        /// telemetry or no inputs returns 0. EvaluateDecisionMargin treats 0 as unknown.
        /// </summary>
        public static int CalculateStrategyConfidencePercent(
            bool telemetryFresh,
            double telemetryAgeSeconds,
            int measuredInputs,
            int totalInputs,
            string modelConfidence,
            int sampleCount,
            double modelErrorSeconds,
            double decisionMarginSeconds,
            bool constraintsKnown,
            bool conditionalState)
        {
            if (!telemetryFresh || totalInputs <= 0) return 0;
            // An invalid or negative age counts as 3 s, which leaves only 2 freshness points. An
            // age of about 3.34 s or more scores 0.
            double age = Finite(telemetryAgeSeconds) && telemetryAgeSeconds >= 0d ? telemetryAgeSeconds : 3d;
            double score = Math.Max(0d, 20d - Math.Min(20d, age * 6d));
            // The measured ratio is clamped to 0..1, so more measured than total inputs still
            // earns at most 30.
            score += 30d * Math.Max(0d, Math.Min(1d, Math.Max(0, measuredInputs) / (double)totalInputs));
            score += ConfidenceRank(modelConfidence) == 3
                ? 25
                : ConfidenceRank(modelConfidence) == 2 ? 17 : 8;
            score += Math.Min(10d, Math.Max(0, sampleCount) / 4d);
            // Gives 10 × margin / (margin + error), so a margin far above the error nears 10. A
            // missing or non-positive margin earns a flat 3.
            score += Finite(modelErrorSeconds) && modelErrorSeconds >= 0d &&
                     Finite(decisionMarginSeconds) && decisionMarginSeconds > 0d
                ? 10d * decisionMarginSeconds / (decisionMarginSeconds + modelErrorSeconds)
                : 3d;
            if (constraintsKnown) score += 5d;
            // The raw maximum is 100, so the clamp to 99 keeps any result below certainty.
            // Conditional states are then capped at 45, below the 55 needed for "MIDDEL" in
            // ConfidenceLabel.
            int result = (int)Math.Round(Math.Max(1d, Math.Min(99d, score)));
            if (conditionalState) result = Math.Min(result, 45);
            return result;
        }

        /// <summary>
        /// The 55 cut-off matches the point where EvaluateDecisionMargin reports too little
        /// reliable data.
        /// </summary>
        private static string ConfidenceLabel(int percent)
        {
            if (percent >= 80) return "HOOG";
            if (percent >= 55) return "MIDDEL";
            return "LAAG";
        }

        /// <summary>
        /// A positive delta above the threshold counts as worse (slower, more fuel or more wear),
        /// and a negative one below it counts as better. A delta exactly at the threshold stays
        /// "STABIEL".
        /// </summary>
        private static string BalanceState(bool known, double delta, double threshold)
        {
            if (!known) return "INMETEN";
            if (delta > threshold) return "LOOPT TERUG";
            if (delta < -threshold) return "VERBETERT";
            return "STABIEL";
        }

        /// <summary>
        /// Classifies the live pace, fuel and tyre trends against thresholds scaled from the model
        /// and baselines, then joins them into one status and a message. Fewer than 6 samples, or
        /// an unknown or non-finite pace trend, returns a default result. Fuel and tyre are
        /// optional: when unknown they show "INMETEN", do not count toward the status, and are left
        /// out of the message.
        /// </summary>
        public static NativePlanStintBalanceResult EvaluateStintBalance(
            NativePlanLiveTrendSnapshot trend,
            double paceRmseSeconds,
            double baselineFuelPerLap,
            double baselineTyreWearPerLap)
        {
            NativePlanStintBalanceResult result = new NativePlanStintBalanceResult();
            if (trend == null || trend.SampleCount < 6 || !trend.PaceTrendKnown || !Finite(trend.PaceTrendSeconds)) return result;

            bool fuelKnown = trend.FuelTrendKnown && Finite(trend.FuelTrendLitres) &&
                Finite(baselineFuelPerLap) && baselineFuelPerLap > 0d;
            bool tyreKnown = trend.TyreTrendKnown && Finite(trend.TyreTrendPercent) &&
                Finite(baselineTyreWearPerLap) && baselineTyreWearPerLap >= 0d;

            // Pace uses the model's unexplained spread rather than a fixed seconds value.
            double paceThreshold = Finite(paceRmseSeconds) && paceRmseSeconds >= 0d ? Math.Max(0.6d, paceRmseSeconds * 0.75d) : 1.0d;
            // The fuel threshold is 2.5% of the baseline per lap, with a floor of 0.08 L. At 3.0 L
            // per lap, 0.075 is raised to 0.08.
            double fuelThreshold = fuelKnown ? Math.Max(0.08d, baselineFuelPerLap * 0.025d) : double.NaN;
            // The tyre threshold is 15% of the baseline wear per lap, with a floor of 0.12. At 2%
            // per lap it is 0.3.
            double tyreThreshold = tyreKnown ? Math.Max(0.12d, baselineTyreWearPerLap * 0.15d) : double.NaN;

            result.Known = true;
            result.Samples = trend.SampleCount;
            result.PaceDeltaSeconds = trend.PaceTrendSeconds;
            result.FuelDeltaLitres = trend.FuelTrendLitres;
            result.TyreDeltaPercent = trend.TyreTrendPercent;
            result.PaceStatus = BalanceState(true, result.PaceDeltaSeconds, paceThreshold);
            result.FuelStatus = BalanceState(fuelKnown, result.FuelDeltaLitres, fuelThreshold);
            result.TyreStatus = BalanceState(tyreKnown, result.TyreDeltaPercent, tyreThreshold);

            int backward = 0, improving = 0;
            foreach (string status in new[] { result.PaceStatus, result.FuelStatus, result.TyreStatus })
            {
                if (status == "LOOPT TERUG") backward++;
                else if (status == "VERBETERT") improving++;
            }
            // One severe trend alone forces action: at least 2.5 times its threshold. With RMSE
            // 1.2 the pace threshold is 0.9, so pace +2.25 s is severe.
            bool severe = result.PaceDeltaSeconds >= paceThreshold * 2.5d ||
                (fuelKnown && result.FuelDeltaLitres >= fuelThreshold * 2.5d) ||
                (tyreKnown && result.TyreDeltaPercent >= tyreThreshold * 2.5d);
            result.ActionRequired = backward >= 2 || severe;
            // Two worsening trends or one severe trend give "LOOPT TERUG". One worsening gives
            // "LICHTE TERUGVAL". Example: pace +1.0 over 0.9, fuel -0.1 improving and tyres stable
            // gives one worsening, hence "LICHTE TERUGVAL".
            result.Status = result.ActionRequired ? "LOOPT TERUG" :
                backward > 0 ? "LICHTE TERUGVAL" :
                improving >= 2 ? "VERBETERT" :
                "STABIEL";

            List<string> parts = new List<string>();
            parts.Add("STINTBALANS " + result.Status);
            parts.Add("PACE " + (result.PaceDeltaSeconds >= 0d ? "+" : "") + result.PaceDeltaSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "S");
            if (fuelKnown) parts.Add("FUEL " + (result.FuelDeltaLitres >= 0d ? "+" : "") + result.FuelDeltaLitres.ToString("0.00", CultureInfo.InvariantCulture) + "L/R");
            if (tyreKnown) parts.Add("BAND " + (result.TyreDeltaPercent >= 0d ? "+" : "") + result.TyreDeltaPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%/R");
            result.Message = string.Join(" // ", parts.ToArray());
            return result;
        }

        /// <summary>
        /// Keeps only safe options that have a code and a finite, non-negative finish. Duplicate
        /// codes are compared case-insensitively, and the first in input order is kept. The result
        /// is sorted by finish time, with code breaking ties. Null input gives an empty array,
        /// never null.
        /// </summary>
        public static NativePlanStrategyOption[] RankSafeStrategyOptions(NativePlanStrategyOption[] candidates)
        {
            List<NativePlanStrategyOption> safe = new List<NativePlanStrategyOption>();
            if (candidates != null)
            {
                foreach (NativePlanStrategyOption candidate in candidates)
                {
                    if (candidate == null || !candidate.Safe ||
                        string.IsNullOrWhiteSpace(candidate.Code) ||
                        !Finite(candidate.FinishSeconds) || candidate.FinishSeconds < 0d) continue;
                    bool duplicate = false;
                    foreach (NativePlanStrategyOption existing in safe)
                    {
                        if (string.Equals(existing.Code, candidate.Code, StringComparison.OrdinalIgnoreCase))
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (!duplicate) safe.Add(candidate);
                }
            }
            // The code tie-break makes the order independent of input order when finishes are
            // equal, so later scan indices line up with runs.
            safe.Sort(delegate(NativePlanStrategyOption first, NativePlanStrategyOption second)
            {
                int comparison = first.FinishSeconds.CompareTo(second.FinishSeconds);
                return comparison != 0
                    ? comparison
                    : string.Compare(first.Code, second.Code, StringComparison.OrdinalIgnoreCase);
            });
            return safe.ToArray();
        }

        /// <summary>
        /// Builds a 32-bit FNV-1a hash over "track|vehicle|lap|stops", so the same race context
        /// always yields the same scenario seed. Null names hash as empty. A zero hash is turned
        /// into 1, and the unsigned value is reinterpreted, so the seed can be negative.
        /// </summary>
        public static int StableScenarioSeed(string track, string vehicle, int lap, int stops)
        {
            uint hash = 2166136261;
            string input = (track ?? string.Empty) + "|" + (vehicle ?? string.Empty) + "|" +
                lap.ToString(CultureInfo.InvariantCulture) + "|" + stops.ToString(CultureInfo.InvariantCulture);
            foreach (char value in input)
            {
                hash ^= value;
                hash *= 16777619;
            }
            return hash == 0 ? 1 : unchecked((int)hash);
        }

        /// <summary>
        /// A Monte Carlo scan. In each run every ranked option gets a noisy finish time, and the
        /// fastest one collects a win. Fewer than two safe options returns an unknown result. Runs
        /// are clamped to 100..1000 and the traffic penalty to 0..60 s. The same candidates, seed
        /// and penalty give the same draws and result.
        /// </summary>
        public static NativePlanScenarioResult RunRaceFlowScan(
            NativePlanStrategyOption[] candidates,
            int requestedRuns,
            int seed,
            double trafficPenaltySeconds)
        {
            NativePlanScenarioResult result = new NativePlanScenarioResult();
            NativePlanStrategyOption[] ranked = RankSafeStrategyOptions(candidates);
            if (ranked.Length < 2) return result;

            int runs = Math.Max(100, Math.Min(1000, requestedRuns));
            double trafficPenalty = Finite(trafficPenaltySeconds) ? Math.Max(0d, Math.Min(60d, trafficPenaltySeconds)) : 0d;
            ScenarioRandom random = new ScenarioRandom(seed);
            int[] wins = new int[ranked.Length];
            double[] totals = new double[ranked.Length];

            for (int run = 0; run < runs; run++)
            {
                int winner = 0;
                double best = double.PositiveInfinity;
                for (int index = 0; index < ranked.Length; index++)
                {
                    NativePlanStrategyOption option = ranked[index];
                    double uncertainty = Finite(option.UncertaintySeconds)
                        ? Math.Max(0d, option.UncertaintySeconds)
                        : 0d;
                    // Risk widens the noise: "HOOG" scales the uncertainty by 1.35 and "MIDDEL" by
                    // 1.10. Any other label leaves it unchanged.
                    double riskFactor = string.Equals(option.Risk, "HOOG", StringComparison.OrdinalIgnoreCase)
                        ? 1.35d
                        : string.Equals(option.Risk, "MIDDEL", StringComparison.OrdinalIgnoreCase)
                            ? 1.10d
                            : 1.0d;
                    double finish = Math.Max(
                        0d,
                        option.FinishSeconds + random.Normal() * uncertainty * riskFactor);
                    // Each stop adds 5% traffic chance on top of 8%, capped at 65%. Two stops give
                    // 18%; twelve or more hit the cap.
                    double trafficChance = Math.Min(0.65d, 0.08d + Math.Max(0, option.Stops) * 0.05d);
                    // The traffic draws happen only when a penalty applies. Changing the penalty
                    // therefore changes which random numbers later options receive.
                    if (trafficPenalty > 0d && random.Unit() < trafficChance)
                        finish += random.Unit() * trafficPenalty;
                    totals[index] += finish;
                    // A strict less-than lets the earlier ranked (faster planned) option win an
                    // exact tie.
                    if (finish < best) { best = finish; winner = index; }
                }
                wins[winner]++;
            }

            int bestIndex = 0;
            int secondWins = -1;
            // The best option has the most wins, and the lower summed finish time breaks a tie.
            // The second loop then finds the highest win count among all the others.
            for (int index = 1; index < ranked.Length; index++)
            {
                if (wins[index] > wins[bestIndex] ||
                    (wins[index] == wins[bestIndex] && totals[index] < totals[bestIndex]))
                    bestIndex = index;
            }
            for (int index = 0; index < ranked.Length; index++)
            {
                if (index != bestIndex && wins[index] > secondWins) secondWins = wins[index];
            }

            result.Known = true;
            result.Runs = runs;
            result.BestCode = ranked[bestIndex].Code;
            result.BestWinPercent = 100d * wins[bestIndex] / runs;
            // Example: 500 runs, best 300 wins, next 150. Win share is 60% and advantage 30%,
            // which gives "VOORDEEL" because 60 is below the 65 needed for "STERK".
            result.AdvantagePercent = 100d * (wins[bestIndex] - Math.Max(0, secondWins)) / runs;
            result.Strength = result.BestWinPercent >= 65d && result.AdvantagePercent >= 20d
                ? "STERK"
                : result.BestWinPercent >= 50d && result.AdvantagePercent >= 8d
                    ? "VOORDEEL"
                    : "OPEN";
            // Chances stay in ranked (planned finish) order, not in win order.
            result.Chances = new NativePlanScenarioChance[ranked.Length];
            for (int index = 0; index < ranked.Length; index++)
            {
                result.Chances[index] = new NativePlanScenarioChance
                {
                    Code = ranked[index].Code,
                    WinPercent = 100d * wins[index] / runs,
                    AverageFinishSeconds = totals[index] / runs
                };
            }
            result.Message = "RACEVERLOOPSCAN " + runs.ToString(CultureInfo.InvariantCulture) + "X // " +
                result.BestCode + " " + result.BestWinPercent.ToString("0", CultureInfo.InvariantCulture) +
                "% // " + result.Strength;
            return result;
        }

        /// <summary>
        /// Adds risk points to 100 minus confidence, clamps to 1..99, and maps 60+ to "HOOG" and
        /// 31+ to "MIDDEL". Example: confidence 71 gives 29. Nearest option 5 s away with 4 s
        /// uncertainty adds 8, and "MIDDEL" traffic adds 6, for 43, "MIDDEL". The reason chain then
        /// ends at "DUIDELIJKE STRATEGIEMARGE". Confidence 0 or below returns an unknown result.
        /// </summary>
        public static NativePlanDecisionMarginResult EvaluateDecisionMargin(
            int confidencePercent,
            bool alternativesKnown,
            bool scenarioKnown,
            double bestWinPercent,
            double advantagePercent,
            string scenarioStrength,
            double uncertaintySeconds,
            double nearestOptionDeltaSeconds,
            bool trafficKnown,
            string trafficRisk,
            bool constraintsKnown,
            bool planSafe,
            bool stintBalanceAction,
            bool conditionalState,
            bool decisionPending)
        {
            NativePlanDecisionMarginResult result = new NativePlanDecisionMarginResult();
            if (confidencePercent <= 0) return result;
            int score = Math.Max(0, 100 - Math.Min(99, confidencePercent));
            bool margin = alternativesKnown && Finite(uncertaintySeconds) && uncertaintySeconds >= 0d &&
                Finite(nearestOptionDeltaSeconds) && nearestOptionDeltaSeconds >= 0d;
            if (!constraintsKnown) score += 18;
            if (!planSafe) score += 35;
            if (conditionalState) score += 15;
            if (!alternativesKnown) score += 6;
            // When options lie within one uncertainty of each other they are indistinguishable
            // (+18); within two they are close (+8).
            if (margin)
            {
                if (nearestOptionDeltaSeconds <= uncertaintySeconds) score += 18;
                else if (nearestOptionDeltaSeconds <= uncertaintySeconds * 2d) score += 8;
            }
            if (alternativesKnown)
            {
                if (!scenarioKnown) score += 8;
                else
                {
                    if (string.Equals(scenarioStrength, "OPEN", StringComparison.OrdinalIgnoreCase)) score += 12;
                    if (Finite(advantagePercent) && advantagePercent < 8d) score += 8;
                    if (Finite(bestWinPercent) && bestWinPercent < 50d) score += 6;
                }
            }
            // Traffic risk is upper-cased before matching, so any casing of "HOOG" or "MIDDEL"
            // counts. Unknown traffic costs a flat 5.
            string risk = (trafficRisk ?? string.Empty).ToUpperInvariant();
            if (!trafficKnown) score += 5;
            else if (risk == "HOOG") score += 16;
            else if (risk == "MIDDEL") score += 6;
            if (stintBalanceAction) score += 12;

            result.Known = true;
            result.Score = Math.Max(1, Math.Min(99, score));
            result.Level = result.Score >= 60 ? "HOOG" : result.Score >= 31 ? "MIDDEL" : "LAAG";
            // The first matching condition sets the reason, so an unsafe plan hides every later
            // cause even when those also add to the score.
            if (!planSafe) result.Reason = "RIJTIJDPLAN ONVEILIG";
            else if (!constraintsKnown) result.Reason = "RIJTIJDREGELS ONBEKEND";
            else if (conditionalState) result.Reason = "SC/GEEL // UITKOMST VOORLOPIG";
            else if (confidencePercent < 55) result.Reason = "TE WEINIG BETROUWBARE DATA";
            else if (trafficKnown && risk == "HOOG") result.Reason = "HOOG VERKEERSRISICO";
            else if (stintBalanceAction) result.Reason = "STINT LOOPT TERUG";
            else if (margin && nearestOptionDeltaSeconds <= uncertaintySeconds) result.Reason = "OPTIES BINNEN FOUTMARGE";
            else if (scenarioKnown && string.Equals(scenarioStrength, "OPEN", StringComparison.OrdinalIgnoreCase)) result.Reason = "A/B/C-UITKOMST NOG OPEN";
            else if (!alternativesKnown) result.Reason = "GEEN TWEEDE VEILIGE OPTIE";
            else result.Reason = "DUIDELIJKE STRATEGIEMARGE";
            // Action is raised only for a "HOOG" level while a decision is pending. It becomes
            // urgent only for an unsafe plan or high traffic risk.
            result.ActionRequired = result.Level == "HOOG" && decisionPending;
            result.Urgent = result.ActionRequired && (!planSafe || (trafficKnown && risk == "HOOG"));
            result.Message = "BESLISMARGE // RISICO " + result.Level + " // " + result.Reason;
            return result;
        }

        /// <summary>
        /// Formats one option row against the main plan's finish. Differences under 0.5 s read
        /// "GELIJK"; others are rounded whole seconds with a sign, so 3620 against 3600 reads
        /// "+20S". The ± part is omitted when the uncertainty is not finite. A null option gives an
        /// empty string.
        /// </summary>
        private static string StrategyOptionText(string letter, NativePlanStrategyOption option, double mainFinish)
        {
            if (option == null) return string.Empty;
            double delta = option.FinishSeconds - mainFinish;
            string diff = Math.Abs(delta) < 0.5 ? "GELIJK" : (delta > 0 ? "+" : "-") + Math.Abs(delta).ToString("0", CultureInfo.InvariantCulture) + "S";
            string uncertainty = Finite(option.UncertaintySeconds)
                ? " ±" + Math.Max(0d, option.UncertaintySeconds).ToString("0", CultureInfo.InvariantCulture) + "S"
                : string.Empty;
            return letter + " | " + option.Service + " | " +
                option.Stops.ToString(CultureInfo.InvariantCulture) + "S | REST " + Clock(option.FinishSeconds) +
                " | " + diff + uncertainty +
                " | R " + option.Risk + " | " +
                option.ConfidencePercent.ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Publishes one option under keys prefixed with its letter. A null option writes nothing,
        /// and this method removes no keys, so entries stored earlier for that letter stay in
        /// values.
        /// </summary>
        private void SetStrategyOption(string letter, NativePlanStrategyOption option, double mainFinish)
        {
            if (option == null) return;
            string prefix = "DalroLia.Team.Plan.StrategyOption" + letter;
            values[prefix + "Known"] = true;
            values[prefix + "Code"] = option.Code;
            values[prefix + "Service"] = option.Service;
            values[prefix + "FinishSeconds"] = option.FinishSeconds;
            values[prefix + "DeltaSeconds"] = option.FinishSeconds - mainFinish;
            values[prefix + "UncertaintySeconds"] = option.UncertaintySeconds;
            values[prefix + "Stops"] = option.Stops;
            values[prefix + "Risk"] = option.Risk;
            values[prefix + "ConfidencePercent"] = option.ConfidencePercent;
            values[prefix + "Text"] = StrategyOptionText(letter, option, mainFinish);
        }

        /// <summary>
        /// Sums the fuel on board at the start of every lap, giving a measure of weight carried
        /// over the race. Laps are spread over stops + 1 stints using the ceiling of remaining laps
        /// over remaining stints. Example: 10 laps, 1 stop, 20 L start, 3 L per lap, not full fill
        /// gives 20+17+14+11+8 plus 18+15+12+9+6, for 130.
        /// </summary>
        private static double FuelExposure(
            int laps,
            int stops,
            double currentFuel,
            double fuelPerLap,
            double maximumFuel,
            bool fullFill)
        {
            if (laps <= 0) return 0d;
            // Stops are clamped so every stint has at least one lap, and no laps means zero
            // exposure.
            stops = Math.Max(0, Math.Min(stops, laps - 1));
            double exposure = 0d;
            double fuel = Math.Max(0d, currentFuel);
            int startLap = 0;

            for (int segment = 0; segment <= stops && startLap < laps; segment++)
            {
                int remainingLaps = laps - startLap;
                int remainingStints = stops - segment + 1;
                int segmentLaps = (int)Math.Ceiling(remainingLaps / (double)remainingStints);
                // The first stint runs on the current fuel. After each stop the tank is either
                // filled to maximumFuel or given enough for the stint plus one spare lap, capped
                // at maximumFuel.
                if (segment > 0) fuel = fullFill ? maximumFuel : Math.Min(maximumFuel, (segmentLaps + 1) * fuelPerLap);
                for (int lap = 0; lap < segmentLaps && startLap < laps; lap++, startLap++)
                {
                    exposure += Math.Max(0d, fuel);
                    fuel = Math.Max(0d, fuel - fuelPerLap);
                }
            }
            return exposure;
        }

        /// <summary>
        /// Sums tyre wear (100 minus remaining) at the start of each lap across the planned stints.
        /// Example: 90% remaining and 2% per lap over 3 laps gives 10+12+14 = 36. The current
        /// stint's length comes from the live remaining-seconds value; later stints use
        /// baseTimeline durations. The loop stops at the last stint in baseTimeline, so laps beyond
        /// it are not counted.
        /// </summary>
        private double PlanTyreExposure(
            int currentIndex,
            int remainingLaps,
            double reference,
            double currentRemaining,
            double wearPerLap)
        {
            double wear = Math.Max(0d, 100d - currentRemaining);
            double exposure = 0d;
            int lap = 0;
            int stintIndex = currentIndex;
            while (lap < remainingLaps)
            {
                double duration = stintIndex == currentIndex
                    ? Convert.ToDouble(Value("DalroLia.Team.Plan.CurrentRemainingSeconds") ?? double.NaN, CultureInfo.InvariantCulture)
                    : baseTimeline[stintIndex].End - baseTimeline[stintIndex].Start;
                // Laps per stint are the duration over the reference lap, rounded up with a
                // minimum of one. A missing duration or reference assigns all remaining laps to
                // this stint.
                int segmentLaps = Finite(duration) && duration > 0 && Finite(reference) && reference > 0
                    ? Math.Max(1, (int)Math.Ceiling(duration / reference))
                    : remainingLaps - lap;
                segmentLaps = Math.Min(segmentLaps, remainingLaps - lap);

                for (int ageLap = 0; ageLap < segmentLaps; ageLap++)
                {
                    exposure += Math.Min(100d, wear);
                    wear = Math.Min(100d, wear + wearPerLap);
                    lap++;
                }
                if (lap >= remainingLaps || stintIndex + 1 >= baseTimeline.Count) break;

                // The tyre service at the end of the stint just driven sets the next stint's
                // starting wear. "all" resets it, one side halves it, and anything else, null
                // included, keeps it.
                string tyres = baseTimeline[stintIndex].Tyres ?? "none";
                if (tyres == "all") wear = 0d;
                else if (tyres == "left" || tyres == "right") wear *= 0.5d;
                stintIndex++;
            }
            return exposure;
        }

        /// <summary>
        /// Starts a new live session on entering a race, or when both identities are present and
        /// differ. It also resets when the lap count drops by two or more, for example 10 to 8 but
        /// not 10 to 9, or when time left jumps up by over 60 s.
        /// </summary>
        public static bool ShouldResetLiveSession(
            bool raceSession,
            bool previousRaceSession,
            string previousIdentity,
            string currentIdentity,
            int previousLap,
            int currentLap,
            double previousTimeLeft,
            double currentTimeLeft)
        {
            if (!raceSession) return false;
            if (!previousRaceSession) return true;
            if (!string.IsNullOrWhiteSpace(previousIdentity) &&
                !string.IsNullOrWhiteSpace(currentIdentity) &&
                !string.Equals(previousIdentity, currentIdentity, StringComparison.Ordinal))
                return true;
            if (currentLap > 0 && previousLap > 1 && currentLap + 1 < previousLap) return true;
            return Finite(previousTimeLeft) && Finite(currentTimeLeft) &&
                currentTimeLeft > previousTimeLeft + 60d;
        }

        public static bool ShouldAcceptPitEntry(
            bool trackingArmed,
            bool wasInPit,
            bool inPitLane,
            bool speedKnown,
            double speedKmh)
        {
            // Counts only the transition into the pit lane while tracking is armed. An unknown
            // speed is accepted; a known one must be 0 to 140 km/h.
            if (!trackingArmed || wasInPit || !inPitLane) return false;
            return !speedKnown || (Finite(speedKmh) && speedKmh >= 0d && speedKmh <= 140d);
        }

        public static bool ShouldLatchRaceFinish(
            bool raceSession,
            bool onTrackSeen,
            int missingClockSamples,
            double previousTimeLeft)
        {
            // Latches the finish once the clock has been missing for at least two samples, when
            // the last time left was finite and 0 to 30 s.
            return raceSession && onTrackSeen != false && missingClockSamples >= 2 &&
                Finite(previousTimeLeft) && previousTimeLeft >= 0d && previousTimeLeft <= 30d;
        }

        /// <summary>
        /// Actual minus planned pit time, clamped to ±1800 s, so 62 against 55 gives +7. Any
        /// negative or non-finite input gives NaN.
        /// </summary>
        public static double CompletedPitDeltaSeconds(double actualPitSeconds, double plannedPitSeconds)
        {
            if (!Finite(actualPitSeconds) || actualPitSeconds < 0d ||
                !Finite(plannedPitSeconds) || plannedPitSeconds < 0d) return double.NaN;
            return Math.Max(-1800d, Math.Min(1800d, actualPitSeconds - plannedPitSeconds));
        }

        /// <summary>
        /// Refuelling and the driver swap overlap, so only the longer counts; base and tyre time
        /// add in series. Example: base 20, 60 L at 2 L/s = 30 s, swap 25, tyres 15 gives 65. A
        /// non-positive refuel rate returns NaN, which avoids dividing by zero.
        /// </summary>
        public static double PitServiceSeconds(
            double baseSeconds,
            double refuelLitresPerSecond,
            double fuelAddedLitres,
            double tyreSeconds,
            double driverSwapSeconds,
            bool driverSwap)
        {
            if (!Finite(baseSeconds) || baseSeconds < 0d ||
                !Finite(refuelLitresPerSecond) || refuelLitresPerSecond <= 0d ||
                !Finite(fuelAddedLitres) || fuelAddedLitres < 0d ||
                !Finite(tyreSeconds) || tyreSeconds < 0d ||
                !Finite(driverSwapSeconds) || driverSwapSeconds < 0d) return double.NaN;

            double refuelSeconds = fuelAddedLitres / refuelLitresPerSecond;
            double driverSeconds = driverSwap ? driverSwapSeconds : 0d;
            return baseSeconds + Math.Max(refuelSeconds, driverSeconds) + tyreSeconds;
        }

        /// <summary>
        /// Applies LMU's own concurrency declarations.
        /// </summary>
        public static double LmuServiceSeconds(
            double resourceSeconds,
            double tyreSeconds,
            double driverSeconds,
            double brakeSeconds,
            double damageSeconds,
            double penaltySeconds,
            bool resourceConcurrent,
            bool tyreConcurrent,
            bool driverConcurrent,
            bool brakeConcurrent,
            bool damageConcurrent,
            bool penaltyConcurrent)
        {
            // Concurrent items contribute only the longest among them, and serial items add up.
            // Example: resource 40, tyres 25 and driver 30 all concurrent, plus a 10 s serial
            // penalty, gives 50. Any item or total outside 0..1800 gives NaN.
            double[] values = new double[] {
                resourceSeconds, tyreSeconds, driverSeconds,
                brakeSeconds, damageSeconds, penaltySeconds
            };
            bool[] concurrent = new bool[] {
                resourceConcurrent, tyreConcurrent, driverConcurrent,
                brakeConcurrent, damageConcurrent, penaltyConcurrent
            };
            double concurrentSeconds = 0d;
            double serialSeconds = 0d;
            for (int index = 0; index < values.Length; index++)
            {
                if (!Finite(values[index]) || values[index] < 0d || values[index] > 1800d)
                    return double.NaN;
                if (concurrent[index]) concurrentSeconds = Math.Max(concurrentSeconds, values[index]);
                else serialSeconds += values[index];
            }
            double total = concurrentSeconds + serialSeconds;
            return total <= 1800d ? total : double.NaN;
        }

        /// <summary>
        /// Takes the last lap when it lies within 70% to 140% of the reference, and falls back to
        /// the best lap under the same bounds. Otherwise it returns NaN, so outliers and out laps
        /// are ignored.
        /// </summary>
        private static double TrafficPace(NativePlanTrafficCar car, double reference)
        {
            if (car == null || !Finite(reference) || reference <= 0d) return double.NaN;
            if (Finite(car.LastLapSeconds) && car.LastLapSeconds >= reference * 0.7d && car.LastLapSeconds <= reference * 1.4d)
                return car.LastLapSeconds;
            if (Finite(car.BestLapSeconds) && car.BestLapSeconds >= reference * 0.7d && car.BestLapSeconds <= reference * 1.4d)
                return car.BestLapSeconds;
            return double.NaN;
        }

        private static string TrafficMessage(NativePlanTrafficResult result)
        {
            string projected = "EXIT ~P" + result.ProjectedPosition.ToString(CultureInfo.InvariantCulture);
            string within = result.CarsWithinFiveSeconds > 0
                ? result.CarsWithinFiveSeconds.ToString(CultureInfo.InvariantCulture) +
                    " AUTO" + (result.CarsWithinFiveSeconds == 1 ? string.Empty : "'S") + " BINNEN 5S"
                : "VRIJE LUCHT";
            // With no car within 5 s, the nearer finite gap ahead or behind is appended. When both
            // gaps are missing the message ends at "VRIJE LUCHT".
            if (result.CarsWithinFiveSeconds == 0)
            {
                double gap = Math.Min(
                    Finite(result.GapAheadSeconds) ? result.GapAheadSeconds : double.PositiveInfinity,
                    Finite(result.GapBehindSeconds) ? result.GapBehindSeconds : double.PositiveInfinity);
                if (!double.IsInfinity(gap))
                    within += " " + gap.ToString("0.0", CultureInfo.InvariantCulture) + "S";
            }

            string message = result.Recommendation + " // " + projected + " // " + within +
                " // RISICO " + result.Risk + " // " + result.Confidence;
            if (result.PittingCars > 0)
                message += " // " + result.PittingCars.ToString(CultureInfo.InvariantCulture) + " AUTO IN PIT";
            return message;
        }

        public static NativePlanTrafficResult EvaluateTrafficWindow(
            NativePlanTrafficSnapshot snapshot,
            double pitLossSeconds,
            double referenceLapSeconds)
        {
            // Delegates to the four-argument overload with a fixed 2 as its last argument.
            return EvaluateTrafficWindow(snapshot, pitLossSeconds, referenceLapSeconds, 2);
        }
    }
}
