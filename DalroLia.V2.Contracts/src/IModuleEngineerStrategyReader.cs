/*
 * Try-style read of an engineer strategy snapshot through an out parameter.
 */
namespace DalroLia.V2.Contracts;

public interface IModuleEngineerStrategyReader
{
    bool TryReadEngineerStrategy(out ModuleEngineerStrategySnapshot snapshot);
}
