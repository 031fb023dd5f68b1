/*
 * Shares live race telemetry and leaderboard snapshots with a team server over a WebSocket, and
 * keeps the packets that the server sends back for callers to collect. Callers hand in snapshots
 * through Offer. A background Run task, launched by Start, publishes them roughly every 250 ms
 * while ReceiveLoop stores incoming DATA and CARS packets for TakeDataPacket and TakeCarsPacket.
 * All shared fields are guarded by one lock. A generation counter ties each background task to the
 * Start call that launched it, so a Stop or a later Start makes older tasks leave state alone.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    public sealed class OnlineTeamFeedWorker : MarshalByRefObject, IOnlineTeamFeedWorker
    {
        /// <summary>
        /// Single lock for every mutable field below; Run and ReceiveLoop read and write through it
        /// from pool threads while callers use the public members.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// cancellation is non-null only while a session runs, so it doubles as the Running flag.
        /// generation is bumped by every Start and Stop, and a task only writes shared state while
        /// its captured id still equals it. dataPacket and carsPacket hold the newest received
        /// packet until it is taken.
        /// </summary>
        private CancellationTokenSource cancellation; private string status = "Live teamfeed staat uit."; private ModuleTeamLiveSnapshot latestTelemetry; private ModuleTeamLeaderboardSnapshot latestCars; private string dataPacket, carsPacket; private long generation;
        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so a proxy held in another
        /// AppDomain keeps working for as long as the worker is used.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }
        public bool Running { get { lock (sync) return cancellation != null; } }
        public string Status { get { lock (sync) return status; } }
        /// <summary>
        /// Runs only in a non-default domain whose "DalroLia.TeamFeedNonce" slot holds exactly this
        /// nonce. TLS 1.2 is set here, before any connection is made.
        /// </summary>
        public void Initialize(string nonce) { if (AppDomain.CurrentDomain.IsDefaultAppDomain() || string.IsNullOrEmpty(nonce) || !string.Equals(AppDomain.CurrentDomain.GetData("DalroLia.TeamFeedNonce") as string, nonce, StringComparison.Ordinal)) throw new InvalidOperationException("Dedicated domain required"); System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
        /// <summary>
        /// All arguments are checked before Stop runs, so an invalid call throws and leaves any
        /// current session untouched. Ids must be up to 64 characters of letters, digits, '_', '.'
        /// or '-'. The token must be 64 lowercase hex characters. expiresUtc must be UTC and fall
        /// within the next 24 hours. The new token source and generation id are captured by Run, so
        /// a Run task from an earlier Start cannot use them.
        /// </summary>
        public void Start(string eventId,string teamId,string token,DateTime expiresUtc,string nodeId)
        { if(!SafeId(eventId,64)||!SafeId(teamId,64)||!SafeId(nodeId,64)||!Sha256(token)||expiresUtc.Kind!=DateTimeKind.Utc||expiresUtc<=DateTime.UtcNow||expiresUtc>DateTime.UtcNow.AddHours(24))throw new ArgumentException("Ongeldige live teamtoegang"); Stop(); lock(sync){CancellationTokenSource own=new CancellationTokenSource();cancellation=own;long id=++generation;status="Live teamfeed verbinden...";Task.Run(()=>Run(eventId,teamId,token,expiresUtc,nodeId,own,id));} }
        /// <summary>
        /// Cancels the running task and clears both outgoing snapshots and both received packets.
        /// Bumping generation first means the cancelled Run's finally block finds a mismatched id
        /// and does not overwrite this status.
        /// </summary>
        public void Stop() { lock (sync) { generation++; if (cancellation != null) cancellation.Cancel(); cancellation = null; latestTelemetry=null; latestCars=null; dataPacket=carsPacket=null; status = "Live teamfeed staat uit."; } }
        /// <summary>
        /// Ignored while stopped. Each snapshot is checked on its own, and an invalid one does not
        /// replace the last valid one, so the loop may keep working from an older snapshot.
        /// </summary>
        public void Offer(ModuleTeamLiveSnapshot telemetry,ModuleTeamLeaderboardSnapshot cars) { lock(sync){ if(cancellation==null)return; if(ValidTelemetry(telemetry))latestTelemetry=telemetry; if(ValidCars(cars))latestCars=cars; } }
        /// <summary>
        /// Consume-once read: returns the newest received DATA packet, or null if none has arrived
        /// since the last call.
        /// </summary>
        public string TakeDataPacket() { lock(sync){ string value=dataPacket; dataPacket=null; return value; } }
        public string TakeCarsPacket() { lock(sync){ string value=carsPacket; carsPacket=null; return value; } }
        /// <summary>
        /// One connection attempt from connect to teardown. The outcome is reported only through
        /// status, and there is no retry in this method.
        /// </summary>
        private async Task Run(string eventId,string teamId,string token,DateTime expiresUtc,string nodeId,CancellationTokenSource own,long id)
        {
            // Status used when no exception sets a different one.
            string last="Live teamfeed opnieuw verbinden."; try{
             // Cancels the whole session when the access window ends.
             own.CancelAfter(expiresUtc-DateTime.UtcNow);
             // Connecting must finish within 5 seconds, and Stop or expiry also aborts it through
             // the linked token. The server address comes from an environment variable, with a
             // fixed fallback.
             using(ClientWebSocket socket=new ClientWebSocket()){ socket.Options.SetRequestHeader("Origin","https://team.pitwall.example"); socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(10); using(CancellationTokenSource connectTime=CancellationTokenSource.CreateLinkedTokenSource(own.Token)){connectTime.CancelAfter(5000);await socket.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("DALROLIA_TEAM_SERVER") ?? "wss://team.pitwall.example/team"),connectTime.Token).ConfigureAwait(false);}
             // Shared JSON fields are built by concatenation without escaping. This yields valid
             // JSON because Start has already limited ids to [A-Za-z0-9_.-] and the token to hex,
             // so no quote or backslash can appear.
             string common="\"version\":3,\"eventId\":\""+eventId+"\",\"teamId\":\""+teamId+"\",\"carId\":\"player\",\"nodeId\":\""+nodeId+"\",\"role\":\"AUTO\",\"token\":\""+token+"\"";
             // The first message after AUTH must have type WELCOME; anything else ends the attempt
             // before any data is published.
             await Send(socket,"{\"type\":\"AUTH\","+common+"}",own.Token).ConfigureAwait(false); string welcome=await Receive(socket,own.Token).ConfigureAwait(false); if(!Type(welcome,"WELCOME"))throw new InvalidOperationException("AUTH"); SetStatus(id,"Live teamfeed verbonden; wachten op LMU.");
             // Receiving runs as a separate task alongside the send loop below. sequence numbers
             // both packet kinds from one counter. The lastSent values hold snapshot timestamps
             // rather than send times.
             Task receive=ReceiveLoop(socket,eventId,teamId,token,own,id); long sequence=0; DateTime lastSent=DateTime.MinValue,lastCarsSent=DateTime.MinValue,lastActivity=DateTime.UtcNow;
             // Each pass publishes telemetry and cars independently. A snapshot older than 3 s but
             // no older than 600 s is republished as a held copy stamped now. For example, a
             // snapshot 5 s old becomes a held copy aged 0 s, which passes Fresh and is newer than
             // lastSent. Past 600 s nothing is sent. A PING goes out once 10 s pass without a
             // publish.
             while(!own.IsCancellationRequested&&DateTime.UtcNow<expiresUtc){ ModuleTeamLiveSnapshot t;ModuleTeamLeaderboardSnapshot cars;lock(sync){t=latestTelemetry;cars=latestCars;} DateTime now=DateTime.UtcNow; bool sent=false; ModuleTeamLiveSnapshot publishTelemetry=t; if(ValidTelemetry(t)&&!Fresh(t.TimestampUtc,now)&&(now-t.TimestampUtc).TotalSeconds<=600)publishTelemetry=HeldTelemetry(t,now); if(ValidTelemetry(publishTelemetry)&&publishTelemetry.TimestampUtc>lastSent&&Fresh(publishTelemetry.TimestampUtc,now)){long sq=++sequence;string pkt=DataPacket(publishTelemetry,eventId,teamId,token,nodeId,sq);await Publish(socket,common,"DATA",sq,publishTelemetry.TimestampUtc,pkt,own.Token).ConfigureAwait(false);lastSent=publishTelemetry.TimestampUtc;sent=true;} ModuleTeamLeaderboardSnapshot publishCars=cars; if(ValidCars(cars)&&!Fresh(cars.TimestampUtc,now)&&(now-cars.TimestampUtc).TotalSeconds<=600)publishCars=HeldCars(cars,now); if(ValidCars(publishCars)&&publishCars.TimestampUtc>lastCarsSent&&Fresh(publishCars.TimestampUtc,now)){long sq=++sequence;string pkt=CarsPacket(publishCars,eventId,teamId,token,nodeId,sq);await Publish(socket,common,"CARS",sq,publishCars.TimestampUtc,pkt,own.Token).ConfigureAwait(false);lastCarsSent=publishCars.TimestampUtc;sent=true;} if(sent){lastActivity=now;SetStatus(id,"Live LMU-data wordt met het team gedeeld.");}else if((now-lastActivity).TotalSeconds>=10){await Send(socket,"{\"type\":\"PING\",\"version\":3}",own.Token).ConfigureAwait(false);lastActivity=now;}
             // Waits 250 ms or until the receive task ends. WhenAny does not throw when the delay
             // is cancelled, so the cancellation check afterwards ends the loop. If the receive
             // task ended, awaiting it rethrows its error, or RECEIVE is thrown when it simply
             // returned.
             Task completed=await Task.WhenAny(receive,Task.Delay(250,own.Token)).ConfigureAwait(false); if(completed==receive){ await receive.ConfigureAwait(false); throw new InvalidOperationException("RECEIVE"); } own.Token.ThrowIfCancellationRequested(); }
            }}
            catch(OperationCanceledException){last=DateTime.UtcNow>=expiresUtc?"Live teamtoegang verlopen.":own.IsCancellationRequested?"Live teamfeed gestopt.":"Live teamfeed weggevallen; opnieuw verbinden.";}
            catch{last="Live teamfeed weggevallen; opnieuw verbinden.";}
            finally{lock(sync)if(generation==id){cancellation=null;latestTelemetry=null;latestCars=null;status=last;}own.Dispose();}
        }
        /// <summary>
        /// Drops silently, rather than failing on, any message that is not a FEED, is not of
        /// dataType DATA or CARS, or has an oversized or undecodable payload (over 700000 Base64
        /// characters, over 512 KiB decoded, or invalid UTF-8). It also drops packets from outside
        /// this event, team or token. It returns once a newer Start or Stop has replaced this
        /// session. The status becomes "received" only if it does not already say data is being
        /// shared.
        /// </summary>
        private async Task ReceiveLoop(ClientWebSocket socket,string eventId,string teamId,string token,CancellationTokenSource own,long id)
        { while(!own.IsCancellationRequested){ string json=await Receive(socket,own.Token).ConfigureAwait(false); if(!Type(json,"FEED"))continue; string type=JsonText(json,"dataType"),packet,raw;if((type!="DATA"&&type!="CARS")||string.IsNullOrEmpty(packet=JsonText(json,"payload"))||packet.Length>700000)continue;try{byte[] payload=Convert.FromBase64String(packet);if(payload.Length>512*1024)continue;raw=new UTF8Encoding(false,true).GetString(payload);Array.Clear(payload,0,payload.Length);}catch{continue;} if(!PacketScope(raw,type,eventId,teamId,token))continue; lock(sync){if(cancellation!=own||generation!=id)return;if(type=="DATA")dataPacket=raw;else carsPacket=raw;if(status.IndexOf("gedeeld",StringComparison.Ordinal)<0)status="Live teamdata ontvangen.";} } }
        /// <summary>
        /// Dividing the tick difference by 10000 turns 100-nanosecond ticks into whole
        /// milliseconds. The inner packet travels Base64-encoded inside the JSON payload field.
        /// </summary>
        private static Task Publish(ClientWebSocket socket,string common,string dataType,long sequence,DateTime timestampUtc,string packet,CancellationToken token) { long ms=(timestampUtc.Ticks-621355968000000000L)/10000L; return Send(socket,"{\"type\":\"PUBLISH\","+common+",\"dataType\":\""+dataType+"\",\"sequence\":"+sequence.ToString(CultureInfo.InvariantCulture)+",\"timestamp\":"+ms.ToString(CultureInfo.InvariantCulture)+",\"payload\":\""+B64(packet)+"\"}",token); }
        /// <summary>
        /// Builds a pipe-separated record whose meaning is purely positional. Free text is
        /// Base64-encoded so it cannot contain '|'. Missing numbers become "-1", and some positions
        /// carry fixed values. PacketScope on the receiving side needs at least 33 fields and
        /// checks fields 0 to 3 and 5.
        /// </summary>
        private static string DataPacket(ModuleTeamLiveSnapshot value,string eventId,string teamId,string token,string node,long sequence) {
            // An unknown EngineerFuelLockVerified is sent as an empty field, and TotalLaps is
            // clamped to zero or more. Adding, removing or reordering entries shifts every later
            // field for receivers.
            return string.Join("|",new[]{"DATA","1",eventId,teamId,value.DriverConfirmedByScoring?"active-driver":"observer",token,node,sequence.ToString(CultureInfo.InvariantCulture),value.TimestampUtc.Ticks.ToString(CultureInfo.InvariantCulture),B64(value.DriverName),B64(value.TrackName),B64(value.CarName),B64(value.SessionType),value.GameRunning?"1":"0",value.LiveTelemetry?"1":"0",Number(value.SpeedKmh),Number(0),B64(string.Empty),Number(value.FuelLitres),Number(value.FuelPerLap),Number(value.SessionTimeLeftSeconds),Number(value.LastLapSeconds),Number(value.BestLapSeconds),Number(-1),Number(-1),Number(0),value.InPitLane?"1":"0",B64(value.TractionControl),B64(value.AbsLevel),B64(value.CurrentLap.HasValue?value.CurrentLap.Value.ToString(CultureInfo.InvariantCulture):string.Empty),B64(value.TractionControlCut),B64(value.TractionControlSlip),Number(value.BrakeBiasPercent),Number(value.AirCelsius),Number(value.RoadCelsius),Number(value.RainPercent),Number(value.WindKmh),B64(value.TrackGrip),B64(value.SessionStatus),B64(value.WeatherForecast),value.CurrentSector.HasValue?value.CurrentSector.Value.ToString(CultureInfo.InvariantCulture):"-1",Number(value.Sector1LastSeconds),Number(value.Sector2LastSeconds),Number(value.Sector3LastSeconds),Number(value.Sector1BestSeconds),Number(value.Sector2BestSeconds),Number(value.Sector3BestSeconds),Number(value.BrakeFrontLeftC),Number(value.BrakeFrontRightC),Number(value.BrakeRearLeftC),Number(value.BrakeRearRightC),Number(value.TyreTemperatureFrontLeftC),Number(value.TyreTemperatureFrontRightC),Number(value.TyreTemperatureRearLeftC),Number(value.TyreTemperatureRearRightC),B64(value.TyrePressureUnit),Number(value.TyrePressureFrontLeft),Number(value.TyrePressureFrontRight),Number(value.TyrePressureRearLeft),Number(value.TyrePressureRearRight),Number(value.TyreWearFrontLeftRaw),Number(value.TyreWearFrontRightRaw),Number(value.TyreWearRearLeftRaw),Number(value.TyreWearRearRightRaw),Number(value.DamagePercent),B64(value.EngineerStrategyState),B64(value.EngineerPitWindowStatus),B64(value.EngineerPitWindowState),B64(value.EngineerBrakeState),B64(value.EngineerTyreState),B64(value.EngineerTyreAttentionWheel),Number(value.EngineerFuelLapsRemaining),Number(value.EngineerEnergyLapsRemaining),Number(value.EngineerRaceLapsRemaining),B64(value.TrackMapGeometry),B64(value.EngineerTyreFrontLeftStatus),B64(value.EngineerTyreFrontRightStatus),B64(value.EngineerTyreRearLeftStatus),B64(value.EngineerTyreRearRightStatus),Number(value.VirtualEnergyPercent),Number(value.VirtualEnergyPerLap),Number(value.VirtualEnergyLapsRemaining),B64(value.EngineerStrategyStatus),B64(value.EngineerStrategyDetail),B64(value.EngineerPitWindowLimitingResource),Number(value.EngineerPitWindowStintLaps),Number(value.EngineerPitWindowReferenceLapSeconds),B64(value.EngineerFuelLockState),Number(value.EngineerFuelLockTargetPercent),Number(value.EngineerFuelLockTargetLitres),Number(value.EngineerFuelLockAddLitres),Number(value.EngineerFuelLockVirtualEnergyPercent),Number(value.EngineerFuelLockReservePercent),value.EngineerFuelLockVerified.HasValue?(value.EngineerFuelLockVerified.Value?"1":"0"):string.Empty,B64(value.EngineerFuelLockStatus),Number(value.MaxFuelLitres),(value.TotalLaps.HasValue?Math.Max(0,value.TotalLaps.Value):0).ToString(CultureInfo.InvariantCulture),B64(value.LmuStrategyHistory),Number(value.LmuStrategyEstimateTotalSeconds),Number(value.LmuStrategyEstimateNormalSeconds),Number(value.LmuStrategyEstimateDamageSeconds),Number(value.LmuStrategyEstimatePenaltySeconds),Number(value.FuelUsageMultiplier),Number(value.TyreWearMultiplier),B64(value.LmuPlanningModel)});
        }
        /// <summary>
        /// Each car becomes comma-separated fields, and cars are joined with ';'. Null cars are
        /// skipped, and negative positions and laps are clamped to 0. The header has the same
        /// layout as DATA with role "player", so PacketScope's 10-field minimum is met.
        /// </summary>
        private static string CarsPacket(ModuleTeamLeaderboardSnapshot value,string eventId,string teamId,string token,string node,long sequence)
        { var cars=new List<string>(); foreach(ModuleTeamLeaderboardCar car in value.Cars){ if(car==null)continue; cars.Add(string.Join(",",new[]{B64(car.Driver),B64(car.Team),B64(car.Car),B64(car.Number),Math.Max(0,car.Position).ToString(CultureInfo.InvariantCulture),Math.Max(0,car.ClassPosition).ToString(CultureInfo.InvariantCulture),Math.Max(0,car.CurrentLap??0).ToString(CultureInfo.InvariantCulture),Number(car.LastLapSeconds),Number(car.BestLapSeconds),Number(car.GapToLeaderSeconds),Number(car.TrackPositionPercent),car.InPitLane?"1":"0",car.IsPlayer?"1":"0",B64(car.ClassName)}));} return string.Join("|",new[]{"CARS","1",eventId,teamId,"player",token,node,sequence.ToString(CultureInfo.InvariantCulture),value.TimestampUtc.Ticks.ToString(CultureInfo.InvariantCulture),string.Join(";",cars.ToArray())}); }
        /// <summary>
        /// Accepts either a live snapshot (game and telemetry both running) or a held one as
        /// produced by HeldTelemetry, recognised by its exact SessionStatus text. Names must be
        /// non-blank, within length limits and free of control characters. Strategy seconds must
        /// lie in 0 to 1800, and multipliers in 0 to 10, when present.
        /// </summary>
        private static bool ValidTelemetry(ModuleTeamLiveSnapshot value) { bool live=value!=null&&value.GameRunning&&value.LiveTelemetry; bool held=value!=null&&!value.GameRunning&&!value.LiveTelemetry&&string.Equals(value.SessionStatus,"LMU MENU / DATA VASTGEHOUDEN",StringComparison.Ordinal); return value!=null&&value.TimestampUtc.Kind==DateTimeKind.Utc&&(live||held)&&SafeText(value.TrackName,256)&&SafeText(value.DriverName,256)&&SafeText(value.CarName,256)&&SafeText(value.SessionType,40)&&SafeOptionalText(value.LmuStrategyHistory,4096)&&SafeSeconds(value.LmuStrategyEstimateTotalSeconds)&&SafeSeconds(value.LmuStrategyEstimateNormalSeconds)&&SafeSeconds(value.LmuStrategyEstimateDamageSeconds)&&SafeSeconds(value.LmuStrategyEstimatePenaltySeconds)&&SafeUsageMultiplier(value.FuelUsageMultiplier)&&SafeUsageMultiplier(value.TyreWearMultiplier)&&SafeOptionalText(value.LmuPlanningModel,4096); }
        /// <summary>
        /// Copies every readable and writable property by reflection, then marks the copy as not
        /// running with the held status text so it still satisfies ValidTelemetry.
        /// </summary>
        private static ModuleTeamLiveSnapshot HeldTelemetry(ModuleTeamLiveSnapshot source,DateTime timestampUtc){ if(source==null)return null; ModuleTeamLiveSnapshot copy=new ModuleTeamLiveSnapshot(); foreach(System.Reflection.PropertyInfo p in typeof(ModuleTeamLiveSnapshot).GetProperties()) if(p.CanRead&&p.CanWrite)p.SetValue(copy,p.GetValue(source,null),null); copy.TimestampUtc=timestampUtc;copy.GameRunning=false;copy.LiveTelemetry=false;copy.SessionStatus="LMU MENU / DATA VASTGEHOUDEN";return copy; }
        /// <summary>
        /// The held copy shares the source's Cars list rather than copying it.
        /// </summary>
        private static ModuleTeamLeaderboardSnapshot HeldCars(ModuleTeamLeaderboardSnapshot source,DateTime timestampUtc){ return source==null?null:new ModuleTeamLeaderboardSnapshot{TimestampUtc=timestampUtc,Cars=source.Cars}; }
        /// <summary>
        /// Requires a UTC timestamp and between 1 and 64 cars.
        /// </summary>
        private static bool ValidCars(ModuleTeamLeaderboardSnapshot value){return value!=null&&value.TimestampUtc.Kind==DateTimeKind.Utc&&value.Cars!=null&&value.Cars.Count>0&&value.Cars.Count<=64;}
        /// <summary>
        /// Age must lie within -1 to 3 seconds inclusive, so a 1-second clock lead is tolerated.
        /// For example, an age of 3.2 s fails and 2.9 s passes.
        /// </summary>
        private static bool Fresh(DateTime timestamp,DateTime now){double age=(now-timestamp).TotalSeconds;return age>=-1&&age<=3;}
        /// <summary>
        /// Writes are skipped for a task whose generation has been superseded.
        /// </summary>
        private void SetStatus(long id,string value){lock(sync) if(generation==id)status=value;}
        /// <summary>
        /// The token field is compared case-insensitively, while the other fields must match
        /// exactly. Field 4, the role, is not checked.
        /// </summary>
        private static bool PacketScope(string packet,string type,string eventId,string teamId,string token){string[] p=(packet??string.Empty).Split('|');return p.Length>=(type=="DATA"?33:10)&&p[0]==type&&p[1]=="1"&&p[2]==eventId&&p[3]==teamId&&string.Equals(p[5],token,StringComparison.OrdinalIgnoreCase);}
        /// <summary>
        /// Matches only a quoted string value and returns empty when it is absent. A value
        /// containing an escaped quote would be cut short.
        /// </summary>
        private static string JsonText(string json,string name){var m=System.Text.RegularExpressions.Regex.Match(json??string.Empty,"\""+name+"\"\\s*:\\s*\"([^\"]*)\"");return m.Success?m.Groups[1].Value:string.Empty;}
        /// <summary>
        /// type is inserted into the pattern unescaped, so callers pass plain literal words.
        /// </summary>
        private static bool Type(string json,string type){return System.Text.RegularExpressions.Regex.IsMatch(json??string.Empty,"\"type\"\\s*:\\s*\""+type+"\"");}
        /// <summary>
        /// "R" formatting with the invariant culture round-trips the double exactly with a '.'
        /// separator. Null, NaN and infinity all become "-1".
        /// </summary>
        private static string Number(double? value){return value.HasValue&&!double.IsNaN(value.Value)&&!double.IsInfinity(value.Value)?value.Value.ToString("R",CultureInfo.InvariantCulture):"-1";}
        /// <summary>
        /// Null is encoded like an empty string, giving an empty field.
        /// </summary>
        private static string B64(string value){return Convert.ToBase64String(Encoding.UTF8.GetBytes(value??string.Empty));}
        /// <summary>
        /// Null, empty or whitespace-only text is rejected.
        /// </summary>
        private static bool SafeText(string value,int maximum){if(string.IsNullOrWhiteSpace(value)||value.Length>maximum)return false;foreach(char c in value)if(char.IsControl(c))return false;return true;}
        /// <summary>
        /// Unlike SafeText, null or empty passes, but whitespace-only text still goes through the
        /// length and control-character checks.
        /// </summary>
        private static bool SafeOptionalText(string value,int maximum){if(string.IsNullOrEmpty(value))return true;if(value.Length>maximum)return false;foreach(char c in value)if(char.IsControl(c))return false;return true;}
        private static bool SafeSeconds(double? value){return !value.HasValue||(!double.IsNaN(value.Value)&&!double.IsInfinity(value.Value)&&value.Value>=0&&value.Value<=1800);}
        private static bool SafeUsageMultiplier(double? value){return !value.HasValue||(!double.IsNaN(value.Value)&&!double.IsInfinity(value.Value)&&value.Value>=0&&value.Value<=10);}
        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline cannot slip past as it could
        /// with $.
        /// </summary>
        private static bool SafeId(string value,int maximum){return !string.IsNullOrWhiteSpace(value)&&value.Length<=maximum&&System.Text.RegularExpressions.Regex.IsMatch(value,@"\A[A-Za-z0-9_.-]+\z");}
        /// <summary>
        /// Uppercase hex is rejected here even though PacketScope compares tokens
        /// case-insensitively.
        /// </summary>
        private static bool Sha256(string value){return System.Text.RegularExpressions.Regex.IsMatch(value??string.Empty,@"\A[a-f0-9]{64}\z");}
        /// <summary>
        /// Rejects messages over 700000 UTF-8 bytes before sending, and allows 5 seconds per send
        /// on top of the caller's token. The byte buffer is zeroed afterwards, even when sending
        /// fails.
        /// </summary>
        private static async Task Send(ClientWebSocket socket,string value,CancellationToken token)
        { byte[] bytes=Encoding.UTF8.GetBytes(value); if(bytes.Length>700000)throw new InvalidOperationException(); try{ using(CancellationTokenSource time=CancellationTokenSource.CreateLinkedTokenSource(token)){time.CancelAfter(5000);await socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,time.Token).ConfigureAwait(false);} } finally { Array.Clear(bytes,0,bytes.Length); } }
        /// <summary>
        /// The 15-second limit covers the whole message, not each fragment. A binary or close frame
        /// throws, as does a message that fills the 700000-byte buffer before its end. Strict UTF-8
        /// decoding throws on invalid bytes, and the buffer is zeroed in every case.
        /// </summary>
        private static async Task<string> Receive(ClientWebSocket socket,CancellationToken token)
        { byte[] bytes=new byte[700000]; int offset=0; try { using(CancellationTokenSource time=CancellationTokenSource.CreateLinkedTokenSource(token)){time.CancelAfter(15000); WebSocketReceiveResult result; do { if(offset==bytes.Length)throw new InvalidOperationException(); result=await socket.ReceiveAsync(new ArraySegment<byte>(bytes,offset,bytes.Length-offset),time.Token).ConfigureAwait(false); if(result.MessageType!=WebSocketMessageType.Text)throw new InvalidOperationException(); offset+=result.Count; } while(!result.EndOfMessage);}return new UTF8Encoding(false,true).GetString(bytes,0,offset); } finally { Array.Clear(bytes,0,bytes.Length); } }
    }
}
