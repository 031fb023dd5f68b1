/*
 * Contract for a module that takes a parameterless, result-free data update call.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaDataUpdateModule
    {
        void DataUpdate();
    }
}
