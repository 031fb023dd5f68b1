/*
 * Runs the host example end to end with the demo module enabled and checks its console output, the
 * demo module's log file and the saved enabled flag. HostRun is the shared launcher that the other
 * host-example tests call.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DalroLia.V2.Tests.SimHub
{
    public class PluginStartTests
    {
        /// <summary>
        /// Runs the host example as SimHub would: Init, frames through DataUpdate, End.
        /// </summary>
        [Fact]
        public void HostExampleStartsThePluginAndItsModulesThroughFrames()
        {
            string home = TestFolders.New();
            string state = Path.Combine(home, "DalroLia2", "Config", "ModuleState");
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, "dalrolia.v2.demo.enabled"), "true");

            string output = HostRun.Run(home, Path.Combine(TestFolders.SimHub, "sample-frames.jsonl"));

            Assert.Contains("Init: DalroLia.V2.SimHub.DalroLiaV2Plugin", output);
            Assert.Contains("End", output);
            // The demo log must hold its initialise, start and stop messages.
            string log = File.ReadAllText(Path.Combine(home, "DalroLia2", "Logs", "Modules", "dalrolia.v2.demo", "module.log"));
            Assert.Contains("geïnitialiseerd", log);
            Assert.Contains("gestart", log);
            Assert.Contains("gestopt", log);
            // The flag still reads true after End, so stopping at shutdown leaves the saved
            // preference alone.
            Assert.Equal("true", File.ReadAllText(Path.Combine(state, "dalrolia.v2.demo.enabled")));
        }
    }

    internal static class HostRun
    {
        /// <summary>Runs SimHubHost.exe under Mono with HOME (the user's Personal folder) set to home.</summary>
        internal static string Run(string home, params string[] args)
        {
            // Each argument is wrapped in double quotes and joined with spaces, so a path with
            // spaces stays one argument.
            var start = new ProcessStartInfo("mono", "SimHubHost.exe \"" + string.Join("\" \"", args) + "\"")
            {
                WorkingDirectory = TestFolders.SimHub,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // HOME is the only variable changed; everything else is inherited.
            start.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(start))
            {
                // Both streams are read before WaitForExit; the exit-code assert shows the output
                // on failure.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }
    }
}
