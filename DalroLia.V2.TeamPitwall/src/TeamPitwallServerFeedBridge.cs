/*
 * Turns a feed message received from the server into a packet for the local state. It first checks
 * the envelope against the local event and team, and requires a positive sequence and timestamp.
 * It then splits the pipe-separated payload and checks that its header repeats the envelope's
 * fields. Field 5 is replaced with the local identity's TokenHash, and the fields are joined,
 * size-checked and handed to TeamPitwallOfflineState.TryApplyPacket, whose result and error are
 * returned as they are.
 */
using System;
using System.Globalization;
using System.Text;

namespace DalroLia.V2.TeamPitwall
{
    public sealed class TeamPitwallServerFeedBridge
    {
        /// <summary>
        /// Receives every accepted packet; the bridge itself only holds these two readonly
        /// references.
        /// </summary>
        private readonly TeamPitwallOfflineState _state;
        private readonly TeamPitwallIdentity _localIdentity;

        public TeamPitwallServerFeedBridge(
            TeamPitwallOfflineState state,
            TeamPitwallIdentity localIdentity)
        {
            if (state == null) throw new ArgumentNullException("state");
            // EventId and TeamId must be non-blank, at most 128 characters and free of '|', CR and
            // LF, because '|' separates the payload fields they are compared with. TokenHash must
            // be 64 hex characters because it is written into field 5.
            if (!ValidIdentity(localIdentity))
                throw new ArgumentException(
                    "Lokale Team Pitwall-identiteit is ongeldig.",
                    "localIdentity");
            _state = state;
            _localIdentity = localIdentity;
        }

        public bool TryApply(
            TeamPitwallServerMessage message,
            DateTime receivedUtc,
            out string error)
        {
            // Only the message's EventId and TeamId are compared with the local identity. Its
            // CarId and NodeId are checked only against the inner packet below.
            if (message == null
                || message.Type != TeamPitwallServerMessageType.Feed
                || (message.DataType != TeamPitwallSocketDataType.Telemetry
                    && message.DataType != TeamPitwallSocketDataType.Cars)
                || !string.Equals(
                    message.EventId,
                    _localIdentity.EventId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    message.TeamId,
                    _localIdentity.TeamId,
                    StringComparison.Ordinal)
                || message.Sequence <= 0
                || message.Timestamp <= 0
                || string.IsNullOrEmpty(message.PayloadText))
            {
                error = "Serverfeed past niet bij de lokale Team Pitwall-status.";
                return false;
            }

            // The field counts are minimums, so a telemetry payload with 34 fields passes and
            // keeps its extra field through the join below.
            string[] parts = message.PayloadText.Split('|');
            int expectedParts = message.DataType == TeamPitwallSocketDataType.Telemetry
                ? 33
                : 10;
            string expectedName = message.DataType
                == TeamPitwallSocketDataType.Telemetry
                ? "DATA"
                : "CARS";
            long packetSequence;
            long packetTimestamp;
            // Header layout: 0 record name, 1 the literal "1", 2 event, 3 team, 4 car, 5 a 64-hex
            // value, 6 node, 7 a sequence equal to the envelope's, 8 a packet timestamp that only
            // has to be positive and may differ from the envelope's. NumberStyles.None accepts
            // digits only, so "+5", " 5" and "-5" all fail.
            if (parts.Length < expectedParts
                || !string.Equals(parts[0], expectedName, StringComparison.Ordinal)
                || !string.Equals(parts[1], 1.ToString(
                        CultureInfo.InvariantCulture),
                    StringComparison.Ordinal)
                || !string.Equals(parts[2], message.EventId, StringComparison.Ordinal)
                || !string.Equals(parts[3], message.TeamId, StringComparison.Ordinal)
                || !string.Equals(parts[4], message.CarId, StringComparison.Ordinal)
                || !IsSha256(parts[5])
                || !string.Equals(parts[6], message.NodeId, StringComparison.Ordinal)
                || !long.TryParse(parts[7], NumberStyles.None,
                    CultureInfo.InvariantCulture, out packetSequence)
                || packetSequence != message.Sequence
                || !long.TryParse(parts[8], NumberStyles.None,
                    CultureInfo.InvariantCulture, out packetTimestamp)
                || packetTimestamp <= 0)
            {
                error = "Serverfeed en binnenste Team Pitwall-pakket wijken af.";
                return false;
            }

            // The replacement happens after all checks, so the received field 5 only has to have
            // the shape of a hash.
            parts[5] = _localIdentity.TokenHash;
            string v1Payload = string.Join("|", parts);
            // The limit is 512 × 1024 = 524288 UTF-8 bytes of the rewritten payload, so a
            // multi-byte character counts as more than one.
            if (Encoding.UTF8.GetByteCount(v1Payload) > 512 * 1024)
            {
                error = "Lokale Team Pitwall-feed overschrijdt de vaste limiet.";
                return false;
            }
            return _state.TryApplyPacket(v1Payload, receivedUtc, out error);
        }

        private static bool ValidIdentity(TeamPitwallIdentity identity)
        {
            return identity != null
                && SafeIdentifier(identity.EventId, 128)
                && SafeIdentifier(identity.TeamId, 128)
                && IsSha256(identity.TokenHash);
        }

        private static bool SafeIdentifier(string value, int maximumLength)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.Length <= maximumLength
                && value.IndexOf('|') < 0
                && value.IndexOf('\r') < 0
                && value.IndexOf('\n') < 0;
        }

        /// <summary>
        /// Accepts exactly 64 characters from 0–9, a–f or A–F. Case is not normalised.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')
                    && (c < 'A' || c > 'F'))
                    return false;
            }
            return true;
        }
    }
}
