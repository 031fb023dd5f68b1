/*
 * Holds the rest of the module's state and the helpers the other parts use to answer property
 * reads, build the online feed's telemetry and track map, and feed LMU strategy data into the
 * native plan. GetPropertyValue works under _sync. Plan names go to the menu builder or to
 * NativePlanView, track-map image names go to the cached paths, and every other name goes to a
 * per-frame TeamPitwallPropertyView, which is rebuilt only when the state object or the running
 * flag changes. The LMU helpers check times and multipliers, give each stop a key built from the
 * race key, and queue pit estimates into the plan at most once per source, revision, stint and
 * seconds value. Two small classes at the end track how fresh the remote feed is and hold a fuel
 * ratio.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// The module's remaining fields and the small helpers the other parts call.
    /// </summary>
    public sealed partial class TeamPitwallPreviewModule
    {
        /// <summary>
        /// These three constants make up the identity of every state built here: event id, car
        /// number and the pitwall's node id.
        /// </summary>
        private const string LiveEventId = "DalroLia-Live";
        private const string PreviewCarId = "46";
        private const string PitwallNodeId = "pitwall-preview";

        /// <summary>
        /// Guards the module's mutable state. ApproveBrowser takes it only to publish its result
        /// after the network call.
        /// </summary>
        private readonly object _sync = new object();
        private readonly NativePlanReader _nativePlan = new NativePlanReader();
        private readonly NativePlanView _nativePlanView = new NativePlanView();
        private readonly TeamPitwallOnlineFeedHost _onlineTeamFeed = new TeamPitwallOnlineFeedHost();
        private readonly TeamPitwallAutomaticMode _automaticMode = new TeamPitwallAutomaticMode();
        private readonly NativePlanVirtualEnergyEstimator _virtualEnergyEstimator = new NativePlanVirtualEnergyEstimator();
        private readonly TeamPitwallFuelRatioEstimator _fuelRatioEstimator = new TeamPitwallFuelRatioEstimator();
        /// <summary>
        /// Two separate instances of the same estimator, one for the native plan and one for the
        /// online feed, so their samples never mix.
        /// </summary>
        private readonly NativePlanFuelConsumptionEstimator _nativePlanFuelEstimator = new NativePlanFuelConsumptionEstimator();
        private readonly NativePlanFuelConsumptionEstimator _onlineFuelEstimator = new NativePlanFuelConsumptionEstimator();
        private readonly NativePlanLapQuality _nativePlanLapQuality = new NativePlanLapQuality();
        private readonly NativePlanLiveTrendTracker _nativePlanLiveTrend = new NativePlanLiveTrendTracker();
        private readonly NativePlanRaceReportTracker _nativePlanRaceReport = new NativePlanRaceReportTracker();
        private NativePlanDriverComparisonTracker _nativePlanDriverComparison = new NativePlanDriverComparisonTracker();
        private readonly NativePlanSessionContinuity _nativePlanSessionContinuity = new NativePlanSessionContinuity();
        private readonly PlannerPitServiceTracker _nativePlanPitService = new PlannerPitServiceTracker();
        private readonly PlannerPitLossEvidenceTracker _pitLossEvidenceTracker = new PlannerPitLossEvidenceTracker();
        private readonly PracticeLapTracker _practiceLapTracker = new PracticeLapTracker();
        private readonly Dictionary<int, double> _nativePlanObservedStintStarts = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _nativePlanObservedStintEnds = new Dictionary<int, double>();
        /// <summary>
        /// Eight image files: index 0 shows the plain outline, and index k highlights sector k % 4.
        /// GetPropertyValue serves them by the number at the end of the property name.
        /// </summary>
        private readonly string[] _remoteTrackMapImagePaths = new string[8];

        private string _selectedTeamId;
        private string _plannerAutomationMode = TeamPitwallPreviewSettingsStore.ReviewMode;
        private string _plannerApprovalStatus = string.Empty;
        private string _onlineTeamToken = string.Empty;
        private DateTime _onlineTeamFeedLastStartAttempt = DateTime.MinValue;
        private DateTime _lastLiveOnlineTelemetryUtc = DateTime.MinValue;
        private string _lastOnlinePacketWarning = string.Empty;
        private DateTime _lastOnlinePacketWarningUtc = DateTime.MinValue;
        private string _onlineTrackMapGeometry = string.Empty;
        private string _renderedTrackMapSignature = string.Empty;
        private long _contentConnectionEpoch = -1;
        private DateTime _pitPassageUiUtc = DateTime.MinValue;
        private int _pitEvidenceLoggedSamples = -1;
        private DateTime _pitEvidenceSourceLogUtc = DateTime.MinValue;
        private DateTime _practiceBlockerLogUtc = DateTime.MinValue;

        private string _nativePlanStartError = string.Empty;
        private string _nativePlanInteractionStatus = string.Empty;
        private DateTime _nativePlanInteractionUntilUtc = DateTime.MinValue;
        /// <summary>
        /// A fresh GUID per module instance. ObserveLmuStrategyStopsLocked puts it at the front of
        /// every stop key, so stops from different race keys never share a key.
        /// </summary>
        private string _nativePlanJournalRaceKey = Guid.NewGuid().ToString("N");
        /// <summary>
        /// -1 means no selection; SelectedNumber then reports Math.Max(0, -1 + 1) = 0.
        /// </summary>
        private int _nativePlanSelected = -1;
        /// <summary>
        /// The menu counts as open only while this is 0 or more and a menu type is set.
        /// </summary>
        private int _nativePlanMenuRow = -1;
        private int _nativePlanPitStint = -1;
        private string _nativePlanPitTyres = "unknown";
        private DateTime _nativePlanTelemetryUtc = DateTime.MinValue;
        private DateTime _nativePlanActualDriverUtc = DateTime.MinValue;
        private DateTime _nativePlanTrafficUtc = DateTime.MinValue;
        private DateTime _nativePlanActionStartedUtc = DateTime.MinValue;
        private DateTime _nativePlanNoActionSinceUtc = DateTime.MinValue;
        private bool _nativePlanBrakeZoneArmed = true;
        /// <summary>
        /// These doubles stay NaN until the matching value has been observed.
        /// </summary>
        private double _nativePlanRaceClockStartTimeLeft = double.NaN;
        private double _nativePlanRaceElapsedSeconds = double.NaN;
        private double _nativePlanPreviousRaceTimeLeft = double.NaN;
        private double _nativePlanLastCompletedStintEndSeconds = double.NaN;
        private double _nativePlanLastPitExitElapsedSeconds = double.NaN;
        private double _nativePlanLastPitSeconds = double.NaN;
        private double _nativePlanPitEntryElapsedSeconds = double.NaN;
        private double _nativePlanPitEntryFuelLitres = double.NaN;
        private double _nativePlanPitPlannedSeconds = double.NaN;
        private double _nativePlanPitDamageRepairSeconds = double.NaN;
        private double _nativePlanCurrentDamageRepairSeconds = double.NaN;
        private double _nativePlanCurrentPenaltySeconds = double.NaN;
        private double _nativePlanPaceFuelLitres = double.NaN;
        private double _nativePlanPaceTyreRemaining = double.NaN;
        private long _nativePlanProposalRevision = -1L;
        private long _nativePlanProposalDismissedRevision = -1L;
        private long _nativePlanFinishResetRevision = -1L;
        private long _nativePlanSoloContinuationRevision = -1L;
        private string _nativePlanProposalActionStatus = string.Empty;
        private DateTime _nativePlanProposalFirstSeenUtc = DateTime.MinValue;
        private DateTime _nativePlanProposalDecisionFirstSeenUtc = DateTime.MinValue;
        private DateTime _nativePlanProposalLastHandledUtc = DateTime.MinValue;
        private DateTime _nativePlanProposalObservedUtc = DateTime.MinValue;
        private DateTime _nativePlanProposalTelemetryUtc = DateTime.MinValue;

        /// <summary>The choices the plan menus offer after Auto (minutes, pit seconds) and the nine tyre choices.</summary>
        private static readonly int[] NativePlanMinuteChoices = { 30, 45, 60, 75, 90, 105, 120, 150 };
        /// <summary>
        /// Menu option 1 is AUTO and option n + 1 is element n, so pit option 3 is "30 s" and
        /// minute option 2 is "30 min".
        /// </summary>
        private static readonly int[] NativePlanPitChoices = { 0, 30, 45, 60, 75, 90, 120, 180 };
        private static readonly string[] NativePlanTyreChoices = { "none", "left-auto", "right-auto", "all-auto", "all-medium", "all-wet", "all-soft", "all-hard", "all-intermediate" };

        // The team values of one frame: built at the first read after DataUpdate, an action, a new
        // state or a start/stop, so the frame's reads cross into the feed worker's AppDomain once.
        private TeamPitwallPropertyView _frameProperties;
        /// <summary>
        /// The state object and running flag the cached view was built from; GetPropertyValue
        /// compares both before reusing it.
        /// </summary>
        private TeamPitwallOfflineState _framePropertiesState;
        private bool _framePropertiesRunning;

        public object GetPropertyValue(string name)
        {
            // Empty names return null without taking the lock. Everything else is answered under
            // _sync, with plan names checked first, then image names, then the state.
            if (string.IsNullOrEmpty(name)) return null;
            lock (_sync)
            {
                object menuValue;
                if (name.StartsWith(NativePlanView.Prefix, StringComparison.Ordinal))
                    return NativePlanMenuValueLocked(name.Substring(NativePlanView.Prefix.Length), out menuValue) ? menuValue : _nativePlanView.Value(name);
                const string imagePrefix = TeamPitwallPropertyContract.LogicalPrefix + "TrackMapImagePath";
                if (name.StartsWith(imagePrefix, StringComparison.Ordinal))
                {
                    int index;
                    // The suffix must be plain digits: NumberStyles.None rejects signs and spaces,
                    // so "-1" or " 3" return null, as do indexes of 8 and up. A set path whose
                    // file is gone returns an empty string instead of null.
                    if (!int.TryParse(name.Substring(imagePrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out index) ||
                        index < 0 || index >= _remoteTrackMapImagePaths.Length) return null;
                    string path = _remoteTrackMapImagePaths[index];
                    return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : string.Empty;
                }
                // With no state object, every remaining property reads as null.
                if (_state == null) return null;
                // The state check compares references, so a new state object forces a rebuild even
                // when its contents match the old one.
                if (_frameProperties == null || _framePropertiesState != _state || _framePropertiesRunning != _running)
                {
                    // The snapshot is taken at rebuild time. Later reads in the same frame see
                    // those values even as time moves on.
                    TeamPitwallStateSnapshot snapshot = _state.GetSnapshot(DateTime.UtcNow);
                    _frameProperties = new TeamPitwallPropertyView(snapshot, _running, ConnectionStatusLocked(snapshot));
                    _framePropertiesState = _state;
                    _framePropertiesRunning = _running;
                }
                return _frameProperties.GetValue(name);
            }
        }

        /// <summary>
        /// The plan menu and selection from the module's state: the open menu's row (1-6 on its
        /// page), type and options, the selected stint and a refused action's message for 12 s.
        /// </summary>
        private bool NativePlanMenuValueLocked(string suffix, out object value)
        {
            // For every suffix this method handles it returns true, even while no menu is open,
            // with empty values. NativePlanView is then not consulted for those names.
            bool open = !string.IsNullOrEmpty(_nativePlanMenuType) && _nativePlanMenuRow >= 0;
            value = null;
            switch (suffix)
            {
                case "SelectedNumber": value = Math.Max(0, _nativePlanSelected + 1); return true;
                case "EditStatus": value = DateTime.UtcNow < _nativePlanInteractionUntilUtc ? _nativePlanInteractionStatus : string.Empty; return true;
                case "MenuOpen": value = open; return true;
                // Rows are numbered per page of six: row 7 gives 2, the second row of the second
                // page.
                case "MenuRow": value = open ? _nativePlanMenuRow % 6 + 1 : 0; return true;
                case "MenuType": value = open ? _nativePlanMenuType : string.Empty; return true;
                case "MenuTitle":
                    // Any menu type other than driver, minutes or pit falls through to the tyres
                    // title. The stint number is row + 1, not per page: row 7 gives stint 8.
                    string title = _nativePlanMenuType == "driver" ? "COUREUR" : _nativePlanMenuType == "minutes" ? "STINTDUUR" : _nativePlanMenuType == "pit" ? "PITSTOP" : "BANDEN";
                    value = open ? title + " STINT " + (_nativePlanMenuRow + 1).ToString(CultureInfo.InvariantCulture) : string.Empty;
                    return true;
            }
            int option;
            // Expects "MenuOption" (10 characters) followed by two digits, optionally followed by
            // "Visible", such as "MenuOption03Visible". Any other suffix returns false, so the
            // view answers it.
            if (!suffix.StartsWith("MenuOption", StringComparison.Ordinal) || suffix.Length < 12 ||
                !int.TryParse(suffix.Substring(10, 2), NumberStyles.None, CultureInfo.InvariantCulture, out option)) return false;
            var options = new List<string>();
            // Driver options come from the view's DriverCount and DriverNNName values; a null
            // count gives no drivers.
            if (open && _nativePlanMenuType == "driver")
                for (int d = 1; d <= Convert.ToInt32(_nativePlanView.Value(NativePlanView.Prefix + "DriverCount") ?? 0); d++)
                    options.Add(Convert.ToString(_nativePlanView.Value(NativePlanView.Prefix + "Driver" + d.ToString("00") + "Name")));
            else if (open && (_nativePlanMenuType == "minutes" || _nativePlanMenuType == "pit"))
            {
                options.Add("AUTO");
                foreach (int choice in _nativePlanMenuType == "pit" ? NativePlanPitChoices : NativePlanMinuteChoices)
                    options.Add(choice.ToString(CultureInfo.InvariantCulture) + (_nativePlanMenuType == "pit" ? " s" : " min"));
            }
            else if (open && _nativePlanMenuType == "tyres") options.AddRange(NativePlanTyreChoices);
            // Only options 1 to Count are visible. A closed menu has no options, so each option
            // reads as hidden and empty. A Visible suffix returns the bool; otherwise the option
            // text or an empty string is returned.
            bool visible = option >= 1 && option <= options.Count;
            value = suffix.EndsWith("Visible", StringComparison.Ordinal) ? (object)visible : visible ? options[option - 1] : string.Empty;
            return true;
        }

        /// <summary>"LIVE" while a team feed runs or the state holds fresh team data.</summary>
        private string ConnectionStatusLocked(TeamPitwallStateSnapshot snapshot)
        {
            // "UIT" whenever the module is not running, even while a feed process is still alive.
            // Otherwise any of the three feeds running, or fresh snapshot data, gives "LIVE";
            // anything else gives "OFFLINE".
            if (!_running) return "UIT";
            bool feed = _onlineTeamFeed.Running || (_liveSpeedSession != null && _liveSpeedSession.Running) || (_serverHost != null && _serverHost.Running);
            return feed || (snapshot != null && snapshot.DataFresh) ? "LIVE" : "OFFLINE";
        }

        private void EnsureInitialized()
        {
            // Throws InvalidOperationException until a context is set.
            if (_context == null) throw new InvalidOperationException("Team Pitwall/Planner is niet geïnitialiseerd.");
        }

        private static TeamPitwallOfflineState NewState(string teamId)
        {
            // The pitwall-role state with PreviewToken as its access and the fixed preview node
            // and car.
            return new TeamPitwallOfflineState(new TeamPitwallIdentity(LiveEventId, teamId, PreviewToken), TeamPitwallRole.Pitwall, PitwallNodeId, PreviewCarId);
        }

        private static TeamPitwallOfflineState NewServerState(string teamId)
        {
            // Builds the very same state as NewState.
            return NewState(teamId);
        }

        private TeamPitwallOfflineState NewOnlineState(string teamId, string token)
        {
            // Uses the caller's token and the feed host's NodeId, the same node id the host passes
            // to its worker on Start.
            return new TeamPitwallOfflineState(new TeamPitwallIdentity(LiveEventId, teamId, token), TeamPitwallRole.Pitwall, _onlineTeamFeed.NodeId, PreviewCarId);
        }

        private string ServerStatusText()
        {
            // Checked in priority order: the online feed's status, the local server, a plan start
            // error, then the off text with the package message when a package check exists.
            if (_onlineTeamFeed.Running) return _onlineTeamFeed.Status;
            if (_serverHost != null && _serverHost.Running) return "Lokale testserver actief op 127.0.0.1.";
            if (!string.IsNullOrEmpty(_nativePlanStartError)) return _nativePlanStartError;
            return _serverPackage == null ? "Live teamfeed staat uit." : "Live teamfeed staat uit. " + _serverPackage.Message;
        }

        private void StopLiveSpeedLocked()
        {
            // Stops only a session that is running; otherwise the session and its status text are
            // left as they are.
            if (_liveSpeedSession != null && _liveSpeedSession.Running) _liveSpeedSession.Stop();
        }

        private void StopLocalCoordinatorLocked()
        {
            // The coordinator is stopped and dropped, so the next test builds a new one.
            if (_localCoordinatorForTest != null) _localCoordinatorForTest.Stop();
            _localCoordinatorForTest = null;
        }

        private static DateTime NormalizeUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc) return value;
            // An Unspecified time is taken to be UTC already and is not shifted: 12:00 Unspecified
            // becomes 12:00 UTC.
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        /// <summary>A copy with a UTC stamp and at most 64 cars, null cars left out.</summary>
        private static ModuleTeamLeaderboardSnapshot NormalizeCarsSnapshot(ModuleTeamLeaderboardSnapshot snapshot)
        {
            // A MinValue stamp is replaced by now. The first 64 non-null cars are kept in order
            // and the rest dropped, and a null car list gives an empty one. The native fuel fields
            // are assigned as they are.
            if (snapshot == null) return null;
            var cars = new List<ModuleTeamLeaderboardCar>();
            if (snapshot.Cars != null)
                foreach (ModuleTeamLeaderboardCar car in snapshot.Cars)
                    if (car != null && cars.Count < 64) cars.Add(car);
            return new ModuleTeamLeaderboardSnapshot
            {
                TimestampUtc = snapshot.TimestampUtc == DateTime.MinValue ? DateTime.UtcNow : NormalizeUtc(snapshot.TimestampUtc),
                Cars = cars,
                NativeFuelCars = snapshot.NativeFuelCars,
                NativeFuelStatus = snapshot.NativeFuelStatus
            };
        }

        /// <summary>A leaderboard holding only the own car, built from the shared telemetry.</summary>
        private static ModuleTeamLeaderboardSnapshot PlayerCarsSnapshot(ModuleTeamLiveSnapshot telemetry)
        {
            if (telemetry == null) return null;
            // A single car marked as the player, with position and class position 0, number
            // PreviewCarId and null names turned into empty strings.
            return new ModuleTeamLeaderboardSnapshot
            {
                TimestampUtc = NormalizeUtc(telemetry.TimestampUtc),
                Cars = new List<ModuleTeamLeaderboardCar>
                {
                    new ModuleTeamLeaderboardCar
                    {
                        Driver = telemetry.DriverName ?? string.Empty, Car = telemetry.CarName ?? string.Empty,
                        Team = string.Empty, ClassName = string.Empty, Number = PreviewCarId,
                        Position = 0, ClassPosition = 0, CurrentLap = telemetry.CurrentLap,
                        LastLapSeconds = telemetry.LastLapSeconds, BestLapSeconds = telemetry.BestLapSeconds,
                        InPitLane = telemetry.InPitLane, IsPlayer = true
                    }
                }
            };
        }

        /// <summary>
        /// The local driver's live telemetry for the online team feed. Only the confirmed local
        /// driver shares; a game in its menu keeps the last live snapshot for the worker to hold.
        /// </summary>
        private ModuleTeamLiveSnapshot ReadOnlineTelemetryLocked()
        {
            // Null while the online feed is stopped or no context is set.
            if (!_onlineTeamFeed.Running || _context == null) return null;
            var telemetry = _context as IModuleTelemetryReader;
            var debriefReader = _context as IModuleDebriefContextReader;
            ModuleDebriefContext debrief = debriefReader == null ? null : debriefReader.ReadDebriefContext();
            if (telemetry == null || !LocalComputerIsConfirmedDriverLocked())
            {
                // A non-driver or missing telemetry reader reuses the last live snapshot while it
                // is at most MaximumMenuHoldSeconds old; after that it returns null.
                return _lastLiveOnlineTelemetry != null && (DateTime.UtcNow - _lastLiveOnlineTelemetryUtc).TotalSeconds <= MaximumMenuHoldSeconds
                    ? _lastLiveOnlineTelemetry : null;
            }
            var session = _context as IModuleSessionTelemetryReader;
            var lapTimes = _context as IModuleLapTimeTelemetryReader;
            var strategy = _context as IModuleStrategyTelemetryReader;
            var energy = _context as IModuleEnergyTelemetryReader;
            double number; int lap; string text;
            // Starts from fields known without reading the game. Each TryRead below overwrites its
            // field only on success, so a failed read leaves that field at the new snapshot's
            // default.
            var snapshot = new ModuleTeamLiveSnapshot
            {
                TimestampUtc = DateTime.UtcNow,
                DriverName = debrief == null ? _memberProfile.Name : debrief.Driver,
                DriverConfirmedByScoring = true,
                TrackName = _nativePlanTrackKey ?? string.Empty,
                CarName = _nativePlanVehicleKey ?? string.Empty,
                GameRunning = true,
                LiveTelemetry = true,
                TrackMapGeometry = _onlineTrackMapGeometry
            };
            if (telemetry.TryReadSpeedKmh(out number)) snapshot.SpeedKmh = number;
            if (telemetry.TryReadFuelLitres(out number)) snapshot.FuelLitres = number;
            if (telemetry.TryReadFuelPerLap(out number)) snapshot.FuelPerLap = number;
            if (telemetry.TryReadCurrentLap(out lap)) snapshot.CurrentLap = lap;
            if (session != null && session.TryReadSessionType(out text)) snapshot.SessionType = text;
            if (session != null && session.TryReadSessionTimeLeftSeconds(out number)) snapshot.SessionTimeLeftSeconds = number;
            if (lapTimes != null && lapTimes.TryReadLastLapSeconds(out number)) snapshot.LastLapSeconds = number;
            if (lapTimes != null && lapTimes.TryReadBestLapSeconds(out number)) snapshot.BestLapSeconds = number;
            if (strategy != null && strategy.TryReadMaxFuelLitres(out number)) snapshot.MaxFuelLitres = number;
            if (strategy != null && strategy.TryReadTotalLaps(out lap)) snapshot.TotalLaps = lap;
            if (energy != null && energy.TryReadVirtualEnergyPercent(out number)) snapshot.VirtualEnergyPercent = number;
            var brake = _context as IModuleBrakeTelemetryReader;
            ModuleBrakeTelemetrySnapshot brakeSnapshot;
            if (brake != null && brake.TryReadBrakeTelemetry(out brakeSnapshot)) snapshot.InPitLane = brakeSnapshot.InPitLane;
            // The new snapshot becomes the copy held for later reads while the game sits in its
            // menu.
            _lastLiveOnlineTelemetry = snapshot;
            _lastLiveOnlineTelemetryUtc = snapshot.TimestampUtc;
            return snapshot;
        }

        /// <summary>
        /// The online map form "x,y,sector,progress;...": 24 to 160 points scaled into the
        /// 332 × 292 map box. Fewer than 24 points give an empty string.
        /// </summary>
        private static string BuildOnlineTrackMapGeometry(IList<ModuleTrackMapPoint> points)
        {
            // Below 24 points, and for any null or non-finite point, the whole map becomes an
            // empty string.
            if (points == null || points.Count < 24) return string.Empty;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (ModuleTrackMapPoint point in points)
            {
                if (point == null || !Finite(point.X) || !Finite(point.Y)) return string.Empty;
                minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y); maxY = Math.Max(maxY, point.Y);
            }
            // One scale for both axes keeps the track's aspect ratio and fits it into 320 × 280,
            // leaving 6 units of margin on each side of the 332 × 292 box. A track 1000 wide and
            // 500 tall gives scale min(0.32, 0.56) = 0.32, so X runs 6 to 326 and Y 6 to 166. The
            // 1e-6 floor avoids dividing by zero on a flat axis.
            double scale = Math.Min(320d / Math.Max(1e-6, maxX - minX), 280d / Math.Max(1e-6, maxY - minY));
            int count = Math.Min(160, points.Count);
            var rows = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                // Evenly spread sampling: with 400 points and 160 rows, row 1 takes point 1 × 400
                // / 160 = 2 and row 159 takes point 397. The long cast keeps the product from
                // overflowing.
                ModuleTrackMapPoint point = points[(int)((long)i * points.Count / count)];
                // Progress above 1 is read as a percentage (45 becomes 0.45), then clamped to 0..1
                // with non-finite values as 0. The sector is clamped to 0..3.
                double progress = point.TrackPositionPercent > 1d ? point.TrackPositionPercent / 100d : point.TrackPositionPercent;
                rows.Add(string.Join(",", new[]
                {
                    (6d + (point.X - minX) * scale).ToString("0.#", CultureInfo.InvariantCulture),
                    (6d + (point.Y - minY) * scale).ToString("0.#", CultureInfo.InvariantCulture),
                    Math.Max(0, Math.Min(3, point.Sector)).ToString(CultureInfo.InvariantCulture),
                    Math.Max(0d, Math.Min(1d, Finite(progress) ? progress : 0d)).ToString("0.####", CultureInfo.InvariantCulture)
                }));
            }
            return string.Join(";", rows.ToArray());
        }

        /// <summary>
        /// Draws the team's shared track outline into the eight image paths: image 0 plain, the
        /// others with sector (index % 4) highlighted. Unchanged geometry is not drawn again.
        /// </summary>
        private void EnsureRemoteTrackMapImagesLocked(TeamTrackMapPoint[] points)
        {
            // Fewer than two points draw nothing. The signature rounds each coordinate to one
            // decimal, so changes smaller than that do not cause a redraw.
            if (points == null || points.Length < 2) return;
            var signature = new StringBuilder();
            foreach (TeamTrackMapPoint point in points)
                signature.Append(point.X.ToString("0.#", CultureInfo.InvariantCulture)).Append(',').Append(point.Y.ToString("0.#", CultureInfo.InvariantCulture)).Append(';');
            string key = signature.ToString();
            if (string.Equals(key, _renderedTrackMapSignature, StringComparison.Ordinal)) return;
            try
            {
                for (int index = 0; index < _remoteTrackMapImagePaths.Length; index++)
                {
                    string path = _remoteTrackMapImagePaths[index];
                    // An empty path stops the loop before the signature is saved, so the next call
                    // tries all images again.
                    if (string.IsNullOrEmpty(path)) return;
                    using (var bitmap = new Bitmap(332, 292, PixelFormat.Format32bppArgb))
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (var track = new Pen(Color.FromArgb(220, 220, 220), 5f))
                    using (var highlight = new Pen(Color.FromArgb(255, 196, 0), 6f))
                    {
                        graphics.SmoothingMode = SmoothingMode.AntiAlias;
                        graphics.Clear(Color.Transparent);
                        for (int i = 0; i < points.Length; i++)
                        {
                            // The last point connects back to the first, which closes the outline.
                            TeamTrackMapPoint from = points[i], to = points[(i + 1) % points.Length];
                            // Image 0 is never highlighted. Image k highlights sector k % 4, so
                            // image 4 highlights sector 0 and image 5 sector 1.
                            Pen pen = index > 0 && from.Sector == index % 4 ? highlight : track;
                            graphics.DrawLine(pen, (float)from.X, (float)from.Y, (float)to.X, (float)to.Y);
                        }
                        bitmap.Save(path, ImageFormat.Png);
                    }
                }
                // The signature is stored only after every image has been saved. A drawing or save
                // error logs a warning and keeps the old signature, so the drawing is retried.
                _renderedTrackMapSignature = key;
            }
            catch (Exception error)
            {
                if (_context != null && _context.Logger != null) _context.Logger.Warning("Team-trackmap kon niet worden getekend: " + error.Message);
            }
        }

        /// <summary>
        /// Confirms a browser code with the planner service on behalf of this team member. The
        /// result is shown through the browser-code setting's description.
        /// </summary>
        private void ApproveBrowser(string teamAccessDocument, string code)
        {
            string status;
            try
            {
                // The request runs outside _sync. The code is inserted into the JSON without
                // escaping, and teamAccessDocument is inserted raw, so it must itself be a valid
                // JSON value.
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    string body = "{\"type\":\"PLANNER_APPROVE\",\"version\":3,\"code\":\"" + code + "\",\"access\":" + teamAccessDocument + "}";
                    client.UploadString(PlannerApprovalUrl, "POST", body);
                }
                status = "Browser " + code + " is gekoppeld.";
            }
            catch (Exception)
            {
                status = "Browserkoppeling mislukt. Controleer de code en probeer opnieuw.";
            }
            // The result and the cleared busy flag are published together under the lock.
            lock (_sync)
            {
                _plannerApprovalStatus = status;
                _plannerApprovalBusy = false;
            }
        }

        /// <summary>The planner's approval address; DALROLIA_PLANNER_URL points it elsewhere (a local stand-in).</summary>
        private static string PlannerApprovalUrl
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("DALROLIA_PLANNER_URL");
                // A configured value is trimmed and loses trailing slashes before
                // "/planner/approve" is appended. A blank value falls back to the built-in
                // address.
                return (string.IsNullOrWhiteSpace(configured) ? "https://plan.pitwall.example" : configured.Trim().TrimEnd('/')) + "/planner/approve";
            }
        }

        /// <summary>A local sample DATA packet for the preview token; it never leaves this computer.</summary>
        private static string DataPacket(long sequence, string teamId)
        {
            // Has the same 33-field layout as the live session's DATA packet, with PreviewToken
            // where the live packet puts the hashed access. Only the team, sequence and timestamp
            // vary between calls.
            return string.Join("|", new[]
            {
                "DATA", "1", LiveEventId, teamId, PreviewCarId, PreviewToken, "preview-driver-46",
                sequence.ToString(CultureInfo.InvariantCulture), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
                B64("Alex Demo"), B64("Spa-Francorchamps"), B64("Porsche 911 LMGT3"), B64("Race"), "1", "1",
                "212.4", "8100", B64("6"), "61.2", "3.41", "5400", "142.1", "140.8", "25", "-0.12", "0", "0",
                B64("4"), B64("3"), B64("12"), B64("2"), B64("1"), "53.5"
            });
        }

        /// <summary>A local sample CARS packet with the own car and one team mate.</summary>
        private static string CarsPacket(long sequence, string teamId)
        {
            // Thirteen comma-separated fields per car, with text fields in Base64; the cars are
            // joined by ';' into the packet's last field.
            string own = string.Join(",", new[] { B64("Alex Demo"), B64("Demo Racing"), B64("Porsche 911 LMGT3"), B64(PreviewCarId), "3", "2", "12", "142.1", "140.8", "8.4", "42.5", "0", "1" });
            string mate = string.Join(",", new[] { B64("Robin Demo"), B64("Demo Racing"), B64("Porsche 911 LMGT3"), B64("47"), "4", "3", "12", "143.0", "141.2", "10.1", "41.9", "0", "0" });
            return string.Join("|", new[]
            {
                "CARS", "1", LiveEventId, teamId, PreviewCarId, PreviewToken, "preview-driver-46",
                sequence.ToString(CultureInfo.InvariantCulture), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture), own + ";" + mate
            });
        }

        private static string B64(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)); }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>Virtual energy from the local game; per-lap use comes from the energy estimator.</summary>
        private void ReadVirtualEnergyLocked(out double percent, out double perLap, out double laps, bool? inPitLane)
        {
            // All three outputs stay NaN unless a finite percent between 0 and 100 can be read.
            percent = perLap = laps = double.NaN;
            var energy = _context as IModuleEnergyTelemetryReader;
            var telemetry = _context as IModuleTelemetryReader;
            double value; int lap;
            if (energy == null || !energy.TryReadVirtualEnergyPercent(out value) || !Finite(value) || value < 0d || value > 100d) return;
            percent = value;
            double used;
            if (telemetry != null && telemetry.TryReadCurrentLap(out lap) &&
                _virtualEnergyEstimator.TryObserve(lap, value, out used, inPitLane.HasValue && inPitLane.Value) && Finite(used) && used > 0d)
                perLap = used;
            else if (_virtualEnergyEstimator.TryGetLatest(out used) && Finite(used) && used > 0d)
                perLap = used;
            // Laps left are percent divided by use per lap: 60 % at 7.5 % per lap gives 8 laps.
            if (Finite(perLap)) laps = percent / perLap;
        }

        /// <summary>The local car rolls before the green flag in a race (formation or grid).</summary>
        private bool LocalMovingBeforeGreenLocked(bool? raceSession)
        {
            var signals = _context as IModuleRaceSignalTelemetryReader;
            var telemetry = _context as IModuleTelemetryReader;
            ModuleRaceSignalTelemetrySnapshot signal;
            double speed;
            // Without a race-signal reader or a snapshot, the car counts as not moving before
            // green.
            if (signals == null || !signals.TryReadRaceSignals(out signal) || signal == null) return false;
            // A missing speed is passed on as NaN, and a null raceSession counts as not a race.
            if (telemetry == null || !telemetry.TryReadSpeedKmh(out speed)) speed = double.NaN;
            DateTime now = DateTime.UtcNow;
            return NativePlanLapQuality.IsMovingBeforeGreen(raceSession.HasValue && raceSession.Value, signal.GamePhaseAvailable, signal.GamePhase, signal.TimestampUtc, now, speed);
        }

        /// <summary>The LMU figures a remote driver shares in the team telemetry.</summary>
        private void ApplySharedLmuStrategyLocked(NativePlanAutomaticData data, TeamTelemetryFrame telemetry)
        {
            if (data == null || telemetry == null) return;
            // The estimate is taken only when the total is valid and positive. Its normal, damage
            // and penalty parts fall back to 0 when invalid.
            if (ValidLmuSeconds(telemetry.LmuStrategyEstimateTotalSeconds) && telemetry.LmuStrategyEstimateTotalSeconds > 0d)
            {
                data.LmuEstimateKnown = true;
                data.LmuEstimateTotalSeconds = telemetry.LmuStrategyEstimateTotalSeconds;
                data.LmuEstimateNormalSeconds = ValidLmuSeconds(telemetry.LmuStrategyEstimateNormalSeconds) ? telemetry.LmuStrategyEstimateNormalSeconds : 0d;
                data.LmuEstimateDamageSeconds = ValidLmuSeconds(telemetry.LmuStrategyEstimateDamageSeconds) ? telemetry.LmuStrategyEstimateDamageSeconds : 0d;
                data.LmuEstimatePenaltySeconds = ValidLmuSeconds(telemetry.LmuStrategyEstimatePenaltySeconds) ? telemetry.LmuStrategyEstimatePenaltySeconds : 0d;
            }
            // Multipliers and the forecast overwrite only when valid or non-blank, so earlier
            // values survive invalid shared ones.
            if (ValidUsageMultiplier(telemetry.FuelUsageMultiplier)) { data.FuelUsageMultiplierKnown = true; data.FuelUsageMultiplier = telemetry.FuelUsageMultiplier; }
            if (ValidUsageMultiplier(telemetry.TyreWearMultiplier)) { data.TyreWearMultiplierKnown = true; data.TyreWearMultiplier = telemetry.TyreWearMultiplier; }
            if (!string.IsNullOrWhiteSpace(telemetry.WeatherForecast)) data.LmuWeatherForecast = telemetry.WeatherForecast;
        }

        /// <summary>Copies LMU's own service rules, usage factors, seeds, tyre stock and forecast.</summary>
        private static void ApplyLmuServiceRules(NativePlanAutomaticData data, ModuleLmuStrategySnapshot strategy)
        {
            if (data == null || strategy == null) return;
            data.LmuServiceRulesKnown = strategy.ServiceRulesKnown;
            data.LmuServiceUsesVirtualEnergy = strategy.ServiceUsesVirtualEnergy;
            data.LmuVirtualEnergyFullFillSeconds = strategy.ServiceVirtualEnergyFullFillSeconds;
            data.LmuFourTyreSeconds = strategy.ServiceFourTyreSeconds;
            data.LmuDriverChangeSeconds = strategy.ServiceDriverChangeSeconds;
            data.LmuResourceConcurrent = strategy.ServiceResourceConcurrent;
            data.LmuTyreConcurrent = strategy.ServiceTyreConcurrent;
            data.LmuDriverConcurrent = strategy.ServiceDriverConcurrent;
            // Unlike the shared-telemetry path, this one always overwrites: an invalid or unknown
            // multiplier sets Known false and the value to NaN.
            data.FuelUsageMultiplierKnown = strategy.FuelUsageMultiplierKnown && ValidUsageMultiplier(strategy.FuelUsageMultiplier);
            data.FuelUsageMultiplier = data.FuelUsageMultiplierKnown ? strategy.FuelUsageMultiplier : double.NaN;
            data.TyreWearMultiplierKnown = strategy.TyreWearMultiplierKnown && ValidUsageMultiplier(strategy.TyreWearMultiplier);
            data.TyreWearMultiplier = data.TyreWearMultiplierKnown ? strategy.TyreWearMultiplier : double.NaN;
            data.ExpectedFuelPerLapKnown = strategy.ExpectedFuelPerLapKnown;
            data.ExpectedFuelPerLapLitres = strategy.ExpectedFuelPerLapLitres;
            data.ExpectedVirtualEnergyPerLapKnown = strategy.ExpectedVirtualEnergyPerLapKnown;
            data.ExpectedVirtualEnergyPerLapPercent = strategy.ExpectedVirtualEnergyPerLapPercent;
            data.ExpectedTyreWearPerLapKnown = strategy.ExpectedTyreWearPerLapKnown;
            data.ExpectedTyreWearPerLapPercent = strategy.ExpectedTyreWearPerLapPercent;
            data.LmuTyreInventoryKnown = strategy.TyreInventoryKnown;
            data.LmuNewTyresAvailable = strategy.NewTyresAvailable;
            data.LmuMaximumTyresAvailable = strategy.MaximumTyresAvailable;
            data.LmuWeatherForecast = strategy.WeatherForecast;
            data.LmuCurrentTyreSelectionKnown = strategy.CurrentTyreSelectionKnown;
            // The changed-tyre count is clamped to 0..4.
            data.LmuCurrentChangedTyres = Math.Max(0, Math.Min(4, strategy.CurrentChangedTyres));
            data.LmuCurrentTyreCompound = strategy.CurrentTyreCompound;
            var compounds = new List<NativePlanTyreCompoundWear>();
            // Compounds with a blank name or a negative or non-finite wear are dropped; the rest
            // are trimmed and upper-cased.
            if (strategy.TyreCompounds != null)
                foreach (ModuleLmuTyreCompoundUsage usage in strategy.TyreCompounds)
                    if (usage != null && !string.IsNullOrWhiteSpace(usage.Compound) && Finite(usage.WearPerLapPercent) && usage.WearPerLapPercent >= 0d)
                        compounds.Add(new NativePlanTyreCompoundWear { Compound = usage.Compound.Trim().ToUpperInvariant(), WearPerLapPercent = usage.WearPerLapPercent });
            data.LmuTyreCompounds = compounds.ToArray();
        }

        /// <summary>
        /// The pit stops of the other teams in LMU's strategy list, optionally limited to the
        /// player's class through a fresh leaderboard.
        /// </summary>
        private static NativePlanOpponentStrategySnapshot BuildOpponentStrategySnapshot(ModuleLmuStrategySnapshot strategy, ModuleTeamLeaderboardSnapshot leaderboard, int currentLap)
        {
            var result = new NativePlanOpponentStrategySnapshot();
            if (strategy == null || strategy.Teams == null) return result;
            string playerTeam = null, playerClass = null;
            var classOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Maps each leaderboard team name to its class; a later car of the same team
            // overwrites the earlier class. The player's car supplies the team to skip and the
            // class to filter by.
            if (leaderboard != null && leaderboard.Cars != null)
                foreach (ModuleTeamLeaderboardCar car in leaderboard.Cars)
                {
                    if (car == null || string.IsNullOrWhiteSpace(car.Team)) continue;
                    classOf[car.Team.Trim()] = car.ClassName ?? string.Empty;
                    if (car.IsPlayer) { playerTeam = car.Team.Trim(); playerClass = car.ClassName ?? string.Empty; }
                }
            // Class filtering applies only when a player car was found. Teams missing from the
            // leaderboard are then skipped as well.
            result.SameClassFiltered = playerClass != null;
            var stopSeconds = new List<double>();
            var stintLaps = new List<double>();
            var nextLaps = new List<int>();
            foreach (ModuleLmuStrategyTeam team in strategy.Teams)
            {
                if (team == null || team.Stops == null || string.IsNullOrWhiteSpace(team.TeamName)) continue;
                string name = team.TeamName.Trim();
                if (playerTeam != null && string.Equals(name, playerTeam, StringComparison.OrdinalIgnoreCase)) continue;
                string teamClass;
                if (result.SameClassFiltered && (!classOf.TryGetValue(name, out teamClass) || !string.Equals(teamClass, playerClass, StringComparison.OrdinalIgnoreCase))) continue;
                int teamStops = 0, previousLap = 0, lastLap = 0;
                foreach (ModuleLmuStrategyStop stop in team.Stops)
                {
                    // Only stops with a positive lap count toward the team's stops.
                    if (stop == null || stop.Lap <= 0) continue;
                    teamStops++;
                    if (ValidLmuSeconds(stop.StopSeconds) && stop.StopSeconds > 0d) stopSeconds.Add(stop.StopSeconds);
                    // Stint lengths are gaps between consecutive stop laps in list order, counted
                    // only when the lap rises. Stops at laps 20, 41 and 62 give two stints of 21
                    // laps; the first stop gives none.
                    if (stop.Lap > previousLap && previousLap > 0) stintLaps.Add(stop.Lap - previousLap);
                    previousLap = stop.Lap; lastLap = Math.Max(lastLap, stop.Lap);
                    if (stop.DriverSwap) result.DriverSwapStops++;
                    // Stops with a known tyre selection are bucketed: 0 tyres as none, 1 or 2 as
                    // two, 3 or more as four.
                    if (stop.TyreSelectionKnown)
                    {
                        result.TyreKnownStops++;
                        if (stop.ChangedTyres <= 0) result.NoTyreStops++;
                        else if (stop.ChangedTyres <= 2) result.TwoTyreStops++;
                        else result.FourTyreStops++;
                    }
                }
                // A team with no valid stops does not count as a team at all.
                if (teamStops == 0) continue;
                result.Teams++;
                result.Stops += teamStops;
                if (lastLap > 0) nextLaps.Add(lastLap);
            }
            result.MedianStopSeconds = Median(stopSeconds);
            result.MedianStintLaps = Median(stintLaps);
            if (result.Teams >= 2 && Finite(result.MedianStintLaps) && result.MedianStintLaps > 0d)
            {
                // The wave is the lap most teams reach one median stint after their last stop.
                var wave = new Dictionary<int, int>();
                foreach (int lap in nextLaps)
                {
                    // A team whose last stop was on lap 41, with a median stint of 21, is expected
                    // on lap 62. Laps already before the current lap are skipped.
                    int expected = lap + (int)Math.Round(result.MedianStintLaps);
                    if (expected < currentLap) continue;
                    int count; wave.TryGetValue(expected, out count); wave[expected] = count + 1;
                }
                // The lap with the most expected cars wins; on a tie the earlier lap wins.
                foreach (KeyValuePair<int, int> entry in wave)
                    if (entry.Value > result.ExpectedPitWaveCars || (entry.Value == result.ExpectedPitWaveCars && entry.Key < result.ExpectedPitWaveLap))
                    { result.ExpectedPitWaveLap = entry.Key; result.ExpectedPitWaveCars = entry.Value; }
            }
            // At least 2 teams and 2 stops are needed for Known. HOOG needs 4 teams and 8 stops,
            // and anything known below that is MIDDEL.
            result.Known = result.Teams >= 2 && result.Stops >= 2;
            result.Confidence = !result.Known ? "LAAG" : result.Teams >= 4 && result.Stops >= 8 ? "HOOG" : "MIDDEL";
            result.Summary = result.Known
                ? result.Teams.ToString(CultureInfo.InvariantCulture) + " TEAMS" + (result.ExpectedPitWaveCars > 0 ? " // PITGOLF R" + result.ExpectedPitWaveLap.ToString(CultureInfo.InvariantCulture) : string.Empty)
                : "GEEN BETROUWBARE TEGENSTANDERDATA";
            return result;
        }

        private static double Median(List<double> values)
        {
            // Sorts the caller's list in place. Empty gives NaN, [3, 1, 2] gives 2 and [4, 1, 3,
            // 2] gives 2.5.
            if (values.Count == 0) return double.NaN;
            values.Sort();
            int middle = values.Count / 2;
            return values.Count % 2 == 1 ? values[middle] : (values[middle - 1] + values[middle]) / 2d;
        }

        /// <summary>A leaderboard at most 3 s old (and not from the future) with cars.</summary>
        private static bool FreshOpponentLeaderboard(ModuleTeamLeaderboardSnapshot leaderboard, DateTime now)
        {
            if (leaderboard == null || leaderboard.Cars == null || leaderboard.Cars.Count == 0) return false;
            double age = (now - NormalizeUtc(leaderboard.TimestampUtc)).TotalSeconds;
            // The age must lie between -1 and 3 seconds inclusive, so a stamp up to 1 s ahead of
            // now still counts as fresh.
            return age >= -1d && age <= 3d;
        }

        /// <summary>
        /// The own team in LMU's list: the team of the player car on the leaderboard, else the team
        /// whose stops name the current driver.
        /// </summary>
        private ModuleLmuStrategyTeam FindLocalLmuStrategyTeamLocked(ModuleLmuStrategySnapshot strategy, string actualDriver)
        {
            if (strategy == null || strategy.Teams == null) return null;
            string playerTeam = null;
            // Uses the first player car with a team name; team names are compared trimmed and
            // ignoring case.
            if (_latestTeamCars != null && _latestTeamCars.Cars != null)
                foreach (ModuleTeamLeaderboardCar car in _latestTeamCars.Cars)
                    if (car != null && car.IsPlayer && !string.IsNullOrWhiteSpace(car.Team)) { playerTeam = car.Team.Trim(); break; }
            foreach (ModuleLmuStrategyTeam team in strategy.Teams)
                if (team != null && playerTeam != null && string.Equals((team.TeamName ?? string.Empty).Trim(), playerTeam, StringComparison.OrdinalIgnoreCase))
                    return team;
            // Fallback: the first team with any stop naming the driver. A blank driver gives null.
            string driver = (actualDriver ?? string.Empty).Trim();
            if (driver.Length == 0) return null;
            foreach (ModuleLmuStrategyTeam team in strategy.Teams)
                if (team != null && team.Stops != null)
                    foreach (ModuleLmuStrategyStop stop in team.Stops)
                        if (stop != null && string.Equals((stop.Driver ?? string.Empty).Trim(), driver, StringComparison.OrdinalIgnoreCase))
                            return team;
            return null;
        }

        /// <summary>
        /// LMU's own stop list is the authority for the stop count and the last stop time; each
        /// stop is recorded once in the race report and in pit-stop memory.
        /// </summary>
        private void ObserveLmuStrategyStopsLocked(IList<ModuleLmuStrategyStop> stops)
        {
            if (stops == null) return;
            int counted = 0;
            foreach (ModuleLmuStrategyStop stop in stops)
            {
                // counted is the stop's ordinal among valid stops, so the key race key|lap|ordinal
                // comes out the same each time the same list is observed again.
                if (stop == null || stop.Lap <= 0) continue;
                counted++;
                string key = _nativePlanJournalRaceKey + "|" + stop.Lap.ToString(CultureInfo.InvariantCulture) + "|" + counted.ToString(CultureInfo.InvariantCulture);
                // Stop n's planned time comes from the view's timing of stint n - 1: the first
                // stop uses stint index 0.
                double planned = PlannedPitSecondsForStop(counted - 1);
                _nativePlanRaceReport.ObserveLmuPit(key, stop.StopSeconds, planned, ValidLmuSeconds(stop.StopSeconds));
                if (ValidLmuSeconds(stop.StopSeconds) && stop.StopSeconds > 0d)
                {
                    // Ends up holding the last valid stop time in list order.
                    _nativePlanLastPitSeconds = stop.StopSeconds;
                    if (_pitStopMemoryStore != null && !string.IsNullOrWhiteSpace(_nativePlanTrackKey) && !string.IsNullOrWhiteSpace(_nativePlanVehicleKey))
                    {
                        // The changed-tyre count is sent as -1 when the selection is unknown. A
                        // store failure is logged and does not stop the loop.
                        try { _pitStopMemoryStore.RecordLmuService(_nativePlanTrackKey, _nativePlanVehicleKey, key, stop.StopSeconds, stop.TyreSelectionKnown ? stop.ChangedTyres : -1, stop.DriverSwap, DateTime.UtcNow.Ticks); }
                        catch (Exception error) { if (_context != null && _context.Logger != null) _context.Logger.Warning("LMU-stoptijd kon niet worden bewaard: " + error.Message); }
                    }
                }
            }
            // The stop count only ever rises here; a shorter list never lowers it.
            if (counted > _nativePlanPitStops) _nativePlanPitStops = counted;
        }

        private double PlannedPitSecondsForStop(int stintIndex)
        {
            double start, end, pitSeconds;
            // NaN when the view has no timing for that stint.
            return _nativePlanView.TryGetStintTiming(stintIndex, out start, out end, out pitSeconds) ? pitSeconds : double.NaN;
        }

        /// <summary>
        /// Offers LMU's current pit-menu estimate as the planned stop time of the coming stop, once
        /// per plan revision and stop.
        /// </summary>
        private void TryQueueCurrentLmuEstimateLocked(NativePlanAutomaticData data, int completedStintIndex, PitStopMemorySnapshot memory)
        {
            // The estimate is rounded to whole seconds. The sample count comes from pit-stop
            // memory, with at least 1. The range check is left to
            // TryQueueAutomaticPitEstimateLocked.
            int seconds = (int)Math.Round(data.LmuEstimateTotalSeconds);
            int samples = memory != null && memory.LmuServiceSamples > 0 ? memory.LmuServiceSamples : 1;
            TryQueueAutomaticPitEstimateLocked(completedStintIndex, seconds, samples, "LMU");
        }

        /// <summary>
        /// Without an LMU estimate, the dynamic stop time the view calculated goes to the plan as
        /// the coming stop's service time.
        /// </summary>
        private void TryQueueCalculatedLmuServiceLocked(int completedStintIndex)
        {
            object known = _nativePlanView.Value(NativePlanView.Prefix + "DynamicStopKnown");
            object seconds = _nativePlanView.Value(NativePlanView.Prefix + "DynamicStopPlanSeconds");
            object samples = _nativePlanView.Value(NativePlanView.Prefix + "PitModelSamples");
            // Nothing is queued unless the view reports DynamicStopKnown as a true bool and has a
            // seconds value. Values under 1 s are rejected, and the sample count is at least 1.
            if (!(known is bool) || !(bool)known || seconds == null) return;
            double value = Convert.ToDouble(seconds, CultureInfo.InvariantCulture);
            if (!ValidLmuSeconds(value) || value < 1d) return;
            TryQueueAutomaticPitEstimateLocked(completedStintIndex, (int)Math.Round(value), samples == null ? 1 : Math.Max(1, Convert.ToInt32(samples, CultureInfo.InvariantCulture)), "MODEL");
        }

        private void TryQueueAutomaticPitEstimateLocked(int completedStintIndex, int seconds, int samples, string source)
        {
            // Ignored while the plan is not running or when seconds fall outside 1 to 1800.
            if (!_nativePlan.Running || seconds < 1 || seconds > 1800) return;
            long revision;
            // If the revision cannot be read or converted, nothing is queued.
            try { revision = Convert.ToInt64(_nativePlanView.Value(NativePlanView.Prefix + "Revision"), CultureInfo.InvariantCulture); }
            catch { return; }
            // For example "LMU|12|2|65". The same source, revision, stint and seconds are queued
            // only once, while a new revision or a changed value is queued again.
            string fingerprint = source + "|" + revision.ToString(CultureInfo.InvariantCulture) + "|" + completedStintIndex.ToString(CultureInfo.InvariantCulture) + "|" + seconds.ToString(CultureInfo.InvariantCulture);
            if (string.Equals(fingerprint, _nativePlanAutomaticPitSeedFingerprint, StringComparison.Ordinal)) return;
            // The fingerprint is stored only when the plan accepts the estimate, so a refused
            // estimate is offered again on the next call.
            if (_nativePlan.QueueAutomaticPitEstimate(revision, completedStintIndex, seconds, samples))
                _nativePlanAutomaticPitSeedFingerprint = fingerprint;
        }

        /// <summary>A finite time from LMU within 0 to 1800 seconds.</summary>
        private static bool ValidLmuSeconds(double value) { return Finite(value) && value >= 0d && value <= 1800d; }

        /// <summary>LMU's usage factors run from 0 (off) to 10.</summary>
        private static bool ValidUsageMultiplier(double value) { return Finite(value) && value >= 0d && value <= 10d; }
    }

    /// <summary>
    /// Whether the team feed runs automatically: it is "wachten" until a remote team feed is seen
    /// and "actief" while one was seen in the last 15 seconds.
    /// </summary>
    internal sealed class TeamPitwallAutomaticMode
    {
        /// <summary>
        /// MinValue means no remote feed has been seen yet.
        /// </summary>
        private DateTime lastRemoteUtc = DateTime.MinValue;

        public void Reset() { lastRemoteUtc = DateTime.MinValue; }

        /// <summary>
        /// A false observation changes nothing; only a true one moves the time forward.
        /// </summary>
        public void ObserveRemoteTeamFeed(bool observed) { if (observed) lastRemoteUtc = DateTime.UtcNow; }

        public string StatusText
        {
            get
            {
                if (lastRemoteUtc == DateTime.MinValue) return "wacht op teamdata";
                // The 15 s boundary is inclusive: a feed seen 10 s ago reads as active, one seen
                // 16 s ago as stale.
                return (DateTime.UtcNow - lastRemoteUtc).TotalSeconds <= 15d ? "teamdata actief" : "teamdata verouderd";
            }
        }
    }

    /// <summary>The fuel ratio (fuel per percent of virtual energy) of the current stint.</summary>
    internal sealed class TeamPitwallFuelRatioEstimator
    {
        /// <summary>
        /// Starts as NaN, and Reset puts it back to NaN.
        /// </summary>
        private double ratio = double.NaN;

        public void Reset() { ratio = double.NaN; }
    }
}
