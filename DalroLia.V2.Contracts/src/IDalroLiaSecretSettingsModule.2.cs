/*
 * Contract for listing secret settings and for setting or clearing one by its string id, each
 * change returning a ModuleActionResult.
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
