/*
 * Hosts a realtime leaderboard transport inside a separate AppDomain and exposes it to the host
 * through a remoting proxy. The facade builds a domain, stores a fresh random nonce in that
 * domain's data and creates the worker there. Initialize then checks that nonce before it creates
 * the publisher and sets the TLS setting, which is static and so affects only that domain. All
 * facade calls are serialized on one lock. Stop and Dispose release the worker and unload its
 * domain in the background, so the next start builds a new one.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    /// <summary>
    /// Runs the realtime leaderboard transport in a dedicated AppDomain. Unloading
    /// this domain on shutdown releases the state created by that transport,
    /// also across stop/start cycles.
    /// </summary>
    public sealed class IsolatedLeaderboardWorker : MarshalByRefObject
    {
        /// <summary>
        /// Stays null until Initialize succeeds; Running, Status and Stop allow for that, while
        /// Start and Offer expect it set.
        /// </summary>
        private OnlineLeaderboardPublisher publisher;

        /// <summary>
        /// A null lease lets the cross-domain proxy live for as long as the domain does, instead of
        /// being disconnected after idle time.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        public void Initialize(string nonce)
        {
            // Rejects the default domain, an empty nonce, or a nonce that differs from the one the
            // facade stored under this key, so the worker only initializes inside a domain built
            // by EnsureDomain.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain()
                || string.IsNullOrEmpty(nonce)
                || !string.Equals(AppDomain.CurrentDomain.GetData("DalroLia.TlsDomainNonce") as string,
                    nonce, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Dedicated DalroLia domain required.");
            }
            // Configure the transport domain before its first WebSocket call.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            publisher = new OnlineLeaderboardPublisher();
        }

        public int TlsPolicy()
        {
            // Returns the flags as a plain int so the caller can check the worker domain's
            // setting, which may differ from its own.
            return (int)ServicePointManager.SecurityProtocol;
        }

        public bool ProbeHandshake()
        {
            // Before Initialize there is no publisher, so the probe reports failure without
            // connecting.
            if (publisher == null) return false;
            // Any failure, including cancellation after the 5000 ms timeout, turns into false; the
            // probe socket is disposed either way.
            try
            {
                using (var client = new ClientWebSocket())
                using (var timeout = new CancellationTokenSource(5000))
                {
                    client.Options.SetRequestHeader("Origin", "https://team.leaderboard.example");
                    client.ConnectAsync(new Uri("wss://team.leaderboard.example/team"), timeout.Token)
                        .GetAwaiter().GetResult();
                    return client.State == WebSocketState.Open;
                }
            }
            catch { return false; }
        }

        public bool Running { get { return publisher != null && publisher.Running; } }
        public string Status { get { return publisher == null ? "Online leaderboard staat uit." : publisher.Status; } }
        public void Start(string eventId, string teamId, string token, DateTime expires)
        {
            publisher.Start(eventId, teamId, token, expires);
        }
        public void Offer(ModuleTeamLeaderboardSnapshot snapshot) { publisher.Offer(snapshot); }
        public void Stop() { if (publisher != null) publisher.Stop(); }
    }

    /// <summary>
    /// In-process facade that creates one disposable AppDomain per start and forwards
    /// leaderboard snapshots and status across that boundary.
    /// </summary>
    public sealed class IsolatedLeaderboardPublisher : IDisposable
    {
        /// <summary>
        /// Guards domain, worker and disposed, so creating, starting and tearing down never
        /// overlap.
        /// </summary>
        private readonly object sync = new object();
        private AppDomain domain;
        private IsolatedLeaderboardWorker worker;
        private bool disposed;

        public bool Running
        {
            get { lock (sync) return worker != null && worker.Running; }
        }

        public string Status
        {
            get { lock (sync) return worker == null ? "Online leaderboard staat uit." : worker.Status; }
        }

        private void EnsureDomain()
        {
            if (disposed) throw new ObjectDisposedException("IsolatedLeaderboardPublisher");
            // A live worker is reused, so repeated Start or probe calls share one domain until
            // Stop.
            if (worker != null) return;
            string nonce = Guid.NewGuid().ToString("N");
            AppDomainSetup setup = new AppDomainSetup();
            // The new domain resolves assemblies from the directory holding the contracts
            // assembly.
            setup.ApplicationBase = System.IO.Path.GetDirectoryName(typeof(ModuleTeamLeaderboardSnapshot).Assembly.Location);
            AppDomain created = AppDomain.CreateDomain("DalroLia.Leaderboard." + nonce, null, setup);
            try
            {
                created.SetData("DalroLia.TlsDomainNonce", nonce);
                var proxy = (IsolatedLeaderboardWorker)created.CreateInstanceFromAndUnwrap(
                    typeof(IsolatedLeaderboardWorker).Assembly.Location,
                    typeof(IsolatedLeaderboardWorker).FullName);
                // The fields are assigned only after Initialize succeeds, so a failed setup leaves
                // them null and a later call retries from scratch.
                proxy.Initialize(nonce);
                domain = created;
                worker = proxy;
            }
            catch
            {
                AppDomain.Unload(created);
                throw;
            }
        }

        public bool ProbeHandshake()
        {
            lock (sync) { EnsureDomain(); return worker.ProbeHandshake(); }
        }

        public int WorkerTlsPolicy()
        {
            lock (sync) { EnsureDomain(); return worker.TlsPolicy(); }
        }

        public void Start(string eventId, string teamId, string token, DateTime expires)
        {
            lock (sync)
            {
                EnsureDomain();
                worker.Start(eventId, teamId, token, expires);
            }
        }

        public void Offer(ModuleTeamLeaderboardSnapshot snapshot)
        {
            lock (sync)
            {
                // Snapshots are dropped while nothing is running; Offer never creates a domain.
                if (worker != null && worker.Running) worker.Offer(snapshot);
            }
        }

        public void Stop()
        {
            AppDomain old;
            lock (sync)
            {
                // Fields are cleared under the lock, but the unload happens outside it so other
                // callers are not blocked.
                if (worker != null) worker.Stop();
                worker = null;
                old = domain;
                domain = null;
            }
            UnloadLater(old);
        }

        private static void UnloadLater(AppDomain old)
        {
            if (old != null)
            {
                // Unloading runs on a pool thread, so the caller does not wait for the domain's
                // threads to stop; a domain that is already unloaded is ignored.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try { AppDomain.Unload(old); }
                    catch (AppDomainUnloadedException) { }
                });
            }
        }

        public void Dispose()
        {
            AppDomain old;
            lock (sync)
            {
                // A second Dispose does nothing; once disposed, EnsureDomain throws, while Running
                // and Status still report the stopped state.
                if (disposed) return;
                disposed = true;
                if (worker != null) worker.Stop();
                worker = null;
                old = domain;
                domain = null;
            }
            UnloadLater(old);
        }
    }
}
