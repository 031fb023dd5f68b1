/*
 * Builds and checks the JSON messages exchanged over the Team Pitwall socket. Outgoing AUTH,
 * PUBLISH and PING messages start from a dictionary holding type and version, receive their
 * fields, and are serialised under a size limit. Incoming text is size-checked and deserialised
 * into a dictionary, and its type and version are checked. It then goes to a per-type parser that
 * requires exactly its allowed field names and fills a TeamPitwallServerMessage. Payloads travel
 * as Base64 of strict UTF-8 text, and the byte arrays holding them are zeroed after use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall
{
    /// <summary>Exacte JSON-envelop voor Team Pitwall WebSocket-protocol v3.</summary>
    public static class TeamPitwallWebSocketContract
    {
        public const int ProtocolVersion = 3;
        /// <summary>
        /// Limit for a whole message in UTF-8 bytes, 131,072. The same number is passed to the
        /// serializer as MaxJsonLength.
        /// </summary>
        public const int MaximumMessageBytes = 128 * 1024;
        /// <summary>
        /// Limit on the raw payload: 97,280 bytes. In Base64 that is at most (97,280 + 2) / 3 * 4 =
        /// 129,708 characters, which leaves 1,364 bytes of the message limit for the rest of the
        /// envelope.
        /// </summary>
        public const int MaximumPayloadBytes = 95 * 1024;
        private const int MaximumServerErrorCharacters = 256;
        /// <summary>
        /// Identifiers are 1 to 64 characters from letters, digits, underscore, dot and hyphen, so
        /// they cannot contain the '/' used in the WELCOME route or the '|' used in packets.
        /// </summary>
        private static readonly Regex SafeIdentifierPattern = new Regex("^[A-Za-z0-9_.-]{1,64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The pattern is not anchored, so any run of 64 hex characters inside longer text matches.
        /// It is used only to mask such runs in server error text.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex("(?i)[a-f0-9]{64}", RegexOptions.CultureInvariant);
        /// <summary>
        /// No byte order mark is written, and invalid input throws, so lone surrogates or bad bytes
        /// raise exceptions that the callers turn into false.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// The token goes out lower-cased, so mixed-case values accepted by IsSha256 are the same
        /// on the wire. The role goes out as its upper-case name.
        /// </summary>
        public static bool TryBuildAuth(TeamPitwallSocketIdentity identity, out string json, out string error)
        {
            json = null;
            if (!ValidIdentity(identity))
            {
                error = "Team Pitwall-identiteit is ongeldig.";
                return false;
            }
            Dictionary<string, object> message = NewMessage("AUTH");
            message["eventId"] = identity.EventId;
            message["teamId"] = identity.TeamId;
            message["carId"] = identity.CarId;
            message["token"] = identity.TokenHash.ToLowerInvariant();
            message["nodeId"] = identity.NodeId;
            message["role"] = RoleText(identity.Role);
            return TrySerialize(message, out json, out error);
        }

        public static bool IsValidIdentity(TeamPitwallSocketIdentity identity)
        {
            return ValidIdentity(identity);
        }

        /// <summary>
        /// Only Auto and Driver identities may publish. Enum.IsDefined rejects data type numbers
        /// outside the enum. The payload goes out as Base64 of its strict UTF-8 bytes; for example,
        /// a 6-byte payload becomes 8 characters.
        /// </summary>
        public static bool TryBuildPublish(TeamPitwallSocketIdentity identity, TeamPitwallSocketDataType dataType, long sequence, long timestamp, string payloadText, out string json, out string error)
        {
            json = null;
            if (!ValidIdentity(identity) || (identity.Role != TeamPitwallRole.Auto && identity.Role != TeamPitwallRole.Driver))
            {
                error = "Deze Team Pitwall-identiteit mag niet publiceren.";
                return false;
            }
            if (!Enum.IsDefined(typeof(TeamPitwallSocketDataType), dataType) || sequence <= 0 || timestamp <= 0)
            {
                error = "Team Pitwall-publicatie bevat ongeldige metadata.";
                return false;
            }
            byte[] payloadBytes;
            if (!TryPayloadBytes(payloadText, out payloadBytes))
            {
                error = "Team Pitwall-publicatie bevat een ongeldig of te groot pakket.";
                return false;
            }
            // The finally block zeroes the payload bytes whether serialisation succeeds, fails or
            // throws.
            try
            {
                Dictionary<string, object> message = NewMessage("PUBLISH");
                message["dataType"] = DataTypeText(dataType);
                message["eventId"] = identity.EventId;
                message["teamId"] = identity.TeamId;
                message["carId"] = identity.CarId;
                message["token"] = identity.TokenHash.ToLowerInvariant();
                message["sequence"] = sequence;
                message["timestamp"] = timestamp;
                message["payload"] = Convert.ToBase64String(payloadBytes);
                return TrySerialize(message, out json, out error);
            }
            finally
            {
                Array.Clear(payloadBytes, 0, payloadBytes.Length);
            }
        }

        public static bool TryBuildPing(out string json, out string error)
        {
            return TrySerialize(NewMessage("PING"), out json, out error);
        }

        /// <summary>
        /// The expected identity is checked first, then size. Text whose UTF-8 count throws is
        /// counted as int.MaxValue and rejected. Any deserialisation exception becomes one generic
        /// JSON error.
        /// </summary>
        public static bool TryParseServerMessage(string json, TeamPitwallSocketIdentity expected, out TeamPitwallServerMessage message, out string error)
        {
            message = null;
            if (!ValidIdentity(expected)) { error = "Verwachte Team Pitwall-identiteit is ongeldig."; return false; }
            if (string.IsNullOrWhiteSpace(json) || SafeByteCount(json) > MaximumMessageBytes) { error = "Serverbericht ontbreekt of is te groot."; return false; }
            Dictionary<string, object> fields;
            JavaScriptSerializer serializer;
            string type;
            long version;
            try
            {
                serializer = Serializer();
                fields = serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch { error = "Serverbericht bevat ongeldige JSON."; return false; }
            // Type must be a JSON string, and version must parse as an integer equal to
            // ProtocolVersion, before the type selects a parser. An unknown type fails.
            if (fields == null || fields.Count == 0 || !TryString(fields, "type", out type) || !TryLong(fields, "version", out version) || version != ProtocolVersion) { error = "Serverbericht heeft geen geldig type of versie."; return false; }
            switch (type)
            {
                case "WELCOME": return TryWelcome(fields, expected, out message, out error);
                case "FEED": return TryFeed(fields, expected, out message, out error);
                case "PONG": return TryPong(fields, out message, out error);
                case "ERROR": return TryError(fields, out message, out error);
                default: error = "Serverberichttype wordt niet ondersteund."; return false;
            }
        }

        /// <summary>
        /// WELCOME must carry exactly these five fields. The route must equal the expected event
        /// and team joined by '/', e.g. "E1" and "T7" give "E1/T7". The role must equal the role
        /// the identity asked for, and serverTime must be positive.
        /// </summary>
        private static bool TryWelcome(Dictionary<string, object> fields, TeamPitwallSocketIdentity expected, out TeamPitwallServerMessage message, out string error)
        {
            message = null;
            if (!OnlyFields(fields, "type", "version", "route", "role", "serverTime")) { error = "WELCOME bevat onverwachte velden."; return false; }
            string route;
            string roleText;
            long serverTime;
            TeamPitwallRole role;
            string expectedRoute = expected.EventId + "/" + expected.TeamId;
            if (!TryString(fields, "route", out route) || !string.Equals(route, expectedRoute, StringComparison.Ordinal) ||
                !TryString(fields, "role", out roleText) || !TryRole(roleText, out role) || role != expected.Role ||
                !TryLong(fields, "serverTime", out serverTime) || serverTime <= 0) { error = "WELCOME hoort niet bij deze Team Pitwall-sessie."; return false; }
            message = new TeamPitwallServerMessage { Type = TeamPitwallServerMessageType.Welcome, EventId = expected.EventId, TeamId = expected.TeamId, Role = role, ServerTime = serverTime };
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Event and team must match the expected identity, but car and node only have to be valid
        /// identifiers, so feeds from other cars and nodes of the same team pass. TRACK is accepted
        /// as a data type here, while the feed bridge takes only Data and Cars.
        /// </summary>
        private static bool TryFeed(Dictionary<string, object> fields, TeamPitwallSocketIdentity expected, out TeamPitwallServerMessage message, out string error)
        {
            message = null;
            if (!OnlyFields(fields, "type", "version", "dataType", "eventId", "teamId", "carId", "nodeId", "sequence", "timestamp", "payload")) { error = "FEED bevat onverwachte velden."; return false; }
            string dataText;
            string eventId;
            string teamId;
            string carId;
            string nodeId;
            string payloadEncoded;
            long sequence;
            long timestamp;
            TeamPitwallSocketDataType dataType;
            string payloadText;
            if (!TryString(fields, "dataType", out dataText) || !TryDataType(dataText, out dataType) ||
                !TryString(fields, "eventId", out eventId) || !TryString(fields, "teamId", out teamId) ||
                !string.Equals(eventId, expected.EventId, StringComparison.Ordinal) || !string.Equals(teamId, expected.TeamId, StringComparison.Ordinal) ||
                !TryString(fields, "carId", out carId) || !SafeIdentifier(carId) || !TryString(fields, "nodeId", out nodeId) || !SafeIdentifier(nodeId) ||
                !TryLong(fields, "sequence", out sequence) || sequence <= 0 || !TryLong(fields, "timestamp", out timestamp) || timestamp <= 0 ||
                !TryString(fields, "payload", out payloadEncoded) || !TryDecodePayload(payloadEncoded, out payloadText)) { error = "FEED bevat ongeldige, vreemde of te grote gegevens."; return false; }
            message = new TeamPitwallServerMessage
            {
                Type = TeamPitwallServerMessageType.Feed,
                DataType = dataType,
                EventId = eventId,
                TeamId = teamId,
                CarId = carId,
                NodeId = nodeId,
                Sequence = sequence,
                Timestamp = timestamp,
                PayloadText = payloadText,
            };
            error = string.Empty;
            return true;
        }

        private static bool TryPong(Dictionary<string, object> fields, out TeamPitwallServerMessage message, out string error)
        {
            message = null;
            long serverTime;
            if (!OnlyFields(fields, "type", "version", "serverTime") || !TryLong(fields, "serverTime", out serverTime) || serverTime <= 0) { error = "PONG is ongeldig."; return false; }
            message = new TeamPitwallServerMessage { Type = TeamPitwallServerMessageType.Pong, ServerTime = serverTime };
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// The raw text must be 1 to 256 characters. Only the cleaned text from SafeServerError is
        /// stored.
        /// </summary>
        private static bool TryError(Dictionary<string, object> fields, out TeamPitwallServerMessage message, out string error)
        {
            message = null;
            string safe;
            if (!OnlyFields(fields, "type", "version", "message") || !TryString(fields, "message", out safe) || safe.Length == 0 || safe.Length > MaximumServerErrorCharacters) { error = "ERROR-bericht is ongeldig."; return false; }
            message = new TeamPitwallServerMessage { Type = TeamPitwallServerMessageType.Error, SafeError = SafeServerError(safe) };
            error = string.Empty;
            return true;
        }

        private static Dictionary<string, object> NewMessage(string type)
        {
            Dictionary<string, object> message = new Dictionary<string, object>();
            message["type"] = type;
            message["version"] = ProtocolVersion;
            return message;
        }

        /// <summary>
        /// The size limit is checked on the produced JSON, so escaping by the serializer counts
        /// toward it. Any exception from the serializer becomes a generic error with json left
        /// null.
        /// </summary>
        private static bool TrySerialize(Dictionary<string, object> message, out string json, out string error)
        {
            json = null;
            try
            {
                string encoded = Serializer().Serialize(message);
                if (SafeByteCount(encoded) > MaximumMessageBytes) { error = "Team Pitwall-bericht overschrijdt de vaste limiet."; return false; }
                json = encoded;
                error = string.Empty;
                return true;
            }
            catch { error = "Team Pitwall-bericht kon niet veilig worden opgebouwd."; return false; }
        }

        /// <summary>
        /// A new serializer is made for each call. RecursionLimit 4 caps nesting depth, which the
        /// flat dictionaries built and expected here stay within.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = MaximumMessageBytes;
            serializer.RecursionLimit = 4;
            return serializer;
        }

        /// <summary>
        /// Every string field must be an identifier, the token must be 64 hex characters, and Role
        /// must be a defined enum value.
        /// </summary>
        private static bool ValidIdentity(TeamPitwallSocketIdentity identity)
        {
            return identity != null && SafeIdentifier(identity.EventId) && SafeIdentifier(identity.TeamId) && SafeIdentifier(identity.CarId) && SafeIdentifier(identity.NodeId) && IsSha256(identity.TokenHash) && Enum.IsDefined(typeof(TeamPitwallRole), identity.Role);
        }

        private static bool SafeIdentifier(string value)
        {
            return !string.IsNullOrEmpty(value) && SafeIdentifierPattern.IsMatch(value);
        }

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

        /// <summary>
        /// The key count must equal the allowed count and every key must be allowed. Because
        /// dictionary keys are distinct, this means each allowed name is present. For example, a
        /// PONG with one extra key has 4 keys against 3 allowed and fails.
        /// </summary>
        private static bool OnlyFields(Dictionary<string, object> fields, params string[] allowed)
        {
            if (fields == null || fields.Count != allowed.Length) return false;
            foreach (string key in fields.Keys)
            {
                bool known = false;
                for (int index = 0; index < allowed.Length; index++) if (string.Equals(key, allowed[index], StringComparison.Ordinal)) known = true;
                if (!known) return false;
            }
            return true;
        }

        /// <summary>
        /// Only actual strings pass; a number, object or null value gives false.
        /// </summary>
        private static bool TryString(Dictionary<string, object> fields, string name, out string value)
        {
            value = null;
            object raw;
            if (fields == null || !fields.TryGetValue(name, out raw)) return false;
            value = raw as string;
            return value != null;
        }

        /// <summary>
        /// Works on the invariant text of the value, so both the JSON number 42 and the string "42"
        /// give 42. Fractions, booleans and values past the long range fail to parse.
        /// </summary>
        private static bool TryLong(Dictionary<string, object> fields, string name, out long value)
        {
            value = 0;
            object raw;
            if (fields == null || !fields.TryGetValue(name, out raw) || raw == null) return false;
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Matches exact upper-case names only. On failure the role is set to Pitwall, and the
        /// false return value is what callers check.
        /// </summary>
        private static bool TryRole(string value, out TeamPitwallRole role)
        {
            switch (value)
            {
                case "AUTO": role = TeamPitwallRole.Auto; return true;
                case "DRIVER": role = TeamPitwallRole.Driver; return true;
                case "PITWALL": role = TeamPitwallRole.Pitwall; return true;
                case "ENGINEER": role = TeamPitwallRole.Engineer; return true;
                default: role = TeamPitwallRole.Pitwall; return false;
            }
        }

        /// <summary>
        /// Pitwall and any undefined value both map to "PITWALL".
        /// </summary>
        private static string RoleText(TeamPitwallRole role)
        {
            switch (role)
            {
                case TeamPitwallRole.Auto: return "AUTO";
                case TeamPitwallRole.Driver: return "DRIVER";
                case TeamPitwallRole.Engineer: return "ENGINEER";
                default: return "PITWALL";
            }
        }

        private static bool TryDataType(string value, out TeamPitwallSocketDataType dataType)
        {
            switch (value)
            {
                case "DATA": dataType = TeamPitwallSocketDataType.Data; return true;
                case "CARS": dataType = TeamPitwallSocketDataType.Cars; return true;
                case "TRACK": dataType = TeamPitwallSocketDataType.Track; return true;
                default: dataType = TeamPitwallSocketDataType.Data; return false;
            }
        }

        /// <summary>
        /// Data and any undefined value both map to "DATA".
        /// </summary>
        private static string DataTypeText(TeamPitwallSocketDataType dataType)
        {
            switch (dataType)
            {
                case TeamPitwallSocketDataType.Cars: return "CARS";
                case TeamPitwallSocketDataType.Track: return "TRACK";
                default: return "DATA";
            }
        }

        /// <summary>
        /// Empty text is refused. Text that cannot be encoded returns false through the caught
        /// exception, and an array over the limit is zeroed before it is dropped.
        /// </summary>
        private static bool TryPayloadBytes(string payloadText, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(payloadText)) return false;
            try
            {
                bytes = StrictUtf8.GetBytes(payloadText);
                if (bytes.Length > MaximumPayloadBytes)
                {
                    Array.Clear(bytes, 0, bytes.Length);
                    bytes = null;
                    return false;
                }
                return true;
            }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// The Base64 length is bounded before decoding, at 129,708 characters. The decoded bytes
        /// must then number 1 to 97,280 and be valid UTF-8, and the text must contain no control
        /// characters, which also excludes CR, LF and tab. The byte array is cleared in the finally
        /// block whatever the outcome.
        /// </summary>
        private static bool TryDecodePayload(string encoded, out string payloadText)
        {
            payloadText = null;
            if (string.IsNullOrEmpty(encoded) || encoded.Length > ((MaximumPayloadBytes + 2) / 3 * 4)) return false;
            byte[] bytes = null;
            try
            {
                bytes = Convert.FromBase64String(encoded);
                if (bytes.Length == 0 || bytes.Length > MaximumPayloadBytes) return false;
                string decoded = StrictUtf8.GetString(bytes);
                for (int index = 0; index < decoded.Length; index++) if (char.IsControl(decoded[index])) return false;
                payloadText = decoded;
                return true;
            }
            catch (FormatException) { return false; }
            catch (DecoderFallbackException) { return false; }
            finally { if (bytes != null) Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Masks each 64-hex run with a placeholder, turns control characters into spaces, keeps at
        /// most 160 characters, and trims. If nothing is left, for example when the message was
        /// only spaces, a fixed refusal text is returned.
        /// </summary>
        private static string SafeServerError(string value)
        {
            string withoutTokens = TokenPattern.Replace(value, "[verborgen]");
            StringBuilder builder = new StringBuilder(withoutTokens.Length);
            for (int index = 0; index < withoutTokens.Length && builder.Length < 160; index++)
            {
                char current = withoutTokens[index];
                builder.Append(char.IsControl(current) ? ' ' : current);
            }
            string safe = builder.ToString().Trim();
            return safe.Length == 0 ? "Server heeft het bericht geweigerd." : safe;
        }

        /// <summary>
        /// Returns int.MaxValue for text that is not valid UTF-16, so every size check rejects it
        /// rather than throwing.
        /// </summary>
        private static int SafeByteCount(string value)
        {
            try { return StrictUtf8.GetByteCount(value); }
            catch (EncoderFallbackException) { return int.MaxValue; }
        }
    }
}
