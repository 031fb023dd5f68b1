/*
 * Reads the pit menu as a snapshot and applies a pit fuel target, returning a result.
 */
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Contracts
{
    public interface IModulePitMenuBridge
    {
        bool TryReadPitMenu(out ModulePitMenuSnapshot snapshot);

        ModuleActionResult ApplyPitFuelTarget(ModulePitFuelTarget target);
    }
}
