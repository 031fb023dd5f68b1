/*
 * Contract for a module that receives ModuleTrackMapSnapshot updates pushed into it.
 */
namespace DalroLia.V2.Contracts
{
    public interface IDalroLiaTrackMapInputSink
    {
        void UpdateTrackMap(ModuleTrackMapSnapshot snapshot);
    }
}
