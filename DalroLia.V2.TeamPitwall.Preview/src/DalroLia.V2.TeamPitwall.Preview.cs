/*
 * Reads local telemetry on each planner update and turns it into three kinds of output:
 * practice-lap evidence, pit-passage and pit-loss diagnostics, and a review of pit service drawn
 * from the strategy snapshot. UpdatePracticeLearningLocked is the main path. It checks that the
 * local driver is confirmed and that the content identity, the debrief frame and the lap quality
 * are fresh. It then builds a blocker list, passes that to UpdatePitLossEvidenceLocked, feeds the
 * practice lap tracker, and stores or looks up practice samples. ApplyLmuStrategyLocked reads the
 * strategy snapshot, drives the pit-service review through UpdatePitServiceReviewLocked, and
 * copies a bounded service estimate into the plan data. Several fields hold the last logged key,
 * sequence or time, so repeated states are not logged twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;


namespace DalroLia.V2.TeamPitwall.Preview
{
    public sealed partial class TeamPitwallPreviewModule : IDalroLiaModule, IDalroLiaActionModule, IDalroLiaActivationPreference, IDalroLiaPropertySource, IDalroLiaDataUpdateModule, IDalroLiaSettingsModule, IDalroLiaChoiceSettingsModule, IDalroLiaSecretSettingsModule, IDalroLiaTextSettingsModule, IDalroLiaTeamLeaderboardInputSink, IDalroLiaTrackMapInputSink
    {
        /// <summary>
        /// Collects practice evidence for the current update. It decides how much of the local data
        /// is trustworthy and records the reasons when it is not. It also runs pit-loss evidence
        /// along the way and finally applies a practice-basis lookup to the data.
        /// </summary>
        private void UpdatePracticeLearningLocked(NativePlanAutomaticData data, bool rawInPit, DateTime now)
        {
            // Clearing these first means an early return or a failure later on leaves the practice
            // outputs unknown instead of carrying over values from the previous update.
            data.PracticePreparationIdentityKnown = false;
            data.PracticeCollectionStatus = null;
            data.PracticeBasisFuelPerLap = double.NaN;
            data.PracticeBasisEnergyPerLap = double.NaN;
            var localConfirmed = LocalComputerIsConfirmedDriverLocked();
            var debrief = _context as IModuleDebriefContextReader;
            var live = localConfirmed && debrief != null ? debrief.ReadDebriefContext() : null;
            // A debrief frame counts as fresh only if its timestamp is set, is not in the future
            // and is at most 2 s old. With now at 12:00:03.0, a frame from 12:00:01.5 (1.5 s)
            // passes and one from 12:00:00.9 (2.1 s) fails.
            var liveFresh = live != null && live.IsLiveTelemetry && live.TimestampUtc != DateTime.MinValue && live.TimestampUtc <= now && (now - live.TimestampUtc).TotalSeconds <= 2.0;
            // Identity starts from the planner's own keys. The driver is taken only from a fresh
            // frame, and the epoch stays empty unless content telemetry is read.
            var trackKey = data.TrackKey; var vehicleKey = data.VehicleKey; var driver = liveFresh ? live.Driver : null; var session = data.SessionType; var epoch = string.Empty;
            var contentOk = true;
            ModuleContentTelemetrySnapshot content = null;
            // When a content source exists, its track, vehicle, session and connection epoch
            // replace the planner keys. If the read fails, contentOk turns false and every later
            // gate that needs it closes.
            if (_contentTelemetry != null)
            {
                contentOk = TryReadLocalContentLocked(live, now, out content);
                if (contentOk) { trackKey = ContentTrackKey(content); vehicleKey = content.VehicleIdentifier.Trim(); session = content.SessionType.Trim(); epoch = content.ConnectionEpoch.ToString(CultureInfo.InvariantCulture); }
            }
            // Weather inputs are NaN unless the debrief frame is fresh and the value is present,
            // so stale readings never enter the practice sample or the lookup.
            var rain = liveFresh && live.RainPercent.HasValue ? live.RainPercent.Value : double.NaN;
            var roadCelsius = liveFresh && live.RoadCelsius.HasValue ? live.RoadCelsius.Value : double.NaN;
            var averageWetness = liveFresh && live.AveragePathWetnessRaw.HasValue ? live.AveragePathWetnessRaw.Value : double.NaN;
            var maximumWetness = liveFresh && live.MaximumPathWetnessRaw.HasValue ? live.MaximumPathWetnessRaw.Value : double.NaN;
            PlannerWeather.Observe(data, live, localConfirmed && contentOk && _contentTelemetry != null && string.Equals(session, data.SessionType, StringComparison.OrdinalIgnoreCase), now);
            // Preparation identity is known only when the local driver is confirmed, content is
            // read, the frame is fresh and the content session matches the planner session
            // (case-insensitive).
            data.PracticePreparationIdentityKnown = localConfirmed && contentOk && liveFresh && _contentTelemetry != null && string.Equals(session, data.SessionType, StringComparison.OrdinalIgnoreCase);

            var qualityReader = _context as IModuleLapQualityTelemetryReader;
            ModuleLapQualityTelemetrySnapshot quality = null;
            var qualityRead = localConfirmed && qualityReader != null && qualityReader.TryReadLapQuality(out quality);
            // Lap quality is fresh only when it was read, reports the same lap as the planner, and
            // is at most 2 s old with a valid timestamp.
            var qualityFresh = qualityRead && quality != null && quality.CurrentLap == data.CurrentLap && quality.TimestampUtc != DateTime.MinValue && quality.TimestampUtc <= now && (now - quality.TimestampUtc).TotalSeconds <= 2.0;

            // Each failed condition adds one code. The debrief frame and the quality source each
            // add at most one, chosen in order, and the codes are joined with " / " for the
            // pit-loss evidence.
            var evidenceBlockers = new List<String>();
            if (!localConfirmed) evidenceBlockers.Add("LOCAL_DRIVER_UNCONFIRMED");
            if (_contentTelemetry == null || !contentOk || content == null) evidenceBlockers.Add("CONTENT_IDENTITY_UNCONFIRMED");
            if (live == null) evidenceBlockers.Add("DEBRIEF_FRAME_MISSING");
            else if (!liveFresh) evidenceBlockers.Add(live.IsLiveTelemetry ? "DEBRIEF_FRAME_STALE" : "DEBRIEF_FRAME_NOT_LIVE");
            if (!qualityRead || quality == null) evidenceBlockers.Add("QUALITY_SOURCE_MISSING");
            else if (quality.CurrentLap != data.CurrentLap) evidenceBlockers.Add("LAP_COUNTER_MISMATCH");
            else if (!qualityFresh) evidenceBlockers.Add("QUALITY_SOURCE_STALE");
            // Pit-loss evidence is optional: if it throws, the tracker is reset and a fresh
            // snapshot is marked as failed, so practice collection continues. It is coherent only
            // when the driver, content, frame and quality are all confirmed and fresh.
            try { UpdatePitLossEvidenceLocked(data, content, quality, live, localConfirmed && contentOk && liveFresh && qualityFresh, now, String.Join(" / ", evidenceBlockers.ToArray())); }
            catch (Exception) { _pitLossEvidenceTracker.Reset(); data.PitLossEvidence = _pitLossEvidenceTracker.Snapshot(); data.PitLossEvidence.Status = "OPTIONAL_EVIDENCE_SOURCE_FAILED"; data.PitLossEvidence.InputBlockers = "OPTIONAL_EVIDENCE_SOURCE_FAILED"; }
            LogPitEvidenceSourceLocked(data.PitLossEvidence, now);
            _pitPassageUiUtc = now;
            // The UI shows the passage summary only while planner telemetry is fresh; otherwise it
            // shows a fixed no-data text.
            _pitPassageUiSummary = data.TelemetryFresh && data.PitLossEvidence != null ? data.PitLossEvidence.PassageSummary : "PITPASSAGE: geen actuele lokale data";

            // The identity joins track, vehicle, trimmed upper-case driver, trimmed upper-case
            // session and epoch with "|". For example, "trk", "car", " ab ", "practice" and epoch
            // 7 give "trk|car|AB|PRACTICE|7".
            var sample = _practiceLapTracker.Observe(new PracticeLapInput
            {
                Utc = now, Identity = String.Join("|", new[] { trackKey ?? String.Empty, vehicleKey ?? String.Empty, (driver ?? String.Empty).Trim().ToUpperInvariant(), (session ?? String.Empty).Trim().ToUpperInvariant(), epoch }),
                Eligible = localConfirmed && contentOk && liveFresh && data.TelemetryFresh && data.SessionKnown && PracticeLapTracker.IsPractice(session) && !String.IsNullOrWhiteSpace(driver) && !String.IsNullOrWhiteSpace(trackKey) && !String.IsNullOrWhiteSpace(vehicleKey),
                QualityKnown = qualityFresh,
                LapValid = qualityFresh && quality.CurrentLapIsValid,
                QualityBlocker = !(qualityRead && quality != null) ? "PRACTICE: LOKALE RONDEKWALITEIT ONTBREEKT" : quality.CurrentLap != data.CurrentLap ? "PRACTICE: RONDETELLERS VERSCHILLEN // lokaal=" + quality.CurrentLap.ToString(CultureInfo.InvariantCulture) + " // planner=" + data.CurrentLap.ToString(CultureInfo.InvariantCulture) : "PRACTICE: RONDEKWALITEIT NIET VERS",
                InPit = rawInPit || (qualityFresh && quality.InPitLane), SafetyCar = data.SafetyCarActive,
                Damage = qualityFresh ? quality.DamagePercent : double.NaN, Lap = data.CurrentLap, LastLapSeconds = data.LastLapSeconds,
                Fuel = data.FuelLitres, Energy = data.VirtualEnergyPercent, TyreRemaining = data.TyreRemainingPercent,
                Rain = rain, RoadCelsius = roadCelsius, AverageWetness = averageWetness, MaximumWetness = maximumWetness,
                RainDetected = liveFresh ? live.RainDetected : null,
                FuelFactor = data.FuelUsageMultiplierKnown ? data.FuelUsageMultiplier : double.NaN,
                TyreFactor = data.TyreWearMultiplierKnown ? data.TyreWearMultiplier : double.NaN
            });
            // A null tracker blocker means laps are being measured, so the status falls back to
            // that message.
            data.PracticeCollectionStatus = _practiceLapTracker.Blocker ?? "PRACTICE: RONDES WORDEN GEMETEN";
            // The memory store is written and read only with a store, a confirmed local driver and
            // fresh telemetry. Otherwise the practice basis stays NaN from the reset at the top.
            if (_pitStopMemoryStore == null || !localConfirmed || !data.TelemetryFresh) return;
            try
            {
                // A sample is returned only when the tracker accepts a lap, and it is recorded
                // under the track and vehicle keys.
                if (sample != null) { _pitStopMemoryStore.RecordPractice(trackKey, vehicleKey, sample); if (_context.Logger != null) _context.Logger.Information("Practicebasis: geschikte ronde " + sample.Lap.ToString(CultureInfo.InvariantCulture) + " beoordeeld; racedata blijft apart."); }
                // The lookup is filtered by the current rain, road temperature, fuel factor and
                // wetness. Without a confirmed content identity an empty snapshot is used instead.
                var lookup = contentOk ? _pitStopMemoryStore.LookupPractice(trackKey, vehicleKey, rain, roadCelsius, data.FuelUsageMultiplierKnown ? data.FuelUsageMultiplier : double.NaN, now, averageWetness, maximumWetness, liveFresh ? live.RainDetected : null) : new PracticeLearningSnapshot();
                var blocker = contentOk ? _practiceLapTracker.Blocker : "PRACTICE: CONTENTIDENTITEIT NIET BEVESTIGD";
                if (PracticeLapTracker.IsPractice(data.SessionType) && !String.IsNullOrEmpty(blocker))
                {
                    // During practice, an empty lookup reports the blocker as its status; a lookup
                    // that already has samples keeps its own status.
                    if (lookup.Samples == 0) lookup.Status = blocker;
                    // Blocker logging needs a changed text and at least 30 s since the last log. A
                    // new blocker 10 s after the previous log is therefore not logged, and a later
                    // update will log it once the 30 s have passed.
                    if (_context.Logger != null && _practiceLoggedBlocker != blocker && (now - _practiceBlockerLogUtc).TotalSeconds >= 30.0) { _context.Logger.Information("Practicebasis geblokkeerd: " + blocker); _practiceLoggedBlocker = blocker; _practiceBlockerLogUtc = now; }
                }
                PracticeLearning.Apply(data, lookup);
            }
            catch (Exception exception) { if (_context.Logger != null) _context.Logger.Warning("Practicebasis kon niet worden verwerkt: " + exception.Message); }
        }

        /// <summary>
        /// Asks the plan to clear itself once per plan revision after the race is finished. This
        /// needs a confirmed local driver, a running plan and a plan count above zero. The revision
        /// is stored only when QueueFinishReset accepts it, so a refused request is tried again on
        /// the next call.
        /// </summary>
        private void TryQueueFinishedPlanResetLocked()
        {
            if (!_nativePlanRaceFinished || !LocalComputerIsConfirmedDriverLocked() || !_nativePlan.Running || PlanInt(_nativePlanView.Value("DalroLia.Team.Plan.Count"), 0) <= 0) return;
            long revision;
            // If the revision value cannot be converted, the method returns quietly and tries
            // again on a later update.
            try { revision = Convert.ToInt64(_nativePlanView.Value("DalroLia.Team.Plan.Revision"), CultureInfo.InvariantCulture); }
            catch { return; }
            if (revision < 0 || revision == _nativePlanFinishResetRevision) return;
            if (_nativePlan.QueueFinishReset(revision))
            {
                _nativePlanFinishResetRevision = revision;
                if (_context != null && _context.Logger != null) _context.Logger.Information("Raceverslag opgeslagen; afgelopen gedeeld stintplan wordt leeggemaakt.");
            }
        }

        /// <summary>
        /// Applies the strategy snapshot to the plan data: pit-service review, service rules, tyre
        /// state, opponent strategy, the service-time estimate and the stop list. It returns the
        /// pit-stop memory it was given, or a store lookup when that is null.
        /// </summary>
        private PitStopMemorySnapshot ApplyLmuStrategyLocked(NativePlanAutomaticData data, PitStopMemorySnapshot memory, int completedStintIndex)
        {
            if (data == null) return memory;
            if (!LocalComputerIsConfirmedDriverLocked())
            {
                // Once the local machine is no longer the confirmed driver, any open pit-service
                // review is cancelled and its snapshot is published.
                _nativePlanPitService.Cancel("ACTIVE_DRIVER_CHANGED");
                data.PitServiceReview = _nativePlanPitService.Snapshot();
                return memory;
            }
            var reader = _context as IModuleLmuStrategyReader;
            ModuleLmuStrategySnapshot strategy = null;
            if (reader == null || !reader.TryReadLmuStrategy(out strategy) || strategy == null)
            {
                // Even without a strategy snapshot the review is updated with null, so its state
                // still advances for this update.
                UpdatePitServiceReviewLocked(data, null);
                return memory;
            }
            UpdatePitServiceReviewLocked(data, strategy);
            ApplyLmuServiceRules(data, strategy);
            _nativePlanCurrentTyreSelectionKnown = strategy.CurrentTyreSelectionKnown;
            // The changed-tyre count is clamped to 0 to 4; for example, 6 becomes 4 and -1 becomes
            // 0.
            _nativePlanCurrentChangedTyres = Math.Max(0, Math.Min(4, strategy.CurrentChangedTyres));
            _nativePlanCurrentTyreCompound = strategy.CurrentTyreCompound;
            // The opponent strategy gets the team leaderboard only while that leaderboard is
            // fresh; otherwise it gets null.
            data.OpponentStrategy = BuildOpponentStrategySnapshot(strategy, FreshOpponentLeaderboard(_latestTeamCars, DateTime.UtcNow) ? _latestTeamCars : null, data.CurrentLap);
            // Repair and penalty times return to NaN unless a valid estimate below replaces them.
            _nativePlanCurrentDamageRepairSeconds = double.NaN;
            _nativePlanCurrentPenaltySeconds = double.NaN;
            // The estimate is accepted only when it is finite, above 0 and at most 1800 s. Invalid
            // damage or penalty parts are stored as 0 rather than rejecting the whole estimate.
            if (strategy.EstimateKnown && !Double.IsNaN(strategy.TotalSeconds) && !Double.IsInfinity(strategy.TotalSeconds) && strategy.TotalSeconds > 0 && strategy.TotalSeconds <= 1800)
            {
                data.LmuEstimateKnown = true;
                data.LmuEstimateTotalSeconds = strategy.TotalSeconds;
                data.LmuEstimateNormalSeconds = strategy.NormalServiceSeconds;
                data.LmuEstimateDamageSeconds = ValidLmuSeconds(strategy.DamageSeconds) ? strategy.DamageSeconds : 0;
                data.LmuEstimatePenaltySeconds = ValidLmuSeconds(strategy.PenaltySeconds) ? strategy.PenaltySeconds : 0;
                _nativePlanCurrentDamageRepairSeconds = data.LmuEstimateDamageSeconds;
                _nativePlanCurrentPenaltySeconds = data.LmuEstimatePenaltySeconds;
            }
            var team = FindLocalLmuStrategyTeamLocked(strategy, data.ActualDriver);
            if (team != null && team.Stops != null)
            {
                ObserveLmuStrategyStopsLocked(team.Stops);
                data.PitStops = _nativePlanPitStops;
            }
            // An estimate is queued only when it is known, valid and at least 1 s long.
            if (data.LmuEstimateKnown && ValidLmuSeconds(data.LmuEstimateTotalSeconds) && data.LmuEstimateTotalSeconds >= 1)
                TryQueueCurrentLmuEstimateLocked(data, completedStintIndex, memory);
            // A null memory falls back to a store lookup by the planner's track and vehicle keys,
            // or to null when there is no store.
            return memory ?? (_pitStopMemoryStore == null ? null : _pitStopMemoryStore.Lookup(data.TrackKey, data.VehicleKey));
        }

        /// <summary>
        /// Builds one pit-loss observation from content, quality, debrief and race-signal data. It
        /// feeds that observation to the tracker, merges both blocker lists into the result, and
        /// logs new passages and sample counts.
        /// </summary>
        private void UpdatePitLossEvidenceLocked(NativePlanAutomaticData data, ModuleContentTelemetrySnapshot content, ModuleLapQualityTelemetrySnapshot quality, ModuleDebriefContext live, bool coherent, DateTime now, string upstreamBlockers)
        {
            ModuleRaceSignalTelemetrySnapshot signal = null; var signalRead = false; var signalFailed = false;
            // Race signals are read only when the upstream inputs are coherent. A throwing reader
            // is noted as a failure instead of stopping the evidence.
            try { var reader = _context as IModuleRaceSignalTelemetryReader; if (coherent && reader != null) signalRead = reader.TryReadRaceSignals(out signal); }
            catch (Exception) { signal = null; signalFailed = true; }
            // Signals are fresh only within 0.5 s and only when yellow-flag and safety-car data
            // are available. Race sessions also need the game phase.
            var signalFresh = signalRead && signal != null && signal.TimestampUtc != DateTime.MinValue && signal.TimestampUtc <= now && (now - signal.TimestampUtc).TotalSeconds <= 0.5 && signal.YellowFlagAvailable && signal.SafetyCarAvailable && (!data.RaceSession || signal.GamePhaseAvailable);
            double speedKmh = Double.NaN;
            var speedReader = _context as IModuleTelemetryReader;
            // Speed is read only for coherent input, and a failed read leaves NaN.
            if (coherent && speedReader != null && !speedReader.TryReadSpeedKmh(out speedKmh)) speedKmh = Double.NaN;
            // The source time is the oldest of the available timestamps. For example, content at
            // 10.2 s, quality at 10.0 s and the frame at 10.1 s give 10.0 s. Without content it
            // stays MinValue.
            var sourceUtc = content == null ? DateTime.MinValue : content.TimestampUtc;
            if (quality != null && quality.TimestampUtc < sourceUtc) sourceUtc = quality.TimestampUtc;
            if (live != null && live.TimestampUtc < sourceUtc) sourceUtc = live.TimestampUtc;
            // The passage source time is captured before signals are included, so only the
            // comparison source time can be lowered by the signal timestamp.
            var passageSourceUtc = sourceUtc; if (signal != null && signal.TimestampUtc < sourceUtc) sourceUtc = signal.TimestampUtc;
            // Only known race and practice sessions are supported.
            var supported = data.SessionKnown && (data.RaceSession || PracticeLapTracker.IsPractice(data.SessionType));
            var movingBeforeGreen = signalFresh && NativePlanLapQuality.IsMovingBeforeGreen(data.RaceSession, signal.GamePhaseAvailable, signal.GamePhase, signal.TimestampUtc, now, speedKmh);
            var blockers = new List<String>();
            if (signalFailed) blockers.Add("OPTIONAL_RACE_SIGNALS_FAILED");
            if (!String.IsNullOrEmpty(upstreamBlockers)) blockers.Add(upstreamBlockers);
            if (!data.TelemetryFresh) blockers.Add("TELEMETRY_STALE");
            if (!supported) blockers.Add("SESSION_UNSUPPORTED_OR_UNKNOWN");
            if (data.RaceFinished) blockers.Add("RACE_FINISHED");
            if (movingBeforeGreen) blockers.Add("BEFORE_GREEN");
            if (content != null && !String.Equals(data.SessionType, content.SessionType, StringComparison.OrdinalIgnoreCase)) blockers.Add("CONTENT_SESSION_MISMATCH");
            // A missing signal is reported differently depending on whether it was skipped because
            // the input was incoherent. A present signal reports each unavailable part separately.
            if (signal == null) blockers.Add(coherent ? "RACE_SIGNALS_MISSING" : "RACE_SIGNALS_NOT_READ_INCOHERENT");
            else { if (signal.TimestampUtc == DateTime.MinValue || signal.TimestampUtc > now || (now - signal.TimestampUtc).TotalSeconds > 0.5) blockers.Add("RACE_SIGNALS_TIME_INVALID"); if (!signal.YellowFlagAvailable) blockers.Add("YELLOW_FLAG_UNAVAILABLE"); if (!signal.SafetyCarAvailable) blockers.Add("SAFETY_CAR_STATUS_UNAVAILABLE"); if (data.RaceSession && !signal.GamePhaseAvailable) blockers.Add("RACE_PHASE_UNAVAILABLE"); }
            data.PitLossEvidence = _pitLossEvidenceTracker.Observe(new PlannerPitLossObservation
            {
                Utc = now, SourceUtc = sourceUtc, PassageSourceUtc = passageSourceUtc, ComparisonBlockers = String.Join(" / ", blockers.ToArray()),
                Eligible = coherent && supported && data.TelemetryFresh && !data.RaceFinished && !movingBeforeGreen && content != null && String.Equals(data.SessionType, content.SessionType, StringComparison.OrdinalIgnoreCase),
                Epoch = content == null ? null : _nativePlanJournalRaceKey + ":" + content.ConnectionEpoch.ToString(CultureInfo.InvariantCulture), Track = content != null && !String.IsNullOrWhiteSpace(content.TrackIdentifier) ? ContentTrackKey(content) : null,
                Vehicle = content == null ? null : content.VehicleIdentifier, Driver = live == null ? null : live.Driver, Session = content == null ? null : content.SessionType,
                Lap = quality == null ? 0 : quality.CurrentLap, QualityKnown = coherent, PitKnown = coherent,
                InPit = quality != null && quality.InPitLane, LapValid = quality != null && quality.CurrentLapIsValid,
                NeutralizationKnown = signalFresh, YellowFlag = signalFresh && signal.YellowFlag, Neutralized = signalFresh && signal.SafetyCarActive,
                SpeedKmh = speedKmh, Progress = content == null || !content.LapDistancePercent.HasValue ? Double.NaN : content.LapDistancePercent.Value / 100,
                TrackLengthMetres = content == null || !content.TrackLengthMetres.HasValue ? Double.NaN : content.TrackLengthMetres.Value, DamagePercent = quality == null ? Double.NaN : quality.DamagePercent,
                RainPercent = live == null || !live.RainPercent.HasValue ? Double.NaN : live.RainPercent.Value,
                MaximumWetness = live == null || !live.MaximumPathWetnessRaw.HasValue ? Double.NaN : live.MaximumPathWetnessRaw.Value
            });
            // The tracker's own input blockers are appended after the local ones, and the combined
            // text replaces the evidence field.
            var evidence = data.PitLossEvidence; if (!String.IsNullOrEmpty(evidence.InputBlockers)) blockers.Add(evidence.InputBlockers); evidence.InputBlockers = String.Join(" / ", blockers.ToArray());
            // Each passage event is logged once per event sequence. Logging errors are swallowed
            // so they cannot break evidence collection.
            if (evidence.PitPassage != null && evidence.PitPassage.EventSequence != _pitPassageLoggedSequence)
            {
                _pitPassageLoggedSequence = evidence.PitPassage.EventSequence;
                try { if (_context != null && _context.Logger != null) _context.Logger.Information("Pitpassage REGISTRATIE: " + evidence.PitPassage.Status + " // event=" + evidence.PitPassage.EventSequence.ToString(CultureInfo.InvariantCulture) + " // ingangUtc=" + evidence.PitPassage.EntryUtc.ToString("o", CultureInfo.InvariantCulture) + " // uitgangUtc=" + evidence.PitPassage.ExitUtc.ToString("o", CultureInfo.InvariantCulture) + " // duur=" + (evidence.PitPassage.Known ? evidence.PitPassage.Seconds.ToString("0.0", CultureInfo.InvariantCulture) : "UNKNOWN") + " // netto=" + evidence.PassageAssessment + " // redenen=" + evidence.PassageRejectionReasons + " // GEEN STRATEGIE-INPUT"); } catch (Exception) { }
            }
            // Unknown anchors reset the logged count to -1, so the next known state is logged even
            // if its sample count equals the last one logged. Otherwise a log line is written each
            // time the count changes.
            if (!evidence.AnchorsKnown) _pitEvidenceLoggedSamples = -1;
            else if (evidence.TrackSamples != _pitEvidenceLoggedSamples) { _pitEvidenceLoggedSamples = evidence.TrackSamples; try { if (_context != null && _context.Logger != null) _context.Logger.Information("Pitverliesmeting DIAGNOSTIEK: " + evidence.Status + " // passage=" + evidence.PassageSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s // baanmetingen=" + evidence.TrackSamples.ToString(CultureInfo.InvariantCulture) + (evidence.DiagnosticLoss.Known ? " // netto=" + evidence.DiagnosticLoss.NetLossSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s +/-" + evidence.DiagnosticLoss.UncertaintySeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s" : String.Empty) + " // GEEN STRATEGIE-INPUT"); } catch (Exception) { } }
        }

        /// <summary>
        /// Logs the evidence status and blockers only when they differ from the last logged pair
        /// and at least 30 s have passed since the last log. For example, a new status 12 s after a
        /// log is skipped and is written on the first call after 30 s.
        /// </summary>
        private void LogPitEvidenceSourceLocked(PlannerPitLossEvidence evidence, DateTime now)
        {
            if (evidence == null || _context == null || _context.Logger == null) return;
            var key = evidence.Status + "|" + evidence.InputBlockers;
            if (key == _pitEvidenceSourceLogKey || (_pitEvidenceSourceLogUtc != DateTime.MinValue && (now - _pitEvidenceSourceLogUtc).TotalSeconds < 30.0)) return;
            _pitEvidenceSourceLogKey = key; _pitEvidenceSourceLogUtc = now;
            try { _context.Logger.Information("Pitverliesmeting BRONSTATUS: " + evidence.Status + " // blockers=" + (String.IsNullOrEmpty(evidence.InputBlockers) ? "NONE" : evidence.InputBlockers) + " // bronleeftijd=" + (Double.IsNaN(evidence.SourceAgeSeconds) ? "UNKNOWN" : evidence.SourceAgeSeconds.ToString("0.000", CultureInfo.InvariantCulture)) + "s // GEEN STRATEGIE-INPUT"); }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens a pit-service review at pit entry. The strategy is read only for a confirmed local
        /// driver, and a failed read passes null to Begin.
        /// </summary>
        private void BeginPitServiceReviewLocked(int lap, bool localConfirmed)
        {
            ModuleLmuStrategySnapshot strategy = null;
            var reader = _context as IModuleLmuStrategyReader;
            if (localConfirmed && reader != null) { try { reader.TryReadLmuStrategy(out strategy); } catch { strategy = null; } }
            _nativePlanPitService.Begin(strategy, _latestTeamCars, _nativePlanPitEntryDriver, lap, localConfirmed, DateTime.UtcNow);
        }

        /// <summary>
        /// Advances the pit-service review and publishes its snapshot. A journal event is written
        /// only when Observe reports a completed service and a race id exists. Journal errors are
        /// logged and do not propagate.
        /// </summary>
        private void UpdatePitServiceReviewLocked(NativePlanAutomaticData data, ModuleLmuStrategySnapshot strategy)
        {
            var completed = _nativePlanPitService.Observe(strategy, _latestTeamCars, data.ActualDriver, true, DateTime.UtcNow);
            data.PitServiceReview = _nativePlanPitService.Snapshot();
            if (!completed || _nativePlanDecisionJournal == null) return;
            var raceId = NativePlanJournalRaceIdLocked();
            if (raceId == null) return;
            try
            {
                _nativePlanDecisionJournal.AppendRaceEvent("PIT_SERVICE_REPORTED", raceId, data.PitServiceReview.ObservationId,
                    PlannerDecisionJournal.PitServiceObservation(data.PitServiceReview), System.DateTime.UtcNow);
            }
            catch (Exception exception)
            {
                if (_context != null && _context.Logger != null)
                    _context.Logger.Error("Gekoppelde LMU-stopregel kon niet worden gelogd.", exception);
            }
        }
    }
}
