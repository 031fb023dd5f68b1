/*
 * Turns a FEED message already parsed from the server into a local packet and hands it to the
 * offline state. TryApply first checks the outer message against the local identity. It then
 * splits the pipe-separated payload and checks that the inner header repeats the outer fields,
 * puts the local token value into the token field, re-joins the text and enforces a size limit
 * before calling TryApplyPacket. The bridge keeps no state beyond the state object and identity
 * fixed in the constructor.
 */
using System;
using System.Globalization;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>Slaat alleen geverifieerde serverfeeds op in de lokale offlinecache.</summary>
    public sealed class TeamPitwallServerFeedBridge
    {
        /// <summary>
        /// Limit on the UTF-8 size of the rewritten packet: 512 KiB, or 524,288 bytes, measured on
        /// the exact text passed to the state.
        /// </summary>
        private const int MaximumLocalPacketBytes = 512 * 1024;

        private readonly TeamPitwallOfflineState _state;
        private readonly TeamPitwallIdentity _localIdentity;

        public TeamPitwallServerFeedBridge(TeamPitwallOfflineState state, TeamPitwallIdentity localIdentity)
        {
            if (state == null) throw new ArgumentNullException("state");
            // EventId and TeamId must be non-blank, at most 128 characters, and free of '|', CR
            // and LF, so they cannot shift the pipe-separated fields they are compared against.
            // TokenHash must be 64 hex characters.
            if (!ValidIdentity(localIdentity)) throw new ArgumentException("Lokale Team Pitwall-identiteit is ongeldig.", "localIdentity");
            _state = state;
            _localIdentity = localIdentity;
        }

        /// <summary>
        /// Returns true only if every check passes and TryApplyPacket accepts the packet. The
        /// checks before that call store nothing and set a fixed error text, while the last step's
        /// error comes from the state.
        /// </summary>
        public bool TryApply(TeamPitwallServerMessage message, DateTime receivedUtc, out string error)
        {
            // Only Data and Cars feeds for the local event and team pass, with positive sequence
            // and timestamp and a non-empty payload; Track and every other kind are refused here.
            if (message == null || message.Type != TeamPitwallServerMessageType.Feed ||
                (message.DataType != TeamPitwallSocketDataType.Data && message.DataType != TeamPitwallSocketDataType.Cars) ||
                !string.Equals(message.EventId, _localIdentity.EventId, StringComparison.Ordinal) ||
                !string.Equals(message.TeamId, _localIdentity.TeamId, StringComparison.Ordinal) ||
                message.Sequence <= 0 || message.Timestamp <= 0 || string.IsNullOrEmpty(message.PayloadText))
            {
                error = "Serverfeed past niet bij de lokale Team Pitwall-status.";
                return false;
            }

            // Inner field order: 0 packet type, 1 protocol version, 2 event, 3 team, 4 car, 5
            // token, 6 node, 7 sequence, 8 timestamp. Any fields past these pass through
            // unchanged.
            string[] parts = message.PayloadText.Split('|');
            // DATA packets need at least 33 fields and CARS packets at least 10; the label in
            // field 0 must match the outer data type.
            int minimumFields = message.DataType == TeamPitwallSocketDataType.Data ? 33 : 10;
            string packetType = message.DataType == TeamPitwallSocketDataType.Data ? "DATA" : "CARS";
            long packetSequence;
            long packetTimestamp;
            // NumberStyles.None accepts digits only, so "-5", "+5" or " 5" fail. The inner
            // sequence must equal the outer one, e.g. outer 42 with inner "42" passes and inner
            // "43" fails; the inner timestamp only has to be positive.
            if (parts.Length < minimumFields || !string.Equals(parts[0], packetType, StringComparison.Ordinal) ||
                !string.Equals(parts[1], TeamPitwallProtocolV1.ProtocolVersion.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
                !string.Equals(parts[2], message.EventId, StringComparison.Ordinal) ||
                !string.Equals(parts[3], message.TeamId, StringComparison.Ordinal) ||
                !string.Equals(parts[4], message.CarId, StringComparison.Ordinal) ||
                !IsSha256(parts[5]) || !string.Equals(parts[6], message.NodeId, StringComparison.Ordinal) ||
                !long.TryParse(parts[7], NumberStyles.None, CultureInfo.InvariantCulture, out packetSequence) ||
                packetSequence != message.Sequence ||
                !long.TryParse(parts[8], NumberStyles.None, CultureInfo.InvariantCulture, out packetTimestamp) || packetTimestamp <= 0)
            {
                error = "Serverfeed en binnenste Team Pitwall-pakket wijken af.";
                return false;
            }

            // The token field is overwritten with the local TokenHash. Both values are 64
            // characters, so the length is unchanged, and the split and join on '|' leave every
            // other field as received.
            parts[5] = _localIdentity.TokenHash;
            string localPacket = string.Join("|", parts);
            if (System.Text.Encoding.UTF8.GetByteCount(localPacket) > MaximumLocalPacketBytes)
            {
                error = "Lokale Team Pitwall-feed overschrijdt de vaste limiet.";
                return false;
            }
            // Final acceptance, and its error text, come from the offline state.
            return _state.TryApplyPacket(localPacket, receivedUtc, out error);
        }

        private static bool ValidIdentity(TeamPitwallIdentity identity)
        {
            return identity != null && SafeIdentifier(identity.EventId, 128) && SafeIdentifier(identity.TeamId, 128) && IsSha256(identity.TokenHash);
        }

        private static bool SafeIdentifier(string value, int maximumLength)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength && value.IndexOf('|') < 0 && value.IndexOf('\r') < 0 && value.IndexOf('\n') < 0;
        }

        /// <summary>
        /// Accepts exactly 64 characters from 0-9, a-f and A-F. Mixed case passes, and nothing is
        /// lower-cased here.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];
                if ((current < '0' || current > '9') && (current < 'a' || current > 'f') && (current < 'A' || current > 'F')) return false;
            }
            return true;
        }
    }
}
