/*
 * Bundles an event id, team id and token hash; the constructor replaces each null argument with an
 * empty string, so no property is null.
 */
namespace DalroLia.V2.TeamPitwall
{
    public sealed class TeamPitwallIdentity
    {
        public string EventId { get; private set; }
        public string TeamId { get; private set; }
        public string TokenHash { get; private set; }

        public TeamPitwallIdentity(string eventId, string teamId, string tokenHash)
        {
            EventId = eventId ?? string.Empty;
            TeamId = teamId ?? string.Empty;
            TokenHash = tokenHash ?? string.Empty;
        }
    }
}
