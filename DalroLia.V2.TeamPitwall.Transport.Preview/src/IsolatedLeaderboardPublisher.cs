/*
 * Runs an online leaderboard publisher inside its own AppDomain, so the TLS setting it needs stays
 * inside that domain. IsolatedLeaderboardPublisher creates the domain lazily on the first
 * ProbeHandshake, WorkerTlsPolicy or Start call. It hands the domain a random nonce through domain
 * data, and the worker agrees to initialize only when it finds that same nonce. Every call goes
 * through one lock. Stop and Dispose detach the worker and domain under that lock, then unload the
 * domain on a thread-pool thread, so a later Start after Stop builds a fresh domain.
 */
using System;
using System.Threading;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    public sealed class IsolatedLeaderboardWorker : MarshalByRefObject
    {
        OnlineLeaderboardPublisher publisher;
        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy held across the domain
        /// boundary does not go stale while idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        public void Initialize(string nonce)
        {
            // Refuses to run in the default domain or in any domain lacking the matching nonce, so
            // the process-wide protocol change on the next line only lands in a domain made by
            // EnsureDomain.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain() || string.IsNullOrEmpty(nonce) || !string.Equals(AppDomain.CurrentDomain.GetData("DalroLia.TlsDomainNonce") as string, nonce, StringComparison.Ordinal)) throw new InvalidOperationException("Dedicated DalroLia domain required.");
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            publisher = new OnlineLeaderboardPublisher();
        }
        /// <summary>
        /// Returns the SecurityProtocolType flags as a number, for example 3072 when only Tls12 is
        /// set.
        /// </summary>
        public int TlsPolicy() { return (int)System.Net.ServicePointManager.SecurityProtocol; }
        public bool ProbeHandshake()
        {
            // False before Initialize has created the publisher.
            if (publisher == null) return false;
            // Any failure, including cancellation after 5 seconds, is reported as false rather
            // than thrown.
            try
            {
                using (System.Net.WebSockets.ClientWebSocket client = new System.Net.WebSockets.ClientWebSocket())
                using (System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    client.Options.SetRequestHeader("Origin", "https://team.pitwall.example");
                    client.ConnectAsync(new Uri(Environment.GetEnvironmentVariable("DALROLIA_TEAM_SERVER") ?? "wss://team.pitwall.example/team"), cancel.Token).GetAwaiter().GetResult();
                    return client.State == System.Net.WebSockets.WebSocketState.Open;
                }
            }
            catch { return false; }
        }
        public bool Running { get { return publisher != null && publisher.Running; } }
        public string Status { get { return publisher == null ? "Online leaderboard staat uit." : publisher.Status; } }
        public void Start(string eventId, string teamId, string token, DateTime expires) { publisher.Start(eventId, teamId, token, expires); }
        public void Offer(ModuleTeamLeaderboardSnapshot snapshot) { publisher.Offer(snapshot); }
        public void Stop() { if (publisher != null) publisher.Stop(); }
    }

    public sealed class IsolatedLeaderboardPublisher : IDisposable
    {
        readonly object sync = new object();
        AppDomain domain;
        IsolatedLeaderboardWorker worker;
        bool disposed;
        public bool Running { get { lock (sync) return worker != null && worker.Running; } }
        public string Status { get { lock (sync) return worker == null ? "Online leaderboard staat uit." : worker.Status; } }
        void EnsureDomain()
        {
            if (disposed) throw new ObjectDisposedException("IsolatedLeaderboardPublisher");
            if (worker != null) return;
            string nonce = Guid.NewGuid().ToString("N");
            AppDomainSetup setup = new AppDomainSetup();
            // Points the new domain at the folder holding the contracts assembly, so the snapshot
            // type can be resolved there.
            setup.ApplicationBase = System.IO.Path.GetDirectoryName(typeof(ModuleTeamLeaderboardSnapshot).Assembly.Location);
            AppDomain newDomain = AppDomain.CreateDomain("DalroLia.Leaderboard." + nonce, null, setup);
            // If setup or Initialize throws, the new domain is unloaded and the exception
            // rethrown, leaving worker null so the next call tries again.
            try
            {
                newDomain.SetData("DalroLia.TlsDomainNonce", nonce);
                IsolatedLeaderboardWorker newWorker = (IsolatedLeaderboardWorker)newDomain.CreateInstanceFromAndUnwrap(typeof(IsolatedLeaderboardWorker).Assembly.Location, typeof(IsolatedLeaderboardWorker).FullName);
                newWorker.Initialize(nonce);
                domain = newDomain; worker = newWorker;
            }
            catch { AppDomain.Unload(newDomain); throw; }
        }
        public bool ProbeHandshake() { lock (sync) { EnsureDomain(); return worker.ProbeHandshake(); } }
        public int WorkerTlsPolicy() { lock (sync) { EnsureDomain(); return worker.TlsPolicy(); } }
        public void Start(string eventId, string teamId, string token, DateTime expires) { lock (sync) { EnsureDomain(); worker.Start(eventId, teamId, token, expires); } }
        /// <summary>
        /// Does not create a domain; snapshots are dropped while nothing is running.
        /// </summary>
        public void Offer(ModuleTeamLeaderboardSnapshot snapshot) { lock (sync) { if (worker != null && worker.Running) worker.Offer(snapshot); } }
        public void Stop()
        {
            AppDomain old;
            // Only references are swapped under the lock; unloading happens outside it.
            lock (sync) { if (worker != null) worker.Stop(); worker = null; old = domain; domain = null; }
            UnloadLater(old);
        }
        static void UnloadLater(AppDomain old)
        {
            // Unload runs on the pool because it can block; an already-unloaded domain is ignored.
            if (old != null) ThreadPool.QueueUserWorkItem(delegate(object s) { try { AppDomain.Unload(old); } catch(AppDomainUnloadedException) { } });
        }
        public void Dispose()
        {
            AppDomain old;
            lock (sync)
            {
                // Later calls to Dispose do nothing, and EnsureDomain then throws
                // ObjectDisposedException.
                if (disposed) return; disposed = true;
                if (worker != null) worker.Stop();
                worker = null; old = domain; domain = null;
            }
            UnloadLater(old);
        }
    }
}
