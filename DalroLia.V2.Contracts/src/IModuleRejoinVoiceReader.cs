/*
 * Try-style read of a rejoin voice snapshot through an out parameter.
 */
namespace DalroLia.V2.Contracts;

public interface IModuleRejoinVoiceReader
{
    bool TryReadRejoinVoice(out ModuleRejoinVoiceSnapshot snapshot);
}
