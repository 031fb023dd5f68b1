/*
 * Keeps a live team race plan in step with telemetry and records pit stops into a learned pit
 * memory. RefreshNativePlanLocked returns early unless at least one second has passed since its
 * last run. It gathers the session type, race clock, lap, vehicle key and debounced pit-lane
 * state, taking them from the team feed frame or from local readers. It then decides session
 * resets, race-finish latching, pit entries and exits, and reloads the plan view with the live
 * shift and completed stint count. UpdateTeamLeaderboard, inside lock(_sync), stores traffic, the
 * actual driver and the telemetry freshness stamp that the refresh reads. ApplyMemorySnapshot
 * copies learned models into the automatic data and scales them by usage multipliers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule
    {
        /// <summary>
        /// Copies learned pit, LMU service, damage repair, pace, lift-and-coast and brake-zone
        /// figures from the memory snapshot into the automatic data. Per-lap wear and fuel figures
        /// are scaled by the current usage multipliers. For example, a tyre wear of 2.0 per lap
        /// with a multiplier of 1.5 becomes 3.0. The strategy-history fields are scaled on the
        /// passed snapshot object itself, which is then stored as data.StrategyHistory.
        /// </summary>
        private static void ApplyMemorySnapshot(NativePlanAutomaticData data,
            PitStopMemorySnapshot memory)
        {
            // With either argument null, nothing is copied and data keeps all of its previous
            // values.
            if (data == null || memory == null) return;
            data.PitMemorySamples = memory.SampleCount;
            data.PitMemoryMedianSeconds = memory.MedianSeconds;
            data.PitMemoryFastestSeconds = memory.FastestSeconds;
            data.PitMemoryMedianFuelAddedLitres = memory.MedianFuelAddedLitres;
            data.PitMemoryConfidence = memory.Confidence;
            data.LmuServiceSamples = memory.LmuServiceSamples;
            data.LmuServiceMedianSeconds = memory.LmuServiceMedianSeconds;
            data.LmuServiceLatestSeconds = memory.LmuServiceLatestSeconds;
            data.LmuServiceConfidence = memory.LmuServiceConfidence;
            data.DamageRepairSamples = memory.DamageRepairSamples;
            data.DamageRepairMedianSeconds = memory.DamageRepairMedianSeconds;
            data.DamageRepairConfidence = memory.DamageRepairConfidence;
            data.PitModelKnown = memory.ModelKnown;
            data.PitModelSamples = memory.ModelSamples;
            data.PitModelBaseSeconds = memory.ModelBaseSeconds;
            data.PitModelRefuelLitresPerSecond =
                memory.ModelRefuelLitresPerSecond;
            data.PitModelTwoTyreSeconds = memory.ModelTwoTyreSeconds;
            data.PitModelFourTyreSeconds = memory.ModelFourTyreSeconds;
            data.PitModelDriverSwapSeconds = memory.ModelDriverSwapSeconds;
            data.PitModelRmseSeconds = memory.ModelRmseSeconds;
            data.PitModelConfidence = memory.ModelConfidence;
            // Each multiplier is used only when it is flagged as known and passes
            // ValidUsageMultiplier. Otherwise 1 is used, so the learned figures pass through
            // unscaled.
            double fuelUsage = data.FuelUsageMultiplierKnown &&
                ValidUsageMultiplier(data.FuelUsageMultiplier)
                ? data.FuelUsageMultiplier : 1d;
            double tyreUsage = data.TyreWearMultiplierKnown &&
                ValidUsageMultiplier(data.TyreWearMultiplier)
                ? data.TyreWearMultiplier : 1d;
            data.PaceModelKnown = memory.PaceModelKnown;
            data.PaceModelSamples = memory.PaceModelSamples;
            data.PaceModelBaseLapSeconds =
                memory.PaceModelBaseLapSeconds;
            data.PaceModelFuelSecondsPerLitre =
                memory.PaceModelFuelSecondsPerLitre;
            data.PaceModelTyreSecondsPerPercentUsed =
                memory.PaceModelTyreSecondsPerPercentUsed;
            // Values that fail ValidLmuSeconds are copied as they are rather than scaled.
            // ValidLmuSeconds serves here as a general validity gate, not only for durations.
            data.PaceModelTyreWearPerLap = ValidLmuSeconds(
                memory.PaceModelTyreWearPerLap)
                ? memory.PaceModelTyreWearPerLap * tyreUsage
                : memory.PaceModelTyreWearPerLap;
            data.PaceModelRmseSeconds = memory.PaceModelRmseSeconds;
            data.PaceModelConfidence = memory.PaceModelConfidence;
            data.LiftCoastModelKnown = memory.LiftCoastModelKnown;
            data.LiftCoastModelSamples = memory.LiftCoastModelSamples;
            data.LiftCoastBaselineFuelPerLap = ValidLmuSeconds(
                memory.LiftCoastBaselineFuelPerLap)
                ? memory.LiftCoastBaselineFuelPerLap * fuelUsage
                : memory.LiftCoastBaselineFuelPerLap;
            // Seconds gained per litre saved scales inversely to fuel use. With 4 s/L and a fuel
            // multiplier of 2, each litre is worth 2 s. The fuelUsage > 0 check keeps the division
            // from running on a zero multiplier.
            data.LiftCoastSecondsPerLitreSaved = fuelUsage > 0d &&
                ValidLmuSeconds(
                memory.LiftCoastSecondsPerLitreSaved)
                ? memory.LiftCoastSecondsPerLitreSaved / fuelUsage
                : memory.LiftCoastSecondsPerLitreSaved;
            data.LiftCoastMaximumObservedSavingLitres = ValidLmuSeconds(
                memory.LiftCoastMaximumObservedSavingLitres)
                ? memory.LiftCoastMaximumObservedSavingLitres * fuelUsage
                : memory.LiftCoastMaximumObservedSavingLitres;
            data.LiftCoastModelRmseSeconds =
                memory.LiftCoastModelRmseSeconds;
            data.LiftCoastModelConfidence = memory.LiftCoastModelConfidence;
            data.BrakeZonesKnown = memory.BrakeZonesKnown;
            data.BrakeZoneCount = memory.BrakeZoneCount;
            data.BrakeZone1ProgressPercent =
                memory.BrakeZone1ProgressPercent;
            data.BrakeZone1Sector = memory.BrakeZone1Sector;
            data.BrakeZone2ProgressPercent =
                memory.BrakeZone2ProgressPercent;
            data.BrakeZone2Sector = memory.BrakeZone2Sector;
            data.BrakeZone3ProgressPercent =
                memory.BrakeZone3ProgressPercent;
            data.BrakeZone3Sector = memory.BrakeZone3Sector;
            data.BrakeZoneConfidence = memory.BrakeZoneConfidence;
            // These two multiplications write into the memory snapshot, so anyone holding the same
            // object sees the scaled per-lap figures.
            if (memory.StrategyHistoryFuelKnown &&
                ValidLmuSeconds(memory.StrategyHistoryFuelPerLap))
            {
                memory.StrategyHistoryFuelPerLap *= fuelUsage;
            }
            if (memory.StrategyHistoryTyreKnown &&
                ValidLmuSeconds(memory.StrategyHistoryTyreWearPerLap))
            {
                memory.StrategyHistoryTyreWearPerLap *= tyreUsage;
            }
            data.StrategyHistory = memory;
            // Stored history only seeds fuel per lap when the live value is missing, NaN, infinite
            // or not positive. A usable live figure is never overwritten.
            if (double.IsNaN(data.FuelPerLap) ||
                double.IsInfinity(data.FuelPerLap) ||
                data.FuelPerLap <= 0d)
            {
                // The history must be known, positive and finite. It must also be at most 90 days
                // old, or have an unknown (NaN) age.
                if (fuelUsage > 0d &&
                    memory.StrategyHistoryKnown &&
                    memory.StrategyHistoryFuelKnown &&
                    !double.IsNaN(memory.StrategyHistoryFuelPerLap) &&
                    !double.IsInfinity(memory.StrategyHistoryFuelPerLap) &&
                    memory.StrategyHistoryFuelPerLap > 0d &&
                    (double.IsNaN(memory.StrategyHistoryAgeDays) ||
                     memory.StrategyHistoryAgeDays <= 90d))
                {
                    // Adds a 3% margin to the historic figure. For example, 2.50 L per lap seeds
                    // 2.575 L. The flag marks that the value came from history.
                    data.FuelPerLap =
                        memory.StrategyHistoryFuelPerLap * 1.03d;
                    data.StrategyHistoryFuelSeeded = true;
                }
            }
        }

        /// <summary>
        /// Advances the telemetry freshness stamp that NativePlanTelemetryFreshLocked reads. An
        /// unset (MinValue) timestamp counts as now. A timestamp more than 2 s in the future is
        /// pulled back to now. The stamp only moves forward, so an older, late-arriving sample
        /// cannot make the data look staler.
        /// </summary>
        private void TouchNativePlanTelemetryLocked(DateTime timestampUtc)
        {
            DateTime now = DateTime.UtcNow;
            DateTime safeTimestamp = timestampUtc == DateTime.MinValue
                ? now : timestampUtc;
            if (safeTimestamp > now.AddSeconds(2d)) safeTimestamp = now;
            if (safeTimestamp > _nativePlanTelemetryUtc)
            {
                _nativePlanTelemetryUtc = safeTimestamp;
            }
        }

        /// <summary>
        /// Reports telemetry as fresh when the stamp is at most 3 s old. A stamp that was never set
        /// yields NaN and false. Clock skew that would make the age negative is floored at 0.
        /// </summary>
        private bool NativePlanTelemetryFreshLocked(out double ageSeconds)
        {
            if (_nativePlanTelemetryUtc == DateTime.MinValue)
            {
                ageSeconds = double.NaN;
                return false;
            }
            ageSeconds = Math.Max(0d,
                (DateTime.UtcNow - _nativePlanTelemetryUtc).TotalSeconds);
            return ageSeconds <= 3d;
        }

        /// <summary>
        /// Confirms the local computer is the current driver only when the context exposes a
        /// debrief reader and returns a context. The module member's name, which may be null, is
        /// then matched by NativePlanIdentity.IsLocalDriver against that context's driver and
        /// live-telemetry flag.
        /// </summary>
        private bool LocalComputerIsConfirmedDriverLocked()
        {
            IModuleDebriefContextReader reader = _context as
                IModuleDebriefContextReader;
            ModuleDebriefContext context = reader == null
                ? null : reader.ReadDebriefContext();
            string memberName = (_memberProfile == null)
                ? null : _memberProfile.Name;
            return context != null && NativePlanIdentity.IsLocalDriver(
                memberName, context.Driver, context.IsLiveTelemetry);
        }

        /// <summary>
        /// Rebuilds the live plan view from the stored packet and the current telemetry. Session
        /// type, race clock and lap decide resets and the race-finish latch. Debounced pit-lane
        /// samples drive pit-entry and pit-exit handling, which moves the live shift and the
        /// completed stint count. The learned pit memory is written on each clean exit. The
        /// automatic data is refreshed on every run that passes the throttle, even when there is no
        /// packet.
        /// </summary>
        private void RefreshNativePlanLocked()
        {
            // Throttle: calls arriving before the next check time do nothing. The next run is
            // allowed one second after this one starts.
            if (DateTime.UtcNow < _nativePlanCheck) return;
            _nativePlanCheck = DateTime.UtcNow.AddSeconds(1d);
            string packet = _nativePlan.Packet;
            double telemetryAge;
            bool telemetryFresh = NativePlanTelemetryFreshLocked(
                out telemetryAge);
            double? raceTimeLeft = null;
            string nativePlanSessionType = null;
            bool nativePlanSessionKnown = false;
            bool nativePlanRaceSession = false;
            // Team telemetry is used only when the state snapshot reports DataFresh. Otherwise the
            // frame is null and the local readers are the only source.
            TeamPitwallStateSnapshot nativePlanSnapshot =
                _state == null ? null : _state.GetSnapshot(DateTime.UtcNow);
            TeamTelemetryFrame nativePlanTelemetry =
                nativePlanSnapshot != null &&
                nativePlanSnapshot.DataFresh
                ? nativePlanSnapshot.Telemetry : null;
            bool nativePlanLocalDriver =
                LocalComputerIsConfirmedDriverLocked();
            IModuleSessionTelemetryReader nativePlanSessionReader =
                _context as IModuleSessionTelemetryReader;
            // Local session readers are consulted only when this computer is the confirmed driver.
            // Any session type containing "race" in any case counts as a race. The race clock is
            // accepted only when it is finite and not negative.
            if (nativePlanLocalDriver && nativePlanSessionReader != null &&
                nativePlanSessionReader.TryReadSessionType(
                    out nativePlanSessionType) &&
                !string.IsNullOrWhiteSpace(nativePlanSessionType))
            {
                nativePlanSessionKnown = true;
                nativePlanRaceSession = nativePlanSessionType.IndexOf(
                    "race", StringComparison.OrdinalIgnoreCase) >= 0;
                double raceClock;
                if (nativePlanRaceSession &&
                    nativePlanSessionReader.
                        TryReadSessionTimeLeftSeconds(out raceClock) &&
                    raceClock >= 0d && !double.IsNaN(raceClock) &&
                    !double.IsInfinity(raceClock))
                {
                    raceTimeLeft = raceClock;
                }
            }
            // When the online team feed runs and someone else is driving, freshness follows the
            // team frame instead of the local stamp. The age is measured from the snapshot's
            // DataReceivedUtc, or is NaN when that is unset.
            if (_onlineTeamFeed.Running && !nativePlanLocalDriver)
            {
                telemetryFresh = nativePlanTelemetry != null;
                telemetryAge = nativePlanSnapshot == null ||
                    nativePlanSnapshot.DataReceivedUtc == DateTime.MinValue
                    ? double.NaN
                    : Math.Max(0d, (DateTime.UtcNow -
                        nativePlanSnapshot.DataReceivedUtc).TotalSeconds);
            }
            // A team frame overrides the session type and race clock read locally, so the two
            // sources are not mixed within one sample once the frame exists.
            if (nativePlanTelemetry != null)
            {
                if (!string.IsNullOrWhiteSpace(nativePlanTelemetry.SessionType))
                {
                    nativePlanSessionType =
                        nativePlanTelemetry.SessionType.Trim();
                    nativePlanSessionKnown = true;
                    nativePlanRaceSession =
                        nativePlanSessionType.IndexOf("race",
                            StringComparison.OrdinalIgnoreCase) >= 0;
                }
                if (nativePlanRaceSession &&
                    !double.IsNaN(nativePlanTelemetry.SessionTimeLeftSeconds) &&
                    !double.IsInfinity(
                        nativePlanTelemetry.SessionTimeLeftSeconds) &&
                    nativePlanTelemetry.SessionTimeLeftSeconds >= 0d)
                {
                    raceTimeLeft = nativePlanTelemetry.SessionTimeLeftSeconds;
                }
            }
            // Stale telemetry discards session knowledge and the clock. Reset, finish and clock
            // logic below then skip this sample instead of acting on old data.
            if (!telemetryFresh)
            {
                nativePlanSessionKnown = false;
                nativePlanRaceSession = false;
                raceTimeLeft = null;
            }
            // The lap defaults to 0. The team frame's lap, when it parses as a non-negative
            // invariant integer, replaces the lap read locally.
            int telemetryLap = 0;
            IModuleTelemetryReader nativePlanTelemetryReader =
                _context as IModuleTelemetryReader;
            if (nativePlanLocalDriver && nativePlanTelemetryReader != null)
            {
                nativePlanTelemetryReader.TryReadCurrentLap(out telemetryLap);
            }
            int teamLap;
            if (nativePlanTelemetry != null && int.TryParse(
                    nativePlanTelemetry.CurrentLap, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out teamLap) && teamLap >= 0)
            {
                telemetryLap = teamLap;
            }
            IModuleVehicleIdentityReader identityReader = _context as
                IModuleVehicleIdentityReader;
            string carName;
            // The vehicle key prefers the team frame's car name and falls back to the local
            // identity reader. When neither yields a name, the previously stored key is kept.
            if (nativePlanTelemetry != null &&
                !string.IsNullOrWhiteSpace(nativePlanTelemetry.CarName))
            {
                _nativePlanVehicleKey = NativePlanIdentity.Vehicle(
                    nativePlanTelemetry.CarName);
            }
            else if (nativePlanLocalDriver && identityReader != null &&
                identityReader.TryReadVehicleKey(out carName) &&
                !string.IsNullOrWhiteSpace(carName))
            {
                _nativePlanVehicleKey = NativePlanIdentity.Vehicle(carName);
            }
            // The identity is "SESSION|TRACK|VEHICLE", trimmed and upper-cased. For example,
            // "Race", "spa" and "gt3" give "RACE|SPA|GT3". It is null unless both the track key
            // and the vehicle key are present, and the session part may be empty.
            bool nativePlanContextKnown =
                !string.IsNullOrWhiteSpace(_nativePlanTrackKey) &&
                !string.IsNullOrWhiteSpace(_nativePlanVehicleKey);
            string nativePlanSessionIdentity = nativePlanContextKnown
                ? (nativePlanSessionType ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                  _nativePlanTrackKey.Trim().ToUpperInvariant() + "|" +
                  _nativePlanVehicleKey.Trim().ToUpperInvariant()
                : null;
            if (nativePlanSessionKnown)
            {
                // Passes the previous and current race flag, session identity, lap and race clock
                // to NativePlanView.ShouldResetLiveSession. A missing clock is passed as NaN. A
                // true result clears the live state before the new values are stored.
                if (NativePlanView.ShouldResetLiveSession(
                        nativePlanRaceSession, _nativePlanRaceSessionActive,
                        _nativePlanSessionIdentity,
                        nativePlanSessionIdentity,
                        _nativePlanPreviousLap, telemetryLap,
                        _nativePlanPreviousRaceTimeLeft,
                        raceTimeLeft.HasValue
                            ? raceTimeLeft.Value : double.NaN))
                {
                    ResetNativePlanLiveLocked();
                }
                // These values are stored after the reset check, so the next sample is compared
                // against this one. A null identity or a lap of 0 does not overwrite the stored
                // value.
                _nativePlanRaceSessionActive = nativePlanRaceSession;
                if (nativePlanRaceSession)
                {
                    if (nativePlanContextKnown)
                        _nativePlanSessionIdentity =
                            nativePlanSessionIdentity;
                    if (telemetryLap > 0)
                        _nativePlanPreviousLap = telemetryLap;
                }
            }
            // The finish latch is set when the clock reaches 0 or below. When the clock is
            // missing, the consecutive misses are counted and NativePlanView.ShouldLatchRaceFinish
            // decides. Once the race is latched as finished, time left is forced to 0 for
            // everything below.
            if (nativePlanRaceSession)
            {
                if (raceTimeLeft.HasValue)
                {
                    _nativePlanMissingRaceClockSamples = 0;
                    if (raceTimeLeft.Value <= 0d)
                        _nativePlanRaceFinished = true;
                }
                else
                {
                    _nativePlanMissingRaceClockSamples++;
                    if (NativePlanView.ShouldLatchRaceFinish(
                            true, _nativePlanOnTrackSeen,
                            _nativePlanMissingRaceClockSamples,
                            _nativePlanPreviousRaceTimeLeft))
                        _nativePlanRaceFinished = true;
                }
                if (_nativePlanRaceFinished) raceTimeLeft = 0d;
            }
            else if (nativePlanSessionKnown)
            {
                // Only a known non-race session clears the latch. A sample with an unknown session
                // keeps it.
                _nativePlanRaceFinished = false;
                _nativePlanMissingRaceClockSamples = 0;
            }
            // Pit state starts unknown and out of the pit. It becomes known only from a fresh team
            // frame or, failing that, from the local brake-telemetry reader.
            bool rawPitKnown = false;
            bool rawInPit = false;
            if (telemetryFresh && nativePlanTelemetry != null)
            {
                rawPitKnown = true;
                bool rawState = nativePlanTelemetry.InPitLane;
                // Bevestig de pitstatus pas als twee opeenvolgende samples
                // dezelfde waarde geven.
                if (_nativePlanPitRawSamples == 0 ||
                    rawState != _nativePlanPitRawState)
                {
                    _nativePlanPitRawState = rawState;
                    _nativePlanPitRawSamples = 1;
                }
                else if (_nativePlanPitRawSamples < 3)
                    _nativePlanPitRawSamples++;
                if (_nativePlanPitRawSamples >= 2)
                    _nativePlanConfirmedInPit = _nativePlanPitRawState;
                rawInPit = _nativePlanConfirmedInPit;
            }
            else if (telemetryFresh)
            {
                // Eén bron per sample: ontbreekt het Team Pitwall-frame,
                // dan valt deze rij terug op de oudere LMU-tussenlaag.
                ModuleBrakeTelemetrySnapshot brakeSnapshot;
                // The local fallback is used only when this computer drives. It shares the same
                // debounce counters as the team frame, so a change of source does not reset
                // confirmation.
                IModuleBrakeTelemetryReader legacyReader = _context as
                    IModuleBrakeTelemetryReader;
                if (nativePlanLocalDriver && legacyReader != null &&
                    legacyReader.TryReadBrakeTelemetry(out brakeSnapshot))
                {
                    rawPitKnown = true;
                    bool rawState = brakeSnapshot.InPitLane;
                    if (_nativePlanPitRawSamples == 0 ||
                        rawState != _nativePlanPitRawState)
                    {
                        _nativePlanPitRawState = rawState;
                        _nativePlanPitRawSamples = 1;
                    }
                    else if (_nativePlanPitRawSamples < 3)
                        _nativePlanPitRawSamples++;
                    if (_nativePlanPitRawSamples >= 2)
                        _nativePlanConfirmedInPit = _nativePlanPitRawState;
                    rawInPit = _nativePlanConfirmedInPit;
                }
            }
            // The race duration is marked reliable once a race clock is seen on lap 0 or 1, near
            // the start. Nothing here clears the flag.
            if (nativePlanRaceSession && raceTimeLeft.HasValue &&
                telemetryLap <= 1)
            {
                _nativePlanRaceDurationReliable = true;
            }
            // Keeps the largest clock value seen, starting from NaN. The remaining time at the
            // start then serves as the reference for the elapsed time below.
            if (raceTimeLeft.HasValue &&
                (double.IsNaN(_nativePlanRaceClockStartTimeLeft) ||
                 raceTimeLeft.Value > _nativePlanRaceClockStartTimeLeft))
            {
                _nativePlanRaceClockStartTimeLeft = raceTimeLeft.Value;
            }

            // Without a packet the view is cleared with the plan's status. The automatic data and
            // the previous clock are still updated so the race state stays current, and the stored
            // packet becomes null.
            if (packet == null)
            {
                _nativePlanPacket = null;
                _nativePlanView.Clear(_nativePlan.Status);
                ApplyNativePlanAutomaticDataLocked(nativePlanSessionType,
                    nativePlanSessionKnown, nativePlanRaceSession,
                    raceTimeLeft, rawInPit, telemetryFresh, telemetryAge);
                _nativePlanPreviousRaceTimeLeft = raceTimeLeft.HasValue
                    ? raceTimeLeft.Value : double.NaN;
                return;
            }
            // This is true on the first sample that has a race clock before the pit tracking is
            // initialised. It selects the one-time start branch below.
            bool startPitInactive =
                raceTimeLeft.HasValue && !_nativePlanPitInitialized;
            // This value is computed before any arming in this run. The final reload recomputes it
            // from the updated flag.
            bool nativePlanPitOperational =
                rawPitKnown && _nativePlanPitTrackingArmed;
            // The first load passes no time, so plan-wide values such as TotalSeconds can be read
            // before the elapsed time is known.
            _nativePlanView.Load(packet, _nativePlanEvent, _nativePlanTeam, _nativePlanPage,
                default(double?), _nativePlanLiveShiftSeconds, _nativePlanCompletedStints,
                nativePlanPitOperational, rawInPit, _nativePlanPitStint,
                _nativePlanPitEntryElapsedSeconds, _nativePlanLastPitDeltaSeconds);

            if (raceTimeLeft.HasValue)
            {
                // A missing TotalSeconds value reads as 0, which later keeps all live pit logic
                // switched off.
                double totalSeconds = Convert.ToDouble(_nativePlanView.Value("DalroLia.Team.Plan.TotalSeconds") ?? (object)0, CultureInfo.InvariantCulture);
                // Despite its name, this holds time remaining on the plan's scale. When the
                // session clock is within 300 s above the plan length, it is used directly.
                // Otherwise it is rebased using the clock value at the start. For example, a 21600
                // s plan with a clock that started at 30000 and now reads 29400 gives 21600 − 600
                // = 21000.
                double elapsedSeconds = raceTimeLeft.Value <= totalSeconds + 300d
                    ? raceTimeLeft.Value
                    : Math.Max(0d, totalSeconds - Math.Max(0d,
                    _nativePlanRaceClockStartTimeLeft - raceTimeLeft.Value));
                // Converts time remaining into time elapsed, clamped to between 0 and the plan
                // length. For example, 21600 − 21000 gives 600 s.
                double clockElapsedSeconds = Math.Max(0d,
                    Math.Min(totalSeconds, totalSeconds - elapsedSeconds));
                // Speed comes from the team frame first and from the local reader only for the
                // local driver. Only finite, non-negative values count.
                double trafficSpeedKmh = 0d;
                bool trafficSpeedKnown = false;
                IModuleTelemetryReader trafficTelemetryReader =
                    _context as IModuleTelemetryReader;
                if (nativePlanTelemetry != null &&
                    !double.IsNaN(nativePlanTelemetry.SpeedKmh) &&
                    !double.IsInfinity(nativePlanTelemetry.SpeedKmh) &&
                    nativePlanTelemetry.SpeedKmh >= 0d)
                {
                    trafficSpeedKmh = nativePlanTelemetry.SpeedKmh;
                    trafficSpeedKnown = true;
                }
                else if (nativePlanLocalDriver &&
                         trafficTelemetryReader != null &&
                         trafficTelemetryReader.TryReadSpeedKmh(
                             out trafficSpeedKmh) &&
                         !double.IsNaN(trafficSpeedKmh) &&
                         !double.IsInfinity(trafficSpeedKmh) &&
                         trafficSpeedKmh >= 0d)
                {
                    trafficSpeedKnown = true;
                }
                // The car counts as having been on track once it is outside the pit at 20 km/h or
                // more. Without any speed reading, 30 s of elapsed plan time is enough. Nothing in
                // this method clears the flag.
                if (!rawInPit &&
                    ((trafficSpeedKnown && trafficSpeedKmh >= 20d) ||
                     (!trafficSpeedKnown && clockElapsedSeconds >= 30d)))
                {
                    _nativePlanOnTrackSeen = true;
                }
                // Reloads the view with the elapsed time so Live, CurrentNumber and the stint
                // timings reflect the current race position.
                _nativePlanView.Load(packet, _nativePlanEvent, _nativePlanTeam, _nativePlanPage, elapsedSeconds,
                    _nativePlanLiveShiftSeconds, _nativePlanCompletedStints,
                    nativePlanPitOperational, rawInPit, _nativePlanPitStint,
                    _nativePlanPitEntryElapsedSeconds, _nativePlanLastPitDeltaSeconds);
                // Live counts only when the view returns an actual bool true. Any other type, or a
                // missing value, reads as false.
                bool nativePlanLive = (_nativePlanView.Value(
                    "DalroLia.Team.Plan.Live") as bool?).GetValueOrDefault() &&
                    (_nativePlanView.Value(
                        "DalroLia.Team.Plan.Live") as bool?).HasValue;
                // All stint and pit tracking needs a positive plan length and a live plan.
                if (totalSeconds > 0d && nativePlanLive)
                {
                    bool nativePlanPlanChanged = false;
                    // On the first live sample, stints before the plan's current number are taken
                    // as completed. For example, a CurrentNumber of 3 gives 2 completed stints,
                    // never fewer than 0.
                    if (startPitInactive)
                    {
                        int startNumber = Convert.ToInt32(
                            _nativePlanView.Value(
                                "DalroLia.Team.Plan.CurrentNumber") ?? (object)0,
                            CultureInfo.InvariantCulture);
                        _nativePlanCompletedStints = Math.Max(0, startNumber - 1);
                        _nativePlanPitInitialized = true;
                        _nativePlanWasInPit = rawInPit;
                        // Na het laden wacht de operationele overgang op een nieuwe pit-uitgang.
                        // Een stint die bij het startmoment al in pit stond, telt dus nooit voor
                        // de gemiddelde echte pittijd.
                        _nativePlanPitTrackingArmed =
                            rawPitKnown &&
                            !rawInPit && _nativePlanOnTrackSeen;
                        nativePlanPlanChanged =
                            _nativePlanPitTrackingArmed;
                    }
                    else if (_nativePlanPitInitialized &&
                             rawPitKnown)
                    {
                        // The actual driver is trusted only when it was reported within the last 5
                        // s. It is then mapped onto a roster name through the view.
                        string confirmedTeamDriver =
                            (DateTime.UtcNow - _nativePlanActualDriverUtc)
                            .TotalSeconds <= 5d
                            ? _nativePlanView.ResolveRosterDriver(
                                  _nativePlanActualDriver)
                            : null;
                        string plannedDriver = Convert.ToString(
                            _nativePlanView.Value(
                                "DalroLia.Team.Plan.CurrentDriver") ??
                            string.Empty, CultureInfo.InvariantCulture);
                        // When the confirmed driver differs from the plan's current driver, a
                        // driver swap may have happened. It is accepted only if the next stint is
                        // planned for that driver.
                        if (!string.IsNullOrWhiteSpace(confirmedTeamDriver) &&
                            !string.Equals(confirmedTeamDriver, plannedDriver,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            // The candidate stint is completed + 1, capped at Count − 1, with
                            // Count defaulting to 1. For example, 2 completed stints with a Count
                            // of 6 give 3, while a Count of 3 caps it at 2.
                            int activeStint = Math.Min(
                                _nativePlanCompletedStints + 1,
                                Math.Max(0, PlanInt(_nativePlanView.Value(
                                    "DalroLia.Team.Plan.Count"), 1) - 1));
                            string plannedStintDriver;
                            string plannedStintService;
                            if (_nativePlanView.TryGetStintService(
                                    activeStint, out plannedStintDriver,
                                    out plannedStintService) &&
                                string.Equals(confirmedTeamDriver,
                                    plannedStintDriver,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                double confirmedStart;
                                double confirmedEnd;
                                double previousCheckpoint;
                                if (_nativePlanView.TryGetStintTiming(
                                        activeStint, out confirmedStart,
                                        out confirmedEnd,
                                        out previousCheckpoint))
                                {
                                    // The shift is the time elapsed minus the planned start of
                                    // that stint, clamped to ±86400 s. For example, at 7300 s
                                    // against a planned start of 7200 s the plan moves 100 s
                                    // later.
                                    _nativePlanLiveShiftSeconds = Math.Max(
                                        -86400d,
                                        Math.Min(86400d,
                                            clockElapsedSeconds -
                                            confirmedStart));
                                }
                                _nativePlanCompletedStints = Math.Max(
                                    _nativePlanCompletedStints, activeStint);
                                nativePlanPlanChanged = true;
                            }
                        }
                        // Tracking arms only once the car is outside the pit after having been on
                        // track. If the car was in the pit when tracking armed, the completed
                        // stint count is recomputed from a fresh load at the elapsed time.
                        if (!_nativePlanPitTrackingArmed)
                        {
                            if (!rawInPit && _nativePlanOnTrackSeen)
                            {
                                _nativePlanPitTrackingArmed = true;
                                if (_nativePlanWasInPit)
                                {
                                    _nativePlanView.Load(
                                        packet, _nativePlanEvent,
                                        _nativePlanTeam, _nativePlanPage,
                                        elapsedSeconds);
                                    int currentStopNumber = Convert.ToInt32(
                                        _nativePlanView.Value(
                                            "DalroLia.Team.Plan.CurrentNumber") ??
                                        (object)0,
                                        CultureInfo.InvariantCulture);
                                    _nativePlanCompletedStints = Math.Max(0,
                                        currentStopNumber - 1);
                                }
                                nativePlanPlanChanged = true;
                            }
                        }
                        else if (NativePlanView.ShouldAcceptPitEntry(
                            _nativePlanPitTrackingArmed,
                            _nativePlanWasInPit, rawInPit,
                            trafficSpeedKnown, trafficSpeedKmh))
                        {
                            int currentNumber = Convert.ToInt32(
                                _nativePlanView.Value(
                                    "DalroLia.Team.Plan.CurrentNumber") ??
                                (object)0,
                                CultureInfo.InvariantCulture);
                            // The entering stint is CurrentNumber − 1. When that stint has no
                            // timing in the plan, the entry is ignored and no pit state is
                            // recorded.
                            int enteringStint = currentNumber - 1;
                            double enteringStart;
                            double enteringEnd;
                            double enteringPreviousCheckpoint;
                            if (_nativePlanView.TryGetStintTiming(
                                enteringStint, out enteringStart,
                                out enteringEnd,
                                out enteringPreviousCheckpoint))
                            {
                                _nativePlanShiftBeforePit =
                                    _nativePlanLiveShiftSeconds;
                                _nativePlanPitStint = enteringStint;
                                _nativePlanPitEntryElapsedSeconds =
                                    clockElapsedSeconds;
                                // The entry fuel comes from the team frame, or from the local
                                // reader when this computer drives. It stays NaN when neither
                                // gives a finite, non-negative value, and the fuel added at exit
                                // is then marked unreliable.
                                _nativePlanPitEntryFuelLitres = double.NaN;
                                if (nativePlanTelemetry != null &&
                                    !double.IsNaN(nativePlanTelemetry.FuelLitres) &&
                                    !double.IsInfinity(
                                        nativePlanTelemetry.FuelLitres) &&
                                    nativePlanTelemetry.FuelLitres >= 0d)
                                {
                                    _nativePlanPitEntryFuelLitres =
                                        nativePlanTelemetry.FuelLitres;
                                }
                                else if (LocalComputerIsConfirmedDriverLocked() &&
                                    trafficTelemetryReader != null)
                                {
                                    double entryFuel;
                                    if (trafficTelemetryReader.TryReadFuelLitres(out entryFuel) &&
                                        !double.IsNaN(entryFuel) &&
                                        !double.IsInfinity(entryFuel) &&
                                        entryFuel >= 0d)
                                    {
                                        _nativePlanPitEntryFuelLitres = entryFuel;
                                    }
                                }
                                string plannedEntryDriver;
                                string plannedTyres;
                                _nativePlanView.TryGetStintService(
                                    enteringStint, out plannedEntryDriver,
                                    out plannedTyres);
                                // The entry driver is the actual driver when it was reported
                                // within 5 s, otherwise the planned driver. It is compared with
                                // the exit driver to detect a swap.
                                _nativePlanPitEntryDriver =
                                    (DateTime.UtcNow -
                                     _nativePlanActualDriverUtc)
                                    .TotalSeconds <= 5d &&
                                    !string.IsNullOrWhiteSpace(
                                        _nativePlanActualDriver)
                                    ? _nativePlanActualDriver : plannedEntryDriver;
                                _nativePlanPitTyres = plannedTyres ?? "unknown";
                                // The stop starts out as a clean reference. It is marked unclean
                                // by a damage repair or penalty over 0.1 s, by team-frame damage
                                // over 5%, or by local engineer data reporting penalties or damage
                                // over 5. Unclean stops are left out of the pit memory.
                                _nativePlanPitReferenceClean = true;
                                _nativePlanPitDamageRepairSeconds =
                                    ValidLmuSeconds(_nativePlanCurrentDamageRepairSeconds) &&
                                    _nativePlanCurrentDamageRepairSeconds > 0d
                                    ? _nativePlanCurrentDamageRepairSeconds
                                    : double.NaN;
                                IModuleEngineerVoiceReader voiceReader =
                                    _context as IModuleEngineerVoiceReader;
                                if ((ValidLmuSeconds(_nativePlanPitDamageRepairSeconds) &&
                                     _nativePlanPitDamageRepairSeconds > .1d) ||
                                    (ValidLmuSeconds(_nativePlanCurrentPenaltySeconds) &&
                                     _nativePlanCurrentPenaltySeconds > .1d))
                                {
                                    _nativePlanPitReferenceClean = false;
                                }
                                else if (nativePlanTelemetry != null &&
                                    !double.IsNaN(nativePlanTelemetry.DamagePercent) &&
                                    !double.IsInfinity(
                                        nativePlanTelemetry.DamagePercent) &&
                                    nativePlanTelemetry.DamagePercent > 5d)
                                {
                                    _nativePlanPitReferenceClean = false;
                                }
                                else if (LocalComputerIsConfirmedDriverLocked() && voiceReader != null)
                                {
                                    ModuleEngineerVoiceSnapshot voiceSnapshot;
                                    if (voiceReader.TryReadEngineerVoice(
                                            out voiceSnapshot) &&
                                        voiceSnapshot != null &&
                                        (voiceSnapshot.PenaltyCount > 0 ||
                                         voiceSnapshot.CarDamageMaximum > 5d))
                                    {
                                        _nativePlanPitReferenceClean = false;
                                    }
                                }
                                // On entry the shift becomes the time elapsed minus the planned
                                // end of the entering stint. For example, pitting at 3660 s
                                // against a planned end of 3600 s gives +60. The entering stint
                                // then counts as completed.
                                _nativePlanLiveShiftSeconds =
                                    Math.Max(-86400d, Math.Min(86400d,
                                        clockElapsedSeconds - enteringEnd));
                                _nativePlanCompletedStints = Math.Max(
                                    _nativePlanCompletedStints,
                                    enteringStint + 1);
                                nativePlanPlanChanged = true;
                            }
                        }
                        else if (_nativePlanWasInPit && !rawInPit &&
                                 _nativePlanPitStint >= 0)
                        {
                            // The stop time is the elapsed time at exit minus the elapsed time at
                            // entry, floored at 0. For example, 3720 − 3660 gives 60 s.
                            _nativePlanLastPitSeconds = Math.Max(0d,
                                clockElapsedSeconds -
                                _nativePlanPitEntryElapsedSeconds);
                            _nativePlanPitStops++;
                            // A damage repair of at least 1 s is stored separately, even for an
                            // unclean stop. A storage failure is only logged, so the exit handling
                            // continues.
                            if (_pitStopMemoryStore != null &&
                                LocalComputerIsConfirmedDriverLocked() &&
                                ValidLmuSeconds(_nativePlanPitDamageRepairSeconds) &&
                                _nativePlanPitDamageRepairSeconds >= 1d)
                            {
                                try
                                {
                                    _pitStopMemoryStore.RecordDamageRepair(
                                        _nativePlanTrackKey, _nativePlanVehicleKey,
                                        _nativePlanPitDamageRepairSeconds,
                                        DateTime.UtcNow.Ticks);
                                }
                                catch (Exception ex)
                                {
                                    if (_context != null && _context.Logger != null)
                                    {
                                        _context.Logger.Warning("Schadehersteltijd kon niet apart worden opgeslagen: " + ex.Message);
                                    }
                                }
                            }
                            if (_nativePlanPitReferenceClean &&
                                LocalComputerIsConfirmedDriverLocked() && _pitStopMemoryStore != null)
                            {
                                try
                                {
                                    // The exit fuel comes from the team frame, or from the local
                                    // reader only when there is no frame. A NaN or negative
                                    // reading makes the fuel figure unreliable.
                                    double exitFuel = nativePlanTelemetry == null
                                        ? double.NaN : nativePlanTelemetry.FuelLitres;
                                    if (nativePlanTelemetry == null &&
                                        LocalComputerIsConfirmedDriverLocked() &&
                                        trafficTelemetryReader != null)
                                        trafficTelemetryReader.TryReadFuelLitres(out exitFuel);
                                    bool fuelReliable =
                                        !double.IsNaN(
                                            _nativePlanPitEntryFuelLitres) &&
                                        !double.IsNaN(exitFuel) &&
                                        !double.IsInfinity(exitFuel) &&
                                        exitFuel >= 0d;
                                    // The fuel added is the exit fuel minus the entry fuel,
                                    // floored at 0. For example, 12.5 L in and 60.0 L out give
                                    // 47.5 L.
                                    double fuelAdded = fuelReliable
                                        ? Math.Max(0d,
                                            exitFuel -
                                            _nativePlanPitEntryFuelLitres)
                                        : double.NaN;
                                    // A driver change is claimed only when both the entry and exit
                                    // drivers are known. They are compared trimmed and ignoring
                                    // case, and the exit driver must have been reported within 5
                                    // s.
                                    string exitDriver =
                                        (DateTime.UtcNow -
                                         _nativePlanActualDriverUtc)
                                        .TotalSeconds <= 5d
                                        ? _nativePlanActualDriver : null;
                                    bool driverKnown =
                                        !string.IsNullOrWhiteSpace(
                                            _nativePlanPitEntryDriver) &&
                                        !string.IsNullOrWhiteSpace(exitDriver);
                                    bool driverChanged =
                                        driverKnown && !string.Equals(
                                            _nativePlanPitEntryDriver.Trim(),
                                            exitDriver.Trim(),
                                            StringComparison.OrdinalIgnoreCase);
                                    _pitStopMemoryStore.Record(
                                        _nativePlanTrackKey,
                                        _nativePlanVehicleKey,
                                        _nativePlanLastPitSeconds, fuelAdded,
                                        fuelReliable, _nativePlanPitTyres,
                                        driverKnown, driverChanged,
                                        DateTime.UtcNow.Ticks);
                                }
                                catch (Exception ex)
                                {
                                    if (_context != null && _context.Logger != null)
                                        _context.Logger.Warning(
                                            "Pitgeheugen kon deze stop niet opslaan: " +
                                            ex.Message);
                                }
                            }
                            double oldStart;
                            double oldEnd;
                            double oldPreviousCheckpoint;
                            // The pit delta against the previous checkpoint is updated only when
                            // the pit stint has a timing. The race report observes every exit,
                            // with NaN as the checkpoint when there is no timing.
                            bool timings = _nativePlanView.TryGetStintTiming(
                                _nativePlanPitStint, out oldStart,
                                out oldEnd, out oldPreviousCheckpoint);
                            if (timings)
                            {
                                _nativePlanLastPitDeltaSeconds =
                                    NativePlanView.CompletedPitDeltaSeconds(
                                        _nativePlanLastPitSeconds, oldPreviousCheckpoint);
                            }
                            _nativePlanRaceReport.ObservePit(
                                _nativePlanLastPitSeconds,
                                timings ? oldPreviousCheckpoint : double.NaN);
                            double nextStart;
                            double nextEnd;
                            double nextPreviousCheckpoint;
                            // After exit, the shift is measured against the planned start of the
                            // following stint, and the pit stint counts as completed.
                            if (_nativePlanView.TryGetStintTiming(
                                _nativePlanPitStint + 1, out nextStart,
                                out nextEnd, out nextPreviousCheckpoint))
                            {
                                _nativePlanLiveShiftSeconds = Math.Max(
                                    -86400d, Math.Min(86400d,
                                        clockElapsedSeconds - nextStart));
                                _nativePlanCompletedStints = Math.Max(
                                    _nativePlanCompletedStints,
                                    _nativePlanPitStint + 1);
                            }
                            // Clearing the entry fields, and setting the pit stint to −1 in
                            // particular, keeps this exit from being handled again on the next
                            // sample.
                            _nativePlanPitStint = -1;
                            _nativePlanPitEntryElapsedSeconds = double.NaN;
                            _nativePlanPitEntryFuelLitres = double.NaN;
                            _nativePlanPitEntryDriver = null;
                            _nativePlanPitTyres = "unknown";
                            _nativePlanPitReferenceClean = true;
                            _nativePlanPitDamageRepairSeconds = double.NaN;
                            nativePlanPlanChanged = true;
                        }
                        // The previous pit state is updated on every initialised sample with a
                        // known pit state, so each entry and exit is detected as a change between
                        // samples.
                        _nativePlanWasInPit = rawInPit;
                    }
                    // The view is reloaded only when the stints or the shift changed. The
                    // pit-operational flag is recomputed here because tracking may have armed
                    // during this run.
                    if (nativePlanPlanChanged)
                        _nativePlanView.Load(packet, _nativePlanEvent,
                            _nativePlanTeam, _nativePlanPage, elapsedSeconds,
                            _nativePlanLiveShiftSeconds,
                            _nativePlanCompletedStints,
                            rawPitKnown && _nativePlanPitTrackingArmed,
                            rawInPit, _nativePlanPitStint,
                            _nativePlanPitEntryElapsedSeconds,
                            _nativePlanLastPitDeltaSeconds);
                }
                // The previous clock is updated only when a clock was known, so a missing sample
                // keeps the last real value for the reset and finish checks.
                _nativePlanPreviousRaceTimeLeft = raceTimeLeft.Value;
            }
            // The automatic data is refreshed after all pit and finish decisions, and the packet
            // is stored last.
            ApplyNativePlanAutomaticDataLocked(nativePlanSessionType,
                nativePlanSessionKnown, nativePlanRaceSession, raceTimeLeft,
                rawInPit, telemetryFresh, telemetryAge);
            _nativePlanPacket = packet;
        }

        /// <summary>
        /// Runs inside lock(_sync) and acts only when this computer is the confirmed driver. It
        /// rebuilds the traffic snapshot and stamps the actual driver. It also advances the
        /// telemetry freshness read by RefreshNativePlanLocked.
        /// </summary>
        public void UpdateTeamLeaderboard(ModuleTeamLeaderboardSnapshot snapshot)
        {
            lock (_sync)
            {
                bool trafficLocalDriver = LocalComputerIsConfirmedDriverLocked();
                if (trafficLocalDriver && snapshot != null && snapshot.Cars != null)
                {
                    List<NativePlanTrafficCar> traffic =
                        new List<NativePlanTrafficCar>();
                    foreach (ModuleTeamLeaderboardCar car in snapshot.Cars)
                    {
                        // Null cars are skipped and at most 64 cars are kept. Later cars are
                        // ignored.
                        if (car == null || traffic.Count >= 64) continue;
                        // Negative positions are floored at 0, missing lap and gap times become
                        // NaN, and driver names are trimmed or set to empty.
                        traffic.Add(new NativePlanTrafficCar()
                        {
                            IsPlayer = car.IsPlayer,
                            InPitLane = car.InPitLane,
                            Position = Math.Max(0, car.Position),
                            ClassPosition =
                                Math.Max(0, car.ClassPosition),
                            Driver = string.IsNullOrWhiteSpace(car.Driver)
                                ? string.Empty : car.Driver.Trim(),
                            GapToLeaderSeconds =
                                car.GapToLeaderSeconds.HasValue
                                ? car.GapToLeaderSeconds.Value : double.NaN,
                            LastLapSeconds = car.LastLapSeconds.HasValue
                                ? car.LastLapSeconds.Value : double.NaN,
                            BestLapSeconds = car.BestLapSeconds.HasValue
                                ? car.BestLapSeconds.Value : double.NaN
                        });
                    }
                    DateTime nativeNow = DateTime.UtcNow;
                    // The same rule as TouchNativePlanTelemetryLocked applies: an unset time
                    // counts as now, and more than 2 s ahead is pulled back to now.
                    DateTime nativeTimestamp =
                        snapshot.TimestampUtc == DateTime.MinValue
                        ? nativeNow : snapshot.TimestampUtc;
                    if (nativeTimestamp > nativeNow.AddSeconds(2d))
                        nativeTimestamp = nativeNow;
                    _nativePlanTraffic = new NativePlanTrafficSnapshot()
                    {
                        Cars = traffic.ToArray()
                    };
                    _nativePlanTrafficUtc = nativeTimestamp;
                }
                if (trafficLocalDriver && snapshot != null && snapshot.Cars != null)
                {
                    // Only the first player car with a driver name counts. It refreshes the
                    // telemetry stamp and records the actual driver with the snapshot time, or now
                    // when that time is unset.
                    foreach (ModuleTeamLeaderboardCar driverCar in snapshot.Cars)
                    {
                        if (driverCar == null || !driverCar.IsPlayer ||
                            string.IsNullOrWhiteSpace(driverCar.Driver)) continue;
                        TouchNativePlanTelemetryLocked(snapshot.TimestampUtc);
                        _nativePlanActualDriver = driverCar.Driver.Trim();
                        _nativePlanActualDriverUtc =
                            snapshot.TimestampUtc == DateTime.MinValue
                                ? DateTime.UtcNow : snapshot.TimestampUtc;
                        break;
                    }
                }
                // An empty car list leaves the previous team cars in place.
                if (trafficLocalDriver && snapshot != null &&
                    snapshot.Cars != null && snapshot.Cars.Count > 0)
                {
                    _latestTeamCars = NormalizeCarsSnapshot(snapshot);
                }
            }
        }
    }
}
