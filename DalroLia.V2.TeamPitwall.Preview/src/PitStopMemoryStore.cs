/*
 * Keeps a per-track, per-vehicle memory of pit stops, service times, repairs, lap pace, practice
 * laps, braking points, race strategy and advice outcomes in one JSON file, and turns it into
 * summary snapshots. Each Record method checks and normalises the input, then finds or creates the
 * profile. It appends a rounded sample and drops the oldest entries past that list's cap. It then
 * trims the profile count, saves, and returns Summarize for the profile. Rejected input is not
 * stored and just returns the current Lookup result. All methods share the one in-memory document,
 * which Save rewrites through a temporary file and a backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall.Preview
{
    // Local private persistence of measured pit presentation times and the refuel/tyre operation.
    internal sealed class PitStopMemoryStore
    {
        /// <summary>
        /// Both the live file and its ".bak" backup are named from this, and both are resolved
        /// inside the configuration directory through SafeChild.
        /// </summary>
        internal const string FileName = "pit-stop-memory.json";
        /// <summary>
        /// Every new profile is stamped with this revision, and lookups only match profiles
        /// carrying exactly this value. Changing it hides all existing memory from Lookup and
        /// Record without deleting it, and those profiles still count toward MaximumProfiles until
        /// trimming evicts them.
        /// </summary>
        internal const string CurrentModelRevision = "LMU-1.4.2-2026-09";
        /// <summary>
        /// One mebibyte limit used three ways: the serializer's MaxJsonLength, the largest file
        /// Read will open, and the largest payload Save will write before throwing.
        /// </summary>
        private const int MaximumFileBytes = 1024 * 1024;
        /// <summary>
        /// Upper bound on stored profiles across all tracks, vehicles and revisions. Past it, the
        /// profile whose newest sample is oldest is removed.
        /// </summary>
        private const int MaximumProfiles = 60;
        /// <summary>
        /// Cap for pit, repair, strategy and advice samples per profile. FitLiftCoastModel also
        /// uses it as its minimum sample count. Service, pace and practice lists use their own
        /// literal caps of 40 and 80.
        /// </summary>
        private const int MaximumSamplesPerProfile = 20;
        private readonly string file, backup;
        /// <summary>
        /// The length limit matches MaximumFileBytes, and RecursionLimit 8 bounds nesting depth
        /// while the document is parsed.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 8 };
        /// <summary>
        /// The single mutable document shared by every method. Record methods change it in place
        /// and then call Save. None of them takes a lock, so callers must not run them
        /// concurrently.
        /// </summary>
        private MemoryDocument document;
        /// <summary>
        /// Root of the JSON file. Read accepts it only when SchemaVersion is 1 and Profiles is not
        /// null.
        /// </summary>
        internal sealed class MemoryDocument { public int SchemaVersion { get; set; } public List<MemoryProfile> Profiles { get; set; } }
        /// <summary>
        /// One memory bucket per model revision, track key and vehicle key. After deserialization
        /// any of the sample lists may be null, so every writer creates a list before adding to it
        /// and every summariser checks for null first.
        /// </summary>
        internal sealed class MemoryProfile
        {
            public string ModelRevision { get; set; }
            public string TrackKey { get; set; }
            public string VehicleKey { get; set; }
            public List<MemorySample> Samples { get; set; }
            public List<LmuServiceSample> LmuServiceSamples { get; set; }
            public List<DamageRepairSample> DamageRepairSamples { get; set; }
            public List<PaceSample> PaceSamples { get; set; }
            public List<PracticeLapSample> PracticeSamples { get; set; }
            public List<BrakeZoneSample> BrakeZones { get; set; }
            public List<StrategySample> StrategySamples { get; set; }
            public List<AdviceSample> AdviceSamples { get; set; }
        }
        /// <summary>
        /// Resolves the directory to an absolute path and derives the file and backup paths under
        /// it. Loading never throws for a missing or bad file.
        /// </summary>
        internal PitStopMemoryStore(string configurationDirectory)
        {
            if (string.IsNullOrWhiteSpace(configurationDirectory)) throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.", "configurationDirectory");
            string root = Path.GetFullPath(configurationDirectory);
            file = SafeChild(root, FileName);
            backup = SafeChild(root, FileName + ".bak");
            // Falls back from the live file to the backup and then to an empty schema-1 document.
            // Read returns null for a missing, empty, oversized, unparsable or wrong-schema file,
            // so corruption in one copy still lets the other load.
            document = Read(file) ?? Read(backup) ?? new MemoryDocument { SchemaVersion = 1, Profiles = new List<MemoryProfile>() };
        }
        /// <summary>
        /// Read-only path: nothing is created or saved. An unknown track or vehicle yields the
        /// empty snapshot that Summarize returns for a null profile.
        /// </summary>
        internal PitStopMemorySnapshot Lookup(string trackKey,string vehicleKey){return Summarize(Find(trackKey,vehicleKey));}
        /// <summary>
        /// Practice data is summarised by PracticeLearning.Summarize, which receives null when no
        /// matching profile exists. The current weather, road, fuel and time inputs are passed
        /// straight through to it.
        /// </summary>
        internal PracticeLearningSnapshot LookupPractice(string trackKey,string vehicleKey,double rain,double road,double fuelFactor,DateTime now,double averageWetness=0,double maximumWetness=0,bool? rainDetected=null)
        {
            string canonicalTrack=Key(trackKey), canonicalVehicle=VehicleKey(vehicleKey);
            MemoryProfile profile=null;
            // This match compares the stored vehicle key as written against the canonical key,
            // ordinal and case-insensitive. It does not re-normalise stored keys the way Find
            // does.
            if(canonicalTrack!=null && canonicalVehicle!=null){
                foreach(MemoryProfile candidate in document.Profiles)
                    if(candidate!=null && candidate.ModelRevision==CurrentModelRevision && String.Equals(candidate.TrackKey,canonicalTrack,StringComparison.OrdinalIgnoreCase) && String.Equals(candidate.VehicleKey,canonicalVehicle,StringComparison.OrdinalIgnoreCase)) {profile=candidate;break;}
            }
            return PracticeLearning.Summarize(profile==null?null:profile.PracticeSamples,rain,road,fuelFactor,now,averageWetness,maximumWetness,rainDetected);
        }
        /// <summary>
        /// Stores one practice lap into the matching profile, creating the profile if needed, then
        /// trims and saves. Invalid samples are dropped silently with no return value.
        /// </summary>
        internal void RecordPractice(string trackKey,string vehicleKey,PracticeLapSample sample)
        {
            string canonicalTrack=Key(trackKey), canonicalVehicle=VehicleKey(vehicleKey);
            // Rain state -1 means unusable, and a null sample maps to it directly. Any negative
            // state rejects the sample on the next line.
            int rainState=sample==null?-1:PracticeLapTracker.RainState(PracticeLapTracker.SampleRain(sample),sample.RainDetected);
            // A lap is kept only with both keys valid, lap number of at least 1, a finite lap time
            // from 30 to 900 seconds, a positive timestamp, a usable rain state and a known, valid
            // surface wetness.
            if(canonicalTrack==null||canonicalVehicle==null||sample==null||sample.Lap<1||!Finite(sample.LapSeconds)||sample.LapSeconds<30||sample.LapSeconds>900||sample.RecordedUtcTicks<=0||rainState<0||!sample.SurfaceKnown||!PracticeLapTracker.ValidSurface(sample.AverageWetness,sample.MaximumWetness)) return;
            MemoryProfile profile=null;
            foreach(MemoryProfile candidate in document.Profiles)
                if(candidate!=null && candidate.ModelRevision==CurrentModelRevision && String.Equals(candidate.TrackKey,canonicalTrack,StringComparison.OrdinalIgnoreCase) && String.Equals(candidate.VehicleKey,canonicalVehicle,StringComparison.OrdinalIgnoreCase)) {profile=candidate;break;}
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.PracticeSamples==null)profile.PracticeSamples=new List<PracticeLapSample>();
            // The timestamp acts as the sample identity. A second lap with the same
            // RecordedUtcTicks is ignored, so replaying a lap does not double-count it.
            foreach(PracticeLapSample existing in profile.PracticeSamples)
                if(existing!=null && existing.RecordedUtcTicks==sample.RecordedUtcTicks) return;
            // Stores a copy rather than the caller's object. Each usage and factor value outside
            // its range becomes 0: fuel and energy must be above 0 and at most 100, tyre wear and
            // both factors above 0 and at most 10. Road temperature is kept only when marked known
            // and finite. The list is then cut to the newest 80 by removing from the front, which
            // assumes insertion order is time order.
            profile.PracticeSamples.Add(new PracticeLapSample{
                Lap=sample.Lap,LapSeconds=sample.LapSeconds,RecordedUtcTicks=sample.RecordedUtcTicks,
                FuelUsed=Finite(sample.FuelUsed)&&sample.FuelUsed>0&&sample.FuelUsed<=100?sample.FuelUsed:0,
                EnergyUsed=Finite(sample.EnergyUsed)&&sample.EnergyUsed>0&&sample.EnergyUsed<=100?sample.EnergyUsed:0,
                TyreWear=Finite(sample.TyreWear)&&sample.TyreWear>0&&sample.TyreWear<=10?sample.TyreWear:0,
                FuelFactor=Finite(sample.FuelFactor)&&sample.FuelFactor>0&&sample.FuelFactor<=10?sample.FuelFactor:0,
                TyreFactor=Finite(sample.TyreFactor)&&sample.TyreFactor>0&&sample.TyreFactor<=10?sample.TyreFactor:0,
                Rain=rainState==0?0:(Finite(PracticeLapTracker.SampleRain(sample))?sample.Rain:-1),RainDetected=rainState==1,
                RoadKnown=sample.RoadKnown&&Finite(sample.RoadCelsius),SurfaceKnown=true,AverageWetness=sample.AverageWetness,
                MaximumWetness=sample.MaximumWetness,RoadCelsius=sample.RoadKnown&&Finite(sample.RoadCelsius)?sample.RoadCelsius:0
            });
            while(profile.PracticeSamples.Count>80)profile.PracticeSamples.RemoveAt(0);
            // Trimming runs before Save, so the file never holds more than MaximumProfiles
            // profiles.
            TrimProfiles();Save();
        }

        /// <summary>
        /// Records one measured pit stop and returns the refreshed summary. The stop must last a
        /// finite 10 to 900 seconds. Any other value returns the current summary without saving.
        /// </summary>
        internal PitStopMemorySnapshot Record(string trackKey,string vehicleKey,double pitSeconds,double fuelAddedLitres,bool fuelKnown,string tyres,bool driverSwapKnown,bool driverSwap,long recordedUtcTicks)
        {
            string canonicalTrack=Key(trackKey), canonicalVehicle=VehicleKey(vehicleKey);
            if(canonicalTrack==null||canonicalVehicle==null||!Finite(pitSeconds)||pitSeconds<10||pitSeconds>900)return Lookup(trackKey,vehicleKey);
            MemoryProfile profile=Find(canonicalTrack,canonicalVehicle);
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.Samples==null)profile.Samples=new List<MemorySample>();
            // Times are rounded to 0.01 s. Fuel counts as known only for a finite 0 to 500 litres,
            // and any amount below zero is stored as 0. Tyres are normalised to all, left, right,
            // none or unknown. DriverSwap is true only when the swap is known. A non-positive
            // timestamp is replaced by the current UTC time.
            profile.Samples.Add(new MemorySample{PitSeconds=Math.Round(pitSeconds,2),FuelKnown=fuelKnown&&Finite(fuelAddedLitres)&&fuelAddedLitres>=0&&fuelAddedLitres<=500,FuelAddedLitres=fuelKnown&&Finite(fuelAddedLitres)?Math.Round(Math.Max(0,fuelAddedLitres),2):0,Tyres=Tyres(tyres),DriverSwapKnown=driverSwapKnown,DriverSwap=driverSwapKnown&&driverSwap,RecordedUtcTicks=recordedUtcTicks>0?recordedUtcTicks:DateTime.UtcNow.Ticks});
            while(profile.Samples.Count>MaximumSamplesPerProfile)profile.Samples.RemoveAt(0);
            // Removes profiles until at most MaximumProfiles remain, dropping the one whose newest
            // sample is oldest by Newest. A profile with no samples scores 0 and goes first, and
            // ties keep the earliest index. This repeats the logic of TrimProfiles.
            while(document.Profiles.Count>MaximumProfiles){int oldest=0;long oldestTicks=Newest(document.Profiles[0]);for(int i=1;i<document.Profiles.Count;i++){long value=Newest(document.Profiles[i]);if(value<oldestTicks){oldestTicks=value;oldest=i;}}document.Profiles.RemoveAt(oldest);}
            Save();
            return Summarize(profile);
        }
        /// <summary>
        /// Records a stop time reported by the game's service data, keyed by a source key so the
        /// same stop reported twice is stored once. Stops must last 5 to 900 seconds with 0 to 4
        /// changed tyres.
        /// </summary>
        internal PitStopMemorySnapshot RecordLmuService(string trackKey,string vehicleKey,string sourceKey,double stopSeconds,int changedTyres,bool driverSwap,long recordedUtcTicks)
        {
            string canonicalTrack=Key(trackKey), canonicalVehicle=VehicleKey(vehicleKey), canonicalSource=Key(sourceKey);
            if(canonicalTrack==null||canonicalVehicle==null||canonicalSource==null||!Finite(stopSeconds)||stopSeconds<5||stopSeconds>900||changedTyres<0||changedTyres>4)return Lookup(trackKey,vehicleKey);
            MemoryProfile profile=Find(canonicalTrack,canonicalVehicle);
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.LmuServiceSamples==null)profile.LmuServiceSamples=new List<LmuServiceSample>();
            // The duplicate check compares source keys exactly. When a match is found, it returns
            // the summary without adding or saving anything.
            foreach(LmuServiceSample existing in profile.LmuServiceSamples)
                if(existing!=null&&String.Equals(existing.SourceKey,canonicalSource,StringComparison.Ordinal))return Summarize(profile);
            // Rounded to milliseconds. Only the newest 40 entries survive the trim that follows.
            profile.LmuServiceSamples.Add(new LmuServiceSample{SourceKey=canonicalSource,StopSeconds=Math.Round(stopSeconds,3),ChangedTyres=changedTyres,DriverSwap=driverSwap,RecordedUtcTicks=recordedUtcTicks>0?recordedUtcTicks:DateTime.UtcNow.Ticks});
            while(profile.LmuServiceSamples.Count>40)profile.LmuServiceSamples.RemoveAt(0);
            TrimProfiles();Save();return Summarize(profile);
        }
        /// <summary>
        /// Repair durations from 1 to 900 seconds are stored, rounded to 0.01 s and capped at
        /// MaximumSamplesPerProfile.
        /// </summary>
        internal PitStopMemorySnapshot RecordDamageRepair(string trackKey,string vehicleKey,double repairSeconds,long recordedUtcTicks)
        {
            string canonicalTrack=Key(trackKey),canonicalVehicle=VehicleKey(vehicleKey);
            if(canonicalTrack==null||canonicalVehicle==null||!Finite(repairSeconds)||repairSeconds<1||repairSeconds>900)return Lookup(trackKey,vehicleKey);
            MemoryProfile profile=Find(canonicalTrack,canonicalVehicle);
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.DamageRepairSamples==null)profile.DamageRepairSamples=new List<DamageRepairSample>();
            profile.DamageRepairSamples.Add(new DamageRepairSample{RepairSeconds=Math.Round(repairSeconds,2),RecordedUtcTicks=recordedUtcTicks>0?recordedUtcTicks:DateTime.UtcNow.Ticks});
            while(profile.DamageRepairSamples.Count>MaximumSamplesPerProfile)profile.DamageRepairSamples.RemoveAt(0);
            TrimProfiles();Save();return Summarize(profile);
        }
        /// <summary>
        /// Evicts profiles one at a time until at most MaximumProfiles remain. Each pass scans
        /// every profile for the smallest newest-sample tick, so removal order follows each
        /// profile's last activity, not its creation time.
        /// </summary>
        private void TrimProfiles(){while(document.Profiles.Count>MaximumProfiles){int oldest=0;long oldestTicks=Newest(document.Profiles[0]);for(int i=1;i<document.Profiles.Count;i++){long value=Newest(document.Profiles[i]);if(value<oldestTicks){oldestTicks=value;oldest=i;}}document.Profiles.RemoveAt(oldest);}}
        /// <summary>
        /// Records one lap for the pace, compound and lift-and-coast models. Lap time must be 30 to
        /// 900 s, fuel on board 0 to 500 L, and tyre remaining above 0 and at most 100%.
        /// </summary>
        internal PitStopMemorySnapshot RecordPace(string trackKey,string vehicleKey,int lapNumber,double lapSeconds,double fuelLitres,double fuelUsedLitres,double tyreRemainingPercent,long recordedUtcTicks,double fuelUsageMultiplier=1.0,double tyreWearMultiplier=1.0,string compound=null)
        {
            string canonicalTrack=Key(trackKey), canonicalVehicle=VehicleKey(vehicleKey);
            if(canonicalTrack==null||canonicalVehicle==null||lapNumber<1||!Finite(lapSeconds)||lapSeconds<30||lapSeconds>900||!Finite(fuelLitres)||fuelLitres<0||fuelLitres>500||!Finite(tyreRemainingPercent)||tyreRemainingPercent<=0||tyreRemainingPercent>100)return Lookup(trackKey,vehicleKey);
            MemoryProfile profile=Find(canonicalTrack,canonicalVehicle);
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.PaceSamples==null)profile.PaceSamples=new List<PaceSample>();
            // Multipliers outside 0 to 10, or not finite, fall back to 1. A multiplier of exactly
            // 0 is kept and makes the fuel-used value below become 0.
            double fuelMultiplier=UsageMultiplier(fuelUsageMultiplier),tyreMultiplier=UsageMultiplier(tyreWearMultiplier);
            // Fuel use is converted to the native rate by dividing by the session multiplier, so
            // 3.0 L at a 1.5x multiplier is stored as 2.0 L. A value outside (0, 100] is stored as
            // 0, which FitLiftCoastModel later skips because it needs at least 0.1 L.
            double nativeFuelUsed=Finite(fuelUsedLitres)&&fuelUsedLitres>0&&fuelUsedLitres<=100&&fuelMultiplier>0?fuelUsedLitres/fuelMultiplier:0;
            // Only fuel use is normalised here. Tyre remaining is stored raw together with its
            // multiplier, and the pace summaries divide by that multiplier when deriving wear per
            // lap. The compound is stored upper-case, or empty when unusable.
            profile.PaceSamples.Add(new PaceSample{LapNumber=lapNumber,LapSeconds=Math.Round(lapSeconds,3),FuelLitres=Math.Round(fuelLitres,3),FuelUsedLitres=Math.Round(nativeFuelUsed,3),TyreRemainingPercent=Math.Round(tyreRemainingPercent,3),TyreWearMultiplier=tyreMultiplier,Compound=SafeCompound(compound),RecordedUtcTicks=recordedUtcTicks>0?recordedUtcTicks:DateTime.UtcNow.Ticks});
            while(profile.PaceSamples.Count>80)profile.PaceSamples.RemoveAt(0);
            while(document.Profiles.Count>MaximumProfiles){int oldest=0;long oldestTicks=Newest(document.Profiles[0]);for(int i=1;i<document.Profiles.Count;i++){long value=Newest(document.Profiles[i]);if(value<oldestTicks){oldestTicks=value;oldest=i;}}document.Profiles.RemoveAt(oldest);}
            Save();
            return Summarize(profile);
        }
        /// <summary>
        /// Learns braking points as positions around the lap. A sample close to an existing zone is
        /// merged into it, otherwise it becomes a new zone. Speeds must be 80 to 500 km/h.
        /// </summary>
        internal PitStopMemorySnapshot RecordBrakeZone(string trackKey,string vehicleKey,double progressPercent,int sector,double speedKmh,long recordedUtcTicks)
        {
            string canonicalTrack=Key(trackKey), canonicalVehicle=VehicleKey(vehicleKey);
            if(canonicalTrack==null||canonicalVehicle==null||!Finite(progressPercent)||!Finite(speedKmh)||speedKmh<80||speedKmh>500)return Lookup(trackKey,vehicleKey);
            // A progress value of 1 or less is read as a fraction and scaled to percent, so 0.42
            // becomes 42. A value of exactly 1 therefore becomes 100.
            if(progressPercent<=1)progressPercent*=100;
            if(progressPercent<0||progressPercent>100)return Lookup(trackKey,vehicleKey);
            // Sector is clamped to 0..3, and 0 means unknown: it matches zones of any sector, and
            // a zone stored with sector 0 matches any incoming sector.
            sector=Math.Max(0,Math.Min(3,sector));
            MemoryProfile profile=Find(canonicalTrack,canonicalVehicle);
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.BrakeZones==null)profile.BrakeZones=new List<BrakeZoneSample>();
            BrakeZoneSample match=null;double bestDistance=Double.MaxValue;
            // Distance wraps around the start/finish line: zones at 99.5 and 0.5 are min(99, 1) =
            // 1 apart. The closest zone within 1.5 percentage points wins.
            foreach(BrakeZoneSample zone in profile.BrakeZones)
                if(zone!=null&&(sector==0||zone.Sector==0||zone.Sector==sector)){double d=Math.Abs(zone.ProgressPercent-progressPercent);d=Math.Min(d,100-d);if(d<=1.5&&d<bestDistance){bestDistance=d;match=zone;}}
            long tick=recordedUtcTicks>0?recordedUtcTicks:DateTime.UtcNow.Ticks;
            // When merging, position becomes a running mean weighted by the old count: 40.0 with
            // count 3 plus 41.0 gives (120 + 41) / 4 = 40.25. The speed keeps its maximum and the
            // count is capped at 1000. A zone with unknown sector adopts the incoming one.
            if(match==null){match=new BrakeZoneSample{ProgressPercent=Math.Round(progressPercent,3),Sector=sector,MaximumSpeedKmh=Math.Round(speedKmh,1),Count=1,RecordedUtcTicks=tick};profile.BrakeZones.Add(match);}
            else{int count=Math.Max(1,match.Count);match.ProgressPercent=Math.Round((match.ProgressPercent*count+progressPercent)/(count+1),3);match.MaximumSpeedKmh=Math.Max(match.MaximumSpeedKmh,Math.Round(speedKmh,1));match.Count=Math.Min(1000,count+1);match.RecordedUtcTicks=tick;if(match.Sector==0)match.Sector=sector;}
            // At most 12 zones are kept. The zone with the lowest count is evicted first, and
            // among equal counts the one updated longest ago.
            while(profile.BrakeZones.Count>12){int lowest=0;for(int i=1;i<profile.BrakeZones.Count;i++)if(profile.BrakeZones[i].Count<profile.BrakeZones[lowest].Count||(profile.BrakeZones[i].Count==profile.BrakeZones[lowest].Count&&profile.BrakeZones[i].RecordedUtcTicks<profile.BrakeZones[lowest].RecordedUtcTicks))lowest=i;profile.BrakeZones.RemoveAt(lowest);}
            Save();return Summarize(profile);
        }
        /// <summary>
        /// Stores the summary of a finished race plan. The report must be ready, with known data
        /// and at least 3 clean laps.
        /// </summary>
        internal PitStopMemorySnapshot RecordStrategy(string trackKey,string vehicleKey,NativePlanRaceReportSnapshot report,long recordedUtcTicks,double fuelUsageMultiplier=1.0,double tyreWearMultiplier=1.0)
        {
            string canonicalTrack=Key(trackKey),canonicalVehicle=VehicleKey(vehicleKey);
            if(canonicalTrack==null||canonicalVehicle==null||report==null||!report.Ready||!report.DataKnown||report.CleanLaps<3)return Lookup(trackKey,vehicleKey);
            MemoryProfile profile=Find(canonicalTrack,canonicalVehicle);
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.StrategySamples==null)profile.StrategySamples=new List<StrategySample>();
            // Fuel and tyre rates are divided by their multipliers so races run at different usage
            // settings are comparable: 4.5 L per lap at 1.5x is stored as 3.0. A multiplier of 0
            // marks the value unknown and stores 0.
            double fuelMultiplier=UsageMultiplier(fuelUsageMultiplier),tyreMultiplier=UsageMultiplier(tyreWearMultiplier);
            profile.StrategySamples.Add(new StrategySample{CleanLaps=report.CleanLaps,Stops=Math.Max(0,report.PitStops),PaceKnown=report.PaceKnown&&Finite(report.AverageLapSeconds),AverageLapSeconds=report.PaceKnown&&Finite(report.AverageLapSeconds)?Math.Round(report.AverageLapSeconds,3):0,ConsistencySeconds=report.PaceKnown&&Finite(report.ConsistencySeconds)?Math.Round(Math.Max(0,report.ConsistencySeconds),3):0,FuelKnown=fuelMultiplier>0&&report.FuelKnown&&Finite(report.AverageFuelPerLap)&&report.AverageFuelPerLap>0,FuelPerLap=fuelMultiplier>0&&report.FuelKnown&&Finite(report.AverageFuelPerLap)?Math.Round(report.AverageFuelPerLap/fuelMultiplier,3):0,TyreKnown=tyreMultiplier>0&&report.TyreKnown&&Finite(report.AverageTyreWearPerLap)&&report.AverageTyreWearPerLap>=0,TyreWearPerLap=tyreMultiplier>0&&report.TyreKnown&&Finite(report.AverageTyreWearPerLap)?Math.Round(Math.Max(0,report.AverageTyreWearPerLap)/tyreMultiplier,3):0,PitDeltaKnown=report.PitDeltaKnown&&Finite(report.TotalPitDeltaSeconds),PitDeltaSeconds=report.PitDeltaKnown&&Finite(report.TotalPitDeltaSeconds)?Math.Round(report.TotalPitDeltaSeconds,2):0,TrafficKnown=report.TrafficKnown&&Finite(report.EstimatedTrafficLossSeconds),TrafficLossSeconds=report.TrafficKnown&&Finite(report.EstimatedTrafficLossSeconds)?Math.Round(Math.Max(0,report.EstimatedTrafficLossSeconds),2):0,RecordedUtcTicks=recordedUtcTicks>0?recordedUtcTicks:DateTime.UtcNow.Ticks});
            while(profile.StrategySamples.Count>MaximumSamplesPerProfile)profile.StrategySamples.RemoveAt(0);
            // Same oldest-profile eviction as TrimProfiles.
            while(document.Profiles.Count>MaximumProfiles){int oldest=0;long ticks=Newest(document.Profiles[0]);for(int i=1;i<document.Profiles.Count;i++){long value=Newest(document.Profiles[i]);if(value<ticks){ticks=value;oldest=i;}}document.Profiles.RemoveAt(oldest);}
            Save();return Summarize(profile);
        }
        /// <summary>
        /// Records how many advice items were accepted or rejected in a session. It is skipped when
        /// the two add up to zero or less.
        /// </summary>
        internal PitStopMemorySnapshot RecordAdviceOutcome(string trackKey,string vehicleKey,int accepted,int rejected,int startClassPosition,int finishClassPosition,long recordedUtcTicks)
        {
            string canonicalTrack=Key(trackKey),canonicalVehicle=VehicleKey(vehicleKey);
            if(canonicalTrack==null||canonicalVehicle==null||accepted+rejected<=0)return Lookup(trackKey,vehicleKey);
            MemoryProfile profile=Find(canonicalTrack,canonicalVehicle);
            if(profile==null){profile=NewProfile(canonicalTrack,canonicalVehicle);document.Profiles.Add(profile);}
            if(profile.AdviceSamples==null)profile.AdviceSamples=new List<AdviceSample>();
            // Both class positions must be positive for a gain to be known. Gain is start minus
            // finish, so going from 5th to 3rd stores +2.
            bool positionKnown=startClassPosition>0&&finishClassPosition>0;
            profile.AdviceSamples.Add(new AdviceSample{Accepted=Math.Max(0,accepted),Rejected=Math.Max(0,rejected),PositionKnown=positionKnown,ClassPositionGain=positionKnown?startClassPosition-finishClassPosition:0,RecordedUtcTicks=recordedUtcTicks>0?recordedUtcTicks:DateTime.UtcNow.Ticks});
            while(profile.AdviceSamples.Count>MaximumSamplesPerProfile)profile.AdviceSamples.RemoveAt(0);
            TrimProfiles();Save();return Summarize(profile);
        }

        /// <summary>
        /// Matches revision and track exactly. For the vehicle it re-normalises each stored key
        /// through VehicleKey, so older entries stored under a different form still match. A
        /// profile whose stored key already equals the canonical form wins. Otherwise the first
        /// normalised match is returned.
        /// </summary>
        private MemoryProfile Find(string trackKey,string vehicleKey)
        {
            string track=Key(trackKey), vehicle=VehicleKey(vehicleKey);
            if(track==null||vehicle==null||document==null||document.Profiles==null)return null;
            MemoryProfile fallback=null;
            foreach(MemoryProfile profile in document.Profiles)
                if(profile!=null&&String.Equals(profile.ModelRevision,CurrentModelRevision,StringComparison.Ordinal)&&String.Equals(profile.TrackKey,track,StringComparison.OrdinalIgnoreCase)&&String.Equals(VehicleKey(profile.VehicleKey),vehicle,StringComparison.OrdinalIgnoreCase))
                {if(String.Equals(profile.VehicleKey,vehicle,StringComparison.OrdinalIgnoreCase))return profile;if(fallback==null)fallback=profile;}
            return fallback;
        }
        /// <summary>
        /// Only the pit-stop list is created here. The other lists stay null until their first
        /// Record call creates them.
        /// </summary>
        private static MemoryProfile NewProfile(string track,string vehicle){return new MemoryProfile{ModelRevision=CurrentModelRevision,TrackKey=track,VehicleKey=vehicle,Samples=new List<MemorySample>()};}
        /// <summary>
        /// Builds a complete snapshot from one profile. A null profile gives a default snapshot.
        /// Each section below fills only its own fields and leaves the rest at their defaults when
        /// its data is missing.
        /// </summary>
        internal static PitStopMemorySnapshot Summarize(MemoryProfile profile)
        {
            PitStopMemorySnapshot result=new PitStopMemorySnapshot();
            if(profile==null)return result;
            IList<MemorySample> source=profile.Samples;
            List<double> times=new List<double>(),fuels=new List<double>();
            // Samples are filtered again on the way out, so a hand-edited or older file with
            // out-of-range values cannot skew the medians.
            if(source!=null)foreach(MemorySample sample in source)
            {
                if(sample==null||!Finite(sample.PitSeconds)||sample.PitSeconds<10||sample.PitSeconds>900)continue;
                times.Add(sample.PitSeconds);
                if(sample.FuelKnown&&Finite(sample.FuelAddedLitres)&&sample.FuelAddedLitres>=0&&sample.FuelAddedLitres<=500)fuels.Add(sample.FuelAddedLitres);
            }
            if(times.Count>0)
            {
                // Both lists are sorted first because Median reads the middle of a sorted list.
                // The fastest time is the first sorted value.
                times.Sort(); fuels.Sort(); result.SampleCount=times.Count; result.MedianSeconds=Median(times); result.FastestSeconds=times[0];
                if(fuels.Count>0)result.MedianFuelAddedLitres=Median(fuels);
                double spread=times[times.Count-1]-times[0];
                // HOOG needs at least 6 stops whose full range fits within max(20 s, 35% of the
                // median). A 70 s median allows 24.5 s. Three to five stops give MIDDEL, fewer
                // give LAAG.
                result.Confidence=times.Count>=6&&spread<=Math.Max(20,result.MedianSeconds*0.35)?"HOOG":times.Count>=3?"MIDDEL":"LAAG";
                // Receives the unfiltered list. FitDynamicModel applies its own stricter filter.
                FitDynamicModel(source,result);
            }
            SummarizeLmuService(profile.LmuServiceSamples,result);
            SummarizeDamageRepair(profile.DamageRepairSamples,result);
            FitPaceModel(profile.PaceSamples,result);
            SummarizeCompoundPace(profile.PaceSamples,result);
            FitLiftCoastModel(profile.PaceSamples,result);
            SummarizeBrakeZones(profile.BrakeZones,result);
            SummarizeStrategy(profile.StrategySamples,result);
            SummarizeAdvice(profile.AdviceSamples,result);
            return result;
        }
        /// <summary>
        /// Sums accepted and rejected counts over all samples and reports the acceptance
        /// percentage: 3 accepted and 1 rejected give 75. The average class-position gain uses only
        /// known gains within ±100 places.
        /// </summary>
        private static void SummarizeAdvice(IList<AdviceSample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;int accepted=0,rejected=0,positionValues=0;double positionSum=0;
            foreach(AdviceSample sample in samples)
            {
                if(sample==null)continue;
                accepted+=Math.Max(0,sample.Accepted);rejected+=Math.Max(0,sample.Rejected);
                if(sample.PositionKnown&&Math.Abs(sample.ClassPositionGain)<=100){positionSum+=sample.ClassPositionGain;positionValues++;}
            }
            int attempts=accepted+rejected;
            if(attempts<=0)return;
            result.AdviceLearningKnown=true;result.AdviceLearningSamples=samples.Count;result.AdviceAccepted=accepted;result.AdviceRejected=rejected;
            result.AdviceAcceptancePercent=100.0*accepted/attempts;
            if(positionValues>0)result.AdviceAverageClassPositionGain=positionSum/positionValues;
        }
        /// <summary>
        /// Reports the median service time after removing slow outliers, plus the most recent stop
        /// time.
        /// </summary>
        private static void SummarizeLmuService(IList<LmuServiceSample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;List<double> stops=new List<double>();long newest=0;double newestValue=Double.NaN;
            // Uses >= on the timestamp, so among equal timestamps the later entry in the list
            // counts as latest. The latest value is taken before outliers are removed and may
            // itself be an outlier.
            foreach(LmuServiceSample sample in samples)
                if(sample!=null&&Finite(sample.StopSeconds)&&sample.StopSeconds>=5&&sample.StopSeconds<=900)
                {stops.Add(sample.StopSeconds);if(sample.RecordedUtcTicks>=newest){newest=sample.RecordedUtcTicks;newestValue=sample.StopSeconds;}}
            // Anything slower than the median plus max(15 s, half the median) is treated as an
            // outlier: a 30 s median cuts at 45 s, a 60 s median at 90 s. Faster values are never
            // removed.
            if(stops.Count==0)return;stops.Sort();double median=Median(stops),limit=median+Math.Max(15,median*0.5);
            List<double> usable=new List<double>();
            foreach(double value in stops)if(value<=limit)usable.Add(value);
            if(usable.Count==0)return;
            result.LmuServiceSamples=usable.Count;result.LmuServiceMedianSeconds=Median(usable);result.LmuServiceLatestSeconds=newestValue;
            double spread=usable[usable.Count-1]-usable[0];
            // HOOG needs at least 4 stops within max(8 s, 20% of the median), at least 2 give
            // MIDDEL, and one gives LAAG.
            result.LmuServiceConfidence=usable.Count>=4&&spread<=Math.Max(8,result.LmuServiceMedianSeconds*0.20)?"HOOG":usable.Count>=2?"MIDDEL":"LAAG";
        }
        /// <summary>
        /// Confidence here depends only on count: 5 or more repairs give HOOG, 2 to 4 MIDDEL, and 1
        /// LAAG.
        /// </summary>
        private static void SummarizeDamageRepair(IList<DamageRepairSample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;List<double> repairs=new List<double>();
            foreach(DamageRepairSample sample in samples)if(sample!=null&&Finite(sample.RepairSeconds)&&sample.RepairSeconds>=1&&sample.RepairSeconds<=900)repairs.Add(sample.RepairSeconds);
            if(repairs.Count==0)return;
            repairs.Sort();result.DamageRepairSamples=repairs.Count;result.DamageRepairMedianSeconds=Median(repairs);
            result.DamageRepairConfidence=repairs.Count>=5?"HOOG":repairs.Count>=2?"MIDDEL":"LAAG";
        }
        /// <summary>
        /// Each metric is the median over the races that reported it. A race with too few clean
        /// laps or an implausible stop count contributes nothing at all.
        /// </summary>
        private static void SummarizeStrategy(IList<StrategySample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;
            List<double> stops=new List<double>(),pace=new List<double>(),consistency=new List<double>(),fuel=new List<double>(),tyres=new List<double>(),delta=new List<double>(),traffic=new List<double>();
            long newest=0;
            foreach(StrategySample sample in samples)
            {
                if(sample==null||sample.CleanLaps<3||sample.Stops<0||sample.Stops>100)continue;
                stops.Add(sample.Stops);newest=Math.Max(newest,sample.RecordedUtcTicks);
                if(sample.PaceKnown&&Finite(sample.AverageLapSeconds)&&sample.AverageLapSeconds>=30&&sample.AverageLapSeconds<=900)
                {pace.Add(sample.AverageLapSeconds);if(Finite(sample.ConsistencySeconds)&&sample.ConsistencySeconds>=0&&sample.ConsistencySeconds<=120)consistency.Add(sample.ConsistencySeconds);}
                if(sample.FuelKnown&&Finite(sample.FuelPerLap)&&sample.FuelPerLap>0&&sample.FuelPerLap<=100)fuel.Add(sample.FuelPerLap);
                if(sample.TyreKnown&&Finite(sample.TyreWearPerLap)&&sample.TyreWearPerLap>=0&&sample.TyreWearPerLap<=25)tyres.Add(sample.TyreWearPerLap);
                if(sample.PitDeltaKnown&&Finite(sample.PitDeltaSeconds)&&Math.Abs(sample.PitDeltaSeconds)<=900)delta.Add(sample.PitDeltaSeconds);
                if(sample.TrafficKnown&&Finite(sample.TrafficLossSeconds)&&sample.TrafficLossSeconds>=0&&sample.TrafficLossSeconds<=3600)traffic.Add(sample.TrafficLossSeconds);
            }
            if(stops.Count==0)return;
            stops.Sort();pace.Sort();consistency.Sort();fuel.Sort();tyres.Sort();delta.Sort();traffic.Sort();
            // Typical stops is the rounded median, with halves rounded away from zero: 1 and 2
            // stops give 1.5, which becomes 2.
            result.StrategyHistoryKnown=true;result.StrategyHistorySamples=stops.Count;result.StrategyHistoryTypicalStops=(int)Math.Round(Median(stops),MidpointRounding.AwayFromZero);
            if(pace.Count>0){result.StrategyHistoryPaceKnown=true;result.StrategyHistoryAverageLapSeconds=Median(pace);if(consistency.Count>0)result.StrategyHistoryConsistencySeconds=Median(consistency);}
            if(fuel.Count>0){result.StrategyHistoryFuelKnown=true;result.StrategyHistoryFuelPerLap=Median(fuel);}
            if(tyres.Count>0){result.StrategyHistoryTyreKnown=true;result.StrategyHistoryTyreWearPerLap=Median(tyres);}
            if(delta.Count>0){result.StrategyHistoryPitDeltaKnown=true;result.StrategyHistoryPitDeltaSeconds=Median(delta);}
            if(traffic.Count>0){result.StrategyHistoryTrafficKnown=true;result.StrategyHistoryTrafficLossSeconds=Median(traffic);}
            // Age is measured from the newest race in days. If no race has a positive timestamp,
            // the field keeps the snapshot's default.
            if(newest>0){result.StrategyHistoryAgeDays=Math.Max(0,(DateTime.UtcNow.Ticks-newest)/(double)TimeSpan.TicksPerDay);}
            // A non-finite age counts as recent, and races older than 90 days cap confidence at
            // LAAG whatever the count.
            bool recent=!Finite(result.StrategyHistoryAgeDays)||result.StrategyHistoryAgeDays<=90;
            result.StrategyHistoryConfidence=stops.Count>=5&&recent?"HOOG":stops.Count>=2&&recent?"MIDDEL":"LAAG";
        }
        /// <summary>
        /// Fits pit time = base + max(fuel litres × seconds per litre, driver swap seconds) + tyre
        /// time. Refuelling and driver swap are modelled as overlapping, so only the longer one
        /// counts. The two nonlinear parameters come from a grid search, and for each grid point
        /// the base and tyre terms are solved by least squares.
        /// </summary>
        private static void FitDynamicModel(IList<MemorySample> samples,PitStopMemorySnapshot result)
        {
            List<MemorySample> usable=new List<MemorySample>();
            bool hasStandard=false,hasDriverSwap=false;
            foreach(MemorySample sample in samples)
            {
                if(sample==null||!Finite(sample.PitSeconds)||sample.PitSeconds<10||sample.PitSeconds>900||!sample.FuelKnown||!sample.DriverSwapKnown||!Finite(sample.FuelAddedLitres)||sample.FuelAddedLitres<0||sample.FuelAddedLitres>500)continue;
                string tyres=Tyres(sample.Tyres);if(tyres=="unknown")continue;
                usable.Add(sample);
                if(sample.DriverSwap)hasDriverSwap=true;else hasStandard=true;
            }
            result.ModelSamples=usable.Count;
            // The model needs at least 8 fully known stops, including stops both with and without
            // a driver swap, or the swap term cannot be separated.
            if(usable.Count<8||!hasStandard||!hasDriverSwap)return;
            double bestFuel=Double.NaN,bestSwap=Double.NaN,bestBase=Double.NaN,bestTwo=Double.NaN,bestFour=Double.NaN;
            double bestRmse=Double.MaxValue;
            // Coarse search over 0.03 to 1.5 s/L in steps of 0.05, then 1.75 to 10 s/L in steps of
            // 0.25, each against swap times of 0 to 300 s in 5 s steps. The small epsilon in the
            // bounds keeps the last grid value despite floating-point drift.
            for(double fuel=0.03;fuel<=1.5000001;fuel+=0.05)
                for(double swap=0;swap<=300;swap+=5)
                    EvaluatePitModelCandidate(usable,fuel,swap,ref bestFuel,ref bestSwap,ref bestBase,ref bestTwo,ref bestFour,ref bestRmse);
            for(double fuel=1.75;fuel<=10.0000001;fuel+=0.25)
                for(double swap=0;swap<=300;swap+=5)
                    EvaluatePitModelCandidate(usable,fuel,swap,ref bestFuel,ref bestSwap,ref bestBase,ref bestTwo,ref bestFour,ref bestRmse);
            if(!Finite(bestFuel)||!Finite(bestSwap))return;
            // Fine pass of ±0.10 s/L in 0.01 steps and ±10 s in 1 s steps around the coarse best,
            // clamped to the coarse ranges. Because bestFuel and bestSwap are passed by ref, they
            // can change while the loops run, but the loop bounds were fixed beforehand.
            double fuelFrom=Math.Max(0.03,bestFuel-0.10),fuelTo=Math.Min(10.0,bestFuel+0.10),swapFrom=Math.Max(0,bestSwap-10),swapTo=Math.Min(300,bestSwap+10);
            for(double fuel=fuelFrom;fuel<=fuelTo+0.0001;fuel+=0.01)
                for(double swap=swapFrom;swap<=swapTo+0.0001;swap+=1)
                    EvaluatePitModelCandidate(usable,fuel,swap,ref bestFuel,ref bestSwap,ref bestBase,ref bestTwo,ref bestFour,ref bestRmse);
            // The fit is discarded when its RMSE exceeds max(45 s, half the median stop), so a
            // poor model never reaches the snapshot.
            if(!Finite(bestRmse)||bestRmse>Math.Max(45,result.MedianSeconds*0.5))return;
            // The snapshot stores a rate rather than seconds per litre: 0.5 s/L becomes 2 L/s.
            result.ModelKnown=true;result.ModelBaseSeconds=bestBase;result.ModelRefuelLitresPerSecond=1/bestFuel;
            result.ModelTwoTyreSeconds=bestTwo;result.ModelFourTyreSeconds=bestFour;result.ModelDriverSwapSeconds=bestSwap;result.ModelRmseSeconds=bestRmse;
            result.ModelConfidence=usable.Count>=14&&bestRmse<=5?"HOOG":usable.Count>=10&&bestRmse<=12?"MIDDEL":"LAAG";
        }
        /// <summary>
        /// Evaluates one fixed refuel rate and swap time. It subtracts their overlapping cost from
        /// each stop and fits base, two-tyre and four-tyre seconds to the remainder by linear least
        /// squares. The candidate is kept only if its RMSE beats the best so far.
        /// </summary>
        private static void EvaluatePitModelCandidate(IList<MemorySample> samples,double fuelSecondsPerLitre,double driverSwapSeconds,ref double bestFuel,ref double bestSwap,ref double bestBase,ref double bestTwo,ref double bestFour,ref double bestRmse)
        {
            double[,] equations=new double[3,4];
            foreach(MemorySample sample in samples)
            {
                string tyres=Tyres(sample.Tyres);
                double[] feature={1,tyres=="left"||tyres=="right"?1:0,tyres=="all"?1:0};
                // Features are an intercept, a left-or-right flag and an all-tyres flag. The row
                // and column loops build the normal equations XᵀX | Xᵀy in the 3×4 augmented
                // matrix.
                double residual=sample.PitSeconds-Math.Max(sample.FuelAddedLitres*fuelSecondsPerLitre,sample.DriverSwap?driverSwapSeconds:0);
                for(int row=0;row<3;row++){equations[row,3]+=feature[row]*residual;for(int column=0;column<3;column++)equations[row,column]+=feature[row]*feature[column];}
            }
            // If no usable stop changed all tyres, or none changed a left or right pair, that row
            // and column stay zero and Solve returns false, so this candidate is skipped.
            double[] coefficient=new double[3];if(!Solve(equations,coefficient))return;
            double baseTime=coefficient[0],two=coefficient[1],four=coefficient[2];
            // Physically implausible coefficients are rejected: base 5 to 600 s, tyre terms 0 to
            // 300 s.
            if(!Finite(baseTime)||baseTime<5||baseTime>600||!Finite(two)||two<0||two>300||!Finite(four)||four<0||four>300)return;
            double squared=0;
            foreach(MemorySample sample in samples)
            {
                string tyres=Tyres(sample.Tyres);
                double tyreTime=tyres=="all"?four:tyres=="left"||tyres=="right"?two:0;
                double predicted=baseTime+Math.Max(sample.FuelAddedLitres*fuelSecondsPerLitre,sample.DriverSwap?driverSwapSeconds:0)+tyreTime;
                double error=sample.PitSeconds-predicted;squared+=error*error;
            }
            // RMSE is recomputed from the full prediction, and ties with the current best are not
            // taken, so the first-found grid point wins.
            double rmse=Math.Sqrt(squared/samples.Count);
            if(!Finite(rmse)||rmse>=bestRmse)return;
            bestFuel=fuelSecondsPerLitre;bestSwap=driverSwapSeconds;bestBase=baseTime;bestTwo=two;bestFour=four;bestRmse=rmse;
        }
        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting on an n×(n+1) augmented matrix, where n
        /// is result.Length. The matrix is overwritten, so callers build a fresh one each time.
        /// </summary>
        private static bool Solve(double[,] matrix,double[] result)
        {
            int size=result.Length;
            for(int column=0;column<size;column++)
            {
                int pivot=column;
                for(int row=column+1;row<size;row++)if(Math.Abs(matrix[row,column])>Math.Abs(matrix[pivot,column]))pivot=row;
                // A pivot below 1e-7 means the system is singular or nearly so. It returns false
                // and leaves result unfinished.
                if(Math.Abs(matrix[pivot,column])<0.0000001)return false;
                if(pivot!=column)
                {
                    for(int index=column;index<=size;index++)
                    {
                        double value=matrix[column,index];matrix[column,index]=matrix[pivot,index];matrix[pivot,index]=value;
                    }
                }
                double divisor=matrix[column,column];
                // Normalises the pivot row so the diagonal becomes 1, then clears this column from
                // every other row. After the last column the right-hand side holds the solution.
                for(int index=column;index<=size;index++)matrix[column,index]=matrix[column,index]/divisor;
                for(int row=0;row<size;row++)
                {
                    if(row==column)continue;
                    double factor=matrix[row,column];
                    for(int index=column;index<=size;index++)matrix[row,index]=matrix[row,index]-factor*matrix[column,index];
                }
            }
            for(int row=0;row<size;row++)result[row]=matrix[row,size];
            return true;
        }

        /// <summary>
        /// Fits lap time = base + fuel rate × litres on board + tyre rate × percent of tyre used,
        /// by least squares. It also measures native tyre wear per lap from consecutive laps.
        /// </summary>
        private static void FitPaceModel(IList<PaceSample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;
            List<double[]> features=new List<double[]>();List<double> times=new List<double>();List<double> wearRates=new List<double>();PaceSample previous=null;
            foreach(PaceSample sample in samples)
            {
                if(sample==null||!Finite(sample.LapSeconds)||sample.LapSeconds<30||sample.LapSeconds>900||!Finite(sample.FuelLitres)||sample.FuelLitres<0||sample.FuelLitres>500||!Finite(sample.TyreRemainingPercent)||sample.TyreRemainingPercent<0||sample.TyreRemainingPercent>100)continue;
                features.Add(new double[]{1,sample.FuelLitres,100-sample.TyreRemainingPercent});times.Add(sample.LapSeconds);
                // A wear rate is taken only from directly consecutive lap numbers recorded less
                // than 30 minutes apart, in time order. Gaps, pit stops or stale data therefore
                // produce no rate.
                if(previous!=null&&sample.LapNumber==previous.LapNumber+1&&sample.RecordedUtcTicks>previous.RecordedUtcTicks&&sample.RecordedUtcTicks-previous.RecordedUtcTicks<TimeSpan.FromMinutes(30).Ticks)
                {
                    double previousMultiplier=UsageMultiplier(previous.TyreWearMultiplier),currentMultiplier=UsageMultiplier(sample.TyreWearMultiplier);
                    double remainingDelta=previous.TyreRemainingPercent-sample.TyreRemainingPercent;
                    // Both laps must share a multiplier and wear between 0.001 and 10 percentage
                    // points. The drop is divided by the multiplier: 80% to 78% at 2x gives 1.0%
                    // per lap.
                    if(Math.Abs(previousMultiplier-currentMultiplier)<=0.001&&currentMultiplier>0&&Finite(remainingDelta)&&remainingDelta>0.001&&remainingDelta<=10)
                        wearRates.Add(remainingDelta/currentMultiplier);
                }
                previous=sample;
            }
            // The sample count is reported even when the model fails. Fewer than 12 usable laps
            // skip the fit.
            result.PaceModelSamples=features.Count;if(features.Count<12)return;
            double[,] equations=new double[3,4];
            for(int item=0;item<features.Count;item++)for(int row=0;row<3;row++){equations[row,3]+=features[item][row]*times[item];for(int column=0;column<3;column++)equations[row,column]+=features[item][row]*features[item][column];}
            double[] coefficient=new double[3];if(!Solve(equations,coefficient))return;
            double baseTime=coefficient[0],fuelRate=coefficient[1],tyreRate=coefficient[2];
            // Accepted only with base 30 to 900 s, fuel cost 0 to 0.25 s per litre and tyre cost 0
            // to 1 s per percent. Negative slopes are rejected.
            if(!Finite(baseTime)||baseTime<30||baseTime>900||!Finite(fuelRate)||fuelRate<0||fuelRate>0.25||!Finite(tyreRate)||tyreRate<0||tyreRate>1)return;
            double squared=0;
            for(int item=0;item<features.Count;item++){double predicted=0;for(int index=0;index<3;index++)predicted+=coefficient[index]*features[item][index];double error=times[item]-predicted;squared+=error*error;}
            double rmse=Math.Sqrt(squared/features.Count);if(!Finite(rmse)||rmse>6)return;
            result.PaceModelKnown=true;result.PaceModelBaseLapSeconds=baseTime;result.PaceModelFuelSecondsPerLitre=fuelRate;result.PaceModelTyreSecondsPerPercentUsed=tyreRate;result.PaceModelRmseSeconds=rmse;
            // Wear per lap is only the median of valid consecutive drops. With none, the field
            // keeps its default even though the model itself is known.
            if(wearRates.Count>0){wearRates.Sort();result.PaceModelTyreWearPerLap=Median(wearRates);}
            result.PaceModelConfidence=features.Count>=40&&rmse<=1.5?"HOOG":features.Count>=20&&rmse<=3?"MIDDEL":"LAAG";
        }
        /// <summary>
        /// Per tyre compound, averages lap time, tyre wear per lap and extra time on the first lap
        /// of a stint. Compounds are then ranked by how far their average is from the fastest
        /// compound.
        /// </summary>
        private static void SummarizeCompoundPace(IList<PaceSample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;
            Dictionary<string,List<double>> pace=new Dictionary<string,List<double>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string,List<double>> wear=new Dictionary<string,List<double>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string,List<double>> warmup=new Dictionary<string,List<double>>(StringComparer.OrdinalIgnoreCase);
            PaceSample previous=null;
            foreach(PaceSample sample in samples)
            {
                string compound=sample==null?String.Empty:SafeCompound(sample.Compound);
                // Laps without a usable compound or time are skipped but still become the previous
                // lap. A following lap is then compared with the skipped one when checking for a
                // stint continuation.
                if(compound.Length==0||!Finite(sample.LapSeconds)||sample.LapSeconds<30||sample.LapSeconds>900)
                {
                    previous=sample;continue;
                }
                // When the pace model is known, the fuel-weight and tyre-age effects are
                // subtracted, so compounds run at different fuel loads and tyre ages are compared
                // on equal terms.
                double adjusted=sample.LapSeconds;
                if(result.PaceModelKnown)
                {
                    adjusted-=result.PaceModelFuelSecondsPerLitre*sample.FuelLitres;
                    adjusted-=result.PaceModelTyreSecondsPerPercentUsed*(100-sample.TyreRemainingPercent);
                }
                if(!pace.TryGetValue(compound,out List<double> paceSamples))
                {paceSamples=new List<double>();pace[compound]=paceSamples;wear[compound]=new List<double>();warmup[compound]=new List<double>();}
                paceSamples.Add(adjusted);
                // A lap counts as the start of a stint unless the previous lap had the same
                // compound and the lap number before it. Every stint start, including one
                // following a skipped lap, goes into the warm-up list. Later laps give wear
                // samples.
                bool adjacent=previous!=null&&String.Equals(SafeCompound(previous.Compound),compound,StringComparison.OrdinalIgnoreCase)&&sample.LapNumber==previous.LapNumber+1;
                if(!adjacent)warmup[compound].Add(adjusted);
                else if(Finite(previous.TyreRemainingPercent)&&Finite(sample.TyreRemainingPercent))
                {
                    double multiplier=UsageMultiplier(sample.TyreWearMultiplier);
                    double consumed=previous.TyreRemainingPercent-sample.TyreRemainingPercent;
                    if(multiplier>0&&consumed>0&&consumed<=10)wear[compound].Add(consumed/multiplier);
                }
                previous=sample;
            }
            List<NativePlanTyreCompoundWear> models=new List<NativePlanTyreCompoundWear>();
            double fastest=Double.PositiveInfinity;
            foreach(KeyValuePair<string,List<double>> pair in pace)
            {
                // A compound needs at least 3 laps to get a model. Only those compounds take part
                // in finding the fastest average.
                if(pair.Value.Count<3)continue;
                double average=0;foreach(double value in pair.Value)average+=value;average/=pair.Value.Count;
                fastest=Math.Min(fastest,average);
                List<double> values=wear[pair.Key];values.Sort();
                List<double> warmupValues=warmup[pair.Key];
                double averageWarmup=Double.NaN;
                if(warmupValues.Count>0){double value=0;foreach(double sample in warmupValues)value+=sample;averageWarmup=value/warmupValues.Count;}
                // Warm-up loss is the stint-start average minus the overall average, floored at 0.
                // Stint-start laps are also part of the overall average. Wear is the median of
                // native per-lap drops, or NaN when none were measured.
                models.Add(new NativePlanTyreCompoundWear{Compound=pair.Key,Samples=pair.Value.Count,AverageLapSeconds=average,WearPerLapPercent=values.Count>0?Median(values):Double.NaN,WarmupLossSeconds=Finite(averageWarmup)?Math.Max(0,averageWarmup-average):Double.NaN});
            }
            // The fastest compound gets a delta of 0, and sorting puts it first.
            foreach(NativePlanTyreCompoundWear model in models)model.PaceDeltaSeconds=model.AverageLapSeconds-fastest;
            models.Sort(delegate(NativePlanTyreCompoundWear a,NativePlanTyreCompoundWear b){return a.PaceDeltaSeconds.CompareTo(b.PaceDeltaSeconds);});
            result.CompoundModels=models.ToArray();
        }
        /// <summary>
        /// Estimates how many lap seconds are lost per litre of fuel saved. Lap time is regressed
        /// on average fuel on board, tyre used and fuel burned that lap, so the burn coefficient is
        /// separated from fuel-weight and tyre effects.
        /// </summary>
        private static void FitLiftCoastModel(IList<PaceSample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;
            List<double[]> features=new List<double[]>();List<double> times=new List<double>(),consumption=new List<double>();
            double minimum=Double.MaxValue,maximum=Double.MinValue;
            foreach(PaceSample sample in samples)
            {
                if(sample==null||!Finite(sample.LapSeconds)||sample.LapSeconds<30||sample.LapSeconds>900||!Finite(sample.FuelLitres)||sample.FuelLitres<0||sample.FuelLitres>500||!Finite(sample.FuelUsedLitres)||sample.FuelUsedLitres<0.1||sample.FuelUsedLitres>100||!Finite(sample.TyreRemainingPercent)||sample.TyreRemainingPercent<0||sample.TyreRemainingPercent>100)continue;
                // Average fuel for the lap is the stored level plus half of the lap's usage: 50 L
                // with 3 L used gives 51.5 L.
                double averageFuel=sample.FuelLitres+sample.FuelUsedLitres/2.0;
                features.Add(new double[]{1,averageFuel,100-sample.TyreRemainingPercent,sample.FuelUsedLitres});
                times.Add(sample.LapSeconds);consumption.Add(sample.FuelUsedLitres);
                minimum=Math.Min(minimum,sample.FuelUsedLitres);maximum=Math.Max(maximum,sample.FuelUsedLitres);
            }
            // At least MaximumSamplesPerProfile (20) laps are needed, and per-lap usage must vary
            // by at least 0.12 L. Otherwise the usage column is nearly constant and its
            // coefficient cannot be told apart from the intercept.
            result.LiftCoastModelSamples=features.Count;if(features.Count<MaximumSamplesPerProfile||maximum-minimum<0.12)return;
            double[,] equations=new double[4,5];
            for(int item=0;item<features.Count;item++)for(int row=0;row<4;row++)
            {equations[row,4]+=features[item][row]*times[item];for(int column=0;column<4;column++)equations[row,column]+=features[item][row]*features[item][column];}
            double[] coefficient=new double[4];if(!Solve(equations,coefficient))return;
            // Burning more fuel should make the lap faster, giving a negative coefficient.
            // Negating it gives seconds lost per litre saved, which must lie between 0 and 30.
            double burnCoefficient=-coefficient[3];
            if(!Finite(burnCoefficient)||burnCoefficient<0||burnCoefficient>30)return;
            double squared=0;
            for(int item=0;item<features.Count;item++){double predicted=0;for(int index=0;index<4;index++)predicted+=coefficient[index]*features[item][index];double error=times[item]-predicted;squared+=error*error;}
            double rmse=Math.Sqrt(squared/features.Count);
            if(!Finite(rmse)||rmse>6)return;
            // The baseline is the median usage per lap. The largest saving seen is the baseline
            // minus the lowest usage: 3.2 L and 2.9 L give 0.3 L.
            consumption.Sort();double baseline=Median(consumption);
            result.LiftCoastModelKnown=true;result.LiftCoastBaselineFuelPerLap=baseline;result.LiftCoastSecondsPerLitreSaved=burnCoefficient;
            result.LiftCoastMaximumObservedSavingLitres=Math.Max(0,baseline-minimum);result.LiftCoastModelRmseSeconds=rmse;
            result.LiftCoastModelConfidence=features.Count>=40&&rmse<=1.5?"HOOG":features.Count>=28&&rmse<=3?"MIDDEL":"LAAG";
        }
        /// <summary>
        /// Reports up to three braking zones, chosen by strength and then listed in track order.
        /// </summary>
        private static void SummarizeBrakeZones(IList<BrakeZoneSample> samples,PitStopMemorySnapshot result)
        {
            if(samples==null)return;
            List<BrakeZoneSample> usable=new List<BrakeZoneSample>();
            foreach(BrakeZoneSample sample in samples)
                if(sample!=null&&sample.Count>=2&&Finite(sample.ProgressPercent)&&sample.ProgressPercent>=0&&sample.ProgressPercent<=100&&Finite(sample.MaximumSpeedKmh)&&sample.MaximumSpeedKmh>=80)usable.Add(sample);
            // Only zones seen at least twice are ranked. Each is scored by top speed plus 4 per
            // sighting, so a 250 km/h zone seen 5 times (270) beats a 260 km/h zone seen twice
            // (268).
            usable.Sort(delegate(BrakeZoneSample a,BrakeZoneSample b){double aScore=a.MaximumSpeedKmh+a.Count*4;double bScore=b.MaximumSpeedKmh+b.Count*4;return bScore.CompareTo(aScore);});
            if(usable.Count>3)usable.RemoveRange(3,usable.Count-3);
            // Re-sorting by progress makes zone 1 the earliest of the chosen three around the lap.
            usable.Sort(delegate(BrakeZoneSample a,BrakeZoneSample b){return a.ProgressPercent.CompareTo(b.ProgressPercent);});result.BrakeZoneCount=usable.Count;
            if(usable.Count==0)return;
            result.BrakeZonesKnown=true;SetBrakeZone(result,1,usable[0]);
            if(usable.Count>1)SetBrakeZone(result,2,usable[1]);
            if(usable.Count>2)SetBrakeZone(result,3,usable[2]);
            // Confidence follows the least-seen chosen zone: 8 or more sightings give HOOG, 4 or
            // more MIDDEL, otherwise LAAG.
            int weakest=Int32.MaxValue;foreach(BrakeZoneSample sample in usable)weakest=Math.Min(weakest,sample.Count);
            result.BrakeZoneConfidence=weakest>=8?"HOOG":weakest>=4?"MIDDEL":"LAAG";
        }
        /// <summary>
        /// Any number other than 1 or 2 writes the third zone's fields.
        /// </summary>
        private static void SetBrakeZone(PitStopMemorySnapshot result,int number,BrakeZoneSample zone){if(number==1){result.BrakeZone1ProgressPercent=zone.ProgressPercent;result.BrakeZone1Sector=zone.Sector;}else if(number==2){result.BrakeZone2ProgressPercent=zone.ProgressPercent;result.BrakeZone2Sector=zone.Sector;}else{result.BrakeZone3ProgressPercent=zone.ProgressPercent;result.BrakeZone3Sector=zone.Sector;}}

        /// <summary>
        /// Writes the whole document to a ".new" file with write-through and a flushed disk buffer.
        /// It then swaps that file in with File.Replace, which also moves the previous file to the
        /// backup path. On the first save, with no file yet, it is a plain move.
        /// </summary>
        private void Save()
        {
            string directory=Path.GetDirectoryName(file); Directory.CreateDirectory(directory);
            string text=json.Serialize(document); byte[] bytes=new UTF8Encoding(false).GetBytes(text);
            // The size check runs before anything touches the disk, so an oversized document
            // leaves both files unchanged. The exception reaches the Record caller after the
            // in-memory sample was already added.
            if(bytes.Length>MaximumFileBytes)throw new InvalidDataException("Pitgeheugen is onverwacht groot.");
            string next=SafeChild(directory,FileName+".new");
            try
            {
                using(FileStream stream=new FileStream(next,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
                // File.Replace is called with ignoreMetadataErrors true, so differing file
                // attributes do not fail the swap.
                if(File.Exists(file))File.Replace(next,file,backup,true);else File.Move(next,file);
            }
            finally{if(File.Exists(next))File.Delete(next);}
        }
        /// <summary>
        /// Returns the parsed document or null, never throwing. Null covers a missing file, an
        /// empty file, one over the size limit, invalid JSON, schema version other than 1 and a
        /// null profile list.
        /// </summary>
        private MemoryDocument Read(string path)
        {
            try{
                if(!File.Exists(path))return null;FileInfo info=new FileInfo(path);
                if(info.Length<=0||info.Length>MaximumFileBytes)return null;
                MemoryDocument value=json.Deserialize<MemoryDocument>(File.ReadAllText(path,Encoding.UTF8));
                return value!=null&&value.SchemaVersion==1&&value.Profiles!=null?value:null;
            }catch{return null;}
        }
        /// <summary>
        /// Canonical key: trimmed, at most 160 characters, with no carriage return, line feed or
        /// NUL. Null, blank or failing input yields null, which every caller treats as reject.
        /// </summary>
        private static string Key(string value)
        {
            if(String.IsNullOrWhiteSpace(value))return null;
            string cleaned=value.Trim();
            return cleaned.Length<=160&&cleaned.IndexOfAny(new char[]{'\r','\n','\0'})<0?cleaned:null;
        }
        /// <summary>
        /// Vehicle keys go through NativePlanIdentity.Vehicle and then the same Key rules. Find
        /// applies this to stored keys too, so stored keys and incoming keys are compared in the
        /// same form.
        /// </summary>
        private static string VehicleKey(string value)
        {
            return Key(NativePlanIdentity.Vehicle(value));
        }
        /// <summary>
        /// Maps case and spacing variants onto the four known values. Anything else, including
        /// null, becomes unknown, which FitDynamicModel skips.
        /// </summary>
        private static string Tyres(string value){value=(value??String.Empty).Trim().ToLowerInvariant();return value=="all"||value=="left"||value=="right"||value=="none"?value:"unknown";}
        /// <summary>
        /// Compound names are upper-cased and trimmed. Values over 40 characters or containing line
        /// breaks, NUL, pipes or semicolons become empty, which the compound summary treats as no
        /// compound.
        /// </summary>
        private static string SafeCompound(string value)
        {
            if(String.IsNullOrWhiteSpace(value))return String.Empty;
            string cleaned=value.Trim().ToUpperInvariant();
            return cleaned.Length<=40&&cleaned.IndexOfAny(new char[]{'\r','\n','\0','|',';'})<0?cleaned:String.Empty;
        }
        /// <summary>
        /// UsageMultiplier accepts 0 to 10 and maps anything else, including NaN or infinity, to
        /// the neutral value 1.
        /// </summary>
        private static bool Finite(double value){return !Double.IsNaN(value)&&!Double.IsInfinity(value);}private static double UsageMultiplier(double value){return Finite(value)&&value>=0&&value<=10?value:1;}
        /// <summary>
        /// Expects a sorted, non-empty list, and every caller sorts first and checks for content.
        /// An even count averages the two middle values: 10, 12, 20, 30 gives 16.
        /// </summary>
        private static double Median(List<double> values){int middle=values.Count/2;return values.Count%2==1?values[middle]:(values[middle-1]+values[middle])/2.0;}
        /// <summary>
        /// Latest timestamp across every sample list in the profile, used only for profile
        /// eviction. A null or empty profile scores 0.
        /// </summary>
        private static long Newest(MemoryProfile profile)
        {
            long ticks=0;if(profile==null)return ticks;
            if(profile.Samples!=null)foreach(MemorySample sample in profile.Samples)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            if(profile.LmuServiceSamples!=null)foreach(LmuServiceSample sample in profile.LmuServiceSamples)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            if(profile.DamageRepairSamples!=null)foreach(DamageRepairSample sample in profile.DamageRepairSamples)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            if(profile.PaceSamples!=null)foreach(PaceSample sample in profile.PaceSamples)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            if(profile.PracticeSamples!=null)foreach(PracticeLapSample sample in profile.PracticeSamples)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            if(profile.BrakeZones!=null)foreach(BrakeZoneSample sample in profile.BrakeZones)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            if(profile.StrategySamples!=null)foreach(StrategySample sample in profile.StrategySamples)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            if(profile.AdviceSamples!=null)foreach(AdviceSample sample in profile.AdviceSamples)if(sample!=null)ticks=Math.Max(ticks,sample.RecordedUtcTicks);
            return ticks;
        }
        /// <summary>
        /// One measured pit stop. The Known flags tell whether FuelAddedLitres and DriverSwap carry
        /// real values or the stored 0/false placeholders.
        /// </summary>
        internal sealed class MemorySample { public double PitSeconds { get; set; } public bool FuelKnown { get; set; } public double FuelAddedLitres { get; set; } public string Tyres { get; set; } public bool DriverSwapKnown { get; set; } public bool DriverSwap { get; set; } public long RecordedUtcTicks { get; set; } }
        internal sealed class LmuServiceSample { public string SourceKey { get; set; } public double StopSeconds { get; set; } public int ChangedTyres { get; set; } public bool DriverSwap { get; set; } public long RecordedUtcTicks { get; set; } }
        internal sealed class DamageRepairSample { public double RepairSeconds { get; set; } public long RecordedUtcTicks { get; set; } }
        /// <summary>
        /// The constructor sets the tyre multiplier to 1. Stored laps whose JSON lacks the field
        /// therefore deserialize with a neutral multiplier instead of 0.
        /// </summary>
        internal sealed class PaceSample { public int LapNumber { get; set; } public double LapSeconds { get; set; } public double FuelLitres { get; set; } public double FuelUsedLitres { get; set; } public double TyreRemainingPercent { get; set; } public double TyreWearMultiplier { get; set; } public string Compound { get; set; } public long RecordedUtcTicks { get; set; } public PaceSample(){TyreWearMultiplier=1;} }
        /// <summary>
        /// Count is the number of merged sightings, capped at 1000. RecordedUtcTicks is the last
        /// update, which eviction uses as a tie-breaker.
        /// </summary>
        internal sealed class BrakeZoneSample { public double ProgressPercent { get; set; } public int Sector { get; set; } public double MaximumSpeedKmh { get; set; } public int Count { get; set; } public long RecordedUtcTicks { get; set; } }
        internal sealed class StrategySample { public int CleanLaps { get; set; } public int Stops { get; set; } public bool PaceKnown { get; set; } public double AverageLapSeconds { get; set; } public double ConsistencySeconds { get; set; } public bool FuelKnown { get; set; } public double FuelPerLap { get; set; } public bool TyreKnown { get; set; } public double TyreWearPerLap { get; set; } public bool PitDeltaKnown { get; set; } public double PitDeltaSeconds { get; set; } public bool TrafficKnown { get; set; } public double TrafficLossSeconds { get; set; } public long RecordedUtcTicks { get; set; } }
        internal sealed class AdviceSample { public int Accepted { get; set; } public int Rejected { get; set; } public bool PositionKnown { get; set; } public int ClassPositionGain { get; set; } public long RecordedUtcTicks { get; set; } }
        /// <summary>
        /// Resolves name under root and throws unless the result stays inside root. Comparing
        /// against root plus a trailing separator rejects names such as "..\x" and also a sibling
        /// directory whose name merely starts with the root's name.
        /// </summary>
        private static string SafeChild(string root,string name)
        {
            string fullRoot=Path.GetFullPath(root), fullPath=Path.GetFullPath(Path.Combine(fullRoot,name));
            string rootWithSeparator=fullRoot.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
            if(!fullPath.StartsWith(rootWithSeparator,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Team Pitwall-configuratiepad is onveilig.");
            return fullPath;
        }
    }
}
