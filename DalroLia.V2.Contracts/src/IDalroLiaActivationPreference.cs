/*
 * Contract for a module that states whether it starts enabled by default.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaActivationPreference
    {
        bool DefaultEnabled { get; }
    }
}
