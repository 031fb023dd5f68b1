/*
 * Holds the data passed over the socket: the identity a session authenticates with, and a server
 * message after parsing.
 */
using System;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>
    /// Cannot be changed after construction, because every setter is private.
    /// </summary>
    public sealed class TeamPitwallSocketIdentity
    {
        public string EventId { get; private set; }
        public string TeamId { get; private set; }
        public string CarId { get; private set; }
        public string TokenHash { get; private set; }
        public string NodeId { get; private set; }
        public TeamPitwallRole Role { get; private set; }

        public TeamPitwallSocketIdentity(
            string eventId,
            string teamId,
            string carId,
            string tokenHash,
            string nodeId,
            TeamPitwallRole role)
        {
            // Null arguments become empty strings, so later ordinal comparisons never meet null in
            // these properties. Empty values are not rejected here.
            EventId = eventId ?? string.Empty;
            TeamId = teamId ?? string.Empty;
            CarId = carId ?? string.Empty;
            TokenHash = tokenHash ?? string.Empty;
            NodeId = nodeId ?? string.Empty;
            Role = role;
        }
    }

    /// <summary>
    /// Setters are internal, so code outside this assembly can read a message but not change it.
    /// The session controller obtains instances from
    /// TeamPitwallWebSocketContract.TryParseServerMessage.
    /// </summary>
    public sealed class TeamPitwallServerMessage
    {
        public TeamPitwallServerMessageType Type { get; internal set; }
        public TeamPitwallSocketDataType DataType { get; internal set; }
        public string EventId { get; internal set; }
        public string TeamId { get; internal set; }
        public string CarId { get; internal set; }
        public string NodeId { get; internal set; }
        public TeamPitwallRole Role { get; internal set; }
        public long Sequence { get; internal set; }
        public long Timestamp { get; internal set; }
        public long ServerTime { get; internal set; }
        public string PayloadText { get; internal set; }
        public string SafeError { get; internal set; }
    }
}
