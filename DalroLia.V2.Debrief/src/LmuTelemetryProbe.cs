using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief {
    /// <summary>
    /// Describes one LMU telemetry recording, a DuckDB database, through duckdb's command line
    /// (read-only, JSON output). It reads the metadata table (key, value), the channelsList table
    /// (one row a channel), the "Lap" events (ts: session seconds at the line, value: the lap then
    /// begun) and the 10 Hz GPS channels "GPS Time" (session seconds), "GPS Speed" and "Lap Dist",
    /// whose rows stand in sample order. It only reads; matching to a session is left to the caller.
    /// </summary>
    public static class LmuTelemetryProbe {
        static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16*1024*1024};
        public static ModuleLmuTelemetryProbe Inspect(string path,string duckdbExePath){
            var result=new ModuleLmuTelemetryProbe{FileName=Path.GetFileName(path??string.Empty),Laps=new List<ModuleLmuTelemetryLap>(),LapSampleStatus="Geen ronde gecontroleerd."};
            if(string.IsNullOrWhiteSpace(path)||!File.Exists(path)){result.AnalysisStatus="LMU-telemetriebestand niet gevonden.";return result;}
            if(string.IsNullOrWhiteSpace(duckdbExePath)||!File.Exists(duckdbExePath)){result.AnalysisStatus="duckdb.exe ontbreekt naast de Debrief-module; LMU-telemetrie niet gelezen.";return result;}
            try{
                var meta=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                foreach(var row in Query(duckdbExePath,path,"SELECT key, value FROM metadata"))meta[Text(row,"key")]=Text(row,"value");
                result.Driver=Meta(meta,"DriverName");result.Circuit=Meta(meta,"TrackName");result.Layout=Meta(meta,"TrackLayout");result.Vehicle=Meta(meta,"CarName");result.VehicleClass=Meta(meta,"CarClass");result.SessionType=Meta(meta,"SessionType");
                DateTime recorded;if(DateTime.TryParse(Meta(meta,"RecordingTime"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out recorded))result.RecordedUtc=recorded;
                var counts=Query(duckdbExePath,path,"SELECT (SELECT count(*) FROM channelsList) AS channels, (SELECT count(*) FROM \"GPS Time\") AS gps").FirstOrDefault();
                result.ChannelCount=(int)Count(counts,"channels");result.GpsSamples=Count(counts,"gps");
                // A lap counts when the next line crossing begins the next lap: the lap the
                // recording started in and the lap it stopped in have no two crossings.
                var events=Query(duckdbExePath,path,"SELECT ts, value FROM \"Lap\" ORDER BY ts");
                for(int i=0;i+1<events.Length;i++){
                    double start=Number(events[i],"ts"),end=Number(events[i+1],"ts"),lap=Number(events[i],"value");
                    if(Number(events[i+1],"value")==lap+1&&end-start>=20&&end-start<=1800)result.Laps.Add(new ModuleLmuTelemetryLap{LapNumber=(int)lap,Seconds=end-start,StartSeconds=start,EndSeconds=end});
                }
                result.CompleteLaps=result.Laps.Count;
                var best=result.Laps.OrderBy(l=>l.Seconds).FirstOrDefault();
                if(best!=null){
                    result.BestCompleteLapSeconds=best.Seconds;
                    // The lap bounds go in as parameters of a prepared statement.
                    object[] rows=Query(duckdbExePath,path,"PREPARE lap AS SELECT t.value AS time, s.value AS speed, d.value AS distance FROM \"GPS Time\" t POSITIONAL JOIN \"GPS Speed\" s POSITIONAL JOIN \"Lap Dist\" d WHERE t.value >= $1 AND t.value < $2 ORDER BY t.value LIMIT 6001; EXECUTE lap("+best.StartSeconds.ToString("R",CultureInfo.InvariantCulture)+", "+best.EndSeconds.ToString("R",CultureInfo.InvariantCulture)+")");
                    result.LapSampleStatus="Ronde "+best.LapNumber+": "+LmuLapSampleQuality.Describe(rows,best.StartSeconds,best.EndSeconds);
                    if(result.LapSampleStatus.EndsWith(rows.Length.ToString(CultureInfo.InvariantCulture)+" echte 10 Hz-metingen gecontroleerd; nog geen schone ronde of rijadvies.",StringComparison.Ordinal))result.CheckedLapSamples=rows.Length;
                }
                result.AnalysisReady=result.ChannelCount>0&&result.GpsSamples>0&&result.CompleteLaps>0;
                result.AnalysisStatus=result.AnalysisReady?result.CompleteLaps+" volledige ronde(n) gelezen uit "+result.ChannelCount+" kanalen.":"Geen volledige ronde met GPS-metingen in deze LMU-opname.";
            }catch(Exception ex){result.AnalysisReady=false;result.AnalysisStatus="LMU-telemetrie kon niet worden gelezen: "+ex.Message;}
            return result;
        }
        /// <summary>
        /// Runs one read-only query and returns its rows; an empty output is an empty result.
        /// </summary>
        static object[] Query(string duckdb,string file,string sql){
            var start=new ProcessStartInfo(duckdb,"-readonly -json -c "+Quote(sql)+" "+Quote(file)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8};
            using(var process=Process.Start(start)){
                var error=process.StandardError.ReadToEndAsync();string output=process.StandardOutput.ReadToEnd();
                if(!process.WaitForExit(60000)){try{process.Kill();}catch{}throw new TimeoutException("duckdb reageerde niet binnen 60 s.");}
                if(process.ExitCode!=0)throw new InvalidOperationException(error.Result.Trim());
                return string.IsNullOrWhiteSpace(output)?new object[0]:(Json.DeserializeObject(output) as object[]??new object[0]);
            }
        }
        static string Quote(string value){return "\""+value.Replace("\"","\\\"")+"\"";}
        static string Meta(Dictionary<string,string> meta,string key){string value;return meta.TryGetValue(key,out value)&&!string.IsNullOrWhiteSpace(value)?value.Trim():"ONBEKEND";}
        static string Text(object row,string key){var d=row as Dictionary<string,object>;object v;return d!=null&&d.TryGetValue(key,out v)&&v!=null?Convert.ToString(v,CultureInfo.InvariantCulture):string.Empty;}
        static long Count(object row,string key){double value=Number(row,key);return double.IsNaN(value)?0:(long)value;}
        static double Number(object row,string key){double value;return double.TryParse(Text(row,key),NumberStyles.Float,CultureInfo.InvariantCulture,out value)?value:double.NaN;}
    }
}
