using System;
using System.Threading;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    /// <summary>
    /// Hosts the online team feed worker in its own AppDomain, as NativePlanReader hosts the plan
    /// worker: the worker only initializes in a dedicated domain whose "DalroLia.TeamFeedNonce" slot
    /// holds the nonce it is given. While no worker runs, members return null or false.
    /// </summary>
    public sealed class OnlineTeamFeedReader
    {
        private readonly object sync = new object();
        private AppDomain domain;
        private IOnlineTeamFeedWorker worker;
        public bool Running { get { lock (sync) return worker != null && worker.Running; } }
        public void Offer(ModuleTeamLiveSnapshot telemetry, ModuleTeamLeaderboardSnapshot cars) { lock (sync) if (worker != null) worker.Offer(telemetry, cars); }
        public string TakeDataPacket() { lock (sync) return worker == null ? null : worker.TakeDataPacket(); }
        public string TakeCarsPacket() { lock (sync) return worker == null ? null : worker.TakeCarsPacket(); }

        /// <summary>Each start publishes under a fresh hub node id, as the leaderboard publisher does.</summary>
        public void Start(string eventId, string teamId, string token, DateTime expires)
        {
            Stop();
            lock (sync)
            {
                string nonce = Guid.NewGuid().ToString("N");
                var setup = new AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(typeof(ModuleTeamLeaderboardSnapshot).Assembly.Location) };
                var created = AppDomain.CreateDomain("DalroLia.TeamFeed." + nonce, null, setup);
                try
                {
                    created.SetData("DalroLia.TeamFeedNonce", nonce);
                    var createdWorker = (IOnlineTeamFeedWorker)created.CreateInstanceFromAndUnwrap(typeof(OnlineTeamFeedWorker).Assembly.Location, typeof(OnlineTeamFeedWorker).FullName);
                    createdWorker.Initialize(nonce);
                    createdWorker.Start(eventId, teamId, token, expires, "hub-" + Guid.NewGuid().ToString("N"));
                    domain = created;
                    worker = createdWorker;
                }
                catch
                {
                    ThreadPool.QueueUserWorkItem(delegate { AppDomain.Unload(created); });
                    throw;
                }
            }
        }

        public void Stop()
        {
            AppDomain old;
            lock (sync)
            {
                if (worker != null) worker.Stop();
                worker = null;
                old = domain;
                domain = null;
            }
            if (old != null) ThreadPool.QueueUserWorkItem(delegate
            {
                try { AppDomain.Unload(old); }
                catch (AppDomainUnloadedException) { }
            });
        }
    }
}
