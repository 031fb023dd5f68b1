/*
 * Hosts a plan worker inside a freshly created AppDomain and forwards its state reads and queue
 * calls across that boundary. Every property and queue method takes the same lock and returns a
 * fallback (null, a fixed status text or false) while no worker is connected. Start first calls
 * Stop, then builds a uniquely named domain, passes it a nonce through both SetData and
 * Initialize, and starts the worker. Stop clears the fields under the lock and unloads the old
 * domain on a pool thread.
 */
using System;
using System.Reflection;
using System.Threading;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Transport.Preview
{
    public sealed class NativePlanReader
    {
        /// <summary>
        /// Guards domain and worker together, so readers never see a worker whose domain is being
        /// torn down.
        /// </summary>
        private readonly object sync = new object();
        private AppDomain domain;
        private INativePlanWorker worker;
        public string Packet { get { lock (sync) return worker == null ? null : worker.Packet; } }
        public string Status { get { lock (sync) return worker == null ? "Stintplan niet verbonden" : worker.Status; } }
        public string ProposalOutcome { get { lock (sync) return worker == null ? null : worker.ProposalOutcome; } }
        public bool Running { get { lock (sync) return worker != null && worker.Running; } }
        public bool QueueEdit(string action, int index) { lock (sync) return worker != null && worker.QueueEdit(action, index); }
        public bool QueueProposal(long expectedRevision, int currentIndex, int suggestedStops, int suggestedMinutes, int suggestedPitSeconds, string suggestedDriver, string suggestedTyres, string decisionId) { lock (sync) return worker != null && worker.QueueProposal(expectedRevision, currentIndex, suggestedStops, suggestedMinutes, suggestedPitSeconds, suggestedDriver, suggestedTyres, decisionId); }
        public bool QueueAutomaticPitEstimate(long expectedRevision, int completedStintIndex, int estimatedPitSeconds, int sampleCount) { lock (sync) return worker != null && worker.QueueAutomaticPitEstimate(expectedRevision, completedStintIndex, estimatedPitSeconds, sampleCount); }
        public bool QueueFinishReset(long expectedRevision) { lock (sync) return worker != null && worker.QueueFinishReset(expectedRevision); }
        public void Start(string eventId, string teamId, string role, string token, string plannerToken, DateTime expires, string memberId = null, string memberName = null)
        {
            // Tearing down any previous worker first keeps a repeated Start from leaving two
            // domains alive behind one reader.
            Stop();
            lock (sync)
            {
                string nonce = Guid.NewGuid().ToString("N");
                // The new domain resolves assemblies from the folder that holds the shared
                // contracts assembly.
                var setup = new AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(typeof(DalroLia.V2.Contracts.ModuleTeamLeaderboardSnapshot).Assembly.Location) };
                var created = AppDomain.CreateDomain("DalroLia.Plan." + nonce, null, setup);
                try
                {
                    created.SetData("DalroLia.PlanNonce", nonce);
                    // The worker is loaded from its own assembly path and used only through the
                    // interface proxy.
                    var createdWorker = (INativePlanWorker)created.CreateInstanceFromAndUnwrap(typeof(NativePlanWorker).Assembly.Location, typeof(NativePlanWorker).FullName);
                    createdWorker.Initialize(nonce);
                    createdWorker.Start(eventId, teamId, role, token, plannerToken, expires, memberId, memberName);
                    // The fields are set only after Initialize and Start both succeed, so a failed
                    // start leaves the reader unconnected.
                    domain = created;
                    worker = createdWorker;
                }
                catch
                {
                    // Unloading on a pool thread keeps this caller and the held lock from waiting
                    // on the unload; the original exception is rethrown.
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
                    // The finally block clears the fields even when the remote Stop throws, so the
                    // reader always ends up unconnected.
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
                // The unload runs after the lock is released, and an already unloaded domain is
                // ignored.
                if (old != null) ThreadPool.QueueUserWorkItem(delegate
                {
                    try { AppDomain.Unload(old); }
                    catch (AppDomainUnloadedException) { }
                });
            }
        }
    }
}
