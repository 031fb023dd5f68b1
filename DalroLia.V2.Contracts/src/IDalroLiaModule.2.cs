/*
 * Lifecycle contract: a manifest, initialization with a context, start, stop and a health report.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaModule
    {
        ModuleManifest Manifest { get; }

        void Initialize(IModuleContext context);

        void Start();

        void Stop();

        ModuleHealth GetHealth();
    }
}
