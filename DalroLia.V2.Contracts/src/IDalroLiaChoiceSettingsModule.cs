/*
 * Contract for a module exposing choice settings, each set by id with a string value.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaChoiceSettingsModule
    {
        IList<ModuleChoiceSetting> GetChoiceSettings();
        ModuleActionResult SetChoiceSetting(string settingId, string value);
    }

}
