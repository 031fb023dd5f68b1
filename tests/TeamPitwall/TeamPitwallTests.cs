/*
 * Tests the team pitwall parts with a local team server and in isolation. It covers the local feed
 * probe and the bridge that applies its messages to a pitwall's offline state, and the plan reader
 * saving edits. It also covers strict parsing of server messages, the stale-proposal check on
 * plans, token-hash checks on data packets, and the reconnect backoff of the connection lifecycle.
 * The collection keeps these tests from running in parallel with other tests that change server
 * address settings.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DalroLia.V2.Stubs.TeamServer;
using DalroLia.V2.TeamPitwall;
using DalroLia.V2.TeamPitwall.Transport.Preview;
using Xunit;

namespace DalroLia.V2.Tests.TeamPitwall
{
    [Collection("Server address settings")]
    public class TeamPitwallTests
    {
        /// <summary>
        /// Three distinct 64-character values used as the driver access, the pitwall access and the
        /// local token.
        /// </summary>
        private static readonly string DriverAccess = new string('1', 64), PitwallAccess = new string('2', 64), LocalToken = new string('c', 64);

        [Fact]
        public void LocalFeedProbeGetsBothFeedsBackAndTheBridgeShowsTeamLive()
        {
            using (var server = new TeamServerStandIn(0, new[] { DriverAccess, PitwallAccess }, null))
            {
                TeamPitwallLocalFeedResult result;
                string error;
                // Runs the probe against the server's team endpoint with both access values,
                // passing null for its remaining eight arguments.
                Assert.True(new TeamPitwallLocalFeedProbe().Run(server.TeamEndpoint, "Team-Enduro1", DriverAccess, PitwallAccess,
                    null, null, null, null, null, null, null, null, out result, out error), error);
                Assert.Equal(TeamPitwallSocketDataType.Data, result.DataMessage.DataType);
                Assert.Equal(TeamPitwallSocketDataType.Cars, result.CarsMessage.DataType);

                // As the module applies them: through the bridge into a pitwall's offline state.
                var state = new TeamPitwallOfflineState(new TeamPitwallIdentity("DalroLia-Live", "Team-Enduro1", LocalToken), TeamPitwallRole.Pitwall, "preview-pitwall-46", "46");
                // The bridge gets the same identity as the state it writes into.
                var bridge = new TeamPitwallServerFeedBridge(state, new TeamPitwallIdentity("DalroLia-Live", "Team-Enduro1", LocalToken));
                DateTime now = DateTime.UtcNow;
                // Both messages are applied at the same time, then a view built from the snapshot
                // at that time must read TEAM LIVE, a speed of 247.5 km/h and two cars.
                Assert.True(bridge.TryApply(result.DataMessage, now, out error), error);
                Assert.True(bridge.TryApply(result.CarsMessage, now, out error), error);
                var view = new TeamPitwallPropertyView(state.GetSnapshot(now), true, "live");
                Assert.Equal("TEAM LIVE", view.GetValue("DalroLia.Team.FeedStatus"));
                Assert.Equal(247.5, view.GetValue("DalroLia.Team.SpeedKmh"));
                Assert.Equal(2, view.GetValue("DalroLia.Team.CarsCount"));
            }
        }

        [Fact]
        public void PlanReaderSavesAnEditAndReadsTheNewRevision()
        {
            using (var server = new TeamServerStandIn(0, null, null))
            {
                // The reader finds the plan server through DALROLIA_PLAN_SERVER, which is set
                // before Start.
                Environment.SetEnvironmentVariable("DALROLIA_PLAN_SERVER", server.PlanEndpoint);
                var reader = new NativePlanReader();
                try
                {
                    reader.Start("DalroLia-Live", "Team-Enduro1", "PITWALL", new string('a', 64), new string('b', 64), DateTime.UtcNow.AddHours(1));
                    // Packets arrive asynchronously, so each check polls through WaitFor and
                    // reports the reader's status if it times out.
                    Assert.True(WaitFor(() => reader.Packet != null), reader.Status);
                    Assert.Contains("\"revision\":0", reader.Packet);
                    // An add edit at index 0 must produce revision 1 whose first stint has
                    // driver-1.
                    Assert.True(reader.QueueEdit("add", 0));
                    Assert.True(WaitFor(() => (reader.Packet ?? string.Empty).Contains("\"revision\":1")), reader.Status);
                    Assert.Contains("\"stints\":[{\"driver\":\"driver-1\"", reader.Packet);
                    // The tyre menu's choice names, as the module sends them.
                    Assert.True(reader.QueueEdit("tyres-set-all-medium", 0));
                    Assert.True(WaitFor(() => (reader.Packet ?? string.Empty).Contains("\"tyres\":\"all-medium\"")), reader.Status);
                }
                finally { reader.Stop(); }
            }
        }

        [Fact]
        public void ServerMessagesAreParsedStrictly()
        {
            var identity = new TeamPitwallSocketIdentity("DalroLia-Live", "Team-Enduro1", "46", PitwallAccess, "node-1", TeamPitwallRole.Pitwall);
            TeamPitwallServerMessage message;
            string error;
            // A PONG with exactly type, version and serverTime parses; the same message with one
            // extra field fails, and a WELCOME whose role is DRIVER fails for this pitwall
            // identity.
            Assert.True(TeamPitwallWebSocketContract.TryParseServerMessage("{\"type\":\"PONG\",\"version\":3,\"serverTime\":5}", identity, out message, out error), error);
            Assert.False(TeamPitwallWebSocketContract.TryParseServerMessage("{\"type\":\"PONG\",\"version\":3,\"serverTime\":5,\"extra\":1}", identity, out message, out error));
            Assert.False(TeamPitwallWebSocketContract.TryParseServerMessage("{\"type\":\"WELCOME\",\"version\":3,\"route\":\"DalroLia-Live/Team-Enduro1\",\"role\":\"DRIVER\",\"serverTime\":5}", identity, out message, out error));
        }

        [Fact]
        public void StaleProposalIsRefused()
        {
            const string state = "{\"type\":\"PLAN_STATE\",\"version\":3,\"revision\":4,\"plan\":{\"drivers\":[{\"id\":\"d1\",\"name\":\"A\"}],\"stints\":[]}}";
            long revision;
            // The plan state is at revision 4, so a proposal based on revision 3 throws
            // STALE_PROPOSAL, while one based on 4 returns a plan with a stint.
            var stale = Assert.Throws<InvalidOperationException>(() => NativePlanWorker.ProposalPlan(state, 3, -1, 1, 60, 60, "A", "none", out revision));
            Assert.Equal("STALE_PROPOSAL", stale.Message);
            Assert.Contains("\"stints\":[{", NativePlanWorker.ProposalPlan(state, 4, -1, 1, 60, 60, "A", "none", out revision));
        }

        [Fact]
        public void PacketsWithAnotherTokenHashAreRefused()
        {
            var state = new TeamPitwallOfflineState(new TeamPitwallIdentity("DalroLia-Live", "Team-Enduro1", LocalToken), TeamPitwallRole.Pitwall, "node-1", "46");
            string error;
            // The packet's token hash must match the state's token; the upper-cased local token is
            // accepted, so case is ignored.
            Assert.False(state.TryApplyPacket(DataPacket(new string('d', 64)), DateTime.UtcNow, out error));
            Assert.True(state.TryApplyPacket(DataPacket(LocalToken.ToUpperInvariant()), DateTime.UtcNow, out error), error);
        }

        [Fact]
        public void LostConnectionsBackOffThenFail()
        {
            var lifecycle = new TeamPitwallConnectionLifecycle();
            DateTime t = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            lifecycle.Enable(true, t);
            // Right after Enable, marking a socket connected reports no change.
            Assert.False(lifecycle.MarkSocketConnected(t));
            int[] delays = { 2, 5, 10, 30 };
            // Each lost connection waits 2, 5, 10, then 30 seconds. One millisecond before the
            // delay, Tick reports no change and the state stays ReconnectDelay; at the delay, Tick
            // moves it to Ready.
            foreach (int delay in delays)
            {
                Assert.True(lifecycle.BeginConnection(t));
                Assert.True(lifecycle.MarkConnectionLost(t));
                Assert.False(lifecycle.Tick(t.AddSeconds(delay).AddMilliseconds(-1)));
                Assert.Equal(TeamPitwallConnectionState.ReconnectDelay, lifecycle.Current.State);
                t = t.AddSeconds(delay);
                Assert.True(lifecycle.Tick(t));
                Assert.Equal(TeamPitwallConnectionState.Ready, lifecycle.Current.State);
            }
            // After the fourth delay, a connection begun and left for PhaseTimeout ends in Failed.
            Assert.True(lifecycle.BeginConnection(t));
            Assert.True(lifecycle.Tick(t.Add(TeamPitwallConnectionLifecycle.PhaseTimeout)));
            Assert.Equal(TeamPitwallConnectionState.Failed, lifecycle.Current.State);
        }

        /// <summary>
        /// Builds a 33-field pipe-joined DATA packet: nine header fields with the token hash at
        /// index 5, the remaining fields set to 0, and the listed indices left empty.
        /// </summary>
        private static string DataPacket(string tokenHash)
        {
            var fields = new string[33];
            for (int i = 9; i < 33; i++) fields[i] = "0";
            new[] { "DATA", "1", "DalroLia-Live", "Team-Enduro1", "46", tokenHash, "node-1", "1", "1" }.CopyTo(fields, 0);
            foreach (int text in new[] { 9, 10, 11, 12, 17, 27, 28, 29, 30, 31 }) fields[text] = string.Empty;
            return string.Join("|", fields);
        }

        /// <summary>
        /// Polls every 50 ms for up to 15 seconds.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var elapsed = Stopwatch.StartNew();
            while (elapsed.ElapsedMilliseconds < 15000) { if (condition()) return true; Thread.Sleep(50); }
            return false;
        }
    }
}
