/*
 * Contract for a source that supplies the current rejoin voice snapshot.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaRejoinStatusSource
    {
        ModuleRejoinVoiceSnapshot GetRejoinVoiceSnapshot();
    }
}
