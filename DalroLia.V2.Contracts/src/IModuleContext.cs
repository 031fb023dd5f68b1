/*
 * What a module receives: its id, configuration and data directories, and a logger.
 */
namespace DalroLia.V2.Contracts;

public interface IModuleContext
{
    string ModuleId { get; }

    string ConfigurationDirectory { get; }

    string DataDirectory { get; }

    IModuleLogger Logger { get; }
}
