/*
 * Decides whether a replan proposal read from _nativePlanView is shown, queued for the team or
 * applied automatically, and writes those decisions to a local journal. It also times short action
 * alerts and provides static helpers for driver rosters and for estimating elapsed race time.
 * Every view value is read by key and converted through PlanInt, PlanBool or invariant-culture
 * Convert, so a missing key falls back to a default. The proposal paths share state: first-seen
 * and handled timestamps, fingerprints, the pending journal id, and the dismissed fingerprint, key
 * and revision. They change that state only after _nativePlan.QueueProposal accepts a proposal.
 * The alert readers depend on the start time that UpdateNativePlanActionAlertLocked keeps current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink

    {
        /// <summary>
        /// Appends one journal entry of type eventType with a snapshot of the current proposal. It
        /// returns without writing when there is no journal, session identity or decision key.
        /// </summary>
        private void RecordNativePlanDecisionLocked(string eventType)
        {
            if (_nativePlanDecisionJournal == null || string.IsNullOrWhiteSpace(_nativePlanSessionIdentity)
                || string.IsNullOrWhiteSpace(_nativePlanProposalDecisionKey)) return;
            try
            {
                string decisionId = NativePlanJournalDecisionIdLocked();
                // Stays 0 unless a player car with a positive ClassPosition is found. The first
                // such car wins, and 0 is stored as null in the entry.
                int classPosition = 0;
                if (_nativePlanTraffic != null && _nativePlanTraffic.Cars != null)
                {
                    NativePlanTrafficCar[] cars = _nativePlanTraffic.Cars;
                    for (int index = 0; index < cars.Length; index++)
                    {
                        NativePlanTrafficCar car = cars[index];
                        if (car != null && car.IsPlayer && car.ClassPosition > 0) { classPosition = car.ClassPosition; break; }
                    }
                }
                // Missing integers become 0 through the PlanInt defaults. Each text field passes
                // through PlannerDecisionJournal.Clean with its own numeric argument.
                Dictionary<string, object> item = new Dictionary<string, object>
                {
                    { "raceId", NativePlanJournalRaceIdLocked() },
                    { "planRevision", _nativePlanProposalRevision },
                    { "currentStint", PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.CurrentNumber"), 0) },
                    { "currentLap", PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.AutoCurrentLap"), 0) },
                    { "classPosition", classPosition > 0 ? (object)classPosition : null },
                    { "reason", PlannerDecisionJournal.Clean(Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanReason") ?? string.Empty, CultureInfo.InvariantCulture), 96) },
                    { "confidence", PlannerDecisionJournal.Clean(Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty, CultureInfo.InvariantCulture), 24) },
                    { "decisionRisk", PlannerDecisionJournal.Clean(Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.DecisionMarginLevel") ?? string.Empty, CultureInfo.InvariantCulture), 24) },
                    { "plannedStops", PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ReplanPlannedStops"), 0) },
                    { "suggestedStops", PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStops"), 0) },
                    { "nextDriver", PlannerDecisionJournal.Clean(Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedNextDriver") ?? string.Empty, CultureInfo.InvariantCulture), 80) },
                    { "tyres", PlannerDecisionJournal.Clean(Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedTyres") ?? string.Empty, CultureInfo.InvariantCulture), 48) },
                    { "predictedGainSeconds", NativePlanJournalNumberLocked("ReplanProvenGainSeconds") },
                    { "predictionUncertaintySeconds", NativePlanJournalNumberLocked("ReplanUncertaintySeconds") },
                    { "targetFuelLitres", NativePlanJournalNumberLocked("ReplanTargetFuelLitres") },
                    { "targetEnergyPercent", NativePlanJournalNumberLocked("ReplanTargetEnergyPercent") }
                };
                // The entry is stamped with the UTC time of the write, not the time the proposal
                // was observed.
                _nativePlanDecisionJournal.Append(eventType, decisionId, item, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                // Any failure while building or writing the entry is logged only when a logger
                // exists and is never rethrown, so the caller carries on and no plan state changes
                // here.
                if (_context != null && _context.Logger != null)
                    _context.Logger.Error("Lokaal plannerbeslislog kon niet worden geschreven; het live plan blijft ongewijzigd.", ex);
            }
        }

        /// <summary>
        /// A weather block always hides the proposal. A non-urgent proposal is also hidden when
        /// confidence is "LAAG", when AdviceValueProven is false, or when risk is "HOOG" without a
        /// feasibility correction. Urgent proposals skip those three checks and go straight to the
        /// timing check in ProposalPresentationEligible.
        /// </summary>
        private bool NativePlanProposalVisibleLocked()
        {
            if (PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AdviceWeatherBlocked"))) return false;
            bool open = NativePlanProposalOpenLocked();
            bool urgent = NativePlanProposalUrgentLocked();
            string confidence = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty, CultureInfo.InvariantCulture);
            if (!urgent && string.Equals(confidence, "LAAG", StringComparison.OrdinalIgnoreCase)) return false;
            if (!urgent && !PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AdviceValueProven"))) return false;
            string decisionRisk = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.DecisionMarginLevel") ?? string.Empty,
                CultureInfo.InvariantCulture);
            bool feasibilityCorrection = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AdviceFeasibilityCorrection"));
            if (!urgent && !feasibilityCorrection && string.Equals(decisionRisk, "HOOG", StringComparison.OrdinalIgnoreCase)) return false;
            // visibleSeconds is 0 until the decision has a first-seen time. handledSeconds is NaN
            // when nothing has been handled yet, rather than a zero or very large age.
            double visibleSeconds = _nativePlanProposalDecisionFirstSeenUtc == DateTime.MinValue ? 0.0
                : (DateTime.UtcNow - _nativePlanProposalDecisionFirstSeenUtc).TotalSeconds;
            double handledSeconds = _nativePlanProposalLastHandledUtc == DateTime.MinValue ? double.NaN
                : (DateTime.UtcNow - _nativePlanProposalLastHandledUtc).TotalSeconds;
            return ProposalPresentationEligible(open, urgent, visibleSeconds, handledSeconds);
        }

        /// <summary>
        /// Only advice that announces a new proposal is gated. With no replan available, or when
        /// the message does not begin with the reason plus " // NIEUW PLANVOORSTEL", presentation
        /// is allowed. Otherwise the proposal visibility check decides. Example: reason "X" and
        /// message "X // NIEUW PLANVOORSTEL ..." means visibility decides.
        /// </summary>
        private bool NativePlanAdvicePresentationAllowedLocked()
        {
            bool present = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanAvailable"));
            if (!present) return true;
            string adviceMessage = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.AdviceMessage") ?? string.Empty, CultureInfo.InvariantCulture);
            string reason = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanReason") ?? string.Empty, CultureInfo.InvariantCulture);
            // A blank reason never counts as a new proposal, so a message that starts with the
            // bare marker is not gated.
            bool newProposal = !string.IsNullOrWhiteSpace(reason) && adviceMessage.StartsWith(reason + " // NIEUW PLANVOORSTEL", StringComparison.Ordinal);
            return !newProposal || NativePlanProposalVisibleLocked();
        }

        /// <summary>
        /// Keeps the start time of the current required action. While no action is required, a
        /// quiet timer runs. After 15 s of quiet, the fingerprint, start time and urgency are
        /// cleared, so a gap shorter than 15 s does not restart the alert for the same action.
        /// </summary>
        private void UpdateNativePlanActionAlertLocked()
        {
            DateTime now = DateTime.UtcNow;
            bool required = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ActionRequired"));
            if (!required)
            {
                if (_nativePlanNoActionSinceUtc == DateTime.MinValue) _nativePlanNoActionSinceUtc = now;
                if ((now - _nativePlanNoActionSinceUtc).TotalSeconds >= 15.0)
                {
                    _nativePlanActionFingerprint = null;
                    _nativePlanActionStartedUtc = DateTime.MinValue;
                    _nativePlanActionUrgent = false;
                }
                return;
            }

            // Any tick that requires action cancels the quiet timer, so the 15 s count starts
            // fresh at the next quiet period.
            _nativePlanNoActionSinceUtc = DateTime.MinValue;
            string fingerprint = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ActionFingerprint") ?? string.Empty, CultureInfo.InvariantCulture);
            // A blank fingerprint leaves the existing alert state untouched.
            if (string.IsNullOrWhiteSpace(fingerprint)) return;
            // Only a changed fingerprint restarts the alert clock. Repeating the same action keeps
            // its original start, so its 6-second window is not renewed. Urgency is refreshed on
            // every call.
            if (!string.Equals(fingerprint, _nativePlanActionFingerprint, StringComparison.Ordinal))
            {
                _nativePlanActionFingerprint = fingerprint;
                _nativePlanActionStartedUtc = now;
            }
            _nativePlanActionUrgent = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ActionUrgent"));
        }

        /// <summary>
        /// Active for at most 6 s after the start, and only while action is still required.
        /// Example: started 4.2 s ago means active; started 6.5 s ago means inactive.
        /// </summary>
        private bool NativePlanActionAlertActiveLocked()
        {
            return PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ActionRequired"))
                && _nativePlanActionStartedUtc != DateTime.MinValue
                && (DateTime.UtcNow - _nativePlanActionStartedUtc).TotalSeconds <= 6.0;
        }

        /// <summary>
        /// Toggles every half second while the alert is active.
        /// </summary>
        private bool NativePlanActionAlertBlinkLocked()
        {
            if (!NativePlanActionAlertActiveLocked()) return false;
            double elapsed = (DateTime.UtcNow - _nativePlanActionStartedUtc).TotalSeconds;
            // The half-second index is floor(elapsed × 2), and even indexes are on. Example: 0.3 s
            // gives 0 (on), 0.7 s gives 1 (off), 1.2 s gives 2 (on). Max keeps a slightly future
            // start at index 0.
            int halfSecond = (int)Math.Floor(Math.Max(0.0, elapsed) * 2.0);
            return (halfSecond % 2) == 0;
        }

        /// <summary>
        /// Trims names, drops blanks and removes case-insensitive duplicates, keeping the first
        /// spelling and the original order. Example: [" Ann ", "ann", "", "Bob"] becomes ["Ann",
        /// "Bob"]. The actual driver is used only as a fallback when nothing survives the
        /// filtering.
        /// </summary>
        public static IList<string> EffectiveRaceRoster(IList<string> planRoster, string actualDriver,
            bool localComputerConfirmed)
        {
            List<string> roster = new List<string>();
            if (planRoster != null)
            {
                foreach (string raw in planRoster)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    string name = raw.Trim();
                    bool duplicate = false;
                    foreach (string existing in roster)
                        if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase))
                        { duplicate = true; break; }
                    if (!duplicate) roster.Add(name);
                    // The cap is checked after adding, so the loop stops once 16 distinct names
                    // are collected and ignores any later entries.
                    if (roster.Count >= 16) break;
                }
            }

            // The fallback needs the local computer to be confirmed and a non-blank driver.
            // Otherwise the result can be an empty list, but it is never null.
            if (roster.Count == 0 && localComputerConfirmed && !string.IsNullOrWhiteSpace(actualDriver))
                roster.Add(actualDriver.Trim());
            return roster;
        }

        /// <summary>
        /// Returns an empty list when telemetry is stale or the race has finished. Otherwise it
        /// returns the normalized roster with no driver fallback.
        /// </summary>
        public static IList<string> VisibleRaceRoster(IList<string> raceRoster, bool telemetryFresh, bool raceFinished)
        {
            if (!telemetryFresh || raceFinished) return new List<string>();
            return EffectiveRaceRoster(raceRoster, null, false);
        }

        /// <summary>
        /// Matches case-insensitively and returns the roster's own trimmed spelling. Example:
        /// roster ["Ann"] with actual " ANN " returns "Ann". It returns null for a null roster, a
        /// blank driver or no match.
        /// </summary>
        public static string ResolveEffectiveRaceDriver(IList<string> roster, string actualDriver)
        {
            if (roster == null || string.IsNullOrWhiteSpace(actualDriver)) return null;
            string actual = actualDriver.Trim();
            foreach (string raw in roster)
                if (!string.IsNullOrWhiteSpace(raw) && string.Equals(raw.Trim(), actual, StringComparison.OrdinalIgnoreCase))
                    return raw.Trim();
            return null;
        }

        /// <summary>
        /// Writes an information line only when the advice fingerprint changes, so identical advice
        /// is logged once. The fingerprint covers the reason ("GEEN" when empty), stint laps,
        /// stops, upper-cased driver and tyres, risk and hold reason. A change only in message,
        /// confidence or telemetry values therefore writes nothing.
        /// </summary>
        private void LogNativePlanAdviceLocked(NativePlanAutomaticData data)
        {
            if (_context == null || _context.Logger == null || data == null) return;
            string message = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.AdviceMessage") ?? string.Empty, CultureInfo.InvariantCulture).Trim();
            string reason = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanReason") ?? string.Empty, CultureInfo.InvariantCulture).Trim();
            // The lap count is the LiveTrend sample count, or 0 when there is no trend.
            int laps = data.LiveTrend != null ? data.LiveTrend.SampleCount : 0;
            int recommendedStint = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.SuggestedStintLaps"), 0);
            int stops = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.SuggestedRemainingStops"), 0);
            string confidence = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty, CultureInfo.InvariantCulture);
            string decisionRisk = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.DecisionMarginLevel") ?? string.Empty, CultureInfo.InvariantCulture);
            string holdReason = NativePlanProposalHoldReasonLocked();
            string nextDriver = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedNextDriver") ?? string.Empty, CultureInfo.InvariantCulture).Trim();
            string tyres = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedTyres") ?? string.Empty, CultureInfo.InvariantCulture).Trim();
            string fingerprint = (string.IsNullOrEmpty(reason) ? "GEEN" : reason)
                + "|" + recommendedStint.ToString(CultureInfo.InvariantCulture)
                + "|" + stops.ToString(CultureInfo.InvariantCulture)
                + "|" + nextDriver.ToUpperInvariant()
                + "|" + tyres.ToUpperInvariant()
                + "|" + decisionRisk
                + "|" + holdReason;
            if (string.Equals(fingerprint, _nativePlanAdviceLogFingerprint, StringComparison.Ordinal)) return;
            // The fingerprint is stored before writing, so a failing log call is not retried for
            // the same advice.
            _nativePlanAdviceLogFingerprint = fingerprint;

            // Readings outside their valid range are printed as "onbekend". Fuel must be finite
            // and non-negative. Energy and tyre values must be finite and within 0 to 100.
            bool fuelKnown = !double.IsNaN(data.FuelLitres) && !double.IsInfinity(data.FuelLitres) && data.FuelLitres >= 0.0;
            bool energyKnown = !double.IsNaN(data.VirtualEnergyPercent) && !double.IsInfinity(data.VirtualEnergyPercent) && data.VirtualEnergyPercent >= 0.0 && data.VirtualEnergyPercent <= 100.0;
            bool tyreKnown = !double.IsNaN(data.TyreRemainingPercent) && !double.IsInfinity(data.TyreRemainingPercent) && data.TyreRemainingPercent >= 0.0 && data.TyreRemainingPercent <= 100.0;
            _context.Logger.Information("Planneradvies bijgewerkt: "
                + (string.IsNullOrEmpty(message) ? "GEEN ACTIEF ADVIES" : message)
                + " | reden=" + (string.IsNullOrEmpty(reason) ? "geen" : reason)
                + " | geldige ronden=" + laps.ToString(CultureInfo.InvariantCulture)
                + " | stint=" + recommendedStint.ToString(CultureInfo.InvariantCulture) + " r"
                + " | resterende stops=" + stops.ToString(CultureInfo.InvariantCulture)
                + " | zekerheid=" + (string.IsNullOrEmpty(confidence) ? "onbekend" : confidence)
                + " | beslisrisico=" + (string.IsNullOrEmpty(decisionRisk) ? "onbekend" : decisionRisk)
                + " | automatisering=" + _plannerAutomationMode
                + " | status=" + holdReason
                + " | rijder=" + (string.IsNullOrWhiteSpace(data.ActualDriver) ? "onbekend" : data.ActualDriver)
                + " | ronde=" + data.CurrentLap.ToString(CultureInfo.InvariantCulture)
                + " | fuel=" + (fuelKnown ? data.FuelLitres.ToString("0.0", CultureInfo.InvariantCulture) : "onbekend")
                + " | nrg=" + (energyKnown ? data.VirtualEnergyPercent.ToString("0.0", CultureInfo.InvariantCulture) : "onbekend")
                + " | banden=" + (tyreKnown ? data.TyreRemainingPercent.ToString("0.0", CultureInfo.InvariantCulture) : "onbekend"));
        }

        /// <summary>
        /// Adds stricter checks on top of visibility. The revision must be non-negative and the
        /// plan running. Telemetry must be fresh and at most 3 s old, and the proposal must have
        /// been observed with its telemetry within 3 s. The proposal session must equal the current
        /// one, and the phase must be "STINT" or the initial baseline case. Constraints must be
        /// known when requested, ReplanSafe must be set, and confidence must not be "LAAG".
        /// </summary>
        private bool NativePlanProposalCanApplyLocked(bool requireKnownConstraints)
        {
            if (PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AdviceWeatherBlocked"))) return false;
            if (!NativePlanProposalVisibleLocked() || _nativePlanProposalRevision < 0 || !_nativePlan.Running) return false;
            double age;
            bool telemetryFresh = NativePlanTelemetryFreshLocked(out age);
            string currentPhase = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.CurrentPhase") ?? string.Empty, CultureInfo.InvariantCulture);
            string reason = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanReason") ?? string.Empty, CultureInfo.InvariantCulture);
            string confidenceText = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty, CultureInfo.InvariantCulture);
            // The initial baseline case is reason exactly "EERSTE BASISPLAN" with a plan count of
            // 0. It is the only way to apply outside the "STINT" phase.
            bool initialBaselineRequest = string.Equals(reason, "EERSTE BASISPLAN", StringComparison.Ordinal)
                && PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.Count"), 0) == 0;
            bool constraintsKnown = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConstraintsKnown"));
            return telemetryFresh
                && age <= 3
                && (DateTime.UtcNow - _nativePlanProposalObservedUtc).TotalSeconds <= 3.0
                && (DateTime.UtcNow - _nativePlanProposalTelemetryUtc).TotalSeconds <= 3.0
                && string.Equals(_nativePlanProposalSession, _nativePlanSessionIdentity, StringComparison.Ordinal)
                && (currentPhase == "STINT" || initialBaselineRequest)
                && (!requireKnownConstraints || constraintsKnown)
                && PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSafe"))
                && !string.Equals(confidenceText, "LAAG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts view values into QueueProposal arguments. completedStints is CurrentNumber − 1,
        /// so a missing number gives −1, which is still accepted. A missing stop count defaults to
        /// −1 and is rejected.
        /// </summary>
        private bool QueueNativePlanProposalLocked(string automaticStatus)
        {
            int currentNumber = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.CurrentNumber"), 0);
            int completedStints = currentNumber - 1;
            int stops = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStops"), -1);
            int stintMinutes = (int)Math.Max(1.0, Math.Min(240.0, Math.Round(Convert.ToDouble(
                _nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStintSeconds"),
                CultureInfo.InvariantCulture) / 60.0)));
            // Pit seconds are rounded and clamped to 0–1800.
            int pitSeconds = (int)Math.Max(0.0, Math.Min(1800.0, Math.Round(Convert.ToDouble(
                _nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedPitSeconds"), CultureInfo.InvariantCulture))));
            string driver = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedNextDriver") ?? string.Empty, CultureInfo.InvariantCulture);
            string tyres = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedTyres") ?? string.Empty, CultureInfo.InvariantCulture).ToLowerInvariant();
            // The lower-cased tyre text is tested in order for "4 band", "2 links" and "2 rechts",
            // and the first match wins. Text with both "4 band" and "2 links" gives "all". No
            // match gives "none".
            string tyreMode = tyres.IndexOf("4 band", StringComparison.Ordinal) >= 0 ? "all"
                : (tyres.IndexOf("2 links", StringComparison.Ordinal) >= 0 ? "left"
                    : (tyres.IndexOf("2 rechts", StringComparison.Ordinal) >= 0 ? "right" : "none"));
            string decisionId = NativePlanJournalDecisionIdLocked();
            // Without a journal id, a fresh 24-character GUID fragment is used, so QueueProposal
            // always receives an id.
            if (decisionId == null)
            {
                decisionId = Guid.NewGuid().ToString("N").Substring(0, 24);
            }
            // Invalid counts short-circuit before QueueProposal, and the state below changes only
            // after the queue accepts.
            if (completedStints < -1 || stops < 0 || !_nativePlan.QueueProposal(_nativePlanProposalRevision,
                completedStints, stops, stintMinutes, pitSeconds, driver, tyreMode, decisionId)) return false;
            // Marks the journal decision as pending and not a continuation. It records the current
            // fingerprint, decision key and revision as dismissed and stamps the handled time,
            // which feeds handledSeconds in the visibility check.
            _nativePlanJournalPendingId = decisionId;
            _nativePlanJournalPendingRaceId = NativePlanJournalRaceIdLocked();
            _nativePlanJournalPendingContinuation = false;
            _nativePlanProposalDismissedFingerprint = _nativePlanProposalFingerprint;
            _nativePlanProposalDismissedDecisionKey = NativePlanProposalDecisionKeyLocked(stops);
            _nativePlanProposalDismissedRevision = _nativePlanProposalRevision;
            _nativePlanProposalLastHandledUtc = DateTime.UtcNow;
            _nativePlanProposalActionStatus = automaticStatus;
            return true;
        }

        /// <summary>
        /// Every condition must hold. Telemetry must be fresh with an age of 0–3 s. The driver must
        /// be the confirmed local driver and the pit exit must be known. The timeline must be
        /// exhausted, with count 1–99 and all stints confirmed. There must be one driver, the same
        /// driver, not in the pit, and a race not finished. Example: count 3 with 2 confirmed gives
        /// false.
        /// </summary>
        public static bool SoloContinuationEligible(bool fresh, double age, bool localDriver, bool exitKnown,
            bool exhausted, int count, int confirmed, int driverCount, bool sameDriver, bool inPit, bool finished)
        {
            return fresh && age >= 0.0 && age <= 3.0 && localDriver && exitKnown && exhausted
                && count > 0 && count < 100 && confirmed == count
                && driverCount == 1 && sameDriver && !inPit && !finished;
        }

        /// <summary>
        /// When a one-driver plan has run out, queues one more stint for the local driver. This
        /// happens once per plan revision and only while no journal decision is pending.
        /// </summary>
        private void TryQueueSoloContinuationLocked(NativePlanAutomaticData data)
        {
            int count = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.Count"), 0);
            int confirmed = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ConfirmedCompletedCount"), 0);
            string localDriver = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.Driver01Name") ?? string.Empty,
                CultureInfo.InvariantCulture);
            bool exitKnown = !double.IsNaN(data.LastPitExitElapsedSeconds) && !double.IsInfinity(data.LastPitExitElapsedSeconds)
                && data.LastPitExitElapsedSeconds >= 0.0;
            bool eligible = data.RaceSession && SoloContinuationEligible(data.TelemetryFresh, data.TelemetryAgeSeconds,
                LocalComputerIsConfirmedDriverLocked(), exitKnown,
                PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.TimelinePlanExhausted")), count, confirmed,
                PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.DriverCount"), 0),
                !string.IsNullOrWhiteSpace(data.ActualDriver) && string.Equals(data.ActualDriver.Trim(), localDriver, StringComparison.OrdinalIgnoreCase),
                data.InPitLane, data.RaceFinished) && _nativePlan.Running;
            if (!eligible) return;
            // A missing revision reads as −1 and stops here. The same revision as the last
            // continuation also stops here, which prevents queuing twice.
            long revision = Convert.ToInt64(_nativePlanView.Value("DalroLia.Team.Plan.Revision") ?? -1L, CultureInfo.InvariantCulture);
            if (revision < 0 || revision == _nativePlanSoloContinuationRevision || !string.IsNullOrEmpty(_nativePlanJournalPendingId)) return;
            // Remaining time comes from the plan timeline, then from race time left. If neither is
            // positive and finite, the stint is 60 minutes.
            double timelineRemaining = Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.CurrentRemainingSeconds") ?? 0.0,
                CultureInfo.InvariantCulture);
            if (double.IsNaN(timelineRemaining) || double.IsInfinity(timelineRemaining) || timelineRemaining <= 0.0)
                timelineRemaining = data.RaceTimeLeftSeconds;
            // Minutes are rounded up and clamped to 1–240. Example: 3601 s gives 61.
            int stintMinutes = double.IsNaN(timelineRemaining) || double.IsInfinity(timelineRemaining) || timelineRemaining <= 0.0
                ? 60 : (int)Math.Max(1.0, Math.Min(240.0, Math.Ceiling(timelineRemaining / 60.0)));
            // The id is built from the race key and revision plus a "solo-continuation-" label
            // carrying the count.
            string decisionId = PlannerDecisionJournal.DecisionId(
                _nativePlanJournalRaceKey + "|" + revision.ToString(CultureInfo.InvariantCulture), "solo-continuation-" + count.ToString(CultureInfo.InvariantCulture));
            // Queues count completed stints with zero stops, zero pit seconds and tyre mode "none"
            // for the local driver.
            if (!_nativePlan.QueueProposal(revision, count, 0, stintMinutes, 0, localDriver, "none", decisionId)) return;
            // Marks the pending decision as a continuation. The dismissed key reuses the current
            // decision key instead of deriving one from stops.
            _nativePlanSoloContinuationRevision = revision;
            _nativePlanJournalPendingId = decisionId;
            _nativePlanJournalPendingRaceId = NativePlanJournalRaceIdLocked();
            _nativePlanJournalPendingContinuation = true;
            _nativePlanProposalActionStatus = "SOLO VERVOLGSTINT WORDT OPGESLAGEN";
            _nativePlanProposalDismissedFingerprint = _nativePlanProposalFingerprint;
            _nativePlanProposalDismissedDecisionKey = _nativePlanProposalDecisionKey;
            _nativePlanProposalDismissedRevision = revision;
            // The journal entry is written only when both the journal and the race id exist.
            // Failures are logged, and the proposal that was already queued stands.
            try
            {
                if (_nativePlanDecisionJournal != null && _nativePlanJournalPendingRaceId != null)
                    _nativePlanDecisionJournal.Append("SOLO_CONTINUATION_QUEUED", decisionId, new Dictionary<string, object>
                    {
                        { "raceId", _nativePlanJournalPendingRaceId }, { "expectedRevision", revision },
                        { "completedStints", confirmed }, { "nextStint", count + 1 },
                        { "pitExitElapsedSeconds", data.LastPitExitElapsedSeconds }, { "strategyChoice", false }
                    }, DateTime.UtcNow);
            }
            catch (Exception ex) { if (_context != null && _context.Logger != null) _context.Logger.Error("Solo-vervolgstint kon niet lokaal worden gelogd.", ex); }
        }

        /// <summary>
        /// Acts only in "auto-safe" mode with known constraints. It skips a fingerprint that was
        /// already auto-applied. On a successful queue it records AUTO_APPLY_QUEUED and remembers
        /// the fingerprint, so the same proposal is not applied twice.
        /// </summary>
        private void TryApplySafeAutomaticProposalLocked()
        {
            if (!string.Equals(_plannerAutomationMode, "auto-safe", StringComparison.Ordinal)) return;
            if (!NativePlanProposalCanApplyLocked(true)) return;
            string fingerprint = _nativePlanProposalFingerprint;
            if (string.IsNullOrEmpty(fingerprint) || string.Equals(fingerprint, _nativePlanLastAutomaticFingerprint, StringComparison.Ordinal)) return;
            string confidence = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty, CultureInfo.InvariantCulture);
            string decisionRisk = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.DecisionMarginLevel") ?? string.Empty, CultureInfo.InvariantCulture);
            // Counts how long the proposal has been stable since it was first seen, or 0 if it has
            // not been seen.
            double stableSeconds = _nativePlanProposalFirstSeenUtc == DateTime.MinValue ? 0.0 : (DateTime.UtcNow - _nativePlanProposalFirstSeenUtc).TotalSeconds;
            bool eligible = SafeAutomaticProposalEligible(
                stableSeconds,
                confidence,
                decisionRisk,
                PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AutoSafetyCarActive")),
                PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AutoYellowFlag")),
                PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.AutoInPitLane")));
            if (!eligible) return;
            if (QueueNativePlanProposalLocked("VEILIG AUTOMATISCH // PLAN WORDT VOOR HET TEAM OPGESLAGEN"))
            {
                RecordNativePlanDecisionLocked("AUTO_APPLY_QUEUED");
                _nativePlanLastAutomaticFingerprint = fingerprint;
                // The fixed HOOG/LAAG values in the message match what
                // SafeAutomaticProposalEligible requires for this path.
                if (_context != null && _context.Logger != null) _context.Logger.Information("Plannerbesluit automatisch toegepast: " + fingerprint + " | zekerheid=HOOG | beslisrisico=LAAG");
            }
        }

        /// <summary>
        /// Requires at least 10 s of stability, no safety car, no yellow flag and not being in the
        /// pit lane. Confidence must be "HOOG" and risk "LAAG", compared case-insensitively.
        /// Example: 9.9 s gives false.
        /// </summary>
        public static bool SafeAutomaticProposalEligible(double stableSeconds, string confidence, string decisionRisk,
            bool safetyCar, bool yellow, bool inPitLane)
        {
            return stableSeconds >= 10.0
                && !safetyCar
                && !yellow
                && !inPitLane
                && string.Equals(confidence, "HOOG", StringComparison.OrdinalIgnoreCase)
                && string.Equals(decisionRisk, "LAAG", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overload without lap data. It passes lap 0 and a NaN lap time, so the lap-based estimate
        /// is never used.
        /// </summary>
        public static double StableRaceElapsedSeconds(double planTotalSeconds, double raceTimeLeftSeconds,
            double raceClockStartTimeLeft, bool raceDurationReliable, double previousRaceTimeLeftSeconds,
            double previousRaceElapsedSeconds)
        {
            return StableRaceElapsedSeconds(planTotalSeconds, raceTimeLeftSeconds, raceClockStartTimeLeft,
                raceDurationReliable, previousRaceTimeLeftSeconds, previousRaceElapsedSeconds, 0, double.NaN);
        }

        /// <summary>
        /// The first usable source wins. The order is: a reliable start clock, then the previous
        /// elapsed time plus the drop in time left, then a lap-based estimate, then plan total
        /// minus time left, then an unreliable start clock, and finally 0. An invalid plan total or
        /// time left returns 0 directly.
        /// </summary>
        public static double StableRaceElapsedSeconds(double planTotalSeconds, double raceTimeLeftSeconds,
            double raceClockStartTimeLeft, bool raceDurationReliable, double previousRaceTimeLeftSeconds,
            double previousRaceElapsedSeconds, int currentLap, double referenceLapSeconds)
        {
            if (double.IsNaN(planTotalSeconds) || double.IsInfinity(planTotalSeconds) || planTotalSeconds < 0.0
                || double.IsNaN(raceTimeLeftSeconds) || double.IsInfinity(raceTimeLeftSeconds) || raceTimeLeftSeconds < 0.0)
                return 0.0;
            double elapsed;
            if (raceDurationReliable && !double.IsNaN(raceClockStartTimeLeft)
                && !double.IsInfinity(raceClockStartTimeLeft) && raceClockStartTimeLeft >= raceTimeLeftSeconds)
                elapsed = raceClockStartTimeLeft - raceTimeLeftSeconds;
            else if (!double.IsNaN(previousRaceElapsedSeconds) && !double.IsInfinity(previousRaceElapsedSeconds)
                && previousRaceElapsedSeconds >= 0.0 && !double.IsNaN(previousRaceTimeLeftSeconds)
                && !double.IsInfinity(previousRaceTimeLeftSeconds) && previousRaceTimeLeftSeconds >= 0.0)
                elapsed = previousRaceElapsedSeconds + (previousRaceTimeLeftSeconds - raceTimeLeftSeconds);
            else if (currentLap > 1 && !double.IsNaN(referenceLapSeconds) && !double.IsInfinity(referenceLapSeconds)
                && referenceLapSeconds >= 20.0 && referenceLapSeconds <= 1800.0)
            {
                // Example: lap 5 with 90 s laps gives an offset of 360. With 3250 s left, 3610
                // rounds to 3600 on a 300 s grid, a difference of 10. If 10 is within
                // MaximumMenuHoldSeconds, elapsed is 350; otherwise it is 360.
                double lapOffset = (currentLap - 1) * referenceLapSeconds;
                double roundedStart = Math.Round((raceTimeLeftSeconds + lapOffset) / 300.0) * 300.0;
                elapsed = roundedStart >= raceTimeLeftSeconds && Math.Abs(roundedStart - (raceTimeLeftSeconds + lapOffset)) <= MaximumMenuHoldSeconds
                    ? roundedStart - raceTimeLeftSeconds : lapOffset;
            }
            else if (raceTimeLeftSeconds <= planTotalSeconds + 300.0)
                elapsed = planTotalSeconds - raceTimeLeftSeconds;
            else if (!double.IsNaN(raceClockStartTimeLeft) && !double.IsInfinity(raceClockStartTimeLeft)
                && raceClockStartTimeLeft >= raceTimeLeftSeconds)
                elapsed = raceClockStartTimeLeft - raceTimeLeftSeconds;
            else elapsed = 0.0;
            // Clamps the result to 0–172800 s, which is 48 hours.
            return Math.Max(0.0, Math.Min(172800.0, elapsed));
        }
    }
}
