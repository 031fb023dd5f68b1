/*
 * Contract for a module that reports its IFlags setup status.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaIFlagsSetupModule
    {
        IFlagsSetupStatus GetIFlagsSetupStatus();
    }

}
