// Stand-in (stubs/TeamServer) of the maker's hosted team server (wss://team.pitwall.example/team)
// and plan server (wss://plan.pitwall.example/planner/team), which cannot be had. It listens on
// 127.0.0.1 only, without TLS, and speaks the version-3 JSON protocol the clients in 001/002 speak:
//   /team          AUTH -> WELCOME; PUBLISH -> FEED to every session of the route, sender included;
//                  PING -> PONG; anything wrong -> ERROR and the connection ends.
//   /planner/team  AUTH -> WELCOME; PLAN_JOIN (member) and PLAN_GET -> PLAN_STATE;
//                  PLAN_SAVE at the current revision -> revision + 1 and PLAN_STATE to every plan
//                  session of the route; a stale revision -> PLAN_ERROR REVISION_CONFLICT.
// Clients are pointed at it with DALROLIA_TEAM_SERVER=ws://127.0.0.1:<port>/team and
// DALROLIA_PLAN_SERVER=ws://127.0.0.1:<port>/planner/team.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Stubs.TeamServer
{
    public sealed class TeamServerStandIn : IDisposable
    {
        private const int ProtocolVersion = 3;
        private const int MaximumPayloadBytes = 97280;
        private const int MaximumPlanJsonCharacters = 70000;
        private static readonly Regex SafeId = new Regex(@"\A[A-Za-z0-9_.-]{1,64}\z");
        private static readonly Regex Token = new Regex(@"\A[a-fA-F0-9]{64}\z");
        private static readonly Regex MemberId = new Regex(@"\A[a-f0-9]{32}\z");

        private readonly TcpListener _listener;
        private readonly HashSet<string> _tokens;
        private readonly HashSet<string> _plannerTokens;
        private readonly object _sync = new object();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly Dictionary<string, PlanRoom> _plans = new Dictionary<string, PlanRoom>(StringComparer.Ordinal);

        /// <summary>
        /// Port 0 picks a free port. With tokens given, AUTH needs one of them; with planner tokens
        /// given, a non-member's PLAN_GET needs one of those. Without them any well-formed token
        /// passes.
        /// </summary>
        public TeamServerStandIn(int port, IEnumerable<string> tokens, IEnumerable<string> plannerTokens)
        {
            _tokens = Lower(tokens);
            _plannerTokens = Lower(plannerTokens);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "TeamServerStandIn" }.Start();
        }

        public int Port { get; private set; }
        public string TeamEndpoint { get { return "ws://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/team"; } }
        public string PlanEndpoint { get { return "ws://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/planner/team"; } }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (SocketException) { }
            Session[] open;
            lock (_sync) { open = _sessions.ToArray(); _sessions.Clear(); }
            foreach (Session session in open) session.Socket.Close();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            WebSocketConnection socket;
            try { socket = WebSocketConnection.Accept(client); }
            catch (Exception) { client.Close(); return; }
            if (socket == null) { client.Close(); return; }
            Session session = new Session { Socket = socket, Plan = socket.Path == "/planner/team" };
            try
            {
                string text;
                while ((text = socket.Receive()) != null)
                {
                    Dictionary<string, object> message;
                    try { message = new JavaScriptSerializer { MaxJsonLength = WebSocketConnection.MaximumMessageBytes, RecursionLimit = 16 }.DeserializeObject(text) as Dictionary<string, object>; }
                    catch (ArgumentException) { message = null; }
                    catch (InvalidOperationException) { message = null; }
                    string refusal = Handle(session, message);
                    if (refusal != null) { Refuse(session, refusal); break; }
                }
            }
            finally
            {
                lock (_sync) _sessions.Remove(session);
                socket.Close();
            }
        }

        /// <summary>Null when handled; otherwise the reason the connection is refused.</summary>
        private string Handle(Session session, Dictionary<string, object> message)
        {
            string type = Text(message, "type");
            if (type == null || Number(message, "version") != ProtocolVersion) return "Bericht zonder geldig type of versie.";
            if (session.Route == null) return type == "AUTH" ? Authenticate(session, message) : "Eerst AUTH sturen.";
            if (type == "AUTH") return "Sessie is al aangemeld.";
            if (!session.Plan)
            {
                if (type == "PING") { session.Socket.Send(Json("PONG", "serverTime", ServerTime())); return null; }
                if (type == "PUBLISH") return Publish(session, message);
                return "Berichttype wordt niet ondersteund.";
            }
            if (!string.Equals(Text(message, "token"), session.Token, StringComparison.OrdinalIgnoreCase)) return "Token hoort niet bij deze sessie.";
            if (type == "PLAN_JOIN") return Join(session, message);
            if (type == "PLAN_GET") return Get(session, message);
            if (type == "PLAN_SAVE") return Save(session, message);
            return "Berichttype wordt niet ondersteund.";
        }

        private string Authenticate(Session session, Dictionary<string, object> message)
        {
            string eventId = Text(message, "eventId"), teamId = Text(message, "teamId"), carId = Text(message, "carId"),
                nodeId = Text(message, "nodeId"), role = Text(message, "role"), token = Text(message, "token");
            if (!Safe(eventId) || !Safe(teamId) || !Safe(carId) || !Safe(nodeId) || token == null || !Token.IsMatch(token) ||
                (role != "AUTO" && role != "DRIVER" && role != "PITWALL" && role != "ENGINEER"))
                return "AUTH is ongeldig.";
            if (_tokens.Count > 0 && !_tokens.Contains(token.ToLowerInvariant())) return "Toegang geweigerd.";
            session.EventId = eventId; session.TeamId = teamId; session.CarId = carId; session.NodeId = nodeId;
            session.Role = role; session.Token = token.ToLowerInvariant(); session.Route = eventId + "/" + teamId;
            lock (_sync) _sessions.Add(session);
            session.Socket.Send(Json("WELCOME", "route", session.Route, "role", role, "serverTime", ServerTime()));
            return null;
        }

        private string Publish(Session session, Dictionary<string, object> message)
        {
            string dataType = Text(message, "dataType"), payload = Text(message, "payload");
            long sequence = Number(message, "sequence"), timestamp = Number(message, "timestamp");
            // Only AUTO and DRIVER sessions publish, for their own route, car and token; nodeId
            // and role, when sent, must be the session's own.
            if ((session.Role != "AUTO" && session.Role != "DRIVER") ||
                (dataType != "DATA" && dataType != "CARS" && dataType != "TRACK") ||
                Text(message, "eventId") != session.EventId || Text(message, "teamId") != session.TeamId ||
                Text(message, "carId") != session.CarId ||
                !string.Equals(Text(message, "token"), session.Token, StringComparison.OrdinalIgnoreCase) ||
                (message.ContainsKey("nodeId") && Text(message, "nodeId") != session.NodeId) ||
                (message.ContainsKey("role") && Text(message, "role") != session.Role) ||
                sequence <= 0 || timestamp <= 0 || !Base64Payload(payload))
                return "PUBLISH is ongeldig.";
            string feed = Json("FEED", "dataType", dataType, "eventId", session.EventId, "teamId", session.TeamId,
                "carId", session.CarId, "nodeId", session.NodeId, "sequence", sequence, "timestamp", timestamp, "payload", payload);
            foreach (Session target in RouteSessions(session)) target.Socket.Send(feed);
            return null;
        }

        private string Join(Session session, Dictionary<string, object> message)
        {
            string name = Text(message, "name");
            if (!MemberId.IsMatch(session.NodeId) || string.IsNullOrWhiteSpace(name) || name.Length > 80 || Regex.IsMatch(name, @"[\x00-\x1f\x7f]"))
                return PlanError(session, "INVALID_MEMBER");
            PlanRoom room = Room(session);
            lock (room) room.Members[session.NodeId] = name.Trim();
            session.PlanAccess = true;
            session.Socket.Send(State(session, room));
            return null;
        }

        private string Get(Session session, Dictionary<string, object> message)
        {
            PlanRoom room = Room(session);
            string plannerToken = Text(message, "plannerToken");
            bool member;
            lock (room) member = room.Members.ContainsKey(session.NodeId);
            bool planner = plannerToken != null && Token.IsMatch(plannerToken) &&
                (_plannerTokens.Count == 0 || _plannerTokens.Contains(plannerToken.ToLowerInvariant()));
            if (!member && !planner) return PlanError(session, "FORBIDDEN");
            session.PlanAccess = true;
            session.Socket.Send(State(session, room));
            return null;
        }

        private string Save(Session session, Dictionary<string, object> message)
        {
            PlanRoom room = Room(session);
            bool member;
            lock (room) member = room.Members.ContainsKey(session.NodeId);
            if (!session.PlanAccess && !member) return PlanError(session, "FORBIDDEN");
            Dictionary<string, object> plan = message.ContainsKey("plan") ? message["plan"] as Dictionary<string, object> : null;
            string planJson = plan == null ? null : new JavaScriptSerializer { MaxJsonLength = WebSocketConnection.MaximumMessageBytes }.Serialize(plan);
            object[] stints = plan != null && plan.ContainsKey("stints") ? plan["stints"] as object[] : null;
            if (plan == null || !(plan.ContainsKey("drivers") && plan["drivers"] is object[]) || stints == null || stints.Length > 100 ||
                planJson.Length > MaximumPlanJsonCharacters || !message.ContainsKey("revision"))
                return PlanError(session, "INVALID_PLAN");
            string state;
            lock (room)
            {
                // A save must name the revision it was built on; anything older or newer is refused.
                if (Number(message, "revision") != room.Revision) { session.Socket.Send(Json("PLAN_ERROR", "code", "REVISION_CONFLICT", "message", "Plan is intussen gewijzigd.")); return null; }
                room.Plan = plan;
                room.Revision++;
                state = State(session, room);
            }
            foreach (Session target in RouteSessions(session)) target.Socket.Send(state);
            return null;
        }

        private PlanRoom Room(Session session)
        {
            lock (_sync)
            {
                PlanRoom room;
                if (!_plans.TryGetValue(session.Route, out room)) _plans[session.Route] = room = new PlanRoom();
                return room;
            }
        }

        private string State(Session session, PlanRoom room)
        {
            lock (room) return Json("PLAN_STATE", "eventId", session.EventId, "teamId", session.TeamId, "revision", room.Revision, "plan", room.Plan);
        }

        private Session[] RouteSessions(Session source)
        {
            List<Session> result = new List<Session>();
            lock (_sync)
                foreach (Session session in _sessions)
                    if (session.Plan == source.Plan && session.Route == source.Route) result.Add(session);
            return result.ToArray();
        }

        private static string PlanError(Session session, string code)
        {
            session.Socket.Send(Json("PLAN_ERROR", "code", code, "message", "Planverzoek geweigerd."));
            return string.Empty;
        }

        /// <summary>An empty reason means a PLAN_ERROR already went out.</summary>
        private static void Refuse(Session session, string reason)
        {
            if (reason.Length > 0) session.Socket.Send(Json("ERROR", "message", reason));
        }

        private static bool Base64Payload(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            try { int length = Convert.FromBase64String(value).Length; return length > 0 && length <= MaximumPayloadBytes; }
            catch (FormatException) { return false; }
        }

        private static string Json(string type, params object[] fields)
        {
            Dictionary<string, object> message = new Dictionary<string, object> { { "type", type }, { "version", ProtocolVersion } };
            for (int i = 0; i + 1 < fields.Length; i += 2) message[(string)fields[i]] = fields[i + 1];
            return new JavaScriptSerializer { MaxJsonLength = WebSocketConnection.MaximumMessageBytes }.Serialize(message);
        }

        private static string Text(Dictionary<string, object> message, string name)
        {
            object value;
            return message != null && message.TryGetValue(name, out value) ? value as string : null;
        }

        private static long Number(Dictionary<string, object> message, string name)
        {
            object value;
            if (message == null || !message.TryGetValue(name, out value) || value == null || value is string) return -1L;
            long result;
            return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : -1L;
        }

        private static bool Safe(string value) { return value != null && SafeId.IsMatch(value); }
        private static long ServerTime() { return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L; }

        private static HashSet<string> Lower(IEnumerable<string> values)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            if (values != null) foreach (string value in values) if (!string.IsNullOrEmpty(value)) result.Add(value.Trim().ToLowerInvariant());
            return result;
        }

        private sealed class Session
        {
            internal WebSocketConnection Socket;
            internal bool Plan;
            internal bool PlanAccess;
            internal string Route, EventId, TeamId, CarId, NodeId, Role, Token;
        }

        private sealed class PlanRoom
        {
            internal long Revision;
            internal Dictionary<string, object> Plan;
            internal readonly Dictionary<string, string> Members = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
