/*
 * Contract for listing settings and setting one, chosen by id, to a double value.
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
