/*
 * Try-style read of an LMU strategy snapshot through an out parameter.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleLmuStrategyReader
    {
        bool TryReadLmuStrategy(out ModuleLmuStrategySnapshot snapshot);
    }
}
