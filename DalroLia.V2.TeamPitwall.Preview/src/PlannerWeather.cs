/*
 * Turns live telemetry and the forecast text into the planner's weather view. Observe first clears
 * the observed weather fields on the data, then refills them only from a confirmed, fresh live
 * sample. Evaluate parses the forecast and combines the peak rain chance with the observed rain
 * and surface state into flags, a status line and an optimization reason.
 */
using System;using System.Globalization;using System.Text.RegularExpressions;using DalroLia.V2.Contracts;
namespace DalroLia.V2.TeamPitwall.Preview{
internal static class PlannerWeather{
 private static readonly string[] Labels=new string[]{"START","25%","50%","75%","FINISH"};
 private static readonly Regex Node=new Regex(@"^(START|25%|50%|75%|FINISH)\s+([0-9]{1,3})%(?:\s+(-?[0-9]{1,3})C)?$",RegexOptions.CultureInvariant);
 internal static void Observe(NativePlanAutomaticData data,ModuleDebriefContext live,bool identityConfirmed,DateTime now){
  data.WeatherObservationFresh=false;data.ObservedRainPercent=double.NaN;data.ObservedRainDetected=null;data.ObservedAverageWetnessRaw=data.ObservedMaximumWetnessRaw=double.NaN;
  // The live sample must be at most 2 s old and not in the future, or the fields stay cleared.
  if(!identityConfirmed||!data.TelemetryFresh||live==null||!live.IsLiveTelemetry||live.TimestampUtc==DateTime.MinValue||live.TimestampUtc>now||(now-live.TimestampUtc).TotalSeconds>2)return;
  // Missing nullable readings become NaN.
  data.WeatherObservationFresh=true;data.ObservedRainPercent=live.RainPercent??double.NaN;data.ObservedRainDetected=live.RainDetected;data.ObservedAverageWetnessRaw=live.AveragePathWetnessRaw??double.NaN;data.ObservedMaximumWetnessRaw=live.MaximumPathWetnessRaw??double.NaN;
 }
 internal static NativePlanWeatherStrategyResult Evaluate(NativePlanAutomaticData data){
  // Null data or stale telemetry returns a default result.
  NativePlanWeatherStrategyResult result=new NativePlanWeatherStrategyResult();if(data==null||!data.TelemetryFresh)return result;
  // PeakRainPercent stays 0 when the forecast cannot be parsed. A peak of 55 or more marks wet
  // weather as expected.
  int peak;result.ForecastKnown=TryForecast(data.LmuWeatherForecast,out peak);result.PeakRainPercent=peak;result.WetExpected=result.ForecastKnown&&peak>=55;
  int observed=data.WeatherObservationFresh?PracticeLapTracker.RainState(data.ObservedRainPercent,data.ObservedRainDetected):-1;
  bool trackKnown=data.WeatherObservationFresh&&PracticeLapTracker.ValidSurface(data.ObservedAverageWetnessRaw,data.ObservedMaximumWetnessRaw);
  result.Known=result.ForecastKnown||observed>=0||trackKnown;
  string status=observed==1?"NU REGEN":observed==0?"NU GEEN REGEN":"REGENMETING ONBEKEND";status+=trackKnown?data.ObservedMaximumWetnessRaw==0?" / BAAN DROOG":" / BAANVOCHT GEMETEN":" / BAAN ONBEKEND";
  result.Status=(result.ForecastKnown?"REGENKANS MAX "+peak.ToString(CultureInfo.InvariantCulture)+"%":"REGENKANS ONBEKEND")+" // "+status;
  // Dry compounds are compared only when the forecast peak is 0, no rain is observed, and the
  // track is measured with zero maximum wetness.
  result.CanCompareDryCompounds=result.ForecastKnown&&peak==0&&observed==0&&trackKnown&&data.ObservedMaximumWetnessRaw==0;
  result.TransitionRisk=observed==1||(trackKnown&&data.ObservedMaximumWetnessRaw>0)||(result.ForecastKnown&&peak>0);
  // Reasons are checked in priority order: current rain, then a damp track, then forecast rain,
  // then a complete dry basis.
  result.OptimizationReason=observed==1?"NU REGEN":trackKnown&&data.ObservedMaximumWetnessRaw>0?"BAAN NOG VOCHTIG":result.ForecastKnown&&peak>0?"REGENKANS":result.CanCompareDryCompounds?"DROGE WEERBASIS COMPLEET":"WEERDATA ONVOLLEDIG";
  return result;
 }
 private static bool TryForecast(string forecast,out int peak){
  // The trimmed, uppercased text must hold exactly five slash-separated nodes.
  peak=0;if(String.IsNullOrWhiteSpace(forecast)||forecast.Length>512)return false;string[] nodes=forecast.Trim().ToUpperInvariant().Split('/');if(nodes.Length!=Labels.Length)return false;
  // Each node must carry its label in order: "START", "25%", "50%", "75%", "FINISH". The chance
  // must be unsigned and at most 100, and an optional temperature must lie between -100 and 100.
  // The peak is the highest chance. For example, "START 10% 18C / 25% 40% / 50% 60% / 75% 20% /
  // FINISH 0%" gives 60.
  int result=0;for(int i=0;i<nodes.Length;i++){Match match=Node.Match(nodes[i].Trim());int chance;int temperature;if(!match.Success||match.Groups[1].Value!=Labels[i]||!int.TryParse(match.Groups[2].Value,NumberStyles.None,CultureInfo.InvariantCulture,out chance)||chance>100||(match.Groups[3].Success&&(!int.TryParse(match.Groups[3].Value,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out temperature)||temperature<-100||temperature>100)))return false;result=Math.Max(result,chance);}
  peak=result;return true;
 }
}}
