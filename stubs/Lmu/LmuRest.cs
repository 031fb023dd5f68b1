// Stand-in of the game's (Le Mans Ultimate) REST API, not the game: an HttpListener on http://127.0.0.1:<port>/
// serving the pit menu, the tyre screen and the session weather from files the run provides.
//   GET  /rest/garage/PitMenu/receivePitMenu    the menu held in memory (loaded from -menu at start)
//   POST /rest/garage/PitMenu/loadPitMenu       applies each posted entry's currentSetting to the entry of that name
//   GET  /rest/garage/UIScreen/TireManagement   the -tyres file, read on each request
//   GET  /rest/sessions/weather                 the -weather file, read on each request
// Start: mono LmuRest.exe [-port 6397] [-menu pitmenu.json] [-tyres tyres.json] [-weather weather.json]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Stubs.Lmu
{
    public sealed class LmuRest : IDisposable
    {
        public const string MenuRoute = "/rest/garage/PitMenu/receivePitMenu";
        public const string LoadRoute = "/rest/garage/PitMenu/loadPitMenu";
        public const string TyresRoute = "/rest/garage/UIScreen/TireManagement";
        public const string WeatherRoute = "/rest/sessions/weather";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private readonly object[] _menu;
        private readonly string _tyresFile, _weatherFile;

        public LmuRest(int port, string menuFile, string tyresFile, string weatherFile)
        {
            _menu = Json.DeserializeObject(File.ReadAllText(menuFile)) as object[];
            if (_menu == null) throw new InvalidDataException("Het pitmenu-bestand is geen JSON-lijst: " + menuFile);
            _tyresFile = tyresFile;
            _weatherFile = weatherFile;
            _listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            int port = int.Parse(Arg(args, "-port", "6397"), CultureInfo.InvariantCulture);
            using (new LmuRest(port, Arg(args, "-menu", Path.Combine(folder, "pitmenu.json")), Arg(args, "-tyres", Path.Combine(folder, "tyres.json")), Arg(args, "-weather", Path.Combine(folder, "weather.json"))))
            {
                Console.WriteLine("LMU REST stand-in op http://127.0.0.1:" + port + "/ (Enter stopt; zonder invoer blijft hij draaien)");
                if (Console.ReadLine() == null) System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }

        public string MenuJson { get { lock (_sync) return Json.Serialize(_menu); } }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(result); _listener.BeginGetContext(OnContext, null); }
            catch { return; }
            int status = 200; string body;
            try
            {
                string path = context.Request.Url.AbsolutePath, method = context.Request.HttpMethod;
                if (path == MenuRoute && method == "GET") body = MenuJson;
                else if (path == LoadRoute && method == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = Load(reader.ReadToEnd());
                }
                else if ((path == TyresRoute || path == WeatherRoute) && method == "GET")
                {
                    string file = path == TyresRoute ? _tyresFile : _weatherFile;
                    if (File.Exists(file)) body = File.ReadAllText(file); else { status = 404; body = "{\"error\":\"no file\"}"; }
                }
                else { status = 404; body = "{\"error\":\"unknown route\"}"; }
            }
            catch (Exception error) { status = 400; body = Json.Serialize(new Dictionary<string, object> { { "error", error.Message } }); }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + status);
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch { }
        }

        /// <summary>Applies each posted entry's currentSetting to the menu entry of the same name, when it is a valid index.</summary>
        private string Load(string json)
        {
            var posted = Json.DeserializeObject(json) as object[];
            if (posted == null) throw new InvalidDataException("Verwacht een JSON-lijst met pitmenu-regels.");
            lock (_sync)
            {
                foreach (var raw in posted)
                {
                    var row = raw as Dictionary<string, object>;
                    if (row == null || !row.ContainsKey("name") || !row.ContainsKey("currentSetting")) continue;
                    foreach (var item in _menu)
                    {
                        var entry = item as Dictionary<string, object>;
                        if (entry == null || !string.Equals(Convert.ToString(entry["name"]), Convert.ToString(row["name"]), StringComparison.Ordinal)) continue;
                        int index = Convert.ToInt32(row["currentSetting"], CultureInfo.InvariantCulture);
                        var settings = entry.ContainsKey("settings") ? entry["settings"] as object[] : null;
                        if (settings != null && index >= 0 && index < settings.Length) entry["currentSetting"] = index;
                    }
                }
                return Json.Serialize(_menu);
            }
        }

        private static string Arg(string[] args, string name, string fallback)
        {
            for (int i = 0; i + 1 < args.Length; i++) if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return fallback;
        }
    }
}
