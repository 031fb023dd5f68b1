/*
 * Turns a JSON weather snapshot into a record of track, session and wetness, then decides whether
 * that record still applies to a given track and session. Parse builds the record, Matches checks
 * freshness and identity, and DryRainPercent reports zero only for a matching dry snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
namespace DalroLia.V2.SimHub { internal sealed class LmuSessionWeather { internal DateTime TimestampUtc; internal string Track,Session; internal bool Dry,NoRain;internal double AverageWetness,MaximumWetness;
/// <summary>
/// A missing, blank or non-numeric field, an unrecognised session, or any exception yields null;
/// Dry needs raining and both wetness values to be exactly zero.
/// </summary>
internal static LmuSessionWeather Parse(string json,DateTime timestamp){try{Dictionary<string,object> root=new JavaScriptSerializer{MaxJsonLength=65536}.DeserializeObject(json) as Dictionary<string,object>;if(root==null)return null;object trackObj,sessionObj;if(!root.TryGetValue("trackName",out trackObj)||!(trackObj is string)||string.IsNullOrWhiteSpace((string)trackObj)||!root.TryGetValue("session",out sessionObj)||!(sessionObj is string)||Family((string)sessionObj)==null)return null;double raining,average,maximum;if(!Number(root,"raining",out raining)||!Number(root,"averagePathWetness",out average)||!Number(root,"maxPathWetness",out maximum))return null;return new LmuSessionWeather{TimestampUtc=timestamp,Track=(string)trackObj,Session=(string)sessionObj,Dry=raining==0&&average==0&&maximum==0,NoRain=raining==0,AverageWetness=average,MaximumWetness=maximum};}catch{return null;}}
internal double? DryRainPercent(string track,string session,DateTime now){return Matches(track,session,now)&&Dry?(double?)0:null;}
/// <summary>
/// A snapshot counts for up to 3 seconds after its timestamp and never for a future one; track
/// names are compared trimmed and case-insensitively.
/// </summary>
internal bool Matches(string track,string session,DateTime now){double age=(now-TimestampUtc).TotalSeconds;return TimestampUtc!=DateTime.MinValue&&age>=0&&age<=3&&!string.IsNullOrWhiteSpace(track)&&string.Equals(Track.Trim(),track.Trim(),StringComparison.OrdinalIgnoreCase)&&Family(session)!=null&&Family(Session)==Family(session);}
/// <summary>
/// Booleans, strings, negatives, NaN and infinities are rejected.
/// </summary>
static bool Number(Dictionary<string,object> root,string key,out double value){value=double.NaN;object v;if(!root.TryGetValue(key,out v)||v==null||v is bool||v is string)return false;try{value=Convert.ToDouble(v,CultureInfo.InvariantCulture);}catch{return false;}return !double.IsNaN(value)&&!double.IsInfinity(value)&&value>=0;}
/// <summary>
/// QUALIFYING is tested before QUALIFY and any suffix must be digits, so "Qualify 2" maps to
/// QUALIFYING while "Race X" gives null.
/// </summary>
static string Family(string session){if(string.IsNullOrWhiteSpace(session))return null;string text=session.Trim().ToUpperInvariant();string[] prefixes={"PRACTICE","QUALIFYING","QUALIFY","RACE","WARMUP"};foreach(string prefix in prefixes){if(!text.StartsWith(prefix,StringComparison.Ordinal))continue;string suffix=text.Substring(prefix.Length).Trim();foreach(char c in suffix)if(c<'0'||c>'9')return null;return prefix=="QUALIFY"?"QUALIFYING":prefix;}return null;}
}}
