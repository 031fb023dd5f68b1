/*
 * Holds a team stint plan's live tracking state and replan proposal state, and changes them under
 * lock (_sync) from the public entry points. Saving the member name clears the plan and restarts
 * the plan and the online team feed. The reset helpers put pit, race-clock, pace, traffic and
 * consumption tracking back to their starting values. The proposal methods read plan view values
 * and build a fingerprint and a decision key from them. Those two values decide whether a proposal
 * is open, dismissed or ready to show. The journal methods append pit, race-end and server-outcome
 * records, and a failure there is logged and does not stop the flow.
 */
using DalroLia.V2.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        private const string PreviewToken = "0000000000000000000000000000000000000000000000000000000000000000";
        private const double MaximumMenuHoldSeconds = 600d;
        private NativePlanDriverTimeTracker _nativeDriverTimeTracker;
        private IModuleContext _context;
        private IModuleContentTelemetryReader _contentTelemetry;
        private TeamPitwallOfflineState _state;
        private TeamPitwallPreviewSettingsStore _settingsStore;
        private TeamPitwallDriverShareSettingsStore _driverShareSettingsStore;
        private TeamPitwallCredentialVault _credentialVault;
        private PlannerInvitationVault _plannerVault;
        private TeamMemberProfile _memberProfile;
        private ModuleTeamLeaderboardSnapshot _latestTeamCars;
        private ModuleTeamLiveSnapshot _lastLiveOnlineTelemetry;
        private string _nativePlanEvent;
        private string _nativePlanTeam;
        private string _nativePlanPacket;
        private int _nativePlanPage;
        private string _nativePlanMenuType;
        private DateTime _nativePlanCheck;
        private bool _nativePlanPitInitialized;
        private bool _nativePlanPitTrackingArmed;
        private bool _nativePlanWasInPit;
        private int _nativePlanCompletedStints;
        private int _nativePlanConfirmedCompletedStints;
        private double _nativePlanLiveShiftSeconds;
        private bool _nativePlanPitTimingReliable;
        private DateTime _nativePlanPitLastSampleUtc;
        private string _nativePlanPitEntryDriver;
        private bool _nativePlanCurrentTyreSelectionKnown;
        private int _nativePlanCurrentChangedTyres;
        private string _nativePlanCurrentTyreCompound;
        private double _nativePlanShiftBeforePit;
        private double _nativePlanLastPitDeltaSeconds;
        private bool _nativePlanJournalPendingContinuation;
        private bool _nativePlanRaceDurationReliable;
        private bool _nativePlanRaceSessionActive;
        private bool _nativePlanRaceFinished;
        private int _nativePlanMissingRaceClockSamples;
        private bool _nativePlanOnTrackSeen;
        private string _nativePlanTrackKey;
        private string _nativePlanVehicleKey;
        private string _nativePlanActualDriver;
        private NativePlanTrafficSnapshot _nativePlanTraffic;
        /// <summary>
        /// Fingerprint of the replan proposal seen now, or null when none is available.
        /// ProposalDismissalMatches compares it with _nativePlanProposalDismissedFingerprint to
        /// decide whether the user already dismissed this exact proposal.
        /// </summary>
        private string _nativePlanProposalFingerprint;
        private string _nativePlanProposalDismissedFingerprint;
        /// <summary>
        /// Decision key of the proposal seen now. It leaves out revision, stint minutes and pit
        /// seconds, so a dismissal can still match when only those values change.
        /// </summary>
        private string _nativePlanProposalDecisionKey;
        private string _nativePlanProposalDismissedDecisionKey;
        private string _nativePlanProposalSession;
        private string _nativePlanLastAutomaticFingerprint;
        private string _nativePlanActionFingerprint;
        private string _nativePlanAdviceLogFingerprint;
        private bool _nativePlanActionUrgent;
        private string _nativePlanSessionIdentity;
        private string _nativePlanConsumptionSource;
        /// <summary>
        /// May be null. Every journal write in this class checks it first and skips the write when
        /// it is null.
        /// </summary>
        private PlannerDecisionJournal _nativePlanDecisionJournal;
        private bool _nativePlanPitObservationActive;
        private bool _nativePlanTimelineInitialized;
        private string _nativePlanLastConnectionFailure;
        /// <summary>
        /// Id of a decision that is waiting for a server outcome.
        /// PollNativePlanProposalOutcomeLocked does nothing while this is null or empty. It clears
        /// this field, the race id and the continuation flag once a matching outcome arrives.
        /// </summary>
        private string _nativePlanJournalPendingId;
        private string _nativePlanJournalPendingRaceId;
        private int _nativePlanPreviousLap;
        private int _nativePlanPitStops;
        private int _nativePlanLastPaceLap;
        private int _nativePlanPacePitStops;
        private int _nativePlanPaceFuelLap;
        private int _nativePlanPaceTyreLap;
        private string _nativePlanPaceDriver;
        private bool _nativePlanPaceDriverChanged;
        private bool _nativePlanStrategyHistorySaved;
        /// <summary>
        /// Counted by ObserveAdviceDecisionLocked. The start class position is recorded only once,
        /// at the first decision that can see a player car in the traffic snapshot.
        /// </summary>
        private int _nativePlanAdviceAccepted;
        private int _nativePlanAdviceRejected;
        private int _nativePlanAdviceStartClassPosition;
        private string _nativePlanAutomaticPitSeedFingerprint;
        private string _nativePlanBrakeZoneTrack;
        private bool _nativePlanPitRawState;
        private int _nativePlanPitRawSamples;
        private bool _nativePlanConfirmedInPit;
        private PitStopMemoryStore _pitStopMemoryStore;
        private string _practiceLoggedBlocker;
        private long _pitPassageLoggedSequence;
        private string _pitPassageUiSummary;
        private string _pitEvidenceSourceLogKey;
        private bool _plannerApprovalBusy;
        private TeamPitwallLocalCoordinator _localCoordinatorForTest;
        private TeamPitwallLocalServerPackageStatus _serverPackage;
        private TeamPitwallLocalServerPreviewHost _serverHost;
        private ITeamPitwallLiveSpeedSession _liveSpeedSession;
        private double _minimumDriverMinutes;
        private bool _running;
        private long _sequence;
        /// <summary>
        /// Returns one setting, "member-name", limited to 80 characters. Its value is empty while
        /// there is no member profile, and it is read under the lock so the name and the profile
        /// check agree.
        /// </summary>
        public IList<ModuleTextSetting> GetTextSettings() { lock (_sync) return new List<ModuleTextSetting> { new ModuleTextSetting { SettingId = "member-name", Title = "2. Eigen coureursnaam", Description = "Vul je naam in zoals je team je herkent en sla hem op.", Value = _memberProfile == null ? string.Empty : _memberProfile.Name, MaximumLength = 80 } }; }
        public ModuleActionResult SetTextSetting(string settingId, string value)
        {
            lock (_sync)
            {
                // Any other setting id, or a missing profile, fails before anything is changed.
                if (settingId != "member-name" || _memberProfile == null) return ModuleActionResult.Failed("Lidprofiel niet beschikbaar.");
                try
                {
                    // The name is saved first, so an exception from SaveName reaches the catch
                    // before the plan is cleared or any feed restarts. Both feeds are stopped and
                    // cleared before they start again, so the new connection uses the new name.
                    _memberProfile.SaveName(value); ClearNativePlanLocked(); StopOnlineTeamFeedLocked(); StartNativePlanLocked(); StartOnlineTeamFeedLocked();
                    return ModuleActionResult.Succeeded("Naam opgeslagen. De Pitwall verbindt automatisch zodra ook team en teamcode bekend zijn.");
                }
                catch { return ModuleActionResult.Failed("Naam opslaan mislukt. Gebruik 1 tot 80 tekens zonder regeleinden."); }
            }
        }
        /// <summary>
        /// Puts per-race live tracking back to its starting values: NaN for unknown seconds and
        /// litres, -1 for stint and revision markers, DateTime.MinValue for timestamps, and zero
        /// for counters. It leaves the menu packet, page, selection, session continuity and
        /// proposal state alone, because ClearNativePlanLocked resets those.
        /// </summary>
        private void ResetNativePlanLiveLocked()
        {
            _nativePlanPitService.Reset(); _nativePlanPitObservationActive = false; _nativePlanTimelineInitialized = false; _practiceLapTracker.Reset(); _pitLossEvidenceTracker.Reset(); _pitEvidenceLoggedSamples = -1; _pitPassageUiSummary = null; _pitPassageUiUtc = DateTime.MinValue; _pitEvidenceSourceLogKey = null; _pitEvidenceSourceLogUtc = DateTime.MinValue; _nativePlanPitInitialized = false; _nativePlanPitTrackingArmed = false; _nativePlanWasInPit = false;
            _nativePlanPitStint = -1; _nativePlanCompletedStints = 0; _nativePlanConfirmedCompletedStints = 0; _nativePlanLiveShiftSeconds = 0;
            _nativePlanPitEntryElapsedSeconds = double.NaN; _nativePlanPitPlannedSeconds = double.NaN; _nativePlanShiftBeforePit = 0; _nativePlanPitTimingReliable = false; _nativePlanPitLastSampleUtc = DateTime.MinValue; _nativePlanPitEntryFuelLitres = double.NaN; _nativePlanPitEntryDriver = null; _nativePlanPitTyres = "unknown"; _nativePlanCurrentTyreSelectionKnown = false; _nativePlanCurrentChangedTyres = 0; _nativePlanCurrentTyreCompound = null; _nativePlanCurrentDamageRepairSeconds = double.NaN; _nativePlanCurrentPenaltySeconds = double.NaN; _nativePlanPitDamageRepairSeconds = double.NaN; _nativePlanLastPitDeltaSeconds = 0; _nativePlanPreviousRaceTimeLeft = double.NaN; _nativePlanRaceClockStartTimeLeft = double.NaN; _nativePlanRaceElapsedSeconds = double.NaN; _nativePlanRaceDurationReliable = false; _nativePlanLastCompletedStintEndSeconds = double.NaN; _nativePlanLastPitExitElapsedSeconds = double.NaN; _nativePlanObservedStintStarts.Clear(); _nativePlanObservedStintEnds.Clear();
            // A new journal race key is made on every reset. So NativePlanJournalRaceIdLocked
            // gives a different race id after each reset, even when the session identity stays the
            // same.
            _nativePlanSoloContinuationRevision = -1L; _nativePlanJournalPendingContinuation = false; _nativePlanRaceFinished = false; _nativePlanMissingRaceClockSamples = 0; _nativePlanOnTrackSeen = false; _nativePlanSessionIdentity = null; _nativePlanJournalRaceKey = Guid.NewGuid().ToString("N"); _nativePlanJournalPendingId = null; _nativePlanJournalPendingRaceId = null;
            _nativePlanPreviousLap = 0; _nativePlanPitStops = 0; _nativePlanLastPitSeconds = double.NaN; _nativePlanLastPaceLap = 0; _nativePlanPacePitStops = 0; _nativePlanPaceFuelLap = 0; _nativePlanPaceFuelLitres = double.NaN; _nativePlanPaceTyreLap = 0; _nativePlanPaceTyreRemaining = double.NaN; _nativePlanPaceDriver = null; _nativePlanPaceDriverChanged = false; _nativePlanLiveTrend.Reset(); _nativePlanDriverComparison.Reset(); _nativePlanRaceReport.Reset(); _nativePlanStrategyHistorySaved = false; _nativePlanAdviceAccepted = 0; _nativePlanAdviceRejected = 0; _nativePlanAdviceStartClassPosition = 0; _nativePlanAutomaticPitSeedFingerprint = null; _nativePlanFinishResetRevision = -1L;
            _nativePlanBrakeZoneArmed = true; _nativePlanBrakeZoneTrack = null; _nativePlanTraffic = null; _nativePlanTrafficUtc = DateTime.MinValue; _nativePlanActionFingerprint = null; _nativePlanActionStartedUtc = DateTime.MinValue; _nativePlanNoActionSinceUtc = DateTime.MinValue; _nativePlanActionUrgent = false; _nativePlanAdviceLogFingerprint = null;
            _nativePlanPitRawState = false; _nativePlanPitRawSamples = 0; _nativePlanConfirmedInPit = false;
            ResetConsumptionLocked();
            _nativePlanLapQuality.Reset();
        }
        /// <summary>
        /// Forgets which consumption source was chosen and clears all three estimators, so the next
        /// samples can pick a source again from a clean start.
        /// </summary>
        private void ResetConsumptionLocked() { _nativePlanConsumptionSource = null; _nativePlanFuelEstimator.Reset(); _onlineFuelEstimator.Reset(); _virtualEnergyEstimator.Reset(); }
        /// <summary>
        /// Full disconnect. It stops the plan, clears paging and menu state, then resets live
        /// tracking, session continuity and the proposal, and shows the view as not connected.
        /// </summary>
        private void ClearNativePlanLocked() { _nativePlan.Stop(); _nativePlanPacket = null; _nativePlanPage = 0; _nativePlanSelected = -1; _nativePlanMenuType = null; _nativePlanMenuRow = -1; ResetNativePlanLiveLocked(); _nativePlanSessionContinuity.Clear(); _nativePlanTelemetryUtc = DateTime.MinValue; ClearNativePlanProposalLocked(); _nativePlanRaceSessionActive = false; _nativePlanView.Clear("Stintplan niet verbonden"); }
        /// <summary>
        /// Clears both the current and the dismissed proposal state. The no-proposal branch of
        /// UpdateNativePlanProposalLocked keeps the dismissed values, so only this method forgets
        /// an earlier dismissal.
        /// </summary>
        private void ClearNativePlanProposalLocked()
        {
            _nativePlanProposalRevision = -1L; _nativePlanProposalFingerprint = null; _nativePlanProposalDismissedFingerprint = null; _nativePlanProposalDecisionKey = null; _nativePlanProposalDismissedDecisionKey = null; _nativePlanProposalDismissedRevision = -1L;
            _nativePlanProposalSession = null; _nativePlanProposalObservedUtc = DateTime.MinValue; _nativePlanProposalTelemetryUtc = DateTime.MinValue; _nativePlanProposalFirstSeenUtc = DateTime.MinValue; _nativePlanProposalDecisionFirstSeenUtc = DateTime.MinValue; _nativePlanProposalLastHandledUtc = DateTime.MinValue; _nativePlanLastAutomaticFingerprint = null; _nativePlanProposalActionStatus = string.Empty;
        }
        /// <summary>
        /// True only for a bool true or a non-zero int or long. A null, a double, or a string such
        /// as "true" gives false.
        /// </summary>
        private static bool PlanBool(object value) { return value is bool && (bool)value || value is int && (int)value != 0 || value is long && (long)value != 0L; }
        /// <summary>
        /// Gives the fallback for null, for values that cannot be converted and for overflow.
        /// Doubles are rounded to the nearest even integer, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static int PlanInt(object value, int fallback) { try { return value == null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch { return fallback; } }
        /// <summary>
        /// Returns null unless a replan is available, the revision converts to a long and the
        /// suggested stops are 0 or more. When stops are missing, PlanInt gives -1, which also
        /// leads to null.
        /// </summary>
        private string NativePlanProposalFingerprintLocked()
        {
            if (!PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanAvailable")))
                return null;
            if (_nativePlanView.Value("DalroLia.Team.Plan.Revision") == null)
                return null;
            long revision;
            try { revision = Convert.ToInt64(_nativePlanView.Value("DalroLia.Team.Plan.Revision"), CultureInfo.InvariantCulture); }
            catch { return null; }
            int stops = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStops"), -1);
            // Stint seconds are turned into whole minutes and clamped to 1..240, and a missing
            // value counts as 60 s, which gives 1 minute. Example: 2730 s is 45.5 min, which
            // rounds to 46, and 20000 s is clamped to 240.
            int minutes = (int)Math.Max(1d, Math.Min(240d, Math.Round(Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStintSeconds") ?? 60d, CultureInfo.InvariantCulture) / 60d)));
            // Pit seconds are rounded and clamped to 0..1800, and a missing value counts as 60.
            int pit = (int)Math.Max(0d, Math.Min(1800d, Math.Round(Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedPitSeconds") ?? 60d, CultureInfo.InvariantCulture))));
            if (stops < 0)
                return null;
            string reason = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanReason") ?? string.Empty, CultureInfo.InvariantCulture);
            string driver = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedNextDriver") ?? string.Empty, CultureInfo.InvariantCulture);
            string tyres = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedTyres") ?? string.Empty, CultureInfo.InvariantCulture);
            // Driver and tyres are trimmed and upper-cased, but the reason is used as it is.
            // Example: revision 7, reason R, 2 stops, 46 min, 58 s pit, driver " ab ", tyres
            // "soft" gives "7|R|2|46|58|AB|SOFT".
            return revision.ToString(CultureInfo.InvariantCulture) + "|" + reason + "|" + stops.ToString(CultureInfo.InvariantCulture) + "|" + minutes.ToString(CultureInfo.InvariantCulture) + "|" + pit.ToString(CultureInfo.InvariantCulture) + "|" + driver.Trim().ToUpperInvariant() + "|" + tyres.Trim().ToUpperInvariant();
        }
        /// <summary>
        /// Leaves out revision, stint minutes and pit seconds. Negative numbers are clamped to 0
        /// and nulls become empty. Example: (3, "rain ", 2, 3, null, "wet") gives
        /// "3|RAIN|2&gt;3||WET".
        /// </summary>
        public static string ProposalDecisionKey(int currentNumber, string reason, int plannedStops, int suggestedStops, string driver, string tyres)
        {
            return Math.Max(0, currentNumber).ToString(CultureInfo.InvariantCulture) + "|" + (reason ?? string.Empty).Trim().ToUpperInvariant() + "|" + Math.Max(0, plannedStops).ToString(CultureInfo.InvariantCulture) + ">" + Math.Max(0, suggestedStops).ToString(CultureInfo.InvariantCulture) + "|" + (driver ?? string.Empty).Trim().ToUpperInvariant() + "|" + (tyres ?? string.Empty).Trim().ToUpperInvariant();
        }
        /// <summary>
        /// The override replaces the planned stop count read from the view. Unlike the fingerprint,
        /// missing values here become 0 instead of cancelling the key.
        /// </summary>
        private string NativePlanProposalDecisionKeyLocked(int? plannedStopsOverride)
        {
            if (!PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanAvailable"))) return null;
            int current = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.CurrentNumber"), 0);
            int planned = plannedStopsOverride.HasValue ? plannedStopsOverride.Value : PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ReplanPlannedStops"), 0);
            int suggested = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedStops"), 0);
            string reason = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanReason") ?? string.Empty, CultureInfo.InvariantCulture);
            string driver = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedNextDriver") ?? string.Empty, CultureInfo.InvariantCulture);
            string tyres = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSuggestedTyres") ?? string.Empty, CultureInfo.InvariantCulture);
            return ProposalDecisionKey(current, reason, planned, suggested, driver, tyres);
        }
        /// <summary>
        /// Brings proposal tracking in line with the current plan view. With no fingerprint it
        /// clears the tracking fields, but keeps the dismissal, action status and first-seen time.
        /// A new decision key restarts the decision stability clock. A new fingerprint also
        /// restarts the proposal clock, takes the revision and session, and clears the action
        /// status.
        /// </summary>
        private void UpdateNativePlanProposalLocked()
        {
            string fingerprint = NativePlanProposalFingerprintLocked();
            if (string.IsNullOrEmpty(fingerprint))
            {
                _nativePlanProposalRevision = -1L; _nativePlanProposalFingerprint = null; _nativePlanProposalDecisionKey = null; _nativePlanProposalDecisionFirstSeenUtc = DateTime.MinValue; _nativePlanProposalSession = null; _nativePlanProposalObservedUtc = DateTime.MinValue; _nativePlanProposalTelemetryUtc = DateTime.MinValue;
                return;
            }
            string decisionKey = NativePlanProposalDecisionKeyLocked(null);
            if (!string.Equals(_nativePlanProposalDecisionKey, decisionKey, StringComparison.Ordinal)) _nativePlanProposalDecisionFirstSeenUtc = DateTime.UtcNow;
            _nativePlanProposalDecisionKey = decisionKey;
            if (!string.Equals(_nativePlanProposalFingerprint, fingerprint, StringComparison.Ordinal))
            {
                _nativePlanProposalFingerprint = fingerprint;
                // Reads the same revision value the fingerprint already parsed. The catch sets -1,
                // which makes revision-based dismissal matching impossible.
                try { _nativePlanProposalRevision = Convert.ToInt64(_nativePlanView.Value("DalroLia.Team.Plan.Revision"), CultureInfo.InvariantCulture); }
                catch { _nativePlanProposalRevision = -1L; }
                _nativePlanProposalSession = _nativePlanSessionIdentity;
                _nativePlanProposalActionStatus = string.Empty;
                _nativePlanProposalFirstSeenUtc = DateTime.UtcNow;
            }
            // Refreshed on every call that has a fingerprint, so these timestamps show when the
            // proposal was last confirmed, not when it first appeared.
            _nativePlanProposalObservedUtc = DateTime.UtcNow; _nativePlanProposalTelemetryUtc = _nativePlanTelemetryUtc;
        }
        /// <summary>
        /// A dismissal matches on an exact fingerprint, or on the same decision key within the same
        /// revision when that revision is 0 or more. Example: dismissed at revision 7, then at
        /// revision 7 only the minutes change, so it still matches. At revision 8 it no longer
        /// matches.
        /// </summary>
        public static bool ProposalDismissalMatches(string fingerprint, string decisionKey, long revision, string dismissedFingerprint, string dismissedDecisionKey, long dismissedRevision)
        {
            if (string.IsNullOrEmpty(fingerprint) || string.IsNullOrEmpty(decisionKey)) return false;
            if (string.Equals(fingerprint, dismissedFingerprint, StringComparison.Ordinal)) return true;
            return revision >= 0L && revision == dismissedRevision && string.Equals(decisionKey, dismissedDecisionKey, StringComparison.Ordinal);
        }
        /// <summary>
        /// Returns false when the proposal is not open. An urgent proposal shows at once. Otherwise
        /// it needs at least 90 s of stability and either no earlier handling (NaN or infinite) or
        /// at least 300 s since handling. Example: 120 s stable and handled 200 s ago gives false.
        /// </summary>
        public static bool ProposalPresentationEligible(bool open, bool urgent, double stableSeconds, double secondsSinceHandled) { if (!open) return false; if (urgent) return true; return stableSeconds >= 90d && (double.IsNaN(secondsSinceHandled) || double.IsInfinity(secondsSinceHandled) || secondsSinceHandled >= 300d); }
        /// <summary>
        /// Urgent only when the reason exactly equals one of five upper-case reason strings. The
        /// comparison is ordinal, so any difference in case or spacing makes it non-urgent.
        /// </summary>
        private bool NativePlanProposalUrgentLocked() { string r = Convert.ToString(_nativePlanView.Value("DalroLia.Team.Plan.ReplanReason") ?? string.Empty, CultureInfo.InvariantCulture); return string.Equals(r, "EERSTE BASISPLAN", StringComparison.Ordinal) || string.Equals(r, "BEREIK KORTER DAN STINT", StringComparison.Ordinal) || string.Equals(r, "RIJTIJDPLAN TEKORT", StringComparison.Ordinal) || string.Equals(r, "VERVOLGSTINT ONTBREEKT", StringComparison.Ordinal) || string.Equals(r, "COUREUR WIJKT AF", StringComparison.Ordinal); }
        /// <summary>
        /// Open needs both a fingerprint and a decision key, and no match against the stored
        /// dismissal.
        /// </summary>
        private bool NativePlanProposalOpenLocked() { return !string.IsNullOrEmpty(_nativePlanProposalFingerprint) && !string.IsNullOrEmpty(_nativePlanProposalDecisionKey) && !ProposalDismissalMatches(_nativePlanProposalFingerprint, _nativePlanProposalDecisionKey, _nativePlanProposalRevision, _nativePlanProposalDismissedFingerprint, _nativePlanProposalDismissedDecisionKey, _nativePlanProposalDismissedRevision); }
        /// <summary>
        /// Always counts the decision. The start class position is taken only while it is still 0,
        /// from the first player car with a positive class position. Without traffic data, a later
        /// decision tries again.
        /// </summary>
        private void ObserveAdviceDecisionLocked(bool accepted)
        {
            if (accepted) _nativePlanAdviceAccepted++; else _nativePlanAdviceRejected++;
            if (_nativePlanAdviceStartClassPosition > 0 || _nativePlanTraffic == null || _nativePlanTraffic.Cars == null) return;
            foreach (NativePlanTrafficCar car in _nativePlanTraffic.Cars) if (car != null && car.IsPlayer && car.ClassPosition > 0) { _nativePlanAdviceStartClassPosition = car.ClassPosition; return; }
        }
        /// <summary>
        /// Returns null for a missing, non-numeric, NaN or infinite value. Otherwise it returns a
        /// boxed double rounded to 2 decimals.
        /// </summary>
        private object NativePlanJournalNumberLocked(string property) { object value = _nativePlanView.Value("DalroLia.Team.Plan." + property); if (value == null) return null; double n; try { n = Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { return null; } return double.IsNaN(n) || double.IsInfinity(n) ? null : (object)Math.Round(n, 2); }
        /// <summary>
        /// Null without a session identity. The id joins the per-reset race key and the session, so
        /// each reset starts a separate journal race.
        /// </summary>
        private string NativePlanJournalRaceIdLocked() { return string.IsNullOrWhiteSpace(_nativePlanSessionIdentity) ? null : PlannerDecisionJournal.DecisionId(_nativePlanJournalRaceKey + "|" + _nativePlanSessionIdentity, "race"); }
        /// <summary>
        /// Also needs a decision key. It includes the proposal revision, which is -1 when unknown,
        /// so the same decision at another revision gets another id.
        /// </summary>
        private string NativePlanJournalDecisionIdLocked() { return string.IsNullOrWhiteSpace(_nativePlanSessionIdentity) || string.IsNullOrWhiteSpace(_nativePlanProposalDecisionKey) ? null : PlannerDecisionJournal.DecisionId(_nativePlanJournalRaceKey + "|" + _nativePlanSessionIdentity, _nativePlanProposalRevision.ToString(CultureInfo.InvariantCulture) + "|" + _nativePlanProposalDecisionKey); }
        /// <summary>
        /// Acts only when an outcome can be read and parsed and its id equals the pending id. Any
        /// other outcome leaves the pending state for the next poll.
        /// </summary>
        private void PollNativePlanProposalOutcomeLocked()
        {
            if (string.IsNullOrEmpty(_nativePlanJournalPendingId)) return;
            string id, status;
            long revision;
            string outcome;
            try { outcome = _nativePlan.ProposalOutcome; } catch { return; }
            if (!PlannerDecisionJournal.TryParseProposalOutcome(outcome, out id, out status, out revision) || !string.Equals(id, _nativePlanJournalPendingId, StringComparison.Ordinal)) return;
            // Writes an event only when the pending race id is set. SAVED maps to APPLY_CONFIRMED
            // with the server revision, REJECTED maps to APPLY_REJECTED, and any other status maps
            // to APPLY_FAILED. A logging failure is caught, so the state update below still runs.
            try { if (_nativePlanDecisionJournal != null) { Dictionary<string, object> data = new Dictionary<string, object> { { "raceId", _nativePlanJournalPendingRaceId }, { "serverRevision", status == "SAVED" ? (object)revision : null } }; if (_nativePlanJournalPendingRaceId != null) _nativePlanDecisionJournal.Append(status == "SAVED" ? "APPLY_CONFIRMED" : (status == "REJECTED" ? "APPLY_REJECTED" : "APPLY_FAILED"), id, data, DateTime.UtcNow); } } catch (Exception ex) { if (_context != null && _context.Logger != null) _context.Logger.Error("Plannerbevestiging kon niet lokaal worden gelogd.", ex); }
            // A saved non-continuation counts as an accepted advice. A status other than SAVED
            // clears the stored dismissal, so the same proposal can open again, and the message
            // says the current plan was kept.
            if (status == "SAVED") { if (!_nativePlanJournalPendingContinuation) ObserveAdviceDecisionLocked(true); _nativePlanProposalActionStatus = _nativePlanJournalPendingContinuation ? "SOLO VERVOLGSTINT OPGESLAGEN" : "PLANVOORSTEL DOOR TEAMSERVER OPGESLAGEN"; }
            else { _nativePlanProposalDismissedFingerprint = null; _nativePlanProposalDismissedDecisionKey = null; _nativePlanProposalDismissedRevision = -1L; _nativePlanProposalActionStatus = status == "REJECTED" ? "VOORSTEL VEROUDERD // HUIDIG PLAN BEHOUDEN" : "VOORSTEL NIET OPGESLAGEN // HUIDIG PLAN BEHOUDEN"; }
            // Every matched outcome ends the wait, whatever its status.
            _nativePlanJournalPendingId = null; _nativePlanJournalPendingRaceId = null; _nativePlanJournalPendingContinuation = false;
        }
        /// <summary>
        /// Needs both the journal and a race id. The completed stint is the tracked stint plus one.
        /// When no stint was linked at entry, planLinkedAtEntry is false and completedStint is
        /// null.
        /// </summary>
        private void RecordNativePlanPitLocked(double fuelAtExit)
        {
            string raceId = NativePlanJournalRaceIdLocked();
            if (_nativePlanDecisionJournal == null || raceId == null) return;
            try
            {
                Dictionary<string, object> data = PlannerDecisionJournal.PitObservation(_nativePlanPitStops, _nativePlanPitStint + 1, _nativePlanPreviousLap, _nativePlanLastPitSeconds, _nativePlanPitPlannedSeconds, _nativePlanPitEntryFuelLitres, fuelAtExit);
                data["planLinkedAtEntry"] = _nativePlanPitStint >= 0;
                if (_nativePlanPitStint < 0) data["completedStint"] = null;
                data["entryDriverObserved"] = _nativePlanPitEntryDriver;
                PlannerPitServiceReview pitReview = _nativePlanPitService.Snapshot();
                data["pitObservationId"] = pitReview.ObservationId;
                // Seconds that ValidLmuSeconds rejects are written as null, so unknown NaN values
                // do not reach the journal.
                data["entryPitMenuEstimateSeconds"] = ValidLmuSeconds(pitReview.EntryEstimateSeconds) ? (object)pitReview.EntryEstimateSeconds : null;
                data["serviceCorrelationStatus"] = pitReview.Status;
                data["serviceCorrelationReason"] = pitReview.Reason;
                data["requestedTyresAtEntry"] = _nativePlanPitTyres;
                data["estimatedRepairSecondsAtEntry"] = ValidLmuSeconds(_nativePlanPitDamageRepairSeconds) ? (object)_nativePlanPitDamageRepairSeconds : null;
                // The class position is written only from a traffic snapshot that is at most 3 s
                // old, and it uses the first player car with a positive position.
                if (_nativePlanTraffic != null && _nativePlanTraffic.Cars != null && (DateTime.UtcNow - _nativePlanTrafficUtc).TotalSeconds <= 3.0d) foreach (NativePlanTrafficCar car in _nativePlanTraffic.Cars) if (car != null && car.IsPlayer && car.ClassPosition > 0) { data["observedClassPosition"] = car.ClassPosition; break; }
                // The running pit-stop count is used as the event key, so each stop gets its own
                // record within the race id.
                _nativePlanDecisionJournal.AppendRaceEvent("PIT_COMPLETED", raceId, _nativePlanPitStops.ToString(CultureInfo.InvariantCulture), data, DateTime.UtcNow);
            }
            catch (Exception ex) { if (_context != null && _context.Logger != null) _context.Logger.Error("Bevestigde pitpassage kon niet lokaal worden gelogd.", ex); }
        }
        /// <summary>
        /// Also returns without writing when the report is null. Class position is added only when
        /// it is known, and average pace only when it is known and finite, rounded to 2 decimals.
        /// </summary>
        private void RecordNativePlanRaceEndLocked(NativePlanRaceReportSnapshot report)
        {
            string raceId = NativePlanJournalRaceIdLocked();
            if (_nativePlanDecisionJournal == null || raceId == null || report == null) return;
            try
            {
                Dictionary<string, object> data = new Dictionary<string, object> { { "cleanLaps", report.CleanLaps }, { "observedPitStops", report.PitStops }, { "plannedStops", report.PlannedStops }, { "positionSource", "latest available race telemetry" } };
                if (report.ClassPositionKnown) data["observedClassPosition"] = report.ClassPosition;
                if (report.PaceKnown && !double.IsNaN(report.AverageLapSeconds) && !double.IsInfinity(report.AverageLapSeconds)) data["averageCleanLapSeconds"] = Math.Round(report.AverageLapSeconds, 2);
                _nativePlanDecisionJournal.AppendRaceEvent("RACE_END_OBSERVED", raceId, "finish", data, DateTime.UtcNow);
            }
            catch (Exception ex) { if (_context != null && _context.Logger != null) _context.Logger.Error("Waargenomen race-einde kon niet lokaal worden gelogd.", ex); }
        }
    }
}
