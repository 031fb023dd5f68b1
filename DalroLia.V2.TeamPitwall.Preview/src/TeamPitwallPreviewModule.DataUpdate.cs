/*
 * Runs the module's live-data side: a one-shot round trip through the local test server, a toggle
 * for a local live-telemetry session, startup of the online team feed, and the per-frame
 * DataUpdate that sends local telemetry out and applies returned packets. All of these share the
 * current pitwall state in _state, the automatic-mode tracker and the native-plan fields,
 * replacing or resetting _state as the feed source changes. DataUpdate holds _sync while it calls
 * the Locked helpers. In each frame it first refreshes content context and the plan, then offers
 * telemetry and cars to the online feed, then applies the data packet and the cars packet that
 * come back.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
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
/// Tests the whole chain once: it reads whatever telemetry is available, has the probe send it
/// through the local server, and then applies the returned data and cars messages to a fresh server
/// state through the feed bridge.
/// </summary>
private ModuleActionResult RunLocalServerFeedTestLocked()
{
    string memberToken;
    string participantToken;
    // Temporary tokens from the server host are required, so a missing token fails the action
    // before any telemetry is read.
    if (!_serverHost.TryGetTemporaryAccess(out memberToken, out participantToken))
    {
        return ModuleActionResult.Failed("Tijdelijke lokale testtoegang ontbreekt. Stop en start de testserver opnieuw.");
    }

    double speed = 0;
    double fuel = 0;
    double fuelPerLap = 0;
    int currentLap = 0;
    string sessionType = null;
    double sessionTimeLeft = 0;
    double lastLap = 0;
    double bestLap = 0;

    // The context may implement any subset of these reader interfaces; a missing one gives null,
    // its has-flags stay false and the short-circuit skips the read, leaving the value at 0 or
    // null.
    var telemetry = _context as IModuleTelemetryReader;
    var sessionTelemetry = _context as IModuleSessionTelemetryReader;
    var lapTimeTelemetry = _context as IModuleLapTimeTelemetryReader;
    bool hasSpeed = telemetry != null && telemetry.TryReadSpeedKmh(out speed);
    bool hasFuel = telemetry != null && telemetry.TryReadFuelLitres(out fuel);
    bool hasFuelPerLap = telemetry != null && telemetry.TryReadFuelPerLap(out fuelPerLap);
    bool hasCurrentLap = telemetry != null && telemetry.TryReadCurrentLap(out currentLap);
    bool hasSessionType = sessionTelemetry != null && sessionTelemetry.TryReadSessionType(out sessionType);
    bool hasSessionTimeLeft = sessionTelemetry != null && sessionTelemetry.TryReadSessionTimeLeftSeconds(out sessionTimeLeft);
    bool hasLastLap = lapTimeTelemetry != null && lapTimeTelemetry.TryReadLastLapSeconds(out lastLap);
    bool hasBestLap = lapTimeTelemetry != null && lapTimeTelemetry.TryReadBestLapSeconds(out bestLap);

    ITeamPitwallLocalFeedProbe probe = new TeamPitwallLocalFeedProbe();
    TeamPitwallLocalFeedResult result;
    string error;
    // Values that were not read go to the probe as null rather than 0, so a missing reading is not
    // mistaken for a real zero speed or fuel level.
    if (!probe.Run(
        _serverHost.Endpoint,
        _selectedTeamId,
        memberToken,
        participantToken,
        hasSpeed ? (double?)speed : null,
        hasFuel ? (double?)fuel : null,
        hasFuelPerLap ? (double?)fuelPerLap : null,
        hasCurrentLap ? (int?)currentLap : null,
        hasSessionType ? sessionType : null,
        hasSessionTimeLeft ? (double?)sessionTimeLeft : null,
        hasLastLap ? (double?)lastLap : null,
        hasBestLap ? (double?)bestLap : null,
        out result,
        out error))
    {
        // After a failed probe the existing state is reset in place rather than replaced.
        _state.Reset();
        return ModuleActionResult.Failed(error);
    }

    // A fresh server state is built before applying, and both messages get the same appliedUtc so
    // data and cars share one receive time.
    _state = NewServerState(_selectedTeamId);
    var bridge = new TeamPitwallServerFeedBridge(
        _state,
        new TeamPitwallIdentity("DalroLia-Live", _selectedTeamId, PreviewToken));
    DateTime appliedUtc = DateTime.UtcNow;
    // The cars message is only applied if the data message was accepted; the bridge error is not
    // returned, and a fixed text replaces it.
    if (!bridge.TryApply(result.DataMessage, appliedUtc, out error) ||
        !bridge.TryApply(result.CarsMessage, appliedUtc, out error))
    {
        _state.Reset();
        return ModuleActionResult.Failed("Teruggekomen lokale serverfeed werd veilig geweigerd.");
    }

    // The remote feed is reported to automatic mode only after both messages were accepted.
    _automaticMode.ObserveRemoteTeamFeed(true);
    _context.Logger.Information("Lokale Team Pitwall-serverfeed volledig gecontroleerd.");
    // The full report needs all eight readings; InvariantCulture keeps a dot separator, so 123.456
    // km/h prints as "123.5" and 2.347 L per lap as "2.35" on any locale.
    if (hasSpeed && hasFuel && hasFuelPerLap && hasCurrentLap &&
        hasSessionType && hasSessionTimeLeft && hasLastLap && hasBestLap)
    {
        return ModuleActionResult.Succeeded(
            "Lokale serverfeed werkt met SimHub-snelheid: " + speed.ToString("0.0", CultureInfo.InvariantCulture) +
            " km/u en brandstof: " + fuel.ToString("0.0", CultureInfo.InvariantCulture) +
            " L en verbruik: " + fuelPerLap.ToString("0.00", CultureInfo.InvariantCulture) +
            " L/ronde en ronde: " + currentLap.ToString(CultureInfo.InvariantCulture) +
            "; sessie: " + sessionType +
            "; resterend: " + sessionTimeLeft.ToString("0.0", CultureInfo.InvariantCulture) +
            " s; laatste: " + lastLap.ToString("0.000", CultureInfo.InvariantCulture) +
            " s; beste: " + bestLap.ToString("0.000", CultureInfo.InvariantCulture) + " s.");
    }

    // With only some readings available, the report falls back to speed, or to a generic message
    // when speed is missing too.
    if (hasSpeed)
    {
        return ModuleActionResult.Succeeded(
            "Lokale serverfeed werkt met SimHub-snelheid: " +
            speed.ToString("0.0", CultureInfo.InvariantCulture) + " km/u.");
    }

    return ModuleActionResult.Succeeded("Lokale serverfeed werkt van rijder tot pitwall.");
}
        /// <summary>
        /// Stops a running live session, or starts one against the running local server; the
        /// session object is created once and reused for later toggles.
        /// </summary>
        private ModuleActionResult ToggleLiveSpeedLocked()
        {
            if (_liveSpeedSession == null)
                _liveSpeedSession = new TeamPitwallLiveSpeedSession();
            if (_liveSpeedSession.Running)
            {
                _liveSpeedSession.Stop();
                // Stopping puts a plain NewState in place of the server-fed state and clears
                // automatic mode, so no live data stays visible.
                _state = NewState(_selectedTeamId);
                _automaticMode.Reset();
                return ModuleActionResult.Succeeded("Live telemetrie is volledig gestopt.");
            }

            // The null check comes first so Running is never read on a missing host.
            if (_serverHost == null || !_serverHost.Running)
            {
                return ModuleActionResult.Failed("Start eerst de lokale testserver.");
            }

            // The basic telemetry reader is mandatory; the session and lap-time readers are
            // optional, and their delegates below return null when the reader is absent.
            var telemetry = _context as IModuleTelemetryReader;
            if (telemetry == null)
            {
                return ModuleActionResult.Failed("SimHub-telemetrie is niet beschikbaar.");
            }

            var sessionTelemetry = _context as IModuleSessionTelemetryReader;
            var lapTimeTelemetry = _context as IModuleLapTimeTelemetryReader;
            string memberToken;
            string participantToken;
            if (!_serverHost.TryGetTemporaryAccess(out memberToken, out participantToken))
            {
                return ModuleActionResult.Failed("Tijdelijke lokale testtoegang ontbreekt. Stop en start de testserver opnieuw.");
            }
            // The new state is kept local and only assigned to _state after Start succeeds, so a
            // failed start leaves the current state untouched.
            var sessionState = NewServerState(_selectedTeamId);
            var bridge = new TeamPitwallServerFeedBridge(
                sessionState,
                new TeamPitwallIdentity("DalroLia-Live", _selectedTeamId, PreviewToken));
            string error;
            // Each delegate reads its value again on every call instead of capturing a value now;
            // the last delegate passes every server message to the bridge with the current time.
            if (!_liveSpeedSession.Start(
                _serverHost.Endpoint,
                _selectedTeamId,
                memberToken,
                participantToken,
                delegate
                {
                    double value;
                    return telemetry.TryReadSpeedKmh(out value) ? (double?)value : null;
                },
                delegate
                {
                    double value;
                    return telemetry.TryReadFuelLitres(out value) ? (double?)value : null;
                },
                delegate
                {
                    double value;
                    return telemetry.TryReadFuelPerLap(out value) ? (double?)value : null;
                },
                delegate
                {
                    int value;
                    return telemetry.TryReadCurrentLap(out value) ? (int?)value : null;
                },
                delegate
                {
                    string value;
                    return sessionTelemetry != null && sessionTelemetry.TryReadSessionType(out value) ? value : null;
                },
                delegate
                {
                    double value;
                    return sessionTelemetry != null && sessionTelemetry.TryReadSessionTimeLeftSeconds(out value) ? (double?)value : null;
                },
                delegate
                {
                    double value;
                    return lapTimeTelemetry != null && lapTimeTelemetry.TryReadLastLapSeconds(out value) ? (double?)value : null;
                },
                delegate
                {
                    double value;
                    return lapTimeTelemetry != null && lapTimeTelemetry.TryReadBestLapSeconds(out value) ? (double?)value : null;
                },
                delegate(TeamPitwallServerMessage message)
                {
                    // The bridge's error text is not used here, so a rejected message produces no
                    // log entry.
                    string applyError;
                    bridge.TryApply(message, DateTime.UtcNow, out applyError);
                },
                out error))
            {
                sessionState.Reset();
                return ModuleActionResult.Failed(error);
            }

            // The successful start swaps in the session's state and marks the remote feed as
            // observed.
            _state = sessionState;
            _automaticMode.ObserveRemoteTeamFeed(true);
            _context.Logger.Information("Live SimHub-telemetrie lokaal gestart op maximaal 5 Hz.");

            return ModuleActionResult.Succeeded("Live telemetrie is lokaal gestart op maximaal 5 Hz.");
        }
        /// <summary>
        /// When the online feed is already running, this only reports success; otherwise a false
        /// result from StartOnlineTeamFeedLocked means a precondition such as profile name or saved
        /// team code was missing.
        /// </summary>
        private ModuleActionResult ToggleLivePitwallLocked()
        {
            if (_onlineTeamFeed.Running)
                return ModuleActionResult.Succeeded("DalroLia Team Pitwall/Planner is al met jullie team verbonden.");

            if (!StartOnlineTeamFeedLocked())
                return ModuleActionResult.Failed("Sla eerst team, eigen coureursnaam en dezelfde teamcode op.");
            return ModuleActionResult.Succeeded("DalroLia Team Pitwall/Planner verbindt met jullie team.");
        }
        public void DataUpdate()
        {
            lock (_sync)
            {
                // Cleared before the early return, so the field is null whenever the module is
                // stopped or has no state.
                _frameProperties = null;
                if (!_running || _state == null)
                    return;

                // Content context is applied before packets, so track and vehicle keys from a
                // freshly applied remote packet override the content identifiers within the same
                // frame.
                ApplyCentralContentContextLocked();
                RefreshNativePlanLocked();

                // StartOnlineTeamFeedLocked stamps the attempt time before checking anything, so a
                // failing start is retried at most once every 5 seconds.
                if (!_onlineTeamFeed.Running && (DateTime.UtcNow - _onlineTeamFeedLastStartAttempt).TotalSeconds >= 5)
                    StartOnlineTeamFeedLocked();

                ModuleTeamLiveSnapshot onlineTelemetry = ReadOnlineTelemetryLocked();
                ModuleTeamLeaderboardSnapshot onlineCars = _latestTeamCars;
                // Cars are only sent together with telemetry; without telemetry both go to Offer
                // as null.
                if (onlineTelemetry == null)
                    onlineCars = null;
                // An infinite age makes every age window below fail when there is no cars
                // snapshot.
                double carsAge = onlineCars == null
                    ? double.PositiveInfinity
                    : (DateTime.UtcNow - NormalizeUtc(onlineCars.TimestampUtc)).TotalSeconds;
                // Recent cars are reused and restamped to now: without live telemetry while they
                // are at most MaximumMenuHoldSeconds old, and with live telemetry when they are 3
                // to 12 seconds old. For example, live data with cars 5 s old keeps the list,
                // while cars 2 s old pass through unchanged.
                if (onlineTelemetry != null && onlineCars != null &&
                    onlineCars.Cars != null && onlineCars.Cars.Count > 0 &&
                    ((!onlineTelemetry.LiveTelemetry && carsAge <= MaximumMenuHoldSeconds) ||
                     (onlineTelemetry.LiveTelemetry && carsAge > 3 && carsAge <= 12)))
                {
                    onlineCars = NormalizeCarsSnapshot(onlineCars);
                    onlineCars.TimestampUtc = DateTime.UtcNow;
                }
                else if (onlineTelemetry != null &&
                         (onlineCars == null || onlineCars.Cars == null ||
                          onlineCars.Cars.Count == 0 ||
                          (DateTime.UtcNow - onlineCars.TimestampUtc).TotalSeconds > 3.0))
                {
                    // Missing, empty or stale cars (more than 3 s old, e.g. 20 s with live
                    // telemetry) are replaced by a snapshot built from the player's own telemetry.
                    onlineCars = PlayerCarsSnapshot(onlineTelemetry);
                }

                _onlineTeamFeed.Offer(onlineTelemetry, onlineCars);
                bool remoteObserved = ApplyOnlinePacketLocked(_onlineTeamFeed.TakeDataPacket());
                // The packet is applied before the || so the cars packet is always applied, even
                // when the data packet already counted as observed.
                remoteObserved = ApplyOnlinePacketLocked(_onlineTeamFeed.TakeCarsPacket()) || remoteObserved;
                if (remoteObserved)
                    _automaticMode.ObserveRemoteTeamFeed(true);

                // After the native plan's race has finished, fresh telemetry that looks like a new
                // session resets the live plan; otherwise the pitwall state is reset on every
                // frame.
                if (_nativePlanRaceFinished)
                {
                    TeamPitwallStateSnapshot snapshot = _state.GetSnapshot(DateTime.UtcNow);
                    TeamTelemetryFrame telemetry =
                        snapshot != null && snapshot.DataFresh ? snapshot.Telemetry : null;
                    if (telemetry != null &&
                        NewSessionAfterFinish(
                            telemetry.SessionType,
                            telemetry.SessionTimeLeftSeconds,
                            telemetry.CurrentLap))
                    {
                        ResetNativePlanLiveLocked();
                    }
                    else
                    {
                        _state.Reset();
                    }
                }
            }
        }
        /// <summary>
        /// Takes track and vehicle identifiers from the content telemetry, trimmed, and clears
        /// traffic, brake-zone and proposal tracking when the connection epoch changes. A negative
        /// stored epoch skips that clear, so the first snapshot only records its epoch.
        /// </summary>
        private void ApplyCentralContentContextLocked()
        {
            ModuleContentTelemetrySnapshot snapshot;
            if (_contentTelemetry == null || !_contentTelemetry.TryReadContentTelemetry(out snapshot) || snapshot == null)
                return;
            if (!string.IsNullOrWhiteSpace(snapshot.TrackIdentifier))
                _nativePlanTrackKey = snapshot.TrackIdentifier.Trim();
            if (!string.IsNullOrWhiteSpace(snapshot.VehicleIdentifier))
                _nativePlanVehicleKey = snapshot.VehicleIdentifier.Trim();
            if (_contentConnectionEpoch >= 0 && snapshot.ConnectionEpoch != _contentConnectionEpoch)
            {
                _nativePlanTraffic = null;
                _nativePlanTrafficUtc = DateTime.MinValue;
                _nativePlanBrakeZoneArmed = true;
                _nativePlanProposalObservedUtc = DateTime.MinValue;
            }
            _contentConnectionEpoch = snapshot.ConnectionEpoch;
        }
        /// <summary>
        /// Any non-empty session type without "race" counts as a new session. Otherwise it needs
        /// more than 30 s left and a lap of 0 to 2: "Practice" gives true, "Race"/1800/"1" gives
        /// true, "Race"/1800/"15" gives false, "Race"/20/"0" gives false, and an unparsable lap
        /// gives false.
        /// </summary>
        public static bool NewSessionAfterFinish(
            string sessionType,
            double sessionTimeLeftSeconds,
            string currentLap)
        {
            string type = (sessionType ?? string.Empty).Trim();
            if (type.Length > 0 &&
                type.IndexOf("race", StringComparison.OrdinalIgnoreCase) < 0)
                return true;
            int lap;
            return sessionTimeLeftSeconds > 30d &&
                   int.TryParse(currentLap, NumberStyles.Integer, CultureInfo.InvariantCulture, out lap) &&
                   lap >= 0 && lap <= 2;
        }
        /// <summary>
        /// Needs a running module, a named member profile and a team code in the vault. The token
        /// derived from the code starts the feed with a time twelve hours ahead, and the state is
        /// then replaced by an online state with automatic mode cleared.
        /// </summary>
        private bool StartOnlineTeamFeedLocked()
        {
            _onlineTeamFeedLastStartAttempt = DateTime.UtcNow;
            if (!_running || _memberProfile == null || string.IsNullOrWhiteSpace(_memberProfile.Name) || _credentialVault == null)
                return false;
            string teamCode;
            if (!_credentialVault.TryLoad(out teamCode))
                return false;
            try
            {
                string token = TeamMemberProfile.TeamToken(teamCode);
                _onlineTeamFeed.Start("DalroLia-Live", _selectedTeamId, token, DateTime.UtcNow.AddHours(12));
                // The token is stored only after Start returns, and ApplyOnlinePacketLocked
                // refuses packets while it is empty.
                _onlineTeamToken = token;
                _state = NewOnlineState(_selectedTeamId, token);
                _automaticMode.Reset();
                return true;
            }
            catch (Exception error)
            {
                // On an exception _state is left as it was, and the token is cleared so no packets
                // are applied.
                _onlineTeamToken = string.Empty;
                if (_context != null && _context.Logger != null)
                    _context.Logger.Warning("Live teamfeed kon niet starten: " + error.Message);
                return false;
            }
        }

        private void StopOnlineTeamFeedLocked()
        {
            _onlineTeamFeed.Stop();
            _onlineTeamToken = string.Empty;
            // MinValue lets the next DataUpdate retry at once instead of waiting out the 5-second
            // throttle; the warning deduplication is cleared as well.
            _onlineTeamFeedLastStartAttempt = DateTime.MinValue;
            _lastLiveOnlineTelemetry = null;
            _lastLiveOnlineTelemetryUtc = DateTime.MinValue;
            _lastOnlinePacketWarning = string.Empty;
            _lastOnlinePacketWarningUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Applies one packet to _state and, on success, copies fresh remote telemetry and cars
        /// into the native-plan fields; it returns whether the state accepted the packet, whether
        /// or not it was fresh.
        /// </summary>
        private bool ApplyOnlinePacketLocked(string packet)
        {
            string error;
            if (string.IsNullOrWhiteSpace(packet) || _state == null || string.IsNullOrEmpty(_onlineTeamToken))
                return false;

            bool applied = _state.TryApplyPacket(packet, DateTime.UtcNow, out error);
            // Errors containing "Verouderd" are never logged; the same error repeats only after 30
            // s, so one error at 0, 10 and 35 s logs at 0 and 35, while a different error logs at
            // once.
            if (!applied && !string.IsNullOrWhiteSpace(error) &&
                _context != null && _context.Logger != null &&
                error.IndexOf("Verouderd", StringComparison.OrdinalIgnoreCase) < 0 &&
                (!string.Equals(error, _lastOnlinePacketWarning, StringComparison.Ordinal) ||
                 (DateTime.UtcNow - _lastOnlinePacketWarningUtc).TotalSeconds >= 30))
            {
                _lastOnlinePacketWarning = error;
                _lastOnlinePacketWarningUtc = DateTime.UtcNow;
                _context.Logger.Warning("Live teamdata werd geweigerd: " + error);
            }
            if (applied)
            {
                TeamPitwallStateSnapshot snapshot = _state.GetSnapshot(DateTime.UtcNow);
                if (snapshot != null && snapshot.DataFresh && snapshot.Telemetry != null)
                {
                    TeamTelemetryFrame remote = snapshot.Telemetry;
                    EnsureRemoteTrackMapImagesLocked(remote.TrackMapPoints);
                    // Driver, track and vehicle are only overwritten by non-blank values, and the
                    // driver time comes from the snapshot's receive time, not from now.
                    TouchNativePlanTelemetryLocked(snapshot.DataReceivedUtc);
                    if (!string.IsNullOrWhiteSpace(remote.DriverName))
                    {
                        _nativePlanActualDriver = remote.DriverName.Trim();
                        _nativePlanActualDriverUtc = snapshot.DataReceivedUtc;
                    }
                    if (!string.IsNullOrWhiteSpace(remote.TrackName))
                        _nativePlanTrackKey = remote.TrackName.Trim();
                    if (!string.IsNullOrWhiteSpace(remote.CarName))
                        _nativePlanVehicleKey = NativePlanIdentity.Vehicle(remote.CarName);
                }
                if (snapshot != null && snapshot.CarsFresh && snapshot.Cars != null)
                {
                    var traffic = new List<NativePlanTrafficCar>();
                    foreach (TeamCarFrame car in snapshot.Cars)
                    {
                        // Null cars are skipped without counting, and at most 64 cars are kept;
                        // negative positions are clamped, so -1 becomes 0.
                        if (car == null || traffic.Count >= 64) continue;
                        traffic.Add(new NativePlanTrafficCar
                        {
                            IsPlayer = car.IsPlayer,
                            InPitLane = car.InPit,
                            Position = Math.Max(0, car.Position),
                            ClassPosition = Math.Max(0, car.PositionInClass),
                            Driver = car.Name ?? string.Empty,
                            GapToLeaderSeconds = car.GapToLeader,
                            LastLapSeconds = car.LastLapSeconds,
                            BestLapSeconds = car.BestLapSeconds
                        });
                    }
                    // The traffic snapshot is replaced as a whole and stamped with the cars
                    // receive time.
                    _nativePlanTraffic = new NativePlanTrafficSnapshot { Cars = traffic.ToArray() };
                    _nativePlanTrafficUtc = snapshot.CarsReceivedUtc;
                }
            }
            return applied;
        }
    }
}
