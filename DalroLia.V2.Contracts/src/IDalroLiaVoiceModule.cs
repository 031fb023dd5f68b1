/*
 * Contract for a module that returns a ModuleVoiceSnapshot on request.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaVoiceModule
    {
        ModuleVoiceSnapshot GetVoiceSnapshot();
    }
}
