/*
 * Keeps the last session snapshot in last-session.json inside the given data directory, wrapped
 * with schema version 1. Load returns a placeholder snapshot when the file is missing, larger than
 * 1 MiB, unreadable, or of another version. Data passes through Sanitize both when saved and when
 * loaded, so stored values are re-checked against the same ranges each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief {
    internal sealed class DebriefStore {
        static readonly Encoding Utf8=new UTF8Encoding(false);
        readonly string _file;
        readonly JavaScriptSerializer _json=new JavaScriptSerializer{MaxJsonLength=1048576};
        /// <summary>
        /// An empty directory leaves the path empty, which turns Load into a placeholder return and
        /// Save into a no-op.
        /// </summary>
        public DebriefStore(string dataDirectory){_file=string.IsNullOrWhiteSpace(dataDirectory)?string.Empty:Path.Combine(dataDirectory,"last-session.json");}
        public ModuleDebriefSnapshot Load(){
            // Any exception while reading or parsing also falls back to the placeholder.
            try{if(string.IsNullOrWhiteSpace(_file)||!File.Exists(_file)||new FileInfo(_file).Length>1048576L)return Empty();var persisted=_json.Deserialize<PersistedDebrief>(File.ReadAllText(_file,Utf8));return persisted==null||persisted.SchemaVersion!=1?Empty():Sanitize(persisted.Snapshot);}catch{return Empty();}
        }
        public void Save(ModuleDebriefSnapshot snapshot){
            // Snapshots without a session are not saved, so the last real session stays on disk.
            if(string.IsNullOrWhiteSpace(_file)||snapshot==null||!snapshot.HasSession)return;
            string directory=Path.GetDirectoryName(_file);Directory.CreateDirectory(directory);string temp=_file+".tmp";
            // The 1,048,576-character limit matches the serializer and the read-size check, and an
            // oversized result throws before anything is written.
            string json=_json.Serialize(new PersistedDebrief{SchemaVersion=1,Snapshot=Sanitize(snapshot)});if(json.Length>1048576)throw new InvalidOperationException("Debrief is te groot.");
            // The JSON goes to a temporary file first and is then copied over the target, so a
            // failed write leaves the existing file in place.
            File.WriteAllText(temp,json,Utf8);File.Copy(temp,_file,true);File.Delete(temp);
        }
        static ModuleDebriefSnapshot Sanitize(ModuleDebriefSnapshot value){
            // Only the last 2000 laps are considered, the same cap the builder keeps.
            if(value==null)return Empty();var laps=new List<ModuleDebriefLap>();var source=value.Laps??new List<ModuleDebriefLap>();int first=Math.Max(0,source.Count-2000);
            // Laps with out-of-range numbers or times are dropped, and out-of-range usage values
            // become NaN.
            for(int i=first;i<source.Count;i++){var lap=source[i];if(lap==null||lap.LapNumber<0||lap.LapNumber>100000||!DebriefSessionBuilder.Finite(lap.LapSeconds)||lap.LapSeconds<20.0||lap.LapSeconds>1800.0)continue;laps.Add(new ModuleDebriefLap{LapNumber=lap.LapNumber,LapSeconds=lap.LapSeconds,FuelUsedLitres=SafeNumber(lap.FuelUsedLitres,0,250),VirtualEnergyUsedPercent=SafeNumber(lap.VirtualEnergyUsedPercent,0,100),PitAffected=lap.PitAffected});}
            // The lap count is recomputed from the kept laps, clean laps are limited to that
            // count, and pit stops to 0 to 100. The stored snapshot is never marked live.
            return new ModuleDebriefSnapshot{AutoDriver=value.AutoDriver,AutoCircuit=value.AutoCircuit,AutoConditions=value.AutoConditions,AutoNotes=value.AutoNotes,AutoIncidentLaps=value.AutoIncidentLaps,AirCelsius=value.AirCelsius,RoadCelsius=value.RoadCelsius,HasSession=value.HasSession&&laps.Count>0,IsLive=false,SessionType=SafeText(value.SessionType,"SESSION"),VehicleKey=SafeText(value.VehicleKey,"ONBEKENDE AUTO"),StartedUtc=value.StartedUtc,UpdatedUtc=value.UpdatedUtc,CompletedLaps=laps.Count,CleanLaps=Math.Max(0,Math.Min(laps.Count,value.CleanLaps)),PitStops=Math.Max(0,Math.Min(100,value.PitStops)),BestLapSeconds=SafeNumber(value.BestLapSeconds,20.0,1800.0),ConsistencySeconds=SafeNumber(value.ConsistencySeconds,0,120),AverageFuelPerLap=SafeNumber(value.AverageFuelPerLap,0,250),AverageVirtualEnergyPerLap=SafeNumber(value.AverageVirtualEnergyPerLap,0,100),EngineerTip=SafeText(value.EngineerTip,"Rijd een nieuwe sessie voor een actueel advies."),Laps=laps};
        }
        static double SafeNumber(double value,double minimum,double maximum){return DebriefSessionBuilder.Finite(value)&&value>=minimum&&value<=maximum?value:double.NaN;}
        /// <summary>
        /// Allows 160 characters, where the builder's version cuts at 80.
        /// </summary>
        static string SafeText(string value,string fallback){value=(value??string.Empty).Trim();if(value.Length==0)return fallback;return value.Length<=160?value:value.Substring(0,160);}
        static ModuleDebriefSnapshot Empty(){return new ModuleDebriefSnapshot{SessionType="GEEN SESSIE",VehicleKey="--",BestLapSeconds=double.NaN,ConsistencySeconds=double.NaN,AverageFuelPerLap=double.NaN,AverageVirtualEnergyPerLap=double.NaN,EngineerTip="Rijd een sessie om DalroLia Debrief op te bouwen.",Laps=new List<ModuleDebriefLap>()};}
        sealed class PersistedDebrief{public int SchemaVersion{get;set;}public ModuleDebriefSnapshot Snapshot{get;set;}}
    }
}
