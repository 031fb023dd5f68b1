/*
 * Contract for a module that reports its current IFlagsSetupStatus on request.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaIFlagsSetupModule
    {
        IFlagsSetupStatus GetIFlagsSetupStatus();
    }
}
