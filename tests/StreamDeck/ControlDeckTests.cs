/*
 * Tests the StreamDeck module's command path and status file. The first test builds a ModuleHost
 * in-process and writes a line into the command file under home/DalroLia Voice. The second reuses
 * the rejoin assist frame helpers to drive the host example. The third checks the command gate and
 * the file reader on their own.
 */
using System;
using System.IO;
using System.Linq;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.StreamDeck;
using Xunit;

namespace DalroLia.V2.Tests.StreamDeck
{
    public class ControlDeckTests
    {
        /// <summary>
        /// A line in PrisaToCommand.txt is read by the Stream Deck module's DataUpdate and reaches
        /// the iFlags module's action through the host's dispatch.
        /// </summary>
        [Fact]
        public void CommandFileLineReachesTheIFlagsAction()
        {
            string home = TestFolders.New();
            string userRoot = Path.Combine(home, "DalroLia2");
            string state = Path.Combine(userRoot, "Config", "ModuleState");
            Directory.CreateDirectory(state);
            // Both modules are enabled, because the command travels through the host to an iFlags
            // action.
            File.WriteAllText(Path.Combine(state, "dalrolia.v2.streamdeck.enabled"), "true");
            File.WriteAllText(Path.Combine(state, "dalrolia.v2.iflags.enabled"), "true");
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), userRoot);
            host.Discover();
            object deck = host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.streamdeck").Instance;
            var iFlags = (IDalroLiaPropertySource)host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.iflags").Instance;

            // The command folder sits next to the DalroLia2 user root, under the same home.
            string folder = Path.Combine(home, "DalroLia Voice");
            Directory.CreateDirectory(folder);
            // A command line is ticks, a bar, then the command id; current ticks keep it inside
            // the gate's age limit.
            File.WriteAllText(Path.Combine(folder, ControlDeckCommandFileReader.CommandFileName), DateTime.UtcNow.Ticks + "|IFLAGS_YELLOW");
            System.Threading.Thread.Sleep(150);
            ((IDalroLiaDataUpdateModule)deck).DataUpdate();

            // The command shows on iFlags as ManualTestMode YELLOW, and the status file appears in
            // the same folder.
            Assert.Equal("YELLOW", iFlags.GetPropertyValue("DalroLia.iFlags.ManualTestMode"));
            Assert.True(File.Exists(Path.Combine(folder, StreamDeckModule.StatusFileName)));
        }

        /// <summary>
        /// Through the host example: frames with the limiter on and a car alongside show in the
        /// preview properties and in PrisaTo.status.
        /// </summary>
        [Fact]
        public void LimiterAndCarAlongsideReachPreviewAndStatusFile()
        {
            string home = TestFolders.New();
            // Eight frames with the limiter on and a car on the left; only the StreamDeck module
            // is enabled.
            string output = RejoinAssist.RejoinAssistTests.Run(home, Enumerable.Repeat(RejoinAssist.RejoinAssistTests.Frame(true, true, false, 60), 8), "dalrolia.v2.streamdeck");

            Assert.Contains("DalroLia.StreamDeck.PreviewPitLimiter = True", output);
            Assert.Contains("DalroLia.StreamDeck.PreviewSpotterLeft = True", output);
            string status = File.ReadAllText(Path.Combine(home, "DalroLia Voice", StreamDeckModule.StatusFileName));
            // Each entry ends in a newline, so these asserts match whole values. RemainingLaps 8
            // matches TotalLaps 10 minus CurrentLap 3, plus one.
            Assert.Contains("PitLimiter=1\n", status);
            Assert.Contains("SpotterLeft=1\n", status);
            Assert.Contains("RemainingLaps=8\n", status);
        }

        [Fact]
        public void StaleRepeatedAndOversizedCommandsAreRefused()
        {
            DateTime now = DateTime.UtcNow;
            var gate = new ControlDeckCommandGate();
            // A command six seconds old is stale.
            Assert.Equal("stale", gate.Validate(now.AddSeconds(-6).Ticks + "|IFLAGS_DIMMER", now).FailureCode);
            Assert.True(gate.Validate(now.Ticks + "|IFLAGS_DIMMER", now).Accepted);
            // The same line a second time counts as replayed.
            Assert.Equal("replayed", gate.Validate(now.Ticks + "|IFLAGS_DIMMER", now).FailureCode);
            // One tick later avoids the replay check, so the unknown command id is what fails.
            Assert.Equal("unknown-command", gate.Validate(now.AddTicks(1).Ticks + "|FORMAT_C", now).FailureCode);

            string root = TestFolders.New();
            // A 300-character command is refused by the file reader as too-large.
            File.WriteAllText(Path.Combine(root, ControlDeckCommandFileReader.CommandFileName), now.Ticks + "|" + new string('X', 300));
            Assert.Equal("too-large", new ControlDeckCommandFileReader(root).ReadOnce(now).FailureCode);
        }
    }
}
