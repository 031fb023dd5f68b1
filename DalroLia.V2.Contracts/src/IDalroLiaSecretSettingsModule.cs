/*
 * Contract for secret settings: list them, set one by id to a string, or clear one.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaSecretSettingsModule
    {
        IList<ModuleSecretSetting> GetSecretSettings();
        ModuleActionResult SetSecretSetting(string settingId, string value);
        ModuleActionResult ClearSecretSetting(string settingId);
    }

}
