/*
 * Keeps a live WebSocket link to a team stint-plan server and saves changes to the shared plan.
 * Start checks the access values and launches Run, which authenticates, polls with PLAN_GET and
 * keeps the newest PLAN_STATE text as Packet. Each Queue method hands its work to a background
 * task. That task opens its own socket, reads the current state, rebuilds the plan with one of the
 * static plan builders and sends PLAN_SAVE. The lock object sync guards all mutable fields, and
 * each session's CancellationTokenSource acts as its identity, so tasks from a replaced or stopped
 * session leave shared state untouched. editGate lets only one save run at a time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Transport.Preview {
 /// <summary>
 /// A remoting-capable worker. Callers poll Packet, Status, Running and ProposalOutcome instead of
 /// receiving callbacks.
 /// </summary>
 public sealed class NativePlanWorker : MarshalByRefObject, INativePlanWorker {
 private readonly object sync = new object();
 /// <summary>
 /// Shared by Edit, ApplyProposal, ApplyAutomaticPitEstimate and ApplyFinishReset, so saves never
 /// overlap and each reads the revision left by the previous save.
 /// </summary>
 private readonly SemaphoreSlim editGate = new SemaphoreSlim(1, 1);
 /// <summary>
 /// Non-null only while a session runs. Background tasks compare their captured source with this
 /// field to learn whether they still own the session.
 /// </summary>
 private CancellationTokenSource cancellation;
 private string status = "Stintplan niet verbonden";
 private string packet;
 private string proposalOutcome;
 /// <summary>
 /// Highest revision accepted into packet. It is -1 when no packet has been accepted, so any
 /// non-negative revision is taken first.
 /// </summary>
 private long packetRevision = -1L;
 private DateTime received;
 private DateTime expires;
 private string eventId, teamId, role, token, plannerToken, memberId, memberName;

 /// <summary>
 /// Returning null gives the remoting object an infinite lease, so its proxy does not expire while
 /// the host keeps using it.
 /// </summary>
 public override object InitializeLifetimeService() { return null; }

 /// <summary>
 /// Throws unless the code runs in a non-default AppDomain whose DalroLia.PlanNonce data equals the
 /// given non-empty nonce by ordinal comparison. After that check it restricts ServicePointManager
 /// to TLS 1.2.
 /// </summary>
 public void Initialize(string nonce) {
  if(AppDomain.CurrentDomain.IsDefaultAppDomain() || string.IsNullOrEmpty(nonce) ||
   !string.Equals(AppDomain.CurrentDomain.GetData("DalroLia.PlanNonce") as string, nonce, StringComparison.Ordinal))
   throw new InvalidOperationException("Dedicated domain required");
  ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
 }
 /// <summary>
 /// Returns the stored state only while a session runs, access has not expired and the last
 /// accepted packet is under 12 seconds old. Callers see null instead of stale data once polling
 /// stops.
 /// </summary>
 public string Packet { get { lock(sync) return cancellation != null && DateTime.UtcNow < expires && DateTime.UtcNow - received < TimeSpan.FromSeconds(12) ? packet : null; } }
 public string Status { get { lock(sync) return status; } }
 public bool Running { get { lock(sync) return cancellation != null; } }
 /// <summary>
 /// "decisionId|SAVED|revision", "decisionId|REJECTED|-1" or "decisionId|FAILED|-1" for the last
 /// proposal that finished; null before any.
 /// </summary>
 public string ProposalOutcome { get { lock(sync) return proposalOutcome; } }

 /// <summary>
 /// Two access modes exist. With no member id, a 64-hex planner token is required. With a member
 /// id, the planner token is not checked, but the id must be 32 lowercase hex characters and the
 /// name must be non-blank, at most 80 characters and free of control characters. The expiry must
 /// be a UTC time within the next 24 hours.
 /// </summary>
 public void Start(string eventValue, string teamValue, string roleValue, string tokenValue, string plannerTokenValue, DateTime expiry, string memberIdValue = null, string memberNameValue = null) {
  if(!Regex.IsMatch(eventValue ?? "",@"\A[A-Za-z0-9_.-]{1,64}\z") || !Regex.IsMatch(teamValue ?? "",@"\A[A-Za-z0-9_.-]{1,64}\z") ||
   !Regex.IsMatch(tokenValue ?? "",@"\A[a-f0-9]{64}\z") ||
   (memberIdValue == null && !Regex.IsMatch(plannerTokenValue ?? "",@"\A[a-f0-9]{64}\z")) ||
   (roleValue != "PITWALL" && roleValue != "DRIVER" && roleValue != "ENGINEER") ||
   expiry.Kind != DateTimeKind.Utc || expiry <= DateTime.UtcNow || expiry > DateTime.UtcNow.AddHours(24))
   throw new ArgumentException("Ongeldige plannertoegang");
  if(memberIdValue != null && (!Regex.IsMatch(memberIdValue,@"\A[a-f0-9]{32}\z") || string.IsNullOrWhiteSpace(memberNameValue) || memberNameValue.Length > 80 || Regex.IsMatch(memberNameValue,@"[\x00-\x1f\x7f]")))
   throw new ArgumentException("Ongeldig lidprofiel");
  // Cancels any earlier session before the new credentials are stored, so the old Run loop sees
  // that it no longer owns the session and exits.
  Stop();
  lock(sync) {
   eventId = eventValue; teamId = teamValue; role = roleValue; token = tokenValue; plannerToken = plannerTokenValue; expires = expiry; memberId = memberIdValue; memberName = memberNameValue;
   packetRevision = -1L;
   cancellation = new CancellationTokenSource();
   // Captured in a local so the task keeps its own source even after a later Start or Stop
   // replaces the field.
   var own = cancellation;
   status = "Stintplan verbinden...";
   Task.Run(() => Run(own));
  }
 }

 /// <summary>
 /// The regex whitelists every action EditedPlan understands, with numeric suffixes limited to
 /// fixed sets. For example, minutes-set-45, pit-set-180, driver-set-16 and fuel-set-42.5 pass,
 /// while minutes-set-50 fails. A true result means the edit was queued, not saved; the outcome
 /// shows up later in Status.
 /// </summary>
 public bool QueueEdit(string action, int index) {
  if(!Regex.IsMatch(action ?? "", @"\A(add|delete|driver-next|driver-set-(?:[1-9]|1[0-6])|minutes-down|minutes-up|minutes-set-(?:30|45|60|75|90|105|120|150)|pit-auto|pit-down|pit-up|pit-set-(?:0|30|45|60|75|90|120|180)|tyres-next|tyres-set-(?:none|(?:left|right|all)(?:-auto)?|all-(?:medium|wet|soft|hard|intermediate))|fuel-auto|fuel-set-(?:500(?:\.0)?|(?:[0-4]?\d{1,2})(?:\.\d)?)|energy-auto|energy-set-(?:100(?:\.0)?|(?:\d{1,2})(?:\.\d)?)|stock-down|stock-up|command-(?:box|save|push|normal))\z") || index < 0 || index > 100) return false;
  lock(sync) {
   var own = cancellation;
   // Refuses work once access has expired, even if the Run task has not yet been cancelled.
   if(own == null || DateTime.UtcNow >= expires) return false;
   status = "Wijziging opslaan...";
   Task.Run(() => Edit(action, index, own));
   return true;
  }
 }

 /// <summary>
 /// Range checks happen here, before any network work. currentIndex of -1 stands for a plan with no
 /// stints, and tyres must be one of none, left, right or all.
 /// </summary>
 public bool QueueProposal(long expectedRevision, int currentIndex, int suggestedStops, int suggestedMinutes, int suggestedPitSeconds, string suggestedDriver, string suggestedTyres, string decisionId) {
  if(expectedRevision < 0L || currentIndex < -1 || currentIndex > 99 || suggestedStops < 0 || suggestedStops > 99 || suggestedMinutes < 1 || suggestedMinutes > 240 || suggestedPitSeconds < 0 || suggestedPitSeconds > 1800 || (suggestedDriver ?? string.Empty).Length > 80 || Regex.IsMatch(suggestedDriver ?? string.Empty, @"[\x00-\x1f\x7f]") || (suggestedTyres != "none" && suggestedTyres != "left" && suggestedTyres != "right" && suggestedTyres != "all")) return false;
  lock(sync) {
   var own = cancellation;
   if(own == null || DateTime.UtcNow >= expires) return false;
   status = "Planvoorstel opslaan...";
   Task.Run(() => ApplyProposal(expectedRevision, currentIndex, suggestedStops, suggestedMinutes, suggestedPitSeconds, suggestedDriver, suggestedTyres, decisionId, own));
   return true;
  }
 }

 /// <summary>
 /// A false result means invalid arguments or no valid session. The estimate may still be skipped
 /// later if the target row is manual or already matches.
 /// </summary>
 public bool QueueAutomaticPitEstimate(long expectedRevision, int completedStintIndex, int estimatedPitSeconds, int sampleCount) {
  if(expectedRevision < 0L || completedStintIndex < -1 || completedStintIndex > 99 || estimatedPitSeconds < 1 || estimatedPitSeconds > 900 || sampleCount < 1 || sampleCount > 1000) return false;
  lock(sync) {
   var own = cancellation;
   if(own == null || DateTime.UtcNow >= expires) return false;
   status = "Automatische pittijd bijwerken...";
   Task.Run(() => ApplyAutomaticPitEstimate(expectedRevision, completedStintIndex, estimatedPitSeconds, sampleCount, own));
   return true;
  }
 }

 public bool QueueFinishReset(long expectedRevision) {
  if(expectedRevision < 0L) return false;
  lock(sync) {
   var own = cancellation;
   if(own == null || DateTime.UtcNow >= expires) return false;
   status = "Afgelopen race afsluiten...";
   Task.Run(() => ApplyFinishReset(expectedRevision, own));
   return true;
  }
 }

 /// <summary>
 /// Clears the credentials and cached state under the lock. Run's finally block then finds
 /// cancellation no longer equals its own source and leaves this status text alone.
 /// </summary>
 public void Stop() {
  lock(sync) {
   if(cancellation != null) cancellation.Cancel();
   cancellation = null; packet = null; packetRevision = -1L; proposalOutcome = null; status = "Stintplan niet verbonden";
   eventId = teamId = role = token = plannerToken = memberId = memberName = null;
  }
 }

 /// <summary>
 /// Checks the type field with a regex on the raw text, not a JSON parse, so a matching "type" pair
 /// anywhere in the message counts.
 /// </summary>
 private static bool Type(string value,string type) { return Regex.IsMatch(value ?? "","\"type\"\\s*:\\s*\""+type+"\""); }
 /// <summary>
 /// Takes the first code field whose value uses only uppercase letters and underscores, or an empty
 /// string when there is none.
 /// </summary>
 private static string ErrorCode(string value) { var match=Regex.Match(value ?? "","\"code\"\\s*:\\s*\"([A-Z_]+)\""); return match.Success ? match.Groups[1].Value : string.Empty; }
   /// <summary>
   /// Returns -1 when no revision field is found or the digits overflow a long, and
   /// AcceptPacketLocked discards such messages.
   /// </summary>
   private static long Revision(string value) { var match=Regex.Match(value ?? "","\"revision\"\\s*:\\s*(\\d+)"); long result; return match.Success && long.TryParse(match.Groups[1].Value,out result) ? result : -1L; }
   /// <summary>
   /// Caller must hold sync. Packets older than the cached one are dropped, and an equal revision
   /// is taken again to refresh the 12-second freshness window. For example, with packetRevision 7,
   /// revision 6 is ignored and revision 7 or 8 is stored. The saving-in-progress status is kept so
   /// a running edit's message stays visible.
   /// </summary>
   private void AcceptPacketLocked(string value,string acceptedStatus) {
    var revision=Revision(value);
    if(revision<0L || revision<packetRevision) return;
    packet=value; packetRevision=revision; received=DateTime.UtcNow;
    if(status!="Wijziging opslaan...") status=acceptedStatus;
   }
   private async Task Run(CancellationTokenSource own) {
   try {
    try {
     // Ties the whole session to the access expiry, so the connection ends by itself when the
     // planner access lapses.
     own.CancelAfter(expires-DateTime.UtcNow);
     var socket = await Connect(own.Token).ConfigureAwait(false);
     try {
      await Authenticate(socket, own.Token).ConfigureAwait(false);
      // Only member sessions announce themselves with PLAN_JOIN. The name is escaped because the
      // JSON is built by string concatenation.
      if(memberId!=null) await Send(socket,"{\"type\":\"PLAN_JOIN\",\"version\":3,\"token\":\""+token+"\",\"name\":\""+Escape(memberName)+"\"}", own.Token).ConfigureAwait(false);
      await Send(socket,GetRequest(), own.Token).ConfigureAwait(false);
      // Starts a receive and a 1.5-second timer together. When the timer wins, another PLAN_GET is
      // sent but the same receive is still awaited. Receive's own 8-second limit ends the loop
      // through an exception if the server goes quiet.
      while(!own.IsCancellationRequested) {
       var read=ReceiveState(socket, own.Token);
       var delay=Task.Delay(1500, own.Token);
       var complete=await Task.WhenAny(read,delay).ConfigureAwait(false);
       if(complete==delay) await Send(socket,GetRequest(), own.Token).ConfigureAwait(false);
       var state=await read.ConfigureAwait(false);
       // Returns without touching shared state if Stop or a new Start has replaced this session in
       // the meantime.
       lock(sync) { if(cancellation!=own) return; AcceptPacketLocked(state, "DalroLia-plan verbonden"); }
      }
     } finally { socket.Dispose(); }
    } catch { }
   } finally { lock(sync) if(cancellation==own) { cancellation=null; packet=null; status=DateTime.UtcNow>=expires?"Plannertoegang verlopen":"Planverbinding gestopt; verbind opnieuw"; } own.Dispose(); }
  }
 /// <summary>
 /// Uses a fresh socket per attempt and applies the action to the state just read, not to the
 /// cached Packet. A REVISION_CONFLICT on the first attempt triggers one retry against newer state.
 /// A conflict on the second attempt, or any other error code, ends with a failure status.
 /// </summary>
 private async Task Edit(string action, int index, CancellationTokenSource own) {
  // Makes sure editGate is released only when WaitAsync succeeded. A wait that is cancelled throws
  // before this flag is set.
  bool entered=false;
  try {
   try {
    await editGate.WaitAsync(own.Token).ConfigureAwait(false);
    entered=true;
    for(int attempt=0; attempt<2; attempt++) {
     var socket=await Connect(own.Token).ConfigureAwait(false);
     try {
      await Authenticate(socket,own.Token).ConfigureAwait(false);
      await Send(socket,GetRequest(),own.Token).ConfigureAwait(false);
      var state=await ReceiveState(socket,own.Token).ConfigureAwait(false);
      long revision;
      var next=EditedPlan(state,action,index,memberName,memberId,out revision);
      await Send(socket,"{\"type\":\"PLAN_SAVE\",\"version\":3,\"token\":\""+token+"\",\"revision\":"+revision+",\"plan\":"+next+"}",own.Token).ConfigureAwait(false);
      string response;
      // Skips messages of other types until the reply to PLAN_SAVE arrives. A null response marks
      // the conflict case that should be retried.
      while(true) {
       response=await Receive(socket,own.Token).ConfigureAwait(false);
       if(Type(response,"PLAN_STATE")) break;
       if(Type(response,"PLAN_ERROR") || Type(response,"ERROR")) {
        if(ErrorCode(response)=="REVISION_CONFLICT" && attempt==0) { response=null; break; }
        throw new InvalidOperationException(ErrorCode(response));
       }
      }
      if(response==null) continue;
      lock(sync) if(cancellation==own) { AcceptPacketLocked(response,"Plan opgeslagen"); status="Plan opgeslagen"; }
      return;
     } finally { socket.Dispose(); }
    }
    throw new InvalidOperationException("REVISION_CONFLICT");
   } catch(OperationCanceledException) when(own.IsCancellationRequested) { } catch(InvalidOperationException error) {
    lock(sync) if(cancellation==own) status=error.Message=="REVISION_CONFLICT"?"Teamgenoot wijzigde het plan; probeer opnieuw":"Opslaan mislukt; probeer opnieuw";
   } catch {
    lock(sync) if(cancellation==own) status="Opslaan mislukt; probeer opnieuw";
   }
  } finally { if(entered) editGate.Release(); }
 }

 /// <summary>
 /// Makes one attempt with no retry. A revision change since the proposal was computed makes
 /// ProposalPlan throw STALE_PROPOSAL, and the decision is reported as REJECTED so the caller can
 /// compute a new one.
 /// </summary>
 private async Task ApplyProposal(long expectedRevision, int currentIndex, int suggestedStops, int suggestedMinutes, int suggestedPitSeconds, string suggestedDriver, string suggestedTyres, string decisionId, CancellationTokenSource own) {
  bool entered=false;
  try {
   try {
    await editGate.WaitAsync(own.Token).ConfigureAwait(false);
    entered=true;
    var socket=await Connect(own.Token).ConfigureAwait(false);
    try {
     await Authenticate(socket,own.Token).ConfigureAwait(false);
     await Send(socket,GetRequest(),own.Token).ConfigureAwait(false);
     var state=await ReceiveState(socket,own.Token).ConfigureAwait(false);
     long revision;
     var next=ProposalPlan(state,expectedRevision,currentIndex,suggestedStops,suggestedMinutes,suggestedPitSeconds,suggestedDriver,suggestedTyres,out revision);
     await Send(socket,"{\"type\":\"PLAN_SAVE\",\"version\":3,\"token\":\""+token+"\",\"revision\":"+revision+",\"plan\":"+next+"}",own.Token).ConfigureAwait(false);
     string response;
     while(true) {
      response=await Receive(socket,own.Token).ConfigureAwait(false);
      if(Type(response,"PLAN_STATE")) break;
      if(Type(response,"PLAN_ERROR") || Type(response,"ERROR")) throw new InvalidOperationException(ErrorCode(response));
     }
     // The outcome string carries the revision from the server's reply, which lets the caller
     // match it with the next Packet.
     lock(sync) if(cancellation==own) { AcceptPacketLocked(response,"Planvoorstel overgenomen"); status="Planvoorstel overgenomen"; proposalOutcome=decisionId+"|SAVED|"+Revision(response).ToString(CultureInfo.InvariantCulture); }
    } finally { socket.Dispose(); }
   } catch(OperationCanceledException) when(own.IsCancellationRequested) { } catch(InvalidOperationException error) {
    lock(sync) if(cancellation==own) { bool stale=error.Message=="STALE_PROPOSAL" || error.Message=="REVISION_CONFLICT"; status=stale?"Voorstel verouderd; nieuw voorstel berekenen":"Voorstel opslaan mislukt; huidig plan behouden"; proposalOutcome=decisionId+(stale?"|REJECTED|-1":"|FAILED|-1"); }
   } catch {
    lock(sync) if(cancellation==own) { status="Voorstel opslaan mislukt; huidig plan behouden"; proposalOutcome=decisionId+"|FAILED|-1"; }
   }
  } finally { if(entered) editGate.Release(); }
 }

 /// <summary>
 /// The first attempt requires expectedRevision. If that save hits REVISION_CONFLICT, the retry
 /// passes -1, so AutomaticPitPlan skips the revision check and applies the estimate to whatever
 /// state is newest.
 /// </summary>
 private async Task ApplyAutomaticPitEstimate(long expectedRevision, int completedStintIndex, int estimatedPitSeconds, int sampleCount, CancellationTokenSource own) {
  bool entered=false;
  try {
   try {
    await editGate.WaitAsync(own.Token).ConfigureAwait(false);
    entered=true;
    for(int attempt=0; attempt<2; attempt++) {
     var socket=await Connect(own.Token).ConfigureAwait(false);
     try {
      await Authenticate(socket,own.Token).ConfigureAwait(false);
      await Send(socket,GetRequest(),own.Token).ConfigureAwait(false);
      var state=await ReceiveState(socket,own.Token).ConfigureAwait(false);
      long revision;
      bool changed;
      var next=AutomaticPitPlan(state,attempt==0?expectedRevision:-1L,completedStintIndex,estimatedPitSeconds,sampleCount,out revision,out changed);
      // Nothing is sent when the target row is manual, out of range or already holds the same
      // values, so no revision is spent on a no-op.
      if(!changed) {
       lock(sync) if(cancellation==own) status="Automatische pittijd behouden; handmatige regels blijven vast";
       return;
      }
      await Send(socket,"{\"type\":\"PLAN_SAVE\",\"version\":3,\"token\":\""+token+"\",\"revision\":"+revision+",\"plan\":"+next+"}",own.Token).ConfigureAwait(false);
      string response;
      while(true) {
       response=await Receive(socket,own.Token).ConfigureAwait(false);
       if(Type(response,"PLAN_STATE")) break;
       if(Type(response,"PLAN_ERROR") || Type(response,"ERROR")) {
        if(ErrorCode(response)=="REVISION_CONFLICT" && attempt==0) { response=null; break; }
        throw new InvalidOperationException(ErrorCode(response));
       }
      }
      if(response==null) continue;
      lock(sync) if(cancellation==own) { AcceptPacketLocked(response,"Automatische pittijd bijgewerkt"); status="Automatische pittijd bijgewerkt"; }
      return;
     } finally { socket.Dispose(); }
    }
    throw new InvalidOperationException("REVISION_CONFLICT");
   } catch(OperationCanceledException) when(own.IsCancellationRequested) { } catch(InvalidOperationException error) {
    lock(sync) if(cancellation==own) status=(error.Message=="REVISION_CONFLICT")?"Teamgenoot wijzigde het plan; automatische pittijd later opnieuw":"Automatische pittijd kon niet worden opgeslagen";
   } catch {
    lock(sync) if(cancellation==own) status="Automatische pittijd kon niet worden opgeslagen";
   }
  } finally { if(entered) editGate.Release(); }
 }

 /// <summary>
 /// Clears the plan only when the server revision still equals expectedRevision. A teammate's
 /// change in the meantime leaves the finished race's stints in place.
 /// </summary>
 private async Task ApplyFinishReset(long expectedRevision, CancellationTokenSource own) {
  bool entered=false;
  try {
   try {
    await editGate.WaitAsync(own.Token).ConfigureAwait(false);
    entered=true;
    var socket=await Connect(own.Token).ConfigureAwait(false);
    try {
     await Authenticate(socket,own.Token).ConfigureAwait(false);
     await Send(socket,GetRequest(),own.Token).ConfigureAwait(false);
     var state=await ReceiveState(socket,own.Token).ConfigureAwait(false);
     long revision;
     var next=FinishedPlan(state,expectedRevision,out revision);
     await Send(socket,"{\"type\":\"PLAN_SAVE\",\"version\":3,\"token\":\""+token+"\",\"revision\":"+revision+",\"plan\":"+next+"}",own.Token).ConfigureAwait(false);
     string response;
     while(true) {
      response=await Receive(socket,own.Token).ConfigureAwait(false);
      if(Type(response,"PLAN_STATE")) break;
      if(Type(response,"PLAN_ERROR") || Type(response,"ERROR")) throw new InvalidOperationException(ErrorCode(response));
     }
     lock(sync) if(cancellation==own) { AcceptPacketLocked(response,"Race afgesloten; nieuw plan is leeg"); status="Race afgesloten; nieuw plan is leeg"; }
    } finally { socket.Dispose(); }
   } catch(OperationCanceledException) when(own.IsCancellationRequested) { } catch(InvalidOperationException error) {
    lock(sync) if(cancellation==own) status=error.Message=="REVISION_CONFLICT"?"Teamgenoot wijzigde het plan; race niet automatisch gewist":"Afgelopen race kon niet worden afgesloten";
   } catch {
    lock(sync) if(cancellation==own) status="Afgelopen race kon niet worden afgesloten";
   }
  } finally { if(entered) editGate.Release(); }
 }

 /// <summary>
 /// The server address comes from the DALROLIA_PLAN_SERVER environment variable, with a built-in
 /// fallback. The connect step gets its own 5-second limit linked to the session token.
 /// </summary>
 private async Task<ClientWebSocket> Connect(CancellationToken ct) {
  var socket=new ClientWebSocket();
  try { socket.Options.SetRequestHeader("Origin","https://plan.pitwall.example"); using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct)){timeout.CancelAfter(5000);await (socket.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("DALROLIA_PLAN_SERVER") ?? "wss://plan.pitwall.example/planner/team"),timeout.Token)).ConfigureAwait(false);}return socket; }
  catch { socket.Dispose(); throw; }
 }
 private async Task Authenticate(ClientWebSocket socket, CancellationToken ct) {
  // Member sessions use the member id as node id. Otherwise every connection gets a new random
  // node id, so the server sees each save socket as a separate node.
  var node=memberId ?? "hub-plan-"+Guid.NewGuid().ToString("N"); var request="{\"type\":\"AUTH\",\"version\":3,\"eventId\":\""+eventId+"\",\"teamId\":\""+teamId+"\",\"carId\":\"player\",\"nodeId\":\""+node+"\",\"role\":\""+role+"\",\"token\":\""+token+"\"}";
  // The first reply must be WELCOME. Anything else throws an InvalidOperationException with no
  // code, which callers report as a general failure.
  await (Send(socket,request,ct)).ConfigureAwait(false); if(!Type(await (Receive(socket,ct)).ConfigureAwait(false),"WELCOME")) throw new InvalidOperationException();
 }
  /// <summary>
  /// The planner token is sent only when there is no member id, which matches the two access modes
  /// checked in Start.
  /// </summary>
  private string GetRequest() { return "{\"type\":\"PLAN_GET\",\"version\":3,\"token\":\""+token+"\""+(memberId==null?",\"plannerToken\":\""+plannerToken+"\"":"")+"}"; }
 private static async Task<string> ReceiveState(ClientWebSocket socket, CancellationToken ct) {
  // Ignores other message types until a PLAN_STATE arrives. An error message throws with its code,
  // so a REVISION_CONFLICT or similar code reaches the callers' status handling.
  while(true) { var message=await (Receive(socket,ct)).ConfigureAwait(false); if(Type(message,"PLAN_ERROR") || Type(message,"ERROR")) throw new InvalidOperationException(ErrorCode(message)); if(Type(message,"PLAN_STATE")) return message; }
 }
 /// <summary>
 /// Escapes only backslashes and quotes. Control characters are already rejected in Start for the
 /// member name it is used on.
 /// </summary>
 private static string Escape(string value) { return value.Replace("\\","\\\\").Replace("\"","\\\""); }

 private static Dictionary<string,object> Obj(object value) { var d=value as Dictionary<string,object>; if(d==null) throw new InvalidOperationException(); return d; }
 private static object[] Arr(Dictionary<string,object> d,string key) { object value; if(!d.TryGetValue(key,out value)||!(value is object[])) throw new InvalidOperationException(); return (object[])value; }
 private static double Num(Dictionary<string,object> d,string key) { object value; if(!d.TryGetValue(key,out value)) throw new InvalidOperationException(); return Convert.ToDouble(value); }
 /// <summary>
 /// Same as the full overload with no own id, so a new plan created here gets the default driver
 /// id.
 /// </summary>
 public static string EditedPlan(string state,string action,int index,string ownName,out long revision) { return EditedPlan(state,action,index,ownName,null,out revision); }
 public static string EditedPlan(string state,string action,int index,string ownName,string ownId,out long revision) {
  // Limits the input to 70000 characters and 12 levels of nesting when parsing.
  var serializer=new JavaScriptSerializer{MaxJsonLength=70000,RecursionLimit=12};
  var root=Obj(serializer.DeserializeObject(state)); revision=Convert.ToInt64(root["revision"]);
   var plan=root.TryGetValue("plan",out object planValue)?planValue as Dictionary<string,object>:null;
   if(plan==null) {
    // A missing plan may only be started by add on revision 0. Event and team ids from the state
    // become the names, with defaults when blank, and the plan has a single driver made from the
    // caller's name and id or defaults.
    if(revision!=0 || action!="add") throw new InvalidOperationException();
    string eventName=root.TryGetValue("eventId",out object eventValue)?eventValue as string:null, teamName=root.TryGetValue("teamId",out object teamValue)?teamValue as string:null;
    if(string.IsNullOrWhiteSpace(eventName))eventName="Race"; if(string.IsNullOrWhiteSpace(teamName))teamName="Team 1";
    var driverName=string.IsNullOrWhiteSpace(ownName)||ownName.Length>80||Regex.IsMatch(ownName,@"[\x00-\x1f\x7f]")?"Rijder 1":ownName.Trim();
    var driverId=Regex.IsMatch(ownId ?? string.Empty,@"\A[a-f0-9]{32}\z")?ownId:"driver-1";
    plan=new Dictionary<string,object>{{"version",1},{"event",eventName},{"team",teamName},
    {"minimumMinutes",0},{"drivers",new object[]{new Dictionary<string,object>{{"id",driverId},{"name",driverName}}}},{"stints",new object[0]}};
   }
   var drivers=Arr(plan,"drivers"); var stints=new System.Collections.Generic.List<object>(Arr(plan,"stints"));
   if(action.StartsWith("command-",StringComparison.Ordinal)) {
    string mode=action.Substring(8); string current="normal"; object commandValue;
    if(plan.TryGetValue("teamCommand",out commandValue)&&commandValue is Dictionary<string,object>&&((Dictionary<string,object>)commandValue).TryGetValue("mode",out object currentMode)&&currentMode is string)current=(string)currentMode;
    // Repeating the active non-normal mode switches back to normal. For example, with current box,
    // command-box gives normal, while command-push gives push. The timestamp is Unix time in
    // milliseconds.
    string target=mode==current && mode!="normal"?"normal":mode;
    var stamp=(long)(DateTime.UtcNow.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;
    plan["teamCommand"]=new Dictionary<string,object>{{"mode",target},{"by",ownName},{"updatedAt",stamp}};
   }
   else if(action=="stock-down" || action=="stock-up") { double current=plan.TryGetValue("tyreStock",out object value) && value!=null?Convert.ToDouble(value):0; plan["tyreStock"]=(int)Math.Max(0,Math.Min(1000,current+(action=="stock-up"?4:-4))); }
   else if(action=="add") {
    if(stints.Count>=100||drivers.Length==0) throw new InvalidOperationException();
    // The new row goes to the driver whose name exactly matches the caller, or to the first
    // driver. An index past the end appends, because of Math.Min.
    string first=null; foreach(var driver in drivers){var d=Obj(driver); if(string.Equals(d["name"] as string,ownName,StringComparison.Ordinal)){first=d["id"] as string;break;}}
    if(first==null) first=Obj(drivers[0])["id"] as string; stints.Insert(Math.Min(index,stints.Count),new Dictionary<string,object>{{"driver",first},{"minutes",60},{"pitSeconds",60},{"pitMode","auto"},{"pitSourceSamples",0},{"note",string.Empty},{"tyres","none"},{"fuelMode","auto"},{"energyMode","auto"}});
   } else {
    // Every other action targets an existing row, so the index must be within the current stints.
    if(index>=stints.Count) throw new InvalidOperationException();
   if(action=="delete") stints.RemoveAt(index);
   else {
    var row=Obj(stints[index]);
    // A driver id not found in the list gives pos -1, which wraps to the first driver. With three
    // drivers and the current one at position 2, (2+1)%3 picks position 0.
    if(action=="driver-next") { string current=row["driver"] as string; int pos=-1; for(int i=0;i<drivers.Length;i++) if(string.Equals(Obj(drivers[i])["id"] as string,current,StringComparison.Ordinal)){pos=i;break;} row["driver"]=Obj(drivers[(pos+1)%drivers.Length])["id"]; }
   else if(action.StartsWith("driver-set-",StringComparison.Ordinal)) { int pos=int.Parse(action.Substring(11))-1; if(pos<0||pos>=drivers.Length) throw new InvalidOperationException(); row["driver"]=Obj(drivers[pos])["id"]; }
    else if(action=="minutes-down" || action=="minutes-up") row["minutes"]=Math.Max(1,Math.Min(240,Num(row,"minutes")+(action=="minutes-up"?5:-5)));
    else if(action.StartsWith("minutes-set-",StringComparison.Ordinal)) row["minutes"]=int.Parse(action.Substring(12));
    else if(action=="pit-auto") { row["pitMode"]="auto"; if(!row.ContainsKey("pitSourceSamples")) row["pitSourceSamples"]=0; }
    else if(action=="pit-down" || action=="pit-up") { row["pitSeconds"]=Math.Max(0,Math.Min(1800,Num(row,"pitSeconds")+(action=="pit-up"?5:-5))); row["pitMode"]="manual"; row.Remove("pitSourceSamples"); }
    else if(action.StartsWith("pit-set-",StringComparison.Ordinal)) { row["pitSeconds"]=int.Parse(action.Substring(8)); row["pitMode"]="manual"; row.Remove("pitSourceSamples"); }
    else if(action=="tyres-next") { var cycle=new[]{"none","left","right","all"}; var current=row.ContainsKey("tyres")?row["tyres"] as string:"none"; int pos=Array.IndexOf(cycle,current); row["tyres"]=cycle[(pos+1)%cycle.Length]; }
    else if(action.StartsWith("tyres-set-",StringComparison.Ordinal)) row["tyres"]=action.Substring(10);
     else if(action=="fuel-auto") { row["fuelMode"]="auto"; row.Remove("fuelTargetLitres"); }
     else if(action.StartsWith("fuel-set-",StringComparison.Ordinal)) { row["fuelTargetLitres"]=double.Parse(action.Substring(9),CultureInfo.InvariantCulture); row["fuelMode"]="manual"; }
     else if(action=="energy-auto") { row["energyMode"]="auto"; row.Remove("energyTargetPercent"); }
     else if(action.StartsWith("energy-set-",StringComparison.Ordinal)) { row["energyTargetPercent"]=double.Parse(action.Substring(11),CultureInfo.InvariantCulture); row["energyMode"]="manual"; }
    else throw new InvalidOperationException();
   } }
   plan["stints"]=stints.ToArray(); return serializer.Serialize(plan);
 }
 /// <summary>
 /// Throws STALE_PROPOSAL whenever the plan no longer fits the proposal, so ApplyProposal can tell
 /// a stale proposal apart from other failures.
 /// </summary>
 public static string ProposalPlan(string state,long expectedRevision,int currentIndex,int suggestedStops,int suggestedMinutes,int suggestedPitSeconds,string suggestedDriver,string suggestedTyres,out long revision) {
  var serializer=new JavaScriptSerializer{MaxJsonLength=70000,RecursionLimit=12};
  var root=Obj(serializer.DeserializeObject(state)); revision=Convert.ToInt64(root["revision"]);
  if(revision!=expectedRevision) throw new InvalidOperationException("STALE_PROPOSAL");
  var plan=Obj(root["plan"]); var drivers=Arr(plan,"drivers"); var stints=new System.Collections.Generic.List<object>(Arr(plan,"stints"));
  bool empty=currentIndex==-1;
  // An index of -1 is valid only while the plan has no stints. Otherwise the index must point at
  // an existing row.
  if(currentIndex<-1 || currentIndex>=stints.Count || drivers.Length==0 || (empty && stints.Count!=0)) throw new InvalidOperationException("STALE_PROPOSAL");
  string suggestedDriverId=null;
  // Looks up the suggested driver by trimmed, case-insensitive name. The id stays null when no
  // driver matches.
  if(!string.IsNullOrWhiteSpace(suggestedDriver)) foreach(var driver in drivers){var d=Obj(driver); if(string.Equals(d["name"] as string,suggestedDriver.Trim(),StringComparison.OrdinalIgnoreCase)){suggestedDriverId=d["id"] as string;break;}}
  // Sets the plan length to the current stint plus the suggested stops. For example, currentIndex
  // 2 with 1 stop gives 4 rows, so an 8-row plan is cut to 4 and a 3-row plan gains one.
  int target=empty?suggestedStops+1:currentIndex+1+suggestedStops;
  if(target<1 || target>100) throw new InvalidOperationException("STALE_PROPOSAL");
  while(stints.Count>target) stints.RemoveAt(stints.Count-1);
  // Each appended row takes the driver after the previous row's driver in list order. A row added
  // to an empty list uses the suggested driver or the first driver.
  while(stints.Count<target) {
    string id;
    if(stints.Count==0) id=suggestedDriverId ?? Obj(drivers[0])["id"] as string;
    else {
     var previous=Obj(stints[stints.Count-1]); string previousDriver=previous["driver"] as string; int pos=-1;
     for(int i=0;i<drivers.Length;i++) if(string.Equals(Obj(drivers[i])["id"] as string,previousDriver,StringComparison.Ordinal)){pos=i;break;}
     id=Obj(drivers[(pos+1)%drivers.Length])["id"] as string;
    }
    stints.Add(new Dictionary<string,object>{{"driver",id},{"minutes",suggestedMinutes},{"pitSeconds",suggestedPitSeconds},{"pitMode","auto"},{"pitSourceSamples",0},{"note",string.Empty},{"tyres",empty?suggestedTyres:"none"},{"fuelMode","auto"},{"energyMode","auto"}});
  }
  if(empty) {
   var first=Obj(stints[stints.Count-1]); first["pitSeconds"]=0; first["pitMode"]="manual"; first.Remove("pitSourceSamples"); first["tyres"]="none";
   plan["stints"]=stints.ToArray(); return serializer.Serialize(plan);
  }
  // The current row gets the suggested pit time as an auto value with zero samples, plus the
  // suggested tyres. The following row, if any, gets the suggested minutes and the matched driver.
  var current=Obj(stints[currentIndex]); current["pitSeconds"]=suggestedPitSeconds; current["pitMode"]="auto"; current["pitSourceSamples"]=0; current["tyres"]=suggestedTyres;
  if(currentIndex+1<stints.Count){var next=Obj(stints[currentIndex+1]); next["minutes"]=suggestedMinutes; if(!string.IsNullOrWhiteSpace(suggestedDriverId)) next["driver"]=suggestedDriverId;}
  plan["stints"]=stints.ToArray(); return serializer.Serialize(plan);
 }

 /// <summary>
 /// Pass a negative expectedRevision to skip the revision check. The serialized plan is returned
 /// even when changed is false, and callers use that flag to decide whether to save.
 /// </summary>
 public static string AutomaticPitPlan(string state,long expectedRevision,int completedStintIndex,int estimatedPitSeconds,int sampleCount,out long revision,out bool changed) {
  var serializer=new JavaScriptSerializer{MaxJsonLength=70000,RecursionLimit=12};
  var root=Obj(serializer.DeserializeObject(state)); revision=Convert.ToInt64(root["revision"]);
  if(expectedRevision>=0 && revision!=expectedRevision) throw new InvalidOperationException("REVISION_CONFLICT");
  var plan=Obj(root["plan"]); var stints=new System.Collections.Generic.List<object>(Arr(plan,"stints"));
  changed=false;
  // Clamps the inputs again to 1..900 seconds and 1..1000 samples, because this method is public
  // and can be called without the Queue checks.
  int seconds=Math.Max(1,Math.Min(900,estimatedPitSeconds)); int samples=Math.Max(1,Math.Min(1000,sampleCount));
  int target=completedStintIndex+1;
  // The row after the completed stint is updated only if another row follows it. For example, with
  // 4 stints, completing stint 1 targets row 2, while completing stint 2 targets row 3, the last,
  // and changes nothing.
  if(target>=0 && target+1<stints.Count) {
   // A missing pitMode counts as manual, so only rows explicitly in auto mode are rewritten.
   var next=Obj(stints[target]); string mode=next.TryGetValue("pitMode",out object modeValue)?modeValue as string:"manual";
   if(mode=="auto") {
    // The stored value is rounded before comparison. A row holding 59.6 seconds therefore equals
    // an estimate of 60, and only a differing sample count would trigger a save.
    int current=(int)Math.Round(Num(next,"pitSeconds")); int currentSamples=next.TryGetValue("pitSourceSamples",out object sampleValue)&&sampleValue!=null?Convert.ToInt32(sampleValue):0;
    if(current!=seconds || currentSamples!=samples) { next["pitSeconds"]=seconds; next["pitSourceSamples"]=samples; changed=true; }
   }
  }
  plan["stints"]=stints.ToArray();
  return serializer.Serialize(plan);
 }

 public static string FinishedPlan(string state,long expectedRevision,out long revision) {
  var serializer=new JavaScriptSerializer{MaxJsonLength=70000,RecursionLimit=12};
  var root=Obj(serializer.DeserializeObject(state)); revision=Convert.ToInt64(root["revision"]);
  if(revision!=expectedRevision) throw new InvalidOperationException("REVISION_CONFLICT");
  var plan=Obj(root["plan"]);
  // Confirms that the drivers and stints arrays exist before clearing. Drivers and the other plan
  // fields are kept, while stints, tyre stock and the team command are reset.
  Arr(plan,"drivers");Arr(plan,"stints");
  plan["stints"]=new object[0]; plan.Remove("tyreStock"); plan.Remove("teamCommand");
  return serializer.Serialize(plan);
 }

 /// <summary>
 /// Sends the whole text as one final frame within 5 seconds. The UTF-8 buffer is zeroed afterwards
 /// because the message carries tokens.
 /// </summary>
 private static async Task Send(ClientWebSocket socket, string value, CancellationToken ct) {
  var bytes=Encoding.UTF8.GetBytes(value);
  try { using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct)){timeout.CancelAfter(5000);await (socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,timeout.Token)).ConfigureAwait(false);} }
  finally { Array.Clear(bytes,0,bytes.Length); }
 }
 private static async Task<string> Receive(ClientWebSocket socket,CancellationToken ct) {
  // Joins frames until EndOfMessage into a 180000-byte buffer, with 8 seconds for the whole
  // message. The call throws when the buffer fills first, when a non-text frame such as Close
  // arrives, or when the bytes are not valid UTF-8.
  var data=new byte[180000]; int count=0;
  try { using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct)) { timeout.CancelAfter(8000); while(true) { if(count==data.Length) throw new InvalidOperationException(); var result=(await (socket.ReceiveAsync(new ArraySegment<byte>(data,count,data.Length-count),timeout.Token)).ConfigureAwait(false)); if(result.MessageType!=WebSocketMessageType.Text) throw new InvalidOperationException(); count+=result.Count; if(result.EndOfMessage) return new UTF8Encoding(false,true).GetString(data,0,count); } } }
  finally { Array.Clear(data,0,data.Length); }
 }
 }
}
