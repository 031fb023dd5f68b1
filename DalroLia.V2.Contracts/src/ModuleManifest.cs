/*
 * Data types that describe a module package and report its running state.
 */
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

    public sealed class ModuleHealth
    {
        public ModuleHealthState State { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Shortcut constructors that pair a state with its message; only Healthy and Stopped have
        /// one here.
        /// </summary>
        public static ModuleHealth Healthy(string message)
        {
            return new ModuleHealth { State = ModuleHealthState.Healthy, Message = message };
        }

        public static ModuleHealth Stopped(string message)
        {
            return new ModuleHealth { State = ModuleHealthState.Stopped, Message = message };
        }
    }
}
