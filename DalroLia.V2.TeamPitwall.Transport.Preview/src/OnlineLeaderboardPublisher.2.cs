/*
 * Streams the latest team leaderboard snapshot to a remote hub over a WebSocket, authenticating
 * once and then publishing fresh snapshots at most once per loop pass. Start validates the access
 * data, cancels any earlier session and launches Run on the thread pool. Offer hands snapshots to
 * that loop through the shared latest field, which the loop takes and clears under the lock. A
 * generation counter tags each session, so status updates and cleanup from a session that Stop or
 * a later Start has replaced are ignored. Packet builds the pipe-separated CARS text that is
 * base64-encoded into each PUBLISH message.
 */
using System;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    public sealed class OnlineLeaderboardPublisher : IDisposable
    {
        /// <summary>
        /// Guards cancellation, status, latest and generation, which callers and the background
        /// loop share.
        /// </summary>
        private readonly object sync = new object();
        private CancellationTokenSource cancellation;
        private string status = "Online leaderboard staat uit.";
        private ModuleTeamLeaderboardSnapshot latest;
        /// <summary>
        /// Incremented by both Start and Stop; a running session compares its own id with this
        /// value before it touches shared state.
        /// </summary>
        private long generation;
        public string Status { get { lock (sync) return status; } }
        public bool Running { get { lock (sync) return cancellation != null; } }
        /// <summary>
        /// Keeps only the newest snapshot and drops it when no session is running; the loop clears
        /// it on each take, so any one snapshot is published at most once.
        /// </summary>
        public void Offer(ModuleTeamLeaderboardSnapshot snapshot)
        {
            lock (sync) if (cancellation != null) latest = snapshot; // One current row only.
        }
        public void Start(string eventId, string teamId, string token, DateTime expiresUtc)
        {
            // The ids and token are limited to characters that need no JSON escaping, because Run
            // concatenates them straight into message text; expiry must be a UTC time within the
            // next 24 hours.
            if (!Regex.IsMatch(eventId ?? string.Empty, @"\A[A-Za-z0-9_.-]{1,64}\z")
                || !Regex.IsMatch(teamId ?? string.Empty, @"\A[A-Za-z0-9_.-]{1,64}\z")
                || !Regex.IsMatch(token ?? string.Empty, @"\A[a-f0-9]{64}\z")
                || expiresUtc.Kind != DateTimeKind.Utc || expiresUtc <= DateTime.UtcNow || expiresUtc > DateTime.UtcNow.AddHours(24)) throw new ArgumentException("Ongeldige online toegang.");
            // Stopping first bumps the generation, so a previous session can no longer change
            // status or clear the new session's fields.
            Stop();
            lock (sync)
            {
                cancellation = new CancellationTokenSource();
                // Run holds its own source, so it cancels and disposes that one even after the
                // field points at a newer session.
                var own = cancellation;
                long id = ++generation;
                status = "Online leaderboard verbinden…";
                Task.Run(() => Run(eventId, teamId, token, expiresUtc, own, id));
            }
        }
        public void Stop()
        {
            lock (sync)
            {
                generation++;
                // The source is only cancelled here; Run disposes it in its finally block.
                if (cancellation != null) cancellation.Cancel();
                cancellation = null; latest = null; status = "Online leaderboard staat uit.";
            }
        }
        public void Dispose() { Stop(); }

        private async Task Run(string eventId, string teamId, string token, DateTime expires, CancellationTokenSource own, long id)
        {
            string reason = "Online toegang verlopen. Vraag nieuwe toegang aan.";
            try
            {
                // The session's own source ends the loop at expiry.
                own.CancelAfter(expires - DateTime.UtcNow);
                using (var socket = new ClientWebSocket())
                {
                    socket.Options.SetRequestHeader("Origin", "https://team.pitwallhub.example");
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                    // The linked source adds a 5-second connect timeout; such a timeout does not
                    // cancel own, so it is reported as a failed connection.
                    using (var connect = CancellationTokenSource.CreateLinkedTokenSource(own.Token)) { connect.CancelAfter(5000); await socket.ConnectAsync(new Uri("wss://team.pitwallhub.example/team"), connect.Token).ConfigureAwait(false); }
                    string node = "hub-" + Guid.NewGuid().ToString("N");
                    string context = "\"version\":3,\"eventId\":\"" + eventId + "\",\"teamId\":\"" + teamId + "\",\"carId\":\"player\",\"nodeId\":\"" + node + "\",\"role\":\"DRIVER\",\"token\":\"" + token + "\"";
                    await Send(socket, "{\"type\":\"AUTH\"," + context + "}", own.Token).ConfigureAwait(false);
                    string welcome = await Receive(socket, own.Token).ConfigureAwait(false);
                    // Any first reply other than WELCOME ends the session as a failure.
                    if (!Regex.IsMatch(welcome, "\"type\"\\s*:\\s*\"WELCOME\"")) throw new InvalidOperationException();
                    SetStatus(id, "Online leaderboard verbonden · wachten op actuele LMU-data.");
                    long sequence = 0;
                    DateTime lastHeartbeat = DateTime.UtcNow;
                    while (!own.IsCancellationRequested && DateTime.UtcNow < expires)
                    {
                        ModuleTeamLeaderboardSnapshot snapshot;
                        lock (sync) { snapshot = latest; latest = null; }
                        DateTime now = DateTime.UtcNow;
                        // Only UTC snapshots aged between -1 and 3 seconds are sent; one stamped
                        // 2.5 s ago passes, while one 4 s old is skipped and not retried, since
                        // latest was already cleared.
                        if (snapshot != null && snapshot.TimestampUtc.Kind == DateTimeKind.Utc && (now - snapshot.TimestampUtc).TotalSeconds >= -1 && (now - snapshot.TimestampUtc).TotalSeconds <= 3)
                        {
                            string payload = Packet(snapshot, eventId, teamId, token, node, ++sequence);
                            // Ticks are 100 ns units, so after the fixed offset is subtracted,
                            // dividing by 10000 gives milliseconds.
                            long millis = (snapshot.TimestampUtc.Ticks - 621355968000000000L) / 10000L;
                            await Send(socket, "{\"type\":\"PUBLISH\"," + context + ",\"dataType\":\"CARS\",\"sequence\":" + sequence + ",\"timestamp\":" + millis + ",\"payload\":\"" + B64(payload) + "\"}", own.Token).ConfigureAwait(false);
                            string publishResponse = await Receive(socket, own.Token).ConfigureAwait(false);
                            // Each PUBLISH must be answered by a FEED message before the loop goes
                            // on.
                            if (!Regex.IsMatch(publishResponse, "\"type\"\\s*:\\s*\"FEED\"")) throw new InvalidOperationException();
                            SetStatus(id, "Online leaderboard verzonden · maximaal 1 update per seconde.");
                            lastHeartbeat = now;
                        }
                        else if ((now - lastHeartbeat).TotalSeconds >= 10)
                        {
                            await Send(socket, "{\"type\":\"PING\",\"version\":3}", own.Token).ConfigureAwait(false);
                            // Normal Hub PONG; no response body can alter local telemetry state.
                            await Receive(socket, own.Token).ConfigureAwait(false);
                            lastHeartbeat = now;
                        }
                        // The one-second pause after every pass keeps publishing to at most one
                        // update per second.
                        await Task.Delay(1000, own.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (own.IsCancellationRequested) { reason = DateTime.UtcNow >= expires ? "Online toegang verlopen." : "Online leaderboard gestopt."; }
            catch { reason = "Online leaderboardverbinding mislukt of weggevallen. Start opnieuw om te proberen."; }
            finally
            {
                // Only the current generation clears state and sets the final reason, so a
                // replaced session leaves the newer one untouched.
                lock (sync) { if (generation == id) { cancellation = null; latest = null; status = reason; } }
                own.Dispose();
            }
        }
        private void SetStatus(long id, string text) { lock (sync) { if (generation == id) status = text; } }

        private static async Task Send(ClientWebSocket socket, string text, CancellationToken token)
        {
            // Messages over 128 KiB are refused; the byte copy is zeroed afterwards because it can
            // contain the token.
            byte[] body = Encoding.UTF8.GetBytes(text); if (body.Length > 128 * 1024) throw new InvalidOperationException();
            try { using (var write = CancellationTokenSource.CreateLinkedTokenSource(token)) { write.CancelAfter(5000); await socket.SendAsync(new ArraySegment<byte>(body), WebSocketMessageType.Text, true, write.Token).ConfigureAwait(false); } } finally { Array.Clear(body, 0, body.Length); }
        }
        private static async Task<string> Receive(ClientWebSocket socket, CancellationToken token)
        {
            // 180000 bytes caps one incoming message; fragments are appended until EndOfMessage.
            byte[] buffer = new byte[180000]; int used = 0;
            try
            {
                using (var read = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    read.CancelAfter(5000);
                    while (true)
                    {
                        // A full buffer without end-of-message means the reply is too large.
                        if (used == buffer.Length) throw new InvalidOperationException();
                        var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, used, buffer.Length - used), read.Token).ConfigureAwait(false);
                        // Binary and close frames both count as failure.
                        if (part.MessageType != WebSocketMessageType.Text) throw new InvalidOperationException(); used += part.Count; if (part.EndOfMessage) break;
                    }
                    // The throwing decoder rejects invalid UTF-8 instead of substituting
                    // characters.
                    return new UTF8Encoding(false, true).GetString(buffer, 0, used);
                }
            }
            finally { Array.Clear(buffer, 0, buffer.Length); }
        }
        private static string B64(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)); }
        /// <summary>
        /// Null, NaN and infinities become -1; other values use round-trip format, so 92.5 is
        /// written as 92.5.
        /// </summary>
        private static string Number(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value.Value.ToString("R", CultureInfo.InvariantCulture) : "-1"; }
        public static string Packet(ModuleTeamLeaderboardSnapshot snapshot, string eventId, string teamId, string token, string node, long sequence)
        {
            // A null car list or more than 64 cars is refused.
            if (snapshot.Cars == null || snapshot.Cars.Count > 64) throw new ArgumentException("Ongeldige leaderboardomvang.");
            var rows = new System.Collections.Generic.List<string>();
            // Text fields are base64-encoded so commas, semicolons and pipes in names cannot break
            // the row layout; counts are clamped at zero, so a position of -3 is sent as 0, and a
            // missing lap becomes 0.
            foreach (ModuleTeamLeaderboardCar car in snapshot.Cars) rows.Add(string.Join(",", new[] { B64(car.Driver), B64(car.Team), B64(car.Car), B64(car.Number), Math.Max(0, car.Position).ToString(CultureInfo.InvariantCulture), Math.Max(0, car.ClassPosition).ToString(CultureInfo.InvariantCulture), Math.Max(0, car.CurrentLap ?? 0).ToString(CultureInfo.InvariantCulture), Number(car.LastLapSeconds), Number(car.BestLapSeconds), Number(car.GapToLeaderSeconds), Number(car.TrackPositionPercent), car.InPitLane ? "1" : "0", car.IsPlayer ? "1" : "0" }));
            // Header fields are joined by pipes and rows by semicolons; the timestamp here is raw
            // ticks, unlike the millisecond value in the envelope.
            return string.Join("|", new[] { "CARS", "1", eventId, teamId, "player", token, node, sequence.ToString(CultureInfo.InvariantCulture), snapshot.TimestampUtc.Ticks.ToString(CultureInfo.InvariantCulture), string.Join(";", rows) });
        }
    }
}
