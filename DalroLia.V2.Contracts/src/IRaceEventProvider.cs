/*
 * An identified race event source that reports whether it is enabled; events are read through a
 * try-pattern.
 */
namespace DalroLia.V2.Contracts
{
    public interface IRaceEventProvider
    {
        string ProviderId { get; }

        bool IsEnabled { get; }

        bool TryReadEvent(out ModuleRaceEventSnapshot snapshot);
    }
}
