/*
 * Manifest data for a module: an integer schema version, plus strings for id, display name,
 * version, minimum hub version, entry assembly, release channel and package type.
 */
using System;

namespace DalroLia.V2.Contracts
{
    public sealed class ModuleManifest
    {
        public int SchemaVersion { get; set; }

        public string ModuleId { get; set; }

        public string DisplayName { get; set; }

        public string Version { get; set; }

        public string MinimumHubVersion { get; set; }

        public string EntryAssembly { get; set; }

        public string ReleaseChannel { get; set; }

        public string PackageType { get; set; }
    }
}
