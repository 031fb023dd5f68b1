/*
 * Produces a status text on whether a recorded telemetry probe fits exactly one stored debrief
 * session; it only describes, and links nothing. The probe must be analysis-ready and carry a
 * time, driver, circuit and session type. Entries are filtered on those identities and a time
 * window, and exactly one must remain. For that entry the vehicle name is compared, and the lap
 * times are aligned to report how far they agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief {
    public static class DebriefTelemetrySessionMatcher {
        public static string Describe(ModuleLmuTelemetryProbe probe,IEnumerable<ModuleDebriefEntry> entries){
            if(probe==null||!probe.AnalysisReady)return"Geen sessiekandidaat: LMU-meetlaag of volledige ronden zijn nog niet gevalideerd.";
            if(!probe.RecordedUtc.HasValue||!Known(probe.Driver)||!Known(probe.Circuit)||!Known(probe.SessionType))return"Geen sessiekoppeling: opname-identiteit of UTC-tijd ontbreekt.";
            DateTime recorded=probe.RecordedUtc.Value.ToUniversalTime();
            // Two matches are enough to tell none, one and several apart.
            var candidates=(entries??Enumerable.Empty<ModuleDebriefEntry>()).Where(item=>IsCandidate(probe,recorded,item)).Take(2).ToList();
            if(candidates.Count==0)return"Geen betrouwbare Debrief-kandidaat op rijder, baan, sessietype en tijd. Niets gekoppeld.";
            if(candidates.Count>1)return"Meerdere Debrief-sessies passen bij deze opname. Ambigu; niets gekoppeld.";
            // Only the part of the vehicle key after the first '|' is compared with the probe's
            // vehicle name.
            var entry=candidates[0];string vehicle=entry.Snapshot.VehicleKey??string.Empty;int pipe=vehicle.IndexOf('|');if(pipe>=0)vehicle=vehicle.Substring(pipe+1);bool sameVehicle=Same(vehicle,probe.Vehicle);
            return"Mogelijke Debrief-sessie: "+entry.Snapshot.StartedUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm")+(sameVehicle?" (autonaam komt overeen). ":" (auto-ID/autonaam niet verifieerbaar). ")+LapAgreement(probe.Laps,entry.Snapshot.Laps)+" Nog niet gekoppeld; geen invloed op Engineer of Spotter.";
        }
        static string LapAgreement(IList<ModuleLmuTelemetryLap> recorded,IList<ModuleDebriefLap> debrief){
            // Each side needs at least two laps to form a run.
            if(recorded==null||debrief==null||recorded.Count<2||debrief.Count<2)return"Te weinig volledige ronden om rondetijden te vergelijken.";
            int best=0,bestAlignments=0;
            // Slides the recorded laps across the debrief laps to find the longest run of
            // consecutive times within 0.5 s. bestAlignments counts how many alignments reach that
            // run, and an answer is given only when exactly one does. With 3 recorded and 5
            // debrief laps, offsets -2 to 4 are tried.
            for(int offset=-recorded.Count+1;offset<debrief.Count;offset++){int run=0,maxRun=0;for(int i=0;i<recorded.Count;i++){int j=i+offset;bool same=j>=0&&j<debrief.Count&&recorded[i]!=null&&debrief[j]!=null&&Math.Abs(recorded[i].Seconds-debrief[j].LapSeconds)<=0.5;run=same?run+1:0;if(run>maxRun)maxRun=run;}if(maxRun>best){best=maxRun;bestAlignments=1;}else if(maxRun==best&&maxRun>=2)bestAlignments++;}
            if(best<2)return"Rondetijden komen niet voldoende overeen; opname niet bevestigen.";
            if(bestAlignments!=1)return"Rondetijden passen op meerdere plekken; opname blijft ambigu.";
            return best+" opeenvolgende rondetijden komen binnen 0,5 s overeen; opname blijft ter controle.";
        }
        static bool IsCandidate(ModuleLmuTelemetryProbe probe,DateTime recorded,ModuleDebriefEntry entry){
            if(entry==null||entry.Snapshot==null||!entry.Snapshot.HasSession||!Same(probe.Driver,entry.Snapshot.AutoDriver)||!Same(probe.Circuit,entry.Snapshot.AutoCircuit)||!Same(probe.SessionType,entry.Snapshot.SessionType))return false;
            DateTime start=entry.Snapshot.StartedUtc.ToUniversalTime(),end=entry.Snapshot.UpdatedUtc.ToUniversalTime();
            // The recording must fall between 5 minutes before the session start and 5 minutes
            // after its last update. The year check rules out unset start times.
            return start.Year>2000&&end>=start&&recorded>=start.AddMinutes(-5)&&recorded<=end.AddMinutes(5);
        }
        /// <summary>
        /// The ONBEKEND placeholder counts as unknown, just like blank text.
        /// </summary>
        static bool Known(string value){return !string.IsNullOrWhiteSpace(value)&&!string.Equals(value.Trim(),"ONBEKEND",StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Both values must be known and equal after trimming, ignoring case.
        /// </summary>
        static bool Same(string left,string right){return Known(left)&&Known(right)&&string.Equals(left.Trim(),right.Trim(),StringComparison.OrdinalIgnoreCase);}
    }
}
