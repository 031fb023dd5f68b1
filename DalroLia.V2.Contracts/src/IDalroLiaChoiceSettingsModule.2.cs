/*
 * Module that exposes choice settings and takes a new value for one by id, returning a result.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts;

public interface IDalroLiaChoiceSettingsModule
{
    IList<ModuleChoiceSetting> GetChoiceSettings();

    ModuleActionResult SetChoiceSetting(string settingId, string value);
}
