/*
 * Contract for an IFlags studio profile: read it, save it, restore defaults, and start or stop a
 * preview of an effect id.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaIFlagsStudioModule
    {
        IFlagsStudioProfile GetStudioProfile();
        ModuleActionResult SaveStudioProfile(IFlagsStudioProfile profile);
        ModuleActionResult RestoreStudioDefaults();
        ModuleActionResult StartStudioPreview(IFlagsStudioProfile profile, string effectId);
        ModuleActionResult StopStudioPreview();
    }

}
