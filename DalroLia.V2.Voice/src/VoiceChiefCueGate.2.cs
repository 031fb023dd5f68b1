/*
 * Decides, one telemetry snapshot at a time, whether the race-engineer voice should say something,
 * and returns a single VoiceCue or null. Observe works down a fixed priority ladder: penalties,
 * flags, box and fuel calls, critical tyre and damage calls, and then, only while the car is on
 * track at 35 km/h or more and traffic is not busy, overtakes, pit exit, track limits, traffic,
 * thermal, milestone, lap, position, gap, sector, banter and periodic calls. Edge detection,
 * latches and cooldowns live in instance fields that persist between calls, so snapshots are
 * expected in time order from one session. Observe calls Reset itself when the session type
 * changes or the lap number goes backwards. Every non-urgent cue stamps one shared timestamp, and
 * that timestamp throttles the lower-priority chatter.
 */
using System;
using System.Collections.Generic;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Voice
{
    /// <summary>Converts reconciled engineering state into occasional, spoken human-facing cues.</summary>
    public sealed class VoiceChiefCueGate
    {
        /// <summary>
        /// Minimum spacing between non-urgent cues that pass through MaySpeakNormally. It is
        /// measured from _lastNormalCueUtc, which Cue (for non-urgent cues) and MarkFlagCue
        /// refresh.
        /// </summary>
        private static readonly TimeSpan NormalCallInterval = TimeSpan.FromSeconds(80d);
        /// <summary>
        /// Once this long has passed without a non-urgent cue, MayBreakSilence lets PeriodicCue
        /// fill the quiet, so filler appears at most once per 150 seconds of silence.
        /// </summary>
        private static readonly TimeSpan MaximumRadioSilence = TimeSpan.FromSeconds(150d);
        /// <summary>
        /// Banter stays locked until this long after _sessionStartedUtc, the time of the first
        /// snapshot seen since construction or Reset.
        /// </summary>
        private static readonly TimeSpan FirstBanterDelay = TimeSpan.FromMinutes(5d);
        /// <summary>
        /// Base spacing between banter lines. MayUseBanter adds 0, 1 or 2 extra minutes from
        /// _banterRotation % 3, so the real spacing is 5, 6 or 7 minutes.
        /// </summary>
        private static readonly TimeSpan BanterCooldown = TimeSpan.FromMinutes(5d);
        private static readonly TimeSpan BanterQuietWindow = TimeSpan.FromSeconds(35d);
        /// <summary>
        /// Shared by the hot-brake and hot-tyre cues. The cold-brake cue also checks it against
        /// _lastBrakeCueUtc.
        /// </summary>
        private static readonly TimeSpan ThermalCooldown = TimeSpan.FromSeconds(120d);
        private static readonly TimeSpan GapReportInterval = TimeSpan.FromSeconds(145d);
        private static readonly TimeSpan SectorReportInterval = TimeSpan.FromSeconds(110d);
        private static readonly TimeSpan TrackLimitsCooldown = TimeSpan.FromSeconds(18d);
        private static readonly TimeSpan MultiClassCooldown = TimeSpan.FromSeconds(55d);
        private static readonly TimeSpan SlowCarCooldown = TimeSpan.FromSeconds(90d);
        /// <summary>
        /// A slow car must stay within 5.5 seconds ahead for this long, without a break, before
        /// SlowCarCue speaks.
        /// </summary>
        private static readonly TimeSpan SlowCarConfirmation = TimeSpan.FromSeconds(2d);
        private static readonly TimeSpan OpponentPitCooldown = TimeSpan.FromSeconds(90d);
        private static readonly TimeSpan DamageCooldown = TimeSpan.FromSeconds(45d);
        private static readonly TimeSpan FlagTransitionCooldown = TimeSpan.FromSeconds(30d);
        private static readonly TimeSpan YellowRepeatCooldown = TimeSpan.FromSeconds(45d);
        /// <summary>
        /// An overtake candidate must hold for at least 1.25 seconds before it is spoken, and it is
        /// dropped once it is older than OvertakeExpiry.
        /// </summary>
        private static readonly TimeSpan OvertakeConfirmation = TimeSpan.FromSeconds(1.25);
        private static readonly TimeSpan OvertakeExpiry = TimeSpan.FromSeconds(12d);

        /// <summary>
        /// int.MinValue means no lap seen yet. The new-lap and lap-reset tests both require a value
        /// of 0 or more, so negative laps never count as progress.
        /// </summary>
        private int _lastObservedLap = int.MinValue;
        private int _lastBoxLap = int.MinValue;
        /// <summary>
        /// Zero means no position known yet. Only positive positions are stored or compared.
        /// </summary>
        private int _lastPosition;
        private int _lastLapReported = int.MinValue;
        /// <summary>
        /// -1 means no penalty count seen yet, so the first positive count after construction or
        /// Reset counts as a new penalty.
        /// </summary>
        private int _lastPenaltyCount = -1;
        /// <summary>
        /// Counts track-limit calls within _lastTrackLimitsLap. A value of 2 or more selects the
        /// harsher wording.
        /// </summary>
        private int _trackLimitCallsThisLap;
        private int _lastTrackLimitsLap = int.MinValue;
        private int _lastSector = int.MinValue;
        /// <summary>
        /// Guards the box call on snapshots whose lap number is negative, where a per-lap guard
        /// cannot be used. It is cleared by any snapshot without a box request.
        /// </summary>
        private bool _announcedBoxWithoutLap;
        private bool _fuelAppliedAnnounced;
        private bool _windowOpenAnnounced;
        private bool _halfwayAnnounced;
        private bool _tenMinutesAnnounced;
        private bool _fiveMinutesAnnounced;
        private bool _finalLapAnnounced;
        private bool _startAnnounced;
        private bool _coldBrakesAnnounced;
        /// <summary>
        /// Start of the 90-second window in which cold-brake calls are allowed. DateTime.MinValue
        /// means the window has not opened yet.
        /// </summary>
        private DateTime _coldBrakesWindowUtc = DateTime.MinValue;
        private string _lastBrakeState = string.Empty;
        private string _lastTyreState = string.Empty;
        private string _lastSessionType = string.Empty;
        private string _lastPenaltyType = string.Empty;
        private DateTime _sessionStartedUtc = DateTime.MinValue;
        private DateTime _lastNormalCueUtc = DateTime.MinValue;
        private DateTime _lastBrakeCueUtc = DateTime.MinValue;
        private DateTime _lastTyreCueUtc = DateTime.MinValue;
        private DateTime _lastGapCueUtc = DateTime.MinValue;
        private DateTime _lastSectorCueUtc = DateTime.MinValue;
        private DateTime _lastTrackLimitsCueUtc = DateTime.MinValue;
        private bool _lapValidityKnown;
        private bool _lastLapWasValid;
        /// <summary>
        /// NaN until a valid gap arrives. With no previous value, the first gap under the threshold
        /// counts as closing.
        /// </summary>
        private double _previousGapAhead = double.NaN;
        private double _previousGapBehind = double.NaN;
        private double _lastTrackLimitsSteps = double.NaN;
        private int _periodicRotation;
        /// <summary>
        /// Sector numbering is inferred from what has been seen. A 0 marks zero-based numbering and
        /// a 3 marks one-based numbering, and both flags stay set until Reset.
        /// </summary>
        private bool _zeroBasedSectors;
        private bool _oneBasedSectors;
        /// <summary>
        /// These latches give hysteresis. Each multi-class call fires once when the car gets close
        /// and re-arms only after the gap has opened well past the trigger distance.
        /// </summary>
        private bool _slowerClassAheadLatched;
        private bool _fasterClassBehindLatched;
        private DateTime _lastSlowerClassCueUtc = DateTime.MinValue;
        private DateTime _lastFasterClassCueUtc = DateTime.MinValue;
        /// <summary>
        /// Each Known flag stays false until the first snapshot that reports that flag as
        /// available. That first reading only seeds the matching _last value, so it produces no
        /// edge.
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
        /// Armed by pre-start game phases, or by a lap 0 or 1 race snapshot with green not yet
        /// shown. _raceStartCalled then limits the green-start call to one per session.
        /// </summary>
        private bool _raceStartArmed;
        private bool _raceStartCalled;
        private bool _lastWhiteFlag;
        private bool _lastBlackFlag;
        private bool _lastCheckeredFlag;
        private bool _lastSafetyCar;
        /// <summary>
        /// Holds one of "checkered", "blue", "white" or "green" while the car cannot be spoken to.
        /// It is cleared on the next call that gets past the speed and pit checks in FlagCue.
        /// </summary>
        private string _pendingFlagCue = string.Empty;
        private DateTime _lastFlagCueUtc = DateTime.MinValue;
        private DateTime _lastYellowCueUtc = DateTime.MinValue;
        private bool _slowCarAheadLatched;
        /// <summary>
        /// Time the current slow-car reading first came within 5.5 seconds. DateTime.MinValue means
        /// no confirmation is running.
        /// </summary>
        private DateTime _slowCarCandidateSinceUtc = DateTime.MinValue;
        private DateTime _lastSlowCarCueUtc = DateTime.MinValue;
        private bool _opponentAheadPitKnown;
        private bool _opponentBehindPitKnown;
        private bool _lastOpponentAheadPitting;
        private bool _lastOpponentBehindPitting;
        private DateTime _lastOpponentPitCueUtc = DateTime.MinValue;
        private bool _pitLaneKnown;
        private bool _lastInPitLane;
        private bool _damageKnown;
        /// <summary>
        /// High-water mark of damage in percent. It only ever moves up until Reset.
        /// </summary>
        private double _lastDamagePercent;
        private DateTime _lastDamageCueUtc = DateTime.MinValue;
        private DateTime _lastBanterCueUtc = DateTime.MinValue;
        private int _banterRotation;
        /// <summary>
        /// Snapshot of the class car ahead from the previous call. TrackOvertake compares it with
        /// the current car behind to spot a completed pass.
        /// </summary>
        private string _trackedClassAheadId = string.Empty;
        private int _trackedClassPosition;
        private bool _trackedClassAheadOnTrack;
        private bool _trackedClassAheadPitting;
        /// <summary>
        /// The pending overtake: which car was passed, the position gained, and when. An empty id
        /// means no candidate.
        /// </summary>
        private string _overtakeCandidateId = string.Empty;
        private int _overtakeCandidatePosition;
        private DateTime _overtakeCandidateSinceUtc = DateTime.MinValue;
        /// <summary>
        /// Call counts per Variant key, which alternate between two wordings. Keys are compared
        /// case-insensitively.
        /// </summary>
        private readonly Dictionary<string, int> _variants = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Convenience overload for callers without traffic information. It treats traffic as not
        /// busy.
        /// </summary>
        public VoiceCue Observe(ModuleEngineerVoiceSnapshot snapshot)
        {
            return Observe(snapshot, false);
        }

        /// <summary>
        /// Returns the highest-priority cue due for this snapshot, or null. Each early return skips
        /// every later check, so the bookkeeping in lower checks such as GapCue, TrackLimitsCue or
        /// OpponentPitCue does not run on a call that returned above them.
        /// </summary>
        public VoiceCue Observe(ModuleEngineerVoiceSnapshot snapshot, bool trafficBusy)
        {
            if (snapshot == null)
            {
                return null;
            }

            // Snapshots without a timestamp fall back to the current UTC clock, so cooldowns are
            // measured against wall time for those calls.
            DateTime now = snapshot.TimestampUtc == DateTime.MinValue ? DateTime.UtcNow : snapshot.TimestampUtc;
            // Normal trims the text, removes spaces and upper-cases it. For example " Race "
            // becomes "RACE".
            string sessionType = Normal(snapshot.SessionType);
            // A session change needs both the stored and the new session type to be non-empty, so
            // a blank session type never triggers a Reset.
            bool sessionChanged = !string.IsNullOrEmpty(_lastSessionType)
                && !string.IsNullOrEmpty(sessionType)
                && !string.Equals(_lastSessionType, sessionType, StringComparison.OrdinalIgnoreCase);
            // For example, a last lap of 12 followed by lap 0 resets all state. Negative lap
            // numbers on either side never trigger this.
            bool lapReset = _lastObservedLap >= 0 && snapshot.CurrentLap >= 0 && snapshot.CurrentLap < _lastObservedLap;
            if (sessionChanged || lapReset)
            {
                // Reset empties _lastSessionType and _lastObservedLap, so the lines that follow
                // re-seed them from this snapshot.
                Reset();
            }

            // The session type is stored only when none is held, so after that it changes only
            // through Reset.
            if (string.IsNullOrEmpty(_lastSessionType) && !string.IsNullOrEmpty(sessionType))
            {
                _lastSessionType = sessionType;
            }

            // The first snapshot after construction or Reset starts the session clock. It also
            // stamps the normal-cue time, so routine calls wait 80 seconds and filler waits 150
            // seconds from the start.
            if (_sessionStartedUtc == DateTime.MinValue)
            {
                _sessionStartedUtc = now;
                _lastNormalCueUtc = now;
            }

            int previousLap = _lastObservedLap;
            // The first snapshot never counts as a new lap, because previousLap is still
            // int.MinValue.
            bool newLap = previousLap >= 0 && snapshot.CurrentLap > previousLap;
            _lastObservedLap = snapshot.CurrentLap;
            // Runs before any early return, so the record of the car ahead is refreshed on every
            // snapshot.
            TrackOvertake(snapshot, now);

            VoiceCue penaltyCue = PenaltyCue(snapshot, now);
            if (penaltyCue != null)
            {
                return penaltyCue;
            }

            // Flag edges are computed only inside FlagCue. A change that arrives on a snapshot
            // that returned a penalty cue is still caught on the next call, because the stored
            // previous value was not updated.
            VoiceCue flagCue = FlagCue(snapshot, now, trafficBusy);
            if (flagCue != null)
            {
                return flagCue;
            }

            string fuelState = Normal(snapshot.FuelLockState);
            // Any in-progress fuel state re-arms the "fuel applied" call, so the next APPLIED is
            // announced again.
            if (fuelState == "ARMED" || fuelState == "WRITING" || fuelState == "LOCKED" || fuelState == "CALCULATED" || fuelState == "LEARNING")
            {
                _fuelAppliedAnnounced = false;
            }

            // Either source requests a box call. Is trims and ignores case but keeps inner spaces.
            bool boxRequest = Is(snapshot.PitWindowStatus, "BOX THIS LAP") || Is(snapshot.FuelLockTrigger, "AUTO PIT REQUEST");
            // Allows one box call per lap number, or only one while the lap is negative until a
            // snapshot without a request re-arms it.
            if (boxRequest && BoxMaySpeak(snapshot.CurrentLap))
            {
                MarkBoxSpoken(snapshot.CurrentLap);
                // When fuel is already applied, the box call covers it, and the flag stops the
                // separate fuel-applied call that would follow.
                if (fuelState == "APPLIED")
                {
                    _fuelAppliedAnnounced = true;
                    return Variant("box", "chief_box_request", "Box this lap. Fuel is set. Try not to reorganise the pit wall.",
                        "chief_box_request_alt", "Box this lap. Fuel is ready. Bring it in cleanly and leave the furniture where it is.", now, true);
                }
                // Built directly rather than through Cue, so it does not stamp _lastNormalCueUtc.
                return new VoiceCue("chief_box_reminder", "Box this lap. Confirm on pit entry.", "chief_test");
            }

            // While a box request stays active after it has been spoken, the rest of the ladder is
            // silenced.
            if (boxRequest)
            {
                return null;
            }
            // Reached only without a box request. This re-arms the box call for snapshots with no
            // lap number.
            _announcedBoxWithoutLap = false;

            if (fuelState == "APPLIED" && !_fuelAppliedAnnounced)
            {
                _fuelAppliedAnnounced = true;
                return Variant("fuel_applied", "chief_fuel_applied", "Fuel target confirmed. Even the computer agrees.",
                    "chief_fuel_applied_alt", "Fuel target is set. One less thing for you to improvise.", now, true);
            }

            string brakeState = Normal(snapshot.BrakeState);
            string tyreState = Normal(snapshot.TyreState);
            // Changed needs both the old and the new state to be non-empty, so the first state
            // after Reset only seeds the stored value.
            bool brakeChanged = Changed(_lastBrakeState, brakeState);
            bool tyreChanged = Changed(_lastTyreState, tyreState);
            // Stored before any of the returns that follow, so the next call always compares with
            // this snapshot.
            _lastBrakeState = brakeState;
            _lastTyreState = tyreState;

            // Called on every snapshot that gets this far, so the pit-lane edge is tracked even
            // when a cue returns early.
            bool pitExit = PitExit(snapshot.InPitLane);
            if (pitExit)
            {
                // Leaving the pit lane opens a fresh cold-brake window starting now.
                _coldBrakesAnnounced = false;
                _coldBrakesWindowUtc = now;
            }
            // The window also opens once, the first time the car is on track on a positive lap at
            // 35 km/h or more.
            if (_coldBrakesWindowUtc == DateTime.MinValue &&
                !snapshot.InPitLane &&
                snapshot.CurrentLap > 0 &&
                Valid(snapshot.SpeedKmh) &&
                snapshot.SpeedKmh >= 35d)
            {
                _coldBrakesWindowUtc = now;
            }
            // The window lasts 90 seconds from its start and closes once a cold-brake call is
            // made. For example, a window opened at t=100 s allows the call until t=190 s.
            bool coldBrakesWindow = !_coldBrakesAnnounced &&
                _coldBrakesWindowUtc != DateTime.MinValue &&
                now >= _coldBrakesWindowUtc &&
                now - _coldBrakesWindowUtc <= TimeSpan.FromSeconds(90d);

            // Critical tyre states are announced only on a change of state, ahead of damage and of
            // the on-track guard.
            VoiceCue criticalTyreCue = CriticalTyreCue(snapshot, tyreState, tyreChanged, now);
            if (criticalTyreCue != null)
            {
                return criticalTyreCue;
            }

            VoiceCue damageCue = DamageCue(snapshot, now);
            if (damageCue != null)
            {
                return damageCue;
            }

            // Everything below needs the car on track on a positive lap at 35 km/h or more. A
            // pit-exit snapshot below that speed therefore loses its pit-exit calls, because
            // pitExit is true for that one call only.
            if (snapshot.InPitLane || !Valid(snapshot.SpeedKmh) || snapshot.SpeedKmh < 35d || snapshot.CurrentLap <= 0)
            {
                return null;
            }

            // Busy traffic mutes every call below, including overtakes and filler.
            if (trafficBusy)
            {
                return null;
            }

            VoiceCue overtakeCue = OvertakeCue(snapshot, now);
            if (overtakeCue != null)
            {
                return overtakeCue;
            }

            if (pitExit)
            {
                // Close traffic behind takes priority over temperature warnings on the pit-exit
                // snapshot.
                if (Valid(snapshot.ClosestCarBehindGapSeconds) && snapshot.ClosestCarBehindGapSeconds < 4d)
                {
                    return Cue("chief_pit_exit_traffic", "Traffic behind on pit exit. Hold your line and build speed cleanly.", now, true);
                }
                // The combined cold call needs the cold-brake window. If the window is closed, the
                // code falls through to the cold-tyre call below.
                if (tyreState == "COLD" && brakeState == "BRAKESCOLD")
                {
                    if (coldBrakesWindow)
                    {
                        _coldBrakesAnnounced = true;
                        return Cue("chief_pit_exit_cold", "Cold tyres and cold brakes on pit exit. Give them a lap before requesting heroics.", now, false);
                    }
                }
                if (tyreState == "COLD")
                {
                    return Cue("chief_pit_exit_cold_tyres", "Cold tyres on pit exit. Bring them in gently; grip is currently theoretical.", now, false);
                }
                // Reached with cold brakes only when the tyres are not cold. It is also limited to
                // the cold-brake window.
                if (brakeState == "BRAKESCOLD")
                {
                    if (coldBrakesWindow)
                    {
                        _coldBrakesAnnounced = true;
                        return Cue("chief_pit_exit_cold_brakes", "Cold brakes on pit exit. Build the temperature before leaning on them.", now, false);
                    }
                }
            }

            VoiceCue trackLimitsCue = TrackLimitsCue(snapshot, now);
            if (trackLimitsCue != null)
            {
                return trackLimitsCue;
            }

            VoiceCue slowCarCue = SlowCarCue(snapshot, now);
            if (slowCarCue != null)
            {
                return slowCarCue;
            }

            VoiceCue multiClassCue = MultiClassCue(snapshot, now);
            if (multiClassCue != null)
            {
                return multiClassCue;
            }

            VoiceCue opponentPitCue = OpponentPitCue(snapshot, now);
            if (opponentPitCue != null)
            {
                return opponentPitCue;
            }

            // Brake-lag states are announced on entry, with no cooldown and no normal-cue gate.
            if (brakeChanged)
            {
                if (brakeState == "FRONTLEFTLAG" || brakeState == "FRONTRIGHTLAG")
                {
                    return Cue("chief_brake_imbalance", "Front brake temperatures are uneven. Keep the braking clean and watch the balance.", now, false);
                }
            }

            // Needs a change into FADERISK and 120 seconds since the last hot-brake call.
            if (brakeChanged && brakeState == "FADERISK" && CooldownPassed(now, _lastBrakeCueUtc, ThermalCooldown))
            {
                _lastBrakeCueUtc = now;
                return Cue("chief_brakes_hot", "Brake temperatures are high. Ease off the heroics for a lap.", now, false);
            }

            if (tyreChanged && tyreState == "HOT" && CooldownPassed(now, _lastTyreCueUtc, ThermalCooldown))
            {
                _lastTyreCueUtc = now;
                return Cue("chief_tyres_hot", "Tyres are getting hot. Easy on the slides. We're racing, not auditioning.", now, false);
            }

            // This cold-brake path is for the window opened on the first run at speed. It does not
            // stamp _lastBrakeCueUtc.
            if (coldBrakesWindow && brakeState == "BRAKESCOLD" && CooldownPassed(now, _lastBrakeCueUtc, ThermalCooldown))
            {
                _coldBrakesAnnounced = true;
                return Cue("chief_brakes_cold", "Brakes are cold. Give them a moment before asking for miracles.", now, false);
            }

            // Said once per session, the first time the pit window state reads WindowOpen on an
            // eligible snapshot.
            if (!_windowOpenAnnounced && Is(snapshot.PitWindowState, "WindowOpen"))
            {
                _windowOpenAnnounced = true;
                return Cue("chief_window_open", "Pit window is open. No rush. For once, timing is on our side.", now, false);
            }

            VoiceCue milestoneCue = SessionMilestone(snapshot, now);
            if (milestoneCue != null)
            {
                return milestoneCue;
            }

            // In race sessions, said once, at least 38 seconds after the session clock started and
            // only when the normal gate allows it. Otherwise it is retried on later calls.
            if (!_startAnnounced && IsRace(sessionType))
            {
                if ((now - _sessionStartedUtc).TotalSeconds >= 38d && MaySpeakNormally(now))
                {
                    _startAnnounced = true;
                    return Cue("chief_start_settled", "That's the opening phase done. Settle into the race and keep it tidy.", now, false);
                }
            }

            // Lap calls skip the normal-cue gate but still stamp it through Cue. The current lap
            // must be flagged valid and the last lap time must be a valid number.
            if (newLap && snapshot.CurrentLap != _lastLapReported && snapshot.CurrentLapIsValid && Valid(snapshot.LastLapSeconds))
            {
                _lastLapReported = snapshot.CurrentLap;
                return LapCue(snapshot, now);
            }

            // Class position is preferred. Overall position is used only when class position is
            // not positive.
            int position = snapshot.ClassPosition > 0 ? snapshot.ClassPosition : snapshot.OverallPosition;
            if (position > 0)
            {
                // Position changes are spoken only when class opponent data is missing. While the
                // gate is closed, _lastPosition keeps its old value. For example, a move from P5
                // to P4 is announced once the gate opens, unless the car is back in P5 by then.
                if (!snapshot.ClassOpponentDataAvailable && _lastPosition > 0 && position != _lastPosition && MaySpeakNormally(now))
                {
                    bool gained = position < _lastPosition;
                    _lastPosition = position;
                    if (!gained)
                    {
                        return Variant("position_loss", "chief_position_loss", "We've lost a position. Stay with them and we'll have it back.",
                            "chief_position_loss_alt", "One position lost. Keep them in sight; the race is not sending refunds.", now, false);
                    }

                    return Variant("position_gain", "chief_position_gain", "Position gained. Nicely done. Let's pretend that was always the plan.",
                        "chief_position_gain_alt", "That's one place gained. Good work. Now make it permanent.", now, false);
                }

                // With class data available, the position is simply tracked. The first known
                // position is stored either way.
                if (snapshot.ClassOpponentDataAvailable || _lastPosition <= 0)
                {
                    _lastPosition = position;
                }
            }

            VoiceCue gapCue = GapCue(snapshot, now);
            if (gapCue != null)
            {
                return gapCue;
            }

            VoiceCue sectorCue = SectorCue(snapshot, now);
            if (sectorCue != null)
            {
                return sectorCue;
            }

            // Banter comes before periodic filler. Each needs its own quiet period.
            if (MayUseBanter(snapshot, now))
            {
                return BanterCue(now);
            }

            if (MayBreakSilence(now))
            {
                return PeriodicCue(snapshot, now);
            }
            return null;
        }

        /// <summary>
        /// Spots a pass on a class rival. The car that was ahead on the previous snapshot now shows
        /// as the car behind, and the position has improved by exactly one. The method stores a
        /// candidate that OvertakeCue confirms on a later call.
        /// </summary>
        private void TrackOvertake(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            int position = snapshot.ClassPosition > 0 ? snapshot.ClassPosition : snapshot.OverallPosition;
            string ahead = CleanIdentity(snapshot.ClassOpponentAheadId);
            string behind = CleanIdentity(snapshot.ClassOpponentBehindId);
            // Candidates exist only in race sessions with class data, on a positive lap, at 60
            // km/h or more, out of the pit lane and with no red, yellow or safety car.
            bool validRacePosition = snapshot.ClassOpponentDataAvailable
                && IsRace(Normal(snapshot.SessionType))
                && snapshot.CurrentLap > 0
                && Valid(snapshot.SpeedKmh)
                && snapshot.SpeedKmh >= 60d
                && !snapshot.InPitLane
                && !snapshot.RedFlag
                && !snapshot.YellowFlag
                && !snapshot.SafetyCarActive;

            if (!validRacePosition)
            {
                ClearOvertakeCandidate();
            }
            else if (!string.IsNullOrEmpty(_overtakeCandidateId))
            {
                // An existing candidate survives only while the position is unchanged, the same
                // car is still directly behind on track and not pitting, and no more than 12
                // seconds have passed.
                bool candidateStillDefendsPosition = position == _overtakeCandidatePosition
                    && string.Equals(behind, _overtakeCandidateId, StringComparison.OrdinalIgnoreCase)
                    && snapshot.ClassOpponentBehindOnTrack
                    && !snapshot.OpponentBehindPitting;
                if (!candidateStillDefendsPosition || now - _overtakeCandidateSinceUtc > OvertakeExpiry)
                {
                    ClearOvertakeCandidate();
                }
            }
            else if (_trackedClassPosition > 1 && position == _trackedClassPosition - 1 &&
                     !string.IsNullOrEmpty(_trackedClassAheadId) &&
                     _trackedClassAheadOnTrack &&
                     !_trackedClassAheadPitting &&
                     string.Equals(behind, _trackedClassAheadId, StringComparison.OrdinalIgnoreCase) &&
                     snapshot.ClassOpponentBehindOnTrack &&
                     !snapshot.OpponentBehindPitting)
            {
                _overtakeCandidateId = _trackedClassAheadId;
                _overtakeCandidatePosition = position;
                _overtakeCandidateSinceUtc = now;
            }

            // Refreshed on every call, valid or not, so the comparison is always with the
            // immediately previous snapshot.
            _trackedClassPosition = position;
            _trackedClassAheadId = ahead;
            _trackedClassAheadOnTrack = snapshot.ClassOpponentAheadOnTrack;
            _trackedClassAheadPitting = snapshot.OpponentAheadPitting;
        }

        /// <summary>
        /// Speaks once a candidate has held for 1.25 seconds and is no more than 12 seconds old.
        /// The candidate is cleared in every outcome past the first check, so each pass produces at
        /// most one call. For example, a candidate set at t=10.0 s gets null at 11.0 s and is
        /// spoken at 11.3 s.
        /// </summary>
        private VoiceCue OvertakeCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            if (string.IsNullOrEmpty(_overtakeCandidateId) || now - _overtakeCandidateSinceUtc < OvertakeConfirmation)
            {
                return null;
            }
            if (now - _overtakeCandidateSinceUtc > OvertakeExpiry || snapshot.InPitLane ||
                snapshot.RedFlag || snapshot.YellowFlag || snapshot.SafetyCarActive)
            {
                ClearOvertakeCandidate();
                return null;
            }

            ClearOvertakeCandidate();
            return Variant("overtake", "chief_overtake", "Lovely move. Clean, decisive, and almost professional.",
                "chief_overtake_alt", "That's a proper overtake. Nicely done. Try keeping the place this time.", now, false);
        }

        private void ClearOvertakeCandidate()
        {
            _overtakeCandidateId = string.Empty;
            _overtakeCandidatePosition = 0;
            _overtakeCandidateSinceUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Blank or whitespace ids become empty. Other ids are trimmed, and later comparisons
        /// ignore case.
        /// </summary>
        private static string CleanIdentity(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Lap-based halfway and final-lap calls come first, then the time-remaining calls. Each is
        /// said at most once per session, and each is retried on later calls while the normal gate
        /// is closed.
        /// </summary>
        private VoiceCue SessionMilestone(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            // Uses integer division. With 10 laps, halfway applies from lap 5 to lap 8. With 3
            // laps, only lap 1. With 2 laps, the range is empty, so halfway is never said.
            if (snapshot.TotalLaps > 1 && !_halfwayAnnounced &&
                snapshot.CurrentLap >= snapshot.TotalLaps / 2 &&
                snapshot.CurrentLap < snapshot.TotalLaps - 1 &&
                MaySpeakNormally(now))
            {
                _halfwayAnnounced = true;
                return Cue("chief_halfway", "Halfway through. The car is still in one piece, which is encouraging.", now, false);
            }
            // The final-lap call starts where the halfway range ends. For example, from lap 9 of
            // 10.
            if (snapshot.TotalLaps > 0 && !_finalLapAnnounced &&
                snapshot.CurrentLap >= snapshot.TotalLaps - 1 && MaySpeakNormally(now))
            {
                _finalLapAnnounced = true;
                return Cue("chief_final_lap", "Final lap. Bring it home. Preferably all of it.", now, false);
            }
            if (Valid(snapshot.SessionTimeLeftSeconds) && snapshot.SessionTimeLeftSeconds > 0d)
            {
                // The five-minute call also marks the ten-minute call as done. A snapshot first
                // seen with 250 seconds left therefore hears only the five-minute call.
                if (!_fiveMinutesAnnounced && snapshot.SessionTimeLeftSeconds <= 300d && MaySpeakNormally(now))
                {
                    _fiveMinutesAnnounced = true;
                    _tenMinutesAnnounced = true;
                    return Cue("chief_five_minutes", "Five minutes remaining. Keep the pace clean and decisive.", now, false);
                }
                if (!_tenMinutesAnnounced && snapshot.SessionTimeLeftSeconds <= 600d && MaySpeakNormally(now))
                {
                    _tenMinutesAnnounced = true;
                    return Cue("chief_ten_minutes", "Ten minutes remaining. Plenty of time, provided we don't invent problems.", now, false);
                }
            }
            return null;
        }

        /// <summary>
        /// Reports a closing car behind first, then a closing car ahead. Closing means a drop of
        /// more than 0.15 seconds since the previous snapshot this method saw, or no previous value
        /// at all.
        /// </summary>
        private VoiceCue GapCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            bool canReportGap = CooldownPassed(now, _lastGapCueUtc, GapReportInterval);
            double ahead = snapshot.GapAheadSeconds;
            double behind = snapshot.GapBehindSeconds;
            VoiceCue cue = null;

            if (canReportGap && MaySpeakNormally(now))
            {
                // For example, behind 2.0 then 1.8 is closing, and because 1.8 is one second or
                // more the defend variant is used. Behind 2.0 then 1.9 falls short of the
                // 0.15-second drop.
                if (Valid(behind) && behind > 0d && behind < 2.5 && (!Valid(_previousGapBehind) || behind < _previousGapBehind - 0.15))
                {
                    cue = behind < 1d
                        ? Cue("chief_gap_defend_close", "Gap behind is under one second. Keep the exits tidy and make them work for it.", now, false)
                        : Variant("gap_defend", "chief_gap_defend", "The car behind is closing. Keep the exits tidy and make them work for it.",
                            "chief_gap_defend_two", "Car behind is about two seconds back and closing. No gifts on corner exit.", now, false);
                }
                else if (Valid(ahead) && ahead > 0d && ahead < 4d && (!Valid(_previousGapAhead) || ahead < _previousGapAhead - 0.15))
                {
                    // Three tiers by gap ahead: under 1 second, under 2.5 seconds, and under 4
                    // seconds.
                    cue = ahead < 1d
                        ? Cue("chief_gap_attack_close", "Gap ahead is under one second. Keep the pressure on; they're within reach.", now, false)
                        : ahead < 2.5
                            ? Variant("gap_attack", "chief_gap_attack", "You're closing on the car ahead. Keep the pressure on; they look busy.",
                                "chief_gap_attack_two", "Car ahead is about two seconds up. Keep chipping away at it.", now, false)
                            : Cue("chief_gap_attack_four", "Gap ahead is under four seconds and coming down. Keep this rhythm.", now, false);
                }

                if (cue != null)
                {
                    _lastGapCueUtc = now;
                }
            }

            // Previous gaps update even while the cooldown or the gate blocks a call, so closing
            // always compares consecutive snapshots. Invalid readings keep the old value.
            if (Valid(ahead)) _previousGapAhead = ahead;
            if (Valid(behind)) _previousGapBehind = behind;
            return cue;
        }

        /// <summary>
        /// Names the sector just completed, using the labels 1 to 3. A call is made when its last
        /// time is within 0.06 seconds of the best, or at least 0.85 seconds slower. Cooldown and
        /// gate apply.
        /// </summary>
        private VoiceCue SectorCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            int sector = snapshot.CurrentSector;
            if (sector == 0) _zeroBasedSectors = true;
            if (sector == 3) _oneBasedSectors = true;
            // Out-of-range sectors are stored but never spoken. The next in-range reading then
            // differs from the stored value and counts as a change.
            if (sector < 0 || sector > 3)
            {
                _lastSector = sector;
                return null;
            }

            int lastSector = _lastSector;
            _lastSector = sector;
            if (lastSector == int.MinValue || lastSector == sector ||
                !CooldownPassed(now, _lastSectorCueUtc, SectorReportInterval) ||
                !MaySpeakNormally(now))
            {
                return null;
            }

            int completed;
            // One-based numbering is used only when a 3 has been seen and a 0 never has. In that
            // case entering 2 completes 1, and entering 1 completes 3.
            if (_oneBasedSectors && !_zeroBasedSectors)
            {
                completed = sector == 1 ? 3 : sector - 1;
            }
            else
            {
                // This is the zero-based mapping, also used while neither flag is set. Entering
                // sector 1 reports "sector 1", and entering 0 reports "sector 3".
                completed = sector == 0 ? 3 : sector;
            }
            double last = SectorValue(snapshot, completed, false);
            double best = SectorValue(snapshot, completed, true);
            if (!Valid(last) || last <= 0d || !Valid(best) || best <= 0d)
            {
                return null;
            }

            VoiceCue cue = null;
            // For example, best 30.00 and last 30.05 gives the best-sector call. Last 30.90 gives
            // the lost-time call. Anything in between says nothing and leaves the cooldown
            // untouched.
            if (last <= best + 0.06)
            {
                cue = Cue("chief_sector_best_s" + completed, "Sector " + completed + " is your best so far. Nice work.", now, false);
            }
            else if (last >= best + 0.85)
            {
                cue = Cue("chief_sector_lost_s" + completed, "We lost time in sector " + completed + ". Reset it and clean up the next one.", now, false);
            }

            if (cue != null)
            {
                _lastSectorCueUtc = now;
            }
            return cue;
        }

        /// <summary>
        /// Urgent, and checked first. It fires on a rise in the penalty count, or on a new specific
        /// penalty type while a penalty is counted.
        /// </summary>
        private VoiceCue PenaltyCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            // Negative counts are treated as zero.
            int count = Math.Max(0, snapshot.PenaltyCount);
            string type = Normal(snapshot.PenaltyType);
            bool newCount = count > 0 && (_lastPenaltyCount < 0 || count > _lastPenaltyCount);
            // The generic type "PENALTY" never counts as new by itself. Types are compared after
            // Normal.
            bool newType = count > 0 && !string.IsNullOrEmpty(type) && type != "PENALTY" &&
                           !string.Equals(type, _lastPenaltyType, StringComparison.OrdinalIgnoreCase);
            // The count is stored even when no cue follows. A drop lowers the baseline, so the
            // sequence 1, 0, 1 announces twice.
            _lastPenaltyCount = count;
            if (!string.IsNullOrEmpty(type)) _lastPenaltyType = type;

            if (!newCount && !newType)
            {
                return null;
            }

            // Types are matched after Normal. "stop_go" becomes STOP_GO and matches, while "STOP
            // GO" becomes STOPGO and takes the generic path.
            if (type == "STOP_GO")
            {
                return Cue("chief_penalty_stop_go", "Stop-go penalty. Serve it within the required laps and do not collect another one.", now, true);
            }
            if (type == "DRIVE_THROUGH")
            {
                return Cue("chief_penalty_drive_through", "Drive-through penalty. Serve it within the required laps. Pit lane speed still applies.", now, true);
            }
            return Variant("penalty", "chief_penalty_generic", "Penalty received. Check the pit display and serve it within the required laps.",
                "chief_penalty_generic_alt", "Race control has given us a penalty. Check the display; apparently they were paying attention.", now, true);
        }

        /// <summary>
        /// Fires when the lap turns from valid to invalid, or when the track-limits step count
        /// rises. A second call on the same lap uses harsher wording.
        /// </summary>
        private VoiceCue TrackLimitsCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            // The per-lap counter restarts whenever the lap number differs from the one last seen
            // here.
            if (_lastTrackLimitsLap != snapshot.CurrentLap)
            {
                _lastTrackLimitsLap = snapshot.CurrentLap;
                _trackLimitCallsThisLap = 0;
            }

            // Only a valid-to-invalid transition counts. The first snapshot only seeds the stored
            // validity.
            bool invalidated = _lapValidityKnown && _lastLapWasValid && !snapshot.CurrentLapIsValid;
            _lapValidityKnown = true;
            _lastLapWasValid = snapshot.CurrentLapIsValid;

            bool warningRose = false;
            if (Valid(snapshot.TrackLimitsSteps))
            {
                // A rise must exceed 0.001 over the last valid reading, or be above 0.001 on the
                // first valid reading. NaN readings keep the old baseline.
                if (Valid(_lastTrackLimitsSteps))
                    warningRose = snapshot.TrackLimitsSteps > _lastTrackLimitsSteps + 0.001;
                else
                    warningRose = snapshot.TrackLimitsSteps > 0.001;
                _lastTrackLimitsSteps = snapshot.TrackLimitsSteps;
            }

            if (!warningRose && !invalidated)
            {
                return null;
            }
            // Events inside the 18-second cooldown are dropped, not queued, because the baselines
            // above have already moved.
            if (!CooldownPassed(now, _lastTrackLimitsCueUtc, TrackLimitsCooldown))
            {
                return null;
            }

            _lastTrackLimitsCueUtc = now;
            _trackLimitCallsThisLap++;
            // For example, the first call on lap 7 is disappointed, the second call on lap 7 is
            // angry, and the first call on lap 8 is disappointed again.
            if (_trackLimitCallsThisLap >= 2)
            {
                return Variant("track_limits_angry", "chief_track_limits_angry",
                    "Track limits again. Keep it inside the lines. Race control is running out of patience, and so am I.",
                    "chief_track_limits_angry_alt", "Another track limits warning. Do try using the circuit we've paid for.", now, false);
            }
            return Variant("track_limits_disappointed", "chief_track_limits_disappointed",
                "Track limits. Really? There was an entire circuit available.",
                "chief_track_limits_disappointed_alt", "That's track limits. The white lines are not decorative.", now, false);
        }

        /// <summary>
        /// Faster cars behind fire at 4.5 seconds or less and re-arm beyond 8 seconds. Slower cars
        /// ahead fire at 5.5 seconds or less and re-arm beyond 9 seconds. Losing the flag or a
        /// valid gap also re-arms each one. The faster-behind call wins when both apply on the same
        /// snapshot.
        /// </summary>
        private VoiceCue MultiClassCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            double fasterBehindGap = snapshot.FasterClassBehindGapSeconds;
            double slowerAheadGap = snapshot.SlowerClassAheadGapSeconds;
            if (!snapshot.FasterClassBehind || !Valid(fasterBehindGap) || fasterBehindGap > 8d)
                _fasterClassBehindLatched = false;
            if (!snapshot.SlowerClassAhead || !Valid(slowerAheadGap) || slowerAheadGap > 9d)
                _slowerClassAheadLatched = false;

            // For example, a gap of 4.0 fires, 6.0 stays latched, 9.0 re-arms, and 4.0 fires again
            // if 55 seconds have passed.
            if (snapshot.FasterClassBehind && Valid(fasterBehindGap) && fasterBehindGap <= 4.5
                && !_fasterClassBehindLatched
                && CooldownPassed(now, _lastFasterClassCueUtc, MultiClassCooldown))
            {
                _fasterClassBehindLatched = true;
                _lastFasterClassCueUtc = now;
                return Variant("faster_class_behind", "chief_faster_class_behind",
                    "Faster class car behind. Hold your line and let them make the move.",
                    "chief_faster_class_behind_alt", "Prototype coming through behind. Stay predictable; let them provide the drama.", now, false);
            }

            if (snapshot.SlowerClassAhead && Valid(slowerAheadGap) && slowerAheadGap <= 5.5
                && !_slowerClassAheadLatched
                && CooldownPassed(now, _lastSlowerClassCueUtc, MultiClassCooldown))
            {
                _slowerClassAheadLatched = true;
                _lastSlowerClassCueUtc = now;
                return Variant("slower_class_ahead", "chief_slower_class_ahead",
                    "Slower class car ahead. Closing quickly; expect them early.",
                    "chief_slower_class_ahead_alt", "Slower class ahead. Plan the pass now, not halfway through their rear bumper.", now, false);
            }
            return null;
        }

        private VoiceCue SlowCarCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            // Losing the slow-car flag ends the episode. The latch and any running confirmation
            // are both cleared.
            if (!snapshot.SlowCarAhead)
            {
                _slowCarAheadLatched = false;
                _slowCarCandidateSinceUtc = DateTime.MinValue;
                return null;
            }
            // A gap that is invalid or over 5.5 seconds restarts the confirmation but keeps the
            // latch, so the same episode is not announced twice.
            if (!Valid(snapshot.SlowCarAheadGapSeconds) || snapshot.SlowCarAheadGapSeconds > 5.5)
            {
                _slowCarCandidateSinceUtc = DateTime.MinValue;
                return null;
            }
            // The first in-range snapshot only starts the 2-second confirmation timer.
            if (_slowCarCandidateSinceUtc == DateTime.MinValue)
            {
                _slowCarCandidateSinceUtc = now;
                return null;
            }
            if (now - _slowCarCandidateSinceUtc < SlowCarConfirmation)
            {
                return null;
            }
            // At most once per slow-car episode, and at most once per 90 seconds. The cue is
            // urgent, so it does not stamp the normal gate.
            if (_slowCarAheadLatched || !CooldownPassed(now, _lastSlowCarCueUtc, SlowCarCooldown))
            {
                return null;
            }

            _slowCarAheadLatched = true;
            _lastSlowCarCueUtc = now;
            return Variant("slow_car_ahead", "chief_slow_car_ahead",
                "Slow car ahead. Be ready to change line and do not assume they have seen you.",
                "chief_slow_car_ahead_alt", "Very slow car ahead. Eyes up; they appear to be conducting an unscheduled survey of the circuit.", now, true);
        }

        private VoiceCue OpponentPitCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            // Both edges are consumed before the cooldown check. A pit entry seen during the
            // 90-second cooldown is never announced later.
            bool aheadRose = Rising(snapshot.OpponentAheadPitting, ref _opponentAheadPitKnown, ref _lastOpponentAheadPitting);
            bool behindRose = Rising(snapshot.OpponentBehindPitting, ref _opponentBehindPitKnown, ref _lastOpponentBehindPitting);
            if (!CooldownPassed(now, _lastOpponentPitCueUtc, OpponentPitCooldown))
            {
                return null;
            }
            // When the cars ahead and behind both start pitting on the same snapshot, only the car
            // ahead is announced.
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
        /// Speaks only when the tyre state has changed. Detached, flat, leak and critical wear are
        /// urgent, while imbalance and worn are not.
        /// </summary>
        private VoiceCue CriticalTyreCue(ModuleEngineerVoiceSnapshot snapshot, string tyreState, bool changed, DateTime now)
        {
            if (!changed)
            {
                return null;
            }
            if (tyreState == "DETACHED")
            {
                return Cue("chief_tyre_detached", "Wheel detached. Slow down safely and stop the car. We are officially missing a component.", now, true);
            }
            if (tyreState == "FLAT")
            {
                return Cue("chief_tyre_flat", "Puncture. Reduce speed, avoid heavy steering inputs, and return to the pits.", now, true);
            }
            if (tyreState == "POSSIBLELEAK")
            {
                return Cue("chief_tyre_leak", "Possible pressure loss. Avoid kerbs and monitor the car; the tyre may be leaking.", now, true);
            }
            if (tyreState == "CRITICALWEAR")
            {
                return Cue("chief_tyre_critical_wear", "Tyre wear is critical. Box as soon as strategy allows; grip has submitted its resignation.", now, true);
            }
            if (tyreState == "IMBALANCE")
            {
                return Cue("chief_tyre_imbalance", "Tyre pressures are uneven. Keep the inputs smooth and watch the affected corner.", now, false);
            }
            if (tyreState == "WORN")
            {
                return Cue("chief_tyre_worn", "Tyres are worn. Protect the exits and stop asking them questions they can no longer answer.", now, false);
            }
            return null;
        }

        /// <summary>
        /// The first valid reading seeds the baseline. After that, a call needs a rise of at least
        /// 4 points over the high-water mark, a total of at least 4 percent, and 45 seconds since
        /// the last damage call.
        /// </summary>
        private VoiceCue DamageCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            if (!Valid(snapshot.CarDamageMaximum))
            {
                return null;
            }
            double percent = DamagePercent(snapshot.CarDamageMaximum);
            if (!_damageKnown)
            {
                _damageKnown = true;
                _lastDamagePercent = percent;
                return null;
            }
            // The baseline moves up on every rise, including rises under 4 points and rises
            // blocked by the cooldown. For example, 2, then 5, then 8 gives rises of 3 and 3, and
            // no call.
            double increase = percent - _lastDamagePercent;
            if (percent > _lastDamagePercent)
            {
                _lastDamagePercent = percent;
            }
            if (increase < 4d || percent < 4d || !CooldownPassed(now, _lastDamageCueUtc, DamageCooldown))
            {
                return null;
            }
            _lastDamageCueUtc = now;
            // For example, a move from 10 to 30 is severe because 30 is at least 28. A move from
            // 10 to 16 is a rise of 6 and gets the ordinary damage call.
            if (percent >= 28d || increase >= 18d)
            {
                return Cue("chief_damage_severe", "Significant damage detected. Check the car before committing to another fast corner.", now, true);
            }
            return Variant("damage", "chief_damage", "You've picked up damage. The car has noticed, even if you haven't.",
                "chief_damage_alt", "We have some damage. Nothing theatrical yet, so please stop adding to it.", now, false);
        }

        /// <summary>
        /// Reports the on-to-off edge of the pit-lane flag. The first call only seeds the state, so
        /// starting outside the pit lane is never taken as an exit.
        /// </summary>
        private bool PitExit(bool inPitLane)
        {
            if (!_pitLaneKnown)
            {
                _pitLaneKnown = true;
                _lastInPitLane = inPitLane;
                return false;
            }
            bool exited = _lastInPitLane && !inPitLane;
            _lastInPitLane = inPitLane;
            return exited;
        }

        /// <summary>
        /// General rising-edge detector. The first call seeds the stored value and reports no edge.
        /// </summary>
        private static bool Rising(bool current, ref bool known, ref bool previous)
        {
            if (!known)
            {
                known = true;
                previous = current;
                return false;
            }
            bool rose = current && !previous;
            previous = current;
            return rose;
        }

        private static double DamagePercent(double value)
        {
            // Values up to 1.001 are taken as fractions, so 0.25 becomes 25 and 1.0 becomes 100.
            // Larger values are taken as percent and capped, so 150 becomes 100.
            return value <= 1.001d ? value * 100d : Math.Min(100d, value);
        }

        /// <summary>
        /// Every flag is observed before any cue is chosen, so every stored previous value advances
        /// on each call, whichever cue wins. Red, black, safety car and yellow are spoken at once.
        /// Checkered, blue, white and the end of a safety car period wait in _pendingFlagCue for a
        /// snapshot on which the driver can be spoken to.
        /// </summary>
        private VoiceCue FlagCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now, bool trafficBusy)
        {
            bool redRose;
            bool redFell;
            ObserveFlag(snapshot.RedFlagAvailable, snapshot.RedFlag, ref _redFlagKnown, ref _lastRedFlag, out redRose, out redFell);
            bool yellowRose;
            bool yellowFell;
            ObserveFlag(snapshot.YellowFlagAvailable, snapshot.YellowFlag, ref _yellowFlagKnown, ref _lastYellowFlag, out yellowRose, out yellowFell);
            bool blueRose;
            bool blueFell;
            ObserveFlag(snapshot.BlueFlagAvailable, snapshot.BlueFlag, ref _blueFlagKnown, ref _lastBlueFlag, out blueRose, out blueFell);
            bool greenRose;
            bool greenFell;
            ObserveFlag(snapshot.GreenFlagAvailable, snapshot.GreenFlag, ref _greenFlagKnown, ref _lastGreenFlag, out greenRose, out greenFell);
            bool gameStartRose = false;
            // A rise of the game phase to 5 marks the start. Phases 2, 3 and 4 arm the start call.
            if (snapshot.GamePhaseAvailable)
            {
                int phase = snapshot.GamePhase;
                if (_gamePhaseKnown)
                {
                    gameStartRose = phase == 5 && _lastGamePhase != 5;
                }
                _gamePhaseKnown = true;
                _lastGamePhase = phase;
                if (phase == 2 || phase == 3 || phase == 4)
                {
                    _raceStartArmed = true;
                }
            }
            bool whiteRose;
            bool whiteFell;
            ObserveFlag(snapshot.WhiteFlagAvailable, snapshot.WhiteFlag, ref _whiteFlagKnown, ref _lastWhiteFlag, out whiteRose, out whiteFell);
            bool blackRose;
            bool blackFell;
            ObserveFlag(snapshot.BlackFlagAvailable, snapshot.BlackFlag, ref _blackFlagKnown, ref _lastBlackFlag, out blackRose, out blackFell);
            bool checkeredRose;
            bool checkeredFell;
            ObserveFlag(snapshot.CheckeredFlagAvailable, snapshot.CheckeredFlag, ref _checkeredFlagKnown, ref _lastCheckeredFlag, out checkeredRose, out checkeredFell);
            bool safetyRose;
            bool safetyFell;
            ObserveFlag(snapshot.SafetyCarAvailable, snapshot.SafetyCarActive, ref _safetyCarKnown, ref _lastSafetyCar, out safetyRose, out safetyFell);

            // The race start window covers laps 0 and 1 of a race session.
            bool raceStartWindow = IsRace(Normal(snapshot.SessionType)) && snapshot.CurrentLap >= 0 && snapshot.CurrentLap <= 1;
            // Without phase data, the start is armed by a start-window snapshot on which green is
            // reported but not shown, with no red, yellow or safety car.
            if (!snapshot.GamePhaseAvailable)
            {
                if (raceStartWindow &&
                    snapshot.GreenFlagAvailable && !snapshot.GreenFlag &&
                    !snapshot.RedFlag && !snapshot.YellowFlag && !snapshot.SafetyCarActive)
                {
                    _raceStartArmed = true;
                }
            }

            // The trigger is either the phase rising to 5 while armed, or, without phase data, a
            // rising green flag while armed.
            bool greenReady = (gameStartRose && _raceStartArmed) ||
                (!snapshot.GamePhaseAvailable && greenRose && _raceStartArmed);
            bool greenStart = !_raceStartCalled &&
                raceStartWindow &&
                !snapshot.RedFlag && !snapshot.YellowFlag && !snapshot.SafetyCarActive &&
                greenReady;
            if (greenStart)
            {
                _raceStartCalled = true;
                _raceStartArmed = false;
                MarkFlagCue(now);
                // Urgent, but MarkFlagCue still stamps both the flag time and the normal-cue time.
                return Cue("chief_start_green", "Green flag. Green flag. Green flag.", now, true);
            }

            // Red, black and safety car are spoken on their rising edge, in that order, with no
            // cooldown.
            if (redRose)
            {
                MarkFlagCue(now);
                return Cue("chief_flag_red", "Red flag. Slow down safely and follow race control instructions.", now, true);
            }
            if (blackRose)
            {
                MarkFlagCue(now);
                return Cue("chief_flag_black", "Black flag. Check the display and obey race control immediately.", now, true);
            }
            if (safetyRose)
            {
                MarkFlagCue(now);
                return Cue("chief_flag_safety_car", "Safety car. Slow down, no overtaking, and watch the delta.", now, true);
            }
            // A yellow edge needs no red, black or safety car, 45 seconds since the last yellow
            // call and 30 seconds since any flag call. An edge that misses these checks is lost.
            if (yellowRose && !snapshot.RedFlag && !snapshot.BlackFlag && !snapshot.SafetyCarActive &&
                CooldownPassed(now, _lastYellowCueUtc, YellowRepeatCooldown) &&
                CooldownPassed(now, _lastFlagCueUtc, FlagTransitionCooldown))
            {
                _lastYellowCueUtc = now;
                MarkFlagCue(now);
                return Variant("flag_yellow", "chief_flag_yellow", "Yellow flag. Lift, no overtaking, and be ready for trouble ahead.",
                    "chief_flag_yellow_alt", "Yellow flag. Keep it tidy and leave the archaeology until after the race.", now, true);
            }

            // Only one lower-priority flag is queued per call, in the order checkered, blue,
            // white, end of safety car. A newer queued flag replaces an older one.
            string announcedCue = string.Empty;
            if (checkeredRose)
            {
                announcedCue = "checkered";
            }
            else if (blueRose)
            {
                announcedCue = "blue";
            }
            else if (whiteRose)
            {
                announcedCue = "white";
            }
            else if (safetyFell)
            {
                announcedCue = "green";
            }
            if (!string.IsNullOrEmpty(announcedCue))
            {
                _pendingFlagCue = announcedCue;
            }

            // While the driver cannot be spoken to, the queued flag is kept for a later call.
            if (trafficBusy || snapshot.InPitLane || !Valid(snapshot.SpeedKmh) || snapshot.SpeedKmh < 35d)
            {
                return null;
            }

            string cue = _pendingFlagCue;
            // Blue, white and checkered are dropped when the flag is no longer shown by the time
            // they could be spoken. Green has no such check.
            if (cue == "blue" && !snapshot.BlueFlag) cue = string.Empty;
            if (cue == "white" && !snapshot.WhiteFlag) cue = string.Empty;
            if (cue == "checkered" && !snapshot.CheckeredFlag) cue = string.Empty;
            // Cleared whether or not a cue follows, so a queued flag blocked by the 30-second
            // cooldown below is discarded, not retried.
            _pendingFlagCue = string.Empty;

            // The checkered call ignores the flag cooldown.
            if (cue == "checkered")
            {
                MarkFlagCue(now);
                return Cue("chief_flag_checkered", "Chequered flag. Bring it home. The paperwork can begin without us.", now, false);
            }
            if (!string.IsNullOrEmpty(cue) && !CooldownPassed(now, _lastFlagCueUtc, FlagTransitionCooldown))
            {
                return null;
            }
            if (cue == "blue")
            {
                MarkFlagCue(now);
                return Variant("flag_blue", "chief_flag_blue", "Blue flag. Faster car approaching. Stay predictable and let them work around you.",
                    "chief_flag_blue_alt", "Blue flag. Hold a sensible line; they have the horsepower, they can do the thinking.", now, false);
            }
            if (cue == "white")
            {
                MarkFlagCue(now);
                return Cue("chief_flag_white", "White flag. Slow car ahead. Keep your eyes up.", now, false);
            }
            if (cue == "green")
            {
                MarkFlagCue(now);
                return Cue("chief_flag_green", "Green flag. Track is clear. Back to racing.", now, false);
            }
            return null;
        }

        /// <summary>
        /// Flag calls hold back routine chatter as well as other flag calls.
        /// </summary>
        private void MarkFlagCue(DateTime now)
        {
            _lastFlagCueUtc = now;
            _lastNormalCueUtc = now;
        }

        /// <summary>
        /// Edge detector for flags that can be unavailable. An unavailable reading leaves the
        /// stored state untouched and reports no edge, so the next available reading is compared
        /// with the last available one.
        /// </summary>
        private static void ObserveFlag(bool available, bool current, ref bool known, ref bool previous, out bool rose, out bool fell)
        {
            rose = false;
            fell = false;
            if (!available)
            {
                return;
            }
            if (!known)
            {
                known = true;
                previous = current;
                return;
            }
            rose = current && !previous;
            fell = !current && previous;
            previous = current;
        }

        /// <summary>
        /// The last lap is rated against the best lap. Within 0.08 seconds counts as a best, more
        /// than 1.5 seconds slower counts as slow, and anything else counts as good. For example,
        /// with a best of 90.00: 90.05 is a best, 91.00 is good, and 91.60 is slow. With no valid
        /// best, the lap is rated good.
        /// </summary>
        private VoiceCue LapCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            VoiceCue feedback;
            if (Valid(snapshot.BestLapSeconds) && snapshot.LastLapSeconds <= snapshot.BestLapSeconds + 0.08)
            {
                feedback = Variant("lap_best", "chief_lap_best", "Personal best. Very tidy. Annoyingly competent, in fact.",
                    "chief_lap_best_alt", "New personal best. That was properly quick. Do feel free to repeat it.", now, false);
            }
            else if (Valid(snapshot.BestLapSeconds) && snapshot.LastLapSeconds > snapshot.BestLapSeconds + 1.5)
            {
                feedback = Variant("lap_slow", "chief_lap_slow", "That lap was off the pace. Reset, breathe, and make the next one count.",
                    "chief_lap_slow_alt", "We left time on that lap. No drama; tidy the next one and move on.", now, false);
            }
            else
            {
                feedback = Variant("lap_good", "chief_lap_good", "Good lap. The pace is there; keep doing the boring bits properly.",
                    "chief_lap_good_alt", "Solid lap. Keep that rhythm and let everyone else make the exciting mistakes.", now, false);
            }
            return AddLapTime(snapshot.LastLapSeconds, feedback);
        }

        /// <summary>
        /// Puts a spoken lap time in front of the feedback cue. For example, 83.4567 s rounds to
        /// 83457 ms, giving minutes 1, seconds 23 and remainder 457. The ids are intro, minute_1,
        /// second_23, digit_4, digit_5, digit_7 and then the feedback id, and the text is
        /// "1:23.457".
        /// </summary>
        private static VoiceCue AddLapTime(double lapSeconds, VoiceCue feedback)
        {
            int milliseconds = (int)Math.Round(lapSeconds * 1000d, MidpointRounding.AwayFromZero);
            int minutes = milliseconds / 60000;
            int seconds = (milliseconds / 1000) % 60;
            int hundredths = milliseconds % 1000;
            // Times outside 0 to 9 minutes, or missing feedback, return the feedback unchanged.
            if (minutes < 0 || minutes > 9 || feedback == null)
            {
                return feedback;
            }

            string hundredthsText = hundredths.ToString("000");
            List<string> cueIds = new List<string>();
            cueIds.Add("chief_lap_time_intro");
            // Laps under a minute skip the minute clip.
            if (minutes > 0)
            {
                cueIds.Add("chief_lap_minute_" + minutes);
            }
            cueIds.Add("chief_lap_second_" + seconds.ToString("00"));
            cueIds.Add("chief_lap_digit_" + hundredthsText[0]);
            cueIds.Add("chief_lap_digit_" + hundredthsText[1]);
            cueIds.Add("chief_lap_digit_" + hundredthsText[2]);
            cueIds.Add(feedback.CueId);

            string visibleTime = minutes + ":" + seconds.ToString("00") + "." + hundredthsText;
            // The combined cue keeps the feedback's id and passes the full clip list as the third
            // argument.
            return new VoiceCue(feedback.CueId, "Lap time " + visibleTime + ". " + feedback.Message, cueIds.ToArray());
        }

        /// <summary>
        /// Cycles through four slots: 0 gives fuel, 1 gives pace, 2 and 3 give car stable. A slot
        /// without the data it needs falls through to car stable. The rotation advances on every
        /// call.
        /// </summary>
        private VoiceCue PeriodicCue(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            int index = _periodicRotation++ % 4;
            if (index == 0 && Valid(snapshot.FuelLitres) && Valid(snapshot.FuelPerLap) && snapshot.FuelPerLap > 0d)
            {
                // For example, 30 L at 2.5 L per lap lasts 12 laps. With 20 total laps on lap 9,
                // 11 laps remain, and 12 is not under 11.5, so fuel is good. With 28 L, the fuel
                // lasts 11.2 laps, which gives the save-fuel call.
                double fuelLaps = snapshot.FuelLitres / snapshot.FuelPerLap;
                // With an unknown lap total, lapsRemaining is NaN and the good-fuel call is used.
                double lapsRemaining = snapshot.TotalLaps > 0 ? Math.Max(0d, snapshot.TotalLaps - snapshot.CurrentLap) : double.NaN;
                if (Valid(lapsRemaining) && fuelLaps < lapsRemaining + 0.5)
                {
                    return Cue("chief_save_fuel", "We need a little fuel saving. Short shift and lift. Yes, I know. Terribly glamorous.", now, false);
                }
                return Variant("fuel_good", "chief_fuel_good", "Fuel usage is on target. Carry on; the calculator can relax for a moment.",
                    "chief_fuel_good_alt", "Fuel numbers look good. Keep driving like somebody has to pay for it.", now, false);
            }
            if (index == 1 && Valid(snapshot.LastLapSeconds))
            {
                return Variant("pace_steady", "chief_pace_steady", "Pace is steady. Keep the inputs clean and let the race come to us.",
                    "chief_pace_steady_alt", "The pace is consistent. Nothing heroic required; deeply disappointing, I know.", now, false);
            }
            return Variant("car_stable", "chief_car_stable", "Everything looks stable from here. Which usually means you're about to prove me wrong.",
                "chief_car_stable_alt", "Car looks stable and the numbers are calm. Please resist taking that personally.", now, false);
        }

        /// <summary>
        /// Eight-slot rotation. Slots 3 and 7 share one line, and slot 5 falls through to the final
        /// line. Stamps _lastBanterCueUtc, and through Cue the normal gate.
        /// </summary>
        private VoiceCue BanterCue(DateTime now)
        {
            _lastBanterCueUtc = now;
            int index = _banterRotation++ % 8;
            if (index == 0)
            {
                return Cue("chief_banter_radio_open", "Hmm, hmm-hmm, hmm... Oh. The radio was open. Carry on.", now, false);
            }
            if (index == 1)
            {
                return Cue("chief_banter_sweepstake", "Quiet spell. The pit wall has started a small sweepstake on your next mistake. No pressure.", now, false);
            }
            if (index == 2)
            {
                return Cue("chief_open_mic_coffee", "Ah, that's hot... You didn't hear that.", now, false);
            }
            if (index == 4)
            {
                return Cue("chief_open_mic_pen", "Who's taken my pen? ... Your radio is live. ... Copy.", now, false);
            }
            if (index == 6)
            {
                return Cue("chief_open_mic_count", "One, two, three... Oh. Mic's open. Nothing to do with your lap times.", now, false);
            }
            if (index == 3 || index == 7)
            {
                return Cue("chief_banter_speech", "I had an inspiring speech prepared, but the lap times asked me to keep it brief.", now, false);
            }
            return Cue("chief_banter_race_control", "Everything is suspiciously calm. Race control must be updating the paperwork.", now, false);
        }

        /// <summary>
        /// Banter is allowed only in race sessions with no active flags, traffic or opponent pit
        /// stops, no car within 6 seconds either way, and tyre and brake states that are empty or
        /// in a calm set.
        /// </summary>
        private static bool CanUseBanter(ModuleEngineerVoiceSnapshot snapshot)
        {
            if (!IsRace(Normal(snapshot.SessionType)) ||
                snapshot.RedFlag || snapshot.YellowFlag || snapshot.BlueFlag || snapshot.SafetyCarActive ||
                snapshot.SlowCarAhead || snapshot.SlowerClassAhead || snapshot.FasterClassBehind ||
                snapshot.OpponentAheadPitting || snapshot.OpponentBehindPitting)
            {
                return false;
            }
            if (Valid(snapshot.GapAheadSeconds) && snapshot.GapAheadSeconds < 6d) return false;
            if (Valid(snapshot.GapBehindSeconds) && snapshot.GapBehindSeconds < 6d) return false;
            string tyres = Normal(snapshot.TyreState);
            string brakes = Normal(snapshot.BrakeState);
            return (tyres == "READY" || tyres == "LEARNING" || string.IsNullOrEmpty(tyres)) &&
                   (brakes == "MONITORING" || brakes == "BITEREADY" || brakes == "LEARNING" || string.IsNullOrEmpty(brakes));
        }

        /// <summary>
        /// For example, after the first banter line the rotation is 1 and the wait is 6 minutes,
        /// then 7, then 5 again. The first line waits only for the 5-minute delay and the 35-second
        /// quiet window.
        /// </summary>
        private bool MayUseBanter(ModuleEngineerVoiceSnapshot snapshot, DateTime now)
        {
            if (_sessionStartedUtc == DateTime.MinValue || now - _sessionStartedUtc < FirstBanterDelay)
                return false;
            if (!CanUseBanter(snapshot) || !CooldownPassed(now, _lastNormalCueUtc, BanterQuietWindow))
                return false;
            return _lastBanterCueUtc == DateTime.MinValue ||
                   CooldownPassed(now, _lastBanterCueUtc, BanterCooldown + TimeSpan.FromMinutes(_banterRotation % 3));
        }

        /// <summary>
        /// Returns every field to its constructed value. Observe calls it on a session change or a
        /// backwards lap. Clearing _variants makes each alternating cue start again with its first
        /// wording.
        /// </summary>
        public void Reset()
        {
            _lastObservedLap = int.MinValue;
            _lastBoxLap = int.MinValue;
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
            _lapValidityKnown = false;
            _lastLapWasValid = false;
            _previousGapAhead = double.NaN;
            _previousGapBehind = double.NaN;
            _lastTrackLimitsSteps = double.NaN;
            _periodicRotation = 0;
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
            _lastDamagePercent = 0d;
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
        /// Alternates per key. Calls 1, 3, 5 and so on give the first wording, and calls 2, 4 and
        /// so on give the second. The key, not the cue id, drives the count.
        /// </summary>
        private VoiceCue Variant(string key, string firstId, string firstMessage, string secondId, string secondMessage,
            DateTime now, bool urgent)
        {
            int count;
            _variants.TryGetValue(key, out count);
            _variants[key] = count + 1;
            return (count & 1) == 0
                ? Cue(firstId, firstMessage, now, urgent)
                : Cue(secondId, secondMessage, now, urgent);
        }

        private static double SectorValue(ModuleEngineerVoiceSnapshot snapshot, int sector, bool best)
        {
            if (sector == 1) return best ? snapshot.Sector1BestSeconds : snapshot.Sector1LastSeconds;
            if (sector == 2) return best ? snapshot.Sector2BestSeconds : snapshot.Sector2LastSeconds;
            if (sector == 3) return best ? snapshot.Sector3BestSeconds : snapshot.Sector3LastSeconds;
            return double.NaN;
        }

        /// <summary>
        /// Only non-urgent cues stamp _lastNormalCueUtc, so urgent calls never delay routine
        /// chatter.
        /// </summary>
        private VoiceCue Cue(string id, string message, DateTime now, bool urgent)
        {
            if (!urgent)
            {
                _lastNormalCueUtc = now;
            }
            return new VoiceCue(id, message);
        }

        private bool MaySpeakNormally(DateTime now)
        {
            return CooldownPassed(now, _lastNormalCueUtc, NormalCallInterval);
        }

        private bool MayBreakSilence(DateTime now)
        {
            return CooldownPassed(now, _lastNormalCueUtc, MaximumRadioSilence);
        }

        /// <summary>
        /// A negative lap uses the one-shot flag. Any other lap allows one box call per distinct
        /// lap number.
        /// </summary>
        private bool BoxMaySpeak(int lap)
        {
            return lap < 0 ? !_announcedBoxWithoutLap : _lastBoxLap != lap;
        }

        private void MarkBoxSpoken(int lap)
        {
            if (lap >= 0) _lastBoxLap = lap; else _announcedBoxWithoutLap = true;
        }

        private static bool IsRace(string session)
        {
            // A substring match, so any session type containing RACE counts as a race.
            return session.IndexOf("RACE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Changed(string previous, string current)
        {
            // An empty value on either side never counts as a change. This is why first readings
            // only seed the stored state.
            return !string.IsNullOrEmpty(previous) && !string.IsNullOrEmpty(current) &&
                   !string.Equals(previous, current, StringComparison.OrdinalIgnoreCase);
        }

        private static bool CooldownPassed(DateTime now, DateTime previous, TimeSpan cooldown)
        {
            // DateTime.MinValue means never, so the check always passes. If now is earlier than
            // previous, the difference is negative and the check fails until time catches up.
            return previous == DateTime.MinValue || now - previous >= cooldown;
        }

        private static bool Valid(double value)
        {
            // Rejects NaN, infinity and negative values, so negatives act as "unknown". Zero
            // counts as valid.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
        }

        private static bool Is(string value, string expected)
        {
            // Trims and ignores case but keeps inner spaces, unlike Normal.
            return string.Equals((value ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase);
        }

        private static string Normal(string value)
        {
            // Only the plain space character is removed, and upper-casing uses the invariant
            // culture. For example, "Fade Risk" becomes "FADERISK".
            return (value ?? string.Empty).Trim().Replace(" ", string.Empty).ToUpperInvariant();
        }
    }
}
