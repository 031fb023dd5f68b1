using System.IO;
using System.Linq;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using Xunit;

namespace DalroLia.V2.Tests.Core
{
    public class ModuleHostTests
    {
        [Fact]
        public void DiscoverLoadsTheDemoModuleAndStartsItByItsSavedPreference()
        {
            string userRoot = TestFolders.New();
            string preference = Path.Combine(userRoot, "Config", "ModuleState", "dalrolia.v2.demo.enabled");
            Directory.CreateDirectory(Path.GetDirectoryName(preference));
            File.WriteAllText(preference, "true");
            var host = new ModuleHost(Path.Combine(TestFolders.SimHub, "DalroLia2", "Modules"), userRoot);

            host.Discover();

            ModuleRuntime demo = host.Modules.Single(m => m.Manifest != null && m.Manifest.ModuleId == "dalrolia.v2.demo");
            Assert.Equal(ModuleHealthState.Healthy, demo.Health.State);
            Assert.True(host.Stop("dalrolia.v2.demo"));
            Assert.Equal("false", File.ReadAllText(preference));
        }
    }
}
