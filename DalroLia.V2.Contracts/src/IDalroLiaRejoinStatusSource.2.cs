/*
 * Contract for a source that returns a ModuleRejoinVoiceSnapshot on request.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaRejoinStatusSource
    {
        ModuleRejoinVoiceSnapshot GetRejoinVoiceSnapshot();
    }
}
