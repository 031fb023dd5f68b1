/*
 * Refreshes a live team race plan at most once a second. It polls the pairing outcome, then takes
 * session type, time left, lap, vehicle, speed and pit-lane state from the host's normalised
 * snapshot or from direct local readers, and checks that the observation belongs to one continuous
 * session. From those values it advances stint counters, pit-stop timing, fuel and shift values,
 * and republishes them through the plan view. UpdateTeamLeaderboard and UpdateTrackMap lock _sync
 * and store traffic, the player's driver name and its time, the track key and brake-zone samples,
 * which the refresh later reads. Manifest and DefaultEnabled describe the module to the host.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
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
        /// <summary>
        /// Runs one refresh pass and builds every result from the fields left by earlier passes.
        /// Pit debouncing, missing-clock counting and edge detection therefore depend on being
        /// called repeatedly. Source values are gathered first and gated by freshness and session
        /// continuity. Then come session reset and finish latching, pit-lane confirmation,
        /// elapsed-time calculation, and a stint and pit state machine. The pass ends by storing
        /// the time left and the packet for the next pass and handing the final values to
        /// ApplyNativePlanAutomaticDataLocked.
        /// </summary>
        private void RefreshNativePlanLocked()
        {
            // Completed background endpoint outcomes are cheap and must drive pairing even
            // before the observatory has an LMU packet; never let the normal 1 Hz telemetry
            // schedule delay or suppress Hub's one-time pairing proposal.
            PollNativePlanProposalOutcomeLocked();
            // Skip until cadence elapses BEFORE reading unrelated telemetry; otherwise a pit
            // inspection would be re-evaluated for every Product heartbeat even though the
            // published packet/snapshot has not changed.
            if (DateTime.UtcNow < _nativePlanCheck) return;
            // The next due time is set as soon as the gate passes. Each full pass therefore sits
            // about one second after the previous one, and the sample counters below roughly count
            // seconds.
            _nativePlanCheck = DateTime.UtcNow.AddSeconds(1);
            string planStatus = _nativePlan.Status;
            // Only statuses with this prefix count as connection failures. Each distinct text is
            // logged once, and the same text is not logged again until a different failure text
            // has been stored. A sequence A, A, B, A logs three warnings.
            if (planStatus != null && planStatus.StartsWith("Planverbinding", StringComparison.Ordinal) &&
                !string.Equals(planStatus, _nativePlanLastConnectionFailure, StringComparison.Ordinal))
            {
                // Remembers the last logged failure text, which is what suppresses repeated
                // warnings for the same status.
                _nativePlanLastConnectionFailure = planStatus;
                if (_context != null && _context.Logger != null)
                    _context.Logger.Warning(planStatus + "; lokale raceobservatie blijft onafhankelijk actief.");
            }
            // The packet is read once so the whole pass works on one packet. It is stored in
            // _nativePlanPacket only at the end of the pass.
            string packet = _nativePlan.Packet;
            double nativeDataAge;
            // Freshness and age come from the local telemetry first. The online-feed branch below
            // can replace both values.
            bool nativeDataFresh = NativePlanTelemetryFreshLocked(out nativeDataAge);
            double? nativeRaceLeft = null;
            string nativeSessionKind = null;
            double nativeRaceProgress;
            bool nativeRaceProgressKnown = false;
            bool nativeRaceDetected = false;
            // The snapshot is taken at the current time. Its telemetry is used only when the
            // snapshot reports DataFresh, so a stale snapshot behaves like no snapshot at all.
            TeamPitwallStateSnapshot nativeSiteSnapshot = _state == null ? null : _state.GetSnapshot(DateTime.UtcNow);
            TeamTelemetryFrame nativeSiteTelemetry = nativeSiteSnapshot != null && nativeSiteSnapshot.DataFresh
                ? nativeSiteSnapshot.Telemetry
                : null;
            // Whether this computer is the confirmed driver decides which readers may contribute.
            // The same flag is passed into SelectAutomaticTelemetrySource, which may return null.
            bool nativeLocalDriver = LocalComputerIsConfirmedDriverLocked();
            nativeSiteTelemetry = SelectAutomaticTelemetrySource(nativeLocalDriver, nativeSiteTelemetry);
            IModuleSessionTelemetryReader nativeSessionReader = _context as IModuleSessionTelemetryReader;
            // Direct session reads happen only for the confirmed local driver. A race is any
            // session type that contains "race" in any case, so "Race" and "RACE 2" both count.
            // Time left is accepted only when it is finite and not negative.
            if (nativeLocalDriver && nativeSessionReader != null &&
                nativeSessionReader.TryReadSessionType(out nativeSessionKind) &&
                !string.IsNullOrWhiteSpace(nativeSessionKind))
            {
                nativeRaceProgressKnown = true;
                nativeRaceDetected = nativeSessionKind.IndexOf("race", StringComparison.OrdinalIgnoreCase) >= 0;
                double sessionLeft;
                if (nativeRaceDetected &&
                    nativeSessionReader.TryReadSessionTimeLeftSeconds(out sessionLeft) &&
                    sessionLeft >= 0.0 && !double.IsNaN(sessionLeft) && !double.IsInfinity(sessionLeft))
                    nativeRaceLeft = sessionLeft;
            }
            // If pairing lost LMU control, the web feed can still supply telemetry but
            // must not invent a local session, pit-entry or fuel-delta event.
            if (_onlineTeamFeed.Running && !nativeLocalDriver)
            {
                // When the online feed runs for another driver, freshness simply means that fresh
                // site telemetry exists. Age is NaN when there is no snapshot or nothing was ever
                // received, and is clamped at zero if the receive time lies in the future.
                nativeDataFresh = nativeSiteTelemetry != null;
                nativeDataAge = nativeSiteSnapshot == null || nativeSiteSnapshot.DataReceivedUtc == DateTime.MinValue
                    ? double.NaN
                    : Math.Max(0.0, (DateTime.UtcNow - nativeSiteSnapshot.DataReceivedUtc).TotalSeconds);
            }
            // Prefer Hub's normalised snapshot. Its session type/time left are published even
            // for generic LMU connectors, unlike the optional direct-telemetry wrapper.
            if (nativeSiteTelemetry != null)
            {
                // A non-blank site session type overrides the local reading. A blank one keeps
                // whatever the local reader produced above.
                if (!string.IsNullOrWhiteSpace(nativeSiteTelemetry.SessionType))
                {
                    nativeSessionKind = nativeSiteTelemetry.SessionType.Trim();
                    nativeRaceProgressKnown = true;
                    nativeRaceDetected = nativeSessionKind.IndexOf("race", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                // Site time left replaces the local value only while a race is detected and the
                // value is finite and not negative.
                if (nativeRaceDetected &&
                    !double.IsNaN(nativeSiteTelemetry.SessionTimeLeftSeconds) &&
                    !double.IsInfinity(nativeSiteTelemetry.SessionTimeLeftSeconds) &&
                    nativeSiteTelemetry.SessionTimeLeftSeconds >= 0.0)
                    nativeRaceLeft = nativeSiteTelemetry.SessionTimeLeftSeconds;
            }

            if (!nativeDataFresh)
            {
                // A warming-up rFactor/LMU session can briefly expose local player scoring
                // before the stable telemetry frame exists. Do not infer a race or timer
                // from stale/empty fields (or prerace countdowns) and wipe the observatory.
                nativeRaceProgressKnown = false;
                // This reset runs after both sources have been applied, so neither source can mark
                // a race while the data is not fresh.
                nativeRaceDetected = false;
                nativeRaceLeft = null;
            }

            // The lap starts at 0 and is first read locally for the confirmed driver. A site lap
            // string that parses as a non-negative invariant integer then wins. A non-numeric site
            // lap keeps the local value.
            int nativePlanLapValue = 0;
            IModuleTelemetryReader nativeTelemetryReader = _context as IModuleTelemetryReader;
            if (nativeLocalDriver && nativeTelemetryReader != null)
                nativeTelemetryReader.TryReadCurrentLap(out nativePlanLapValue);
            int normalisedLap;
            if (nativeSiteTelemetry != null &&
                int.TryParse(nativeSiteTelemetry.CurrentLap, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out normalisedLap) &&
                normalisedLap >= 0)
                nativePlanLapValue = normalisedLap;

            // The vehicle key prefers the site car name and falls back to the local reader. When
            // neither yields a name, the key stored on an earlier pass stays, and the remote
            // continuity branch below reuses it.
            IModuleVehicleIdentityReader nativeVehicleReader = _context as IModuleVehicleIdentityReader;
            string localVehicle;
            if (nativeSiteTelemetry != null && !string.IsNullOrWhiteSpace(nativeSiteTelemetry.CarName))
            {
                _nativePlanVehicleKey = NativePlanIdentity.Vehicle(nativeSiteTelemetry.CarName);
            }
            else if (nativeLocalDriver && nativeVehicleReader != null &&
                     nativeVehicleReader.TryReadVehicleKey(out localVehicle) &&
                     !string.IsNullOrWhiteSpace(localVehicle))
            {
                _nativePlanVehicleKey = NativePlanIdentity.Vehicle(localVehicle);
            }

            // Continuity gives a session identity that ShouldResetLiveSession compares between
            // passes. Later gates treat a missing identity as an incomplete observation.
            string nativeSessionContinuity = null;
            bool nativeCompleteLocalObservation = false;
            if (nativeLocalDriver && _contentTelemetry != null)
            {
                IModuleDebriefContextReader debriefReaderForSession = _context as IModuleDebriefContextReader;
                ModuleDebriefContext debriefForSession = debriefReaderForSession == null
                    ? null
                    : debriefReaderForSession.ReadDebriefContext();
                ModuleContentTelemetrySnapshot sessionTelemetry;
                // A local observation is complete only when local content telemetry is read and
                // its session type equals the detected session kind after trimming, ignoring case.
                nativeCompleteLocalObservation = TryReadLocalContentLocked(
                        debriefForSession, DateTime.UtcNow, out sessionTelemetry) &&
                    string.Equals((nativeSessionKind ?? string.Empty).Trim(),
                        sessionTelemetry.SessionType.Trim(), StringComparison.OrdinalIgnoreCase);
                if (nativeCompleteLocalObservation)
                {
                    // Builds the identity as type, track key and vehicle joined by '|' and
                    // upper-cased. A session "Race" with vehicle "gt3" gives "RACE|<track
                    // key>|GT3".
                    string localSessionIdentity = (sessionTelemetry.SessionType.Trim() + "|" +
                        ContentTrackKey(sessionTelemetry) + "|" +
                        sessionTelemetry.VehicleIdentifier.Trim()).ToUpperInvariant();
                    string localVehicleForSession;
                    // The ruleset is null when there is no vehicle reader or the read fails. Both
                    // the identity and this ruleset go to the continuity tracker's Local call.
                    string localRuleset = nativeVehicleReader != null &&
                        nativeVehicleReader.TryReadVehicleKey(out localVehicleForSession)
                            ? NativePlanSessionContinuity.Wire(sessionTelemetry.SessionType,
                                debriefForSession.Circuit, localVehicleForSession)
                            : null;
                    nativeSessionContinuity =
                        _nativePlanSessionContinuity.Local(localSessionIdentity, localRuleset);
                }
            }
            else
            {
                // Used when this computer is not the confirmed driver or has no content telemetry.
                // Site fields are preferred. Otherwise the session kind is combined with the track
                // key from UpdateTrackMap and the vehicle key kept above.
                string nativeRuleset = nativeSiteTelemetry != null
                    ? NativePlanSessionContinuity.Wire(nativeSiteTelemetry.SessionType,
                        nativeSiteTelemetry.TrackName, nativeSiteTelemetry.CarName)
                    : NativePlanSessionContinuity.Wire(nativeSessionKind, _nativePlanTrackKey, _nativePlanVehicleKey);
                nativeSessionContinuity = _nativePlanSessionContinuity.Remote(nativeRuleset);
                // On the remote path, the observation counts as complete whenever the tracker
                // returns a non-null identity.
                nativeCompleteLocalObservation = nativeSessionContinuity != null;
            }

            if (!nativeCompleteLocalObservation)
            {
                // An incomplete observation also clears freshness. The pit-lane sampling below
                // requires fresh data, so it is skipped for this pass as well.
                nativeRaceProgressKnown = false;
                nativeRaceDetected = false;
                nativeDataFresh = false;
                nativeRaceLeft = null;
            }

            if (nativeRaceProgressKnown)
            {
                // The reset check compares the new race flag, identity, lap and time left with the
                // values stored on earlier passes. It therefore must run before those fields are
                // overwritten below.
                if (NativePlanView.ShouldResetLiveSession(nativeRaceDetected, _nativePlanRaceSessionActive,
                    _nativePlanSessionIdentity,
                    nativeSessionContinuity, _nativePlanPreviousLap, nativePlanLapValue,
                    _nativePlanPreviousRaceTimeLeft, nativeRaceLeft.HasValue ? nativeRaceLeft.Value : double.NaN))
                    ResetNativePlanLiveLocked();
                // The identity and previous lap change only during a race. A lap of 0 never
                // replaces a stored lap.
                _nativePlanRaceSessionActive = nativeRaceDetected;
                if (nativeRaceDetected)
                {
                    if (nativeCompleteLocalObservation)
                        _nativePlanSessionIdentity = nativeSessionContinuity;
                    if (nativePlanLapValue > 0)
                        _nativePlanPreviousLap = nativePlanLapValue;
                }
            }
            if (nativeRaceDetected)
            {
                if (nativeRaceLeft.HasValue)
                {
                    // A clock reading clears the missing-sample count, and any time left at or
                    // below zero latches the finish.
                    _nativePlanMissingRaceClockSamples = 0;
                    if (nativeRaceLeft.Value <= 0.0)
                        _nativePlanRaceFinished = true;
                }
                else
                {
                    // Each race pass without a clock increments the count. ShouldLatchRaceFinish
                    // decides, from that count, whether the car was seen on track and the last
                    // time left, when a lost clock means the race has ended.
                    _nativePlanMissingRaceClockSamples++;
                    if (NativePlanView.ShouldLatchRaceFinish(true, _nativePlanOnTrackSeen,
                            _nativePlanMissingRaceClockSamples, _nativePlanPreviousRaceTimeLeft))
                        _nativePlanRaceFinished = true;
                }
                // Once finished, time left is forced to 0 for the rest of the pass. In this method
                // the flag is cleared only when a known non-race session is seen.
                if (_nativePlanRaceFinished) nativeRaceLeft = 0.0;
            }
            else if (nativeRaceProgressKnown)
            {
                // LMU commonly resets time-remaining at the green flag while an open-ended
                // race's lap counter continues.  The previous session's finished flag must
                // not suppress live pit timing/fuel learning for that race.
                _nativePlanRaceFinished = false;
                _nativePlanMissingRaceClockSamples = 0;
            }

            // Pit-lane state is debounced. A raw value that changes restarts the count at 1, and a
            // repeat increments it up to a cap of 3. The confirmed state follows the raw state
            // only once the count reaches 2.
            bool nativeInPitLane = false;
            bool nativeObserved = false;
            bool nativePitRaw = false;
            IModuleBrakeTelemetryReader nativeBrakeReader = _context as IModuleBrakeTelemetryReader;
            if (nativeDataFresh && nativeSiteTelemetry != null)
            {
                nativeObserved = true;
                nativePitRaw = nativeSiteTelemetry.InPitLane;
                nativeInPitLane = nativePitRaw;
                // For example, with confirmed false, samples true then true give counts 1 and 2,
                // and confirmed becomes true on the second. A single true sample between falses
                // never flips it.
                if (_nativePlanPitRawSamples == 0 || nativePitRaw != _nativePlanPitRawState)
                {
                    _nativePlanPitRawState = nativePitRaw;
                    _nativePlanPitRawSamples = 1;
                }
                else if (_nativePlanPitRawSamples < 3)
                    _nativePlanPitRawSamples++;
                if (_nativePlanPitRawSamples >= 2)
                    _nativePlanConfirmedInPit = _nativePlanPitRawState;
                nativeInPitLane = _nativePlanConfirmedInPit;
            }
            else if (nativeDataFresh && nativeLocalDriver && nativeBrakeReader != null &&
                     nativeBrakeReader.TryReadBrakeTelemetry(out ModuleBrakeTelemetrySnapshot nativeBrakeSnapshot) &&
                     nativeBrakeSnapshot != null && nativeBrakeSnapshot.TimestampUtc <= DateTime.UtcNow &&
                     (DateTime.UtcNow - nativeBrakeSnapshot.TimestampUtc).TotalSeconds <= 3.0)
            {
                // Brake telemetry is the fallback pit source, used only for the local driver. Its
                // timestamp must not lie in the future and must be at most 3 s old. It uses the
                // same two-sample debounce.
                nativeObserved = true;
                nativePitRaw = nativeBrakeSnapshot.InPitLane;
                nativeInPitLane = nativePitRaw;
                if (_nativePlanPitRawSamples == 0 || nativePitRaw != _nativePlanPitRawState)
                {
                    _nativePlanPitRawState = nativePitRaw;
                    _nativePlanPitRawSamples = 1;
                }
                else if (_nativePlanPitRawSamples < 3)
                    _nativePlanPitRawSamples++;
                if (_nativePlanPitRawSamples >= 2)
                    _nativePlanConfirmedInPit = _nativePlanPitRawState;
                nativeInPitLane = _nativePlanConfirmedInPit;
            }

            // A pit row must separate a live 1 Hz entry from a later reconnect even if
            // both sit below the old 30 km/h audit floor.
            if (_nativePlanPitObservationActive)
            {
                // While a stop is being timed, every pass can mark the timing unreliable. That
                // happens on no observation, no clock, stale data, a gap between samples below 0
                // or above 5 s, or a time left that rose since the last pass. Samples at 10:00:00
                // and 10:00:07 give an age of 7, which is unreliable. Only a new pit entry sets
                // the flag again.
                DateTime now = DateTime.UtcNow;
                double age = (now - _nativePlanPitLastSampleUtc).TotalSeconds;
                if (!nativeObserved ||
                    !nativeRaceLeft.HasValue || !nativeDataFresh || age < 0.0 || age > 5.0 ||
                    (nativeRaceLeft.HasValue && !double.IsNaN(_nativePlanPreviousRaceTimeLeft) &&
                        nativeRaceLeft.Value > _nativePlanPreviousRaceTimeLeft))
                    _nativePlanPitTimingReliable = false;
                _nativePlanPitLastSampleUtc = now;
            }
            // Without an observation the count drops to 0, so confirming a pit state again needs
            // two new matching samples.
            if (!nativeObserved) _nativePlanPitRawSamples = 0;

            // Race duration counts as reliable once a running clock is seen at lap 0 or 1. This
            // method never clears the flag.
            if (nativeRaceDetected && nativeRaceLeft.HasValue && nativePlanLapValue <= 1)
                _nativePlanRaceDurationReliable = true;
            // Keeps the largest time left seen as the clock's start value. Samples 3600 then 3599
            // keep 3600. A reset to 7200 raises it to 7200, and NaN takes the first value.
            if (nativeRaceLeft.HasValue &&
                (double.IsNaN(_nativePlanRaceClockStartTimeLeft) ||
                 nativeRaceLeft.Value > _nativePlanRaceClockStartTimeLeft))
                _nativePlanRaceClockStartTimeLeft = nativeRaceLeft.Value;

            if (packet == null)
            {
                // With no packet, the view is cleared and shows the current connection status
                // instead of a plan.
                _nativePlanPacket = null;
                _nativePlanView.Clear(_nativePlan.Status);
            }

            // The pit-service candidate is true only on confirmed observations before pit tracking
            // has been initialised. It selects the initialisation branch further down.
            bool nativePitServiceCandidate = nativeObserved && _nativePlanPitRawSamples >= 2 &&
                                             !_nativePlanPitInitialized;
            bool nativePitTimingReliable = nativeObserved && _nativePlanPitTrackingArmed &&
                                           _nativePlanTimelineInitialized;
            // First load without a remaining time. A live pass below reloads the view with the
            // remaining time once the clock is known.
            if (packet != null)
                _nativePlanView.Load(packet, _nativePlanEvent, _nativePlanTeam, _nativePlanPage,
                    null, _nativePlanLiveShiftSeconds, _nativePlanCompletedStints, nativePitTimingReliable,
                    nativeInPitLane, _nativePlanPitStint, _nativePlanPitEntryElapsedSeconds,
                    _nativePlanLastPitDeltaSeconds, _nativePlanConfirmedCompletedStints);

            // Live plan work needs a detected race, fresh data, and either the local driver or
            // site telemetry as a source.
            if (nativeRaceDetected && nativeDataFresh &&
                (nativeLocalDriver || nativeSiteTelemetry != null))
            {
                // A missing plan total reads as 0 and is converted with the invariant culture.
                double plannedTotalSeconds = Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.TotalSeconds") ?? 0,
                    CultureInfo.InvariantCulture);
                // Observed lap time prefers the last lap over the best lap. Values under 20 s, NaN
                // or infinite are rejected. Site values come first, and the local lap reader is
                // tried only for the confirmed driver.
                double observedLap = double.NaN;
                if (nativeSiteTelemetry != null)
                {
                    if (nativeSiteTelemetry.LastLapSeconds >= 20.0 &&
                        !double.IsNaN(nativeSiteTelemetry.LastLapSeconds) &&
                        !double.IsInfinity(nativeSiteTelemetry.LastLapSeconds))
                        observedLap = nativeSiteTelemetry.LastLapSeconds;
                    else if (nativeSiteTelemetry.BestLapSeconds >= 20.0 &&
                             !double.IsNaN(nativeSiteTelemetry.BestLapSeconds) &&
                             !double.IsInfinity(nativeSiteTelemetry.BestLapSeconds))
                        observedLap = nativeSiteTelemetry.BestLapSeconds;
                }
                if (double.IsNaN(observedLap) && nativeLocalDriver)
                {
                    IModuleLapTimeTelemetryReader lapReader = _context as IModuleLapTimeTelemetryReader;
                    double local;
                    if (lapReader != null && lapReader.TryReadLastLapSeconds(out local) &&
                        local >= 20.0 && !double.IsNaN(local) && !double.IsInfinity(local))
                        observedLap = local;
                    else if (lapReader != null && lapReader.TryReadBestLapSeconds(out local) &&
                             local >= 20.0 && !double.IsNaN(local) && !double.IsInfinity(local))
                        observedLap = local;
                }
                // Elapsed race time is derived from the plan total, the time left, the clock
                // start, the reliability flag, the values stored from the previous pass, the lap
                // and the observed lap. It is NaN when there is no clock.
                nativeRaceProgress = nativeRaceLeft.HasValue
                    ? StableRaceElapsedSeconds(plannedTotalSeconds, nativeRaceLeft.Value,
                        _nativePlanRaceClockStartTimeLeft, _nativePlanRaceDurationReliable,
                        _nativePlanPreviousRaceTimeLeft, _nativePlanRaceElapsedSeconds,
                        nativePlanLapValue, observedLap)
                    : double.NaN;
                // Stored so that the next pass's StableRaceElapsedSeconds call can build on it.
                _nativePlanRaceElapsedSeconds = nativeRaceProgress;
                // A timer reset can produce one sample above Hub's plausible plan.  Keep the
                // clock monotonic without inventing a second stop or a negative balance.
                double elapsedPlanTime = Math.Max(0.0,
                    plannedTotalSeconds > 0.0
                        ? Math.Min(plannedTotalSeconds, nativeRaceProgress)
                        : nativeRaceProgress);
                // With a planned total of 21600 s and a progress of 22000 s, elapsed clamps to
                // 21600 and remaining is 0. With no planned total, elapsed is the raw progress and
                // remaining is 0.
                double remainingPlanTime = Math.Max(0.0, plannedTotalSeconds - elapsedPlanTime);

                // Speed stays 0 and not fresh when no source yields a finite, non-negative value.
                double drivenSpeedKmh = 0.0;
                bool drivenSpeedFresh = false;
                IModuleTelemetryReader nativeSpeedReader = _context as IModuleTelemetryReader;
                // Use one normalised snapshot for the entire plan when the web feed owns
                // it.  Never interleave normalised fields with direct LMU reads; mixed
                // simulator sources can identify a different active car.
                if (nativeSiteTelemetry != null &&
                    !double.IsNaN(nativeSiteTelemetry.SpeedKmh) &&
                    !double.IsInfinity(nativeSiteTelemetry.SpeedKmh) &&
                    nativeSiteTelemetry.SpeedKmh >= 0.0)
                {
                    drivenSpeedKmh = nativeSiteTelemetry.SpeedKmh;
                    drivenSpeedFresh = true;
                }
                else if (nativeLocalDriver && nativeSpeedReader != null &&
                         nativeSpeedReader.TryReadSpeedKmh(out drivenSpeedKmh) &&
                         !double.IsNaN(drivenSpeedKmh) && !double.IsInfinity(drivenSpeedKmh) &&
                         drivenSpeedKmh >= 0.0)
                    drivenSpeedFresh = true;
                // On-track is latched once there is a confirmed observation outside the pit lane
                // with either a speed of at least 20 km/h or, without speed, at least 30 s of
                // elapsed plan time. This method never clears it, and it gates the arming of pit
                // tracking.
                if (nativeObserved && _nativePlanPitRawSamples >= 2 && !nativeInPitLane &&
                    ((drivenSpeedFresh && drivenSpeedKmh >= 20.0) ||
                     (!drivenSpeedFresh && elapsedPlanTime >= 30.0)))
                    _nativePlanOnTrackSeen = true;

                // Reload with the live remaining time so that the view's Live and CurrentNumber
                // values used below reflect the running race.
                if (packet != null && nativeRaceLeft.HasValue)
                    _nativePlanView.Load(packet, _nativePlanEvent, _nativePlanTeam, _nativePlanPage,
                        remainingPlanTime, _nativePlanLiveShiftSeconds, _nativePlanCompletedStints,
                        nativePitTimingReliable, nativeInPitLane, _nativePlanPitStint,
                        _nativePlanPitEntryElapsedSeconds, _nativePlanLastPitDeltaSeconds,
                        _nativePlanConfirmedCompletedStints);

                // The timeline counts as calibrated only with a packet, a positive planned total,
                // a live plan and a known clock.
                bool nativePlanLive = (_nativePlanView.Value("DalroLia.Team.Plan.Live") as bool? ?? false);
                bool nativeTrackCalibrated = packet != null && plannedTotalSeconds > 0.0 &&
                                            nativePlanLive && nativeRaceLeft.HasValue;
                if (nativeTrackCalibrated && !_nativePlanTimelineInitialized)
                {
                    // Done once per initialisation. A current stint number of 3 gives 2 completed
                    // stints, and 0 gives 0.
                    int existingNumber = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.CurrentNumber") ?? 0,
                        CultureInfo.InvariantCulture);
                    // First observation after a module/plan reset is a race snapshot, not
                    // proof that every preceding relay completed; catch-up belongs to the
                    // supported relay handoff inspection below.
                    _nativePlanCompletedStints = Math.Max(0, existingNumber - 1);
                    _nativePlanTimelineInitialized = true;
                }
                // Never let a lingering green-flag time-remaining sample reconstruct old
                // stint boundaries after the session has ended.
                if (!_nativePlanRaceFinished)
                {
                    // Any change below triggers one final reload of the view at the end of this
                    // block.
                    bool timelineChanged = false;
                    if (nativePitServiceCandidate)
                    {
                        // On the first confirmed pit observation, the current pit state is
                        // recorded for edge detection. Tracking is armed only if the car is
                        // outside the pits and has been seen on track.
                        _nativePlanPitInitialized = true;
                        _nativePlanWasInPit = nativeInPitLane;
                        // Starting inside pits means no usable service-entry evidence yet.
                        _nativePlanPitTrackingArmed = nativeObserved && nativeInPitLane == false && _nativePlanOnTrackSeen;
                        timelineChanged = _nativePlanPitTrackingArmed;
                    }
                    else if (_nativePlanPitInitialized && nativeObserved)
                    {
                            // The reported driver name counts only if UpdateTeamLeaderboard stored
                            // it within the last 5 s, and it is mapped to a roster name. A driver
                            // who differs from the plan's current driver and matches the next
                            // stint's driver is taken as a completed handoff.
                            string nativeActualDriver = (DateTime.UtcNow - _nativePlanActualDriverUtc).TotalSeconds <= 5.0
                                ? _nativePlanView.ResolveRosterDriver(_nativePlanActualDriver)
                                : null;
                            string nativeCurrentDriver = Convert.ToString(
                                _nativePlanView.Value("DalroLia.Team.Plan.CurrentDriver") ?? string.Empty,
                                CultureInfo.InvariantCulture);

                            if (nativeTrackCalibrated && !string.IsNullOrWhiteSpace(nativeActualDriver) &&
                                !string.Equals(nativeActualDriver, nativeCurrentDriver, StringComparison.OrdinalIgnoreCase))
                            {
                                // With 4 planned stints and 3 completed, the next index is min(4,
                                // 3) = 3. With a count of 1 it is 0, so the index never passes the
                                // last stint.
                                int nativeTotalStints = PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.Count"), 1);
                                int nativeNext = Math.Min(_nativePlanCompletedStints + 1, Math.Max(0, nativeTotalStints - 1));
                                string nativeNextDriver;
                                string nativeNextService;
                                if (_nativePlanView.TryGetStintService(nativeNext, out nativeNextDriver, out nativeNextService) &&
                                    string.Equals(nativeActualDriver, nativeNextDriver, StringComparison.OrdinalIgnoreCase))
                                {
                                    double plannedStart;
                                    double plannedEnd;
                                    double plannedPitSeconds;
                                    // Shift is elapsed time minus the next stint's planned start,
                                    // clamped to one day either way. Elapsed 7300 s against a
                                    // planned start of 7200 s gives +100 s.
                                    if (_nativePlanView.TryGetStintTiming(nativeNext, out plannedStart, out plannedEnd, out plannedPitSeconds))
                                        _nativePlanLiveShiftSeconds = Math.Max(-86400.0,
                                            Math.Min(86400.0, elapsedPlanTime - plannedStart));
                                    // Stint counters only grow through Math.Max, so a late or
                                    // repeated handoff never lowers them.
                                    _nativePlanCompletedStints = Math.Max(_nativePlanCompletedStints, nativeNext);
                                    _nativePlanConfirmedCompletedStints = Math.Max(_nativePlanConfirmedCompletedStints, nativeNext);
                                    timelineChanged = true;
                                }
                            }

                            // After initialisation, exactly one of three cases applies: arming
                            // tracking, a pit entry, or a pit exit. Entry and exit are detected
                            // only once tracking is armed.
                            if (!_nativePlanPitTrackingArmed)
                            {
                                if (!nativeInPitLane && _nativePlanOnTrackSeen)
                                {
                                    _nativePlanPitTrackingArmed = true;
                                    // Catch-up may occur while in the pit. Re-evaluate the
                                    // current planned stint on the first track sample.
                                    if (_nativePlanWasInPit && nativeTrackCalibrated)
                                    {
                                    // When the car leaves the pits through arming, completed
                                    // stints are recomputed from the freshly loaded current
                                    // number, using the shorter Load overload with the remaining
                                    // time.
                                    _nativePlanView.Load(packet, _nativePlanEvent, _nativePlanTeam,
                                        _nativePlanPage, remainingPlanTime);
                                    int refreshed = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.CurrentNumber") ?? 0,
                                        CultureInfo.InvariantCulture);
                                    _nativePlanCompletedStints = Math.Max(0, refreshed - 1);
                                }
                                timelineChanged = true;
                            }
                        }
                        else if (nativePlanLapValue > 0 &&
                            NativePlanView.ShouldAcceptPitEntry(_nativePlanPitTrackingArmed,
                                _nativePlanWasInPit, nativeInPitLane, drivenSpeedFresh,
                                drivenSpeedKmh))
                        {
                            // A pit entry has been accepted: the lap is positive, and
                            // ShouldAcceptPitEntry approved it from the armed flag, the previous
                            // and current pit states and the speed. Current stint 3 reads the
                            // planned timing of stint index 2.
                            int nativeCurrent = Convert.ToInt32(_nativePlanView.Value("DalroLia.Team.Plan.CurrentNumber") ?? 0,
                                CultureInfo.InvariantCulture);
                            int nativePitCompleted = nativeCurrent - 1;
                            double plannedStart = double.NaN;
                            double nativePlannedEnd = double.NaN;
                            double plannedPitSeconds = double.NaN;
                            bool hasNativePlannedPit = nativeTrackCalibrated &&
                                _nativePlanView.TryGetStintTiming(nativePitCompleted, out plannedStart,
                                    out nativePlannedEnd, out plannedPitSeconds);
                            // Records entry state for the exit branch: the shift before the stop,
                            // the stint index or -1 without planned timing, the entry elapsed
                            // time, the planned pit seconds and the sample time. Timing
                            // reliability starts as whether a clock exists.
                            _nativePlanShiftBeforePit = _nativePlanLiveShiftSeconds;
                            _nativePlanPitObservationActive = true;
                            _nativePlanPitStint = hasNativePlannedPit ? nativePitCompleted : -1;
                            _nativePlanPitEntryElapsedSeconds = nativeRaceProgress;
                            _nativePlanPitPlannedSeconds = hasNativePlannedPit ? plannedPitSeconds : double.NaN;
                            _nativePlanPitTimingReliable = nativeRaceLeft.HasValue;
                            _nativePlanPitLastSampleUtc = DateTime.UtcNow;
                            // Cleared first so that a stop without readable fuel never reuses the
                            // previous stop's value.
                            _nativePlanPitEntryFuelLitres = double.NaN;
                            // The web feed uses Hub's normalised units, so it is tried
                            // first; the local reading remains only a fallback when no
                            // normalised fuel is available.
                            if (nativeSiteTelemetry != null && !double.IsNaN(nativeSiteTelemetry.FuelLitres) &&
                                !double.IsInfinity(nativeSiteTelemetry.FuelLitres) &&
                                nativeSiteTelemetry.FuelLitres >= 0.0)
                                _nativePlanPitEntryFuelLitres = nativeSiteTelemetry.FuelLitres;
                            else if (LocalComputerIsConfirmedDriverLocked() && nativeSpeedReader != null &&
                                     nativeSpeedReader.TryReadFuelLitres(out double entryFuel) &&
                                     !double.IsNaN(entryFuel) && !double.IsInfinity(entryFuel) &&
                                     entryFuel >= 0.0)
                                _nativePlanPitEntryFuelLitres = entryFuel;
                            // The entry driver uses the same 5 s window as the handoff check and
                            // is null otherwise.
                            _nativePlanPitEntryDriver = (DateTime.UtcNow - _nativePlanActualDriverUtc).TotalSeconds <= 5.0 &&
                                                        !string.IsNullOrWhiteSpace(_nativePlanActualDriver)
                                ? _nativePlanActualDriver : null;
                            // The tyre label is "unknown" when the selection is unknown. Otherwise
                            // it is "all" for 4 or more changed tyres, "partial" for 1 to 3, and
                            // "none" for 0 or fewer. Two changed tyres give "partial".
                            _nativePlanPitTyres = _nativePlanCurrentTyreSelectionKnown
                                ? _nativePlanCurrentChangedTyres >= 4
                                    ? "all"
                                    : _nativePlanCurrentChangedTyres > 0 ? "partial" : "none"
                                : "unknown";
                            // Repair seconds are copied only when ValidLmuSeconds accepts them,
                            // and otherwise become NaN.
                            _nativePlanPitDamageRepairSeconds = ValidLmuSeconds(_nativePlanCurrentDamageRepairSeconds)
                                ? _nativePlanCurrentDamageRepairSeconds : double.NaN;
                            // Called after every entry field above has been set, with the current
                            // lap and the local-driver flag.
                            BeginPitServiceReviewLocked(nativePlanLapValue, nativeLocalDriver);
                            if (hasNativePlannedPit)
                            {
                                // The shift at entry is measured against the stint's planned
                                // end. Elapsed 7300 s with a planned end of 7200 s gives +100 s.
                                _nativePlanLiveShiftSeconds = Math.Max(-86400.0,
                                    Math.Min(86400.0, elapsedPlanTime - nativePlannedEnd));
                                // Entering the pits after stint index 2 marks at least 3 stints as
                                // completed, both in the live and in the confirmed count.
                                _nativePlanCompletedStints = Math.Max(_nativePlanCompletedStints, nativePitCompleted + 1);
                                _nativePlanConfirmedCompletedStints = Math.Max(_nativePlanConfirmedCompletedStints, nativePitCompleted + 1);
                                timelineChanged = true;
                                // Only reliable elapsed time is retained for the post-race audit.
                                _nativePlanLastCompletedStintEndSeconds = nativeRaceProgress;
                                // Observed stint ends are recorded only with reliable timing and
                                // for indices 0 to 99, which keeps the write inside that range.
                                if (_nativePlanPitTimingReliable && nativePitCompleted >= 0 && nativePitCompleted < 100)
                                    _nativePlanObservedStintEnds[nativePitCompleted] = nativeRaceProgress;
                            }
                        }
                        else if (_nativePlanWasInPit && !nativeInPitLane && _nativePlanPitObservationActive)
                        {
                            // The stop duration is exit progress minus entry progress. It is kept
                            // only with reliable timing and between 0 and 900 s. Entry at 3600 and
                            // exit at 3645 give 45 s.
                            double pitElapsed = nativeRaceProgress - _nativePlanPitEntryElapsedSeconds;
                            _nativePlanLastPitSeconds = _nativePlanPitTimingReliable &&
                                                        pitElapsed >= 0.0 && pitElapsed <= 900.0
                                ? pitElapsed : double.NaN;
                            // The service record is closed with the duration, which may be NaN,
                            // the lap and the current time.
                            _nativePlanPitService.End(_nativePlanLastPitSeconds, nativePlanLapValue, DateTime.UtcNow);
                            // The stop counter increases on every exit, whether or not the timing
                            // was reliable.
                            _nativePlanPitStops++;
                            _nativePlanLastPitExitElapsedSeconds = _nativePlanPitTimingReliable
                                ? nativeRaceProgress : double.NaN;
                            // The exit time becomes the observed start of the following stint,
                            // limited to indices below 100.
                            if (_nativePlanPitTimingReliable && _nativePlanPitStint >= 0 &&
                                _nativePlanPitStint + 1 < 100)
                                _nativePlanObservedStintStarts[_nativePlanPitStint + 1] = nativeRaceProgress;
                            // Exit fuel comes from the site telemetry when present. For the
                            // confirmed local driver it is read locally, and an exception while
                            // reading yields NaN.
                            double exitFuelLitres = nativeSiteTelemetry != null ? nativeSiteTelemetry.FuelLitres : double.NaN;
                            if (nativeSiteTelemetry == null && LocalComputerIsConfirmedDriverLocked() &&
                                nativeSpeedReader != null)
                            {
                                try { nativeSpeedReader.TryReadFuelLitres(out exitFuelLitres); }
                                catch { exitFuelLitres = double.NaN; }
                            }
                            // The pit record takes the exit fuel, after which the pit delta is
                            // reset and the race report counts one passage.
                            RecordNativePlanPitLocked(exitFuelLitres);
                            _nativePlanLastPitDeltaSeconds = 0.0;
                            _nativePlanRaceReport.ObservePitPassage();
                            double plannedStart;
                            double plannedEnd;
                            double plannedPitSeconds;
                            // When the next stint has planned timing, the shift is measured
                            // against its planned start. Otherwise, with reliable timing, it is
                            // progress minus the current stint's planned end plus planned pit
                            // time. An end of 7200 s, a pit of 60 s and a progress of 7300 s give
                            // +40 s.
                            if (nativeTrackCalibrated && _nativePlanPitStint >= 0 &&
                                _nativePlanView.TryGetStintTiming(_nativePlanPitStint + 1, out plannedStart,
                                    out plannedEnd, out plannedPitSeconds))
                            {
                                _nativePlanLiveShiftSeconds = Math.Max(-86400.0,
                                    Math.Min(86400.0, elapsedPlanTime - plannedStart));
                                _nativePlanCompletedStints = Math.Max(_nativePlanCompletedStints, _nativePlanPitStint + 1);
                                _nativePlanConfirmedCompletedStints = Math.Max(_nativePlanConfirmedCompletedStints, _nativePlanPitStint + 1);
                            }
                            else if (nativeTrackCalibrated && _nativePlanPitStint >= 0 &&
                                _nativePlanView.TryGetStintTiming(_nativePlanPitStint, out plannedStart,
                                    out plannedEnd, out plannedPitSeconds) && _nativePlanPitTimingReliable)
                            {
                                _nativePlanLiveShiftSeconds = Math.Max(-86400.0,
                                    Math.Min(86400.0, nativeRaceProgress - (plannedEnd + plannedPitSeconds)));
                            }

                            // Clears every entry field. With the observation inactive, the
                            // reliability checks above stop and the next entry starts from
                            // defaults.
                            _nativePlanPitObservationActive = false;
                            _nativePlanPitStint = -1;
                            _nativePlanPitEntryElapsedSeconds = double.NaN;
                            _nativePlanPitPlannedSeconds = double.NaN;
                            _nativePlanPitEntryFuelLitres = double.NaN;
                            _nativePlanPitEntryDriver = null;
                            _nativePlanPitTyres = "unknown";
                            _nativePlanPitTimingReliable = false;
                            _nativePlanPitLastSampleUtc = DateTime.MinValue;
                            _nativePlanPitDamageRepairSeconds = double.NaN;

                            timelineChanged = true;
                        }

                        // Stored only on initialised, observed passes. Passes without an
                        // observation keep the last known pit state for the next edge test.
                        _nativePlanWasInPit = nativeInPitLane;
                    }

                    // The reload passes the same timing-reliable condition as the earlier load:
                    // observed and armed.
                    if (timelineChanged && nativeTrackCalibrated)
                        _nativePlanView.Load(packet, _nativePlanEvent, _nativePlanTeam, _nativePlanPage,
                            remainingPlanTime, _nativePlanLiveShiftSeconds, _nativePlanCompletedStints,
                            nativeObserved && _nativePlanPitTrackingArmed, nativeInPitLane,
                            _nativePlanPitStint, _nativePlanPitEntryElapsedSeconds,
                            _nativePlanLastPitDeltaSeconds, _nativePlanConfirmedCompletedStints);
                }
            }

            // Stored for the next pass's reset test, finish latch, reliability check and
            // elapsed-time calculation. It is NaN when no clock was known.
            _nativePlanPreviousRaceTimeLeft = nativeRaceLeft.HasValue ? nativeRaceLeft.Value : double.NaN;
            // Receives the final gated values, so freshness and race flags reflect every reset
            // made above.
            ApplyNativePlanAutomaticDataLocked(nativeSessionKind, nativeRaceProgressKnown,
                nativeRaceDetected, nativeRaceLeft, nativeInPitLane, nativePitRaw,
                nativeDataFresh, nativeDataAge);
            // The packet is remembered only at the end, after the view has been loaded from it.
            _nativePlanPacket = packet;
        }
        /// <summary>
        /// Acts only when this computer is the confirmed driver and the snapshot has a car list. It
        /// keeps at most 64 non-null cars, clamps negative positions and laps to 0, and turns
        /// missing times into NaN. It also records the player's driver name and time, which the
        /// refresh uses for handoffs and pit entries.
        /// </summary>
        public void UpdateTeamLeaderboard(ModuleTeamLeaderboardSnapshot snapshot)
        {
            lock (_sync)
            {
                bool trustedLocalTiming = LocalComputerIsConfirmedDriverLocked();
                if (trustedLocalTiming && snapshot != null && snapshot.Cars != null)
                {
                    List<NativePlanTrafficCar> cars = new List<NativePlanTrafficCar>();
                    foreach (ModuleTeamLeaderboardCar source in snapshot.Cars)
                    {
                        // Once 64 cars are kept, the loop still runs but drops every later car.
                        if (source == null || cars.Count >= 64) continue;
                        cars.Add(new NativePlanTrafficCar
                        {
                            IsPlayer = source.IsPlayer,
                            InPitLane = source.InPitLane,
                            Position = Math.Max(0, source.Position),
                            ClassPosition = Math.Max(0, source.ClassPosition),
                            Driver = string.IsNullOrWhiteSpace(source.Driver) ? string.Empty : source.Driver.Trim(),
                            Team = source.Team ?? string.Empty,
                            ClassName = source.ClassName ?? string.Empty,
                            CurrentLap = source.CurrentLap.HasValue ? Math.Max(0, source.CurrentLap.Value) : 0,
                            GapToLeaderSeconds = source.GapToLeaderSeconds.HasValue ? source.GapToLeaderSeconds.Value : double.NaN,
                            LastLapSeconds = source.LastLapSeconds.HasValue ? source.LastLapSeconds.Value : double.NaN,
                            BestLapSeconds = source.BestLapSeconds.HasValue ? source.BestLapSeconds.Value : double.NaN
                        });
                    }
                    DateTime receivedUtc = DateTime.UtcNow;
                    // A missing timestamp becomes the receive time. A timestamp more than 2 s in
                    // the future is replaced by the receive time, while one 1.5 s ahead is kept.
                    DateTime sourceUtc = snapshot.TimestampUtc == DateTime.MinValue
                        ? receivedUtc
                        : snapshot.TimestampUtc;
                    if (sourceUtc > receivedUtc.AddSeconds(2.0)) sourceUtc = receivedUtc;
                    _nativePlanTraffic = new NativePlanTrafficSnapshot
                    {
                        Cars = cars.ToArray()
                    };
                    _nativePlanTrafficUtc = sourceUtc;
                }
                if (trustedLocalTiming && snapshot != null && snapshot.Cars != null)
                {
                    foreach (ModuleTeamLeaderboardCar car in snapshot.Cars)
                    {
                        // Only the first player car with a non-blank driver is used. Its time is
                        // the snapshot timestamp, or the current time when that is missing.
                        if (car != null && car.IsPlayer && !string.IsNullOrWhiteSpace(car.Driver))
                        {
                            TouchNativePlanTelemetryLocked(snapshot.TimestampUtc);
                            _nativePlanActualDriver = car.Driver.Trim();
                            _nativePlanActualDriverUtc = snapshot.TimestampUtc == DateTime.MinValue
                                ? DateTime.UtcNow
                                : snapshot.TimestampUtc;
                            break;
                        }
                    }
                }
                // An empty car list leaves the previously normalised cars in place.
                if (trustedLocalTiming && snapshot != null && snapshot.Cars != null && snapshot.Cars.Count > 0)
                    _latestTeamCars = NormalizeCarsSnapshot(snapshot);
            }
        }
        /// <summary>
        /// Updates map geometry and the track key, then records a brake zone when a hard brake
        /// application starts. Braking uses hysteresis: input at or below 0.05 re-arms detection,
        /// and input of at least 0.18 while armed records one zone and disarms. Pit lane, safety
        /// car and speeds under 100 km/h are ignored.
        /// </summary>
        public void UpdateTrackMap(ModuleTrackMapSnapshot snapshot)
        {
            lock (_sync)
            {
                if (snapshot == null || !LocalComputerIsConfirmedDriverLocked()) return;

                string geometry = BuildOnlineTrackMapGeometry(snapshot.TrackPoints);
                // Empty geometry keeps the previous map, and a blank track key keeps the previous
                // key.
                if (!string.IsNullOrEmpty(geometry)) _onlineTrackMapGeometry = geometry;
                if (!string.IsNullOrWhiteSpace(snapshot.TrackKey))
                    _nativePlanTrackKey = snapshot.TrackKey.Trim();
                if (string.IsNullOrWhiteSpace(_nativePlanTrackKey)) return;
                // A new track key re-arms detection, so the first hard brake on a new track can be
                // recorded.
                if (!string.Equals(_nativePlanBrakeZoneTrack, _nativePlanTrackKey, StringComparison.OrdinalIgnoreCase))
                {
                    _nativePlanBrakeZoneTrack = _nativePlanTrackKey;
                    _nativePlanBrakeZoneArmed = true;
                }

                ModuleTrackMapCar playerCar = null;
                if (snapshot.Cars != null)
                    foreach (ModuleTrackMapCar candidate in snapshot.Cars)
                        if (candidate != null && candidate.IsPlayer && candidate.HasTrackPosition) { playerCar = candidate; break; }
                // Without a player car that has a track position, nothing is recorded, and the
                // telemetry time is not touched either.
                if (playerCar == null) return;
                TouchNativePlanTelemetryLocked(snapshot.TimestampUtc);

                IModuleBrakeTelemetryReader brakeReader = _context as IModuleBrakeTelemetryReader;
                ModuleBrakeTelemetrySnapshot brake;
                if (brakeReader == null || !brakeReader.TryReadBrakeTelemetry(out brake) ||
                    brake == null || brake.InPitLane || brake.SafetyCarActive) return;
                double inputBrake = brake.BrakeInput;
                // Inputs above 1.5 are treated as percentages, so 45 becomes 0.45.
                if (inputBrake > 1.5) inputBrake /= 100.0;
                if (double.IsNaN(inputBrake) || double.IsInfinity(inputBrake)) return;
                if (inputBrake <= 0.05)
                {
                    _nativePlanBrakeZoneArmed = true;
                    return;
                }
                if (!_nativePlanBrakeZoneArmed || inputBrake < 0.18) return;

                IModuleTelemetryReader telemetry = _context as IModuleTelemetryReader;
                double speedKmh;
                if (telemetry == null || !telemetry.TryReadSpeedKmh(out speedKmh) ||
                    double.IsNaN(speedKmh) || double.IsInfinity(speedKmh) || speedKmh < 100.0)
                    return;

                // Uses the vehicle key kept by the refresh and falls back to a direct read.
                // Without a vehicle or a store, the method returns with the armed state unchanged.
                string vehicle = _nativePlanVehicleKey;
                IModuleVehicleIdentityReader vehicles = _context as IModuleVehicleIdentityReader;
                if (string.IsNullOrWhiteSpace(vehicle) && vehicles != null)
                    vehicles.TryReadVehicleKey(out vehicle);
                if (string.IsNullOrWhiteSpace(vehicle) || _pitStopMemoryStore == null) return;

                // Finds the sector of the map point nearest the player, measured around the lap
                // circle.
                int nearestSector = 0;
                double nearestDistance = double.MaxValue;
                if (snapshot.TrackPoints != null)
                {
                    foreach (ModuleTrackMapPoint point in snapshot.TrackPoints)
                    {
                        if (point == null) continue;
                        double distance = Math.Abs(point.TrackPositionPercent - playerCar.TrackPositionPercent);
                        // The wrap-around makes positions 0.98 and 0.02 lie 0.04 apart rather than
                        // 0.96.
                        distance = Math.Min(distance, 1.0 - distance);
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestSector = point.Sector;
                        }
                    }
                }

                // Disarmed before the write, so a failed write is logged and not retried until the
                // brake is released again.
                _nativePlanBrakeZoneArmed = false;
                try
                {
                    _pitStopMemoryStore.RecordBrakeZone(_nativePlanTrackKey, vehicle,
                        playerCar.TrackPositionPercent, nearestSector, speedKmh,
                        DateTime.UtcNow.Ticks);
                }
                catch (Exception ex)
                {
                    if (_context != null && _context.Logger != null)
                        _context.Logger.Warning("Remzone kon niet worden opgeslagen: " + ex.Message);
                }
            }
        }
        // Planner/browser pairing is opt-in through an environment variable.
        private static bool PlannerBrowserEnabled
        {
            // Only the exact value "1" enables it. Other values such as "true", or no variable at
            // all, leave it disabled.
            get { return Environment.GetEnvironmentVariable("DALROLIA_PLANNER_HUB_PAIRING") == "1"; }
        }
        public ModuleManifest Manifest
        {
            get
            {
                // A new manifest object is built on every read.
                return new ModuleManifest
                {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.teampitwall-preview",
                    DisplayName = "DalroLia Team Pitwall/Planner",
                    Version = "0.62.27",
                    MinimumHubVersion = "0.7.41",
                    EntryAssembly = "RC2.TeamPitwall.Preview.dll",
                    ReleaseChannel = "stable",
                    PackageType = "module"
                };
            }
        }

        /// <summary>
        /// The module starts disabled until it is switched on.
        /// </summary>
        public bool DefaultEnabled { get { return false; } }
    }
}
