/*
 * Sends this module's telemetry through a local test server or a live online team feed and feeds
 * the replies back into the team state. RunLocalServerFeedTestLocked does one round trip.
 * ToggleLiveSpeedLocked starts or stops a polling session, and ToggleLivePitwallLocked starts the
 * online feed. DataUpdate takes _sync once per tick and calls the Locked helpers under it. It
 * retries the online feed, offers telemetry and cars to it, and applies the returned packets
 * through ApplyOnlinePacketLocked, which also copies driver, track, vehicle and traffic data into
 * the native plan fields. Each path replaces or resets the shared _state field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Protocol;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule :
        IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource,
        IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule,
        IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule,
        IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// Does one round trip through the local test server. It reads whatever telemetry the
        /// context exposes, passes it to a probe that returns generated data and cars messages, and
        /// applies both to a fresh server state through a bridge. Any failure resets _state and
        /// returns a failed result. On success the message lists every value only when all eight
        /// reads succeeded; otherwise it shows speed alone, or a generic text.
        /// </summary>
        private ModuleActionResult RunLocalServerFeedTestLocked()
        {
            string identity;
            string accessToken;
            // The temporary identity and token come from the running server host; without them
            // nothing else is attempted.
            if (!_serverHost.TryGetTemporaryAccess(out identity, out accessToken))
            {
                return ModuleActionResult.Failed("Tijdelijke lokale testtoegang ontbreekt. Stop en start de testserver opnieuw.");
            }
            TeamPitwallLocalFeedResult generated;
            string error;
            double speed = 0.0;
            double fuel = 0.0;
            double fpl = 0.0;
            int currentLap = 0;
            string sessionType = null;
            double sessionTimeLeft = 0.0;
            double lastLap = 0.0;
            double bestLap = 0.0;
            // The context may implement none, some or all of these reader interfaces; a missing
            // reader only marks its values as absent.
            IModuleTelemetryReader reader = _context as IModuleTelemetryReader;
            IModuleSessionTelemetryReader sessionReader = _context as IModuleSessionTelemetryReader;
            IModuleLapTimeTelemetryReader lapReader = _context as IModuleLapTimeTelemetryReader;
            // Because && short-circuits, a null reader skips the Try call, so the out variable
            // keeps its 0 or null initializer and the flag stays false.
            bool hasSpeedValue = reader != null && reader.TryReadSpeedKmh(out speed);
            bool hasFuelValue = reader != null && reader.TryReadFuelLitres(out fuel);
            bool hasConsumptionValue = reader != null && reader.TryReadFuelPerLap(out fpl);
            bool hasLapValue = reader != null && reader.TryReadCurrentLap(out currentLap);
            bool hasSessionTypeValue = sessionReader != null && sessionReader.TryReadSessionType(out sessionType);
            bool hasSessionTimeValue = sessionReader != null && sessionReader.TryReadSessionTimeLeftSeconds(out sessionTimeLeft);
            bool hasLastLapValue = lapReader != null && lapReader.TryReadLastLapSeconds(out lastLap);
            bool hasBestLapValue = lapReader != null && lapReader.TryReadBestLapSeconds(out bestLap);
            ITeamPitwallLocalFeedProbe probe = new TeamPitwallLocalFeedProbe();
            // Failed reads are passed as null instead of their zero placeholders, so the probe can
            // tell a missing value from a real zero.
            if (!probe.Run(_serverHost.Endpoint,
                _selectedTeamId,
                identity,
                accessToken,
                hasSpeedValue ? (double?)speed : null,
                hasFuelValue ? (double?)fuel : null,
                hasConsumptionValue ? (double?)fpl : null,
                hasLapValue ? (int?)currentLap : null,
                hasSessionTypeValue ? sessionType : null,
                hasSessionTimeValue ? (double?)sessionTimeLeft : null,
                hasLastLapValue ? (double?)lastLap : null,
                hasBestLapValue ? (double?)bestLap : null,
                out generated,
                out error))
            {
                // At this point _state is still the state from before the test, and that is what
                // gets reset.
                _state.Reset();
                return ModuleActionResult.Failed(error);
            }
            // The state is replaced only after the probe succeeded; the bridge writes into this
            // new state under a fixed identity carrying PreviewToken.
            _state = NewServerState(_selectedTeamId);
            var bridge = new TeamPitwallServerFeedBridge(_state,
                new TeamPitwallIdentity("DalroLia-Live", _selectedTeamId, PreviewToken));
            DateTime now = DateTime.UtcNow;
            // Both messages share one timestamp. The || stops at the first failure, so the cars
            // message is skipped when the data message is refused, and the returned text replaces
            // the bridge error.
            if (!bridge.TryApply(generated.DataMessage, now, out error) ||
                !bridge.TryApply(generated.CarsMessage, now, out error))
            {
                _state.Reset();
                return ModuleActionResult.Failed("Teruggekomen lokale serverfeed werd veilig geweigerd.");
            }
            // The automatic mode sees the remote feed as present only after both messages were
            // accepted.
            _automaticMode.ObserveRemoteTeamFeed(true);
            _context.Logger.Information("Lokale Team Pitwall-serverfeed volledig gecontroleerd.");
            // Example: speed 212.34 and fuel 45.678 format as 212.3 and 45.7, and the invariant
            // culture keeps a dot as the decimal separator on any machine locale.
            if (hasSpeedValue && hasFuelValue && hasConsumptionValue && hasLapValue && hasSessionTypeValue &&
                hasSessionTimeValue && hasLastLapValue && hasBestLapValue)
            {
                return ModuleActionResult.Succeeded("Lokale serverfeed werkt met SimHub-snelheid: " +
                    speed.ToString("0.0", CultureInfo.InvariantCulture) + " km/u en brandstof: " +
                    fuel.ToString("0.0", CultureInfo.InvariantCulture) + " L en verbruik: " +
                    fpl.ToString("0.00", CultureInfo.InvariantCulture) + " L/ronde en ronde: " +
                    currentLap.ToString(CultureInfo.InvariantCulture) + "; sessie: " + sessionType +
                    "; resterend: " + sessionTimeLeft.ToString("0.0", CultureInfo.InvariantCulture) +
                    " s; laatste: " + lastLap.ToString("0.000", CultureInfo.InvariantCulture) +
                    " s; beste: " + bestLap.ToString("0.000", CultureInfo.InvariantCulture) + " s.");
            }
            if (hasSpeedValue)
            {
                return ModuleActionResult.Succeeded("Lokale serverfeed werkt met SimHub-snelheid: " +
                    speed.ToString("0.0", CultureInfo.InvariantCulture) + " km/u.");
            }
            return ModuleActionResult.Succeeded("Lokale serverfeed werkt van rijder tot pitwall.");
        }

        /// <summary>
        /// Works as a toggle. A running session is stopped and the state rebuilt; otherwise a
        /// session is started that polls telemetry through closures. Starting needs the local
        /// server running and the basic telemetry reader, while the session and lap-time readers
        /// are optional and their closures yield null when absent.
        /// </summary>
        private ModuleActionResult ToggleLiveSpeedLocked()
        {
            // The session object is created once on first use and reused across toggles.
            if (_liveSpeedSession == null) _liveSpeedSession = new TeamPitwallLiveSpeedSession();
            if (_liveSpeedSession.Running)
            {
                _liveSpeedSession.Stop();
                // Stopping installs a fresh state and resets the automatic mode, so no data from
                // the live session is kept.
                _state = NewState(_selectedTeamId);
                _automaticMode.Reset();
                return ModuleActionResult.Succeeded("Live telemetrie is volledig gestopt.");
            }
            if (_serverHost == null || !_serverHost.Running) return ModuleActionResult.Failed("Start eerst de lokale testserver.");
            IModuleTelemetryReader telemetry = _context as IModuleTelemetryReader;
            IModuleSessionTelemetryReader sessionTelemetry = _context as IModuleSessionTelemetryReader;
            IModuleLapTimeTelemetryReader lapTimeTelemetry = _context as IModuleLapTimeTelemetryReader;
            if (telemetry == null) return ModuleActionResult.Failed("SimHub-telemetrie is niet beschikbaar.");
            string identity;
            string accessToken;
            if (!_serverHost.TryGetTemporaryAccess(out identity, out accessToken))
            {
                return ModuleActionResult.Failed("Tijdelijke lokale testtoegang ontbreekt. Stop en start de testserver opnieuw.");
            }
            // The new state is built beside the current one and assigned to _state only after
            // Start succeeds, so a failed start leaves _state untouched and only nextState is
            // reset.
            var nextState = NewServerState(_selectedTeamId);
            var bridge = new TeamPitwallServerFeedBridge(nextState,
                new TeamPitwallIdentity("DalroLia-Live", _selectedTeamId, PreviewToken));
            string error;
            if (!_liveSpeedSession.Start(_serverHost.Endpoint,
                _selectedTeamId,
                identity,
                accessToken,
                () => { double value; return telemetry.TryReadSpeedKmh(out value) ? (double?)value : null; },
                () => { double value; return telemetry.TryReadFuelLitres(out value) ? (double?)value : null; },
                () => { double value; return telemetry.TryReadFuelPerLap(out value) ? (double?)value : null; },
                () => { int value; return telemetry.TryReadCurrentLap(out value) ? (int?)value : null; },
                () => { string value; return sessionTelemetry != null && sessionTelemetry.TryReadSessionType(out value) ? value : null; },
                () => { double value; return sessionTelemetry != null && sessionTelemetry.TryReadSessionTimeLeftSeconds(out value) ? (double?)value : null; },
                () => { double value; return lapTimeTelemetry != null && lapTimeTelemetry.TryReadLastLapSeconds(out value) ? (double?)value : null; },
                () => { double value; return lapTimeTelemetry != null && lapTimeTelemetry.TryReadBestLapSeconds(out value) ? (double?)value : null; },
                message => { string messageError; if (!bridge.TryApply(message, DateTime.UtcNow, out messageError)) throw new InvalidOperationException(messageError); },
                out error))
            {
                nextState.Reset();
                return ModuleActionResult.Failed(error);
            }
            // The bridge writes into nextState, so after this assignment the session's messages
            // update _state directly.
            _state = nextState;
            _automaticMode.ObserveRemoteTeamFeed(true);
            _context.Logger.Information("Live SimHub-telemetrie lokaal gestart op maximaal 5 Hz.");
            return ModuleActionResult.Succeeded("Live telemetrie is lokaal gestart op maximaal 5 Hz.");
        }

        /// <summary>
        /// Never stops the online feed: a running feed reports success without any change.
        /// StartOnlineTeamFeedLocked returns false for any reason, including a caught exception,
        /// and every case is reported with the same text.
        /// </summary>
        private ModuleActionResult ToggleLivePitwallLocked()
        {
            if (_onlineTeamFeed.Running)
                return ModuleActionResult.Succeeded("DalroLia Team Pitwall/Planner is al met jullie team verbonden.");
            if (!StartOnlineTeamFeedLocked())
                return ModuleActionResult.Failed("Sla eerst team, eigen coureursnaam en dezelfde teamcode op.");
            return ModuleActionResult.Succeeded("DalroLia Team Pitwall/Planner verbindt met jullie team.");
        }

        /// <summary>
        /// Runs once per tick under _sync. It refreshes the content context and the native plan,
        /// retries the online feed at most every 5 seconds, offers current telemetry and a cars
        /// snapshot to the feed, and applies any packets the feed returns. After a finished race it
        /// either resets the live plan, when a new session is detected, or clears the state again.
        /// </summary>
        public void DataUpdate()
        {
            lock (_sync)
            {
                if (!_running || _state == null) return;
                ApplyCentralContentContextLocked();
                if (_nativePlan.Running) RefreshNativePlanLocked();
                // The attempt time is set on every try, including failed ones, so a failing start
                // is retried once per 5 seconds; after StopOnlineTeamFeedLocked sets it to
                // MinValue, the next tick retries at once.
                if (!_onlineTeamFeed.Running && (DateTime.UtcNow - _onlineTeamFeedLastStartAttempt).TotalSeconds >= 5.0)
                    StartOnlineTeamFeedLocked();
                ModuleTeamLiveSnapshot liveTelemetry = ReadOnlineTelemetryLocked();
                var liveCars = _latestTeamCars;
                // Cars are sent only together with telemetry. Without telemetry the cars are
                // dropped and carAgeSeconds becomes infinity, which fails every age test below.
                if (liveTelemetry == null) liveCars = null;
                double carAgeSeconds = liveCars == null
                    ? double.PositiveInfinity
                    : (DateTime.UtcNow - NormalizeUtc(liveCars.TimestampUtc)).TotalSeconds;
                // Cached leaderboard cars are reused with a new timestamp in two cases: telemetry
                // is not live and the cars are at most MaximumMenuHoldSeconds old, or telemetry is
                // live and the cars are between 3 and 12 seconds old. Example with live telemetry:
                // cars 5 s old are re-stamped, cars 2 s old are sent unchanged, and cars 15 s old
                // fall to the next branch.
                if (liveTelemetry != null && liveCars != null && liveCars.Cars != null && liveCars.Cars.Count > 0 &&
                    ((!liveTelemetry.LiveTelemetry && carAgeSeconds <= MaximumMenuHoldSeconds) ||
                    (liveTelemetry.LiveTelemetry && carAgeSeconds > 3.0 && carAgeSeconds <= 12.0)))
                {
                    liveCars = NormalizeCarsSnapshot(liveCars);
                    // The timestamp is overwritten after normalization so the feed treats the held
                    // cars as current.
                    liveCars.TimestampUtc = DateTime.UtcNow;
                }
                else if (liveTelemetry != null &&
                    (liveCars == null || liveCars.Cars == null || liveCars.Cars.Count == 0 || (DateTime.UtcNow - liveCars.TimestampUtc).TotalSeconds > 3.0))
                {
                    // When no usable cars remain, a snapshot is built from the player's own
                    // telemetry, so the feed still receives a car list.
                    liveCars = PlayerCarsSnapshot(liveTelemetry);
                }
                // Offer is called on every tick, even when telemetry and cars are both null.
                _onlineTeamFeed.Offer(liveTelemetry, liveCars);
                bool acceptedOnlinePacket = ApplyOnlinePacketLocked(_onlineTeamFeed.TakeDataPacket());
                // The take call sits to the left of ||, so the cars packet is always taken and
                // applied, even when the data packet was already accepted.
                acceptedOnlinePacket = ApplyOnlinePacketLocked(_onlineTeamFeed.TakeCarsPacket()) || acceptedOnlinePacket;
                if (acceptedOnlinePacket) _automaticMode.ObserveRemoteTeamFeed(true);

                // While the race is marked finished, each tick clears _state unless fresh
                // telemetry shows a new session, in which case the live native plan is reset
                // instead.
                if (_nativePlanRaceFinished)
                {
                    var current = _state.GetSnapshot(DateTime.UtcNow);
                    // Only fresh data counts; stale telemetry is treated as absent and leads to
                    // the clearing branch.
                    TeamTelemetryFrame currentTelemetry = current != null && current.DataFresh ? current.Telemetry : null;
                    if (currentTelemetry != null &&
                        NewSessionAfterFinish(currentTelemetry.SessionType,
                            currentTelemetry.SessionTimeLeftSeconds,
                            currentTelemetry.CurrentLap))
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
        /// Copies the track and vehicle identifiers from the central content reader into the native
        /// plan keys, ignoring blank values. When the connection epoch differs from the stored one,
        /// it drops cached traffic and re-arms brake-zone and proposal tracking. While the stored
        /// epoch is negative, nothing is cleared and the epoch is only recorded.
        /// </summary>
        private void ApplyCentralContentContextLocked()
        {
            ModuleContentTelemetrySnapshot content;
            if (_contentTelemetry == null ||
                !_contentTelemetry.TryReadContentTelemetry(out content) ||
                content == null)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(content.TrackIdentifier))
                _nativePlanTrackKey = content.TrackIdentifier.Trim();
            if (!string.IsNullOrWhiteSpace(content.VehicleIdentifier))
                _nativePlanVehicleKey = content.VehicleIdentifier.Trim();
            if (_contentConnectionEpoch >= 0 && content.ConnectionEpoch != _contentConnectionEpoch)
            {
                _nativePlanTraffic = null;
                _nativePlanTrafficUtc = DateTime.MinValue;
                _nativePlanBrakeZoneArmed = true;
                _nativePlanProposalObservedUtc = DateTime.MinValue;
            }
            _contentConnectionEpoch = content.ConnectionEpoch;
        }

        /// <summary>
        /// Decides whether telemetry after a finished race belongs to a new session. Any non-empty
        /// session type without "race" (case-insensitive) counts as new. Otherwise, including an
        /// empty type, it needs more than 30 s left and a lap that parses as an integer from 0 to
        /// 2. Examples: "Qualify" is true; "Race" with 600 s and "1" is true; "Race" with 20 s and
        /// "1" is false; "Race" with 600 s and "5" is false.
        /// </summary>
        public static bool NewSessionAfterFinish(string sessionType, double sessionTimeLeftSeconds, string currentLap)
        {
            string normalizedSessionType = (sessionType ?? string.Empty).Trim();
            if (normalizedSessionType.Length > 0 &&
                normalizedSessionType.IndexOf("race", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }
            int lap;
            return sessionTimeLeftSeconds > 30.0 &&
                int.TryParse(currentLap, NumberStyles.Integer, CultureInfo.InvariantCulture, out lap) &&
                lap >= 0 && lap <= 2;
        }

        /// <summary>
        /// Records the attempt time first, so every call restarts the 5-second retry window in
        /// DataUpdate, even a call that returns early. It needs a running module, a member profile
        /// with a name, and a stored access code.
        /// </summary>
        private bool StartOnlineTeamFeedLocked()
        {
            _onlineTeamFeedLastStartAttempt = DateTime.UtcNow;
            if (!_running || _memberProfile == null || string.IsNullOrWhiteSpace(_memberProfile.Name) ||
                _credentialVault == null)
            {
                return false;
            }
            string accessCode;
            if (!_credentialVault.TryLoad(out accessCode)) return false;
            try
            {
                // The team token is derived from the stored access code, and the feed is started
                // with a 12-hour expiry.
                string teamToken = TeamMemberProfile.TeamToken(accessCode);
                _onlineTeamFeed.Start("DalroLia-Live", _selectedTeamId, teamToken, DateTime.UtcNow.AddHours(12.0));
                // The token is stored only after Start returns; ApplyOnlinePacketLocked ignores
                // packets while the token is empty.
                _onlineTeamToken = teamToken;
                // On success _state becomes an online state for this token, and the automatic mode
                // starts over.
                _state = NewOnlineState(_selectedTeamId, teamToken);
                _automaticMode.Reset();
                return true;
            }
            catch (Exception exception)
            {
                // On any exception the token is cleared, so packets stay ignored, and the failure
                // is logged only when a logger exists.
                _onlineTeamToken = string.Empty;
                if (_context != null && _context.Logger != null)
                    _context.Logger.Warning("Live teamfeed kon niet starten: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears the retry time, the remembered telemetry and the warning throttle along with the
        /// token, so a later start carries over no state and no suppressed warnings.
        /// </summary>
        private void StopOnlineTeamFeedLocked()
        {
            _onlineTeamFeed.Stop();
            _onlineTeamToken = string.Empty;
            _onlineTeamFeedLastStartAttempt = DateTime.MinValue;
            _lastLiveOnlineTelemetry = null;
            _lastLiveOnlineTelemetryUtc = DateTime.MinValue;
            _lastOnlinePacketWarning = string.Empty;
            _lastOnlinePacketWarningUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Applies one packet to _state and returns whether it was accepted. Blank packets, a
        /// missing state or an empty token return false without logging.
        /// </summary>
        private bool ApplyOnlinePacketLocked(string packet)
        {
            if (string.IsNullOrWhiteSpace(packet) || _state == null || string.IsNullOrEmpty(_onlineTeamToken)) return false;
            string error;
            bool accepted = _state.TryApplyPacket(packet, DateTime.UtcNow, out error);
            // Rejections whose error mentions "Verouderd" are never logged. The same error is
            // logged at most once per 30 seconds, while a different error is logged at once.
            // Example: the same error at 0 s, 10 s and 31 s is logged at 0 and 31.
            if (!accepted && !string.IsNullOrWhiteSpace(error) && _context != null && _context.Logger != null &&
                error.IndexOf("Verouderd", StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (!string.Equals(error, _lastOnlinePacketWarning, StringComparison.Ordinal) ||
                    (DateTime.UtcNow - _lastOnlinePacketWarningUtc).TotalSeconds >= 30.0)
                {
                    _lastOnlinePacketWarning = error;
                    _lastOnlinePacketWarningUtc = DateTime.UtcNow;
                    _context.Logger.Warning("Live teamdata werd geweigerd: " + error);
                }
            }
            // After acceptance, fresh telemetry updates the track map images, the plan's telemetry
            // time and the driver, track and vehicle keys, and fresh cars replace the traffic
            // snapshot.
            if (accepted)
            {
                var state = _state.GetSnapshot(DateTime.UtcNow);
                if (state != null && state.DataFresh && state.Telemetry != null)
                {
                    TeamTelemetryFrame telemetry = state.Telemetry;
                    EnsureRemoteTrackMapImagesLocked(telemetry.TrackMapPoints);
                    TouchNativePlanTelemetryLocked(state.DataReceivedUtc);
                    if (!string.IsNullOrWhiteSpace(telemetry.DriverName))
                    {
                        _nativePlanActualDriver = telemetry.DriverName.Trim();
                        _nativePlanActualDriverUtc = state.DataReceivedUtc;
                    }
                    if (!string.IsNullOrWhiteSpace(telemetry.TrackName))
                        _nativePlanTrackKey = telemetry.TrackName.Trim();
                    if (!string.IsNullOrWhiteSpace(telemetry.CarName))
                        _nativePlanVehicleKey = NativePlanIdentity.Vehicle(telemetry.CarName);
                }
                if (state != null && state.CarsFresh && state.Cars != null)
                {
                    var cars = new List<NativePlanTrafficCar>();
                    foreach (TeamCarFrame car in state.Cars)
                    {
                        // At most 64 cars are copied; null entries are skipped and do not count
                        // toward the limit.
                        if (car == null || cars.Count >= 64) continue;
                        cars.Add(new NativePlanTrafficCar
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
                    _nativePlanTraffic = new NativePlanTrafficSnapshot { Cars = cars.ToArray() };
                    // The traffic time is when the cars were received, not when this method ran.
                    _nativePlanTrafficUtc = state.CarsReceivedUtc;
                }
            }
            return accepted;
        }
    }
}
