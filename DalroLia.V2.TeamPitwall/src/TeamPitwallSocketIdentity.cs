/*
 * Holds the values that name one connection: event, team, car, node, role and token value, all
 * fixed at construction. Null strings become empty, so validity checks such as IsValidIdentity
 * meet empty text and reject it instead of dealing with null.
 */
namespace DalroLia.V2.TeamPitwall
{
    public sealed class TeamPitwallSocketIdentity
    {
        public TeamPitwallSocketIdentity(string eventId, string teamId, string carId, string tokenHash, string nodeId, TeamPitwallRole role)
        {
            EventId = eventId ?? string.Empty;
            TeamId = teamId ?? string.Empty;
            CarId = carId ?? string.Empty;
            TokenHash = tokenHash ?? string.Empty;
            NodeId = nodeId ?? string.Empty;
            Role = role;
        }

        public string EventId { get; private set; }
        public string TeamId { get; private set; }
        public string CarId { get; private set; }
        public string TokenHash { get; private set; }
        public string NodeId { get; private set; }
        public TeamPitwallRole Role { get; private set; }
    }
}
