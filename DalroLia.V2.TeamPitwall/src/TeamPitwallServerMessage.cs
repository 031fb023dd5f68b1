/*
 * Holds the result of parsing one server message. The setters are internal, so only code in the
 * same assembly fills it, and each message type sets only its own fields; for example, a PONG
 * carries just Type and ServerTime.
 */
namespace DalroLia.V2.TeamPitwall
{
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
