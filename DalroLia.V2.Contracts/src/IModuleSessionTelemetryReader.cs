/*
 * Try-style reads of the session type and the seconds left in the session.
 */
namespace DalroLia.V2.Contracts
{
    public interface IModuleSessionTelemetryReader
    {
        bool TryReadSessionType(out string sessionType);
        bool TryReadSessionTimeLeftSeconds(out double seconds);
    }
}
