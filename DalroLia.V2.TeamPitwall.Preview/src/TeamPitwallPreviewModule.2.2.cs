/*
 * Builds the automatic data that feeds the native stint plan view on each update, and keeps the
 * per-lap pace state that this data depends on. The main method copies cached session, driver,
 * traffic and timing fields into a NativePlanAutomaticData and narrows the driver roster. When
 * telemetry is stale it applies only remembered pit-stop data and returns early. When telemetry is
 * fresh it merges context readers with the shared telemetry snapshot, with the snapshot winning,
 * then derives fuel, tyre, flag and LMU strategy values. On each new lap it feeds live trend, race
 * report and driver comparison, and persists pace and strategy to the pit-stop memory store. The
 * other two methods queue a one-time reset of a finished shared plan and read LMU service
 * estimates and stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview {
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule,
        IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule,
        IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule,
        IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink {
        /// <summary>
        /// Takes the caller's session facts, merges them with cached fields and local telemetry,
        /// and hands the result to _nativePlanView.ApplyAutomaticData. A null raceTimeLeft becomes
        /// double.NaN wherever it is passed on. The stale path returns after the view and alerts
        /// are refreshed. The fresh path also advances the pace baseline fields, so it must run
        /// once per update in time order for lap deltas to make sense.
        /// </summary>
        private void ApplyNativePlanAutomaticDataLocked(
            string sessionType,
            bool sessionKnown,
            bool raceSession,
            double? raceTimeLeft,
            bool inPitLane,
            bool telemetryFresh,
            double telemetryAgeSeconds) {
            // ActualDriver is kept only if it was reported at most 5 seconds ago: an update 3 s
            // old passes, one 7 s old gives null. TrafficAgeSeconds is NaN while
            // _nativePlanTrafficUtc still holds DateTime.MinValue, meaning no traffic has arrived
            // yet, and is clamped at zero otherwise. RaceDurationSeconds is NaN unless this is a
            // race and the race clock start was marked reliable.
            NativePlanAutomaticData data = new NativePlanAutomaticData {
                TelemetryFresh = telemetryFresh,
                TelemetryAgeSeconds = telemetryAgeSeconds,
                RaceFinished = _nativePlanRaceFinished,
                SessionKnown = sessionKnown,
                SessionType = sessionType,
                RaceSession = raceSession,
                RaceDurationSeconds = raceSession && _nativePlanRaceDurationReliable ?
                    _nativePlanRaceClockStartTimeLeft : double.NaN,
                RaceTimeLeftSeconds = raceTimeLeft.HasValue ? raceTimeLeft.Value : double.NaN,
                InPitLane = inPitLane,
                TrackKey = _nativePlanTrackKey,
                VehicleKey = _nativePlanVehicleKey,
                ActualDriver = (DateTime.UtcNow - _nativePlanActualDriverUtc).TotalSeconds <= 5.0 ?
                    _nativePlanActualDriver : null,
                PitStops = _nativePlanPitStops,
                LastPitSeconds = _nativePlanLastPitSeconds,
                Traffic = _nativePlanTraffic,
                TrafficAgeSeconds = _nativePlanTrafficUtc == DateTime.MinValue ? double.NaN :
                    Math.Max(0.0, (DateTime.UtcNow - _nativePlanTrafficUtc).TotalSeconds)
            };
            // First driver-time snapshot; the fresh path replaces it after the tracker has
            // observed this update.
            if (_nativeDriverTimeTracker != null) {
                data.DriverTime = _nativeDriverTimeTracker.Snapshot();
            }
            // Evaluated once here and reused below as localComputer, so all context reader calls
            // in this update share one decision about whether this machine drives.
            bool localComputerIsConfirmedDriver = LocalComputerIsConfirmedDriverLocked();
            // The effective roster is built from the plan roster plus the actual driver. The
            // visible roster narrows it further by telemetry freshness and race-finished state,
            // and is used only for display-level snapshots.
            IList<string> effectiveRoster = EffectiveRaceRoster(
                _nativePlanView.RosterDrivers(),
                data.ActualDriver,
                localComputerIsConfirmedDriver);
            IList<string> visibleRoster = VisibleRaceRoster(
                effectiveRoster,
                telemetryFresh,
                _nativePlanRaceFinished);
            // With nobody visible, an empty driver-time snapshot replaces the tracker's snapshot
            // so no stale driver times are shown.
            if (visibleRoster.Count == 0) {
                data.DriverTime = new NativePlanDriverTimeSnapshot();
            }
            // The actual driver is passed only with fresh telemetry. Otherwise the comparison
            // snapshot marks no one as active. The fresh path later resets the roster to the
            // effective one.
            _nativePlanDriverComparison.SetRoster(visibleRoster);
            data.DriverComparison = _nativePlanDriverComparison.Snapshot(
                visibleRoster,
                telemetryFresh ? data.ActualDriver : null);
            // With stale telemetry nobody may be shown as driving, so the active name is cleared
            // and every non-null entry is marked inactive.
            if (!telemetryFresh && data.DriverTime != null) {
                data.DriverTime.ActiveName = string.Empty;
                if (data.DriverTime.Drivers != null) {
                    foreach (NativePlanDriverTimeEntry entry in data.DriverTime.Drivers) {
                        if (entry != null) {
                            entry.Active = false;
                        }
                    }
                }
            }
            if (!telemetryFresh) {
                // Geen live data: verouderde telemetrie mag niet de actieve coureur,
                // wegen, brandstof, banden of de prognosebasis beinvloeden.
                if (!_onlineTeamFeed.Running && _pitStopMemoryStore != null) {
                    // Remembered values are applied only while the online team feed is not
                    // running. The proposal and alert are still recomputed so the view stays
                    // consistent, but pace baselines are not advanced on stale data.
                    ApplyMemorySnapshot(
                        data,
                        _pitStopMemoryStore.Lookup(data.TrackKey, data.VehicleKey));
                }
                _nativePlanView.ApplyAutomaticData(data);
                UpdateNativePlanProposalLocked();
                UpdateNativePlanActionAlertLocked();
                return;
            }

            // Vanaf dit punt is de lokale telemetrie gegarandeerd vers. Alle invoerwaarden
            // hieronder komen daarom uit de eigen machine.
            TeamPitwallStateSnapshot liveSnapshot = _state == null ? null :
                _state.GetSnapshot(DateTime.UtcNow);
            // Snapshot telemetry is used only when the shared state itself reports fresh data;
            // otherwise localTelemetry is null and only the readers below contribute.
            TeamTelemetryFrame localTelemetry = liveSnapshot != null && liveSnapshot.DataFresh ?
                liveSnapshot.Telemetry : null;

            // Scratch out-values shared by the TryRead calls below; each value is copied into data
            // only when the read succeeds.
            int intValue;
            double doubleValue;
            // Every context reader below is consulted only when this machine is the confirmed
            // driver, so another machine's game data never enters the plan.
            bool localComputer = localComputerIsConfirmedDriver;
            IModuleStrategyTelemetryReader localStrategyTelemetry =
                _context as IModuleStrategyTelemetryReader;
            // Strategy readers supply total laps and tank capacity. Snapshot values further down
            // overwrite them when valid.
            if (localComputer && localStrategyTelemetry != null) {
                if (localStrategyTelemetry.TryReadTotalLaps(out intValue)) {
                    data.TotalLaps = intValue;
                }
                if (localStrategyTelemetry.TryReadMaxFuelLitres(out doubleValue)) {
                    data.MaxFuelLitres = doubleValue;
                }
            }
            // The basic telemetry reader supplies lap and fuel. Fuel per lap is accepted only when
            // finite and positive, so a zero or NaN rate leaves room for the estimator fallback.
            IModuleTelemetryReader telemetry = _context as IModuleTelemetryReader;
            if (localComputer && telemetry != null) {
                if (telemetry.TryReadCurrentLap(out intValue)) {
                    data.CurrentLap = intValue;
                }
                if (telemetry.TryReadFuelLitres(out doubleValue)) {
                    data.FuelLitres = doubleValue;
                }
                if (telemetry.TryReadFuelPerLap(out doubleValue) && !double.IsNaN(doubleValue) &&
                    !double.IsInfinity(doubleValue) && doubleValue > 0.0) {
                    data.FuelPerLap = doubleValue;
                }
            }
            // Verse LMU-waarden uit de gedeelde telemetrie gaan voor; de readers vullen
            // alleen ontbrekende waarden aan.
            if (localTelemetry != null) {
                // CurrentLap arrives as text and is parsed with the invariant culture. Only
                // positive laps override, so a snapshot lap of 0 keeps the reader's value. Fuel
                // litres accepts 0 as a valid empty tank, while fuel per lap, max fuel and total
                // laps must be positive.
                if (int.TryParse(localTelemetry.CurrentLap,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out intValue) && intValue > 0) {
                    data.CurrentLap = intValue;
                }
                if (!double.IsNaN(localTelemetry.FuelLitres) &&
                    !double.IsInfinity(localTelemetry.FuelLitres) &&
                    localTelemetry.FuelLitres >= 0.0) {
                    data.FuelLitres = localTelemetry.FuelLitres;
                }
                if (!double.IsNaN(localTelemetry.FuelPerLap) &&
                    !double.IsInfinity(localTelemetry.FuelPerLap) &&
                    localTelemetry.FuelPerLap > 0.0) {
                    data.FuelPerLap = localTelemetry.FuelPerLap;
                }
                if (!double.IsNaN(localTelemetry.MaxFuelLitres) &&
                    !double.IsInfinity(localTelemetry.MaxFuelLitres) &&
                    localTelemetry.MaxFuelLitres > 0.0) {
                    data.MaxFuelLitres = localTelemetry.MaxFuelLitres;
                }
                if (localTelemetry.TotalLaps > 0) {
                    data.TotalLaps = localTelemetry.TotalLaps;
                }
            }
            // The estimator observes every finite fuel reading, even when a direct rate exists, so
            // its history stays continuous. Its calculated rate is used only when no valid
            // positive FuelPerLap was read.
            double calculatedFuelPerLap;
            if (data.CurrentLap >= 0 && !double.IsNaN(data.FuelLitres) &&
                !double.IsInfinity(data.FuelLitres) &&
                _nativePlanFuelEstimator.Observe(
                    data.CurrentLap,
                    data.FuelLitres,
                    out calculatedFuelPerLap)) {
                if (double.IsNaN(data.FuelPerLap) || double.IsInfinity(data.FuelPerLap) ||
                    data.FuelPerLap <= 0.0) {
                    data.FuelPerLap = calculatedFuelPerLap;
                }
            }
            // The vehicle key prefers the snapshot's car name and falls back to the identity
            // reader. The normalized key is cached in _nativePlanVehicleKey, so later stale
            // updates still carry it into data.VehicleKey and memory lookups.
            IModuleVehicleIdentityReader vehicleIdentity =
                _context as IModuleVehicleIdentityReader;
            if (localTelemetry != null && !string.IsNullOrWhiteSpace(localTelemetry.CarName)) {
                _nativePlanVehicleKey = NativePlanIdentity.Vehicle(localTelemetry.CarName);
                data.VehicleKey = _nativePlanVehicleKey;
            } else {
                string liveVehicleKey;
                if (localComputer && vehicleIdentity != null &&
                    vehicleIdentity.TryReadVehicleKey(out liveVehicleKey) &&
                    !string.IsNullOrWhiteSpace(liveVehicleKey)) {
                    _nativePlanVehicleKey = NativePlanIdentity.Vehicle(liveVehicleKey);
                    data.VehicleKey = _nativePlanVehicleKey;
                }
            }
            IModuleLapTimeTelemetryReader lapTiming =
                _context as IModuleLapTimeTelemetryReader;
            double timingValue;
            // Lap times come from the reader first; snapshot values overwrite them only when
            // finite and positive.
            if (localComputer && lapTiming != null) {
                if (lapTiming.TryReadLastLapSeconds(out timingValue)) {
                    data.LastLapSeconds = timingValue;
                }
                if (lapTiming.TryReadBestLapSeconds(out timingValue)) {
                    data.BestLapSeconds = timingValue;
                }
            }
            if (localTelemetry != null) {
                if (!double.IsNaN(localTelemetry.LastLapSeconds) &&
                    !double.IsInfinity(localTelemetry.LastLapSeconds) &&
                    localTelemetry.LastLapSeconds > 0.0) {
                    data.LastLapSeconds = localTelemetry.LastLapSeconds;
                }
                if (!double.IsNaN(localTelemetry.BestLapSeconds) &&
                    !double.IsInfinity(localTelemetry.BestLapSeconds) &&
                    localTelemetry.BestLapSeconds > 0.0) {
                    data.BestLapSeconds = localTelemetry.BestLapSeconds;
                }
            }
            // Virtual energy starts as NaN meaning unknown. Percent is written to data only when
            // known, so a default already in data survives. Per-lap use and laps remaining are
            // always written, NaN included. Snapshot percent must lie within 0 to 100.
            double virtualEnergyPercent = double.NaN;
            double virtualEnergyPerLap = double.NaN;
            double virtualEnergyLaps = double.NaN;
            if (localComputer) {
                ReadVirtualEnergyLocked(
                    out virtualEnergyPercent,
                    out virtualEnergyPerLap,
                    out virtualEnergyLaps);
            }
            if (localTelemetry != null) {
                if (!double.IsNaN(localTelemetry.VirtualEnergyPercent) &&
                    !double.IsInfinity(localTelemetry.VirtualEnergyPercent) &&
                    localTelemetry.VirtualEnergyPercent >= 0.0 &&
                    localTelemetry.VirtualEnergyPercent <= 100.0) {
                    virtualEnergyPercent = localTelemetry.VirtualEnergyPercent;
                }
                if (!double.IsNaN(localTelemetry.VirtualEnergyPerLap) &&
                    !double.IsInfinity(localTelemetry.VirtualEnergyPerLap) &&
                    localTelemetry.VirtualEnergyPerLap > 0.0) {
                    virtualEnergyPerLap = localTelemetry.VirtualEnergyPerLap;
                }
                if (!double.IsNaN(localTelemetry.VirtualEnergyLapsRemaining) &&
                    !double.IsInfinity(localTelemetry.VirtualEnergyLapsRemaining) &&
                    localTelemetry.VirtualEnergyLapsRemaining >= 0.0) {
                    virtualEnergyLaps = localTelemetry.VirtualEnergyLapsRemaining;
                }
            }
            if (!double.IsNaN(virtualEnergyPercent)) {
                data.VirtualEnergyPercent = virtualEnergyPercent;
            }
            data.VirtualEnergyPerLap = virtualEnergyPerLap;
            data.VirtualEnergyLaps = virtualEnergyLaps;

            ModuleRaceSignalTelemetrySnapshot raceSignals;
            IModuleRaceSignalTelemetryReader raceSignalTelemetry =
                _context as IModuleRaceSignalTelemetryReader;
            // Snapshot session status text wins over the race-signal reader. The match ignores
            // case: "safety" or "full course" sets the safety car, and yellow is true with any
            // safety car or "yellow". For example "Full Course Yellow" sets both. The reader path
            // requires each signal's Available flag. With neither source, both fields keep their
            // defaults.
            if (localTelemetry != null && !string.IsNullOrWhiteSpace(localTelemetry.SessionStatus)) {
                string sessionFlagStatus = localTelemetry.SessionStatus.Trim();
                data.SafetyCarActive =
                    sessionFlagStatus.IndexOf("safety",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sessionFlagStatus.IndexOf("full course",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                data.YellowFlag = data.SafetyCarActive ||
                    sessionFlagStatus.IndexOf("yellow",
                        StringComparison.OrdinalIgnoreCase) >= 0;
            } else if (localComputer &&
                       raceSignalTelemetry != null &&
                       raceSignalTelemetry.TryReadRaceSignals(out raceSignals) &&
                       raceSignals != null) {
                data.SafetyCarActive = raceSignals.SafetyCarAvailable &&
                    raceSignals.SafetyCarActive;
                data.YellowFlag = raceSignals.YellowFlagAvailable &&
                    raceSignals.YellowFlag;
            }
            // Reader tyre data is fetched only for the local driver and is used only when no
            // snapshot telemetry exists.
            ModuleTyreTelemetrySnapshot tyreTelemetry = null;
            IModuleTyreTelemetryReader tyres = _context as IModuleTyreTelemetryReader;
            if (localComputer && tyres != null) {
                tyres.TryReadTyreTelemetry(out tyreTelemetry);
            }
            double averageTyreRemaining;
            if (localTelemetry != null) {
                // The four raw wear values are averaged. An average in 0 to 1.5 is treated as a
                // fraction and scaled to percent: 0.8, 0.8, 0.7 and 0.7 give 0.75, which becomes
                // 75%. The result is kept only within (0, 100], so an average of 1.2 becomes 120
                // and is dropped, and 0 is never stored.
                averageTyreRemaining = (
                    localTelemetry.TyreWearFrontLeftRaw +
                    localTelemetry.TyreWearFrontRightRaw +
                    localTelemetry.TyreWearRearLeftRaw +
                    localTelemetry.TyreWearRearRightRaw) / 4.0;
                if (averageTyreRemaining >= 0.0 && averageTyreRemaining <= 1.5) {
                    averageTyreRemaining *= 100.0;
                }
                if (!double.IsNaN(averageTyreRemaining) &&
                    !double.IsInfinity(averageTyreRemaining) &&
                    averageTyreRemaining > 0.0 &&
                    averageTyreRemaining <= 100.0) {
                    data.TyreRemainingPercent = averageTyreRemaining;
                }
            } else if (tyreTelemetry != null && tyreTelemetry.HasWear) {
                // Same averaging, scaling and range check as the snapshot branch, applied to
                // reader wear that reports HasWear.
                averageTyreRemaining = (
                    tyreTelemetry.WearFrontLeftRaw +
                    tyreTelemetry.WearFrontRightRaw +
                    tyreTelemetry.WearRearLeftRaw +
                    tyreTelemetry.WearRearRightRaw) / 4.0;
                if (averageTyreRemaining >= 0.0 && averageTyreRemaining <= 1.5) {
                    averageTyreRemaining *= 100.0;
                }
                if (!double.IsNaN(averageTyreRemaining) &&
                    !double.IsInfinity(averageTyreRemaining) &&
                    averageTyreRemaining > 0.0 &&
                    averageTyreRemaining <= 100.0) {
                    data.TyreRemainingPercent = averageTyreRemaining;
                }
            }

            // Shared LMU strategy from the snapshot is applied first, so the local reader in
            // ApplyLmuStrategyLocked can overwrite it. The completed stint index is completed
            // stints minus one, floored at -1: 0 stints give -1 and 3 give 2.
            if (localTelemetry != null) {
                ApplySharedLmuStrategyLocked(data, localTelemetry);
            }
            PitStopMemorySnapshot memory = localComputer && _pitStopMemoryStore != null ?
                _pitStopMemoryStore.Lookup(data.TrackKey, data.VehicleKey) : null;
            memory = ApplyLmuStrategyLocked(data, memory, Math.Max(-1, _nativePlanCompletedStints - 1));
            ApplyMemorySnapshot(data, memory);

            // The resolved local driver is the one credited for this update. The lap it helps
            // close is credited to _nativePlanPaceDriver instead.
            string localDriver = ResolveEffectiveRaceDriver(
                effectiveRoster,
                data.ActualDriver);
            // The comparison tracker is told the session identity, lap and time left only in a
            // race with a known session identity.
            if (raceSession && !string.IsNullOrWhiteSpace(_nativePlanSessionIdentity)) {
                _nativePlanDriverComparison.SetSession(
                    _nativePlanSessionIdentity,
                    data.CurrentLap,
                    raceTimeLeft.HasValue ? raceTimeLeft.Value : double.NaN,
                    DateTime.UtcNow);
            }
            _nativePlanDriverComparison.SetRoster(effectiveRoster);
            // When no pace lap has been recorded yet and no driver is stored, the first resolved
            // driver is seeded. While still on the last recorded lap, losing the driver or seeing
            // a different name, compared without case, flags the lap as having changed hands.
            if (_nativePlanPaceDriver == null && _nativePlanLastPaceLap == 0 &&
                !string.IsNullOrWhiteSpace(localDriver)) {
                _nativePlanPaceDriver = localDriver;
            } else if (_nativePlanLastPaceLap > 0 &&
                       data.CurrentLap == _nativePlanLastPaceLap) {
                if (string.IsNullOrWhiteSpace(localDriver) ||
                    !string.Equals(_nativePlanPaceDriver, localDriver,
                        StringComparison.OrdinalIgnoreCase)) {
                    _nativePlanPaceDriverChanged = true;
                }
            }
            // Runs once per lap advance. The lap just completed is CurrentLap - 1, and the stored
            // _nativePlanPace* fields describe the state at its start.
            if (data.CurrentLap > _nativePlanLastPaceLap) {
                bool singleDriver = NativePlanDriverComparisonTracker.IsStableCompletedLapDriver(
                    _nativePlanPaceDriver,
                    localDriver,
                    _nativePlanPaceDriverChanged);
                // A lap counts as clean only if all of these hold: it is a race, one driver drove
                // it, a previous pace lap exists, and the lap advanced by exactly one (5 to 7
                // fails). It must also have been outside the pit lane with no safety car or
                // yellow, and with the pit-stop count unchanged since the baseline.
                bool cleanComparison = raceSession &&
                    singleDriver != false &&
                    _nativePlanLastPaceLap > 0 &&
                    data.CurrentLap == _nativePlanLastPaceLap + 1 &&
                    !inPitLane && !data.SafetyCarActive &&
                    !data.YellowFlag &&
                    _nativePlanPitStops == _nativePlanPacePitStops;
                IModuleEngineerVoiceReader voicePenaltyReader = _context as IModuleEngineerVoiceReader;
                // Snapshot damage above 5% disqualifies the lap. Without snapshot damage, the
                // engineer voice reader disqualifies it on any penalty or damage above 5.
                if (localTelemetry != null && !double.IsNaN(localTelemetry.DamagePercent) &&
                    !double.IsInfinity(localTelemetry.DamagePercent) &&
                    localTelemetry.DamagePercent > 5.0) {
                    cleanComparison = false;
                } else if (localComputer && voicePenaltyReader != null) {
                    ModuleEngineerVoiceSnapshot voiceSnapshot;
                    if (voicePenaltyReader.TryReadEngineerVoice(out voiceSnapshot) &&
                        voiceSnapshot != null) {
                        if (voiceSnapshot.PenaltyCount > 0 ||
                            voiceSnapshot.CarDamageMaximum > 5.0) {
                            cleanComparison = false;
                        }
                    }
                }
                // Usage is taken from the previous baseline only when that baseline was recorded
                // on the immediately preceding lap. For example, 62.4 L then 59.1 L gives 3.3 L
                // used; otherwise the value is NaN.
                double fuelLapUsage = _nativePlanPaceFuelLap == data.CurrentLap - 1 &&
                    !double.IsNaN(_nativePlanPaceFuelLitres) &&
                    !double.IsNaN(data.FuelLitres) ?
                    _nativePlanPaceFuelLitres - data.FuelLitres : double.NaN;
                double tyreLapUsage = _nativePlanPaceTyreLap == data.CurrentLap - 1 &&
                    !double.IsNaN(_nativePlanPaceTyreRemaining) &&
                    !double.IsNaN(data.TyreRemainingPercent) ?
                    _nativePlanPaceTyreRemaining - data.TyreRemainingPercent : double.NaN;
                // Trend and race report receive every completed lap together with its clean flag,
                // so they can tell clean laps from the rest.
                _nativePlanLiveTrend.Observe(
                    data.CurrentLap - 1,
                    cleanComparison,
                    data.LastLapSeconds,
                    fuelLapUsage,
                    tyreLapUsage);
                _nativePlanRaceReport.ObserveLap(
                    data.CurrentLap - 1,
                    cleanComparison,
                    data.LastLapSeconds,
                    fuelLapUsage,
                    tyreLapUsage,
                    data.Traffic,
                    data.TrafficAgeSeconds);
                // For clean laps with a known pace model, the lap time is normalized by removing
                // the fuel-load and tyre-wear effects. For example, 95.0 s with fuel 60 to 57 L
                // gives an average of 58.5 L; at 0.03 s/L that is 1.755 s. Tyres at 80 to 79%
                // remaining average 20.5% used; at 0.05 s per % that is 1.025 s. The adjusted lap
                // is 92.22 s. Negative averages are clamped to zero.
                double comparisonLapSeconds = data.LastLapSeconds;
                bool comparisonAdjusted = false;
                if (cleanComparison && data.PaceModelKnown &&
                    !double.IsNaN(comparisonLapSeconds) &&
                    !double.IsInfinity(comparisonLapSeconds)) {
                    double averageFuelLoad = _nativePlanPaceFuelLap == data.CurrentLap - 1 &&
                        !double.IsNaN(_nativePlanPaceFuelLitres) &&
                        !double.IsNaN(data.FuelLitres) ?
                        (_nativePlanPaceFuelLitres + data.FuelLitres) / 2.0 : double.NaN;
                    double averageTyreUsed = _nativePlanPaceTyreLap == data.CurrentLap - 1 &&
                        !double.IsNaN(_nativePlanPaceTyreRemaining) &&
                        !double.IsNaN(data.TyreRemainingPercent) ?
                        100.0 - (_nativePlanPaceTyreRemaining +
                                 data.TyreRemainingPercent) / 2.0 : double.NaN;
                    if (!double.IsNaN(data.PaceModelFuelSecondsPerLitre) &&
                        !double.IsInfinity(data.PaceModelFuelSecondsPerLitre) &&
                        !double.IsNaN(averageFuelLoad) &&
                        !double.IsInfinity(averageFuelLoad)) {
                        comparisonLapSeconds -= Math.Max(0.0, averageFuelLoad) *
                            data.PaceModelFuelSecondsPerLitre;
                        comparisonAdjusted = true;
                    }
                    if (!double.IsNaN(data.PaceModelTyreSecondsPerPercentUsed) &&
                        !double.IsInfinity(data.PaceModelTyreSecondsPerPercentUsed) &&
                        !double.IsNaN(averageTyreUsed) &&
                        !double.IsInfinity(averageTyreUsed)) {
                        comparisonLapSeconds -= Math.Max(0.0, averageTyreUsed) *
                            data.PaceModelTyreSecondsPerPercentUsed;
                        comparisonAdjusted = true;
                    }
                }
                // The completed lap goes to the driver stored at its start, not the current one.
                // comparisonAdjusted tells the tracker whether the time was normalized.
                _nativePlanDriverComparison.Observe(
                    _nativePlanPaceDriver,
                    data.CurrentLap - 1,
                    cleanComparison,
                    comparisonLapSeconds,
                    fuelLapUsage,
                    tyreLapUsage,
                    comparisonAdjusted);
                // Pace is persisted only for clean laps driven on this machine, with finite lap
                // time and fuel and a known tyre level. Unknown multipliers are stored as 1.0. A
                // store failure is logged and swallowed so the rest of the update still runs.
                if (cleanComparison && LocalComputerIsConfirmedDriverLocked() && _pitStopMemoryStore != null &&
                    !double.IsNaN(data.LastLapSeconds) && !double.IsInfinity(data.LastLapSeconds) &&
                    !double.IsNaN(data.FuelLitres) && !double.IsInfinity(data.FuelLitres) &&
                    !double.IsNaN(data.TyreRemainingPercent)) {
                    try {
                        _pitStopMemoryStore.RecordPace(
                            data.TrackKey,
                            data.VehicleKey,
                            data.CurrentLap - 1,
                            data.LastLapSeconds,
                            data.FuelLitres,
                            fuelLapUsage,
                            data.TyreRemainingPercent,
                            DateTime.UtcNow.Ticks,
                            data.FuelUsageMultiplierKnown ? data.FuelUsageMultiplier : 1.0,
                            data.TyreWearMultiplierKnown ? data.TyreWearMultiplier : 1.0);
                    } catch (Exception ex) {
                        if (_context != null && _context.Logger != null) {
                            _context.Logger.Warning("Pacegeheugen kon deze ronde niet opslaan: " +
                                ex.Message);
                        }
                    }
                }
                // The baseline advances after every lap, clean or not, so the next lap's usage and
                // pit-stop checks start from here. The driver-change flag is reset for the new
                // lap.
                _nativePlanLastPaceLap = data.CurrentLap;
                _nativePlanPacePitStops = _nativePlanPitStops;
                _nativePlanPaceFuelLap = data.CurrentLap;
                _nativePlanPaceFuelLitres = data.FuelLitres;
                _nativePlanPaceTyreLap = data.CurrentLap;
                _nativePlanPaceTyreRemaining = data.TyreRemainingPercent;
                _nativePlanPaceDriver = localDriver;
                _nativePlanPaceDriverChanged = false;
            }
            // The race report is told the planned stint count minus one, floored at zero, with 1
            // given to PlanInt as its fallback. For example, Count 4 passes 3.
            data.LiveTrend = _nativePlanLiveTrend.Snapshot();
            data.DriverComparison = _nativePlanDriverComparison.Snapshot(effectiveRoster, localDriver);
            _nativePlanRaceReport.UpdatePosition(data.Traffic, data.TrafficAgeSeconds);
            data.RaceReport = _nativePlanRaceReport.Snapshot(
                _nativePlanRaceFinished,
                Math.Max(0, PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.Count"), 1) - 1),
                _nativePlanLiveShiftSeconds);
            // The strategy is saved at most once per race, and the flag is set only after a
            // successful save, so a failed save is retried on later updates. The race needs at
            // least 3 clean laps and non-blank track and vehicle keys. The returned memory is
            // applied straight away.
            if (_nativePlanRaceFinished && !_nativePlanStrategyHistorySaved &&
                LocalComputerIsConfirmedDriverLocked() && _pitStopMemoryStore != null && data.RaceReport != null &&
                data.RaceReport.DataKnown && data.RaceReport.CleanLaps >= 3 &&
                !string.IsNullOrWhiteSpace(data.TrackKey) &&
                !string.IsNullOrWhiteSpace(data.VehicleKey)) {
                try {
                    PitStopMemorySnapshot savedMemory = _pitStopMemoryStore.RecordStrategy(
                        data.TrackKey,
                        data.VehicleKey,
                        data.RaceReport,
                        DateTime.UtcNow.Ticks,
                        data.FuelUsageMultiplierKnown ? data.FuelUsageMultiplier : 1.0,
                        data.TyreWearMultiplierKnown ? data.TyreWearMultiplier : 1.0);
                    ApplyMemorySnapshot(data, savedMemory);
                    _nativePlanStrategyHistorySaved = true;
                } catch (Exception ex) {
                    if (_context != null && _context.Logger != null) {
                        _context.Logger.Warning("Strategiekluis kon deze race niet opslaan: " + ex.Message);
                    }
                }
            }
            // A finite positive minimum-minutes value in the plan overrides _minimumDriverMinutes.
            // A conversion failure lands in the catch, so that update skips Observe, keeps the
            // earlier driver-time snapshot and logs a warning.
            if (_nativeDriverTimeTracker != null) {
                try {
                    _nativeDriverTimeTracker.SetRoster(effectiveRoster);
                    double minimumDriverMinutes = _minimumDriverMinutes;
                    object plannedTimeLimit = _nativePlanView.Value(
                        "DalroLia.Team.Plan.MinimumDriverMinutes");
                    if (plannedTimeLimit != null) {
                        double overriddenLimit = Convert.ToDouble(
                            plannedTimeLimit,
                            CultureInfo.InvariantCulture);
                        if (!double.IsNaN(overriddenLimit) &&
                            !double.IsInfinity(overriddenLimit) && overriddenLimit > 0.0) {
                            minimumDriverMinutes = overriddenLimit;
                        }
                    }
                    _nativeDriverTimeTracker.Observe(
                        _nativePlanSessionIdentity,
                        raceSession,
                        telemetryFresh,
                        localDriver,
                        raceTimeLeft.HasValue ? raceTimeLeft.Value : double.NaN,
                        data.CurrentLap,
                        inPitLane,
                        minimumDriverMinutes,
                        DateTime.UtcNow);
                    data.DriverTime = _nativeDriverTimeTracker.Snapshot();
                } catch (Exception ex) {
                    if (_context != null && _context.Logger != null) {
                        _context.Logger.Warning("Coureursrijtijd kon niet worden bijgewerkt: " +
                            ex.Message);
                    }
                }
            }
            // After the view receives the data, a calculated LMU service is queued for the local
            // driver only when the game gave no estimate. Then the proposal, action alert, advice
            // log and finished-plan reset follow.
            _nativePlanView.ApplyAutomaticData(data);
            if (LocalComputerIsConfirmedDriverLocked() && !data.LmuEstimateKnown) {
                TryQueueCalculatedLmuServiceLocked(Math.Max(-1, _nativePlanCompletedStints - 1));
            }
            UpdateNativePlanProposalLocked();
            UpdateNativePlanActionAlertLocked();
            LogNativePlanAdviceLocked(data);
            TryQueueFinishedPlanResetLocked();
        }

        /// <summary>
        /// Queues the reset of a finished shared plan from the confirmed driver's machine. It needs
        /// a finished race, a running plan and at least one planned stint. Unreadable, negative or
        /// already-handled revisions return quietly. The handled revision is stored only when
        /// QueueFinishReset accepts, so a refused queue is tried again on later updates.
        /// </summary>
        private void TryQueueFinishedPlanResetLocked() {
            if (!_nativePlanRaceFinished || !LocalComputerIsConfirmedDriverLocked() ||
                !_nativePlan.Running || PlanInt(
                    _nativePlanView.Value("DalroLia.Team.Plan.Count"), 0) <= 0) {
                return;
            }
            long revision;
            try {
                revision = Convert.ToInt64(
                    _nativePlanView.Value("DalroLia.Team.Plan.Revision"),
                    CultureInfo.InvariantCulture);
            } catch {
                return;
            }
            if (revision < 0L || revision == _nativePlanFinishResetRevision) {
                return;
            }
            if (_nativePlan.QueueFinishReset(revision)) {
                _nativePlanFinishResetRevision = revision;
                if (_context != null && _context.Logger != null) {
                    _context.Logger.Information(
                        "Raceverslag opgeslagen; afgelopen gedeeld stintplan wordt leeggemaakt.");
                }
            }
        }

        /// <summary>
        /// Returns memory unchanged when data is null, this machine is not the confirmed driver or
        /// no LMU snapshot can be read. Otherwise it applies service rules and clears the current
        /// damage and penalty seconds to NaN before re-deriving them. An estimate is accepted only
        /// when total seconds fall within (0, 1800]; invalid damage or penalty parts become 0.
        /// Stops are observed from the local team, and a current estimate of at least 1 s is
        /// queued. When the caller passed null memory, a lookup with the now-current keys is tried.
        /// </summary>
        private PitStopMemorySnapshot ApplyLmuStrategyLocked(
            NativePlanAutomaticData data,
            PitStopMemorySnapshot memory,
            int completedStintIndex) {
            if (data == null) {
                return memory;
            }
            if (!LocalComputerIsConfirmedDriverLocked()) {
                return memory;
            }
            IModuleLmuStrategyReader strategy = _context as IModuleLmuStrategyReader;
            ModuleLmuStrategySnapshot snapshot;
            if (strategy == null || !strategy.TryReadLmuStrategy(out snapshot) ||
                snapshot == null) {
                return memory;
            }
            ApplyLmuServiceRules(data, snapshot);
            _nativePlanCurrentDamageRepairSeconds = double.NaN;
            _nativePlanCurrentPenaltySeconds = double.NaN;
            if (snapshot.EstimateKnown && !double.IsNaN(snapshot.TotalSeconds) &&
                !double.IsInfinity(snapshot.TotalSeconds) && snapshot.TotalSeconds > 0.0 &&
                snapshot.TotalSeconds <= 1800.0) {
                data.LmuEstimateKnown = true;
                data.LmuEstimateTotalSeconds = snapshot.TotalSeconds;
                data.LmuEstimateNormalSeconds = snapshot.NormalServiceSeconds;
                data.LmuEstimateDamageSeconds = ValidLmuSeconds(snapshot.DamageSeconds) ?
                    snapshot.DamageSeconds : 0.0;
                data.LmuEstimatePenaltySeconds = ValidLmuSeconds(snapshot.PenaltySeconds) ?
                    snapshot.PenaltySeconds : 0.0;
                _nativePlanCurrentDamageRepairSeconds = data.LmuEstimateDamageSeconds;
                _nativePlanCurrentPenaltySeconds = data.LmuEstimatePenaltySeconds;
            }
            ModuleLmuStrategyTeam localTeam = FindLocalLmuStrategyTeamLocked(
                snapshot,
                data.ActualDriver);
            if (localTeam != null && localTeam.Stops != null) {
                ObserveLmuStrategyStopsLocked(localTeam.Stops);
                data.PitStops = _nativePlanPitStops;
            }
            if (data.LmuEstimateKnown && ValidLmuSeconds(data.LmuEstimateTotalSeconds) &&
                data.LmuEstimateTotalSeconds >= 1.0) {
                TryQueueCurrentLmuEstimateLocked(data, completedStintIndex, memory);
            }
            return memory == null ?
                (_pitStopMemoryStore == null ? null :
                    _pitStopMemoryStore.Lookup(data.TrackKey, data.VehicleKey)) :
                memory;
        }
    }
}
