/*
 * Contract for listing text settings and setting one, chosen by id, to a string value.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaTextSettingsModule
    {
        IList<ModuleTextSetting> GetTextSettings();

        ModuleActionResult SetTextSetting(string settingId, string value);
    }
}
