namespace DalroLia.V2.Contracts;

/// <summary>
/// Secret setting metadata. The value is never returned; a module may only write or clear it.
/// </summary>
public sealed class ModuleSecretSetting
{
    public string SettingId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// HasValue reports only whether a secret is stored, since the value itself is never exposed.
    /// </summary>
    public bool HasValue { get; set; }

    public int MaximumLength { get; set; }

    public string SaveButtonLabel { get; set; }

    public string ClearButtonLabel { get; set; }
}
