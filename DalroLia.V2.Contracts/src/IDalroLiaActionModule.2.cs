/*
 * Module that lists its actions and executes one by id, returning a ModuleActionResult.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts;

public interface IDalroLiaActionModule
{
    IList<ModuleAction> GetActions();

    ModuleActionResult ExecuteAction(string actionId);
}
