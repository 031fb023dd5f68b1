/*
 * Module with a parameterless DataUpdate hook that returns nothing.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaDataUpdateModule
    {
        void DataUpdate();
    }
}
