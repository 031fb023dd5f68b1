/*
 * Health report pairing a ModuleHealthState with a message. The Healthy and Stopped factories fill
 * in the matching state and pass the message through unchanged.
 */
namespace DalroLia.V2.Contracts;

public sealed class ModuleHealth
{
    public ModuleHealthState State { get; set; }

    public string Message { get; set; }

    public static ModuleHealth Healthy(string message)
    {
        return new ModuleHealth
        {
            State = ModuleHealthState.Healthy,
            Message = message
        };
    }

    public static ModuleHealth Stopped(string message)
    {
        return new ModuleHealth
        {
            State = ModuleHealthState.Stopped,
            Message = message
        };
    }
}
