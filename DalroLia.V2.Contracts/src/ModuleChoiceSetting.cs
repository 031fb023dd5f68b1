/*
 * Choice setting with an id, title, description, current Value and the list of ModuleChoiceOption
 * entries offered for it.
 */
using System.Collections.Generic;

namespace DalroLia.V2.Contracts;

/// <summary>
/// Predefined, non-secret radio-button setting.
/// </summary>
public sealed class ModuleChoiceSetting
{
    public string SettingId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public string Value { get; set; }

    public IList<ModuleChoiceOption> Options { get; set; }
}
