// Stand-in of the Stream Deck app, not the app: it reads a plug-in folder's manifest.json, serves a WebSocket on
// ws://127.0.0.1:<port>/, starts the plug-in's CodePath as "<exe> -port P -pluginUUID U -registerEvent registerPlugin -info {...}",
// takes its registration, sends willAppear/willDisappear/keyDown/keyUp/dialRotate as typed lines or a script say,
// and prints the setTitle/setImage/setFeedback (and any other event) it gets back.
// Start: mono StreamDeckApp.exe -plugin <folder with manifest.json> [-port 28196 (0: a free one)] [-script file]
// Lines: appear <context> <action> | disappear <context> | down|up|press <context> | rotate <context> <ticks> | wait <ms> | quit
// <action> is a manifest action UUID, or the part after the plug-in UUID (fuel, pitmenu.dial.ratio, camera.swingman).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Stubs.StreamDeck
{
    /// <summary>
    /// The constructor does all of the setup in one go: it starts the plug-in, waits for it to
    /// connect, completes the WebSocket handshake and checks the registration, and only then starts
    /// ReceiveLoop on a background thread. Each event needs a context that Appear has first mapped
    /// to an action UUID in _contexts. Sends are serialised through _sendLock. Every received
    /// message is kept in _received, where WaitFor finds it.
    /// </summary>
    public sealed class StreamDeckApp : IDisposable
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
        private readonly string _pluginUuid, _instanceUuid = Guid.NewGuid().ToString("N");
        private readonly Dictionary<string, string> _controllers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _contexts = new Dictionary<string, string>();
        private readonly List<Dictionary<string, object>> _received = new List<Dictionary<string, object>>();
        private readonly TcpListener _listener;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly Process _plugin;
        private WebSocket _socket;
        public Action<string> Log = Console.WriteLine;

        public StreamDeckApp(string pluginFolder, int port)
        {
            var manifest = Json.DeserializeObject(File.ReadAllText(Path.Combine(pluginFolder, "manifest.json"))) as Dictionary<string, object>;
            _pluginUuid = (string)manifest["UUID"];
            foreach (Dictionary<string, object> action in (object[])manifest["Actions"])
                _controllers[(string)action["UUID"]] = action.ContainsKey("Controllers") ? (string)((object[])action["Controllers"])[0] : "Keypad";
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The real app's info holds more than this, such as each device's name and key grid
            // size; here there is just one device with only an id and a type.
            string info = Json.Serialize(new Dictionary<string, object> {
                { "application", new Dictionary<string, object> { { "platform", "windows" }, { "version", "6.0" } } },
                { "plugin", new Dictionary<string, object> { { "uuid", _pluginUuid }, { "version", manifest["Version"] } } },
                { "devices", new object[] { new Dictionary<string, object> { { "id", "stub-device" }, { "type", 7 } } } } });
            string exe = Path.GetFullPath(Path.Combine(pluginFolder, (string)manifest["CodePath"]));
            string arguments = "-port " + port + " -pluginUUID " + _instanceUuid + " -registerEvent registerPlugin -info \"" + info.Replace("\"", "\\\"") + "\"";
            bool mono = Environment.OSVersion.Platform == PlatformID.Unix;
            _plugin = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments) { UseShellExecute = false, WorkingDirectory = pluginFolder });
            var accept = _listener.AcceptTcpClientAsync();
            if (!accept.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("De plug-in maakte geen verbinding.");
            _socket = Upgrade(accept.Result.GetStream());
            var registration = ReceiveOne();
            if (registration == null || Value(registration, "event") != "registerPlugin" || Value(registration, "uuid") != _instanceUuid)
                throw new InvalidDataException("Onverwachte registratie: " + Json.Serialize(registration));
            Log("registered " + _pluginUuid);
            // Unlike the real app, no deviceDidConnect is sent after registration, so the plug-in
            // gets only the events that are typed or scripted.
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            string folder = Arg(args, "-plugin", null), script = Arg(args, "-script", null);
            if (folder == null) { Console.Error.WriteLine("Gebruik: StreamDeckApp.exe -plugin <map> [-port P] [-script bestand]"); return 2; }
            using (var deck = new StreamDeckApp(folder, int.Parse(Arg(args, "-port", "28196"), CultureInfo.InvariantCulture)))
            using (TextReader input = script == null ? Console.In : new StreamReader(script))
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0 || words[0].StartsWith("#")) continue;
                    if (words[0] == "quit") break;
                    try { deck.Run(words); } catch (Exception error) { Console.WriteLine("! " + error.Message); }
                }
            }
            return 0;
        }

        private void Run(string[] words)
        {
            switch (words[0])
            {
                case "appear": Appear(words[1], words[2]); break;
                case "disappear": Disappear(words[1]); break;
                case "down": KeyDown(words[1]); break;
                case "up": KeyUp(words[1]); break;
                case "press": KeyDown(words[1]); KeyUp(words[1]); break;
                case "rotate": Rotate(words[1], int.Parse(words[2], CultureInfo.InvariantCulture)); break;
                case "wait": Thread.Sleep(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                default: throw new ArgumentException("Onbekende opdracht: " + words[0]);
            }
        }

        public void Appear(string context, string action)
        {
            string uuid = _controllers.ContainsKey(action) ? action : _pluginUuid + "." + action;
            if (!_controllers.ContainsKey(uuid)) throw new ArgumentException("Actie staat niet in manifest.json: " + action);
            lock (_contexts) _contexts[context] = uuid;
            Send("willAppear", context, new Dictionary<string, object>());
        }

        public void Disappear(string context) { Send("willDisappear", context, new Dictionary<string, object>()); lock (_contexts) _contexts.Remove(context); }
        public void KeyDown(string context) { Send("keyDown", context, new Dictionary<string, object>()); }
        public void KeyUp(string context) { Send("keyUp", context, new Dictionary<string, object>()); }
        /// <summary>
        /// pressed is always false here, while the real app reports whether the dial is held down
        /// as it turns.
        /// </summary>
        public void Rotate(string context, int ticks) { Send("dialRotate", context, new Dictionary<string, object> { { "ticks", ticks }, { "pressed", false } }); }

        /// <summary>Waits until a message the plug-in sent (earlier or later) matches; null after the timeout.</summary>
        public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> match, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            int seen = 0;
            do
            {
                lock (_received)
                {
                    for (; seen < _received.Count; seen++) if (match(_received[seen])) return _received[seen];
                    Monitor.Wait(_received, 100);
                }
            } while (DateTime.UtcNow < end);
            return null;
        }

        public bool PluginRunning { get { return !_plugin.HasExited; } }

        private void Send(string eventName, string context, Dictionary<string, object> payload)
        {
            string action;
            lock (_contexts) if (!_contexts.TryGetValue(context, out action)) throw new ArgumentException("Onbekende context: " + context);
            // Settings are always empty, coordinates always 0,0 and isInMultiAction always false,
            // whereas the real app sends the action's saved settings and the key's actual
            // position.
            payload["settings"] = new Dictionary<string, object>();
            payload["coordinates"] = new Dictionary<string, object> { { "column", 0 }, { "row", 0 } };
            payload["controller"] = _controllers[action];
            payload["isInMultiAction"] = false;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> {
                { "event", eventName }, { "action", action }, { "context", context }, { "device", "stub-device" }, { "payload", payload } }));
            _sendLock.Wait();
            try { _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
            finally { _sendLock.Release(); }
            Log("-> " + eventName + " " + context + " " + action);
        }

        private void ReceiveLoop()
        {
            try
            {
                Dictionary<string, object> message;
                while ((message = ReceiveOne()) != null)
                {
                    var payload = message.ContainsKey("payload") ? message["payload"] as Dictionary<string, object> : null;
                    string image = payload != null && payload.ContainsKey("image") ? Convert.ToString(payload["image"]) : null;
                    Log("<- " + Value(message, "event") + " " + Value(message, "context") + " " + (image != null ? "image " + image.Substring(0, Math.Max(0, image.IndexOf(',') + 1)) + " (" + image.Length + " tekens)" : Json.Serialize(payload)));
                    lock (_received) { _received.Add(message); Monitor.PulseAll(_received); }
                }
            }
            catch (Exception error) { Log("! " + error.Message); }
            Log("plug-in verbinding gesloten");
        }

        /// <summary>Answers the HTTP upgrade request (RFC 6455 handshake); the served WebSocketProtocol package does the framing.</summary>
        private static WebSocket Upgrade(NetworkStream stream)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException("Verbinding gesloten tijdens de handshake.");
                request.Append((char)b);
            }
            string key = null;
            foreach (string line in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
            if (key == null) throw new InvalidDataException("Geen WebSocket-verzoek: " + request);
            string accept;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        }

        private Dictionary<string, object> ReceiveOne()
        {
            var buffer = new byte[65536];
            using (var text = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    text.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                return Json.DeserializeObject(Encoding.UTF8.GetString(text.ToArray())) as Dictionary<string, object>;
            }
        }

        public void Dispose()
        {
            Log = delegate { };
            try { if (!_plugin.HasExited) _plugin.Kill(); } catch { }
            try { _socket.Abort(); } catch { }
            try { _listener.Stop(); } catch { }
        }

        private static string Value(Dictionary<string, object> message, string key) { object value; return message != null && message.TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }

        private static string Arg(string[] args, string name, string fallback)
        {
            for (int i = 0; i + 1 < args.Length; i++) if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return fallback;
        }
    }
}
