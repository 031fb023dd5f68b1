/*
 * Publishes leaderboard snapshots to a team server over a WebSocket. Start checks the access data,
 * stops any earlier run and launches Run in the background. Offer keeps only the newest snapshot.
 * Run takes that snapshot once a second, sends it if it is recent enough and waits for a reply,
 * and sends a ping after 10 seconds without a publish. All shared fields sit under one lock, and a
 * generation number keeps an old run from overwriting the state of a newer one.
 */
using DalroLia.V2.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    public sealed class OnlineLeaderboardPublisher : IDisposable
    {
        /// <summary>
        /// Guards cancellation, latest, generation and status, which both callers and the
        /// background loop read and write.
        /// </summary>
        private readonly object sync = new object();
        private CancellationTokenSource cancellation;
        private ModuleTeamLeaderboardSnapshot latest;
        /// <summary>
        /// Raised by every Start and every Stop. A run keeps the value it started with and only
        /// writes status or clears fields while that value still matches.
        /// </summary>
        private long generation;
        private string status = "Online leaderboard staat uit.";
        public string Status { get { lock (sync) return status; } }
        public bool Running { get { lock (sync) return cancellation != null; } }
        /// <summary>
        /// A snapshot not yet sent is replaced, so only the newest one is published. Snapshots
        /// offered while stopped are dropped.
        /// </summary>
        public void Offer(ModuleTeamLeaderboardSnapshot snapshot)
        { lock (sync) { if (cancellation != null) latest = snapshot; } }
        public void Start(string eventId, string teamId, string token, DateTime expiresUtc)
        {
            // Ids must be 1 to 64 letters, digits, underscores, dots or hyphens, and the token
            // must be exactly 64 lowercase hex characters. The expiry must have Utc kind, lie in
            // the future and be at most 24 hours ahead. A Local-kind time is rejected even when it
            // is the same instant. None of the allowed characters is a quote, backslash or pipe,
            // and the JSON and packet text built by hand below rely on that.
            if (!Regex.IsMatch(eventId ?? "", @"\A[A-Za-z0-9_.-]{1,64}\z") || !Regex.IsMatch(teamId ?? "", @"\A[A-Za-z0-9_.-]{1,64}\z") || !Regex.IsMatch(token ?? "", @"\A[a-f0-9]{64}\z") || expiresUtc.Kind != DateTimeKind.Utc || expiresUtc <= DateTime.UtcNow || expiresUtc > DateTime.UtcNow.AddHours(24)) throw new ArgumentException("Ongeldige online toegang.");
            // Stop cancels the previous run and raises the generation before the new one starts.
            // For example, generation 4 becomes 5 after Stop, and the new run gets id 6.
            Stop(); long id; CancellationTokenSource own;
            lock (sync) { own = cancellation = new CancellationTokenSource(); id = generation = generation + 1; status = "Online leaderboard verbinden…"; }
            // Nothing awaits this task, so Run handles all of its own failures and reports them
            // through status.
            Task.Run(() => Run(eventId, teamId, token, expiresUtc, own, id));
        }
        public void Stop()
        { lock (sync) { generation++; if (cancellation != null) cancellation.Cancel(); cancellation = null; latest = null; status = "Online leaderboard staat uit."; } }
        public void Dispose() { Stop(); }
        private async Task Run(string eventId, string teamId, string token, DateTime expires, CancellationTokenSource own, long id)
        {
            // This text is kept when the loop ends normally because expires has passed. Each catch
            // below replaces it.
            string end = "Online toegang verlopen. Vraag nieuwe toegang aan.";
            try
            {
                // The run token fires at expiry, so any pending connect, send, receive or delay
                // ends then.
                own.CancelAfter(expires - DateTime.UtcNow);
                using (var socket = new ClientWebSocket())
                {
                    socket.Options.SetRequestHeader("Origin", "https://team.pitwall.example");
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                    // The connect attempt is limited to 5 seconds. The environment variable, when
                    // set, replaces the default server address.
                    using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(own.Token)) { connectTimeout.CancelAfter(5000); await socket.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("DALROLIA_TEAM_SERVER") ?? "wss://team.pitwall.example/team"), connectTimeout.Token).ConfigureAwait(false); }
                    // The session fragment starts with a comma so it can be added straight after
                    // the type field in both AUTH and PUBLISH. The node id is new for each
                    // connection.
                    string node = "hub-" + Guid.NewGuid().ToString("N"); string session = ",\"version\":3,\"eventId\":\"" + eventId + "\",\"teamId\":\"" + teamId + "\",\"carId\":\"player\",\"nodeId\":\"" + node + "\",\"role\":\"DRIVER\",\"token\":\"" + token + "\"";
                    await Send(socket, "{\"type\":\"AUTH\"" + session + "}", own.Token).ConfigureAwait(false); string welcome = await Receive(socket, own.Token).ConfigureAwait(false);
                    // Any first reply without type WELCOME ends the run with the failure status.
                    if (!Regex.IsMatch(welcome, "\"type\"\\s*:\\s*\"WELCOME\"")) throw new InvalidOperationException();
                    SetStatus(id, "Online leaderboard verbonden · wachten op actuele LMU-data."); long sequence = 0; DateTime heartbeat = DateTime.UtcNow;
                    while (!own.IsCancellationRequested && DateTime.UtcNow < expires)
                    {
                        // Taking the snapshot and clearing the field together means each snapshot
                        // is sent at most once.
                        ModuleTeamLeaderboardSnapshot snap; lock (sync) { snap = latest; latest = null; }
                        DateTime now = DateTime.UtcNow;
                        // Only snapshots aged between -1 and 3 seconds are sent. One stamped 2.5 s
                        // ago passes, one 3.5 s ago is dropped, and one up to 1 s in the future is
                        // still accepted.
                        if (snap != null && snap.TimestampUtc.Kind == DateTimeKind.Utc && (now - snap.TimestampUtc).TotalSeconds >= -1 && (now - snap.TimestampUtc).TotalSeconds <= 3)
                        {
                            // The sequence rises only for sent snapshots, starting at 1. The
                            // offset is subtracted from the ticks and the result divided by 10000,
                            // which turns 100 ns ticks into milliseconds.
                            string payload = Packet(snap, eventId, teamId, token, node, ++sequence); long timestamp = (snap.TimestampUtc.Ticks - 621355968000000000L) / 10000;
                            await Send(socket, "{\"type\":\"PUBLISH\""+session+",\"dataType\":\"CARS\",\"sequence\":"+sequence+",\"timestamp\":"+timestamp+",\"payload\":\""+B64(payload)+"\"}", own.Token).ConfigureAwait(false);
                            // Each publish must be answered with type FEED. Resetting heartbeat
                            // delays the next ping until 10 seconds pass without a publish.
                            string ack=await Receive(socket, own.Token).ConfigureAwait(false); if(!Regex.IsMatch(ack,"\"type\"\\s*:\\s*\"FEED\"")) throw new InvalidOperationException(); SetStatus(id, "Online leaderboard verzonden · maximaal 1 update per seconde."); heartbeat=now;
                        }
                        else if((now-heartbeat).TotalSeconds>=10) { await Send(socket,"{\"type\":\"PING\",\"version\":3}",own.Token).ConfigureAwait(false); await Receive(socket,own.Token).ConfigureAwait(false); heartbeat=now; }
                        // This wait caps the loop at one publish per second. The ping reply in the
                        // branch above is read but its content is not checked.
                        await Task.Delay(1000,own.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (own.IsCancellationRequested) { end = DateTime.UtcNow >= expires ? "Online toegang verlopen." : "Online leaderboard gestopt."; }
            catch { end = "Online leaderboardverbinding mislukt of weggevallen. Start opnieuw om te proberen."; }
            finally { lock (sync) { if (generation == id) { cancellation = null; latest = null; status = end; } } own.Dispose(); }
        }
        /// <summary>
        /// Status changes from a run that has been replaced are ignored.
        /// </summary>
        private void SetStatus(long id,string text){lock(sync){if(generation==id)status=text;}}
        private static async Task Send(ClientWebSocket socket,string text,CancellationToken token)
        {
            // Messages over 128 KiB are refused. The buffer is zeroed afterwards because it holds
            // the token.
            var bytes=Encoding.UTF8.GetBytes(text); if(bytes.Length>128*1024) throw new InvalidOperationException();
            try{using(var sendTimeout=CancellationTokenSource.CreateLinkedTokenSource(token)){sendTimeout.CancelAfter(5000);await socket.SendAsync(new ArraySegment<byte>(bytes),WebSocketMessageType.Text,true,sendTimeout.Token).ConfigureAwait(false);}}
            finally{Array.Clear(bytes,0,bytes.Length);}
        }
        private static async Task<string> Receive(ClientWebSocket socket,CancellationToken token)
        {
            // Frames are gathered until EndOfMessage, with one 5 second limit for the whole
            // message. The call throws when the message fills the buffer, is not text, or is not
            // valid UTF-8.
            var bytes=new byte[180000];int used=0;
            try{using(var receiveTimeout=CancellationTokenSource.CreateLinkedTokenSource(token)){receiveTimeout.CancelAfter(5000); WebSocketReceiveResult r; do{if(used==bytes.Length)throw new InvalidOperationException(); r=await socket.ReceiveAsync(new ArraySegment<byte>(bytes,used,bytes.Length-used),receiveTimeout.Token).ConfigureAwait(false); if(r.MessageType!=WebSocketMessageType.Text)throw new InvalidOperationException(); used+=r.Count;} while(!r.EndOfMessage); return new UTF8Encoding(false,true).GetString(bytes,0,used);} }
            finally{Array.Clear(bytes,0,bytes.Length);}
        }
        private static string B64(string value)
        {
            // Null is encoded as an empty string.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }
        private static string Number(double? value)
        {
            // Null, NaN and infinity become -1. Round-trip format with the invariant culture keeps
            // full precision and a dot as the decimal point.
            return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value.Value.ToString("R", CultureInfo.InvariantCulture) : "-1";
        }
        /// <summary>
        /// Builds ten pipe-separated fields, with cars separated by semicolons. The timestamp here
        /// is raw ticks, unlike the milliseconds in the outer message.
        /// </summary>
        public static string Packet(ModuleTeamLeaderboardSnapshot snapshot, string eventId, string teamId, string token, string node, long sequence)
        {
            // A null car list or one with more than 64 cars is rejected.
            if (snapshot.Cars == null || snapshot.Cars.Count > 64) throw new ArgumentException("Ongeldige leaderboardomvang.");
            var rows = new List<string>();
            // Each car becomes 13 comma-separated fields. Text fields are base64, so commas, pipes
            // and semicolons inside them cannot break the format. Positions and lap are clamped to
            // at least 0, a missing lap becomes 0, and flags become 1 or 0.
            foreach (ModuleTeamLeaderboardCar row in snapshot.Cars)
                rows.Add(string.Join(",", new string[]{B64(row.Driver),B64(row.Team),B64(row.Car),B64(row.Number),Math.Max(0,row.Position).ToString(CultureInfo.InvariantCulture),Math.Max(0,row.ClassPosition).ToString(CultureInfo.InvariantCulture),Math.Max(0,(row.CurrentLap ?? 0)).ToString(CultureInfo.InvariantCulture),Number(row.LastLapSeconds),Number(row.BestLapSeconds),Number(row.GapToLeaderSeconds),Number(row.TrackPositionPercent),row.InPitLane?"1":"0",row.IsPlayer?"1":"0"}));
            return string.Join("|", new string[]{"CARS","1",eventId,teamId,"player",token,node,sequence.ToString(CultureInfo.InvariantCulture),snapshot.TimestampUtc.Ticks.ToString(CultureInfo.InvariantCulture),string.Join(";",rows)});
        }
    }
}
