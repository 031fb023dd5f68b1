/*
 * Contract for a module that lists actions and runs one by id.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaActionModule
    {
        IList<ModuleAction> GetActions();
        ModuleActionResult ExecuteAction(string actionId);
    }

}
