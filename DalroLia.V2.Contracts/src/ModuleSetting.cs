/*
 * Numeric setting: id, title, description, a Minimum to Maximum range with a Step, the current
 * Value and a Suffix string.
 */
namespace DalroLia.V2.Contracts;

public sealed class ModuleSetting
{
    public string SettingId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public double Minimum { get; set; }

    public double Maximum { get; set; }

    public double Step { get; set; }

    public double Value { get; set; }

    public string Suffix { get; set; }
}
