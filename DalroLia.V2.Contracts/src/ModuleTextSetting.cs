namespace DalroLia.V2.Contracts;

/// <summary>
/// Plain-text non-secret setting rendered by Hub.
/// </summary>
public sealed class ModuleTextSetting
{
    public string SettingId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public string Value { get; set; }

    /// <summary>
    /// MaximumLength bounds the text the hub accepts for Value.
    /// </summary>
    public int MaximumLength { get; set; }
}
