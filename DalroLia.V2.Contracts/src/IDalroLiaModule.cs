/*
 * Core module lifecycle contract: a manifest, Initialize with a context, Start, Stop, and health
 * reporting.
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
