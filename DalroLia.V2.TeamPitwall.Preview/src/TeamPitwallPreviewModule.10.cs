/*
 * Keeps the pit-wall module's stint-plan state and ties the member-name text setting to a restart
 * of the planner connection and the online team feed. Replan suggestions from the plan view are
 * reduced to a fingerprint, so each distinct proposal is tracked once and can be dismissed. A
 * proposal may only be applied while the telemetry, session, phase and safety flags all agree.
 * Action alerts are timed from the moment a new action fingerprint appears. Helpers ending in
 * Locked change shared fields without locking themselves, so callers hold _sync first, as
 * SetTextSetting does. Static helpers merge, filter and match roster names.
 */
using DalroLia.V2.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule :
        IDalroLiaModule,
        IDalroLiaActionModule,
        IDalroLiaActivationPreference,
        IDalroLiaPropertySource,
        IDalroLiaDataUpdateModule,
        IDalroLiaSettingsModule,
        IDalroLiaChoiceSettingsModule,
        IDalroLiaSecretSettingsModule,
        IDalroLiaTextSettingsModule,
        IDalroLiaTeamLeaderboardInputSink,
        IDalroLiaTrackMapInputSink
    {
        private const string PreviewToken =
            "0000000000000000000000000000000000000000000000000000000000000000";
        /// <summary>
        /// Ten minutes, expressed in seconds.
        /// </summary>
        private const double MaximumMenuHoldSeconds = 600.0d;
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
        /// <summary>
        /// Event, team, packet, page and menu identify the planner connection.
        /// StartNativePlanLocked fills them and ClearNativePlanLocked empties the packet and menu
        /// parts.
        /// </summary>
        private string _nativePlanEvent;
        private string _nativePlanTeam;
        private string _nativePlanPacket;
        private int _nativePlanPage;
        private string _nativePlanMenuType;
        private DateTime _nativePlanCheck;
        /// <summary>
        /// Pit-lane tracking state. ResetNativePlanLiveLocked sets it back to "not initialised, not
        /// armed, not in pit".
        /// </summary>
        private bool _nativePlanPitInitialized;
        private bool _nativePlanPitTrackingArmed;
        private bool _nativePlanWasInPit;
        private int _nativePlanCompletedStints;
        private double _nativePlanLiveShiftSeconds;
        private double _nativePlanShiftBeforePit;
        private string _nativePlanPitEntryDriver;
        private double _nativePlanLastPitDeltaSeconds;
        private bool _nativePlanRaceDurationReliable;
        private bool _nativePlanRaceSessionActive;
        private bool _nativePlanRaceFinished;
        /// <summary>
        /// Counts consecutive samples without a race clock. It is zeroed on every live reset.
        /// </summary>
        private int _nativePlanMissingRaceClockSamples;
        private bool _nativePlanOnTrackSeen;
        private string _nativePlanTrackKey;
        private string _nativePlanVehicleKey;
        private string _nativePlanActualDriver;
        private NativePlanTrafficSnapshot _nativePlanTraffic;
        /// <summary>
        /// The current replan fingerprint, the one the user dismissed, and the session identity
        /// captured when the current fingerprint first appeared.
        /// </summary>
        private string _nativePlanProposalFingerprint;
        private string _nativePlanProposalDismissedFingerprint;
        private string _nativePlanProposalSession;
        /// <summary>
        /// Fingerprint and urgency of the active action alert. The advice-log fingerprint stops
        /// identical advice from being logged twice.
        /// </summary>
        private string _nativePlanActionFingerprint;
        private bool _nativePlanActionUrgent;
        private string _nativePlanAdviceLogFingerprint;
        private string _nativePlanSessionIdentity;
        private int _nativePlanPreviousLap;
        private int _nativePlanPitStops;
        private int _nativePlanLastPaceLap;
        private int _nativePlanPacePitStops;
        private int _nativePlanPaceFuelLap;
        private int _nativePlanPaceTyreLap;
        private string _nativePlanPaceDriver;
        private bool _nativePlanPaceDriverChanged;
        private bool _nativePlanStrategyHistorySaved;
        private string _nativePlanAutomaticPitSeedFingerprint;
        private PitStopMemoryStore _pitStopMemoryStore;
        private bool _plannerApprovalBusy;
        private string _nativePlanBrakeZoneTrack;
        /// <summary>
        /// Raw pit flag and the number of samples it has held, kept apart from the confirmed in-pit
        /// flag.
        /// </summary>
        private bool _nativePlanPitRawState;
        private int _nativePlanPitRawSamples;
        private bool _nativePlanConfirmedInPit;
        private TeamPitwallLocalCoordinator _localCoordinatorForTest;
        private TeamPitwallLocalServerPackageStatus _serverPackage;
        private TeamPitwallLocalServerPreviewHost _serverHost;
        private ITeamPitwallLiveSpeedSession _liveSpeedSession;
        private double _minimumDriverMinutes;
        /// <summary>
        /// StartNativePlanLocked refuses to connect while this is false.
        /// </summary>
        private bool _running;
        private long _sequence;

        /// <summary>
        /// Returns one editable setting holding the member name. It falls back to an empty value
        /// when there is no member profile.
        /// </summary>
        public IList<ModuleTextSetting> GetTextSettings()
        {
            // Reading under the lock keeps the shown name consistent with a concurrent
            // SetTextSetting.
            lock (_sync)
            {
                return new List<ModuleTextSetting>
                {
                    new ModuleTextSetting
                    {
                        SettingId = "member-name",
                        Title = "2. Eigen coureursnaam",
                        Description = "Vul je naam in zoals je team je herkent en sla hem op.",
                        Value = _memberProfile == null ? string.Empty : _memberProfile.Name,
                        MaximumLength = 80
                    }
                };
            }
        }

        public ModuleActionResult SetTextSetting(string settingId, string value)
        {
            lock (_sync)
            {
                // Only the member-name setting is accepted, and only once a profile exists. Any
                // other id fails without changes.
                if (settingId != "member-name" || _memberProfile == null)
                {
                    return ModuleActionResult.Failed("Lidprofiel niet beschikbaar.");
                }

                try
                {
                    // After saving, the planner and the online feed are torn down and started
                    // again, so the new name reaches the planner's Start call.
                    // StartNativePlanLocked's result is not checked: with no stored team code the
                    // plan stays stopped, yet the success text is still returned.
                    _memberProfile.SaveName(value);
                    ClearNativePlanLocked();
                    StopOnlineTeamFeedLocked();
                    StartNativePlanLocked();
                    StartOnlineTeamFeedLocked();
                    return ModuleActionResult.Succeeded(
                        "Naam opgeslagen. De Pitwall verbindt automatisch zodra ook team en teamcode bekend zijn.");
                }
                catch
                {
                    return ModuleActionResult.Failed(
                        "Naam opslaan mislukt. Gebruik 1 tot 80 tekens zonder regeleinden.");
                }
            }
        }

        /// <summary>
        /// Puts all per-race live tracking back to its starting values. Counters become 0,
        /// unmeasured quantities become NaN, timestamps become DateTime.MinValue, stint and
        /// revision markers become -1, and every estimator is reset. It does not stop the planner
        /// or touch the proposal; ClearNativePlanLocked does that.
        /// </summary>
        private void ResetNativePlanLiveLocked()
        {
            _nativePlanPitInitialized = false;
            _nativePlanPitTrackingArmed = false;
            _nativePlanWasInPit = false;
            _nativePlanPitStint = -1;
            _nativePlanCompletedStints = 0;
            _nativePlanLiveShiftSeconds = 0.0d;
            // NaN marks a value as not yet measured, so it is not mistaken for a real zero such as
            // 0 litres or 0 seconds.
            _nativePlanPitEntryElapsedSeconds = double.NaN;
            _nativePlanShiftBeforePit = 0.0d;
            _nativePlanPitEntryFuelLitres = double.NaN;
            _nativePlanPitEntryDriver = null;
            _nativePlanPitTyres = "unknown";
            _nativePlanPitReferenceClean = true;
            _nativePlanCurrentDamageRepairSeconds = double.NaN;
            _nativePlanCurrentPenaltySeconds = double.NaN;
            _nativePlanPitDamageRepairSeconds = double.NaN;
            _nativePlanLastPitDeltaSeconds = 0.0d;
            _nativePlanPreviousRaceTimeLeft = double.NaN;
            _nativePlanRaceClockStartTimeLeft = double.NaN;
            _nativePlanRaceDurationReliable = false;
            _nativePlanRaceFinished = false;
            _nativePlanMissingRaceClockSamples = 0;
            _nativePlanOnTrackSeen = false;
            _nativePlanSessionIdentity = null;
            _nativePlanPreviousLap = 0;
            _nativePlanPitStops = 0;
            _nativePlanLastPitSeconds = double.NaN;
            _nativePlanLastPaceLap = 0;
            _nativePlanPacePitStops = 0;
            _nativePlanPaceFuelLap = 0;
            _nativePlanPaceFuelLitres = double.NaN;
            _nativePlanPaceTyreLap = 0;
            _nativePlanPaceTyreRemaining = double.NaN;
            _nativePlanPaceDriver = null;
            _nativePlanPaceDriverChanged = false;
            _nativePlanLiveTrend.Reset();
            _nativePlanDriverComparison.Reset();
            _nativePlanRaceReport.Reset();
            _nativePlanStrategyHistorySaved = false;
            _nativePlanAutomaticPitSeedFingerprint = null;
            // -1 means no finish reset has been recorded for any plan revision yet.
            _nativePlanFinishResetRevision = -1L;
            // The brake-zone logic starts armed, with no track bound to it.
            _nativePlanBrakeZoneArmed = true;
            _nativePlanBrakeZoneTrack = null;
            _nativePlanTraffic = null;
            _nativePlanTrafficUtc = DateTime.MinValue;
            _nativePlanActionFingerprint = null;
            _nativePlanActionStartedUtc = DateTime.MinValue;
            _nativePlanNoActionSinceUtc = DateTime.MinValue;
            _nativePlanActionUrgent = false;
            _nativePlanAdviceLogFingerprint = null;
            _nativePlanPitRawState = false;
            _nativePlanPitRawSamples = 0;
            _nativePlanConfirmedInPit = false;
            _nativePlanFuelEstimator.Reset();
            _onlineFuelEstimator.Reset();
            _virtualEnergyEstimator.Reset();
        }

        /// <summary>
        /// Fully disconnects the stint plan. It stops the planner, drops the packet and menu
        /// selection, resets live tracking and the proposal, and leaves the view showing the
        /// not-connected text. StartNativePlanLocked also calls it on failure, so a failed start
        /// ends in the same state as a clean disconnect.
        /// </summary>
        private void ClearNativePlanLocked()
        {
            _nativePlan.Stop();
            _nativePlanPacket = null;
            _nativePlanPage = 0;
            _nativePlanSelected = -1;
            _nativePlanMenuType = null;
            _nativePlanMenuRow = -1;
            ResetNativePlanLiveLocked();
            _nativePlanTelemetryUtc = DateTime.MinValue;
            ClearNativePlanProposalLocked();
            _nativePlanRaceSessionActive = false;
            _nativePlanView.Clear("Stintplan niet verbonden");
        }

        /// <summary>
        /// Unlike the empty branch of UpdateNativePlanProposalLocked, this also forgets the
        /// dismissed fingerprint and the action status. A proposal the user dismissed before a
        /// clear can therefore appear again.
        /// </summary>
        private void ClearNativePlanProposalLocked()
        {
            _nativePlanProposalRevision = -1L;
            _nativePlanProposalFingerprint = null;
            _nativePlanProposalDismissedFingerprint = null;
            _nativePlanProposalSession = null;
            _nativePlanProposalObservedUtc = DateTime.MinValue;
            _nativePlanProposalTelemetryUtc = DateTime.MinValue;
            _nativePlanProposalActionStatus = string.Empty;
        }

        /// <summary>
        /// Treats only a bool true or a non-zero int or long as true. Null, strings such as "true",
        /// and doubles such as 1.0 all give false.
        /// </summary>
        private static bool PlanBool(object value)
        {
            return value is bool && (bool)value
                || value is int && (int)value != 0
                || value is long && (long)value != 0L;
        }

        /// <summary>
        /// Null gives the fallback. Otherwise Convert parses strings and rounds doubles to even, so
        /// "12" gives 12 and 2.5 gives 2. Unparseable text or an overflow is caught and also gives
        /// the fallback.
        /// </summary>
        private static int PlanInt(object value, int fallback)
        {
            try
            {
                return value == null ? fallback : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Builds a pipe-separated key from the replan values, so the same suggestion always gives
        /// the same string. It returns null when no replan is offered, when the revision cannot be
        /// read, or when the suggested stop count is missing or negative.
        /// </summary>
        private string NativePlanProposalFingerprintLocked()
        {
            if (!PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanAvailable")))
            {
                return null;
            }

            long revision;
            try
            {
                revision = Convert.ToInt64(
                    _nativePlanView.Value("DalroLia.Team.Plan.Revision"),
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }

            // A missing stop count becomes -1, which the check below turns into "no proposal".
            int suggestedStops = PlanInt(_nativePlanView.Value(
                "DalroLia.Team.Plan.ReplanSuggestedStops"), -1);
            // Suggested stint seconds are divided by 60, rounded and clamped to 1..240; for
            // example 1500 s gives 25. A missing value counts as 60 s and gives 1.
            int suggestedLaps = (int)Math.Max(1.0d, Math.Min(240.0d, Math.Round(
                Convert.ToDouble(_nativePlanView.Value(
                    "DalroLia.Team.Plan.ReplanSuggestedStintSeconds") ?? 60.0d,
                    System.Globalization.CultureInfo.InvariantCulture) / 60.0d)));
            // Suggested pit seconds are rounded and clamped to 0..1800; for example 34.6 gives 35.
            // A missing value gives 60.
            int suggestedPit = (int)Math.Max(0.0d, Math.Min(1800.0d, Math.Round(
                Convert.ToDouble(_nativePlanView.Value(
                    "DalroLia.Team.Plan.ReplanSuggestedPitSeconds") ?? 60.0d,
                    System.Globalization.CultureInfo.InvariantCulture))));
            if (suggestedStops < 0)
            {
                return null;
            }

            string reason = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.ReplanReason") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture);
            string nextDriver = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.ReplanSuggestedNextDriver") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture);
            string nextTyres = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.ReplanSuggestedTyres") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture);
            // Driver and tyres are trimmed and upper-cased, so differences in case or spacing do
            // not count as a new proposal. The reason text is compared exactly as given.
            return revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                reason + "|" +
                suggestedStops.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                suggestedLaps.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                suggestedPit.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                nextDriver.Trim().ToUpperInvariant() + "|" +
                nextTyres.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Runs each time the proposal is refreshed. A new fingerprint records its revision and
        /// session and clears the action status. Every call stamps the wall-clock and telemetry
        /// times that NativePlanProposalCanApplyLocked requires to be under 3 s old.
        /// </summary>
        private void UpdateNativePlanProposalLocked()
        {
            string fingerprint = NativePlanProposalFingerprintLocked();
            if (string.IsNullOrEmpty(fingerprint))
            {
                // Clears the current proposal but keeps the dismissed fingerprint, so a dismissed
                // suggestion that comes back unchanged stays hidden.
                _nativePlanProposalRevision = -1L;
                _nativePlanProposalFingerprint = null;
                _nativePlanProposalSession = null;
                _nativePlanProposalObservedUtc = DateTime.MinValue;
                _nativePlanProposalTelemetryUtc = DateTime.MinValue;
                return;
            }

            if (!string.Equals(_nativePlanProposalFingerprint, fingerprint, StringComparison.Ordinal))
            {
                _nativePlanProposalFingerprint = fingerprint;
                try
                {
                    // The revision is read again rather than taken from the fingerprint. If it
                    // cannot be read, -1 blocks applying the proposal.
                    _nativePlanProposalRevision = Convert.ToInt64(
                        _nativePlanView.Value("DalroLia.Team.Plan.Revision"),
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    _nativePlanProposalRevision = -1L;
                }
                _nativePlanProposalSession = _nativePlanSessionIdentity;
                _nativePlanProposalActionStatus = string.Empty;
            }
            _nativePlanProposalObservedUtc = DateTime.UtcNow;
            _nativePlanProposalTelemetryUtc = _nativePlanTelemetryUtc;
        }

        /// <summary>
        /// A proposal is visible while one exists and its fingerprint differs from the one last
        /// dismissed.
        /// </summary>
        private bool NativePlanProposalVisibleLocked()
        {
            return !string.IsNullOrEmpty(_nativePlanProposalFingerprint)
                && !string.Equals(
                    _nativePlanProposalFingerprint,
                    _nativePlanProposalDismissedFingerprint,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Tracks when the current required action began. When no action is required, the alert
        /// state is dropped only after 15 quiet seconds in a row. For example, action false at t=0
        /// and true again at t=10 with the same fingerprint keeps the original start time, so the
        /// alert does not flash again.
        /// </summary>
        private void UpdateNativePlanActionAlertLocked()
        {
            DateTime now = DateTime.UtcNow;
            bool required = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ActionRequired"));
            if (!required)
            {
                if (_nativePlanNoActionSinceUtc == DateTime.MinValue)
                {
                    _nativePlanNoActionSinceUtc = now;
                }
                if ((now - _nativePlanNoActionSinceUtc).TotalSeconds >= 15.0d)
                {
                    _nativePlanActionFingerprint = null;
                    _nativePlanActionStartedUtc = DateTime.MinValue;
                    _nativePlanActionUrgent = false;
                }
                return;
            }

            _nativePlanNoActionSinceUtc = DateTime.MinValue;
            string fingerprint = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.ActionFingerprint") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture);
            // A required action with a blank fingerprint leaves the alert state untouched,
            // although the quiet timer above has already been reset.
            if (string.IsNullOrWhiteSpace(fingerprint))
            {
                return;
            }

            // Only a changed fingerprint restarts the alert clock. Urgency, by contrast, is
            // refreshed on every call.
            if (!string.Equals(fingerprint, _nativePlanActionFingerprint, StringComparison.Ordinal))
            {
                _nativePlanActionFingerprint = fingerprint;
                _nativePlanActionStartedUtc = now;
            }
            _nativePlanActionUrgent = PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ActionUrgent"));
        }

        /// <summary>
        /// The alert counts as active for the first 6 seconds after a new action fingerprint, and
        /// only while an action is still required.
        /// </summary>
        private bool NativePlanActionAlertActiveLocked()
        {
            return PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ActionRequired"))
                && _nativePlanActionStartedUtc != DateTime.MinValue
                && (DateTime.UtcNow - _nativePlanActionStartedUtc).TotalSeconds <= 6.0d;
        }

        private bool NativePlanActionAlertBlinkLocked()
        {
            if (!NativePlanActionAlertActiveLocked())
            {
                return false;
            }
            double seconds = (DateTime.UtcNow - _nativePlanActionStartedUtc).TotalSeconds;
            // Alternates every half second, starting with "on". For example, 0.3 s gives
            // floor(0.6)=0 and so true, 0.7 s gives 1 and so false, and 1.2 s gives 2 and so true.
            return ((int)Math.Floor(Math.Max(0.0d, seconds) * 2.0d) % 2) == 0;
        }

        /// <summary>
        /// Combines the submitted race plan with the driver automatically proven
        /// by the local computer. Duplicate names are removed and the list never
        /// invents driver names.
        /// </summary>
        public static IList<string> EffectiveRaceRoster(
            IList<string> planRoster,
            string actualDriver,
            bool localComputerConfirmed)
        {
            var result = new List<string>();
            if (planRoster != null)
            {
                // Blank entries are skipped and names are trimmed. A name matching an earlier one
                // regardless of case is dropped, keeping the first spelling seen.
                foreach (string item in planRoster)
                {
                    if (string.IsNullOrWhiteSpace(item))
                    {
                        continue;
                    }
                    string name = item.Trim();
                    bool exists = false;
                    foreach (string existing in result)
                    {
                        if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        result.Add(name);
                    }
                    // Checked after each entry, so the roster never exceeds 16 names and any later
                    // plan entries are ignored.
                    if (result.Count >= 16)
                    {
                        break;
                    }
                }
            }

            // The local driver is used only as a fallback when the plan contributes no names and
            // the computer has confirmed that driver. It is never added alongside plan names.
            if (result.Count == 0 && localComputerConfirmed && !string.IsNullOrWhiteSpace(actualDriver))
            {
                result.Add(actualDriver.Trim());
            }
            return result;
        }

        /// <summary>
        /// Shows only the fresh roster of a race currently serviced by this
        /// computer. Historical and foreign driver names are never made visible.
        /// </summary>
        public static IList<string> VisibleRaceRoster(
            IList<string> raceRoster,
            bool telemetryFresh,
            bool raceFinished)
        {
            if (!telemetryFresh || raceFinished)
            {
                return new List<string>();
            }
            // Passing no actual driver and no confirmation means only the plan's own names can
            // appear.
            return EffectiveRaceRoster(raceRoster, null, false);
        }

        /// <summary>
        /// Returns the stint-plan driver only after the driver currently in the
        /// computer is fully present in that plan. Otherwise the plan remains
        /// blocked instead of silently pairing the wrong calculations to a driver.
        /// </summary>
        public static string ResolveEffectiveRaceDriver(
            IList<string> roster,
            string actualDriver)
        {
            // Matching is case-insensitive on trimmed names. The result is the roster's spelling,
            // not the spelling of the actual driver; for example, a roster entry " Anna " matched
            // by "ANNA" returns "Anna".
            if (roster == null || string.IsNullOrWhiteSpace(actualDriver))
            {
                return null;
            }
            string actual = actualDriver.Trim();
            foreach (string item in roster)
            {
                if (!string.IsNullOrWhiteSpace(item)
                    && string.Equals(item.Trim(), actual, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Writes an information log line when the advice changes. The change key is built from the
        /// action text, the reason, the valid trend sample count, the suggested stint laps and the
        /// remaining stops. Unchanged advice is never logged again, however often this runs.
        /// Without a logger or data nothing is recorded, and the stored fingerprint is left as it
        /// was.
        /// </summary>
        private void LogNativePlanAdviceLocked(NativePlanAutomaticData data)
        {
            if (_context == null || _context.Logger == null || data == null)
            {
                return;
            }
            string action = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.AdviceMessage") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture).Trim();
            string reason = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.ReplanReason") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture).Trim();
            // A missing live trend counts as 0 valid laps, and unreadable plan numbers count as 0.
            int validLaps = data.LiveTrend == null ? 0 : data.LiveTrend.SampleCount;
            int suggestedLaps = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.SuggestedStintLaps"), 0);
            int remainingStops = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.SuggestedRemainingStops"), 0);
            string fingerprint = action + "|" + reason + "|" +
                validLaps.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                suggestedLaps.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                remainingStops.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (string.Equals(fingerprint, _nativePlanAdviceLogFingerprint, StringComparison.Ordinal))
            {
                return;
            }
            _nativePlanAdviceLogFingerprint = fingerprint;
            _context.Logger.Information(
                "Planneradvies bijgewerkt: " + (string.IsNullOrEmpty(action) ? "GEEN ACTIEF ADVIES" : action) +
                " | reden=" + (string.IsNullOrEmpty(reason) ? "geen" : reason) +
                " | geldige ronden=" + validLaps.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " | stint=" + suggestedLaps.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " r | resterende stops=" + remainingStops.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Decides whether the visible proposal may be applied now. It needs a readable revision, a
        /// running planner and fresh telemetry. Both proposal timestamps must be at most 3 s old,
        /// the session must be the one the proposal was seen in, and the phase must be STINT or an
        /// empty initial baseline. The constraints must be known, the replan must be marked safe,
        /// and confidence must not be LAAG.
        /// </summary>
        private bool NativePlanProposalCanApplyLocked()
        {
            if (!NativePlanProposalVisibleLocked()
                || _nativePlanProposalRevision < 0L
                || !_nativePlan.Running)
            {
                return false;
            }
            double age;
            bool freshTelemetry = NativePlanTelemetryFreshLocked(out age);
            string phase = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.CurrentPhase") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture);
            string reason = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.ReplanReason") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture);
            string confidence = Convert.ToString(_nativePlanView.Value(
                "DalroLia.Team.Plan.ReplanConfidence") ?? string.Empty,
                System.Globalization.CultureInfo.InvariantCulture);
            // The first baseline plan is allowed outside the STINT phase, but only while the plan
            // holds no entries yet.
            bool initialBaseline = string.Equals(
                reason,
                "EERSTE BASISPLAN",
                StringComparison.Ordinal)
                && PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.Count"), 0) == 0;
            bool correctPhase = phase == "STINT" || initialBaseline;
            if (!freshTelemetry
                || !(age <= 3.0d)
                || (DateTime.UtcNow - _nativePlanProposalObservedUtc).TotalSeconds > 3.0d
                || (DateTime.UtcNow - _nativePlanProposalTelemetryUtc).TotalSeconds > 3.0d
                || !string.Equals(_nativePlanProposalSession, _nativePlanSessionIdentity, StringComparison.Ordinal)
                || !correctPhase
                || !PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanConstraintsKnown"))
                || !PlanBool(_nativePlanView.Value("DalroLia.Team.Plan.ReplanSafe"))
                || string.Equals(confidence, "LAAG", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true at once if the planner is already running. Otherwise it needs a running
        /// module, a member profile with a name and a stored team code, and it returns false
        /// without side effects apart from clearing the start error.
        /// </summary>
        private bool StartNativePlanLocked()
        {
            if (_nativePlan.Running)
            {
                return true;
            }

            _nativePlanStartError = string.Empty;
            string teamCode;
            if (!_running
                || _memberProfile == null
                || string.IsNullOrWhiteSpace(_memberProfile.Name)
                || !_credentialVault.TryLoad(out teamCode))
            {
                return false;
            }

            try
            {
                // Paging and selection start fresh on every connection. The check time is set to
                // DateTime.MinValue so that no earlier value carries over.
                _nativePlanEvent = "DalroLia-Live";
                _nativePlanTeam = _selectedTeamId;
                _nativePlanPage = 0;
                _nativePlanSelected = -1;
                _nativePlanPacket = null;
                _nativePlanCheck = DateTime.MinValue;
                string noInvitation = null;
                // Connects with the fixed event name, the selected team, a team token derived from
                // the stored team code, no invitation, a validity ending 12 hours from now, and
                // the member's id and name.
                _nativePlan.Start(
                    _nativePlanEvent,
                    _nativePlanTeam,
                    "PITWALL",
                    TeamMemberProfile.TeamToken(teamCode),
                    noInvitation,
                    DateTime.UtcNow.AddHours(12.0d),
                    _memberProfile.MemberId,
                    _memberProfile.Name);
                return true;
            }
            catch (FileLoadException ex)
            {
                _nativePlanStartError = "Windows blokkeert een plannerbestand. Installeer de nieuwste DalroLia-update opnieuw.";
                if (_context != null && _context.Logger != null)
                {
                    _context.Logger.Error("Plannerbestand kon niet worden geladen.", ex);
                }
                ClearNativePlanLocked();
                return false;
            }
            catch (FileNotFoundException ex)
            {
                _nativePlanStartError = "Een planneronderdeel ontbreekt. Installeer de nieuwste DalroLia-update opnieuw.";
                if (_context != null && _context.Logger != null)
                {
                    _context.Logger.Error("Planneronderdeel ontbreekt.", ex);
                }
                ClearNativePlanLocked();
                return false;
            }
            catch (Exception ex)
            {
                _nativePlanStartError = "Het beveiligde plannerproces kon niet starten (" + ex.GetType().Name + ").";
                if (_context != null && _context.Logger != null)
                {
                    _context.Logger.Error("Planverbinding kon niet starten.", ex);
                }
                ClearNativePlanLocked();
                return false;
            }
        }
    }
}
