/*
 * Turns a stream of telemetry snapshots into at most one spoken race-engineer cue per call. Each
 * call to Observe first refreshes lap, session, pit-lane and overtake tracking. It then walks a
 * fixed priority chain (penalties, flags, box requests, tyre and damage alarms, pit-range advice,
 * traffic and thermal calls, milestones, lap reports, gaps, banter, periodic strategy) and returns
 * the first cue produced. The private fields hold edge-detection baselines, latches and timestamps
 * shared across calls, so snapshots must arrive in time order. A change of session type or a lap
 * count that goes backwards wipes them through Reset. Non-urgent cues stamp a shared
 * last-normal-cue time that throttles later chatter, while urgent ones leave it alone.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Voice
{
    public sealed class VoiceChiefCueGate
    {
        /// <summary>
        /// Set once a local range-drop warning has been spoken. ResetLocalPitTrend clears it with
        /// the rest of the local trend state, so the warning can repeat only after a pit visit, an
        /// ineligible sample or a skipped lap.
        /// </summary>
        private bool _localPitTrendAnnounced;
        /// <summary>
        /// Last class (or overall) position seen; 0 means none yet. Position-change calls compare
        /// against it.
        /// </summary>
        private int _lastPosition;
        /// <summary>
        /// Track-limit calls spoken on the lap held in _lastTrackLimitsLap; the second and later
        /// ones switch to the angry wording.
        /// </summary>
        private int _trackLimitCallsThisLap;
        /// <summary>
        /// Box-request latch used only while the lap number is negative, where _lastBoxLap cannot
        /// tell laps apart.
        /// </summary>
        private bool _announcedBoxWithoutLap;
        /// <summary>
        /// Set when the car is in the pit lane during an active box request and held until the
        /// request clears, so the same request is not repeated after the stop.
        /// </summary>
        private bool _boxSuppressedUntilClear;
        private bool _fuelAppliedAnnounced;
        private bool _windowOpenAnnounced;
        private bool _halfwayAnnounced;
        private bool _tenMinutesAnnounced;
        private bool _fiveMinutesAnnounced;
        private bool _finalLapAnnounced;
        private bool _startAnnounced;
        private bool _coldBrakesAnnounced;
        /// <summary>
        /// Previous lap-validity sample for the track-limits check. Until known is set, the first
        /// sample cannot count as a valid-to-invalid drop.
        /// </summary>
        private bool _lapValidityKnown;
        private bool _lastLapWasValid;
        /// <summary>
        /// Sector numbering is inferred from observed values: seeing 0 marks the source as
        /// zero-based and seeing 3 marks it as one-based.
        /// </summary>
        private bool _zeroBasedSectors;
        private bool _oneBasedSectors;
        /// <summary>
        /// Hysteresis latches for the multi-class calls. Each is set when its call is made and
        /// released only when the car leaves a wider distance band.
        /// </summary>
        private bool _slowerClassAheadLatched;
        private bool _fasterClassBehindLatched;
        /// <summary>
        /// Each flag pairs a known bit with its last value. Known stays false until the flag is
        /// first reported available, so the first sample is a baseline and never an edge.
        /// </summary>
        private bool _redFlagKnown;
        private bool _yellowFlagKnown;
        private bool _blueFlagKnown;
        private bool _greenFlagKnown;
        private bool _whiteFlagKnown;
        private bool _blackFlagKnown;
        private bool _checkeredFlagKnown;
        private bool _safetyCarKnown;
        private bool _lastRedFlag;
        private bool _lastYellowFlag;
        private bool _lastBlueFlag;
        private bool _lastGreenFlag;
        private bool _gamePhaseKnown;
        private int _lastGamePhase;
        /// <summary>
        /// Armed by a pre-start phase, or by a non-green grid when there is no game phase, and
        /// consumed by the green call. The start call therefore needs a pre-start state to be seen
        /// before the start itself.
        /// </summary>
        private bool _raceStartArmed;
        /// <summary>
        /// Limits the green-start call to once per session until Reset.
        /// </summary>
        private bool _raceStartCalled;
        private bool _lastWhiteFlag;
        private bool _lastBlackFlag;
        private bool _lastCheckeredFlag;
        private bool _lastSafetyCar;
        private bool _slowCarAheadLatched;
        private bool _opponentAheadPitKnown;
        private bool _opponentBehindPitKnown;
        private bool _lastOpponentAheadPitting;
        private bool _lastOpponentBehindPitting;
        private bool _pitLaneKnown;
        private bool _lastInPitLane;
        private bool _damageKnown;
        private double _lastDamagePercent;
        /// <summary>
        /// Counter that drives both the eight-slot banter rotation and the extra 0 to 2 minutes
        /// added to the banter cooldown.
        /// </summary>
        private int _banterRotation;
        /// <summary>
        /// Position and car ahead as seen on the previous call, kept by TrackOvertake so that car
        /// can be recognised when it reappears behind.
        /// </summary>
        private int _trackedClassPosition;
        private bool _trackedClassAheadOnTrack;
        private bool _trackedClassAheadPitting;
        /// <summary>
        /// Pending overtake: the passed car's identity, the position gained and when it was first
        /// seen. An empty identity means there is no candidate.
        /// </summary>
        private int _overtakeCandidatePosition;
        /// <summary>
        /// int.MinValue means no lap seen yet, so the first snapshot never counts as a completed
        /// lap or as a lap rewind.
        /// </summary>
        private int _lastObservedLap = int.MinValue;
        /// <summary>
        /// Race-focused lap report held for up to 10 s. The lap number and lap time captured at lap
        /// completion must still match for the report to be spoken.
        /// </summary>
        private int _pendingFocusedLap = int.MinValue;
        private double _pendingFocusedTime = double.NaN;
        private DateTime _pendingFocusedUntil = DateTime.MinValue;
        /// <summary>
        /// Validity of the lap in progress on the previous call; when the lap counter steps up, it
        /// describes the lap that just ended. It starts true so the first completed lap is not
        /// discarded for lack of data.
        /// </summary>
        private bool _focusedPreviousLapValid = true;
        /// <summary>
        /// Lap on which the box request was last spoken, which limits it to one call per lap.
        /// </summary>
        private int _lastBoxLap = int.MinValue;
        /// <summary>
        /// Planner-advice state: the pit-stop count last seen, the count already spoken for, and a
        /// candidate cue id with the time it first appeared. Together they require 3 s of stable
        /// advice and allow one call per stop count.
        /// </summary>
        private int _lastPlannerPitStops = int.MinValue;
        private int _plannerAdviceSpokenForPitStops = int.MinValue;
        private DateTime _plannerAdviceCandidateSinceUtc = DateTime.MinValue;
        private DateTime _lastPlannerAdviceUtc = DateTime.MinValue;
        private string _plannerAdviceCandidate = string.Empty;
        /// <summary>
        /// Local range trend: the baseline projection of the lap where range runs out, the baseline
        /// lap, the last lap sampled and the limiting resource the baseline belongs to.
        /// </summary>
        private double _localPitProjectedLap = double.NaN;
        private int _localPitBaselineLap = int.MinValue;
        private int _localPitLastLap = int.MinValue;
        private string _localPitResource = string.Empty;
        private DateTime _localPitCandidateSinceUtc = DateTime.MinValue;
        private int _lastLapReported = int.MinValue;
        /// <summary>
        /// -1 means no penalty count has been seen yet, so a penalty already present on the first
        /// sample is still announced.
        /// </summary>
        private int _lastPenaltyCount = -1;
        private int _lastTrackLimitsLap = int.MinValue;
        private int _lastSector = int.MinValue;
        /// <summary>
        /// Start of the 90 s window in which a cold-brakes call is allowed. It opens at pit exit,
        /// or the first time the car reaches 35 km/h on track.
        /// </summary>
        private DateTime _coldBrakesWindowUtc = DateTime.MinValue;
        private string _lastBrakeState = string.Empty;
        private string _lastTyreState = string.Empty;
        private string _lastSessionType = string.Empty;
        private string _lastPenaltyType = string.Empty;
        private DateTime _sessionStartedUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the last non-urgent cue. Every normal call waits 80 s from it, and periodic
        /// reports start after 150 s of silence. It is seeded with the session start, so no normal
        /// call comes in the first 80 s.
        /// </summary>
        private DateTime _lastNormalCueUtc = DateTime.MinValue;
        private DateTime _lastBrakeCueUtc = DateTime.MinValue;
        private DateTime _lastTyreCueUtc = DateTime.MinValue;
        private DateTime _lastGapCueUtc = DateTime.MinValue;
        private DateTime _lastSectorCueUtc = DateTime.MinValue;
        private DateTime _lastTrackLimitsCueUtc = DateTime.MinValue;
        /// <summary>
        /// Gap samples from the previous call that reached GapCue, used to decide whether a gap is
        /// closing. NaN means no sample yet.
        /// </summary>
        private double _previousGapAhead = double.NaN;
        private double _previousGapBehind = double.NaN;
        /// <summary>
        /// Previous track-limits step count; NaN until the first valid reading.
        /// </summary>
        private double _lastTrackLimitsSteps = double.NaN;
        /// <summary>
        /// Supplies periodic strategy reports and focused range reports, and is reset together with
        /// this gate.
        /// </summary>
        private readonly VoiceCommandResponsePlanner _strategyReports = new VoiceCommandResponsePlanner();
        private DateTime _lastSlowerClassCueUtc = DateTime.MinValue;
        private DateTime _lastFasterClassCueUtc = DateTime.MinValue;
        /// <summary>
        /// A lower-priority flag change (checkered, blue, white, or green after a safety car)
        /// waiting for a quiet moment. A newer one overwrites it.
        /// </summary>
        private string _pendingFlagCue = string.Empty;
        private DateTime _lastFlagCueUtc = DateTime.MinValue;
        private DateTime _lastYellowCueUtc = DateTime.MinValue;
        private DateTime _slowCarCandidateSinceUtc = DateTime.MinValue;
        private DateTime _lastSlowCarCueUtc = DateTime.MinValue;
        private DateTime _lastOpponentPitCueUtc = DateTime.MinValue;
        private DateTime _lastDamageCueUtc = DateTime.MinValue;
        private string _lastFocusedRangeState = string.Empty;
        private DateTime _lastBanterCueUtc = DateTime.MinValue;
        private string _trackedClassAheadId = string.Empty;
        private string _overtakeCandidateId = string.Empty;
        private DateTime _overtakeCandidateSinceUtc = DateTime.MinValue;
        /// <summary>
        /// Per-key use counters for Variant, compared case-insensitively. Even counts pick the
        /// first wording and odd counts the alternate.
        /// </summary>
        private readonly Dictionary<string, int> _variants = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Minimum spacing between non-urgent calls, measured from _lastNormalCueUtc.
        /// </summary>
        private static readonly TimeSpan NormalCallInterval = TimeSpan.FromSeconds(80);
        /// <summary>
        /// After this long without a normal call, a periodic strategy report may break the silence.
        /// </summary>
        private static readonly TimeSpan MaximumRadioSilence = TimeSpan.FromSeconds(150);
        /// <summary>
        /// Banter needs 5 min since session start, 35 s since the last normal call, and a cooldown
        /// of 5 min plus 0 to 2 min depending on the rotation counter.
        /// </summary>
        private static readonly TimeSpan FirstBanterDelay = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan BanterCooldown = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan BanterQuietWindow = TimeSpan.FromSeconds(35);
        /// <summary>
        /// Shared by the hot-brakes, hot-tyres and cold-brakes calls, each measured against its own
        /// timestamp.
        /// </summary>
        private static readonly TimeSpan ThermalCooldown = TimeSpan.FromSeconds(120);
        private static readonly TimeSpan GapReportInterval = TimeSpan.FromSeconds(145);
        private static readonly TimeSpan SectorReportInterval = TimeSpan.FromSeconds(110);
        private static readonly TimeSpan TrackLimitsCooldown = TimeSpan.FromSeconds(18);
        private static readonly TimeSpan MultiClassCooldown = TimeSpan.FromSeconds(55);
        private static readonly TimeSpan SlowCarCooldown = TimeSpan.FromSeconds(90);
        /// <summary>
        /// A slow car must stay within range for this long before it is called.
        /// </summary>
        private static readonly TimeSpan SlowCarConfirmation = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan OpponentPitCooldown = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan DamageCooldown = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan FlagTransitionCooldown = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan YellowRepeatCooldown = TimeSpan.FromSeconds(45);
        /// <summary>
        /// An overtake must hold for 1.25 s before it is praised, and it is dropped after 12 s.
        /// </summary>
        private static readonly TimeSpan OvertakeConfirmation = TimeSpan.FromSeconds(1.25);
        private static readonly TimeSpan OvertakeExpiry = TimeSpan.FromSeconds(12);

        /// <summary>
        /// Both shorter overloads forward to the full one with the missing flags set to false.
        /// </summary>
        public VoiceCue Observe(ModuleEngineerVoiceSnapshot snapshot)
        {
            return Observe(snapshot, false);
        }

        public VoiceCue Observe(ModuleEngineerVoiceSnapshot snapshot, bool trafficBusy)
        {
            return Observe(snapshot, trafficBusy, false, false);
        }

        /// <summary>
        /// Returns the single highest-priority cue for this snapshot, or null. raceFocused skips
        /// the chattier calls (overtakes, pit-exit traffic, start settle, position changes, banter,
        /// halfway and time milestones) and speaks lap times without feedback. afterImpactPause
        /// silences everything below the critical tyre check. Most detectors further down update
        /// their baselines only when reached, so an edge seen on a call where an earlier cue
        /// returns is usually reported on a later call.
        /// </summary>
        public VoiceCue Observe(ModuleEngineerVoiceSnapshot snapshot, bool trafficBusy, bool raceFocused, bool afterImpactPause = false)
        {
            if (snapshot == null) return null;

            // A snapshot without a timestamp falls back to the wall clock. Every cooldown compares
            // against this value, so timestamps need to move forward.
            DateTime now = snapshot.TimestampUtc == DateTime.MinValue ? DateTime.UtcNow : snapshot.TimestampUtc;
            string session = Normal(snapshot.SessionType);
            bool raceSession = IsRace(session);
            // A change of session type, or the lap counter going backwards (for example 12 to 0 on
            // a restart), wipes all per-session state before this snapshot is processed.
            if (!string.IsNullOrEmpty(_lastSessionType) && !string.IsNullOrEmpty(session)
                && !string.Equals(_lastSessionType, session, StringComparison.OrdinalIgnoreCase)) Reset();
            if (_lastObservedLap >= 0 && snapshot.CurrentLap >= 0 && snapshot.CurrentLap < _lastObservedLap) Reset();
            // The focused range report can repeat only after the strategy state leaves the
            // approaching/open range, which clears the remembered state here.
            string rangeState = snapshot.Strategy == null ? string.Empty : Normal(
                snapshot.Strategy.State);
            if (rangeState != "WINDOWAPPROACHING" && rangeState != "WINDOWOPEN")
                _lastFocusedRangeState = string.Empty;
            // Runs after any Reset above, so the new session type becomes the baseline.
            if (string.IsNullOrEmpty(_lastSessionType) && !string.IsNullOrEmpty(session)) _lastSessionType = session;
            // First snapshot of a session. Stamping _lastNormalCueUtc here keeps normal calls
            // quiet for the first 80 s.
            if (_sessionStartedUtc == DateTime.MinValue) { _sessionStartedUtc = now; _lastNormalCueUtc = now; }
            int previousLap = _lastObservedLap;
            // Counts as completed only when a known previous lap exists and the counter rose, for
            // example 7 then 8. The first snapshot never counts.
            bool lapCompleted = previousLap >= 0 && snapshot.CurrentLap > previousLap;
            // In race-focused mode a completed valid lap is remembered for 10 s, so its time can
            // still be read out if higher-priority cues take the next few calls.
            if (raceFocused && lapCompleted && _focusedPreviousLapValid && Valid(snapshot.LastLapSeconds))
            {
                _pendingFocusedLap = snapshot.CurrentLap;
                _pendingFocusedTime = snapshot.LastLapSeconds;
                _pendingFocusedUntil = now.AddSeconds(10);
            }
            // Captured before it is overwritten, because the previous sample's validity is the
            // best record of the lap that just ended.
            bool completedLapValid = _focusedPreviousLapValid;
            _focusedPreviousLapValid = snapshot.CurrentLapIsValid;
            _lastObservedLap = snapshot.CurrentLap;
            // Leaving the pit lane reopens the cold-brakes window and drops any local range
            // baseline built before the stop.
            bool pitExit = PitExit(snapshot.InPitLane);
            if (pitExit) { _coldBrakesAnnounced = false; _coldBrakesWindowUtc = now; ResetLocalPitTrend(); }
            if (snapshot.InPitLane) ResetLocalPitTrend();
            // Runs on every call, before any early return, so the position and car-ahead history
            // stays continuous.
            TrackOvertake(snapshot, now);

            // Penalties are checked before flags. When a penalty returns, FlagCue is not called,
            // so its flag edges stay pending for the next call.
            VoiceCue penaltyCue = PenaltyCue(snapshot, now);
            if (penaltyCue != null) return penaltyCue;

            VoiceCue flagCue = FlagCue(snapshot, now, trafficBusy);
            if (flagCue != null) return flagCue;

            // Ignore the garage prelude, grid traffic and red lights at the race start.
            if (raceSession && snapshot.CurrentLap <= 1 &&
                ((snapshot.GamePhaseAvailable && snapshot.GamePhase >= 2 && snapshot.GamePhase <= 4) ||
                 (!snapshot.GamePhaseAvailable && snapshot.GreenFlagAvailable && !snapshot.GreenFlag)) &&
                (!Valid(snapshot.SpeedKmh) || snapshot.SpeedKmh < 35)) return null;

            // Any of these in-progress fuel states re-arms the fuel-applied call for the next time
            // the state reaches APPLIED.
            string fuelState = Normal(snapshot.FuelLockState);
            if (fuelState == "ARMED" || fuelState == "WRITING" || fuelState == "LOCKED" ||
                fuelState == "CALCULATED" || fuelState == "LEARNING") _fuelAppliedAnnounced = false;

            // Is compares trimmed text case-insensitively, so either the pit window status or the
            // fuel lock trigger can raise the box request.
            bool boxThisLap = raceSession &&
                (Is(snapshot.PitWindowStatus, "BOX THIS LAP") ||
                 Is(snapshot.FuelLockTrigger, "AUTO PIT REQUEST"));
            // Being in the pit lane during a request suppresses it until the request clears, so
            // leaving the pits with the request still set does not call the driver back in.
            if (snapshot.InPitLane) _boxSuppressedUntilClear = true;
            if (!boxThisLap) _boxSuppressedUntilClear = false;
            // Spoken once per lap: BoxMaySpeak and MarkBoxSpoken track the lap number, or a single
            // flag when the lap is negative.
            if (boxThisLap && !snapshot.InPitLane && !_boxSuppressedUntilClear && BoxMaySpeak(snapshot.CurrentLap))
            {
                MarkBoxSpoken(snapshot.CurrentLap);
                if (raceFocused) return new VoiceCue("chief_box_reminder", "Box, box, box.", "chief_test");
                // The fuel-ready wording also marks the fuel-applied call as done, so it is not
                // repeated straight after. During an impact pause the plain reminder is used
                // instead.
                if (fuelState == "APPLIED" && !afterImpactPause)
                {
                    _fuelAppliedAnnounced = true;
                    return Variant("box", "chief_box_request",
                        "Box this lap. Fuel is set. Try not to reorganise the pit wall.",
                        "chief_box_request_alt",
                        "Box this lap. Fuel is ready. Bring it in cleanly and leave the furniture where it is.",
                        now, true);
                }
                return new VoiceCue("chief_box_reminder", "Box this lap. Confirm on pit entry.", "chief_test");
            }
            // While a box request is active and has already been spoken this lap, everything below
            // stays silent.
            if (boxThisLap && !_boxSuppressedUntilClear) return null;
            // Reached only with no active request, or after a pit visit, which re-arms the
            // negative-lap box latch.
            _announcedBoxWithoutLap = false;

            string brakeState = Normal(snapshot.BrakeState);
            string tyreState = Normal(snapshot.TyreState);
            // Changed ignores an empty side, so the first state seen is a baseline. The stored
            // states are refreshed further down only when those checks are reached, so a change
            // stays pending until its call can be made.
            bool brakeChanged = Changed(_lastBrakeState, brakeState);
            bool tyreChanged = Changed(_lastTyreState, tyreState);
            if (string.IsNullOrEmpty(_lastBrakeState)) _lastBrakeState = brakeState;
            bool criticalTyreState = tyreState == "FLAT" || tyreState == "DETACHED";
            // Non-HOT tyre changes are committed now because CriticalTyreCue below consumes them,
            // while HOT waits for the hot-tyre check. During an impact pause only critical states,
            // or the first sample, are committed, so other changes are held until the pause ends.
            if (string.IsNullOrEmpty(_lastTyreState) || criticalTyreState ||
                (!afterImpactPause && tyreState != "HOT")) _lastTyreState = tyreState;
            // Without a pit exit, the cold-brakes window opens the first time the car is on track
            // above 35 km/h after lap 0.
            if (_coldBrakesWindowUtc == DateTime.MinValue && !snapshot.InPitLane && snapshot.CurrentLap > 0 &&
                Valid(snapshot.SpeedKmh) && snapshot.SpeedKmh >= 35) _coldBrakesWindowUtc = now;
            // The window is open for 90 s from its start and closes once a cold-brakes call has
            // been spoken.
            bool coldBrakesWindow = !_coldBrakesAnnounced && _coldBrakesWindowUtc != DateTime.MinValue &&
                now >= _coldBrakesWindowUtc && (now - _coldBrakesWindowUtc).TotalSeconds <= 90;

            // During an impact pause only a flat or detached tyre may speak.
            VoiceCue criticalTyre = afterImpactPause && !criticalTyreState ? null : CriticalTyreCue(snapshot, tyreState, tyreChanged, now);
            if (criticalTyre != null) return criticalTyre;
            // From here an impact pause returns nothing, so damage, advice and chatter wait until
            // it ends.
            if (afterImpactPause) return null;
            VoiceCue damageCue = DamageCue(snapshot, now);
            if (damageCue != null) return damageCue;

            // Planner advice takes precedence; the local trend below resets itself whenever the
            // planner has a valid stint plan.
            VoiceCue plannerPitAdvice = PlannerPitAdvice(snapshot, now, trafficBusy);
            if (plannerPitAdvice != null) return plannerPitAdvice;
            VoiceCue localPitTrendAdvice = LocalPitTrendAdvice(snapshot, now, trafficBusy);
            if (localPitTrendAdvice != null) return localPitTrendAdvice;

            // The fuel-applied confirmation is urgent, so it does not delay later normal calls.
            if (raceSession && !snapshot.InPitLane && !_boxSuppressedUntilClear && fuelState == "APPLIED" &&
                !_fuelAppliedAnnounced)
            {
                _fuelAppliedAnnounced = true;
                return Variant("fuel_applied", "chief_fuel_applied",
                    "Fuel target confirmed. Even the computer agrees.",
                    "chief_fuel_applied_alt",
                    "Fuel target is set. One less thing for you to improvise.",
                    now, true);
            }
            // Everything below needs the car on track, moving at 35 km/h or more, on lap 1 or
            // later.
            if (snapshot.InPitLane || !Valid(snapshot.SpeedKmh) || snapshot.SpeedKmh < 35 || snapshot.CurrentLap <= 0) return null;

            if (trafficBusy) return null;
            VoiceCue overtakeCue = raceFocused ? null : OvertakeCue(snapshot, now);
            if (overtakeCue != null) return overtakeCue;

            // pitExit is true only on the call where the exit is seen. These calls are not retried
            // if an earlier step returned or the speed gate above blocked that call.
            if (pitExit)
            {
                // Traffic behind within 4 s is checked before temperatures.
                if (!raceFocused && Valid(snapshot.ClosestCarBehindGapSeconds) && snapshot.ClosestCarBehindGapSeconds < 4)
                    return Cue("chief_pit_exit_traffic", "Traffic behind on pit exit. Hold your line and build speed cleanly.", now, true);
                // The combined cold call needs the cold-brakes window, which was reopened for this
                // exit above. Cold tyres alone have no window.
                if (tyreState == "COLD" && brakeState == "BRAKESCOLD" && coldBrakesWindow)
                {
                    _coldBrakesAnnounced = true;
                    return Cue("chief_pit_exit_cold", "Cold tyres and cold brakes on pit exit. Give them a lap before requesting heroics.", now, false);
                }
                if (tyreState == "COLD") return Cue("chief_pit_exit_cold_tyres", "Cold tyres on pit exit. Bring them in gently; grip is currently theoretical.", now, false);
                if (brakeState == "BRAKESCOLD" && coldBrakesWindow)
                {
                    _coldBrakesAnnounced = true;
                    return Cue("chief_pit_exit_cold_brakes", "Cold brakes on pit exit. Build the temperature before leaning on them.", now, false);
                }
            }

            VoiceCue trackLimits = TrackLimitsCue(snapshot, now);
            if (trackLimits != null) return trackLimits;

            VoiceCue slowCar = SlowCarCue(snapshot, now);
            if (slowCar != null) return slowCar;

            VoiceCue multiClass = MultiClassCue(snapshot, now);
            if (multiClass != null) return multiClass;

            // Opponent pit calls are made only in races.
            VoiceCue opponentPit = raceSession ? OpponentPitCue(snapshot, now) : null;
            if (opponentPit != null) return opponentPit;

            // The brake baseline is committed here, so a brake change first seen while an earlier
            // cue returned is still reported now.
            _lastBrakeState = brakeState;
            // Brake imbalance calls have no cooldown; one fires on each change into a lag state.
            if (brakeChanged && (brakeState == "FRONTLEFTLAG" || brakeState == "FRONTRIGHTLAG"))
                return Cue("chief_brake_imbalance", "Front brake temperatures are uneven. Keep the braking clean and watch the balance.", now, false);
            if (brakeChanged && brakeState == "FADERISK" && CooldownPassed(now, _lastBrakeCueUtc, ThermalCooldown))
            { _lastBrakeCueUtc = now; return Cue("chief_brakes_hot", "Brake temperatures are high. Ease off the heroics for a lap.", now, false); }

            // Committed here, so a hot-tyre change held back above, or during an impact pause, is
            // reported once this point is reached.
            _lastTyreState = tyreState;
            if (tyreChanged && tyreState == "HOT" && CooldownPassed(now, _lastTyreCueUtc, ThermalCooldown))
            { _lastTyreCueUtc = now; return Cue("chief_tyres_hot", "Tyres are getting hot. Easy on the slides. We're racing, not auditioning.", now, false); }
            // The cold-brakes call checks the shared brake cooldown but does not restart it.
            if (coldBrakesWindow && brakeState == "BRAKESCOLD" && CooldownPassed(now, _lastBrakeCueUtc, ThermalCooldown))
            { _coldBrakesAnnounced = true; return Cue("chief_brakes_cold", "Brakes are cold. Give them a moment before asking for miracles.", now, false); }

            // Spoken once per session and only when no shared plan exists. Is needs the text
            // WindowOpen, ignoring case and surrounding spaces.
            if (raceSession && !_windowOpenAnnounced && !VoiceCommandResponsePlanner.HasSharedPlan(snapshot) && Is(snapshot.PitWindowState, "WindowOpen"))
            { _windowOpenAnnounced = true; return Cue("chief_window_open", "Pit window is open. No rush. For once, timing is on our side.", now, false); }

            // In focused mode a milestone must also pass VoiceRaceFocusPolicy for the CHIEF role.
            // A milestone it rejects has already set its announced flag and is not offered again.
            VoiceCue milestone = raceSession ? SessionMilestone(snapshot, now, raceFocused) : null;
            if (milestone != null && (!raceFocused || VoiceRaceFocusPolicy.Allows(milestone.CueId, "CHIEF", false))) return milestone;

            // The 38 s threshold is outlasted by the 80 s normal-call interval seeded at session
            // start, so this call comes no earlier than 80 s after the first snapshot.
            if (!raceFocused && !_startAnnounced && IsRace(session) &&
                (now - _sessionStartedUtc).TotalSeconds >= 38 && MaySpeakNormally(now))
            {
                _startAnnounced = true;
                return Cue("chief_start_settled", "That's the opening phase done. Settle into the race and keep it tidy.", now, false);
            }

            // The held focused report stays eligible only for the same lap number and lap time
            // captured at completion, and only until the 10 s deadline.
            bool focusedHoldActive = raceFocused && snapshot.CurrentLap == _pendingFocusedLap &&
                snapshot.LastLapSeconds == _pendingFocusedTime && now <= _pendingFocusedUntil;
            // Non-focused mode reports on the completion call, using the previous sample's
            // validity. Focused mode reports on any call within the hold, using the current lap's
            // validity. _lastLapReported keeps either mode to one report per lap.
            if ((raceFocused ? focusedHoldActive : lapCompleted) && snapshot.CurrentLap != _lastLapReported &&
                (raceFocused ? snapshot.CurrentLapIsValid : completedLapValid) && Valid(snapshot.LastLapSeconds))
            {
                _lastLapReported = snapshot.CurrentLap;
                // Focused output is the bare lap time without feedback, and it still counts as a
                // normal call.
                if (!raceFocused) return LapCue(snapshot, now);
                _lastNormalCueUtc = now;
                return AddLapTime(snapshot.LastLapSeconds, null);
            }

            // Uses the class position when known and the overall position otherwise; 0 or less
            // means no position data.
            int position = snapshot.ClassPosition > 0 ? snapshot.ClassPosition : snapshot.OverallPosition;
            if (position > 0)
            {
                // With class opponent data the overtake tracker covers gains, so plain position
                // calls run only without that data. When the call is blocked, the new position is
                // still stored below, so that change is never announced.
                if (!raceFocused && !snapshot.ClassOpponentDataAvailable &&
                    _lastPosition > 0 && position != _lastPosition && MaySpeakNormally(now))
                {
                    bool gained = position < _lastPosition;
                    _lastPosition = position;
                    return gained
                        ? Variant("position_gain", "chief_position_gain",
                            "Position gained. Nicely done. Let's pretend that was always the plan.",
                            "chief_position_gain_alt",
                            "That's one place gained. Good work. Now make it permanent.", now, false)
                        : Variant("position_loss", "chief_position_loss",
                            "We've lost a position. Stay with them and we'll have it back.",
                            "chief_position_loss_alt",
                            "One position lost. Keep them in sight; the race is not sending refunds.", now, false);
                }
                _lastPosition = position;
            }

            VoiceCue gapCue = GapCue(snapshot, now);
            if (gapCue != null) return gapCue;
            if (!raceFocused && MayUseBanter(snapshot, now)) return BanterCue(now);

            // After 150 s without a normal call, a strategy report fills the silence. Focused mode
            // allows only a range report, and only when the strategy state has newly entered
            // approaching or open.
            if (MayBreakSilence(now))
            {
                if (!raceFocused) return PeriodicCue(snapshot, now);
                string focusedRangeState = snapshot.Strategy == null ? string.Empty : Normal(
                    snapshot.Strategy.State);
                if ((focusedRangeState == "WINDOWAPPROACHING" || focusedRangeState == "WINDOWOPEN") &&
                    focusedRangeState != _lastFocusedRangeState)
                {
                    VoiceCue range = _strategyReports.PlanPeriodicStrategy(snapshot, now);
                    // Only a range answer is accepted in focused mode; any other periodic plan is
                    // discarded.
                    if (range != null && range.CueId == "chief_answer_range")
                    {
                        _lastNormalCueUtc = now;
                        _lastFocusedRangeState = focusedRangeState;
                        return range;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Detects a pass on track. If the position improves by exactly one and the car recorded
        /// ahead on the previous call is now the car behind, both on track and not pitting, a
        /// candidate is stored. Example: P5 with car X ahead, then P4 with X behind, makes X the
        /// candidate. The candidate is dropped if racing conditions lapse, the position or the car
        /// behind changes, that car leaves the track or pits, or 12 s pass. The previous-call
        /// history is updated every time.
        /// </summary>
        private void TrackOvertake(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            int position = snapshot.ClassPosition > 0 ? snapshot.ClassPosition : snapshot.OverallPosition;
            string ahead = CleanIdentity(snapshot.ClassOpponentAheadId);
            string behind = CleanIdentity(snapshot.ClassOpponentBehindId);
            // Racing means class opponent data, a race past lap 0, 60 km/h or more, off the pit
            // lane, and no red flag, yellow flag or safety car.
            bool racing = snapshot.ClassOpponentDataAvailable && IsRace(Normal(snapshot.SessionType)) &&
                snapshot.CurrentLap > 0 && Valid(snapshot.SpeedKmh) && snapshot.SpeedKmh >= 60 &&
                !snapshot.InPitLane && !snapshot.RedFlag && !snapshot.YellowFlag && !snapshot.SafetyCarActive;
            if (!racing)
            {
                ClearOvertakeCandidate();
            }
            else if (!string.IsNullOrEmpty(_overtakeCandidateId))
            {
                if (position != _overtakeCandidatePosition ||
                    !string.Equals(behind, _overtakeCandidateId, StringComparison.OrdinalIgnoreCase) ||
                    !snapshot.ClassOpponentBehindOnTrack || snapshot.OpponentBehindPitting ||
                    now - _overtakeCandidateSinceUtc > OvertakeExpiry)
                    ClearOvertakeCandidate();
            }
            else if (_trackedClassPosition > 1 && position == _trackedClassPosition - 1 &&
                !string.IsNullOrEmpty(_trackedClassAheadId) && _trackedClassAheadOnTrack &&
                !_trackedClassAheadPitting && string.Equals(
                    behind, _trackedClassAheadId, StringComparison.OrdinalIgnoreCase) &&
                snapshot.ClassOpponentBehindOnTrack && !snapshot.OpponentBehindPitting)
            {
                _overtakeCandidateId = _trackedClassAheadId;
                _overtakeCandidatePosition = position;
                _overtakeCandidateSinceUtc = now;
            }
            _trackedClassPosition = position;
            _trackedClassAheadId = ahead;
            _trackedClassAheadOnTrack = snapshot.ClassOpponentAheadOnTrack;
            _trackedClassAheadPitting = snapshot.OpponentAheadPitting;
        }

        /// <summary>
        /// Praises a candidate that has held for at least 1.25 s and at most 12 s. The candidate is
        /// cleared whichever way this ends, so each pass is praised at most once.
        /// </summary>
        private VoiceCue OvertakeCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            if (string.IsNullOrEmpty(_overtakeCandidateId) ||
                now - _overtakeCandidateSinceUtc < OvertakeConfirmation) return null;
            if (now - _overtakeCandidateSinceUtc > OvertakeExpiry || snapshot.InPitLane ||
                snapshot.RedFlag || snapshot.YellowFlag || snapshot.SafetyCarActive)
            { ClearOvertakeCandidate(); return null; }
            ClearOvertakeCandidate();
            return Variant("overtake", "chief_overtake",
                "Lovely move. Clean, decisive, and almost professional.",
                "chief_overtake_alt",
                "That's a proper overtake. Nicely done. Try keeping the place this time.",
                now, false);
        }
        private void ClearOvertakeCandidate() { _overtakeCandidateId = string.Empty; _overtakeCandidatePosition = 0; _overtakeCandidateSinceUtc = DateTime.MinValue; }
        private static string CleanIdentity(string value) { return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim(); }

        /// <summary>
        /// Checked in order: halfway, final lap, five minutes, ten minutes. Each fires once per
        /// session and all wait for the 80 s normal-call spacing. With 20 total laps, halfway fires
        /// from lap 10 through 18 (integer 20/2, and below 19) and the final-lap call from lap 19
        /// on. Race focus keeps only the final-lap call.
        /// </summary>
        private VoiceCue SessionMilestone(ModuleEngineerVoiceSnapshot snapshot, DateTime now, bool raceFocused)
        {
            if (!raceFocused && snapshot.TotalLaps > 1 && !_halfwayAnnounced &&
                snapshot.CurrentLap >= snapshot.TotalLaps / 2 && snapshot.CurrentLap < (snapshot.TotalLaps - 1) &&
                MaySpeakNormally(now))
            {
                _halfwayAnnounced = true;
                return Cue("chief_halfway", "Halfway through. The car is still in one piece, which is encouraging.", now, false);
            }
            if (snapshot.TotalLaps > 0 && !_finalLapAnnounced && snapshot.CurrentLap >= snapshot.TotalLaps - 1 &&
                MaySpeakNormally(now))
            {
                _finalLapAnnounced = true;
                return Cue("chief_final_lap", "Final lap. Bring it home. Preferably all of it.", now, false);
            }
            if (!raceFocused && Valid(snapshot.SessionTimeLeftSeconds) && snapshot.SessionTimeLeftSeconds > 0)
            {
                // Five minutes is tested first, so when both thresholds hold on one call the
                // five-minute call is chosen.
                if (!_fiveMinutesAnnounced && snapshot.SessionTimeLeftSeconds <= 300 && MaySpeakNormally(now))
                {
                    _fiveMinutesAnnounced = true;
                    return Cue("chief_five_minutes", "Five minutes remaining. Keep the pace clean and decisive.", now, false);
                }
                if (!_tenMinutesAnnounced && snapshot.SessionTimeLeftSeconds <= 600 && MaySpeakNormally(now))
                {
                    _tenMinutesAnnounced = true;
                    return Cue("chief_ten_minutes", "Ten minutes remaining. Plenty of time, provided we don't invent problems.", now, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Reports a closing gap at most every 145 s, and only when normal calls may speak. A
        /// threat from behind (under 2.5 s) beats a chance ahead (under 4 s). Closing means the gap
        /// shrank by more than 0.15 s since the previous sample that reached this method. Example:
        /// 0.8 s behind after 1.0 s gives the under-one-second call, and 1.9 s after 2.1 s gives a
        /// defend variant. Samples are stored on every call that reaches here, whether or not
        /// anything is spoken.
        /// </summary>
        private VoiceCue GapCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            bool allowedByTiming = CooldownPassed(now, _lastGapCueUtc, GapReportInterval);
            double ahead = snapshot.GapAheadSeconds;
            double behind = snapshot.GapBehindSeconds;
            VoiceCue cue = null;
            if (allowedByTiming && MaySpeakNormally(now))
            {
                if (Valid(behind) && behind > 0 && behind < 2.5 && (!Valid(_previousGapBehind) || behind < _previousGapBehind - 0.15))
                    cue = behind < 1.0
                        ? Cue("chief_gap_defend_close", "Gap behind is under one second. Keep the exits tidy and make them work for it.", now, false)
                        : Variant("gap_defend", "chief_gap_defend",
                            "The car behind is closing. Keep the exits tidy and make them work for it.",
                            "chief_gap_defend_two",
                            "Car behind is about two seconds back and closing. No gifts on corner exit.", now, false);
                else if (Valid(ahead) && ahead > 0 && ahead < 4 && (!Valid(_previousGapAhead) || ahead < _previousGapAhead - 0.15))
                    cue = ahead < 1.0
                        ? Cue("chief_gap_attack_close", "Gap ahead is under one second. Keep the pressure on; they're within reach.", now, false)
                        : ahead < 2.5
                            ? Variant("gap_attack", "chief_gap_attack",
                                "You're closing on the car ahead. Keep the pressure on; they look busy.",
                                "chief_gap_attack_two",
                                "Car ahead is about two seconds up. Keep chipping away at it.", now, false)
                            : Cue("chief_gap_attack_four", "Gap ahead is under four seconds and coming down. Keep this rhythm.", now, false);
                if (cue != null) _lastGapCueUtc = now;
            }
            if (Valid(ahead)) _previousGapAhead = ahead;
            if (Valid(behind)) _previousGapBehind = behind;
            return cue;
        }

        /// <summary>
        /// Compares the sector just completed with its best, and speaks when it is within 0.06 s of
        /// the best or 0.85 s or more slower. It speaks at most every 110 s and only when normal
        /// calls may speak. With one-based numbering seen and zero-based not, entering 1 completes
        /// sector 3 and entering n completes n-1; otherwise entering 0 completes 3 and entering n
        /// completes n. Values outside 0 to 3 are stored but never spoken, and the first value is
        /// only a baseline.
        /// </summary>
        private VoiceCue SectorCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            int sector = snapshot.CurrentSector;
            if (sector == 0) _zeroBasedSectors = true;
            if (sector == 3) _oneBasedSectors = true;
            if (sector < 0 || sector > 3) { _lastSector = sector; return null; }
            int previous = _lastSector; _lastSector = sector;
            if (previous == int.MinValue || previous == sector || !CooldownPassed(now, _lastSectorCueUtc, SectorReportInterval) || !MaySpeakNormally(now)) return null;
            int completed = _oneBasedSectors && !_zeroBasedSectors ? (sector == 1 ? 3 : sector - 1) : (sector == 0 ? 3 : sector);
            double last = SectorValue(snapshot, completed, false); double best = SectorValue(snapshot, completed, true);
            // Missing or zero times on either side skip the call.
            if (!Valid(last) || last <= 0 || !Valid(best) || best <= 0) return null;
            VoiceCue cue = null;
            if (last <= best + 0.06) cue = Cue("chief_sector_best_s" + completed,
                "Sector " + completed + " is your best so far. Nice work.", now, false);
            else if (last >= best + 0.85) cue = Cue("chief_sector_lost_s" + completed,
                "We lost time in sector " + completed + ". Reset it and clean up the next one.", now, false);
            if (cue != null) _lastSectorCueUtc = now;
            return cue;
        }

        /// <summary>
        /// Speaks when the penalty count rises, or when a specific penalty type appears that
        /// differs from the last one; the generic type PENALTY never counts as a type change.
        /// Counts below zero are treated as 0, and an empty type keeps the previous type stored.
        /// </summary>
        private VoiceCue PenaltyCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            int count = Math.Max(0, snapshot.PenaltyCount); string type = Normal(snapshot.PenaltyType);
            bool countIncreased = count > 0 && (_lastPenaltyCount < 0 || count > _lastPenaltyCount);
            bool typeChanged = count > 0 && !string.IsNullOrEmpty(type) && type != "PENALTY" &&
                !string.Equals(type, _lastPenaltyType, StringComparison.OrdinalIgnoreCase);
            _lastPenaltyCount = count; if (!string.IsNullOrEmpty(type)) _lastPenaltyType = type;
            if (!countIncreased && !typeChanged) return null;
            // Actionable instructions are urgent and intentionally always spoken.
            if (type == "STOP_GO") return Cue("chief_penalty_stop_go",
                "Stop-go penalty. Serve it within the required laps and do not collect another one.", now, true);
            if (type == "DRIVE_THROUGH") return Cue("chief_penalty_drive_through",
                "Drive-through penalty. Serve it within the required laps. Pit lane speed still applies.", now, true);
            return Variant("penalty", "chief_penalty_generic",
                "Penalty received. Check the pit display and serve it within the required laps.",
                "chief_penalty_generic_alt",
                "Race control has given us a penalty. Check the display; apparently they were paying attention.",
                now, true);
        }

        /// <summary>
        /// Raises a track-limits call when the current lap flips from valid to invalid, or the
        /// steps counter climbs by more than 0.001. The first valid steps reading counts if it is
        /// already above 0.001. The per-lap counter resets whenever the lap number changes, so only
        /// the second or later call within one lap uses the angry wording. Both baselines update
        /// before the 18 s cooldown check, so an event inside the cooldown is absorbed.
        /// </summary>
        private VoiceCue TrackLimitsCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            if (_lastTrackLimitsLap != snapshot.CurrentLap)
            {
                _lastTrackLimitsLap = snapshot.CurrentLap;
                _trackLimitCallsThisLap = 0;
            }
            bool validityLost = _lapValidityKnown && _lastLapWasValid && !snapshot.CurrentLapIsValid;
            _lapValidityKnown = true;
            _lastLapWasValid = snapshot.CurrentLapIsValid;
            bool stepIncreased = false;
            if (Valid(snapshot.TrackLimitsSteps))
            {
                stepIncreased = Valid(_lastTrackLimitsSteps)
                    ? snapshot.TrackLimitsSteps > _lastTrackLimitsSteps + 0.001
                    : snapshot.TrackLimitsSteps > 0.001;
                _lastTrackLimitsSteps = snapshot.TrackLimitsSteps;
            }
            if (!stepIncreased && !validityLost) return null;
            // rFactor 2 can expose a single event to both signals; keep one voice event.
            if (!CooldownPassed(now, _lastTrackLimitsCueUtc, TrackLimitsCooldown)) return null;
            _lastTrackLimitsCueUtc = now;
            _trackLimitCallsThisLap++;
            return _trackLimitCallsThisLap >= 2
                ? Variant("track_limits_angry", "chief_track_limits_angry",
                    "Track limits again. Keep it inside the lines. Race control is running out of patience, and so am I.",
                    "chief_track_limits_angry_alt",
                    "Another track limits warning. Do try using the circuit we've paid for.",
                    now, false)
                : Variant("track_limits_disappointed", "chief_track_limits_disappointed",
                    "Track limits. Really? There was an entire circuit available.",
                    "chief_track_limits_disappointed_alt",
                    "That's track limits. The white lines are not decorative.",
                    now, false);
        }

        /// <summary>
        /// Warns once per approach. A faster-class car within 4.5 s behind, or a slower-class car
        /// within 5.5 s ahead, sets a latch. The latch is released only when the car is gone or
        /// beyond 8 s and 9 s respectively, so hovering around the threshold does not repeat the
        /// call. Each direction has its own 55 s cooldown, and the faster car behind is checked
        /// first.
        /// </summary>
        private VoiceCue MultiClassCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            double fasterGap = snapshot.FasterClassBehindGapSeconds;
            double slowerGap = snapshot.SlowerClassAheadGapSeconds;
            if (!snapshot.FasterClassBehind || !Valid(fasterGap) || fasterGap > 8) _fasterClassBehindLatched = false;
            if (!snapshot.SlowerClassAhead || !Valid(slowerGap) || slowerGap > 9) _slowerClassAheadLatched = false;

            if (snapshot.FasterClassBehind && Valid(fasterGap) && fasterGap <= 4.5 &&
                !_fasterClassBehindLatched && CooldownPassed(now, _lastFasterClassCueUtc, MultiClassCooldown))
            {
                _fasterClassBehindLatched = true;
                _lastFasterClassCueUtc = now;
                return Variant("faster_class_behind", "chief_faster_class_behind",
                    "Faster class car behind. Hold your line and let them make the move.",
                    "chief_faster_class_behind_alt",
                    "Prototype coming through behind. Stay predictable; let them provide the drama.",
                    now, false);
            }
            if (snapshot.SlowerClassAhead && Valid(slowerGap) && slowerGap <= 5.5 &&
                !_slowerClassAheadLatched && CooldownPassed(now, _lastSlowerClassCueUtc, MultiClassCooldown))
            {
                _slowerClassAheadLatched = true;
                _lastSlowerClassCueUtc = now;
                return Variant("slower_class_ahead", "chief_slower_class_ahead",
                    "Slower class car ahead. Closing quickly; expect them early.",
                    "chief_slower_class_ahead_alt",
                    "Slower class ahead. Plan the pass now, not halfway through their rear bumper.",
                    now, false);
            }
            return null;
        }

        /// <summary>
        /// Needs a slow car within 5.5 s ahead for at least 2 s. The first qualifying call only
        /// starts the timer, and leaving the range restarts it. The latch holds until the slow-car
        /// flag clears, and a 90 s cooldown spaces calls for different cars. The call is urgent, so
        /// it does not delay normal chatter.
        /// </summary>
        private VoiceCue SlowCarCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            if (!snapshot.SlowCarAhead)
            {
                _slowCarAheadLatched = false;
                _slowCarCandidateSinceUtc = DateTime.MinValue;
                return null;
            }
            if (!Valid(snapshot.SlowCarAheadGapSeconds) || snapshot.SlowCarAheadGapSeconds > 5.5)
            {
                _slowCarCandidateSinceUtc = DateTime.MinValue;
                return null;
            }
            if (_slowCarCandidateSinceUtc == DateTime.MinValue) { _slowCarCandidateSinceUtc = now; return null; }
            if (now - _slowCarCandidateSinceUtc < SlowCarConfirmation) return null;
            if (_slowCarAheadLatched || !CooldownPassed(now, _lastSlowCarCueUtc, SlowCarCooldown)) return null;
            _slowCarAheadLatched = true;
            _lastSlowCarCueUtc = now;
            return Variant("slow_car_ahead", "chief_slow_car_ahead",
                "Slow car ahead. Be ready to change line and do not assume they have seen you.",
                "chief_slow_car_ahead_alt",
                "Very slow car ahead. Eyes up; they appear to be conducting an unscheduled survey of the circuit.",
                now, true);
        }

        /// <summary>
        /// Both rising edges are computed before the 90 s cooldown check, so an opponent entering
        /// the pits during the cooldown is consumed without a call. When both start pitting on the
        /// same call, only the car ahead is mentioned.
        /// </summary>
        private VoiceCue OpponentPitCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            bool aheadRose = Rising(snapshot.OpponentAheadPitting, ref _opponentAheadPitKnown, ref _lastOpponentAheadPitting);
            bool behindRose = Rising(snapshot.OpponentBehindPitting, ref _opponentBehindPitKnown, ref _lastOpponentBehindPitting);
            if (!CooldownPassed(now, _lastOpponentPitCueUtc, OpponentPitCooldown)) return null;
            if (aheadRose)
            {
                _lastOpponentPitCueUtc = now;
                return Cue("chief_opponent_ahead_pitting", "The class car ahead is pitting. Keep the lap clean; this is useful track position.", now, false);
            }
            if (behindRose)
            {
                _lastOpponentPitCueUtc = now;
                return Cue("chief_opponent_behind_pitting", "The class car behind is pitting. Push the clean air, not the scenery.", now, false);
            }
            return null;
        }

        /// <summary>
        /// Speaks only on a change into one of these states, checked from most to least severe. The
        /// first four are urgent, while worn or imbalanced tyres are normal calls. Any other state,
        /// including COLD, yields nothing.
        /// </summary>
        private VoiceCue CriticalTyreCue(ModuleEngineerVoiceSnapshot snapshot, string tyreState, bool changed, DateTime now)
        {
            if (!changed) return null;
            if (tyreState == "DETACHED")
                return Cue("chief_tyre_detached", "Wheel detached. Slow down safely and stop the car. We are officially missing a component.", now, true);
            if (tyreState == "FLAT")
                return Cue("chief_tyre_flat", "Puncture. Reduce speed, avoid heavy steering inputs, and return to the pits.", now, true);
            if (tyreState == "POSSIBLELEAK")
                return Cue("chief_tyre_leak", "Possible pressure loss. Avoid kerbs and monitor the car; the tyre may be leaking.", now, true);
            if (tyreState == "CRITICALWEAR")
                return Cue("chief_tyre_critical_wear", "Tyre wear is critical. Box as soon as strategy allows; grip has submitted its resignation.", now, true);
            if (tyreState == "IMBALANCE")
                return Cue("chief_tyre_imbalance", "Tyre pressures are uneven. Keep the inputs smooth and watch the affected corner.", now, false);
            if (tyreState == "WORN")
                return Cue("chief_tyre_worn", "Tyres are worn. Protect the exits and stop asking them questions they can no longer answer.", now, false);
            return null;
        }

        /// <summary>
        /// The first valid reading is a silent baseline. After that, the increase is measured
        /// against the previous sample rather than the last call, so damage creeping up by less
        /// than 4 points per sample never triggers. A call needs a rise of at least 4 points to a
        /// level of 4% or more, outside the 45 s cooldown. A level of 28% or more, or a single jump
        /// of 18 points, is severe and urgent. Example: 10 to 16 is a normal call, 10 to 30 is
        /// severe.
        /// </summary>
        private VoiceCue DamageCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            if (!Valid(snapshot.CarDamageMaximum)) return null;
            double percent = DamagePercent(snapshot.CarDamageMaximum);
            if (!_damageKnown)
            {
                _damageKnown = true;
                _lastDamagePercent = percent;
                return null;
            }
            double increase = percent - _lastDamagePercent;
            _lastDamagePercent = percent;
            if (increase < 4 || percent < 4 || !CooldownPassed(now, _lastDamageCueUtc, DamageCooldown)) return null;
            _lastDamageCueUtc = now;
            bool significant = percent >= 28 || increase >= 18;
            return significant
                ? Cue("chief_damage_severe", "Significant damage detected. Check the car before committing to another fast corner.", now, true)
                : Variant("damage", "chief_damage",
                    "You've picked up damage. The car has noticed, even if you haven't.",
                    "chief_damage_alt",
                    "We have some damage. Nothing theatrical yet, so please stop adding to it.",
                    now, false);
        }

        /// <summary>
        /// Edge detector for leaving the pit lane. The first call records the state; later calls
        /// return true only on a change from in the pit lane to out of it.
        /// </summary>
        private bool PitExit(bool inPitLane)
        {
            if (!_pitLaneKnown) { _pitLaneKnown = true; _lastInPitLane = inPitLane; return false; }
            bool exited = _lastInPitLane && !inPitLane;
            _lastInPitLane = inPitLane;
            return exited;
        }

        /// <summary>
        /// Generic rising-edge detector over a baseline owned by the caller. The first call only
        /// records the value.
        /// </summary>
        private static bool Rising(bool current, ref bool known, ref bool previous)
        {
            if (!known) { known = true; previous = current; return false; }
            bool rose = current && !previous; previous = current; return rose;
        }

        /// <summary>
        /// Values up to 1.001 are read as a 0 to 1 fraction (0.25 becomes 25). Larger values are
        /// taken as a percentage and capped at 100.
        /// </summary>
        private static double DamagePercent(double value)
        {
            return value <= 1.001 ? value * 100.0 : Math.Min(100.0, value);
        }

        /// <summary>
        /// Updates every flag baseline on each call, then returns at most one flag cue. The green
        /// start call and the red, black and safety-car calls are immediate and urgent. Yellow is
        /// limited by its own 45 s cooldown and by 30 s since any flag cue. Checkered, blue, white
        /// and the end of a safety car are stored as one pending cue. That cue is spoken only when
        /// the car is on track above 35 km/h and traffic is quiet, and only if the flag is still
        /// shown.
        /// </summary>
        private VoiceCue FlagCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now, bool trafficBusy)
        {
            bool redRose, yellowRose, safetyCarRose;
            ObserveFlag(snapshot.RedFlagAvailable, snapshot.RedFlag, ref _redFlagKnown, ref _lastRedFlag, out redRose, out bool redFell);
            ObserveFlag(snapshot.YellowFlagAvailable, snapshot.YellowFlag, ref _yellowFlagKnown, ref _lastYellowFlag, out yellowRose, out bool yellowFell);
            ObserveFlag(snapshot.BlueFlagAvailable, snapshot.BlueFlag, ref _blueFlagKnown, ref _lastBlueFlag, out bool blueRose, out bool blueFell);
            ObserveFlag(snapshot.GreenFlagAvailable, snapshot.GreenFlag, ref _greenFlagKnown, ref _lastGreenFlag, out bool greenRose, out bool greenFell);
            bool startBegan = false;
            if (snapshot.GamePhaseAvailable)
            {
                int gamePhase = snapshot.GamePhase;
                // A start is the move into phase 5 from another known phase, so the first sample
                // can never count as one.
                if (_gamePhaseKnown) startBegan = gamePhase == 5 && _lastGamePhase != 5;
                _gamePhaseKnown = true;
                _lastGamePhase = gamePhase;
                // Warm-up (2), gridwalk (3) and grid (4) all precede the moment
                // rF2 switches the start lights on.
                if (gamePhase == 2 || gamePhase == 3 || gamePhase == 4) _raceStartArmed = true;
            }
            bool whiteRose, blackRose, checkeredRose;
            ObserveFlag(snapshot.WhiteFlagAvailable, snapshot.WhiteFlag, ref _whiteFlagKnown, ref _lastWhiteFlag, out whiteRose, out bool whiteFell);
            ObserveFlag(snapshot.BlackFlagAvailable, snapshot.BlackFlag, ref _blackFlagKnown, ref _lastBlackFlag, out blackRose, out bool blackFell);
            ObserveFlag(snapshot.CheckeredFlagAvailable, snapshot.CheckeredFlag, ref _checkeredFlagKnown, ref _lastCheckeredFlag, out checkeredRose, out bool checkeredFell);
            ObserveFlag(snapshot.SafetyCarAvailable, snapshot.SafetyCarActive, ref _safetyCarKnown, ref _lastSafetyCar, out safetyCarRose, out bool safetyCarFell);
            // Lap 0 or 1 of a race is the only time a start can be called, or armed without game
            // phase data.
            bool raceStartWindowOpen = IsRace(Normal(snapshot.SessionType)) && snapshot.CurrentLap >= 0 && snapshot.CurrentLap <= 1;
            if (!snapshot.GamePhaseAvailable && raceStartWindowOpen && snapshot.GreenFlagAvailable && !snapshot.GreenFlag &&
                !snapshot.RedFlag && !snapshot.YellowFlag && !snapshot.SafetyCarActive) _raceStartArmed = true;
            // && binds tighter than ||, so this is either a phase-5 start with the start armed or,
            // without game phase data, a green rising edge with the start armed.
            bool shouldStartRace = !_raceStartCalled && raceStartWindowOpen &&
                !snapshot.RedFlag && !snapshot.YellowFlag && !snapshot.SafetyCarActive &&
                (startBegan && _raceStartArmed || !snapshot.GamePhaseAvailable && greenRose && _raceStartArmed);
            if (shouldStartRace)
            {
                _raceStartCalled = true;
                _raceStartArmed = false;
                MarkFlagCue(now);
                return Cue("chief_start_green", "Green, green, green.", now, true);
            }

            if (redRose) { MarkFlagCue(now); return Cue("chief_flag_red", "Red flag. Slow down safely and follow race control instructions.", now, true); }
            if (blackRose) { MarkFlagCue(now); return Cue("chief_flag_black", "Black flag. Check the display and obey race control immediately.", now, true); }
            if (safetyCarRose) { MarkFlagCue(now); return Cue("chief_flag_safety_car", "Safety car. Slow down, no overtaking, and watch the delta.", now, true); }

            // An edge blocked by the cooldowns or by a more serious flag has already been consumed
            // by ObserveFlag, so that yellow is not called later.
            if (yellowRose && !snapshot.RedFlag && !snapshot.BlackFlag && !snapshot.SafetyCarActive &&
                CooldownPassed(now, _lastYellowCueUtc, YellowRepeatCooldown) &&
                CooldownPassed(now, _lastFlagCueUtc, FlagTransitionCooldown))
            {
                _lastYellowCueUtc = now;
                MarkFlagCue(now);
                return Variant("flag_yellow", "chief_flag_yellow",
                    "Yellow flag. Lift, no overtaking, and be ready for trouble ahead.",
                    "chief_flag_yellow_alt",
                    "Yellow flag. Keep it tidy and leave the archaeology until after the race.",
                    now, true);
            }

            // Priority when several flags change together: checkered, blue, white, then the safety
            // car ending, which is announced as green.
            string pending = string.Empty;
            if (checkeredRose) pending = "checkered";
            else if (blueRose) pending = "blue";
            else if (whiteRose) pending = "white";
            else if (safetyCarFell) pending = "green";
            if (!string.IsNullOrEmpty(pending)) _pendingFlagCue = pending;

            // The pending cue survives this gate and is tried again on the next call.
            if (trafficBusy || snapshot.InPitLane || !Valid(snapshot.SpeedKmh) || snapshot.SpeedKmh < 35) return null;
            string deferred = _pendingFlagCue;
            if (deferred == "blue" && !snapshot.BlueFlag) deferred = string.Empty;
            if (deferred == "white" && !snapshot.WhiteFlag) deferred = string.Empty;
            if (deferred == "checkered" && !snapshot.CheckeredFlag) deferred = string.Empty;
            // Cleared before the cooldown check, so a pending cue blocked by the 30 s flag spacing
            // below is dropped rather than retried.
            _pendingFlagCue = string.Empty;

            // Checkered is spoken regardless of the flag spacing.
            if (deferred == "checkered")
            {
                MarkFlagCue(now);
                return Cue("chief_flag_checkered", "Chequered flag. Bring it home. The paperwork can begin without us.", now, false);
            }
            if (!string.IsNullOrEmpty(deferred) && !CooldownPassed(now, _lastFlagCueUtc, FlagTransitionCooldown))
                return null;
            if (deferred == "blue")
            {
                MarkFlagCue(now);
                return Variant("flag_blue", "chief_flag_blue",
                    "Blue flag. Faster car approaching. Stay predictable and let them work around you.",
                    "chief_flag_blue_alt",
                    "Blue flag. Hold a sensible line; they have the horsepower, they can do the thinking.",
                    now, false);
            }
            if (deferred == "white")
            {
                MarkFlagCue(now);
                return Cue("chief_flag_white", "White flag. Slow car ahead. Keep your eyes up.", now, false);
            }
            if (deferred == "green")
            {
                MarkFlagCue(now);
                return Cue("chief_flag_green", "Green flag. Track is clear. Back to racing.", now, false);
            }
            return null;
        }
        /// <summary>
        /// Every flag cue, urgent or not, also stamps the normal-call time, so flag calls delay
        /// ordinary chatter.
        /// </summary>
        private void MarkFlagCue(DateTime now) { _lastFlagCueUtc = now; _lastNormalCueUtc = now; }
        /// <summary>
        /// Reports rising and falling edges only while the flag is available. An unavailable flag
        /// leaves its baseline untouched, and the first available sample is a baseline with no
        /// edge.
        /// </summary>
        private static void ObserveFlag(bool available, bool current, ref bool known, ref bool previous, out bool rose, out bool fell)
        {
            rose = false; fell = false; if (!available) return;
            if (!known) { known = true; previous = current; return; }
            rose = current && !previous; fell = !current && previous; previous = current;
        }

        /// <summary>
        /// Chooses feedback from the gap to the best lap: within 0.08 s counts as a best, more than
        /// 1.5 s slower as off pace, and anything between as good. With a 92.000 s best, 92.050 is
        /// a best, 93.000 is good and 93.600 is slow. Without a valid best, the good wording is
        /// used.
        /// </summary>
        private VoiceCue LapCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            VoiceCue feedback;
            if (Valid(snapshot.BestLapSeconds) && snapshot.LastLapSeconds <= snapshot.BestLapSeconds + 0.08)
                feedback = Variant("lap_best", "chief_lap_best",
                    "Personal best. Very tidy. Annoyingly competent, in fact.",
                    "chief_lap_best_alt",
                    "New personal best. That was properly quick. Do feel free to repeat it.",
                    now, false);
            else if (Valid(snapshot.BestLapSeconds) && snapshot.LastLapSeconds > snapshot.BestLapSeconds + 1.5)
                feedback = Variant("lap_slow", "chief_lap_slow",
                    "That lap was off the pace. Reset, breathe, and make the next one count.",
                    "chief_lap_slow_alt",
                    "We left time on that lap. No drama; tidy the next one and move on.",
                    now, false);
            else
                feedback = Variant("lap_good", "chief_lap_good",
                    "Good lap. The pace is there; keep doing the boring bits properly.",
                    "chief_lap_good_alt",
                    "Solid lap. Keep that rhythm and let everyone else make the exciting mistakes.",
                    now, false);
            return AddLapTime(snapshot.LastLapSeconds, feedback);
        }

        /// <summary>
        /// Builds a spoken lap time from clips: the intro, the minutes when nonzero, two-digit
        /// seconds, then each millisecond digit, followed by the feedback clip. Example: 83.4567 s
        /// rounds to 83457 ms, giving 1 minute, second 23 and digits 4, 5, 7, with the text Lap
        /// time 1:23.457. An invalid time, or one of 600 s or more, returns the feedback cue alone,
        /// which can be null.
        /// </summary>
        private static VoiceCue AddLapTime(double lapSeconds, VoiceCue feedback)
        {
            if (!Valid(lapSeconds) || lapSeconds >= 600) return feedback;
            int milliseconds = (int)Math.Round(lapSeconds * 1000.0, MidpointRounding.AwayFromZero);
            int minutes = milliseconds / 60000;
            int seconds = (milliseconds / 1000) % 60;
            int millis = milliseconds % 1000;
            // Catches values such as 599.9996 s, which round up to 600000 ms and therefore 10
            // minutes.
            if (minutes < 0 || minutes > 9) return feedback;

            // Each value has its own prerecorded clip.
            string millisecondDigits = millis.ToString("000");
            var parts = new List<string>();
            parts.Add("chief_lap_time_intro");
            if (minutes > 0) parts.Add("chief_lap_minute_" + minutes);
            parts.Add("chief_lap_second_" + seconds.ToString("00"));
            parts.Add("chief_lap_digit_" + millisecondDigits[0]);
            parts.Add("chief_lap_digit_" + millisecondDigits[1]);
            parts.Add("chief_lap_digit_" + millisecondDigits[2]);
            if (feedback != null) parts.Add(feedback.CueId);
            string formatted = minutes + ":" + seconds.ToString("00") + "." + millisecondDigits;
            return new VoiceCue(feedback == null ? "chief_lap_time_report" : feedback.CueId,
                "Lap time " + formatted + "." + (feedback == null ? "" : " " + feedback.Message),
                parts.ToArray());
        }

        /// <summary>
        /// Delegates to the strategy planner and counts any returned report as a normal call.
        /// </summary>
        private VoiceCue PeriodicCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            VoiceCue cue = _strategyReports.PlanPeriodicStrategy(snapshot, now);
            if (cue != null) _lastNormalCueUtc = now; return cue;
        }

        /// <summary>
        /// Walks an eight-step rotation: slots 3 and 7 both use the speech line, and slot 5 falls
        /// through to the race-control line. Advancing the counter also changes the extra minutes
        /// added to the next banter cooldown.
        /// </summary>
        private VoiceCue BanterCue(DateTime now)
        {
            _lastBanterCueUtc = now;
            int roll = _banterRotation++ % 8;
            if (roll == 0) return Cue("chief_banter_radio_open", "Hmm, hmm-hmm, hmm... Oh. The radio was open. Carry on.", now, false);
            if (roll == 1) return Cue("chief_banter_sweepstake", "Quiet spell. The pit wall has started a small sweepstake on your next mistake. No pressure.", now, false);
            if (roll == 2) return Cue("chief_open_mic_coffee", "Ah, that's hot... You didn't hear that.", now, false);
            if (roll == 4) return Cue("chief_open_mic_pen", "Who's taken my pen? ... Your radio is live. ... Copy.", now, false);
            if (roll == 6) return Cue("chief_open_mic_count", "One, two, three... Oh. Mic's open. Nothing to do with your lap times.", now, false);
            if (roll == 3 || roll == 7) return Cue("chief_banter_speech", "I had an inspiring speech prepared, but the lap times asked me to keep it brief.", now, false);
            return Cue("chief_banter_race_control", "Everything is suspiciously calm. Race control must be updating the paperwork.", now, false);
        }

        /// <summary>
        /// Banter is allowed only in a race with no flags or safety car, no slow-car or multi-class
        /// traffic, no opponent pitting, both gaps at least 6 s or unknown, and tyres and brakes in
        /// a settled or learning state.
        /// </summary>
        private static bool CanUseBanter(ModuleEngineerVoiceSnapshot snapshot)
        {
            if (!IsRace(Normal(snapshot.SessionType)) || snapshot.RedFlag || snapshot.YellowFlag ||
                snapshot.BlueFlag || snapshot.SafetyCarActive || snapshot.SlowCarAhead ||
                snapshot.SlowerClassAhead || snapshot.FasterClassBehind ||
                snapshot.OpponentAheadPitting || snapshot.OpponentBehindPitting) return false;
            if (Valid(snapshot.GapAheadSeconds) && snapshot.GapAheadSeconds < 6) return false;
            if (Valid(snapshot.GapBehindSeconds) && snapshot.GapBehindSeconds < 6) return false;
            string tyre = Normal(snapshot.TyreState), brakes = Normal(snapshot.BrakeState);
            return (tyre == "READY" || tyre == "LEARNING" || string.IsNullOrEmpty(tyre)) &&
                (brakes == "MONITORING" || brakes == "BITEREADY" || brakes == "LEARNING" || string.IsNullOrEmpty(brakes));
        }

        /// <summary>
        /// Example: after the fourth banter the rotation is 4, so the next one needs 5 + 4 % 3 = 6
        /// minutes.
        /// </summary>
        private bool MayUseBanter(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            return _sessionStartedUtc != DateTime.MinValue && now - _sessionStartedUtc >= FirstBanterDelay &&
                CanUseBanter(snapshot) && CooldownPassed(now, _lastNormalCueUtc, BanterQuietWindow) &&
                (_lastBanterCueUtc == DateTime.MinValue ||
                 CooldownPassed(now, _lastBanterCueUtc, BanterCooldown + TimeSpan.FromMinutes(_banterRotation % 3)));
        }
        /// <summary>
        /// Fallback range warning built from the pit-window stint estimate. It keeps a baseline
        /// projection of the lap where range runs out (current lap plus stint laps). It speaks once
        /// when, at least two laps later, the projection has dropped by 0.9 laps or more while 2.5
        /// to 8 laps remain, and the drop has held for 3 s. Example: a baseline at lap 10 with 12
        /// laps projects lap 22; at lap 13 with 7.5 laps the projection is 20.5, a drop of 1.5.
        /// </summary>
        private VoiceCue LocalPitTrendAdvice(ModuleEngineerVoiceSnapshot snapshot, DateTime now, bool trafficBusy)
        {
            ModulePlannerVoiceAdviceSnapshot advice = snapshot.PlannerAdvice;
            // The planner already supplies the same stint calculation.
            // This fallback exists only before a valid stint plan has been established.
            if (advice != null && advice.HasStintPlan && advice.TelemetryFresh && advice.RaceSession &&
                Valid(advice.PlannedStintRemainingSeconds) && advice.PlannedStintRemainingSeconds > 0)
            { ResetLocalPitTrend(); return null; }
            ModuleEngineerStrategySnapshot strategy = snapshot.Strategy;
            string resource = Normal(snapshot.PitWindowLimitingResource);
            bool fuelRange = resource == "FUEL";
            bool energyRange = resource == "NRG" || resource == "VE" || resource == "ENERGY";
            // Requires a strategy computed within the last 2 s (and at most 1 s ahead of now) for
            // this lap and session, lap 4 or later, off the pit lane, a fuel or energy limit, and
            // no yellow, safety car or red flag. Failing any of these clears the trend.
            bool eligible = IsRace(Normal(snapshot.SessionType)) && strategy != null &&
                strategy.CalculatedUtc != DateTime.MinValue && strategy.CalculatedUtc <= now.AddSeconds(1) &&
                (now - strategy.CalculatedUtc).TotalSeconds <= 2 &&
                strategy.CurrentLap == snapshot.CurrentLap &&
                Normal(strategy.SessionType) == Normal(snapshot.SessionType) &&
                Valid(snapshot.PitWindowStintLaps) && snapshot.CurrentLap >= 4 &&
                !snapshot.InPitLane && (fuelRange || energyRange) && !snapshot.YellowFlag &&
                !snapshot.SafetyCarActive && !snapshot.RedFlag;
            double projected;
            string cueId;
            string message;
            if (!eligible) { ResetLocalPitTrend(); return null; }
            // Skipping a lap between samples discards the baseline.
            if (_localPitLastLap != int.MinValue && snapshot.CurrentLap - _localPitLastLap > 1) ResetLocalPitTrend();
            _localPitLastLap = snapshot.CurrentLap;
            projected = snapshot.CurrentLap + snapshot.PitWindowStintLaps;
            // A new baseline is taken on first sight or when the limiting resource changes; it is
            // not moved after that.
            if (!Valid(_localPitProjectedLap) || _localPitResource != resource)
            {
                _localPitProjectedLap = projected; _localPitBaselineLap = snapshot.CurrentLap; _localPitResource = resource;
                return null;
            }
            // Failing the drop test restarts the 3 s confirmation timer.
            if (_localPitTrendAnnounced || snapshot.CurrentLap - _localPitBaselineLap < 2 ||
                snapshot.PitWindowStintLaps < 2.5 || snapshot.PitWindowStintLaps > 8 ||
                _localPitProjectedLap - projected < 0.9) { _localPitCandidateSinceUtc = DateTime.MinValue; return null; }
            if (_localPitCandidateSinceUtc == DateTime.MinValue) { _localPitCandidateSinceUtc = now; return null; }
            // Traffic or low speed only postpones the call; the confirmation timer keeps running.
            if ((now - _localPitCandidateSinceUtc).TotalSeconds < 3 || trafficBusy ||
                !Valid(snapshot.SpeedKmh) || snapshot.SpeedKmh < 35) return null;
            _localPitTrendAnnounced = true;
            cueId = fuelRange ? "chief_box_trend_fuel" : "chief_box_trend_energy";
            message = fuelRange
                ? "Fuel range has dropped against the earlier projection. We may need to bring the next stop forward. Review the pit timing."
                : "Energy range has dropped against the earlier projection. We may need to bring the next stop forward. Review the pit timing.";
            return Cue(cueId, message, now, true);
        }

        private void ResetLocalPitTrend()
        {
            _localPitProjectedLap = double.NaN; _localPitBaselineLap = int.MinValue; _localPitLastLap = int.MinValue;
            _localPitResource = string.Empty; _localPitCandidateSinceUtc = DateTime.MinValue; _localPitTrendAnnounced = false;
        }

        /// <summary>
        /// Speaks the planner's early-stop advice when its live range is clearly below plan. Every
        /// gate must pass: telemetry at most 2 s old, confidence of 75% or more, lap 2 or later, on
        /// track at speed, no caution, sensible range and reference lap, and the planner's fixed
        /// message prefix. Any failure clears the candidate. Planned laps are the remaining stint
        /// seconds divided by the reference lap: 1800 s at 90 s is 20 laps, so a live range of
        /// 19.25 laps or less qualifies.
        /// </summary>
        private VoiceCue PlannerPitAdvice(ModuleEngineerVoiceSnapshot snapshot, DateTime now, bool trafficBusy)
        {
            ModulePlannerVoiceAdviceSnapshot advice = snapshot.PlannerAdvice;
            if (advice == null || !advice.HasStintPlan || !IsRace(Normal(snapshot.SessionType)) ||
                !advice.RaceSession || !advice.TelemetryFresh ||
                !Valid(advice.TelemetryAgeSeconds) || advice.TelemetryAgeSeconds > 2 ||
                !advice.AdviceAvailable || advice.ConfidencePercent < 75 ||
                snapshot.InPitLane || trafficBusy ||
                !Valid(snapshot.SpeedKmh) || snapshot.SpeedKmh < 35 || snapshot.CurrentLap < 2 ||
                snapshot.YellowFlag || snapshot.SafetyCarActive || snapshot.RedFlag ||
                !Valid(advice.RangeLaps) || advice.RangeLaps < 1.25 ||
                !Valid(advice.PlannedStintRemainingSeconds) ||
                !Valid(advice.ReferenceLapSeconds) || advice.ReferenceLapSeconds < 30 ||
                advice.PitStops < 0) { _plannerAdviceCandidate = string.Empty; _plannerAdviceCandidateSinceUtc = DateTime.MinValue; return null; }

            double plannedRangeLaps = advice.PlannedStintRemainingSeconds / advice.ReferenceLapSeconds;
            // Only speak when the advice is clearly shorter than plan.
            if (plannedRangeLaps < 1.5 || plannedRangeLaps - advice.RangeLaps < 0.75 ||
                !(advice.AdviceMessage ?? string.Empty).StartsWith("ACTUEEL BEREIK KORTER",
                    StringComparison.OrdinalIgnoreCase)) { _plannerAdviceCandidate = string.Empty; _plannerAdviceCandidateSinceUtc = DateTime.MinValue; return null; }
            // A new pit-stop count restarts the candidate. The advice is spoken at most once per
            // count and no more than once every 3 minutes.
            if (_lastPlannerPitStops != advice.PitStops)
            {
                _lastPlannerPitStops = advice.PitStops; _plannerAdviceCandidate = string.Empty;
                _plannerAdviceCandidateSinceUtc = DateTime.MinValue;
            }
            if (_plannerAdviceSpokenForPitStops == advice.PitStops || !CooldownPassed(now, _lastPlannerAdviceUtc, TimeSpan.FromMinutes(3)))
                return null;
            string limitedBy = Normal(advice.LimitingResource);
            // Resource names are matched by substring in the order fuel, energy, tyres, so a name
            // matching more than one takes the first.
            string cueId = limitedBy.Contains("FUEL") ? "chief_box_planner_fuel" :
                limitedBy.Contains("ENERGY") || limitedBy.Contains("NRG") || limitedBy.Contains("VE") ? "chief_box_planner_energy" :
                limitedBy.Contains("BANDEN") || limitedBy.Contains("TYRE") ? "chief_box_planner_tyres" : "chief_box_planner_range";
            // The same cue id must persist for 3 s before it is spoken; a different id restarts
            // the wait.
            if (_plannerAdviceCandidate != cueId)
            {
                _plannerAdviceCandidate = cueId; _plannerAdviceCandidateSinceUtc = now; return null;
            }
            if ((now - _plannerAdviceCandidateSinceUtc).TotalSeconds < 3) return null;
            _plannerAdviceSpokenForPitStops = advice.PitStops; _lastPlannerAdviceUtc = now;
            string message = cueId == "chief_box_planner_fuel"
                ? "Fuel range is shorter than the planned stint. Consider bringing the pit stop forward. Check the pit plan."
                : cueId == "chief_box_planner_energy"
                    ? "Energy range is shorter than the planned stint. Consider bringing the pit stop forward. Check the pit plan."
                    : cueId == "chief_box_planner_tyres"
                        ? "Tyre wear limits this stint sooner than planned. Consider bringing the pit stop forward. Check the pit plan."
                        : "Live range is shorter than the planned stint. Consider bringing the pit stop forward. Check the pit plan.";
            return Cue(cueId, message, now, true);
        }

        /// <summary>
        /// Returns every tracker to its start-of-session state, including the strategy planner and
        /// the wording alternation. Observe calls it on a session change or lap rewind, and the
        /// next snapshot seeds the session start again.
        /// </summary>
        public void Reset()
        {
            _lastFocusedRangeState = string.Empty;
            _lastObservedLap = int.MinValue;
            _pendingFocusedLap = int.MinValue;
            _pendingFocusedTime = double.NaN;
            _pendingFocusedUntil = DateTime.MinValue;
            _focusedPreviousLapValid = true;
            _lastBoxLap = int.MinValue;
            _lastPlannerPitStops = int.MinValue;
            _plannerAdviceSpokenForPitStops = int.MinValue;
            _plannerAdviceCandidateSinceUtc = DateTime.MinValue;
            _lastPlannerAdviceUtc = DateTime.MinValue;
            _plannerAdviceCandidate = string.Empty;
            ResetLocalPitTrend();
            _lastPosition = 0;
            _lastLapReported = int.MinValue;
            _lastPenaltyCount = -1;
            _lastTrackLimitsLap = int.MinValue;
            _trackLimitCallsThisLap = 0;
            _lastSector = int.MinValue;
            _announcedBoxWithoutLap = false;
            _fuelAppliedAnnounced = false;
            _windowOpenAnnounced = false;
            _halfwayAnnounced = false;
            _tenMinutesAnnounced = false;
            _fiveMinutesAnnounced = false;
            _finalLapAnnounced = false;
            _startAnnounced = false;
            _coldBrakesAnnounced = false;
            _coldBrakesWindowUtc = DateTime.MinValue;
            _lastBrakeState = string.Empty;
            _lastTyreState = string.Empty;
            _lastSessionType = string.Empty;
            _lastPenaltyType = string.Empty;
            _sessionStartedUtc = DateTime.MinValue;
            _lastNormalCueUtc = DateTime.MinValue;
            _lastBrakeCueUtc = DateTime.MinValue;
            _lastTyreCueUtc = DateTime.MinValue;
            _lastGapCueUtc = DateTime.MinValue;
            _lastSectorCueUtc = DateTime.MinValue;
            _lastTrackLimitsCueUtc = DateTime.MinValue;
            _previousGapAhead = double.NaN;
            _previousGapBehind = double.NaN;
            _lastTrackLimitsSteps = double.NaN;
            _lapValidityKnown = false;
            _lastLapWasValid = false;
            _strategyReports.Reset();
            _zeroBasedSectors = false;
            _oneBasedSectors = false;
            _slowerClassAheadLatched = false;
            _fasterClassBehindLatched = false;
            _lastSlowerClassCueUtc = DateTime.MinValue;
            _lastFasterClassCueUtc = DateTime.MinValue;
            _redFlagKnown = false;
            _yellowFlagKnown = false;
            _blueFlagKnown = false;
            _greenFlagKnown = false;
            _whiteFlagKnown = false;
            _blackFlagKnown = false;
            _checkeredFlagKnown = false;
            _safetyCarKnown = false;
            _lastRedFlag = false;
            _lastYellowFlag = false;
            _lastBlueFlag = false;
            _lastGreenFlag = false;
            _gamePhaseKnown = false;
            _lastGamePhase = 0;
            _raceStartArmed = false;
            _raceStartCalled = false;
            _lastWhiteFlag = false;
            _lastBlackFlag = false;
            _lastCheckeredFlag = false;
            _lastSafetyCar = false;
            _pendingFlagCue = string.Empty;
            _lastFlagCueUtc = DateTime.MinValue;
            _lastYellowCueUtc = DateTime.MinValue;
            _slowCarAheadLatched = false;
            _slowCarCandidateSinceUtc = DateTime.MinValue;
            _lastSlowCarCueUtc = DateTime.MinValue;
            _opponentAheadPitKnown = false;
            _opponentBehindPitKnown = false;
            _lastOpponentAheadPitting = false;
            _lastOpponentBehindPitting = false;
            _lastOpponentPitCueUtc = DateTime.MinValue;
            _pitLaneKnown = false;
            _lastInPitLane = false;
            _damageKnown = false;
            _lastDamagePercent = 0;
            _lastDamageCueUtc = DateTime.MinValue;
            _lastBanterCueUtc = DateTime.MinValue;
            _banterRotation = 0;
            _trackedClassPosition = 0;
            _trackedClassAheadId = string.Empty;
            _trackedClassAheadOnTrack = false;
            _trackedClassAheadPitting = false;
            ClearOvertakeCandidate();
            _variants.Clear();
        }

        /// <summary>
        /// Alternates two wordings per key across calls: uses 0, 2, 4 get the first wording and
        /// uses 1, 3 the alternate. A missing key reads as 0.
        /// </summary>
        private VoiceCue Variant(string key, string firstId, string firstMessage, string secondId, string secondMessage, DateTime now, bool urgent)
        {
            int index;
            _variants.TryGetValue(key, out index);
            _variants[key] = index + 1;
            return (index & 1) == 0 ? Cue(firstId, firstMessage, now, urgent) : Cue(secondId, secondMessage, now, urgent);
        }

        /// <summary>
        /// Sector numbers outside 1 to 3 return NaN, which callers treat as missing.
        /// </summary>
        private static double SectorValue(ModuleEngineerVoiceSnapshot snapshot, int sector, bool best)
        {
            if (sector == 1) return best ? snapshot.Sector1BestSeconds : snapshot.Sector1LastSeconds;
            if (sector == 2) return best ? snapshot.Sector2BestSeconds : snapshot.Sector2LastSeconds;
            if (sector == 3) return best ? snapshot.Sector3BestSeconds : snapshot.Sector3LastSeconds;
            return double.NaN;
        }

        /// <summary>
        /// Urgent cues leave the normal-call clock alone, so they never delay ordinary calls;
        /// non-urgent ones restart it.
        /// </summary>
        private VoiceCue Cue(string id, string message, DateTime now, bool urgent)
        {
            if (!urgent) _lastNormalCueUtc = now;
            return new VoiceCue(id, message);
        }

        private bool MaySpeakNormally(DateTime now) { return CooldownPassed(now, _lastNormalCueUtc, NormalCallInterval); }
        private bool MayBreakSilence(DateTime now) { return CooldownPassed(now, _lastNormalCueUtc, MaximumRadioSilence); }
        /// <summary>
        /// Negative lap numbers cannot tell laps apart, so a single flag allows one call until no
        /// box request is active.
        /// </summary>
        private bool BoxMaySpeak(int lap) { return lap >= 0 ? _lastBoxLap != lap : !_announcedBoxWithoutLap; }
        private void MarkBoxSpoken(int lap) { if (lap >= 0) _lastBoxLap = lap; else _announcedBoxWithoutLap = true; }
        /// <summary>
        /// A substring match, so any session name containing RACE counts.
        /// </summary>
        private static bool IsRace(string session) { return session.IndexOf("RACE", StringComparison.OrdinalIgnoreCase) >= 0; }
        private static bool Changed(string previous, string current) { return !string.IsNullOrEmpty(previous) && !string.IsNullOrEmpty(current) && !string.Equals(previous, current, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// MinValue means never, which always passes. A time earlier than the stored one gives a
        /// negative span and blocks until time catches up.
        /// </summary>
        private static bool CooldownPassed(DateTime now, DateTime previous, TimeSpan cooldown)
        {
            return previous == DateTime.MinValue || now - previous >= cooldown;
        }
        /// <summary>
        /// Negative values count as missing, so a negative gap or time is ignored just like NaN.
        /// </summary>
        private static bool Valid(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }
        private static bool Is(string value, string expected) { return string.Equals((value ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Example: " Window Open " becomes WINDOWOPEN, and null becomes an empty string.
        /// </summary>
        private static string Normal(string value) { return (value ?? string.Empty).Trim().Replace(" ", string.Empty).ToUpperInvariant(); }
    }
}
