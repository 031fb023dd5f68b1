/*
 * Contract for a module that returns a ModuleDebriefSnapshot when asked.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaDebriefModule
    {
        ModuleDebriefSnapshot GetDebriefSnapshot();
    }
}
