/*
 * Tracks a single pit stop from pit entry to its matching row in the team's stop history, as a
 * state machine held in the review. Begin records the entry, checks the sources and keeps a
 * baseline of the existing stop rows; End records the exit once; Observe is then polled until
 * exactly one new row appears and is checked against the passage. Expire and Cancel end a pending
 * observation early, and Reject clears the baseline whenever a review fails. Snapshot hands out a
 * copy, so callers never hold the live review.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;
namespace DalroLia.V2.TeamPitwall.Preview {
public sealed class PlannerPitServiceTracker {
 private PlannerPitServiceReview review=new PlannerPitServiceReview();
 private Dictionary<string,string> baseline; private DateTime entryUtc,exitUtc; private int sequence;
 public PlannerPitServiceReview Snapshot(){return review.Copy();}
 public void Reset(){review=new PlannerPitServiceReview();baseline=null;entryUtc=exitUtc=DateTime.MinValue;sequence=0;}
 /// <summary>
 /// The review also fails if the clock has gone back before the exit time. For example, an exit at
 /// 10:00:00 and now at 10:01:01 gives 61 s, which fails with HISTORY_TIMEOUT.
 /// </summary>
 public void Expire(DateTime now){if(review.Status=="WAITING_FOR_HISTORY"&&(now<exitUtc||(now-exitUtc).TotalSeconds>60))Reject("HISTORY_TIMEOUT");}
 public void Cancel(string reason){if(review.Status=="WAITING_FOR_EXIT"||review.Status=="WAITING_FOR_HISTORY")Reject(reason);}
 private void Reject(string reason){review.Status="UNMATCHED";review.Reason=reason;baseline=null;}
 public void Begin(ModuleLmuStrategySnapshot strategy,ModuleTeamLeaderboardSnapshot cars,string driver,int lap,bool localConfirmed,DateTime now){
  // The sequence counter survives each Begin and is only zeroed by Reset, so the first Begin after
  // Reset is "pit-1".
  review=new PlannerPitServiceReview{ObservationId="pit-"+(++sequence).ToString(CultureInfo.InvariantCulture),EntryLap=lap,Driver=driver,Status="WAITING_FOR_EXIT",Reason="PIT_IN_PROGRESS"};
  // exitUtc is set back to MinValue so that End accepts exactly one exit for this observation.
  baseline=null;entryUtc=now;exitUtc=DateTime.MinValue;
  if(!localConfirmed){Reject("LOCAL_DRIVER_REQUIRED");return;}
  if(lap<1||lap>100000){Reject("ENTRY_LAP_UNKNOWN");return;}
  // The entry estimate is stored before any team check, so it stays on the review even when a
  // later check rejects it.
  if(strategy!=null&&Fresh(strategy.TimestampUtc,now,5)&&strategy.EstimateKnown&&Seconds(strategy.TotalSeconds)){review.EntryEstimateSeconds=strategy.TotalSeconds;review.EstimateSourceUtc=strategy.TimestampUtc;}
  ModuleLmuStrategyTeam team;string rejection;if(!TryTeam(strategy,cars,driver,now,out team,out rejection)){Reject(rejection);return;}
  // The baseline is captured through the out parameter before any Reject, and Reject then sets it
  // back to null.
  review.Team=team.TeamName.Trim();if(!TryHistory(team.Stops,out baseline)){Reject("BASELINE_AMBIGUOUS");return;}
  // A stop already recorded on a lap after the entry lap means the history cannot serve as a
  // before-stop baseline.
  foreach(ModuleLmuStrategyStop stop in team.Stops)if(stop.Lap>lap){Reject("BASELINE_AHEAD_OF_CAR");return;}
 }
 public void End(double pitLaneSeconds,int lap,DateTime now){
  // End does nothing before any Begin or after an exit has already been recorded.
  if(review.ObservationId==null||exitUtc!=DateTime.MinValue)return;
  // The exit lap and pit lane time are recorded even for a review that has already failed; an
  // out-of-range time is stored as NaN.
  review.ExitLap=lap;review.PitLaneSeconds=Seconds(pitLaneSeconds)?pitLaneSeconds:double.NaN;exitUtc=now;
  if(review.Status!="WAITING_FOR_EXIT")return;
  // The exit must fall on the entry lap or the next one. For example, entry lap 12 allows exit lap
  // 12 or 13.
  if(!Seconds(pitLaneSeconds)||lap<review.EntryLap||lap>review.EntryLap+1||now<entryUtc)Reject("PASSAGE_UNCERTAIN");
  else{review.Status="WAITING_FOR_HISTORY";review.Reason="AWAITING_NEW_STOP";}
 }
 public bool Observe(ModuleLmuStrategySnapshot strategy,ModuleTeamLeaderboardSnapshot cars,string driver,bool localConfirmed,DateTime now){
  if(review.Status!="WAITING_FOR_HISTORY")return false;Expire(now);
  if(review.Status!="WAITING_FOR_HISTORY")return false;
  if(!localConfirmed||!Same(driver,review.Driver)){Reject("ACTIVE_DRIVER_CHANGED");return false;}
  // A stale or mismatched source returns false without rejecting, so the next call retries until
  // Expire times out.
  ModuleLmuStrategyTeam team;string rejection;if(!TryTeam(strategy,cars,driver,now,out team,out rejection))return false;
  if(!Same(team.TeamName,review.Team)){Reject("TEAM_CHANGED");return false;}
  // Only history stamped after the exit can contain the stop being matched.
  if(strategy.TimestampUtc<=exitUtc)return false;
  Dictionary<string,string> current;if(!TryHistory(team.Stops,out current)){Reject("HISTORY_AMBIGUOUS");return false;}
  // Each baseline row must still exist with the same serialized value. Any change to an old row
  // fails the match rather than being read as the new stop.
  foreach(KeyValuePair<string,string> old in baseline){string value;if(!current.TryGetValue(old.Key,out value)||value!=old.Value){Reject("HISTORY_REPLACED_OR_CORRECTED");return false;}}
  ModuleLmuStrategyStop added=null;
  foreach(ModuleLmuStrategyStop stop in team.Stops){if(baseline.ContainsKey(Key(stop)))continue;if(added!=null){Reject("MULTIPLE_NEW_STOPS");return false;}added=stop;}
  // No new row yet means the review stays WAITING_FOR_HISTORY.
  if(added==null)return false;
  // The reported lap may fall from one lap before entry up to the exit lap. For example, entry 12
  // and exit 13 allow laps 11 to 13.
  if(added.Lap<review.EntryLap-1||added.Lap>review.ExitLap||!Same(added.Driver,review.Driver)||added.DriverSwap){Reject("STOP_IDENTITY_UNCERTAIN");return false;}
  // The stop may exceed the pit lane passage by 5 s at most. For example, a 30 s passage allows a
  // stop of up to 35 s.
  if(added.StopSeconds>review.PitLaneSeconds+5){Reject("STOP_LONGER_THAN_PASSAGE");return false;}
  review.Matched=true;review.Status="MATCHED_REPORTED";review.Reason="SERVICE_COMPONENTS_UNVERIFIED";
  review.ReportedLap=added.Lap;review.ReportedStopSeconds=added.StopSeconds;review.HistorySourceUtc=strategy.TimestampUtc;
  // When the tyre selection is unknown, the tyre count is set to -1 and the compound to null.
  review.TyresKnown=added.TyreSelectionKnown;review.ChangedTyres=added.TyreSelectionKnown?added.ChangedTyres:-1;review.Compound=added.TyreSelectionKnown?added.TyreCompound:null;
  review.DriverSwapReported=added.DriverSwap;review.PenaltyReported=added.Penalty;baseline=null;return true;
 }
 private static bool TryTeam(ModuleLmuStrategySnapshot strategy,ModuleTeamLeaderboardSnapshot cars,string driver,DateTime now,out ModuleLmuStrategyTeam match,out string reason){
  // reason is updated at each stage, so a false result carries the stage that failed. The strategy
  // snapshot may be 5 s old and the leaderboard 3 s old.
  match=null;reason="SOURCE_NOT_FRESH";if(strategy==null||!Fresh(strategy.TimestampUtc,now,5)||cars==null||!Fresh(cars.TimestampUtc,now,3)||cars.Cars==null)return false;reason="PLAYER_TEAM_AMBIGUOUS";
  // Exactly one player car must exist; a second one fails at once.
  ModuleTeamLeaderboardCar player=null;foreach(ModuleTeamLeaderboardCar car in cars.Cars){if(car!=null&&car.IsPlayer){if(player!=null)return false;player=car;}}
  if(player==null||!Same(player.Driver,driver)||string.IsNullOrWhiteSpace(player.Team))return false;
  // Another car with the same team name makes the team lookup ambiguous.
  foreach(ModuleTeamLeaderboardCar car in cars.Cars)if(car!=null&&!car.IsPlayer&&Same(car.Team,player.Team))return false;
  reason="TEAM_HISTORY_UNAVAILABLE";if(strategy.Teams==null||strategy.Teams.Count>128)return false;
  // A second history entry with the player's team name clears match and fails.
  foreach(ModuleLmuStrategyTeam candidate in strategy.Teams)if(candidate!=null&&Same(candidate.TeamName,player.Team)){if(match!=null){match=null;reason="TEAM_HISTORY_AMBIGUOUS";return false;}match=candidate;}
  return match!=null;
 }
 private static bool TryHistory(IList<ModuleLmuStrategyStop> stops,out Dictionary<string,string> rows){
  // Keys compare case-insensitively. A null list or more than 100 stops fails, while an empty list
  // succeeds with no rows.
  rows=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);if(stops==null||stops.Count>100)return false;
  foreach(ModuleLmuStrategyStop stop in stops){if(stop==null||!Seconds(stop.StopSeconds)||stop.Lap<0||stop.Lap>100000||string.IsNullOrWhiteSpace(stop.Driver)||stop.Driver.Length>80||(stop.TyreCompound!=null&&stop.TyreCompound.Length>80)||(stop.TyreSelectionKnown&&(stop.ChangedTyres<0||stop.ChangedTyres>4)))return false;
   // The value joins every stored field, with the stop time in round-trip "R" format, so any edit
   // changes the string. A repeated lap and driver pair fails.
   string key=Key(stop);if(rows.ContainsKey(key))return false;rows.Add(key,stop.StopSeconds.ToString("R",CultureInfo.InvariantCulture)+"|"+stop.DriverSwap+"|"+stop.Penalty+"|"+stop.TyreSelectionKnown+"|"+stop.ChangedTyres+"|"+stop.TyreCompound);}
  return true;
 }
 private static string Key(ModuleLmuStrategyStop stop){return stop.Lap.ToString(CultureInfo.InvariantCulture)+"|"+stop.Driver.Trim();}
 /// <summary>
 /// Blank text on either side never counts as equal, so two missing names do not match.
 /// </summary>
 private static bool Same(string left,string right){return !string.IsNullOrWhiteSpace(left)&&!string.IsNullOrWhiteSpace(right)&&string.Equals(left.Trim(),right.Trim(),StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// The timestamp must be set, must not be in the future, and must be no older than limit seconds.
 /// </summary>
 private static bool Fresh(DateTime value,DateTime now,double limit){return value!=DateTime.MinValue&&value<=now&&(now-value).TotalSeconds<=limit;}
 /// <summary>
 /// Accepts only finite times greater than 0 and up to 900 s.
 /// </summary>
 private static bool Seconds(double value){return !double.IsNaN(value)&&!double.IsInfinity(value)&&value>0&&value<=900;}
}}
