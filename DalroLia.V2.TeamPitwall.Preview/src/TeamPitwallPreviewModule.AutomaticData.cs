/*
 * Builds one tick of automatic race data for the native team plan and publishes it to the plan
 * view. A NativePlanAutomaticData record is first filled from the module's own plan fields. When
 * telemetry is stale, lap and consumption tracking are reset and that record is published at once.
 * Otherwise fuel, lap, timing, virtual energy, flag, tyre and damage values are read from local
 * readers on _context (only while this computer is the confirmed driver) and from the selected
 * shared telemetry, and valid shared values replace local ones. Each newly completed lap is scored
 * for clean pace, corrected by the pace model and fed to the trend, race report, driver comparison
 * and pace memory trackers. Strategy history is stored once at race end, driver time is updated,
 * and the proposal, alert and queueing steps run in a fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule :
        IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// Has two paths chosen by telemetryFresh: a stale path that returns early after resetting
        /// per-lap state, and a full path that reads telemetry and advances every lap-based
        /// tracker. The method returns nothing and works only through the module's fields and the
        /// plan view.
        /// </summary>
        private void ApplyNativePlanAutomaticDataLocked(string sessionType, bool sessionKnown, bool raceSession,
            double? raceTimeLeft, bool inPitLane, bool consumptionInPitLane, bool telemetryFresh,
            double telemetryAgeSeconds)
        {
            // Expiry runs before the record is built, so the PitServiceReview snapshot taken below
            // reflects entries as of this tick.
            _nativePlanPitService.Expire(DateTime.UtcNow);
            // The stint dictionaries are copied, so later changes to the module's maps do not
            // alter this record. RaceDurationSeconds is NaN outside a race or while the race clock
            // start is not reliable. ActualDriver is kept only if it was reported within the last
            // 5 s, so a name set 6 s ago gives null. TrafficAgeSeconds is NaN until traffic has
            // been received at least once, and is clamped at 0 if the clock reads earlier than the
            // stored time.
            var data = new NativePlanAutomaticData
            {
                TelemetryFresh = telemetryFresh,
                TelemetryAgeSeconds = telemetryAgeSeconds,
                RaceFinished = _nativePlanRaceFinished,
                SessionKnown = sessionKnown,
                SessionType = sessionType,
                RaceSession = raceSession,
                RaceDurationSeconds = raceSession && _nativePlanRaceDurationReliable
                    ? _nativePlanRaceClockStartTimeLeft
                    : double.NaN,
                RaceTimeLeftSeconds = raceTimeLeft.HasValue ? raceTimeLeft.Value : double.NaN,
                InPitLane = inPitLane,
                ObservedRaceElapsedSeconds = _nativePlanRaceElapsedSeconds,
                LastCompletedStintEndSeconds = _nativePlanLastCompletedStintEndSeconds,
                LastPitExitElapsedSeconds = _nativePlanLastPitExitElapsedSeconds,
                ObservedStintStarts = new Dictionary<int, double>(_nativePlanObservedStintStarts),
                ObservedStintEnds = new Dictionary<int, double>(_nativePlanObservedStintEnds),
                TrackKey = _nativePlanTrackKey,
                VehicleKey = _nativePlanVehicleKey,
                ActualDriver = (DateTime.UtcNow - _nativePlanActualDriverUtc).TotalSeconds <= 5
                    ? _nativePlanActualDriver : null,
                AdviceAcceptedThisRace = _nativePlanAdviceAccepted,
                AdviceRejectedThisRace = _nativePlanAdviceRejected,
                AdviceStartClassPosition = _nativePlanAdviceStartClassPosition,
                PitStops = _nativePlanPitStops,
                LastPitSeconds = _nativePlanLastPitSeconds,
                PitServiceReview = _nativePlanPitService.Snapshot(),
                Traffic = _nativePlanTraffic,
                TrafficAgeSeconds = _nativePlanTrafficUtc == DateTime.MinValue
                    ? double.NaN : Math.Max(0.0, (DateTime.UtcNow - _nativePlanTrafficUtc).TotalSeconds)
            };
            // This is a provisional value: the stale path may blank or deactivate it, and the full
            // path replaces it after the tracker observes this tick.
            if (_nativeDriverTimeTracker != null) data.DriverTime = _nativeDriverTimeTracker.Snapshot();
            var localActualDriver = LocalComputerIsConfirmedDriverLocked();
            // The comparison roster combines the plan view's roster with the reported driver and
            // with whether this computer is the confirmed driver. It feeds driver comparison,
            // driver time and the choice of the effective driver.
            var driverComparisonRoster = EffectiveRaceRoster(_nativePlanView.RosterDrivers(), data.ActualDriver,
                localActualDriver);
            // When the visible roster is empty, driver time is replaced by an empty snapshot, so
            // rows from an earlier roster are not shown.
            var liveComparisonRoster = VisibleRaceRoster(driverComparisonRoster, telemetryFresh, _nativePlanRaceFinished);
            if (liveComparisonRoster.Count == 0) data.DriverTime = new NativePlanDriverTimeSnapshot();
            _nativePlanDriverComparison.SetRoster(liveComparisonRoster);
            // The live driver is passed only while telemetry is fresh, so a stale tick marks
            // nobody as driving in this snapshot. The full path overwrites it later using the full
            // roster.
            data.DriverComparison = _nativePlanDriverComparison.Snapshot(liveComparisonRoster,
                telemetryFresh ? data.ActualDriver : null);
            if (!telemetryFresh && data.DriverTime != null)
            {
                // Historical roster names remain available; no runtime is assigned to a live driver.
                data.DriverTime.ActiveName = string.Empty;
                // Rows are kept but marked inactive, so the table still lists drivers without
                // claiming any of them is in the car.
                if (data.DriverTime.Drivers != null) foreach (var row in data.DriverTime.Drivers) if (row != null) row.Active = false;
            }
            // Stale path: per-lap practice and consumption state are dropped, because lap-to-lap
            // differences across a gap in telemetry would be wrong.
            if (!telemetryFresh)
            {
                _practiceLapTracker.Reset();
                ResetConsumptionLocked();
                // Stored memory is applied here only while the online team feed is not running.
                if (!_onlineTeamFeed.Running && _pitStopMemoryStore != null) ApplyMemorySnapshot(data, _pitStopMemoryStore.Lookup(data.TrackKey, data.VehicleKey));
                _nativePlanView.ApplyAutomaticData(data);
                UpdateNativePlanProposalLocked();
                UpdateNativePlanActionAlertLocked();
                return;
            }
            // Shared telemetry is used only when the state snapshot reports DataFresh; otherwise
            // null is passed and the selection falls back to whatever the local side provides.
            var state = _state == null ? null : _state.GetSnapshot(DateTime.UtcNow);
            var telemetry = SelectAutomaticTelemetrySource(localActualDriver, state != null && state.DataFresh ? state.Telemetry : null);
            // Local telemetry is keyed by the local member, remote telemetry by its
            // source node and driver, so a change of source restarts consumption tracking.
            var consumptionCarKey = localActualDriver
                ? "LOCAL|" + (_memberProfile.Name ?? string.Empty).Trim().ToUpperInvariant()
                : (telemetry == null ? null : "REMOTE|" + state.ActiveSourceNodeId + "|" + (telemetry.DriverName ?? string.Empty).Trim().ToUpperInvariant());
            // Any change of key, including to or from null, restarts consumption tracking. For
            // example, a switch from "LOCAL|…" to "REMOTE|node|…" keeps one car's fuel readings
            // from being compared with another's.
            if (!string.Equals(_nativePlanConsumptionSource, consumptionCarKey, StringComparison.Ordinal))
            {
                ResetConsumptionLocked();
                _nativePlanConsumptionSource = consumptionCarKey;
            }
            // A local car moving before the green flag is treated like a pit stop for consumption.
            var localMovingBeforeGreen = localActualDriver &&
                LocalMovingBeforeGreenLocked(new bool?(raceSession));
            // This single flag feeds both the fuel estimator and the virtual energy reading below,
            // so both treat the same samples as stationary.
            var consumptionStationaryPit = consumptionInPitLane || localMovingBeforeGreen;
            var sessionSource = _context as DalroLia.V2.Contracts.IModuleStrategyTelemetryReader;
            // Local strategy readings are taken only while this computer is the confirmed driver.
            // The shared telemetry block below may replace them.
            if (localActualDriver && sessionSource != null)
            {
                int total;
                double maxFuel;
                if (sessionSource.TryReadTotalLaps(out total)) data.TotalLaps = total;
                if (sessionSource.TryReadMaxFuelLitres(out maxFuel)) data.MaxFuelLitres = maxFuel;
            }
            var telemetrySource = _context as DalroLia.V2.Contracts.IModuleTelemetryReader;
            if (localActualDriver && telemetrySource != null)
            {
                int currentLap;
                double fuel;
                double perLap;
                if (telemetrySource.TryReadCurrentLap(out currentLap)) data.CurrentLap = currentLap;
                if (telemetrySource.TryReadFuelLitres(out fuel)) data.FuelLitres = fuel;
                // A reported burn per lap is kept only if it is finite and positive; otherwise
                // FuelPerLap keeps the value it already had, which the estimator below may fill
                // in.
                if (telemetrySource.TryReadFuelPerLap(out perLap) && !double.IsNaN(perLap) && !double.IsInfinity(perLap) && perLap > 0) data.FuelPerLap = perLap;
            }
            // Shared telemetry wins over the local readers for each field that passes its range
            // check. CurrentLap arrives as text and is parsed with the invariant culture, and only
            // values above 0 are accepted.
            if (telemetry != null)
            {
                int currentLap;
                if (int.TryParse(telemetry.CurrentLap, NumberStyles.Integer, CultureInfo.InvariantCulture, out currentLap) && currentLap > 0)
                    data.CurrentLap = currentLap;
                if (!double.IsNaN(telemetry.FuelLitres) && !double.IsInfinity(telemetry.FuelLitres) && telemetry.FuelLitres >= 0) data.FuelLitres = telemetry.FuelLitres;
                if (!double.IsNaN(telemetry.FuelPerLap) && !double.IsInfinity(telemetry.FuelPerLap) && telemetry.FuelPerLap > 0) data.FuelPerLap = telemetry.FuelPerLap;
                if (!double.IsNaN(telemetry.MaxFuelLitres) && !double.IsInfinity(telemetry.MaxFuelLitres) && telemetry.MaxFuelLitres > 0) data.MaxFuelLitres = telemetry.MaxFuelLitres;
                if (telemetry.TotalLaps > 0) data.TotalLaps = telemetry.TotalLaps;
            }

            // When no source reports a usable fuel burn per lap, fall back to the
            // burn measured from the fall in tank volume between laps.
            double observedFuelPerLap;
            // Because of the && order, the estimator observes every tick that has a lap and a
            // finite fuel level, even when a reported burn already exists. Its result is written
            // only when FuelPerLap is NaN, infinite or not positive.
            if (data.CurrentLap >= 0 && !double.IsNaN(data.FuelLitres) && !double.IsInfinity(data.FuelLitres) &&
                _nativePlanFuelEstimator.Observe(data.CurrentLap, data.FuelLitres, out observedFuelPerLap, consumptionStationaryPit) &&
                (double.IsNaN(data.FuelPerLap) || double.IsInfinity(data.FuelPerLap) || data.FuelPerLap <= 0))
                data.FuelPerLap = observedFuelPerLap;

            var vehicleSource = _context as DalroLia.V2.Contracts.IModuleVehicleIdentityReader;
            // The resolved vehicle key is stored in _nativePlanVehicleKey as well, so later ticks,
            // including stale ones, look up memory under the same key. The shared car name is
            // tried first, and the local reader only when there is no shared telemetry or its name
            // is blank.
            if (telemetry != null && !string.IsNullOrWhiteSpace(telemetry.CarName))
            {
                _nativePlanVehicleKey = NativePlanIdentity.Vehicle(telemetry.CarName);
                data.VehicleKey = _nativePlanVehicleKey;
            }
            else if (localActualDriver && vehicleSource != null)
            {
                string vehicleKey;
                if (vehicleSource.TryReadVehicleKey(out vehicleKey) && !string.IsNullOrWhiteSpace(vehicleKey))
                {
                    _nativePlanVehicleKey = NativePlanIdentity.Vehicle(vehicleKey);
                    data.VehicleKey = _nativePlanVehicleKey;
                }
            }

            var timingSource = _context as DalroLia.V2.Contracts.IModuleLapTimeTelemetryReader;
            if (localActualDriver && timingSource != null)
            {
                double lapSeconds;
                // Local lap times are taken without a range check. The shared values below replace
                // them only when they are finite and positive.
                if (timingSource.TryReadLastLapSeconds(out lapSeconds)) data.LastLapSeconds = lapSeconds;
                if (timingSource.TryReadBestLapSeconds(out lapSeconds)) data.BestLapSeconds = lapSeconds;
            }
            if (telemetry != null)
            {
                if (!double.IsNaN(telemetry.LastLapSeconds) && !double.IsInfinity(telemetry.LastLapSeconds) && telemetry.LastLapSeconds > 0)
                    data.LastLapSeconds = telemetry.LastLapSeconds;
                if (!double.IsNaN(telemetry.BestLapSeconds) && !double.IsInfinity(telemetry.BestLapSeconds) && telemetry.BestLapSeconds > 0)
                    data.BestLapSeconds = telemetry.BestLapSeconds;
            }

            // Local virtual-energy readings come first; valid shared telemetry values replace them.
            double virtualEnergy = double.NaN;
            double virtualEnergyPerLap = double.NaN;
            double virtualEnergyLaps = double.NaN;
            // The local reading uses the same stationary-pit flag as fuel consumption, so pit and
            // pre-green samples are handled alike.
            if (localActualDriver) ReadVirtualEnergyLocked(out virtualEnergy, out virtualEnergyPerLap, out virtualEnergyLaps, new bool?(consumptionStationaryPit));
            if (telemetry != null)
            {
                // Percent is accepted only within 0 to 100; per lap must be positive and laps
                // remaining not negative.
                if (!double.IsNaN(telemetry.VirtualEnergyPercent) && !double.IsInfinity(telemetry.VirtualEnergyPercent) && telemetry.VirtualEnergyPercent >= 0 && telemetry.VirtualEnergyPercent <= 100)
                    virtualEnergy = telemetry.VirtualEnergyPercent;
                if (!double.IsNaN(telemetry.VirtualEnergyPerLap) && !double.IsInfinity(telemetry.VirtualEnergyPerLap) && telemetry.VirtualEnergyPerLap > 0)
                    virtualEnergyPerLap = telemetry.VirtualEnergyPerLap;
                if (!double.IsNaN(telemetry.VirtualEnergyLapsRemaining) && !double.IsInfinity(telemetry.VirtualEnergyLapsRemaining) && telemetry.VirtualEnergyLapsRemaining >= 0)
                    virtualEnergyLaps = telemetry.VirtualEnergyLapsRemaining;
            }

            // Only the percent keeps its earlier value when nothing valid was read. Per-lap use
            // and laps remaining are always assigned, so NaN clears them.
            if (!double.IsNaN(virtualEnergy)) data.VirtualEnergyPercent = virtualEnergy;
            data.VirtualEnergyPerLap = virtualEnergyPerLap;
            data.VirtualEnergyLaps = virtualEnergyLaps;

            var raceSignalSource = _context as DalroLia.V2.Contracts.IModuleRaceSignalTelemetryReader;
            // The flags come from a case-insensitive text match: "safety" or "full course" sets
            // the safety car, and any safety car also sets the yellow flag. Local race signals are
            // used only when there is no shared status text.
            if (telemetry != null && !string.IsNullOrWhiteSpace(telemetry.SessionStatus))
            {
                var status = telemetry.SessionStatus.Trim();
                data.SafetyCarActive = status.IndexOf("safety", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("full course", StringComparison.OrdinalIgnoreCase) >= 0;
                data.YellowFlag = data.SafetyCarActive ||
                    status.IndexOf("yellow", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            else if (localActualDriver && raceSignalSource != null)
            {
                DalroLia.V2.Contracts.ModuleRaceSignalTelemetrySnapshot signals = null;
                // Local signals count only when their timestamp lies within 2 s of now in either
                // direction, and each flag only when the reader marks it as available.
                if (raceSignalSource.TryReadRaceSignals(out signals) && signals != null &&
                    signals.TimestampUtc != DateTime.MinValue &&
                    Math.Abs((DateTime.UtcNow - signals.TimestampUtc).TotalSeconds) <= 2.0)
                {
                    data.SafetyCarActive = signals.SafetyCarAvailable && signals.SafetyCarActive;
                    data.YellowFlag = signals.YellowFlagAvailable && signals.YellowFlag;
                }
            }
            // The tracker reports whether the lap just completed was unsafe, given pre-green
            // movement, pit lane use or a safety car. That result is one of the clean-pace
            // conditions below.
            var completedLapUnsafe = _nativePlanLapQuality.Observe(data.CurrentLap, localMovingBeforeGreen,
                consumptionInPitLane, data.SafetyCarActive);

            DalroLia.V2.Contracts.ModuleTyreTelemetrySnapshot tyreSnapshot = null;
            var tyreSource = _context as DalroLia.V2.Contracts.IModuleTyreTelemetryReader;
            // Local tyre telemetry is read only for the confirmed local driver and is used only
            // when there is no shared telemetry.
            if (localActualDriver && tyreSource != null) tyreSource.TryReadTyreTelemetry(out tyreSnapshot);
            if (telemetry != null)
            {
                // The four raw wear values are averaged. An average from 0 to 1.5 is read as a
                // fraction and scaled, so 0.82 becomes 82 %. The result is kept only within (0,
                // 100], so 1.2 scaled to 120 is dropped and an average of 0 sets nothing.
                var averageWear = (telemetry.TyreWearFrontLeftRaw + telemetry.TyreWearFrontRightRaw +
                    telemetry.TyreWearRearLeftRaw + telemetry.TyreWearRearRightRaw) / 4.0;
                if (averageWear >= 0 && averageWear <= 1.5) averageWear *= 100.0;
                if (!double.IsNaN(averageWear) && !double.IsInfinity(averageWear) && averageWear > 0 && averageWear <= 100)
                    data.TyreRemainingPercent = averageWear;
            }
            else if (tyreSnapshot != null && tyreSnapshot.HasWear)
            {
                var averageWear = (tyreSnapshot.WearFrontLeftRaw + tyreSnapshot.WearFrontRightRaw +
                    tyreSnapshot.WearRearLeftRaw + tyreSnapshot.WearRearRightRaw) / 4.0;
                if (averageWear >= 0 && averageWear <= 1.5) averageWear *= 100.0;
                if (!double.IsNaN(averageWear) && !double.IsInfinity(averageWear) && averageWear > 0 && averageWear <= 100)
                    data.TyreRemainingPercent = averageWear;
            }

            // Shared damage within 0 to 100 is used first. Otherwise, for the local driver, the
            // engineer voice maximum damage is used if it is in the same range.
            if (telemetry != null && !double.IsNaN(telemetry.DamagePercent) && !double.IsInfinity(telemetry.DamagePercent) && telemetry.DamagePercent >= 0 && telemetry.DamagePercent <= 100)
                data.DamagePercent = telemetry.DamagePercent;
            else if (localActualDriver)
            {
                var engineerVoiceSource = _context as DalroLia.V2.Contracts.IModuleEngineerVoiceReader;
                DalroLia.V2.Contracts.ModuleEngineerVoiceSnapshot engineerVoice = null;
                if (engineerVoiceSource != null && engineerVoiceSource.TryReadEngineerVoice(out engineerVoice) &&
                    engineerVoice != null && !double.IsNaN(engineerVoice.CarDamageMaximum) && !double.IsInfinity(engineerVoice.CarDamageMaximum) &&
                    engineerVoice.CarDamageMaximum >= 0 && engineerVoice.CarDamageMaximum <= 100)
                    data.DamagePercent = engineerVoice.CarDamageMaximum;
            }

            if (telemetry != null) ApplySharedLmuStrategyLocked(data, telemetry);

            // Stored history is looked up only for the local driver. The stint index passed on is
            // completed stints minus one, clamped at -1: 0 completed gives -1 and 3 gives 2.
            // ApplyLmuStrategyLocked may return a different snapshot, and that result is what gets
            // applied.
            var historySnapshot = localActualDriver && _pitStopMemoryStore != null ? _pitStopMemoryStore.Lookup(data.TrackKey, data.VehicleKey) : null;
            historySnapshot = ApplyLmuStrategyLocked(data, historySnapshot, Math.Max(-1, _nativePlanCompletedStints - 1));
            ApplyMemorySnapshot(data, historySnapshot);

            var effectiveRaceDriver = ResolveEffectiveRaceDriver(driverComparisonRoster, data.ActualDriver);
            // Session progress is given to the comparison tracker only in a race that has a known
            // session identity.
            if (raceSession && !string.IsNullOrWhiteSpace(_nativePlanSessionIdentity))
                _nativePlanDriverComparison.SetSession(_nativePlanSessionIdentity, data.CurrentLap,
                    raceTimeLeft.HasValue ? raceTimeLeft.Value : double.NaN, DateTime.UtcNow);
            _nativePlanDriverComparison.SetRoster(driverComparisonRoster);
            // The first known driver becomes the pace driver before any lap has been sampled.
            // Later, if the driver changes or disappears while the lap number is unchanged, the
            // flag marks the next completed lap as a driver boundary.
            if (_nativePlanPaceDriver == null && _nativePlanLastPaceLap == 0 && !string.IsNullOrWhiteSpace(effectiveRaceDriver)) _nativePlanPaceDriver = effectiveRaceDriver;
            else if (_nativePlanLastPaceLap > 0 && data.CurrentLap == _nativePlanLastPaceLap &&
                (string.IsNullOrWhiteSpace(effectiveRaceDriver) || !string.Equals(_nativePlanPaceDriver, effectiveRaceDriver, StringComparison.OrdinalIgnoreCase)))
                _nativePlanPaceDriverChanged = true;

            // Lap-based tracking advances only when the lap number rises above the stored one. A
            // lower or equal lap number skips this whole block.
            if (data.CurrentLap > _nativePlanLastPaceLap)
            {
                // LMU may name the new driver earlier than the finished lap. The most recently active
                // driver is the only safe authority for that boundary lap.
                var driverComparisonLapDriver = _nativePlanPaceDriver;
                var driverComparisonLapIdentityStable =
                    NativePlanDriverComparisonTracker.IsStableCompletedLapDriver(
                        driverComparisonLapDriver, effectiveRaceDriver, _nativePlanPaceDriverChanged);
                // Clean pace needs a race, a stable driver, a stored earlier lap, and exactly one
                // lap of progress. For example, last 12 and current 13 qualifies, but a jump to 14
                // does not. It also excludes the pit lane, unsafe laps, a safety car, and any pit
                // stop made since the last sample.
                var cleanRacePace = raceSession && driverComparisonLapIdentityStable && _nativePlanLastPaceLap > 0 && data.CurrentLap == _nativePlanLastPaceLap + 1 &&
                    !inPitLane && !completedLapUnsafe && !data.SafetyCarActive && _nativePlanPitStops == _nativePlanPacePitStops;

                // Damage above 5 % or a penalty means a completed lap
                // sample cannot represent clean race pace.
                var engineerVoiceSource = _context as DalroLia.V2.Contracts.IModuleEngineerVoiceReader;
                if (telemetry != null && !double.IsNaN(telemetry.DamagePercent) && !double.IsInfinity(telemetry.DamagePercent) && telemetry.DamagePercent > 5.0)
                    cleanRacePace = false;
                else if (localActualDriver && engineerVoiceSource != null)
                {
                    DalroLia.V2.Contracts.ModuleEngineerVoiceSnapshot voice = null;
                    if (engineerVoiceSource.TryReadEngineerVoice(out voice) && voice != null &&
                        (voice.PenaltyCount > 0 || voice.CarDamageMaximum > 5.0))
                        cleanRacePace = false;
                }

                // The burn over the completed lap is found only when the stored tank level belongs
                // to the previous lap. For example, 60 L stored at lap 12 and 57.2 L now at lap 13
                // gives 2.8 L. Tyre use is found the same way; otherwise both are NaN.
                var fuelLast = _nativePlanPaceFuelLap == data.CurrentLap - 1 && !double.IsNaN(_nativePlanPaceFuelLitres) && !double.IsNaN(data.FuelLitres) ? _nativePlanPaceFuelLitres - data.FuelLitres : double.NaN;
                var tyreLast = _nativePlanPaceTyreLap == data.CurrentLap - 1 && !double.IsNaN(_nativePlanPaceTyreRemaining) && !double.IsNaN(data.TyreRemainingPercent) ? _nativePlanPaceTyreRemaining - data.TyreRemainingPercent : double.NaN;
                _nativePlanLiveTrend.Observe(data.CurrentLap - 1, cleanRacePace, data.LastLapSeconds, fuelLast, tyreLast);
                _nativePlanRaceReport.ObserveLap(data.CurrentLap - 1, cleanRacePace, data.LastLapSeconds, fuelLast, tyreLast, data.Traffic, data.TrafficAgeSeconds);

                // Judge the completed driver segment against the model that was valid while it was
                // driven. Remove this boundary lap's estimated start-tank and tyre-wear effects so a
                // longer stint from a higher tank or a change from one tyre state to another does not
                // look like a driver pace change. The outgoing driver still owns the whole segment.
                var comparisonLapTimeSeconds = data.LastLapSeconds;
                var comparisonModelApplied = false;
                if (cleanRacePace && data.PaceModelKnown &&
                    !double.IsNaN(comparisonLapTimeSeconds) && !double.IsInfinity(comparisonLapTimeSeconds))
                {
                    // averageFuelLitres is the mean of the tank level at the start and end of the
                    // lap, not the fuel burned. For example (60 + 56) / 2 = 58 L at 0.03 s/L removes
                    // 1.74 s from the lap time.
                    var averageFuelLitres = _nativePlanPaceFuelLap == data.CurrentLap - 1 &&
                        !double.IsNaN(_nativePlanPaceFuelLitres) && !double.IsNaN(data.FuelLitres)
                        ? (_nativePlanPaceFuelLitres + data.FuelLitres) / 2.0 : double.NaN;
                    // Tyre use is 100 minus the mean of the remaining percentages at the lap's
                    // start and end: 90 and 88 give 11 % used.
                    var tyrePercentUsed = _nativePlanPaceTyreLap == data.CurrentLap - 1 &&
                        !double.IsNaN(_nativePlanPaceTyreRemaining) && !double.IsNaN(data.TyreRemainingPercent)
                        ? 100.0 - ((_nativePlanPaceTyreRemaining + data.TyreRemainingPercent) / 2.0) : double.NaN;

                    if (!double.IsNaN(data.PaceModelFuelSecondsPerLitre) && !double.IsInfinity(data.PaceModelFuelSecondsPerLitre) &&
                        !double.IsNaN(averageFuelLitres) && !double.IsInfinity(averageFuelLitres))
                    {
                        // A negative mean is clamped to 0, so the correction never adds time for
                        // fuel.
                        comparisonLapTimeSeconds -= Math.Max(0.0, averageFuelLitres) * data.PaceModelFuelSecondsPerLitre;
                        comparisonModelApplied = true;
                    }
                    if (!double.IsNaN(data.PaceModelTyreSecondsPerPercentUsed) && !double.IsInfinity(data.PaceModelTyreSecondsPerPercentUsed) &&
                        !double.IsNaN(tyrePercentUsed) && !double.IsInfinity(tyrePercentUsed))
                    {
                        // Each correction applies on its own, and comparisonModelApplied records
                        // whether at least one of them changed the time.
                        comparisonLapTimeSeconds -= Math.Max(0.0, tyrePercentUsed) * data.PaceModelTyreSecondsPerPercentUsed;
                        comparisonModelApplied = true;
                    }
                }
                // The lap is credited to the pace driver stored at the previous sample, not to the
                // current effective driver, so the outgoing driver owns the boundary lap.
                _nativePlanDriverComparison.Observe(driverComparisonLapDriver, data.CurrentLap - 1, cleanRacePace,
                    comparisonLapTimeSeconds, fuelLast, tyreLast, comparisonModelApplied);

                // A driver already present in the confirmed plan may contribute observations from their own machine.
                if (cleanRacePace && LocalComputerIsConfirmedDriverLocked() && _pitStopMemoryStore != null &&
                    !double.IsNaN(data.LastLapSeconds) && !double.IsInfinity(data.LastLapSeconds) &&
                    !double.IsNaN(data.FuelLitres) && !double.IsInfinity(data.FuelLitres) &&
                    !double.IsNaN(data.TyreRemainingPercent))
                {
                    try
                    {
                        _pitStopMemoryStore.RecordPace(data.TrackKey, data.VehicleKey, data.CurrentLap - 1, data.LastLapSeconds,
                            data.FuelLitres, fuelLast, data.TyreRemainingPercent, DateTime.UtcNow.Ticks,
                            data.FuelUsageMultiplierKnown ? data.FuelUsageMultiplier : 1.0,
                            data.TyreWearMultiplierKnown ? data.TyreWearMultiplier : 1.0,
                            _nativePlanCurrentTyreCompound);
                    }
                    catch (Exception exception)
                    {
                        if (_context != null && _context.Logger != null) _context.Logger.Warning("Pacegeheugen kon deze ronde niet opslaan: " + exception.Message);
                    }
                }

                // The current values become the baseline for the next completed lap, and the
                // driver-change flag is cleared for the new segment.
                _nativePlanLastPaceLap = data.CurrentLap; _nativePlanPacePitStops = _nativePlanPitStops;
                _nativePlanPaceFuelLap = data.CurrentLap; _nativePlanPaceFuelLitres = data.FuelLitres;
                _nativePlanPaceTyreLap = data.CurrentLap; _nativePlanPaceTyreRemaining = data.TyreRemainingPercent;
                _nativePlanPaceDriver = effectiveRaceDriver; _nativePlanPaceDriverChanged = false;
            }
            data.LiveTrend = _nativePlanLiveTrend.Snapshot();
            // From here on the full comparison roster and the effective driver are used, replacing
            // the live-only snapshot built earlier.
            data.DriverComparison = _nativePlanDriverComparison.Snapshot(driverComparisonRoster, effectiveRaceDriver);
            _nativePlanRaceReport.UpdatePosition(data.Traffic, data.TrafficAgeSeconds);
            // The plan count is read with PlanInt, reduced by one and clamped at 0, so a count of
            // 4 gives 3.
            data.RaceReport = _nativePlanRaceReport.Snapshot(_nativePlanRaceFinished,
                Math.Max(0, PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.Count"), 1) - 1), _nativePlanLiveShiftSeconds);
            // This is called on every tick while the race is marked finished, not just the first
            // one.
            if (_nativePlanRaceFinished) RecordNativePlanRaceEndLocked(data.RaceReport);

            // Strategy history is saved once per race: the saved flag is set only after a
            // successful write, so a failed write is tried again on the next tick. It needs at
            // least 3 clean laps and both the track and vehicle keys.
            if (_nativePlanRaceFinished && !_nativePlanStrategyHistorySaved && LocalComputerIsConfirmedDriverLocked() && _pitStopMemoryStore != null &&
                data.RaceReport != null && data.RaceReport.DataKnown && data.RaceReport.CleanLaps >= 3 &&
                !string.IsNullOrWhiteSpace(data.TrackKey) && !string.IsNullOrWhiteSpace(data.VehicleKey))
            {
                try
                {
                    var strategySnapshot = _pitStopMemoryStore.RecordStrategy(data.TrackKey, data.VehicleKey, data.RaceReport, DateTime.UtcNow.Ticks,
                        data.FuelUsageMultiplierKnown ? data.FuelUsageMultiplier : 1.0,
                        data.TyreWearMultiplierKnown ? data.TyreWearMultiplier : 1.0);
                    // An advice outcome is recorded only if any advice was accepted or rejected.
                    // An unknown final class position is passed as 0.
                    if (_nativePlanAdviceAccepted + _nativePlanAdviceRejected > 0)
                        strategySnapshot = _pitStopMemoryStore.RecordAdviceOutcome(data.TrackKey, data.VehicleKey,
                            _nativePlanAdviceAccepted, _nativePlanAdviceRejected, _nativePlanAdviceStartClassPosition,
                            data.RaceReport.ClassPositionKnown ? data.RaceReport.ClassPosition : 0, DateTime.UtcNow.Ticks);
                    // The snapshot returned by the store is applied to the record at once, so this
                    // tick already shows the updated history.
                    ApplyMemorySnapshot(data, strategySnapshot); data.StrategyHistory = strategySnapshot;
                    _nativePlanStrategyHistorySaved = true;
                }
                catch (Exception exception) { if (_context != null && _context.Logger != null) _context.Logger.Warning("Strategiekluis kon deze race niet opslaan: " + exception.Message); }
            }

            if (_nativeDriverTimeTracker != null)
            {
                try
                {
                    _nativeDriverTimeTracker.SetRoster(driverComparisonRoster);
                    var driverTimeMinimumMinutes = _minimumDriverMinutes;
                    // A finite, positive minimum from the plan view overrides the module's
                    // configured minimum; otherwise _minimumDriverMinutes is used.
                    var driverTimeMinimumValue = _nativePlanView.Value("DalroLia.Team.Plan.MinimumDriverMinutes");
                    if (driverTimeMinimumValue != null)
                    {
                        var parsedDriverTimeMinimum = Convert.ToDouble(driverTimeMinimumValue, CultureInfo.InvariantCulture);
                        if (!double.IsNaN(parsedDriverTimeMinimum) && !double.IsInfinity(parsedDriverTimeMinimum) &&
                            parsedDriverTimeMinimum > 0.0) driverTimeMinimumMinutes = parsedDriverTimeMinimum;
                    }
                    _nativeDriverTimeTracker.Observe(_nativePlanSessionIdentity, raceSession, telemetryFresh,
                        effectiveRaceDriver, raceTimeLeft.HasValue ? raceTimeLeft.Value : double.NaN,
                        data.CurrentLap, inPitLane, driverTimeMinimumMinutes, DateTime.UtcNow);
                    data.DriverTime = _nativeDriverTimeTracker.Snapshot();
                }
                catch (Exception exception)
                {
                    if (_context != null && _context.Logger != null)
                        _context.Logger.Warning("Coureursrijtijd kon niet worden bijgewerkt: " + exception.Message);
                }
            }

            // The view receives the data only after practice learning has run on it.
            UpdatePracticeLearningLocked(data, consumptionInPitLane, DateTime.UtcNow);
            _nativePlanView.ApplyAutomaticData(data);
            // A calculated LMU service is queued only for the confirmed local driver and only
            // while no LMU estimate is known, using the same clamped stint index as above.
            if (LocalComputerIsConfirmedDriverLocked() && !data.LmuEstimateKnown)
                TryQueueCalculatedLmuServiceLocked(Math.Max(-1, _nativePlanCompletedStints - 1));
            // The proposal is updated before its alert and status, and a decision is recorded on
            // every tick in which the proposal is visible.
            UpdateNativePlanProposalLocked();
            UpdateNativePlanActionAlertLocked();
            UpdateNativePlanProposalStatusLocked();
            if (NativePlanProposalVisibleLocked()) RecordNativePlanDecisionLocked("PROPOSAL_AVAILABLE");
            // The continuation, automatic apply, advice logging and finished-plan reset steps run
            // last, after the proposal state for this tick has been settled.
            TryQueueSoloContinuationLocked(data);
            TryApplySafeAutomaticProposalLocked();
            LogNativePlanAdviceLocked(data);
            TryQueueFinishedPlanResetLocked();
        }
    }
}
