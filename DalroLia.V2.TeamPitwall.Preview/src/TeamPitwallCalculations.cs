/*
 * Turns a stream of practice telemetry readings into per-lap samples, summarises recent samples
 * into a starting basis for fuel, energy and pace, and keeps the small per-user files the team
 * pitwall needs. PracticeLapTracker takes one reading per call and keeps the previous reading and
 * the last lap boundary as state. Each completed clean lap comes back as a PracticeLapSample.
 * PracticeLearning.Summarize filters a sample list against the current weather and surface, and
 * Apply copies the result into plan data. TeamMemberProfile, TeamPitwallCredentialVault and
 * TeamPitwallDriverShareSettingsStore each own one file in a configuration directory and replace
 * it through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview {
    /// <summary>
    /// Holds state between calls to Observe: previous is the last accepted reading, boundary is the
    /// reading taken when the lap counter last advanced, and the flags track whether the lap since
    /// boundary stayed clean and each resource stayed readable. A sample can only appear on the
    /// second lap change after a reset, because the first change only sets boundary.
    /// </summary>
    internal sealed class PracticeLapTracker {
        /// <summary>
        /// Blocker holds the status text explaining why the latest reading gave no sample; it is
        /// null when nothing blocked.
        /// </summary>
        private PracticeLapInput previous, boundary; private bool contaminated, fuelContinuous, energyContinuous, tyreContinuous; internal string Blocker { get; private set; }
        internal void Reset() { previous = null; boundary = null; contaminated = false; fuelContinuous = energyContinuous = tyreContinuous = false; Blocker = null; }
        internal static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
        /// <summary>
        /// Matches session types such as "Practice 2" after trimming, ignoring case; null or blank
        /// never matches.
        /// </summary>
        internal static bool IsPractice(string type) { return !string.IsNullOrWhiteSpace(type) && type.Trim().StartsWith("practice", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Two finite values match within 0.001; a NaN or infinite value only matches another
        /// non-finite value, so a factor unknown on both readings still counts as unchanged.
        /// </summary>
        private static bool Same(double a, double b) { return Finite(a)&&Finite(b)?Math.Abs(a-b)<=.001:!Finite(a)&&!Finite(b); }
        internal PracticeLapSample Observe(PracticeLapInput input) {
            // A missing, ineligible, unnamed or unnumbered reading discards all lap state, so the
            // build-up starts again from the next valid reading.
            if(input==null||!input.Eligible||string.IsNullOrWhiteSpace(input.Identity)||input.Lap<1){Reset();Blocker="PRACTICE: WACHT OP BEVESTIGDE RIJDATA";return null;}
            // Quality checks run in a fixed order and the first failing one becomes the message;
            // damage above 5 fails. When the source cannot judge quality, its own blocker text or
            // a generic one is used.
            string quality=input.QualityKnown?(!input.LapValid?"PRACTICE: ONGELDIGE RONDE":input.InPit?"PRACTICE: IN DE PITS":input.SafetyCar?"PRACTICE: NEUTRALISATIE":!Finite(input.Damage)?"PRACTICE: SCHADEMETING ONBEKEND":input.Damage>5?"PRACTICE: SCHADE":RainState(input.Rain,input.RainDetected)<0?"PRACTICE: REGENMETING ONTBREEKT OF TEGENSTRIJDIG":!ValidSurface(input.AverageWetness,input.MaximumWetness)?"PRACTICE: BAANVOCHTMETING ONTBREEKT":null):input.QualityBlocker??"PRACTICE: RONDEKWALITEIT ONBEKEND"; Blocker=quality;
            // The same checks as the message above, as a flag; it is false whenever quality is
            // unknown, even if no blocker text was supplied.
            bool qualityUsable=input.QualityKnown&&input.LapValid&&!input.InPit&&!input.SafetyCar&&Finite(input.Damage)&&input.Damage<=5&&RainState(input.Rain,input.RainDetected)>=0&&ValidSurface(input.AverageWetness,input.MaximumWetness);
            // Any break in continuity (first reading, other identity, lap counter going back,
            // timestamp not increasing, or more than 3 seconds since the previous reading) resets
            // state and keeps this reading only as previous, so the lap in progress can never
            // become a sample. Readings at 10.0 s and 13.5 s trip the gap rule.
            if(previous==null||previous.Identity!=input.Identity||input.Lap<previous.Lap||input.Utc<=previous.Utc||(input.Utc-previous.Utc).TotalSeconds>3){string why=previous==null?"PRACTICE: RONDEOPBOUW START":previous.Identity!=input.Identity?"PRACTICE: IDENTITEIT GEWIJZIGD":input.Lap<previous.Lap?"PRACTICE: RONDETELLER TERUGGELOPEN":input.Utc<=previous.Utc?"PRACTICE: MEETTIJD NIET OPLOPEND":"PRACTICE: MEETGAT LANGER DAN 3 SECONDEN";Reset();Blocker=quality??why;previous=input;contaminated=true;return null;}
            // Fuel and tyre factors plus rain and surface are compared with the previous reading;
            // any change mid-lap taints the lap.
            bool sameConditions=Same(input.FuelFactor,previous.FuelFactor)&&Same(input.TyreFactor,previous.TyreFactor)&&SameConditions(input.Rain,input.RainDetected,input.AverageWetness,input.MaximumWetness,previous.Rain,previous.RainDetected,previous.AverageWetness,previous.MaximumWetness);
            // Conditions are also compared with the lap's start reading, so drift that stays
            // within tolerance between readings still taints the lap once it exceeds tolerance
            // against the start.
            if(!sameConditions||(boundary!=null&&!SameConditions(input.Rain,input.RainDetected,input.AverageWetness,input.MaximumWetness,boundary.Rain,boundary.RainDetected,boundary.AverageWetness,boundary.MaximumWetness)))contaminated=true;
            // A resource that rises (fuel or energy by more than 0.05, tyre remaining by more than
            // 0.1) points to refuelling or a tyre change, so the lap is tainted.
            if((ValidResource(input.Fuel,false)&&ValidResource(previous.Fuel,false)&&input.Fuel>previous.Fuel+.05)||(ValidResource(input.Energy,false)&&ValidResource(previous.Energy,false)&&input.Energy>previous.Energy+.05)||(ValidResource(input.TyreRemaining,false)&&ValidResource(previous.TyreRemaining,false)&&input.TyreRemaining>previous.TyreRemaining+.1))contaminated=true;
            // Continuity flags can only drop within a lap; energy and tyre must also stay at or
            // below 100, while fuel only needs to be finite and non-negative.
            fuelContinuous &= ValidResource(input.Fuel,false); energyContinuous &= ValidResource(input.Energy,true); tyreContinuous &= ValidResource(input.TyreRemaining,true);
            // Readings within the same lap only update previous; a single unusable reading taints
            // the whole lap.
            if(input.Lap==previous.Lap){contaminated |= !qualityUsable; previous=input;return null;}
            PracticeLapSample learned=null;
            // Learns only when the counter moves exactly one past the boundary lap, the lap stayed
            // clean, this reading is usable, the reported lap time is 30 to 900 seconds, and
            // elapsed time since the boundary agrees with it within 5 seconds. Boundary at 100.0
            // s, now 190.0 s, LastLapSeconds 89.6: difference 0.4 s, which passes.
            if(boundary!=null&&input.Lap==boundary.Lap+1&&!contaminated&&qualityUsable&&Finite(input.LastLapSeconds)&&input.LastLapSeconds>=30&&input.LastLapSeconds<=900&&Math.Abs((input.Utc-boundary.Utc).TotalSeconds-input.LastLapSeconds)<=5&&SameConditions(boundary.Rain,boundary.RainDetected,boundary.AverageWetness,boundary.MaximumWetness,input.Rain,input.RainDetected,input.AverageWetness,input.MaximumWetness)){
                // The sample is filed under the boundary lap, the one just finished. Usage is
                // start minus end: fuel 50.0 at the boundary and 47.2 now gives 2.8. Delta gives
                // NaN for a rise, a drop of 0.001 or less, or more than 100 (10 for tyre), and a
                // resource unreadable at any point in the lap also gives NaN.
                learned=new PracticeLapSample{Lap=boundary.Lap,LapSeconds=input.LastLapSeconds,FuelUsed=fuelContinuous?Delta(boundary.Fuel,input.Fuel,100):double.NaN,EnergyUsed=energyContinuous?Delta(boundary.Energy,input.Energy,100):double.NaN,TyreWear=tyreContinuous?Delta(boundary.TyreRemaining,input.TyreRemaining,10):double.NaN,FuelFactor=input.FuelFactor,TyreFactor=input.TyreFactor,Rain=input.Rain,RainDetected=RainState(input.Rain,input.RainDetected)==1,RoadCelsius=input.RoadCelsius,RoadKnown=Finite(input.RoadCelsius),SurfaceKnown=true,AverageWetness=input.AverageWetness,MaximumWetness=input.MaximumWetness,RecordedUtcTicks=input.Utc.Ticks};
            }
            // Only when quality passed but nothing was learned does a message from the failed
            // learning conditions replace it; the last message covers the timing and condition
            // checks.
            if(learned==null&&quality==null)Blocker=boundary==null?"PRACTICE: EERSTE VOLLEDIGE RONDE AFWACHTEN":contaminated?"PRACTICE: RONDE AFGEWEZEN NA ONVEILIGE OF VERANDERDE METING":input.Lap!=boundary.Lap+1?"PRACTICE: RONDETELLER SPRONG":!(Finite(input.LastLapSeconds)&&input.LastLapSeconds>=30&&input.LastLapSeconds<=900)?"PRACTICE: VOLTOOIDE RONDETIJD ONTBREEKT":"PRACTICE: RONDETIJD OF BAANCONDITIE KOMT NIET OVEREEN";
            // This reading starts the next lap, and its own quality decides whether that lap
            // begins tainted.
            boundary=input;contaminated=!qualityUsable;
            // Continuity flags restart from this reading's validity for the new lap.
            previous=input;fuelContinuous=ValidResource(input.Fuel,false);energyContinuous=ValidResource(input.Energy,true);tyreContinuous=ValidResource(input.TyreRemaining,true);return learned;
        }
        /// <summary>
        /// Percent resources must lie in 0 to 100; others only need to be finite and non-negative.
        /// </summary>
        private static bool ValidResource(double value,bool percent){return Finite(value)&&value>=0&&(!percent||value<=100);}
        private static double Delta(double before,double after,double maximum){double d=before-after;return Finite(before)&&Finite(after)&&after>=0&&d>.001&&d<=maximum?d:double.NaN;}
        /// <summary>
        /// Passes no detection flags, so a NaN amount on either side never matches.
        /// </summary>
        internal static bool SameWeather(double a,double b){return SameRain(a,null,b,null);}
        /// <summary>
        /// Returns 1 for rain, 0 for dry, -1 when unusable. An infinite amount or one outside 0 to
        /// 100 is unusable; a detection flag decides when the amount is NaN but must agree with a
        /// finite amount (rain 0 with detected true gives -1); with no flag a NaN amount is
        /// unusable.
        /// </summary>
        internal static int RainState(double rain,bool? detected){if(double.IsInfinity(rain)||(Finite(rain)&&(rain<0||rain>100)))return -1;if(detected.HasValue){if(Finite(rain)&&detected.Value!=(rain>0))return -1;return detected.Value?1:0;}return Finite(rain)?(rain>0?1:0):-1;}
        /// <summary>
        /// A rain sample with a stored amount of -1 is read as rain of unknown intensity, so
        /// RainState still returns 1 for it.
        /// </summary>
        internal static double SampleRain(PracticeLapSample sample){return sample.RainDetected==true&&sample.Rain==-1?double.NaN:sample.Rain;}
        /// <summary>
        /// Dry readings match regardless of amount; wet readings must both have a known amount or
        /// both lack one, and known amounts must be near each other.
        /// </summary>
        private static bool SameRain(double a,bool? aDetected,double b,bool? bDetected){int state=RainState(a,aDetected);if(state<0||state!=RainState(b,bDetected))return false;if(state==0)return true;if(Finite(a)!=Finite(b))return false;return !Finite(a)||NearWetValue(a,b);}
        /// <summary>
        /// Tolerance is 10% of the smaller magnitude with a floor of 0.001: 20 and 21.5 match
        /// (limit 2.0), 20 and 23 do not.
        /// </summary>
        private static bool NearWetValue(double a,double b){return Math.Abs(a-b)<=Math.Max(.001,Math.Min(Math.Abs(a),Math.Abs(b))*.1);}
        /// <summary>
        /// In dry conditions average and maximum wetness must match to 0.001; in rain both maxima
        /// must be zero or both nonzero, and each value may differ by the 10% tolerance.
        /// </summary>
        internal static bool SameConditions(double rain,bool? detected,double average,double maximum,double otherRain,bool? otherDetected,double otherAverage,double otherMaximum){
            if(!SameRain(rain,detected,otherRain,otherDetected)||!ValidSurface(average,maximum)||!ValidSurface(otherAverage,otherMaximum))return false;
            if(RainState(rain,detected)==0)return SameSurface(average,maximum,otherAverage,otherMaximum);
            return maximum==0==(otherMaximum==0)&&NearWetValue(average,otherAverage)&&NearWetValue(maximum,otherMaximum);
        }
        /// <summary>
        /// A surface reading needs finite values with 0 &lt;= average &lt;= maximum &lt;= 100.
        /// </summary>
        internal static bool ValidSurface(double average,double maximum){return Finite(average)&&Finite(maximum)&&average>=0&&maximum>=average&&maximum<=100;}
        /// <summary>
        /// Besides matching within 0.001, both readings must agree on whether any wetness is
        /// present.
        /// </summary>
        internal static bool SameSurface(double average,double maximum,double otherAverage,double otherMaximum){if(!ValidSurface(average,maximum)||!ValidSurface(otherAverage,otherMaximum))return false;bool wet=maximum>0,otherWet=otherMaximum>0;return wet==otherWet&&Math.Abs(average-otherAverage)<=.001&&Math.Abs(maximum-otherMaximum)<=.001;}
    }
    internal static class PracticeLearning {
        /// <summary>
        /// When the current rain or surface reading is unusable, the snapshot is returned as
        /// constructed. Samples are kept only if recorded within the last seven days and not in the
        /// future, taken under matching rain and surface conditions, with a lap time of 30 to 900
        /// seconds.
        /// </summary>
        internal static PracticeLearningSnapshot Summarize(IList<PracticeLapSample> samples,double rain,double road,double fuelFactor,DateTime now,double averageWetness=0,double maximumWetness=0,bool? rainDetected=null){var snapshot=new PracticeLearningSnapshot();var kept=new List<PracticeLapSample>();if(samples==null||PracticeLapTracker.RainState(rain,rainDetected)<0||!PracticeLapTracker.ValidSurface(averageWetness,maximumWetness))return snapshot;foreach(var s in samples)if(s!=null&&s.RecordedUtcTicks>0&&s.RecordedUtcTicks<=now.Ticks&&now.Ticks-s.RecordedUtcTicks<=TimeSpan.FromDays(7).Ticks&&s.SurfaceKnown&&PracticeLapTracker.SameConditions(PracticeLapTracker.SampleRain(s),s.RainDetected,s.AverageWetness,s.MaximumWetness,rain,rainDetected,averageWetness,maximumWetness)&&PracticeLapTracker.Finite(s.LapSeconds)&&s.LapSeconds>=30&&s.LapSeconds<=900)kept.Add(s);
            // Fewer than three kept samples only reports the count; otherwise the median lap time
            // becomes the reference for dropping outliers.
            if(kept.Count<3){snapshot.Samples=kept.Count;return snapshot;}var times=new List<double>();foreach(var val in kept)times.Add(val.LapSeconds);double median=Median(times);var pace=new List<double>();var fuel=new List<double>();var energy=new List<double>();
            // A sample further from the median than 3 seconds or 2.5% of it, whichever is larger,
            // is dropped: median 100 s allows 3 s, median 200 s allows 5 s. Samples counts only
            // survivors, and pace uses only those run within 5 degrees of the current road
            // temperature.
            foreach(var s in kept){if(Math.Abs(s.LapSeconds-median)>Math.Max(3,median*.025))continue;snapshot.Samples++;if(s.RoadKnown&&PracticeLapTracker.Finite(road)&&PracticeLapTracker.Finite(s.RoadCelsius)&&Math.Abs(road-s.RoadCelsius)<=5)pace.Add(s.LapSeconds);
                // Fuel and energy count only when the sample's fuel factor matches the current
                // positive factor within 0.001 and usage lies above 0.01 and at most 100.
                if(PracticeLapTracker.Finite(fuelFactor)&&fuelFactor>0&&PracticeLapTracker.Finite(s.FuelFactor)&&Math.Abs(s.FuelFactor-fuelFactor)<=.001){if(PracticeLapTracker.Finite(s.FuelUsed)&&s.FuelUsed>.01&&s.FuelUsed<=100)fuel.Add(s.FuelUsed);if(PracticeLapTracker.Finite(s.EnergyUsed)&&s.EnergyUsed>.01&&s.EnergyUsed<=100)energy.Add(s.EnergyUsed);}} 
            // Each figure needs at least three values of its own, so pace can be set while fuel
            // stays unset.
            if(pace.Count>=3)snapshot.Pace=Median(pace);if(fuel.Count>=3)snapshot.Fuel=Median(fuel);if(energy.Count>=3)snapshot.Energy=Median(energy);
            // Status is set only when at least one figure is finite; the label is rain, rain of
            // unknown intensity, dry when maximum wetness is 0, or wet surface otherwise.
            if(PracticeLapTracker.Finite(snapshot.Pace)||PracticeLapTracker.Finite(snapshot.Fuel)||PracticeLapTracker.Finite(snapshot.Energy))snapshot.Status="PRACTICE STARTBASIS // "+(PracticeLapTracker.RainState(rain,rainDetected)==1?(PracticeLapTracker.Finite(rain)?"REGEN":"REGEN; INTENSITEIT ONBEKEND"):maximumWetness==0?"DROOG":"BAANVOCHT")+" // LAAG // COMPOUND NIET BEVESTIGD";
            return snapshot;
        }
        /// <summary>
        /// Sorts the caller's list in place and takes the middle value, or the mean of the two
        /// middle ones for an even count: 90, 92, 94, 100 gives 93. Callers here pass at least
        /// three values; an empty list would throw.
        /// </summary>
        private static double Median(List<double> values){values.Sort();int n=values.Count;return n%2==1?values[n/2]:(values[n/2-1]+values[n/2])/2;}
        /// <summary>
        /// Always copies the snapshot figures, but only fills fuel or energy per lap when the plan
        /// has no finite positive value, adding 3% and setting the matching seeded flag: a basis of
        /// 2.50 becomes 2.575.
        /// </summary>
        internal static void Apply(NativePlanAutomaticData data,PracticeLearningSnapshot seed){data.PracticeLearningSamples=seed.Samples;data.PracticeLearningStatus=seed.Status;data.PracticeReferenceLapSeconds=seed.Pace;data.PracticeBasisFuelPerLap=seed.Fuel;data.PracticeBasisEnergyPerLap=seed.Energy;if((!PracticeLapTracker.Finite(data.FuelPerLap)||data.FuelPerLap<=0)&&PracticeLapTracker.Finite(seed.Fuel)){data.FuelPerLap=seed.Fuel*1.03;data.PracticeFuelSeeded=true;}if((!PracticeLapTracker.Finite(data.VirtualEnergyPerLap)||data.VirtualEnergyPerLap<=0)&&PracticeLapTracker.Finite(seed.Energy)){data.VirtualEnergyPerLap=seed.Energy*1.03;data.PracticeEnergySeeded=true;}}
    }
    /// <summary>
    /// A new profile gets a fresh id that is only written to disk when SaveName succeeds.
    /// </summary>
    public sealed class TeamMemberProfile {
        private readonly string file; public string MemberId { get; private set; } public string Name { get; private set; }
        /// <summary>
        /// An existing file over 4096 bytes, with keys other than exactly id and name, or with an
        /// id that is not 32 lowercase hex digits throws FormatException; a missing file yields a
        /// new id of the same 32-digit form and an empty name.
        /// </summary>
        public TeamMemberProfile(string directory){file=Path.Combine(directory,"planner-member.json");if(File.Exists(file)){if(new FileInfo(file).Length>4096)throw new FormatException("Lidprofiel ongeldig");var d=new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(file));if(d==null||d.Count!=2||!d.ContainsKey("id")||!d.ContainsKey("name")||!Regex.IsMatch(d["id"]??"","\\A[a-f0-9]{32}\\z"))throw new FormatException("Lidprofiel ongeldig");MemberId=d["id"];Name=ValidateName(d["name"]);}else{MemberId=Guid.NewGuid().ToString("N");Name=string.Empty;}}
        /// <summary>
        /// The 80-character limit applies before trimming, and any control character rejects the
        /// name; the returned value is trimmed.
        /// </summary>
        public static string ValidateName(string value){if(value==null||value.Length>80||string.IsNullOrWhiteSpace(value))throw new ArgumentException("Vul je eigen coureursnaam in (maximaal 80 tekens).");foreach(char c in value)if(char.IsControl(c))throw new ArgumentException("Coureursnaam bevat ongeldige tekens.");return value.Trim();}
        /// <summary>
        /// Writes a uniquely named temporary file first, then replaces or moves it over the
        /// profile, so a failed write leaves the old file intact; Name changes only after the swap,
        /// and the finally block removes any leftover temporary file.
        /// </summary>
        public void SaveName(string value){string clean=ValidateName(value);string tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";Directory.CreateDirectory(Path.GetDirectoryName(file));try{File.WriteAllText(tmp,new JavaScriptSerializer().Serialize(new Dictionary<string,string>{{"id",MemberId},{"name",clean}}),new UTF8Encoding(false));if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);Name=clean;}finally{if(File.Exists(tmp))File.Delete(tmp);}}
        /// <summary>
        /// Accepts 8 to 128 characters. A code already 64 hex digits is only lowercased; anything
        /// else is hashed with SHA-256 to 64 lowercase hex digits, so every result has that form.
        /// The UTF-8 copy of the code is zeroed afterwards.
        /// </summary>
        public static string TeamToken(string code){if(string.IsNullOrWhiteSpace(code)||code.Length<8||code.Length>128)throw new ArgumentException("Geldige teamcode ontbreekt.");if(Regex.IsMatch(code,"\\A[a-fA-F0-9]{64}\\z"))return code.ToLowerInvariant();var bytes=Encoding.UTF8.GetBytes(code);try{using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",string.Empty).ToLowerInvariant();}finally{Array.Clear(bytes,0,bytes.Length);}}
        /// <summary>
        /// Throws while the name is still empty, as for a fresh profile, so a name must be saved
        /// before this JSON can be built.
        /// </summary>
        public string AccessDocument(string eventId,string teamId,string token){ValidateName(Name);return new JavaScriptSerializer().Serialize(new Dictionary<string,string>{{"eventId",eventId},{"teamId",teamId},{"token",token},{"memberId",MemberId},{"name",Name}});}
    }
    /// <summary>
    /// Stores the team access code encrypted with Windows DPAPI for the current user, behind a
    /// fixed header, in one file capped at 4096 bytes.
    /// </summary>
    public sealed class TeamPitwallCredentialVault {
        public const string FileName="team-access.bin";
        private const int MinimumCodeCharacters=8;
        private const int MaximumCodeCharacters=128;
        private const int MaximumFileBytes=4096;
        /// <summary>
        /// Marker written before the encrypted payload; TryLoad rejects files that do not start
        /// with it.
        /// </summary>
        private static readonly byte[] Header={0x52,0x43,0x32,0x54,0x50,0x01};
        /// <summary>
        /// Passed to both Protect and Unprotect; both must use the same value for decryption to
        /// succeed.
        /// </summary>
        private static readonly byte[] AdditionalEntropy={0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00};
        private readonly string _file;
        private readonly string _temporary;
        private readonly IModuleLogger _logger;
        /// <summary>
        /// Strict UTF-8 without a byte order mark; invalid bytes throw DecoderFallbackException,
        /// which TryLoad treats as an unreadable file.
        /// </summary>
        private readonly Encoding _utf8=new UTF8Encoding(false,true);

        /// <summary>
        /// The file and its temporary sibling are both resolved under the full configuration path,
        /// and construction fails if either would leave it.
        /// </summary>
        public TeamPitwallCredentialVault(string configurationDirectory,IModuleLogger logger){
            if(string.IsNullOrWhiteSpace(configurationDirectory))
                throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.","configurationDirectory");
            var root=Path.GetFullPath(configurationDirectory);
            _file=SafeChild(root,FileName);
            _temporary=SafeChild(root,"team-access.bin.new");
            _logger=logger;
        }
        public bool Exists{get{return File.Exists(_file);}}
        /// <summary>
        /// Encrypts, prefixes the header, writes the temporary file with write-through and a flush
        /// to disk, then swaps it into place. Every buffer is zeroed and the temporary file removed
        /// on all paths, even when encryption or the write throws.
        /// </summary>
        public void Save(string accessCode){
            ValidateAccessCode(accessCode);byte[] clear=null;byte[] protectedPayload=null;byte[] document=null;
            try{
                clear=_utf8.GetBytes(accessCode);
                protectedPayload=ProtectedData.Protect(clear,AdditionalEntropy,DataProtectionScope.CurrentUser);
                document=new byte[Header.Length+protectedPayload.Length];
                Buffer.BlockCopy(Header,0,document,0,Header.Length);
                Buffer.BlockCopy(protectedPayload,0,document,Header.Length,protectedPayload.Length);
                // Checked before writing, so TryLoad, which rejects files over 4096 bytes, can
                // read back whatever Save wrote.
                if(document.Length>MaximumFileBytes)
                    throw new InvalidDataException("De beveiligde Team Pitwall-toegang is onverwacht groot.");
                var directory=Path.GetDirectoryName(_file);
                Directory.CreateDirectory(directory);
                using(var output=new FileStream(_temporary,FileMode.Create,FileAccess.Write,FileShare.None,MaximumFileBytes,FileOptions.WriteThrough)){
                    output.Write(document,0,document.Length);output.Flush(true);
                }
                // Replace is used when a file exists, ignoring metadata errors; Move handles the
                // first save.
                if(File.Exists(_file))File.Replace(_temporary,_file,null,true);
                else File.Move(_temporary,_file);
            }finally{
                Clear(clear);Clear(protectedPayload);Clear(document);
                TryDeleteTemporary();
            }
        }
        /// <summary>
        /// Returns false with a warning for a wrongly sized or unmarked file and for expected read,
        /// decryption, decoding or validation failures, and false silently when no file exists; any
        /// other exception propagates. Buffers are zeroed on every path.
        /// </summary>
        public bool TryLoad(out string accessCode){
            accessCode=null;byte[] document=null;byte[] protectedPayload=null;byte[] clear=null;
            try{
                if(!File.Exists(_file))return false;
                var length=new FileInfo(_file).Length;
                // The file must be longer than the header to hold any payload.
                if(length<=Header.Length||length>MaximumFileBytes){Warn("Beveiligde Team Pitwall-toegang is ongeldig en genegeerd.");return false;}
                document=File.ReadAllBytes(_file);
                if(!HasValidHeader(document)){Warn("Beveiligde Team Pitwall-toegang heeft een onbekend formaat.");return false;}
                protectedPayload=new byte[document.Length-Header.Length];
                Buffer.BlockCopy(document,Header.Length,protectedPayload,0,protectedPayload.Length);
                // With the CurrentUser scope, only the Windows user who saved the code can decrypt
                // it.
                clear=ProtectedData.Unprotect(protectedPayload,AdditionalEntropy,DataProtectionScope.CurrentUser);
                // The decoded code must pass the same checks as on save; a failure throws
                // ArgumentException, handled below as an expected failure.
                var candidate=_utf8.GetString(clear);ValidateAccessCode(candidate);
                accessCode=candidate;return true;
            }catch(Exception exception){
                if(!IsExpectedReadFailure(exception))throw;
                Warn("Beveiligde Team Pitwall-toegang kon niet door deze Windows-gebruiker worden gelezen.");
                return false;
            }finally{Clear(document);Clear(protectedPayload);Clear(clear);}
        }
        /// <summary>
        /// Removes the stored code and any leftover temporary file; missing files are skipped.
        /// </summary>
        public void Delete(){if(File.Exists(_file))File.Delete(_file);TryDeleteTemporary();}
        /// <summary>
        /// Requires 8 to 128 characters, not all blank, with no control characters.
        /// </summary>
        private static void ValidateAccessCode(string accessCode){
            if(string.IsNullOrWhiteSpace(accessCode)||accessCode.Length<MinimumCodeCharacters||accessCode.Length>MaximumCodeCharacters)
                throw new ArgumentException("De Team Pitwall-toegang heeft een ongeldige lengte.","accessCode");
            for(int index=0;index<accessCode.Length;index++)
                if(char.IsControl(accessCode[index]))throw new ArgumentException("De Team Pitwall-toegang bevat ongeldige tekens.","accessCode");
        }
        private static bool HasValidHeader(byte[] document){
            if(document==null||document.Length<=Header.Length)return false;
            for(int index=0;index<Header.Length;index++)if(document[index]!=Header[index])return false;
            return true;
        }
        /// <summary>
        /// These are the exceptions TryLoad turns into a warning and false; ArgumentException
        /// covers a decoded code that fails validation.
        /// </summary>
        private static bool IsExpectedReadFailure(Exception exception){
            return exception is IOException || exception is UnauthorizedAccessException ||
                exception is CryptographicException || exception is DecoderFallbackException ||
                exception is ArgumentException;
        }
        /// <summary>
        /// Resolves the name against the root and requires the result to lie under the root plus a
        /// separator, ignoring case: with root C:\cfg, the name ..\x resolves to C:\x and throws.
        /// </summary>
        private static string SafeChild(string root,string fileName){
            var rootFull=Path.GetFullPath(root);
            var full=Path.GetFullPath(Path.Combine(rootFull,fileName));
            var prefix=rootFull.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+
                Path.DirectorySeparatorChar;
            if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Team Pitwall-toegangspad is onveilig.");
            return full;
        }
        private static void Clear(byte[] value){if(value!=null)Array.Clear(value,0,value.Length);}
        /// <summary>
        /// Cleanup failures are logged and swallowed, so an exception already leaving Save is not
        /// replaced.
        /// </summary>
        private void TryDeleteTemporary(){try{if(File.Exists(_temporary))File.Delete(_temporary);}catch{Warn("Tijdelijk Team Pitwall-toegangsbestand kon niet worden opgeruimd.");}}
        /// <summary>
        /// Logging is skipped when no logger was given.
        /// </summary>
        private void Warn(string message){if(_logger!=null)_logger.Warning(message);}
    }

    /// <summary>
    /// Persists the minimum driver minutes as a small versioned JSON file; reading falls back to 0
    /// on any problem.
    /// </summary>
    internal sealed class TeamPitwallDriverShareSettingsStore {
        internal const string FileName="driver-share-settings.json";
        private const int MaximumFileBytes=1024;
        private readonly string _file;
        /// <summary>
        /// Serializer limits match the file cap and the flat document shape.
        /// </summary>
        private readonly JavaScriptSerializer _json=new JavaScriptSerializer{MaxJsonLength=MaximumFileBytes,RecursionLimit=3};

        internal TeamPitwallDriverShareSettingsStore(string configurationDirectory){
            if(string.IsNullOrWhiteSpace(configurationDirectory))
                throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.","configurationDirectory");
            var root=Path.GetFullPath(configurationDirectory);_file=SafeChild(root,FileName);
        }
        /// <summary>
        /// Returns 0 for a missing, empty or oversized file, a schema other than 1, minutes outside
        /// 0 to 360, or any exception while reading or parsing.
        /// </summary>
        internal double Load(){
            try{
                if(!File.Exists(_file))return 0;
                var info=new FileInfo(_file);
                if(info.Length<=0||info.Length>MaximumFileBytes)return 0;
                var document=_json.Deserialize<SettingsDocument>(File.ReadAllText(_file,Encoding.UTF8));
                return document!=null&&document.SchemaVersion==1&&ValidMinutes(document.MinimumDriverMinutes)
                    ?document.MinimumDriverMinutes:0;
            }catch{return 0;}
        }
        /// <summary>
        /// Rejects values outside 0 to 360, rounds to one decimal (45.26 becomes 45.3), and writes
        /// through a temporary file with write-through before replacing or moving it into place.
        /// </summary>
        internal void Save(double minutes){
            if(!ValidMinutes(minutes))throw new InvalidDataException("Minimumrijtijd moet tussen 0 en 360 minuten staan.");
            var directory=Path.GetDirectoryName(_file);Directory.CreateDirectory(directory);
            var payload=_json.Serialize(new SettingsDocument{SchemaVersion=1,MinimumDriverMinutes=Math.Round(minutes,1)});
            var bytes=new UTF8Encoding(false).GetBytes(payload);
            // Kept within the same cap Load enforces, so a saved file can be read back.
            if(bytes.Length>MaximumFileBytes)throw new InvalidDataException("Rijtijdinstelling is onverwacht groot.");
            var temporary=SafeChild(directory,"driver-share-settings.json.new");
            using(var output=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){
                output.Write(bytes,0,bytes.Length);output.Flush(true);
            }
            if(File.Exists(_file))File.Replace(temporary,_file,null,true);else File.Move(temporary,_file);
        }
        /// <summary>
        /// The same range serves saving and loading, with 0 and 360 included.
        /// </summary>
        private static bool ValidMinutes(double value){return !double.IsNaN(value)&&!double.IsInfinity(value)&&value>=0&&value<=360;}
        private static string SafeChild(string root,string name){
            var rootFull=Path.GetFullPath(root);var full=Path.GetFullPath(Path.Combine(rootFull,name));
            var prefix=rootFull.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
            if(!full.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Team Pitwall-configuratiepad is onveilig.");return full;
        }
        /// <summary>
        /// Load accepts only SchemaVersion 1.
        /// </summary>
        private sealed class SettingsDocument {public int SchemaVersion{get;set;} public double MinimumDriverMinutes{get;set;}}
    }
}
