/*
 * Returns a debrief context directly, with no success flag.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleDebriefContextReader
    {
        ModuleDebriefContext ReadDebriefContext();
    }
}
