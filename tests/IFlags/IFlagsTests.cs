/*
 * Tests the iFlags module in three ways: through the host example with a frame file, in-process
 * through a ModuleHost started by StartIFlags, and through the setup probe that reads SimHub
 * settings files. The in-process tests cast the single module instance to the action, settings and
 * property interfaces and read properties by name under DalroLia.iFlags. StartIFlags stores its
 * user root in _userRoot, which the brightness test needs later to find settings.json, so
 * StartIFlags must run first.
 */
using System.IO;
using System.Linq;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using DalroLia.V2.IFlags;
using DalroLia.V2.Tests.SimHub;
using Xunit;

namespace DalroLia.V2.Tests.IFlags
{
    public class IFlagsTests
    {
        [Fact]
        public void FlagFramesSetTheSideModesWithRedOverYellow()
        {
            string home = TestFolders.New();
            Directory.CreateDirectory(Path.Combine(home, "DalroLia2", "Config", "ModuleState"));
            // The flag goes under home/DalroLia2 because the host run sets HOME to home.
            File.WriteAllText(Path.Combine(home, "DalroLia2", "Config", "ModuleState", "dalrolia.v2.iflags.enabled"), "true");
            string frames = Path.Combine(home, "flags.jsonl");
            // Both frames keep Flag_Yellow at 1. The first adds a car on the left and a started
            // engine; the second drops those and adds a native game phase value.
            File.WriteAllLines(frames, new[]
            {
                "{\"GameRunning\":true,\"NewData\":{\"Flag_Yellow\":1,\"SpotterCarLeft\":1,\"EngineStarted\":1}}",
                "{\"GameRunning\":true,\"NewData\":{\"Flag_Yellow\":1},\"Native\":{\"scoring\":{\"scoringInfo\":{\"mGamePhase\":7}}}}"
            });

            // A print after each frame: the first shows yellow, the second red.
            string[] lines = HostRun.Run(home, frames, "--hz", "2", "--interval", "0.1").Split('\n').Select(l => l.Trim()).ToArray();

            // Prints are collected in output order, so the first entry belongs to the first frame
            // and the last to the second. Trim removes carriage returns and spaces.
            string[] left = lines.Where(l => l.StartsWith("DalroLia.iFlags.LeftMode")).ToArray();
            string[] right = lines.Where(l => l.StartsWith("DalroLia.iFlags.RightMode")).ToArray();
            // First frame: spotter on the left, yellow on the right.
            Assert.Equal("DalroLia.iFlags.LeftMode = SPOTTER", left[0]);
            Assert.Equal("DalroLia.iFlags.RightMode = YELLOW", right[0]);
            // Second frame: the phase value turns both sides RED although yellow is still set.
            Assert.Equal("DalroLia.iFlags.LeftMode = RED", left.Last());
            Assert.Equal("DalroLia.iFlags.RightMode = RED", right.Last());
            Assert.Contains("DalroLia.iFlags.EngineStarted = True", lines);
        }

        [Fact]
        public void TestNextCyclesTheLampTestAsTheSettingsPageCallsIt()
        {
            ModuleRuntime runtime = StartIFlags();
            var actions = (IDalroLiaActionModule)runtime.Instance;
            var source = (IDalroLiaPropertySource)runtime.Instance;

            // The first press starts the lamp test at LEFTCHECK.
            Assert.True(actions.ExecuteAction("test-next").Success);
            Assert.Equal("LEFTCHECK", source.GetPropertyValue("DalroLia.iFlags.TestMode"));
            // Seven more presses, eight in total, reach the step with SPOTTER on the left and OFF
            // on the right.
            for (int press = 0; press < 7; press++) actions.ExecuteAction("test-next");
            Assert.Equal("SPOTTER", source.GetPropertyValue("DalroLia.iFlags.LeftMode"));
            Assert.Equal("OFF", source.GetPropertyValue("DalroLia.iFlags.RightMode"));
            // Presses nine and ten end the cycle at OFF, and press eleven starts it again at
            // LEFTCHECK.
            actions.ExecuteAction("test-next"); actions.ExecuteAction("test-next");
            Assert.Equal("OFF", source.GetPropertyValue("DalroLia.iFlags.TestMode"));
            actions.ExecuteAction("test-next");
            Assert.Equal("LEFTCHECK", source.GetPropertyValue("DalroLia.iFlags.TestMode"));
            // test-yellow followed by test-next gives BLUE on the left.
            actions.ExecuteAction("test-yellow");
            actions.ExecuteAction("test-next");
            Assert.Equal("BLUE", source.GetPropertyValue("DalroLia.iFlags.LeftMode"));
            // test-off ends the test from the middle of the cycle; an unknown action id is
            // refused.
            Assert.True(actions.ExecuteAction("test-off").Success);
            Assert.Equal("OFF", source.GetPropertyValue("DalroLia.iFlags.TestMode"));
            Assert.False(actions.ExecuteAction("onbekend").Success);
        }

        [Fact]
        public void BrightnessStaysWithinTenToAHundredAndIsSaved()
        {
            ModuleRuntime runtime = StartIFlags();
            var actions = (IDalroLiaActionModule)runtime.Instance;
            var settings = (IDalroLiaSettingsModule)runtime.Instance;
            var source = (IDalroLiaPropertySource)runtime.Instance;

            // After five presses brightness reads 100, its upper bound.
            for (int press = 0; press < 5; press++) actions.ExecuteAction("brightness-up");
            Assert.Equal(100, source.GetPropertyValue("DalroLia.iFlags.Brightness"));
            // A setting of 3 is accepted but raised to the lower bound of 10; NaN is refused.
            Assert.True(settings.SetSetting("brightness", 3).Success);
            Assert.Equal(10, source.GetPropertyValue("DalroLia.iFlags.Brightness"));
            Assert.False(settings.SetSetting("brightness", double.NaN).Success);
            // animation-speed 12 is accepted and stored as 10, and both values are in
            // settings.json under the user root once SetSetting returns.
            Assert.True(settings.SetSetting("animation-speed", 12).Success);
            string saved = File.ReadAllText(Path.Combine(_userRoot, "Config", "Modules", "dalrolia.v2.iflags", "settings.json"));
            Assert.Contains("\"Brightness\":10", saved);
            Assert.Contains("\"AnimationSpeed\":10", saved);
        }

        [Fact]
        public void TheSetupProbeReadsSimHubsRgbMatrixSettings()
        {
            // The test SimHub folder holds a settings file with the profile installed and active
            // for the game.
            IFlagsSetupStatus status = new IFlagsSimHubSetupProbe(TestFolders.SimHub).Read();

            Assert.True(status.SettingsFileFound);
            Assert.True(status.ProfileInstalled);
            Assert.True(status.ProfileActiveForLmu);
            Assert.Equal("DalroLia iFlags", status.ActiveProfileName);

            // A second folder whose LastGameProfiles entry for lmu names ander while the profile's
            // id is x, so the profile counts as installed but not active.
            string other = TestFolders.New();
            Directory.CreateDirectory(Path.Combine(other, "PluginsData", "Common"));
            File.WriteAllText(Path.Combine(other, "PluginsData", "Common", "ArduinoRGBMatrixSettings.json"),
                "{\"LastGameProfiles\":{\"lmu\":\"ander\"},\"Profiles\":[{\"ProfileId\":\"x\",\"Name\":\"DalroLia iFlags\"}]}");
            status = new IFlagsSimHubSetupProbe(other).Read();
            Assert.True(status.ProfileInstalled);
            Assert.False(status.ProfileActiveForLmu);
        }

        /// <summary>
        /// Set by StartIFlags; null until it runs.
        /// </summary>
        private string _userRoot;

        private ModuleRuntime StartIFlags()
        {
            // Unlike the frame test, no enabled flag is written; the module is started explicitly,
            // and host.Start must return true.
            _userRoot = TestFolders.New();
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), _userRoot);
            host.Discover();
            Assert.True(host.Start("dalrolia.v2.iflags"));
            return host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.iflags");
        }
    }
}
