namespace DalroLia.V2.Contracts
{
    /// <summary>Bounded vehicle/session hint used only by local debrief comparison metadata.</summary>
    public interface IModuleVehicleIdentityReader
    {
        /// <summary>
        /// The key feeds only the debrief comparison of vehicles.
        /// </summary>
        bool TryReadVehicleKey(out string vehicleKey);
    }
}
