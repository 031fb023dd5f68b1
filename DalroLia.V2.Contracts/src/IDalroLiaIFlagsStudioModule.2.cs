/*
 * Contract for reading, saving and resetting an IFlagsStudioProfile, and for previewing a profile
 * with a named effect; each change returns a ModuleActionResult.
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
