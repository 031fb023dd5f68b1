/*
 * Implements a minimal module that keeps the host-supplied context, toggles a running flag on
 * Start and Stop, logs each step, and reports health from that flag. Initialize must run before
 * Start or Stop, because both log through the stored context.
 */
using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Demo
{
    /// <summary>
    /// Eenvoudige testmodule die aantoont dat de module-API werkt.
    /// </summary>
    public sealed class DemoModule : IDalroLiaModule
    {
        /// <summary>
        /// Assigned only in Initialize and used by Start and Stop for logging.
        /// </summary>
        private IModuleContext _context;
        /// <summary>
        /// Starts false, so GetHealth reports Stopped until Start has run.
        /// </summary>
        private bool _running;

        public ModuleManifest Manifest
        {
            get
            {
                // A fresh manifest object is built on every read of the property.
                return new ModuleManifest
                {
                    SchemaVersion = 1,
                    ModuleId = "dalrolia.v2.demo",
                    DisplayName = "Foundation Demo",
                    Version = "0.1.0",
                    MinimumHubVersion = "0.1.0",
                    EntryAssembly = "RC2.Demo.dll",
                    ReleaseChannel = "test",
                    PackageType = "module",
                };
            }
        }

        public void Initialize(IModuleContext context)
        {
            _context = context;
            _context.Logger.Information("Demonstratiemodule geïnitialiseerd.");
        }

        public void Start()
        {
            _running = true;
            _context.Logger.Information("Demonstratiemodule gestart.");
        }

        public void Stop()
        {
            _running = false;
            _context.Logger.Information("Demonstratiemodule gestopt.");
        }

        /// <summary>
        /// The result depends only on the running flag, so after Start then Stop it reports Stopped
        /// again.
        /// </summary>
        public ModuleHealth GetHealth()
        {
            return _running
                ? ModuleHealth.Healthy("Demonstratiemodule werkt.")
                : ModuleHealth.Stopped("Demonstratiemodule staat uit.");
        }
    }
}
