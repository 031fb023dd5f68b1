/*
 * Builds and checks the JSON messages of version 3 of the Team Pitwall WebSocket protocol. AUTH,
 * PUBLISH and PING start from a dictionary holding type and version, get their fields only after
 * the identity passes identifier and hash checks, and are serialized under a byte cap. Incoming
 * text is size-checked, deserialized into a flat dictionary, matched on type and version, and then
 * handed to a per-type parser. Each parser demands an exact field set, and WELCOME and FEED must
 * also agree with the expected identity. Payloads travel as Base64 of strict UTF-8, and the byte
 * buffers are zeroed after use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalroLia.V2.TeamPitwall
{
    public static class TeamPitwallWebSocketContract
    {
        /// <summary>
        /// NewMessage writes this into every outgoing message, and each parsed server message must
        /// match it exactly, so a server on another version is rejected before any type is handled.
        /// </summary>
        public const int ProtocolVersion = 3;

        /// <summary>
        /// Limit in UTF-8 bytes for a whole serialized message in either direction; it is also the
        /// serializer's MaxJsonLength.
        /// </summary>
        public const int MaximumMessageBytes = 131072;
        /// <summary>
        /// Cap on raw payload bytes before Base64. The Base64 form is at most ((97280 + 2) / 3) * 4
        /// = 129708 characters, which leaves 1364 bytes of the 131072-byte message limit for the
        /// envelope fields.
        /// </summary>
        public const int MaximumPayloadBytes = 97280; // 95 KiB

        /// <summary>
        /// One to 64 ASCII letters, digits, underscores, dots or hyphens, anchored at both ends;
        /// applied to event, team, car and node ids.
        /// </summary>
        private static readonly Regex SafeIdentifierPattern = new Regex(
            "^[A-Za-z0-9_.-]{1,64}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Unanchored and case-insensitive, so it finds any run of 64 hex characters inside longer
        /// text; SafeServerError uses it to hide token-like values in server error text.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(
            "(?i)[a-f0-9]{64}",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// No byte-order mark, and throwOnInvalid is set, so lone surrogates when encoding and
        /// malformed bytes when decoding raise exceptions that the callers turn into a false
        /// result.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 =
            new UTF8Encoding(false, true);

        /// <summary>
        /// Longest ERROR text accepted from the server; longer text makes the whole message invalid
        /// rather than being cut.
        /// </summary>
        private const int MaximumServerErrorCharacters = 256;

        /// <summary>
        /// The token hash is sent lowercased, so an identity holding upper-case hex produces the
        /// same AUTH JSON as one holding lower-case hex.
        /// </summary>
        public static bool TryBuildAuth(
            TeamPitwallSocketIdentity identity,
            out string json,
            out string error)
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
        /// Only Auto and Driver identities may publish. Sequence and timestamp must both be
        /// positive, and the payload must be non-empty and encode to at most 97280 UTF-8 bytes.
        /// </summary>
        public static bool TryBuildPublish(
            TeamPitwallSocketIdentity identity,
            TeamPitwallSocketDataType dataType,
            long sequence,
            long timestamp,
            string payloadText,
            out string json,
            out string error)
        {
            json = null;
            if (!ValidIdentity(identity) ||
                (identity.Role != TeamPitwallRole.Auto &&
                 identity.Role != TeamPitwallRole.Driver))
            {
                error = "Deze Team Pitwall-identiteit mag niet publiceren.";
                return false;
            }

            // Enum.IsDefined rejects a cast integer such as (TeamPitwallSocketDataType)5, which
            // DataTypeText would otherwise send as "DATA".
            if (!Enum.IsDefined(typeof(TeamPitwallSocketDataType), dataType) ||
                sequence <= 0 || timestamp <= 0)
            {
                error = "Team Pitwall-publicatie bevat ongeldige metadata.";
                return false;
            }

            byte[] bytes;
            if (!TryPayloadBytes(payloadText, out bytes))
            {
                error = "Team Pitwall-publicatie bevat een ongeldig of te groot pakket.";
                return false;
            }

            // The finally block zeroes the UTF-8 copy of the payload after the Base64 text is
            // built, whether serialization succeeds or throws; the Base64 string and the JSON
            // still hold the content.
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
                message["payload"] = Convert.ToBase64String(bytes);
                return TrySerialize(message, out json, out error);
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// PING carries only the type and version keys.
        /// </summary>
        public static bool TryBuildPing(out string json, out string error)
        {
            return TrySerialize(NewMessage("PING"), out json, out error);
        }

        /// <summary>
        /// Entry point for every server text, and the order of its steps matters. The expected
        /// identity is checked first because WELCOME and FEED compare against it. The byte size is
        /// checked before deserializing, and type and version are read before dispatch. Example:
        /// {"type":"PONG","version":2,"serverTime":1} fails here on the version and never reaches
        /// TryPong.
        /// </summary>
        public static bool TryParseServerMessage(
            string json,
            TeamPitwallSocketIdentity expected,
            out TeamPitwallServerMessage message,
            out string error)
        {
            message = null;
            if (!ValidIdentity(expected))
            {
                error = "Verwachte Team Pitwall-identiteit is ongeldig.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(json) ||
                SafeByteCount(json) > MaximumMessageBytes)
            {
                error = "Serverbericht ontbreekt of is te groot.";
                return false;
            }

            Dictionary<string, object> fields;
            JavaScriptSerializer serializer;
            try
            {
                // A new serializer is made for each call, with the message cap and a recursion
                // limit of 4.
                serializer = Serializer();
                fields = serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                error = "Serverbericht bevat ongeldige JSON.";
                return false;
            }

            string type;
            long version;
            if (fields == null || fields.Count == 0 ||
                !TryString(fields, "type", out type) ||
                !TryLong(fields, "version", out version) ||
                version != ProtocolVersion)
            {
                error = "Serverbericht heeft geen geldig type of versie.";
                return false;
            }

            // Type names are compared case-sensitively, so "pong" falls to the default branch.
            switch (type)
            {
                case "WELCOME":
                    return TryWelcome(fields, expected, out message, out error);
                case "FEED":
                    return TryFeed(fields, expected, out message, out error);
                case "PONG":
                    return TryPong(fields, out message, out error);
                case "ERROR":
                    return TryError(fields, out message, out error);
                default:
                    error = "Serverberichttype wordt niet ondersteund.";
                    return false;
            }
        }

        private static bool TryWelcome(
            Dictionary<string, object> fields,
            TeamPitwallSocketIdentity expected,
            out TeamPitwallServerMessage message,
            out string error)
        {
            message = null;
            // OnlyFields requires exactly these five keys, so a missing field and an extra field
            // both reject the message.
            if (!OnlyFields(fields, "type", "version", "route", "role",
                    "serverTime"))
            {
                error = "WELCOME bevat onverwachte velden.";
                return false;
            }

            string route;
            string roleText;
            // The route is rebuilt from the expected identity and must match ordinally; for
            // example, event "gp1" and team "red" give "gp1/red".
            string expectedRoute = expected.EventId + "/" + expected.TeamId;
            TeamPitwallRole role;
            long serverTime;
            if (!TryString(fields, "route", out route) ||
                !string.Equals(route, expectedRoute, StringComparison.Ordinal) ||
                !TryString(fields, "role", out roleText) ||
                !TryRole(roleText, out role) ||
                role != expected.Role ||
                !TryLong(fields, "serverTime", out serverTime) ||
                serverTime <= 0)
            {
                error = "WELCOME hoort niet bij deze Team Pitwall-sessie.";
                return false;
            }

            // EventId and TeamId are copied from the expected identity, which the route check has
            // just tied to the route the server sent.
            message = new TeamPitwallServerMessage
            {
                Type = TeamPitwallServerMessageType.Welcome,
                EventId = expected.EventId,
                TeamId = expected.TeamId,
                Role = role,
                ServerTime = serverTime
            };
            error = string.Empty;
            return true;
        }

        private static bool TryFeed(
            Dictionary<string, object> fields,
            TeamPitwallSocketIdentity expected,
            out TeamPitwallServerMessage message,
            out string error)
        {
            message = null;
            // All ten keys must be present, and no others are allowed.
            if (!OnlyFields(fields, "type", "version", "dataType", "eventId",
                    "teamId", "carId", "nodeId", "sequence", "timestamp",
                    "payload"))
            {
                error = "FEED bevat onverwachte velden.";
                return false;
            }

            string typeText;
            string eventId;
            string teamId;
            string carId;
            string nodeId;
            string payloadText;
            long sequence;
            long timestamp;
            TeamPitwallSocketDataType dataType;
            // Event and team must equal the expected ones, but car and node ids only need to be
            // well-formed, so feeds from other cars and nodes of the same team pass. The last call
            // decodes the Base64 payload back into the same variable.
            if (!TryString(fields, "dataType", out typeText) ||
                !TryDataType(typeText, out dataType) ||
                !TryString(fields, "eventId", out eventId) ||
                !TryString(fields, "teamId", out teamId) ||
                !string.Equals(eventId, expected.EventId,
                    StringComparison.Ordinal) ||
                !string.Equals(teamId, expected.TeamId,
                    StringComparison.Ordinal) ||
                !TryString(fields, "carId", out carId) ||
                !SafeIdentifier(carId) ||
                !TryString(fields, "nodeId", out nodeId) ||
                !SafeIdentifier(nodeId) ||
                !TryLong(fields, "sequence", out sequence) ||
                sequence <= 0 ||
                !TryLong(fields, "timestamp", out timestamp) ||
                timestamp <= 0 ||
                !TryString(fields, "payload", out payloadText) ||
                !TryDecodePayload(payloadText, out payloadText))
            {
                error = "FEED bevat ongeldige, vreemde of te grote gegevens.";
                return false;
            }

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
                PayloadText = payloadText
            };
            error = string.Empty;
            return true;
        }

        private static bool TryPong(
            Dictionary<string, object> fields,
            out TeamPitwallServerMessage message,
            out string error)
        {
            message = null;
            long serverTime;
            // PONG is not tied to an identity; it needs only a positive serverTime and no other
            // fields.
            if (!OnlyFields(fields, "type", "version", "serverTime") ||
                !TryLong(fields, "serverTime", out serverTime) ||
                serverTime <= 0)
            {
                error = "PONG is ongeldig.";
                return false;
            }

            message = new TeamPitwallServerMessage
            {
                Type = TeamPitwallServerMessageType.Pong,
                ServerTime = serverTime
            };
            error = string.Empty;
            return true;
        }

        private static bool TryError(
            Dictionary<string, object> fields,
            out TeamPitwallServerMessage message,
            out string error)
        {
            message = null;
            string text;
            // The text must be 1 to 256 characters long, and it is stored only after
            // SafeServerError has redacted and shortened it.
            if (!OnlyFields(fields, "type", "version", "message") ||
                !TryString(fields, "message", out text) ||
                text.Length == 0 || text.Length > MaximumServerErrorCharacters)
            {
                error = "ERROR-bericht is ongeldig.";
                return false;
            }

            message = new TeamPitwallServerMessage
            {
                Type = TeamPitwallServerMessageType.Error,
                SafeError = SafeServerError(text)
            };
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Every outgoing message starts from these two keys, and the callers add the rest.
        /// </summary>
        private static Dictionary<string, object> NewMessage(string type)
        {
            Dictionary<string, object> message = new Dictionary<string, object>();
            message["type"] = type;
            message["version"] = ProtocolVersion;
            return message;
        }

        /// <summary>
        /// A serializer exception and an oversize result both come back as false with a fixed text,
        /// so no exception leaves this method. The check counts UTF-8 bytes, so JSON of 131073
        /// bytes is rejected even when its character count is lower.
        /// </summary>
        private static bool TrySerialize(
            Dictionary<string, object> message,
            out string json,
            out string error)
        {
            json = null;
            try
            {
                string value = Serializer().Serialize(message);
                if (SafeByteCount(value) > MaximumMessageBytes)
                {
                    error = "Team Pitwall-bericht overschrijdt de vaste limiet.";
                    return false;
                }
                json = value;
                error = string.Empty;
                return true;
            }
            catch
            {
                error = "Team Pitwall-bericht kon niet veilig worden opgebouwd.";
                return false;
            }
        }

        /// <summary>
        /// Input past either limit makes Deserialize throw, which TryParseServerMessage reports as
        /// invalid JSON.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = MaximumMessageBytes;
            serializer.RecursionLimit = 4;
            return serializer;
        }

        /// <summary>
        /// A null identity, any malformed id, a token hash that is not 64 hex characters, or an
        /// undefined role all fail.
        /// </summary>
        private static bool ValidIdentity(TeamPitwallSocketIdentity identity)
        {
            return identity != null &&
                SafeIdentifier(identity.EventId) &&
                SafeIdentifier(identity.TeamId) &&
                SafeIdentifier(identity.CarId) &&
                SafeIdentifier(identity.NodeId) &&
                IsSha256(identity.TokenHash) &&
                Enum.IsDefined(typeof(TeamPitwallRole), identity.Role);
        }

        private static bool SafeIdentifier(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                SafeIdentifierPattern.IsMatch(value);
        }

        /// <summary>
        /// Checks only the length and the hex alphabet, in either letter case.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char c = value[index];
                bool hex = (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// Dictionary keys are unique, so a count equal to allowed.Length with every key found in
        /// allowed means the key set equals the allowed set. Example: allowed type, version,
        /// serverTime against keys type, version, extra has the right count but fails on extra.
        /// </summary>
        private static bool OnlyFields(
            Dictionary<string, object> fields,
            params string[] allowed)
        {
            if (fields == null || fields.Count != allowed.Length)
                return false;
            foreach (string key in fields.Keys)
            {
                bool found = false;
                for (int index = 0; index < allowed.Length; index++)
                {
                    if (string.Equals(key, allowed[index],
                            StringComparison.Ordinal))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found) return false;
            }
            return true;
        }

        /// <summary>
        /// Succeeds only for a present value that is a string; a number or a null under the name
        /// fails.
        /// </summary>
        private static bool TryString(
            Dictionary<string, object> fields,
            string name,
            out string value)
        {
            value = null;
            object raw;
            if (fields == null || !fields.TryGetValue(name, out raw))
                return false;
            value = raw as string;
            return value != null;
        }

        /// <summary>
        /// The raw value is turned into invariant text before parsing, so a JSON integer and a
        /// string such as "3" both pass. A number written with a decimal point, or one beyond the
        /// long range, fails.
        /// </summary>
        private static bool TryLong(
            Dictionary<string, object> fields,
            string name,
            out long value)
        {
            value = 0;
            object raw;
            if (fields == null || !fields.TryGetValue(name, out raw) || raw == null)
                return false;
            string text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            return long.TryParse(
                text,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Matching is exact and case-sensitive. The shown callers stop on false and never use the
        /// Pitwall value written on failure.
        /// </summary>
        private static bool TryRole(string value,
            out TeamPitwallRole role)
        {
            switch (value)
            {
                case "AUTO":
                    role = TeamPitwallRole.Auto;
                    return true;
                case "DRIVER":
                    role = TeamPitwallRole.Driver;
                    return true;
                case "PITWALL":
                    role = TeamPitwallRole.Pitwall;
                    return true;
                case "ENGINEER":
                    role = TeamPitwallRole.Engineer;
                    return true;
                default:
                    role = TeamPitwallRole.Pitwall;
                    return false;
            }
        }

        /// <summary>
        /// Undefined values fall through to "PITWALL", but ValidIdentity rejects them before AUTH
        /// is built.
        /// </summary>
        private static string RoleText(TeamPitwallRole role)
        {
            switch (role)
            {
                case TeamPitwallRole.Auto:
                    return "AUTO";
                case TeamPitwallRole.Driver:
                    return "DRIVER";
                case TeamPitwallRole.Engineer:
                    return "ENGINEER";
                default:
                    return "PITWALL";
            }
        }

        /// <summary>
        /// As with TryRole, TryFeed stops on false and ignores the Data value set on failure.
        /// </summary>
        private static bool TryDataType(string value,
            out TeamPitwallSocketDataType dataType)
        {
            switch (value)
            {
                case "DATA":
                    dataType = TeamPitwallSocketDataType.Data;
                    return true;
                case "CARS":
                    dataType = TeamPitwallSocketDataType.Cars;
                    return true;
                case "TRACK":
                    dataType = TeamPitwallSocketDataType.Track;
                    return true;
                default:
                    dataType = TeamPitwallSocketDataType.Data;
                    return false;
            }
        }

        /// <summary>
        /// Any value other than Cars or Track becomes "DATA"; TryBuildPublish checks Enum.IsDefined
        /// first.
        /// </summary>
        private static string DataTypeText(TeamPitwallSocketDataType dataType)
        {
            switch (dataType)
            {
                case TeamPitwallSocketDataType.Cars:
                    return "CARS";
                case TeamPitwallSocketDataType.Track:
                    return "TRACK";
                default:
                    return "DATA";
            }
        }

        /// <summary>
        /// Fails on empty text or on text that strict UTF-8 cannot encode. It also fails on more
        /// than 97280 bytes, and then the oversized buffer is zeroed before returning.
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
            catch (EncoderFallbackException)
            {
                return false;
            }
        }

        private static bool TryDecodePayload(string encoded,
            out string payloadText)
        {
            payloadText = null;
            // Largest Base64 length that can decode to 97280 bytes: (97282 / 3) * 4 = 32427 * 4 =
            // 129708, so longer text is rejected before decoding.
            int maximumEncodedLength = ((MaximumPayloadBytes + 2) / 3) * 4;
            if (string.IsNullOrEmpty(encoded) ||
                encoded.Length > maximumEncodedLength)
                return false;

            byte[] bytes = null;
            try
            {
                bytes = Convert.FromBase64String(encoded);
                // An empty or oversized result is rejected, and the finally block still zeroes the
                // buffer.
                if (bytes.Length == 0 || bytes.Length > MaximumPayloadBytes)
                    return false;
                string text = StrictUtf8.GetString(bytes);
                // Any control character, including tab and newline, rejects the whole payload.
                for (int index = 0; index < text.Length; index++)
                {
                    if (char.IsControl(text[index])) return false;
                }
                payloadText = text;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            finally
            {
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Hides every 64-hex run and replaces control characters with spaces. It keeps at most 160
        /// characters, trims, and returns a fixed Dutch text when nothing is left. Example: a
        /// 256-character text is cut to 160 before trimming.
        /// </summary>
        private static string SafeServerError(string value)
        {
            string redacted = TokenPattern.Replace(value, "[verborgen]");
            StringBuilder builder = new StringBuilder(redacted.Length);
            for (int index = 0;
                 index < redacted.Length && builder.Length < 160;
                 index++)
            {
                char c = redacted[index];
                builder.Append(char.IsControl(c) ? ' ' : c);
            }

            string safe = builder.ToString().Trim();
            return safe.Length == 0
                ? "Server heeft het bericht geweigerd."
                : safe;
        }

        /// <summary>
        /// Text that strict UTF-8 cannot encode counts as int.MaxValue, so every size check against
        /// MaximumMessageBytes fails instead of throwing.
        /// </summary>
        private static int SafeByteCount(string value)
        {
            try
            {
                return StrictUtf8.GetByteCount(value);
            }
            catch (EncoderFallbackException)
            {
                return int.MaxValue;
            }
        }
    }

    public enum TeamPitwallConnectionState
    {
        Disabled = 0,
        WaitingForAccess = 1,
        Ready = 2,
        Connecting = 3,
        Authenticating = 4,
        Connected = 5,
        ReconnectDelay = 6,
        Failed = 7
    }

    public enum TeamPitwallOperatingMode
    {
        Waiting = 0,
        PitwallObserver = 1,
        LocalDriver = 2
    }

    /// <summary>
    /// Sent and read as AUTO, DRIVER, PITWALL and ENGINEER through RoleText and TryRole.
    /// </summary>
    public enum TeamPitwallRole
    {
        Auto = 0,
        Driver = 1,
        Pitwall = 2,
        Engineer = 3
    }

    public enum TeamPitwallServerMessageType
    {
        Welcome = 0,
        Feed = 1,
        Pong = 2,
        Error = 3
    }

    /// <summary>
    /// Sent and read as DATA, CARS and TRACK through DataTypeText and TryDataType.
    /// </summary>
    public enum TeamPitwallSocketDataType
    {
        Data = 0,
        Cars = 1,
        Track = 2
    }
}
