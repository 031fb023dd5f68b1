/*
 * Defines the enums shared by the pitwall code: connection progress, role, operating mode, socket
 * data kind, transport state and server message kind.
 */
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Values take default numbering from zero, so Disabled is the default for an unset field of
    /// this type.
    /// </summary>
    public enum TeamPitwallConnectionState
    {
        Disabled,
        WaitingForAccess,
        Ready,
        Connecting,
        Authenticating,
        Connected,
        ReconnectDelay,
        Failed
    }

    public enum TeamPitwallRole
    {
        Auto,
        Driver,
        Pitwall,
        Engineer
    }

    public enum TeamPitwallOperatingMode
    {
        Waiting,
        PitwallObserver,
        LocalDriver
    }

    public enum TeamPitwallSocketDataType
    {
        Data,
        Cars,
        Track
    }

    /// <summary>
    /// Values reported by ITeamPitwallTransport.State, with Faulted and Cancelled kept apart from
    /// Closed.
    /// </summary>
    public enum TeamPitwallTransportState
    {
        Closed,
        Opening,
        Open,
        Faulted,
        Cancelled
    }

    public enum TeamPitwallServerMessageType
    {
        Welcome,
        Feed,
        Pong,
        Error
    }
}
