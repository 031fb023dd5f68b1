/*
 * Try-style read of an engineer voice snapshot through an out parameter.
 */
namespace DalroLia.V2.Contracts;

public interface IModuleEngineerVoiceReader
{
    bool TryReadEngineerVoice(out ModuleEngineerVoiceSnapshot snapshot);
}
