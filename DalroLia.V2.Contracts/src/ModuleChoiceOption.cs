/*
 * One choice option: the stored Value and its DisplayName text.
 */
namespace DalroLia.V2.Contracts;

public sealed class ModuleChoiceOption
{
    public string Value { get; set; }

    public string DisplayName { get; set; }
}
