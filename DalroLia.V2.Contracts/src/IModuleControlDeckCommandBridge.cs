namespace DalroLia.V2.Contracts
{
    /// <summary>
    /// Optionele, bounded control-deck bridge.
    /// </summary>
    public interface IModuleControlDeckCommandBridge
    {
        /// <summary>
        /// Directory the bridge uses for control-deck commands.
        /// </summary>
        string ControlDeckCommandDirectory { get; }

        /// <summary>
        /// The outcome is reported through the result rather than by throwing.
        /// </summary>
        ModuleActionResult DispatchControlDeckCommand(string commandId);
    }
}
