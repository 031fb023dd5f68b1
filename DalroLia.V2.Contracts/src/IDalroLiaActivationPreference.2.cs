/*
 * Lets a module state whether it is enabled by default.
 */
namespace DalroLia.V2.Contracts;

public interface IDalroLiaActivationPreference
{
    bool DefaultEnabled { get; }
}
