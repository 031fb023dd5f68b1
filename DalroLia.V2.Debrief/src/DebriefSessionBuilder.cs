/*
 * Turns a stream of telemetry observations into a record of completed laps and a summary for one
 * driving session at a time. Observe checks each observation and starts a session, or closes the
 * current one and starts another when driver, circuit, session type, vehicle, lap counter or
 * session clock show a change. Between lap boundaries it gathers pit-lane entries, fuel rises,
 * motion before green and damage increases in per-lap flags. When the lap counter steps up, it
 * records the finished lap with fuel and energy deltas. BuildSnapshot copies the laps and derives
 * best lap, consistency, averages and a tip, both for the live view and for FinalizeSession.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief {
    public sealed class DebriefSessionBuilder {
        /// <summary>
        /// Completed laps, oldest first; AddCompletedLap keeps at most 2000 by dropping the oldest.
        /// </summary>
        readonly List<ModuleDebriefLap> _laps=new List<ModuleDebriefLap>();
        /// <summary>
        /// Lap numbers with a damage increase, stored as invariant strings; BuildSnapshot excludes
        /// laps from the clean set by matching these strings.
        /// </summary>
        readonly List<string> _autoIncidents=new List<string>();
        /// <summary>
        /// Generated notes; every Add is guarded so the list stays at 30 or fewer.
        /// </summary>
        readonly List<string> _autoNotes=new List<string>();
        string _driver,_circuit,_sessionType=string.Empty,_vehicleKey=string.Empty;
        double? _air,_road,_damage;
        bool _active,_lapHadIncident,_lapHadPit,_lapHadPreGreenMotion,_hasPitState,_previousInPit;
        DateTime _startedUtc,_updatedUtc;
        int _lastLap,_startedLap,_pitStops;
        /// <summary>
        /// NaN means not yet known. _lastLapBoundaryTimeLeft is the session time left at the last
        /// lap boundary and stays NaN after Start until the first boundary is seen.
        /// </summary>
        double _lastLapBoundaryTimeLeft=double.NaN,_lastReportedLapSeconds=double.NaN,_lastSessionTime=double.NaN;
        double _lapStartFuel=double.NaN,_lapStartEnergy=double.NaN,_previousFuel=double.NaN;
        public bool Active{get{return _active;}}
        /// <summary>
        /// Builds a fresh copy on each read, marked live only while a session is active.
        /// </summary>
        public ModuleDebriefSnapshot CurrentSnapshot{get{return BuildSnapshot(_active);}}
        /// <summary>
        /// Returns null except when this observation starts a new session while one is active; it
        /// then returns the closed snapshot of the previous session.
        /// </summary>
        public ModuleDebriefSnapshot Observe(DebriefObservation observation){
            if(!Valid(observation))return null;
            ModuleDebriefSnapshot completed=null;
            // The old session is finalized before Start, because Start clears the laps the
            // snapshot is built from.
            if(!_active)Start(observation);else if(IsNewSession(observation)){completed=FinalizeSession(observation.TimestampUtc);Start(observation);}
            _updatedUtc=observation.TimestampUtc;
            ObservePit(observation.InPitLane);
            if(observation.MovingBeforeGreen)_lapHadPreGreenMotion=true;
            // A fuel rise of more than 0.5 L between observations counts as refuelling, so the lap
            // is treated as pit-affected; for example, 30.0 to 30.6 L sets the flag.
            if(Finite(_previousFuel)&&Finite(observation.FuelLitres)&&observation.FuelLitres>_previousFuel+0.5)_lapHadPit=true;
            if(Finite(observation.FuelLitres))_previousFuel=observation.FuelLitres;
            if(observation.CurrentLap>_lastLap){
                bool expected=observation.CurrentLap==_lastLap+1;
                // Time left counts down, so the previous boundary minus the current value is the
                // lap's length on the session clock; for example, 1500.0 minus 1398.4 gives 101.6
                // s.
                double boundaryLap=Finite(_lastLapBoundaryTimeLeft)&&Finite(observation.SessionTimeLeftSeconds)?_lastLapBoundaryTimeLeft-observation.SessionTimeLeftSeconds:double.NaN;
                bool boundaryPlausible=Finite(boundaryLap)&&boundaryLap>=20.0&&boundaryLap<=1800.0;
                double lapSeconds=observation.LastLapSeconds;
                bool lapTimeWasRepeated=Finite(lapSeconds)&&Finite(_lastReportedLapSeconds)&&Math.Abs(lapSeconds-_lastReportedLapSeconds)<0.001;
                // The clock-derived time replaces the reported one only on a single-step lap
                // advance with a 20 to 1800 s clock value. This happens when the reported time is
                // missing, or when it repeats the previous lap's value and differs from the clock
                // by more than 0.5 s.
                if(expected&&boundaryPlausible&&(!Finite(lapSeconds)||(lapTimeWasRepeated&&Math.Abs(lapSeconds-boundaryLap)>0.5))){
                    lapSeconds=boundaryLap;
                    if(_autoNotes.Count<30)_autoNotes.Add("Ronde "+observation.CurrentLap+": SimHub-rondetijd week af; sessieklok gebruikt.");
                }
                // A lap is recorded only when the counter rises by exactly one and there was no
                // motion before green. A previous boundary must also exist, unless the session
                // started at lap 0 or 1, so a partial first lap after joining mid-session is
                // skipped. Skipped counts, such as 5 to 7, record nothing but still move the
                // boundary.
                if(expected&&!_lapHadPreGreenMotion&&(Finite(_lastLapBoundaryTimeLeft)||_startedLap<=1))AddCompletedLap(observation,lapSeconds);
                _lastLap=observation.CurrentLap;_lastLapBoundaryTimeLeft=observation.SessionTimeLeftSeconds;_lastReportedLapSeconds=observation.LastLapSeconds;
                // Per-lap state restarts from this observation; the new lap starts as pit-affected
                // if the car is in the pit lane right now.
                _lapStartFuel=observation.FuelLitres;_lapStartEnergy=observation.VirtualEnergyPercent;_lapHadPit=observation.InPitLane;_lapHadPreGreenMotion=observation.MovingBeforeGreen;_lapHadIncident=false;
            }else {
                // Fills in lap-start fuel and energy when they were unavailable at the boundary,
                // so later readings can still give a delta.
                if(!Finite(_lapStartFuel)&&Finite(observation.FuelLitres))_lapStartFuel=observation.FuelLitres;
                if(!Finite(_lapStartEnergy)&&Finite(observation.VirtualEnergyPercent))_lapStartEnergy=observation.VirtualEnergyPercent;
            }
            // Context is read after lap handling, so a damage increase seen in a boundary
            // observation is counted against the new lap, whose incident flag was just cleared.
            ObserveContext(observation.Context);_lastSessionTime=observation.SessionTimeLeftSeconds;return completed;
        }
        public ModuleDebriefSnapshot FinalizeSession(DateTime timestampUtc){
            // Returns null when no session is active; the snapshot is built as not live before the
            // session is marked inactive.
            if(!_active)return null;_updatedUtc=timestampUtc;var snapshot=BuildSnapshot(false);_active=false;return snapshot;
        }
        void Start(DebriefObservation observation){
            // Driver and circuit start as null, so IsNewSession ignores them until context
            // supplies them again.
            _laps.Clear();_driver=null;_circuit=null;_air=null;_road=null;_damage=null;_lapHadIncident=false;_autoIncidents.Clear();_autoNotes.Clear();
            _active=true;_sessionType=SafeText(observation.SessionType,"SESSION");_vehicleKey=SafeText(observation.VehicleKey,"ONBEKENDE AUTO");
            _startedUtc=observation.TimestampUtc;_updatedUtc=observation.TimestampUtc;_lastLap=observation.CurrentLap;_startedLap=observation.CurrentLap;_lastLapBoundaryTimeLeft=double.NaN;
            _lastReportedLapSeconds=observation.LastLapSeconds;_lastSessionTime=observation.SessionTimeLeftSeconds;_lapStartFuel=observation.FuelLitres;_lapStartEnergy=observation.VirtualEnergyPercent;_previousFuel=observation.FuelLitres;
            // Pit state is seeded here, so a session that starts in the pit lane does not count a
            // stop on its first ObservePit call.
            _lapHadPit=observation.InPitLane;_lapHadPreGreenMotion=observation.MovingBeforeGreen;_hasPitState=true;_previousInPit=observation.InPitLane;_pitStops=0;
        }
        void ObserveContext(ModuleDebriefContext context){
            if(context==null)return;
            if(!string.IsNullOrWhiteSpace(context.Driver))_driver=context.Driver.Trim();
            if(!string.IsNullOrWhiteSpace(context.Circuit))_circuit=context.Circuit.Trim();
            // Air and road temperatures are kept from the first context that provides them, which
            // is why Conditions labels them as start values.
            if(!_air.HasValue)_air=context.AirCelsius;
            if(!_road.HasValue)_road=context.RoadCelsius;
            // A damage value more than 0.5 above the last known value marks the current lap as an
            // incident lap.
            if(context.Damage.HasValue){if(_damage.HasValue&&context.Damage.Value>_damage.Value+0.5)_lapHadIncident=true;_damage=context.Damage;}
        }
        string Conditions(){
            var parts=new List<string>();
            if(_air.HasValue)parts.Add("Lucht "+_air.Value.ToString("0.0",CultureInfo.InvariantCulture)+" C");
            if(_road.HasValue)parts.Add("Baan "+_road.Value.ToString("0.0",CultureInfo.InvariantCulture)+" C");
            // Returns null when neither temperature is known.
            return parts.Count==0?null:string.Join(" / ",parts)+" (start; weer onbekend)";
        }
        /// <summary>
        /// A new session is detected in several cases. Circuit or driver differ, where both sides
        /// are known. Session type or vehicle differ after the same normalization Start uses. The
        /// lap counter drops by more than one: 10 to 8 counts, 10 to 9 does not. Time left jumps up
        /// by more than 90 s.
        /// </summary>
        bool IsNewSession(DebriefObservation observation){
            var c=observation.Context;
            if(c!=null&&((!string.IsNullOrWhiteSpace(_circuit)&&!string.IsNullOrWhiteSpace(c.Circuit)&&!string.Equals(_circuit,c.Circuit.Trim(),StringComparison.OrdinalIgnoreCase))||(!string.IsNullOrWhiteSpace(_driver)&&!string.IsNullOrWhiteSpace(c.Driver)&&!string.Equals(_driver,c.Driver.Trim(),StringComparison.OrdinalIgnoreCase))))return true;
            if(!string.Equals(SafeText(observation.SessionType,"SESSION"),_sessionType,StringComparison.OrdinalIgnoreCase))return true;
            var vehicle=SafeText(observation.VehicleKey,"ONBEKENDE AUTO");if(!string.Equals(vehicle,_vehicleKey,StringComparison.OrdinalIgnoreCase))return true;
            if(observation.CurrentLap+1<_lastLap)return true;
            return Finite(_lastSessionTime)&&Finite(observation.SessionTimeLeftSeconds)&&observation.SessionTimeLeftSeconds>_lastSessionTime+90.0;
        }
        void ObservePit(bool inPitLane){
            if(!_hasPitState){_hasPitState=true;_previousInPit=inPitLane;return;}
            // Counts one stop per transition into the pit lane. Any observation in the pit lane
            // marks the current lap.
            if(inPitLane&&!_previousInPit){_pitStops++;_lapHadPit=true;}if(inPitLane)_lapHadPit=true;_previousInPit=inPitLane;
        }
        void AddCompletedLap(DebriefObservation observation,double lapSeconds){
            // Laps outside 20 to 1800 s are discarded, and nothing else about them is recorded.
            if(!Finite(lapSeconds)||lapSeconds<20.0||lapSeconds>1800.0)return;
            double fuel=Finite(_lapStartFuel)&&Finite(observation.FuelLitres)?_lapStartFuel-observation.FuelLitres:double.NaN;
            double energy=Finite(_lapStartEnergy)&&Finite(observation.VirtualEnergyPercent)?_lapStartEnergy-observation.VirtualEnergyPercent:double.NaN;
            // A lap is pit-affected if a pit or refuel was seen, or if fuel or energy rose by more
            // than 0.25 over the lap, which shows as negative usage.
            bool pitAffected=_lapHadPit||(Finite(fuel)&&fuel<-0.25)||(Finite(energy)&&energy<-0.25);
            if(_lapHadIncident){_autoIncidents.Add(Math.Max(1,observation.CurrentLap).ToString(CultureInfo.InvariantCulture));if(_autoNotes.Count<30)_autoNotes.Add("Ronde "+observation.CurrentLap+": toename van het schadesignaal; oorzaak niet vastgesteld.");}
            // Usage is stored only for laps without a pit, with fuel above 0 and below 250 L and
            // energy above 0 and at most 100 percent; otherwise it is NaN. Lap numbers are clamped
            // to at least 1.
            _laps.Add(new ModuleDebriefLap{LapNumber=Math.Max(1,observation.CurrentLap),LapSeconds=lapSeconds,FuelUsedLitres=(!pitAffected&&Finite(fuel)&&fuel>0&&fuel<250)?fuel:double.NaN,VirtualEnergyUsedPercent=(!pitAffected&&Finite(energy)&&energy>0&&energy<=100)?energy:double.NaN,PitAffected=pitAffected});
            if(_laps.Count>2000)_laps.RemoveAt(0);
        }
        ModuleDebriefSnapshot BuildSnapshot(bool live){
            var laps=new List<ModuleDebriefLap>();for(int i=0;i<_laps.Count;i++){var lap=_laps[i];laps.Add(new ModuleDebriefLap{LapNumber=lap.LapNumber,LapSeconds=lap.LapSeconds,FuelUsedLitres=lap.FuelUsedLitres,VirtualEnergyUsedPercent=lap.VirtualEnergyUsedPercent,PitAffected=lap.PitAffected});}
            // Incident laps are removed here. Pit-affected laps stay in the list, but Best,
            // Consistency and Average skip them.
            var clean=laps.FindAll(l=>!_autoIncidents.Contains(l.LapNumber.ToString(CultureInfo.InvariantCulture)));
            double best=Best(clean);double consistency=Consistency(clean,best);double fuelAverage=Average(clean,true);double energyAverage=Average(clean,false);
            // Clean laps are those that are neither pit-affected nor incident laps; Tip uses this
            // count.
            int freeClean=0;for(int i=0;i<laps.Count;i++)if(!laps[i].PitAffected&&!_autoIncidents.Contains(laps[i].LapNumber.ToString(CultureInfo.InvariantCulture)))freeClean++;
            return new ModuleDebriefSnapshot{AutoDriver=_driver,AutoCircuit=_circuit,AutoConditions=Conditions(),AutoNotes=string.Join("\n",_autoNotes),AutoIncidentLaps=string.Join(", ",_autoIncidents),AirCelsius=_air,RoadCelsius=_road,HasSession=laps.Count>0,IsLive=live,SessionType=_sessionType,VehicleKey=_vehicleKey,StartedUtc=_startedUtc,UpdatedUtc=_updatedUtc,CompletedLaps=laps.Count,CleanLaps=freeClean,PitStops=_pitStops,BestLapSeconds=best,ConsistencySeconds=consistency,AverageFuelPerLap=fuelAverage,AverageVirtualEnergyPerLap=energyAverage,EngineerTip=Tip(laps.Count,freeClean,consistency,fuelAverage,energyAverage),Laps=laps};
        }
        static double Best(IList<ModuleDebriefLap> laps){double value=double.NaN;for(int i=0;i<laps.Count;i++){double t=laps[i].LapSeconds;if(laps[i].PitAffected||!Finite(t))continue;if(!Finite(value)||t<value)value=t;}return value;}
        /// <summary>
        /// Population standard deviation of non-pit laps within 115 percent of the best lap. For
        /// example, with a best of 100 s, laps of 100 and 102 s give a mean of 101 and a result of
        /// 1.0; a 120 s lap is left out. At least two laps are needed.
        /// </summary>
        static double Consistency(IList<ModuleDebriefLap> laps,double best){if(!Finite(best))return double.NaN;var values=new List<double>();for(int i=0;i<laps.Count;i++){double t=laps[i].LapSeconds;if(!laps[i].PitAffected&&Finite(t)&&t<=best*1.15)values.Add(t);}if(values.Count<2)return double.NaN;double mean=0;for(int i=0;i<values.Count;i++)mean+=values[i];mean/=values.Count;double variance=0;for(int i=0;i<values.Count;i++){double d=values[i]-mean;variance+=d*d;}return Math.Sqrt(variance/values.Count);}
        /// <summary>
        /// Averages only positive finite values and returns NaN when none qualify.
        /// </summary>
        static double Average(IList<ModuleDebriefLap> laps,bool fuel){double sum=0;int count=0;for(int i=0;i<laps.Count;i++){if(laps[i].PitAffected)continue;double value=fuel?laps[i].FuelUsedLitres:laps[i].VirtualEnergyUsedPercent;if(Finite(value)&&value>0){sum+=value;count++;}}return count==0?double.NaN:sum/count;}
        /// <summary>
        /// The checks run in order: no laps, fewer than 3 clean laps, spread above 1.5 s, spread at
        /// most 0.55 s, no fuel or energy data, and then the balanced message.
        /// </summary>
        static string Tip(int laps,int clean,double consistency,double fuel,double energy){
            if(laps==0)return"Rijd een volledige ronde om de analyse te starten.";
            if(clean<3)return"Nog "+(3-clean)+" schone ronde(n) nodig voor betrouwbaar ritme en verbruik.";
            if(Finite(consistency)&&consistency>1.5)return"RITME // Houd rempunten en exits gelijk; de rondes liggen meer dan 1,5 seconde uiteen.";
            if(Finite(consistency)&&consistency<=0.55)return"STERK RITME // Je rondes zijn zeer constant; zoek tijd in één sector tegelijk.";
            if(!Finite(fuel)&&!Finite(energy))return"VERBRUIK // Ritme is bruikbaar; rijd nog schone ronden voor Fuel/NRG-analyse.";
            return"BALANS // Tempo en verbruik zijn stabiel genoeg voor een betrouwbare racestrategie.";
        }
        /// <summary>
        /// Rejects null, unset timestamps, blank session types and lap numbers outside 0 to 100000.
        /// </summary>
        static bool Valid(DebriefObservation value){return value!=null&&value.TimestampUtc!=DateTime.MinValue&&!string.IsNullOrWhiteSpace(value.SessionType)&&value.CurrentLap>=0&&value.CurrentLap<=100000;}
        /// <summary>
        /// Trims the text, uses the fallback when it is empty and cuts it to 80 characters.
        /// </summary>
        static string SafeText(string value,string fallback){value=(value??string.Empty).Trim();if(value.Length==0)return fallback;return value.Length<=80?value:value.Substring(0,80);}
        internal static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
    }
}
