/*
 * Filters radio cues before playback. A pit-lane gate reports when output should be muted. A focus
 * policy checks whether spotter and chief cues are current or allowed. A debouncer holds left and
 * right occupancy changes for a dwell time and a minimum gap that depend on sensitivity, then lets
 * the spotter state machine decide which cue to emit. The traffic-state enum and an audio backend
 * interface are declared here too.
 */
using System;
using DalroLia.V2.Contracts;
namespace DalroLia.V2.Voice
{
public sealed class VoicePitLaneGate
{
bool _inPit; DateTime _lastPitSourceUtc=DateTime.MinValue;
public void Reset(){_inPit=false;_lastPitSourceUtc=DateTime.MinValue;}
/// <summary>
/// Missing or stale signals always suppress.
/// </summary>
public bool Suppress(ModuleRaceSignalTelemetrySnapshot signals,ModuleEngineerVoiceSnapshot context,DateTime now){if(signals==null||!Fresh(signals.TimestampUtc,now))return true;
// Fresh context replaces the remembered pit flag only if its source time is not older than the
// last one. An equal source time can set in-pit but cannot clear it, unless nothing was recorded
// yet, so a repeated out-of-pit frame cannot undo an in-pit frame.
if(context!=null&&Fresh(context.TimestampUtc,now)&&Fresh(context.SourceTimestampUtc,now)&&context.SourceTimestampUtc>=_lastPitSourceUtc&&(context.InPitLane||context.SourceTimestampUtc>_lastPitSourceUtc||_lastPitSourceUtc==DateTime.MinValue)){_inPit=context.InPitLane;_lastPitSourceUtc=context.SourceTimestampUtc;}
return _inPit||(signals.PitLimiterAvailable&&signals.PitLimiterOn);}
/// <summary>
/// A timestamp counts as fresh only if it is set, UTC, not in the future, and at most 2 seconds
/// old.
/// </summary>
static bool Fresh(DateTime timestamp,DateTime now){return timestamp!=DateTime.MinValue&&timestamp.Kind==DateTimeKind.Utc&&timestamp<=now&&(now-timestamp).TotalSeconds<=2;}}
public static class VoiceRaceFocusPolicy
{
public static bool OccupiedCueIsCurrent(string cueId,ModuleRaceSignalTelemetrySnapshot snapshot,DateTime now)
{
// A side counts as occupied only when its availability flag is also set.
if(snapshot==null||!VoiceModule.FreshRadioTimestamp(snapshot.TimestampUtc,now))return false; bool left=snapshot.SpotterLeftAvailable&&snapshot.SpotterLeft,right=snapshot.SpotterRightAvailable&&snapshot.SpotterRight;
if(cueId=="car_left")return left; if(cueId=="car_right")return right;
// Any other cue id returns false.
return cueId=="three_wide"&&left&&right;
}
public static bool Allows(string cueId,string role,bool requestedAnswer)
{
// Spotter role blocks every cue starting with "clear" or "rejoin_clear" and allows everything
// else; roles other than spotter and chief are always allowed.
string cue=cueId??string.Empty; if(string.Equals(role,"SPOTTER",StringComparison.OrdinalIgnoreCase))return !Starts(cue,"clear","rejoin_clear");
if(!string.Equals(role,"CHIEF",StringComparison.OrdinalIgnoreCase)||requestedAnswer||cue=="chief_test")return true;
// Unrequested chief cues pass only if they start with one of these prefixes, compared
// case-insensitively.
return Starts(cue,"chief_box_","chief_flag_","chief_start_green","chief_penalty_","chief_track_limits_","chief_damage","chief_crash_","chief_tyre_","chief_tyres_","chief_brake_","chief_brakes_","chief_pit_exit_","chief_slower_class_","chief_faster_class_","chief_slow_car_","chief_opponent_","chief_gap_attack","chief_gap_defend","chief_save_fuel","chief_window_open","chief_fuel_applied","chief_final_lap","chief_answer_range","chief_lap_time_report");
}
static bool Starts(string value,params string[] prefixes){foreach(string prefix in prefixes)if(value.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))return true;return false;}
}
public sealed class VoiceSpotterDebouncer
{
/// <summary>
/// _candidate is the latest raw state, and _candidateSinceUtc is when it first appeared;
/// _lastCueUtc spaces out emitted cues.
/// </summary>
readonly VoiceSpotterStateMachine _machine=new VoiceSpotterStateMachine(); bool _candidateKnown; VoiceTrafficState _candidate; DateTime _candidateSinceUtc,_lastCueUtc;
public void Reset(){_machine.Reset();_candidateKnown=false;_candidate=VoiceTrafficState.Clear;_candidateSinceUtc=DateTime.MinValue;_lastCueUtc=DateTime.MinValue;}
public void Prime(bool leftAvailable,bool left,bool rightAvailable,bool right,DateTime nowUtc)
{_machine.Reset();_machine.Observe(leftAvailable,left,rightAvailable,right);_candidate=Resolve(leftAvailable&&left,rightAvailable&&right);_candidateKnown=leftAvailable||rightAvailable;_candidateSinceUtc=nowUtc;}
public VoiceCue Observe(bool leftAvailable,bool left,bool rightAvailable,bool right,DateTime nowUtc,string sensitivity)
{
// With neither side sensor available, all state is dropped.
if(!leftAvailable&&!rightAvailable){Reset();return null;}
VoiceTrafficState candidate=Resolve(leftAvailable&&left,rightAvailable&&right);
// The first usable frame only primes the state machine, so no cue fires at start-up.
if(!_candidateKnown){Prime(leftAvailable,left,rightAvailable,right,nowUtc);return null;}
// Any change in raw state restarts the dwell timer.
if(candidate!=_candidate){_candidate=candidate;_candidateSinceUtc=nowUtc;return null;}
if(candidate==_machine.State)return null;int occupiedDelay,clearDelay,minimumGap;Delays(sensitivity,out occupiedDelay,out clearDelay,out minimumGap);
// Under NORMAL, Both needs max(80, 240/2) = 120 ms, Clear needs 360 ms and a single side needs 240
// ms.
double requiredDwell=candidate==VoiceTrafficState.Both?Math.Max(80,occupiedDelay/2):candidate==VoiceTrafficState.Clear?clearDelay:occupiedDelay;
// Under NORMAL, Both uses min(700, 850) = 700 ms as its gap.
if((nowUtc-_candidateSinceUtc).TotalMilliseconds<requiredDwell)return null;int cueGap=candidate==VoiceTrafficState.Both?Math.Min(700,minimumGap):minimumGap;
// The gap clock moves only when the machine actually returns a cue.
if(_lastCueUtc!=DateTime.MinValue&&(nowUtc-_lastCueUtc).TotalMilliseconds<cueGap)return null;VoiceCue cue=_machine.Observe(leftAvailable,left,rightAvailable,right);if(cue!=null)_lastCueUtc=nowUtc;return cue;
}
static void Delays(string sensitivity,out int occupiedDelay,out int clearDelay,out int minimumGap)
{
string value=(sensitivity??string.Empty).Trim().ToUpperInvariant();
if(value=="START"){occupiedDelay=650;clearDelay=1100;minimumGap=3200;}
else if(value=="FAST"){occupiedDelay=100;clearDelay=180;minimumGap=500;}
else if(value=="NORMAL"){occupiedDelay=240;clearDelay=360;minimumGap=850;}
else{occupiedDelay=420;clearDelay=600;minimumGap=1300;}
}
static VoiceTrafficState Resolve(bool left,bool right){if(left&&right)return VoiceTrafficState.Both;if(left)return VoiceTrafficState.Left;if(right)return VoiceTrafficState.Right;return VoiceTrafficState.Clear;}
}
public enum VoiceTrafficState{Clear,Left,Right,Both}
public interface IVoiceAudioBackend:IDisposable
{
void Play(VoiceAudioMessage message);
void Stop();
}
}
