/*
 * Contract for numeric settings: list them, or set one by id to a double.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaSettingsModule
    {
        IList<ModuleSetting> GetSettings();
        ModuleActionResult SetSetting(string settingId, double value);
    }

}
