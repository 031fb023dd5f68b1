/*
 * Finds and runs a local team server program, then tests a loopback live-telemetry round trip
 * against it. The package check looks for the program under the given SimHub folder. The preview
 * host starts that program with two fresh random tokens on port 0 and reads back the ws endpoint
 * it prints. The live-speed session opens a driver and a pitwall controller on that endpoint,
 * publishes DATA packets from the driver about every 200 ms, and forwards each FEED message the
 * pitwall receives. The online feed host runs the feed worker inside its own AppDomain and makes
 * every call to it under one lock, and PlannerBrowserApproval normalises browser codes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Transport.Preview;

namespace DalroLia.V2.TeamPitwall.Preview
{
    /// <summary>
    /// Whether the local team server package is installed: the folder DalroLia2/TeamServer in the
    /// SimHub folder holding TeamServerStandIn.exe.
    /// </summary>
    internal sealed class TeamPitwallLocalServerPackageStatus
    {
        /// <summary>
        /// Detect and Start both build their path from this one name, so they always look for the
        /// same file.
        /// </summary>
        internal const string ProgramName = "TeamServerStandIn.exe";

        public bool Ready { get; private set; }
        public string PackageDirectory { get; private set; }
        public string Message { get; private set; }

        public static TeamPitwallLocalServerPackageStatus Detect(string simHubDirectory)
        {
            // A null SimHub directory becomes empty, so the combined path is relative and
            // File.Exists resolves it against the current working directory instead of throwing.
            string directory = Path.Combine(simHubDirectory ?? string.Empty, "DalroLia2", "TeamServer");
            // Only the program file is checked; Ready does not look at anything else in the
            // folder.
            bool ready = File.Exists(Path.Combine(directory, ProgramName));
            return new TeamPitwallLocalServerPackageStatus
            {
                Ready = ready,
                PackageDirectory = directory,
                Message = ready ? "Lokaal serverpakket gevonden." : "Lokaal serverpakket ontbreekt in DalroLia2/TeamServer."
            };
        }
    }

    /// <summary>
    /// Runs the local team server from its package folder on 127.0.0.1 (a free port) and hands out
    /// two temporary codes: one for the driver side and one for the pitwall side.
    /// </summary>
    internal sealed class TeamPitwallLocalServerPreviewHost
    {
        /// <summary>
        /// The process and both tokens are assigned together only after a successful start, and
        /// Stop clears them together.
        /// </summary>
        private Process process;
        private string memberToken;
        private string participantToken;

        public string Endpoint { get; private set; }

        /// <summary>
        /// Running reads HasExited live, so a server that dies on its own reports false without
        /// Stop being called.
        /// </summary>
        public bool Running { get { return process != null && !process.HasExited; } }

        /// <summary>
        /// Any earlier server is stopped first, so one host runs at most one process. Start
        /// failures come back as false with an error text instead of an exception. teamId is not
        /// used to start the process.
        /// </summary>
        public bool Start(string packageDirectory, string teamId, out string error)
        {
            Stop();
            error = string.Empty;
            string program = Path.Combine(packageDirectory ?? string.Empty, TeamPitwallLocalServerPackageStatus.ProgramName);
            if (!File.Exists(program)) { error = "Lokaal serverpakket ontbreekt."; return false; }
            // Two independent 64-character hex codes; the server receives both as --token
            // arguments and TryGetTemporaryAccess hands them out.
            string member = NewCode(), participant = NewCode();
            // With port 0 the operating system chooses a free port, so the endpoint cannot be
            // computed here and must be read from the server's output.
            string arguments = "--port 0 --token " + member + " --token " + participant;
            // Under Mono the exe is launched through the mono command with the quoted program path
            // as its first argument; otherwise the exe is run directly with the same arguments.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo
            {
                FileName = mono ? "mono" : program,
                Arguments = mono ? "\"" + program + "\" " + arguments : arguments,
                WorkingDirectory = packageDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            try
            {
                Process started = Process.Start(info);
                // The server prints its team endpoint first; 10 s is ample for a local start.
                var reader = new Thread(delegate ()
                {
                    string line;
                    while ((line = started.StandardOutput.ReadLine()) != null)
                        if (line.StartsWith("DALROLIA_TEAM_SERVER=", StringComparison.Ordinal) && Endpoint == null)
                            Endpoint = line.Substring("DALROLIA_TEAM_SERVER=".Length).Trim();
                }) { IsBackground = true };
                reader.Start();
                Stopwatch wait = Stopwatch.StartNew();
                while (Endpoint == null && !started.HasExited && wait.ElapsedMilliseconds < 10000) Thread.Sleep(20);
                if (Endpoint == null || !Endpoint.StartsWith("ws://127.0.0.1:", StringComparison.Ordinal))
                {
                    // The InvalidOperationException covers a process that exits between the
                    // HasExited check and Kill.
                    try { if (!started.HasExited) started.Kill(); } catch (InvalidOperationException) { }
                    Endpoint = null;
                    error = "Lokale testserver kon niet starten.";
                    return false;
                }
                // Because the fields are set only here, Running and TryGetTemporaryAccess stay
                // false after any failed start.
                process = started;
                memberToken = member;
                participantToken = participant;
                return true;
            }
            catch (Exception)
            {
                // Any exception, such as the program failing to launch, is reported with the same
                // text as a timeout.
                Endpoint = null;
                error = "Lokale testserver kon niet starten.";
                return false;
            }
        }

        /// <summary>
        /// Both codes are returned only while the process is still alive. After it exits, both are
        /// null and the call returns false, even though the fields still hold them until Stop.
        /// </summary>
        public bool TryGetTemporaryAccess(out string member, out string participant)
        {
            member = Running ? memberToken : null;
            participant = Running ? participantToken : null;
            return member != null && participant != null;
        }

        public void Stop()
        {
            // The fields are cleared before the kill, so Running and Endpoint report stopped at
            // once. With nothing started, Stop only clears the fields, which makes repeated calls
            // harmless.
            Process old = process;
            process = null;
            memberToken = participantToken = null;
            Endpoint = null;
            if (old == null) return;
            // Kill, then wait up to 5 s for the exit. An InvalidOperationException from a process
            // that already ended is ignored, and the handle is disposed either way.
            try { if (!old.HasExited) { old.Kill(); old.WaitForExit(5000); } }
            catch (InvalidOperationException) { }
            old.Dispose();
        }

        private static string NewCode()
        {
            // 32 bytes from the cryptographic generator, written as two lowercase hex digits each
            // (byte 10 gives "0a"), giving 64 characters.
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            var builder = new StringBuilder(64);
            foreach (byte value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }

    /// <summary>A pitwall connection to a local coordinator, used while testing one.</summary>
    internal sealed class TeamPitwallLocalCoordinator
    {
        private readonly LoopbackWebSocketTransport transport;
        private readonly TeamPitwallSessionController controller;

        public TeamPitwallLocalCoordinator(string endpoint, TeamPitwallSocketIdentity identity)
        {
            transport = new LoopbackWebSocketTransport(endpoint);
            controller = new TeamPitwallSessionController(transport);
            string error;
            // The controller is enabled at once with the current UTC time. The outcome is visible
            // only through Enabled; the error text is not kept.
            Enabled = controller.Enable(identity, DateTime.UtcNow, out error);
        }

        public bool Enabled { get; private set; }

        /// <summary>
        /// Read live from the controller on every access, not cached.
        /// </summary>
        public TeamPitwallConnectionSnapshot Connection { get { return controller.Current; } }

        public void Stop()
        {
            Enabled = false;
            controller.Stop(DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Sends this computer's SimHub telemetry as the driver to the local server at most five times
    /// a second and hands every FEED the pitwall side receives to the caller. Five failures in a row
    /// stop the session.
    /// </summary>
    internal sealed class TeamPitwallLiveSpeedSession : ITeamPitwallLiveSpeedSession
    {
        /// <summary>
        /// Same event id and car number as the module's LiveEventId and PreviewCarId, so its
        /// packets land in the module's team and car.
        /// </summary>
        private const string EventId = "DalroLia-Live";
        private const string CarId = "46";
        private readonly object sync = new object();
        private Thread worker;
        /// <summary>
        /// Volatile because the worker loop reads it while Stop and the worker itself write it.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Guarded by sync, because the worker and callers of StatusText run on different threads.
        /// </summary>
        private string status = "Live telemetrie staat uit.";

        public bool Running { get { return running; } }

        public string StatusText { get { lock (sync) return status; } }

        public bool Start(string endpoint, string teamId, string driverAccess, string pitwallAccess,
            Func<double?> readSpeedKmh, Func<double?> readFuelLitres, Func<double?> readFuelPerLap, Func<int?> readCurrentLap,
            Func<string> readSessionType, Func<double?> readSessionTimeLeftSeconds, Func<double?> readLastLapSeconds,
            Func<double?> readBestLapSeconds, Action<TeamPitwallServerMessage> receiveFeed, out string error)
        {
            // Stop runs first and joins any previous worker, so only one worker publishes per
            // session object.
            Stop();
            error = string.Empty;
            // Only endpoint, receiveFeed and readSpeedKmh are checked here; the other reader
            // delegates are called as given on every tick.
            if (string.IsNullOrEmpty(endpoint) || receiveFeed == null || readSpeedKmh == null) { error = "Live telemetrie mist een bron."; return false; }
            // Two separate transports to the same endpoint, one per role, so the session's own
            // pitwall receives what its driver publishes.
            var driverTransport = new LoopbackWebSocketTransport(endpoint);
            var pitwallTransport = new LoopbackWebSocketTransport(endpoint);
            var driver = new TeamPitwallSessionController(driverTransport);
            var pitwall = new TeamPitwallSessionController(pitwallTransport);
            DateTime now = DateTime.UtcNow;
            // Order of the handshake: enable pitwall, then driver; wait until both sockets are
            // Open; notify each controller; then wait for a Welcome on each. The || chain stops at
            // the first failure. Both controllers are then stopped, and error is replaced with one
            // generic text.
            if (!pitwall.Enable(new TeamPitwallSocketIdentity(EventId, teamId, CarId, pitwallAccess, "live-pitwall-46", TeamPitwallRole.Pitwall), now, out error) ||
                !driver.Enable(new TeamPitwallSocketIdentity(EventId, teamId, CarId, driverAccess, "live-driver-46", TeamPitwallRole.Driver), now, out error) ||
                !WaitOpen(pitwallTransport) || !WaitOpen(driverTransport) ||
                !pitwall.NotifyTransportOpened(DateTime.UtcNow, out error) || !driver.NotifyTransportOpened(DateTime.UtcNow, out error) ||
                !WaitWelcome(pitwall) || !WaitWelcome(driver))
            {
                driver.Stop(DateTime.UtcNow); pitwall.Stop(DateTime.UtcNow);
                error = "Live telemetrie kreeg geen veilige verbinding met de lokale server.";
                return false;
            }
            // running is set before the worker starts, so its loop runs at least once.
            running = true;
            lock (sync) status = "Live telemetrie actief op 127.0.0.1 (maximaal 5 Hz).";
            // The packet carries the SHA-256 of the driver access code, not the code itself. It is
            // computed once, outside the loop.
            string hash = Sha256(driverAccess);
            worker = new Thread(delegate ()
            {
                // sequence is pre-incremented, so the first packet carries 1. The same value goes
                // into the packet and into TryPublish.
                long sequence = 0; int failures = 0;
                while (running)
                {
                    string sendError;
                    // Every reader is polled on each tick. A missing or non-finite value becomes
                    // "NaN" through Number.
                    double? speed = readSpeedKmh(), fuel = readFuelLitres(), perLap = readFuelPerLap(), left = readSessionTimeLeftSeconds(), last = readLastLapSeconds(), best = readBestLapSeconds();
                    int? lap = readCurrentLap();
                    // Free-text fields go through B64, so a '|' inside a session type or lap text
                    // cannot split the packet. Fields with no local source are filled with empty
                    // Base64, "0" or "NaN".
                    string packet = string.Join("|", new[]
                    {
                        "DATA", "1", EventId, teamId, CarId, hash, "live-driver-46", (++sequence).ToString(CultureInfo.InvariantCulture),
                        DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture), B64("SimHub"), B64(string.Empty), B64(string.Empty),
                        B64(readSessionType() ?? string.Empty), "1", "1", Number(speed), "0", B64(string.Empty), Number(fuel), Number(perLap),
                        Number(left), Number(last), Number(best), "NaN", "NaN", "0", "0", B64(string.Empty), B64(string.Empty),
                        B64(lap.HasValue ? lap.Value.ToString(CultureInfo.InvariantCulture) : string.Empty), B64(string.Empty), B64(string.Empty), "NaN"
                    });
                    // Milliseconds since the Unix epoch in UTC; one second after the epoch gives
                    // 1000.
                    long stamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                    // Any successful publish resets the counter, so only consecutive failures
                    // count toward the limit of five.
                    failures = driver.TryPublish(TeamPitwallSocketDataType.Data, sequence, stamp, packet, out sendError) ? 0 : failures + 1;
                    TeamPitwallServerMessage message; string receiveError;
                    // All pending pitwall messages are drained on each tick, and only non-null
                    // Feed messages reach the caller.
                    while (pitwall.TryProcessNext(DateTime.UtcNow, out message, out receiveError))
                        if (message != null && message.Type == TeamPitwallServerMessageType.Feed) receiveFeed(message);
                    // The server echoes each PUBLISH to the driver too; draining keeps its queue from filling.
                    while (driver.TryProcessNext(DateTime.UtcNow, out message, out receiveError)) { }
                    // After five failures in a row the worker ends itself. Clearing running makes
                    // Running report stopped, and the status text stays as the reason.
                    if (failures >= 5)
                    {
                        running = false;
                        lock (sync) status = "Live telemetrie gestopt na vijf fouten achter elkaar.";
                        break;
                    }
                    // The 200 ms pause caps the loop at five packets per second. The real rate is
                    // lower because the reads and publishing also take time.
                    Thread.Sleep(200);
                }
                // The worker stops both controllers itself when it leaves the loop, whether
                // through Stop or through the failure limit.
                driver.Stop(DateTime.UtcNow);
                pitwall.Stop(DateTime.UtcNow);
            }) { IsBackground = true, Name = "DalroLia.LiveSpeed" };
            worker.Start();
            return true;
        }

        public void Stop()
        {
            // The worker reference is taken and cleared first, so a Start that follows does not
            // join the old thread twice.
            Thread old = worker;
            worker = null;
            // Status is reset only while running, so a stop caused by five failures keeps its
            // reason visible.
            if (running) { running = false; lock (sync) status = "Live telemetrie staat uit."; }
            // Waits up to 2 s. A worker still inside a tick after that ends later on its own and
            // stops its controllers then.
            if (old != null) old.Join(2000);
        }

        /// <summary>
        /// Polls the transport state every 10 ms for up to 5 s. Faulted fails at once instead of
        /// waiting out the timeout.
        /// </summary>
        private static bool WaitOpen(LoopbackWebSocketTransport transport)
        {
            Stopwatch wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < 5000)
            {
                if (transport.State == TeamPitwallTransportState.Open) return true;
                if (transport.State == TeamPitwallTransportState.Faulted) return false;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>
        /// The first message processed decides the result: it must be a Welcome, and any other
        /// first message fails. An error with no message fails at once; otherwise polling goes on
        /// every 10 ms for up to 5 s.
        /// </summary>
        private static bool WaitWelcome(TeamPitwallSessionController session)
        {
            Stopwatch wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < 5000)
            {
                TeamPitwallServerMessage message; string error;
                if (session.TryProcessNext(DateTime.UtcNow, out message, out error))
                    return message != null && message.Type == TeamPitwallServerMessageType.Welcome;
                if (!string.IsNullOrEmpty(error)) return false;
                Thread.Sleep(10);
            }
            return false;
        }

        private static string Number(double? value)
        {
            // Finite values keep up to three decimals in invariant culture: 212.4567 gives
            // "212.457" and 8100 gives "8100". Null, NaN and infinities give "NaN".
            return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value)
                ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "NaN";
        }

        /// <summary>
        /// UTF-8 bytes in Base64; null is encoded like an empty string.
        /// </summary>
        private static string B64(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty)); }

        private static string Sha256(string value)
        {
            using (var sha = SHA256.Create())
            {
                // The code is lower-cased before hashing, so codes that differ only in case hash
                // the same. ASCII encoding turns any non-ASCII character into '?'. The result is
                // 64 lowercase hex characters.
                byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes((value ?? string.Empty).ToLowerInvariant()));
                var builder = new StringBuilder(64);
                foreach (byte b in hash) builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }
    }

    /// <summary>The browser code a planner page shows: 12 letters or digits, dashes and spaces ignored.</summary>
    internal static class PlannerBrowserApproval
    {
        /// <summary>
        /// Dashes and spaces are dropped and letters upper-cased. Any other character, including a
        /// non-ASCII letter that upper-cases outside A-Z, throws ArgumentException. So does a final
        /// length other than 12. For example, "ab12-cd34 ef56" gives "AB12CD34EF56".
        /// </summary>
        public static string NormalizeCode(string value)
        {
            var builder = new StringBuilder(12);
            foreach (char c in value ?? string.Empty)
            {
                if (c == '-' || c == ' ') continue;
                char upper = char.ToUpperInvariant(c);
                if (!((upper >= 'A' && upper <= 'Z') || (upper >= '0' && upper <= '9'))) throw new ArgumentException("Ongeldige browsercode.", "value");
                builder.Append(upper);
            }
            if (builder.Length != 12) throw new ArgumentException("Ongeldige browsercode.", "value");
            return builder.ToString();
        }
    }

    /// <summary>
    /// Hosts 002's online team feed worker in its own AppDomain, as NativePlanReader hosts the
    /// plan worker. While no worker runs, members return null or false.
    /// </summary>
    internal sealed class TeamPitwallOnlineFeedHost
    {
        private readonly object sync = new object();
        private AppDomain domain;
        /// <summary>
        /// A proxy into the other AppDomain. Every read and call on it goes through sync, and it is
        /// null whenever no worker runs.
        /// </summary>
        private IOnlineTeamFeedWorker worker;

        /// <summary>This computer's node id in the team feed.</summary>
        public string NodeId { get; private set; }

        /// <summary>
        /// "hub-" plus the first 16 hex characters of a new GUID. It is fixed for the host's
        /// lifetime, so every worker started by this host gets the same node id.
        /// </summary>
        public TeamPitwallOnlineFeedHost() { NodeId = "hub-" + Guid.NewGuid().ToString("N").Substring(0, 16); }

        public bool Running { get { lock (sync) return worker != null && worker.Running; } }
        public string Status { get { lock (sync) return worker == null ? "Live teamfeed staat uit." : worker.Status; } }

        /// <summary>
        /// Each of these pass-throughs does nothing or returns null while no worker is set.
        /// </summary>
        public void Offer(ModuleTeamLiveSnapshot telemetry, ModuleTeamLeaderboardSnapshot cars) { lock (sync) if (worker != null) worker.Offer(telemetry, cars); }
        public string TakeDataPacket() { lock (sync) return worker == null ? null : worker.TakeDataPacket(); }
        public string TakeCarsPacket() { lock (sync) return worker == null ? null : worker.TakeCarsPacket(); }

        /// <summary>
        /// Unlike the other Start methods, failures here are thrown to the caller. The new domain's
        /// base directory is the folder of the contracts assembly.
        /// </summary>
        public void Start(string eventId, string teamId, string token, DateTime expiresUtc)
        {
            Stop();
            lock (sync)
            {
                // One nonce names the domain and is handed to it twice: as domain data and through
                // Initialize.
                string nonce = Guid.NewGuid().ToString("N");
                var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ModuleTeamLeaderboardSnapshot).Assembly.Location) };
                AppDomain created = AppDomain.CreateDomain("DalroLia.TeamFeed." + nonce, null, setup);
                try
                {
                    created.SetData("DalroLia.TeamFeedNonce", nonce);
                    // Loads the worker's assembly by file path inside the new domain and returns a
                    // proxy, which must implement IOnlineTeamFeedWorker for the cast to succeed.
                    var createdWorker = (IOnlineTeamFeedWorker)created.CreateInstanceFromAndUnwrap(typeof(OnlineTeamFeedWorker).Assembly.Location, typeof(OnlineTeamFeedWorker).FullName);
                    createdWorker.Initialize(nonce);
                    createdWorker.Start(eventId, teamId, token, expiresUtc, NodeId);
                    // The fields are assigned only after Initialize and Start both succeed, so a
                    // failed start leaves the host stopped.
                    domain = created;
                    worker = createdWorker;
                }
                catch
                {
                    // The half-built domain is unloaded on a pool thread, because AppDomain.Unload
                    // blocks until the unload completes. The original exception is then rethrown.
                    ThreadPool.QueueUserWorkItem(delegate { AppDomain.Unload(created); });
                    throw;
                }
            }
        }

        public void Stop()
        {
            AppDomain old = null;
            try
            {
                lock (sync)
                {
                    // The nested finally blocks clear the fields and queue the unload even when
                    // worker.Stop throws; the exception still propagates afterwards.
                    try { if (worker != null) worker.Stop(); }
                    finally
                    {
                        worker = null;
                        old = domain;
                        domain = null;
                    }
                }
            }
            finally
            {
                // The unload runs outside the lock on a pool thread. An AppDomainUnloadedException
                // from a domain that is already gone is ignored.
                if (old != null) ThreadPool.QueueUserWorkItem(delegate
                {
                    try { AppDomain.Unload(old); }
                    catch (AppDomainUnloadedException) { }
                });
            }
        }
    }
}
