/*
 * Copies learned pit-stop, pace, lift-and-coast, brake-zone and strategy-history figures from a
 * PitStopMemorySnapshot into the automatic plan data, rescaling per-lap fuel and tyre values by
 * the session's usage multipliers. It can also seed fuel per lap from previous-session history. It
 * keeps one shared timestamp, _nativePlanTelemetryUtc, which TouchNativePlanTelemetryLocked
 * advances and NativePlanTelemetryFreshLocked reads to judge whether telemetry is still current.
 * The remaining helpers decide whether this computer is the confirmed driver and therefore ignores
 * the remote team frame, accept local content telemetry only when it is fresh and matches the live
 * driver, and build a track key from the content's track and layout.
 */
using System;
using System.Windows.Forms;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        private static void ApplyMemorySnapshot(NativePlanAutomaticData data, PitStopMemorySnapshot memory)
        {
            // A null argument on either side makes the whole copy a no-op, so data keeps its
            // previous values.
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
            data.PitModelRefuelLitresPerSecond = memory.ModelRefuelLitresPerSecond;
            data.PitModelTwoTyreSeconds = memory.ModelTwoTyreSeconds;
            data.PitModelFourTyreSeconds = memory.ModelFourTyreSeconds;
            data.PitModelDriverSwapSeconds = memory.ModelDriverSwapSeconds;
            data.PitModelRmseSeconds = memory.ModelRmseSeconds;
            data.PitModelConfidence = memory.ModelConfidence;
            // An unknown multiplier, or one ValidUsageMultiplier rejects, falls back to 1.0, so
            // the learned values pass through unscaled.
            double fuelMultiplier = data.FuelUsageMultiplierKnown && ValidUsageMultiplier(data.FuelUsageMultiplier)
                ? data.FuelUsageMultiplier : 1.0;
            double tyreMultiplier = data.TyreWearMultiplierKnown && ValidUsageMultiplier(data.TyreWearMultiplier)
                ? data.TyreWearMultiplier : 1.0;
            data.PaceModelKnown = memory.PaceModelKnown;
            data.PaceModelSamples = memory.PaceModelSamples;
            data.PaceModelBaseLapSeconds = memory.PaceModelBaseLapSeconds;
            data.PaceModelFuelSecondsPerLitre = memory.PaceModelFuelSecondsPerLitre;
            data.PaceModelTyreSecondsPerPercentUsed = memory.PaceModelTyreSecondsPerPercentUsed;
            // Only values ValidLmuSeconds accepts are scaled; anything else is copied raw. For
            // example, a wear of 0.5 per lap with a tyre multiplier of 2.0 becomes 1.0.
            data.PaceModelTyreWearPerLap = ValidLmuSeconds(memory.PaceModelTyreWearPerLap)
                ? memory.PaceModelTyreWearPerLap * tyreMultiplier : memory.PaceModelTyreWearPerLap;
            data.PaceModelRmseSeconds = memory.PaceModelRmseSeconds;
            data.PaceModelConfidence = memory.PaceModelConfidence;
            // A null compound list is replaced by an empty array, so readers of
            // LearnedTyreCompounds never get null.
            data.LearnedTyreCompounds = memory.CompoundModels ?? new NativePlanTyreCompoundWear[0];
            data.LiftCoastModelKnown = memory.LiftCoastModelKnown;
            data.LiftCoastModelSamples = memory.LiftCoastModelSamples;
            // With a fuel multiplier of 2.0, a learned baseline of 3.0 litres per lap becomes 6.0.
            data.LiftCoastBaselineFuelPerLap = ValidLmuSeconds(memory.LiftCoastBaselineFuelPerLap)
                ? memory.LiftCoastBaselineFuelPerLap * fuelMultiplier
                : memory.LiftCoastBaselineFuelPerLap;
            // Seconds per litre saved is divided by the fuel multiplier, while the saving amounts
            // are scaled by it.
            data.LiftCoastSecondsPerLitreSaved = fuelMultiplier > 0.0 && ValidLmuSeconds(memory.LiftCoastSecondsPerLitreSaved)
                ? memory.LiftCoastSecondsPerLitreSaved / fuelMultiplier
                : memory.LiftCoastSecondsPerLitreSaved;
            // Scaled in the same direction as the baseline: 0.4 litres with a multiplier of 2.0
            // becomes 0.8, while 0.5 seconds per litre saved becomes 0.25.
            data.LiftCoastMaximumObservedSavingLitres = ValidLmuSeconds(memory.LiftCoastMaximumObservedSavingLitres)
                ? memory.LiftCoastMaximumObservedSavingLitres * fuelMultiplier
                : memory.LiftCoastMaximumObservedSavingLitres;
            data.LiftCoastModelRmseSeconds = memory.LiftCoastModelRmseSeconds;
            data.LiftCoastModelConfidence = memory.LiftCoastModelConfidence;
            data.BrakeZonesKnown = memory.BrakeZonesKnown;
            data.BrakeZoneCount = memory.BrakeZoneCount;
            data.BrakeZone1ProgressPercent = memory.BrakeZone1ProgressPercent;
            data.BrakeZone1Sector = memory.BrakeZone1Sector;
            data.BrakeZone2ProgressPercent = memory.BrakeZone2ProgressPercent;
            data.BrakeZone2Sector = memory.BrakeZone2Sector;
            data.BrakeZone3ProgressPercent = memory.BrakeZone3ProgressPercent;
            data.BrakeZone3Sector = memory.BrakeZone3Sector;
            data.BrakeZoneConfidence = memory.BrakeZoneConfidence;
            // These two scalings change the snapshot object itself, not a copy, before it is
            // stored as data.StrategyHistory.
            if (memory.StrategyHistoryFuelKnown && ValidLmuSeconds(memory.StrategyHistoryFuelPerLap))
                memory.StrategyHistoryFuelPerLap *= fuelMultiplier;
            if (memory.StrategyHistoryTyreKnown && ValidLmuSeconds(memory.StrategyHistoryTyreWearPerLap))
                memory.StrategyHistoryTyreWearPerLap *= tyreMultiplier;
            data.StrategyHistory = memory;
            // Previous-session history only seeds fuel per lap when no valid current estimate exists
            // and the history is not older than 90 days.
            if ((double.IsNaN(data.FuelPerLap) || double.IsInfinity(data.FuelPerLap) || data.FuelPerLap <= 0.0)
                && fuelMultiplier > 0.0
                && memory.StrategyHistoryKnown
                && memory.StrategyHistoryFuelKnown
                && !double.IsNaN(memory.StrategyHistoryFuelPerLap)
                && !double.IsInfinity(memory.StrategyHistoryFuelPerLap)
                && memory.StrategyHistoryFuelPerLap > 0.0
                && !(!double.IsNaN(memory.StrategyHistoryAgeDays) && memory.StrategyHistoryAgeDays > 90.0))
            {
                // Adds a 3% margin to the history value, so 3.0 litres per lap seeds 3.09. An
                // unknown (NaN) age passes the age check, while an age of 91 days blocks seeding.
                data.FuelPerLap = memory.StrategyHistoryFuelPerLap * 1.03;
                data.StrategyHistoryFuelSeeded = true;
            }
        }

        /// <summary>
        /// A MinValue timestamp counts as now, and one more than 2 seconds ahead of the clock is
        /// clamped to now. The stored time only ever moves forward, so an older timestamp arriving
        /// late is ignored.
        /// </summary>
        private void TouchNativePlanTelemetryLocked(DateTime timestampUtc)
        {
            DateTime now = DateTime.UtcNow;
            DateTime observed = timestampUtc == DateTime.MinValue ? now : timestampUtc;
            if (observed > now.AddSeconds(2.0)) observed = now;
            if (observed > _nativePlanTelemetryUtc) _nativePlanTelemetryUtc = observed;
        }

        /// <summary>
        /// Before any touch the age is NaN and the result is false. Otherwise the age is clamped at
        /// zero and counts as fresh up to 3 seconds: 2.5 seconds old is fresh, 3.5 is not.
        /// </summary>
        private bool NativePlanTelemetryFreshLocked(out double ageSeconds)
        {
            if (_nativePlanTelemetryUtc == DateTime.MinValue)
            {
                ageSeconds = double.NaN;
                return false;
            }
            ageSeconds = Math.Max(0.0, (DateTime.UtcNow - _nativePlanTelemetryUtc).TotalSeconds);
            return ageSeconds <= 3.0;
        }

        private bool LocalComputerIsConfirmedDriverLocked()
        {
            // If the context does not implement IModuleDebriefContextReader, or returns no
            // debrief, the result is false. A missing member profile passes a null name to
            // IsLocalDriver.
            var debriefReader = _context as IModuleDebriefContextReader;
            ModuleDebriefContext debrief = debriefReader == null ? null : debriefReader.ReadDebriefContext();
            string localMember = _memberProfile == null ? null : _memberProfile.Name;
            return debrief != null && NativePlanIdentity.IsLocalDriver(
                localMember, debrief.Driver, debrief.IsLiveTelemetry);
        }

        /// <summary>
        /// When this computer is confirmed to drive the active car, the remote team feed is not
        /// used as the automatic telemetry source.
        /// </summary>
        internal static TeamTelemetryFrame SelectAutomaticTelemetrySource(
            bool localComputerIsConfirmedDriver, TeamTelemetryFrame remoteFrame)
        {
            return localComputerIsConfirmedDriver ? null : remoteFrame;
        }

        private bool TryReadLocalContentLocked(
            ModuleDebriefContext live,
            DateTime now,
            out ModuleContentTelemetrySnapshot content)
        {
            // Both the live debrief and the content snapshot must be flagged live or connected,
            // stamped no later than now and no more than 2 seconds old. Content must also carry
            // non-blank track, vehicle and session type, and its player name must match the live
            // driver. The && chain stops early, so content telemetry is not read when the live
            // checks fail. If a later check fails, content may still hold the snapshot that was
            // read, so only the return value says whether it is usable.
            content = null;
            return live != null && live.IsLiveTelemetry && live.TimestampUtc != DateTime.MinValue &&
                live.TimestampUtc <= now && (now - live.TimestampUtc).TotalSeconds <= 2.0 &&
                _contentTelemetry != null && _contentTelemetry.TryReadContentTelemetry(out content) &&
                content != null && content.Connected &&
                content.TimestampUtc != DateTime.MinValue && content.TimestampUtc <= now &&
                (now - content.TimestampUtc).TotalSeconds <= 2.0 &&
                !string.IsNullOrWhiteSpace(content.TrackIdentifier) &&
                !string.IsNullOrWhiteSpace(content.VehicleIdentifier) &&
                !string.IsNullOrWhiteSpace(content.SessionType) &&
                NativePlanIdentity.IsLocalDriver(live.Driver, content.PlayerName, true);
        }

        private static string ContentTrackKey(ModuleContentTelemetrySnapshot content)
        {
            // TrackIdentifier must be non-null because Trim is called on it directly.
            string track = content.TrackIdentifier.Trim();
            // The layout is appended only when it differs from the track ignoring case: track
            // "Spa" with layout "Endurance" gives "Spa|layout=Endurance", while layout "spa"
            // leaves just "Spa".
            if (!string.IsNullOrWhiteSpace(content.LayoutIdentifier) &&
                !string.Equals(track, content.LayoutIdentifier.Trim(), StringComparison.OrdinalIgnoreCase))
                track += "|layout=" + content.LayoutIdentifier.Trim();
            return track;
        }
    }
}
