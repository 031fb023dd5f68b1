using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;
using GameReaderCommon;

namespace DalroLia.V2.SimHub
{
    /// <summary>
    /// The Engineer's pit-menu reader and fuel-target writer over the game's REST API, on the same
    /// routes the Stream Deck program's PitMenuControls uses. The menu is fetched in the
    /// background at most twice a second, so a frame never waits for the game.
    /// </summary>
    public partial class DalroLiaV2Plugin
    {
        /// <summary>Where the game's REST API listens; DALROLIA_LMU_REST_URL points it elsewhere on this machine.</summary>
        internal const string LmuRestDefault = "http://127.0.0.1:6397";
        private const string PitMenuRoute = "/rest/garage/PitMenu/receivePitMenu";
        private const string LoadPitMenuRoute = "/rest/garage/PitMenu/loadPitMenu";
        /// <summary>Every writer of the pit menu takes this mutex, as PitMenuControls does.</summary>
        private const string PitMenuWriteMutexName = @"Local\DalroLia.LmuPitMenu.Write.v1";
        private static readonly JavaScriptSerializer PitMenuJson = new JavaScriptSerializer { MaxJsonLength = 4194304 };
        private readonly object _pitMenuSync = new object();
        private ModulePitMenuSnapshot _pitMenu;
        private Task _pitMenuFetch;
        private DateTime _pitMenuFetchUtc = DateTime.MinValue;
        private ModuleActionResult _lastApply;
        private DateTime _lastApplyAttemptUtc, _lastApplyCompletedUtc;

        private static string LmuRestBase
        {
            get { return (Environment.GetEnvironmentVariable("DALROLIA_LMU_REST_URL") ?? LmuRestDefault).TrimEnd('/'); }
        }

        /// <summary>
        /// The last menu read from the game (its stamp is the time of that read), with the pit
        /// lane and pit request of the current frame and the last write's outcome.
        /// </summary>
        private ModulePitMenuSnapshot ReadPitMenu()
        {
            DateTime now = DateTime.UtcNow;
            lock (_pitMenuSync)
            {
                if ((_pitMenuFetch == null || _pitMenuFetch.IsCompleted) && (now - _pitMenuFetchUtc).TotalMilliseconds >= 500)
                {
                    _pitMenuFetchUtc = now;
                    _pitMenuFetch = Task.Run(() => FetchPitMenu());
                }
                if (_pitMenu == null) return null;
                StatusDataBase data = Data();
                int pitState = LmuOpponentFuelReader.Integer(LmuOpponentFuelReader.Member(PlayerScoring(), "mPitState"));
                return new ModulePitMenuSnapshot
                {
                    TimestampUtc = _pitMenu.TimestampUtc,
                    InPitLane = data != null && data.IsInPitLane != 0,
                    // LMU's pit state: 1 requested, 2 entering the pit lane.
                    PitRequested = pitState == 1 || pitState == 2,
                    HasVirtualEnergy = _pitMenu.HasVirtualEnergy,
                    SelectedFuelSetting = _pitMenu.SelectedFuelSetting,
                    SelectedFuelText = _pitMenu.SelectedFuelText,
                    SelectedVirtualEnergyPercent = _pitMenu.SelectedVirtualEnergyPercent,
                    SelectedVirtualEnergyText = _pitMenu.SelectedVirtualEnergyText,
                    HasApplyResult = _lastApply != null,
                    LastApplySucceeded = _lastApply != null && _lastApply.Success,
                    LastApplyAttemptUtc = _lastApplyAttemptUtc,
                    LastApplyCompletedUtc = _lastApplyCompletedUtc,
                    LastApplyMessage = _lastApply == null ? null : _lastApply.Message
                };
            }
        }

        private void FetchPitMenu()
        {
            try
            {
                var entries = ReadPitMenuEntries();
                var snapshot = new ModulePitMenuSnapshot { TimestampUtc = DateTime.UtcNow };
                string text;
                double energy = SelectedNumber(FindPitMenuEntry(entries, "VIRTUAL ENERGY"), out text);
                snapshot.HasVirtualEnergy = !double.IsNaN(energy);
                snapshot.SelectedVirtualEnergyPercent = energy;
                snapshot.SelectedVirtualEnergyText = text;
                // A car with Virtual Energy sets its fuel as a ratio; other cars in litres.
                var fuel = FindPitMenuEntry(entries, "FUEL RATIO") ?? FindPitMenuEntry(entries, "FUEL");
                snapshot.SelectedFuelSetting = SelectedNumber(fuel, out text);
                snapshot.SelectedFuelText = text;
                lock (_pitMenuSync) _pitMenu = snapshot;
            }
            catch
            {
                // The last good menu ages out; readers refuse it once it is too old.
            }
        }

        /// <summary>
        /// Writes the target into the game's pit menu: the Virtual Energy option at or just above
        /// the target and the fuel ratio at or just above it (or, without Virtual Energy, the fuel
        /// in litres at or just above the target), posts the whole menu back and reads it twice to
        /// confirm, as PitMenuControls does.
        /// </summary>
        private ModuleActionResult ApplyPitFuelTarget(ModulePitFuelTarget target)
        {
            ModuleActionResult result;
            DateTime attempt = DateTime.UtcNow;
            try { result = WritePitFuelTarget(target); }
            catch (Exception ex) { result = ModuleActionResult.Failed(ex.Message); }
            lock (_pitMenuSync)
            {
                _lastApply = result;
                _lastApplyAttemptUtc = attempt;
                _lastApplyCompletedUtc = DateTime.UtcNow;
                _pitMenuFetchUtc = DateTime.MinValue;
            }
            return result;
        }

        private ModuleActionResult WritePitFuelTarget(ModulePitFuelTarget target)
        {
            if (target == null) return ModuleActionResult.Failed("Geen Fuel Target.");
            using (var writeGuard = new Mutex(false, PitMenuWriteMutexName))
            {
                bool acquired = false;
                try
                {
                    try { acquired = writeGuard.WaitOne(3000); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) throw new TimeoutException("LMU-pitmenu is bezig met een andere wijziging.");
                    var entries = ReadPitMenuEntries();
                    var expected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    if (target.HasVirtualEnergyTarget)
                    {
                        Choose(entries, "VIRTUAL ENERGY", target.TargetVirtualEnergyPercent, expected);
                        if (target.HasExactFuelSettingTarget) Choose(entries, "FUEL RATIO", target.ExactFuelSettingTarget, expected);
                    }
                    else Choose(entries, "FUEL", target.TargetFuelLitres, expected);
                    PitMenuRequest("POST", LoadPitMenuRoute, PitMenuJson.Serialize(entries));
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        Thread.Sleep(200);
                        var after = ReadPitMenuEntries();
                        bool verified = true;
                        foreach (var item in expected)
                        {
                            var entry = FindPitMenuEntry(after, item.Key);
                            if (entry == null || CurrentSetting(entry) != item.Value) { verified = false; break; }
                        }
                        if (verified) return ModuleActionResult.Succeeded("Fuel Target in LMU-pitmenu gezet.");
                    }
                    return ModuleActionResult.Failed("LMU bevestigde het Fuel Target niet.");
                }
                finally { if (acquired) writeGuard.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Picks the option whose number is the smallest at or above the wanted value, or the
        /// largest when none reaches it, so the car never leaves with less than the target.
        /// </summary>
        private static void Choose(IList<Dictionary<string, object>> entries, string name, double wanted, IDictionary<string, int> expected)
        {
            var entry = FindPitMenuEntry(entries, name);
            if (entry == null) throw new InvalidDataException(name + " ontbreekt in het LMU-pitmenu.");
            object[] settings = entry.ContainsKey("settings") ? entry["settings"] as object[] ?? new object[0] : new object[0];
            int best = -1, largest = -1;
            for (int i = 0; i < settings.Length; i++)
            {
                double value = PitMenuNumber(PitMenuText(settings[i] as Dictionary<string, object>, "text"));
                if (double.IsNaN(value)) continue;
                if (largest < 0 || value > OptionNumber(settings[largest])) largest = i;
                if (value >= wanted - 1e-6 && (best < 0 || value < OptionNumber(settings[best]))) best = i;
            }
            int index = best >= 0 ? best : largest;
            if (index < 0) throw new InvalidDataException(name + " heeft geen getalkeuzes.");
            entry["currentSetting"] = index;
            expected[name] = index;
        }

        private static double OptionNumber(object setting) { return PitMenuNumber(PitMenuText(setting as Dictionary<string, object>, "text")); }

        private static double SelectedNumber(Dictionary<string, object> entry, out string text)
        {
            text = null;
            if (entry == null) return double.NaN;
            object[] settings = entry.ContainsKey("settings") ? entry["settings"] as object[] : null;
            int index = CurrentSetting(entry);
            if (settings == null || index < 0 || index >= settings.Length) return double.NaN;
            text = PitMenuText(settings[index] as Dictionary<string, object>, "text");
            return PitMenuNumber(text);
        }

        /// <summary>The first number in an option's text: "60%" gives 60, "1.15" 1.15, "62.0L" 62.</summary>
        private static double PitMenuNumber(string text)
        {
            Match match = Regex.Match(text ?? string.Empty, @"-?\d+(\.\d+)?");
            return match.Success ? double.Parse(match.Value, CultureInfo.InvariantCulture) : double.NaN;
        }

        private static IList<Dictionary<string, object>> ReadPitMenuEntries()
        {
            var rows = PitMenuJson.DeserializeObject(PitMenuRequest("GET", PitMenuRoute, null)) as object[];
            if (rows == null || rows.Length == 0 || rows.Length > 100) throw new InvalidDataException("LMU-pitmenu ontbreekt of is ongeldig.");
            var result = new List<Dictionary<string, object>>();
            foreach (var raw in rows)
            {
                var row = raw as Dictionary<string, object>;
                if (row == null) throw new InvalidDataException("Onbekend LMU-pitmenuformaat.");
                result.Add(row);
            }
            return result;
        }

        /// <summary>Names are compared without their trailing colon and ignoring case.</summary>
        private static Dictionary<string, object> FindPitMenuEntry(IList<Dictionary<string, object>> entries, string name)
        {
            foreach (var entry in entries)
                if (string.Equals(PitMenuText(entry, "name").TrimEnd(':'), name, StringComparison.OrdinalIgnoreCase)) return entry;
            return null;
        }

        private static int CurrentSetting(Dictionary<string, object> entry)
        {
            return entry.ContainsKey("currentSetting") ? Convert.ToInt32(entry["currentSetting"], CultureInfo.InvariantCulture) : -1;
        }

        private static string PitMenuText(Dictionary<string, object> source, string key)
        {
            return source == null || !source.ContainsKey(key) ? string.Empty : Convert.ToString(source[key], CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string PitMenuRequest(string method, string route, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(LmuRestBase + route);
            request.Method = method; request.Timeout = method == "POST" ? 2000 : 800; request.ReadWriteTimeout = request.Timeout;
            request.Proxy = null; request.KeepAlive = false; request.Accept = "application/json";
            try
            {
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/json"; request.ContentLength = bytes.Length;
                    using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
            }
            finally { request.Abort(); }
        }
    }
}
