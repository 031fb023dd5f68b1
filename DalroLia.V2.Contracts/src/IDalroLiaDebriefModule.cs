/*
 * Contract for a module that supplies a debrief snapshot on request.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaDebriefModule
    {
        ModuleDebriefSnapshot GetDebriefSnapshot();
    }

}
