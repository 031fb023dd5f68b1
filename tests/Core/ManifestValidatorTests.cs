using System.IO;
using DalroLia.V2.Contracts;
using DalroLia.V2.Core;
using Xunit;

namespace DalroLia.V2.Tests.Core
{
    public class ManifestValidatorTests
    {
        [Fact]
        public void RefusesManifestsThatBreakTheRules()
        {
            string dir = TestFolders.New();
            File.WriteAllText(Path.Combine(dir, "RC2.Demo.dll"), "x");
            Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(Manifest("DalroLia.v2.demo", "0.1.0", "RC2.Demo.dll"), dir));
            Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(Manifest("dalrolia.v2.demo", "0.1", "RC2.Demo.dll"), dir));
            Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(Manifest("dalrolia.v2.demo", "0.1.0", "../RC2.Demo.dll"), dir));
            ManifestValidator.Validate(Manifest("dalrolia.v2.demo", "0.1.0", "RC2.Demo.dll"), dir);
        }

        private static ModuleManifest Manifest(string id, string version, string entry)
        {
            return new ModuleManifest { SchemaVersion = 1, ModuleId = id, DisplayName = "Demo", Version = version, MinimumHubVersion = "0.1.0", EntryAssembly = entry, PackageType = "module" };
        }
    }
}
