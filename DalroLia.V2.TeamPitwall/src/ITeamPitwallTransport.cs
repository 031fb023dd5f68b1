/*
 * Declares a message transport with an opening step, try-style string send and receive that report
 * errors through out text, and separate Cancel and Close.
 */
namespace DalroLia.V2.TeamPitwall
{
    public interface ITeamPitwallTransport
    {
        TeamPitwallTransportState State { get; }
        bool BeginOpen(out string error);
        bool TrySend(string message, out string error);
        bool TryReceive(out string message, out string error);
        void Cancel();
        void Close();
    }
}
