/*
 * Drives a pit menu served as JSON by a local HTTP service from deck actions whose id contains
 * ".pitmenu.". Describe builds each button's label and colour from a cached snapshot that
 * RefreshReadOnly refreshes at most every 900 ms. Handle turns an action suffix into a numeric
 * adjustment, a tyre preset, a cycle or a damage choice. Every write goes through Apply, which
 * reads the whole menu, lets a delegate change currentSetting indexes in memory, posts the full
 * array back and re-reads to confirm. The state shared between these paths (selected,
 * currentValues, the last error and the read stamp) is guarded by Sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class PitMenuControls
{
    /// <summary>
    /// GET on MenuUrl returns the menu as a JSON array of entries, POST on LoadUrl takes the whole
    /// edited array back, and GET on TyresUrl supplies the wheel and compound data that
    /// CurrentCompound reads.
    /// </summary>
    private const string MenuUrl = "http://127.0.0.1:6397/rest/garage/PitMenu/receivePitMenu";
    private const string LoadUrl = "http://127.0.0.1:6397/rest/garage/PitMenu/loadPitMenu";
    private const string TyresUrl = "http://127.0.0.1:6397/rest/garage/UIScreen/TireManagement";
    /// <summary>
    /// The Local namespace makes this mutex shared by processes in the same session, so writes from
    /// other processes are serialized too; Sync only covers threads inside this process.
    /// </summary>
    private const string PitMenuWriteMutexName = @"Local\DalroLia.LmuPitMenu.Write.v1";
    private static readonly object Sync = new object();
    /// <summary>
    /// 4194304 is 4 x 1024 x 1024, raising the serializer's length limit so that large menu
    /// responses still deserialize.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4194304 };
    /// <summary>
    /// A key of Fields that plus/minus and the pressure or duct dials act on; only Select changes
    /// it, and only to an existing key, so it is never empty.
    /// </summary>
    private static string selected = "ratio";
    /// <summary>
    /// Together with lastErrorAction this holds the message of the latest failed write and the
    /// suffix that caused it, so Describe can mark just that one button.
    /// </summary>
    private static string lastError = String.Empty;
    private static string lastErrorAction = String.Empty;
    /// <summary>
    /// RefreshReadOnly uses this stamp for throttling; Apply resets it to MinValue after a
    /// confirmed write so the next refresh reads at once.
    /// </summary>
    private static DateTime lastReadUtc = DateTime.MinValue;
    /// <summary>
    /// RefreshReadOnly replaces this dictionary as a whole, or clears it when a read fails; readers
    /// take Sync before using it.
    /// </summary>
    private static Dictionary<string, string>
        currentValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps the short keys used in action suffixes to menu entry names; Find matches those names
    /// case-insensitively after trimming trailing colons.
    /// </summary>
    private static readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "driver", "DRIVER" }, { "damage", "DAMAGE" }, { "ratio", "FUEL RATIO" }, { "ve", "VIRTUAL ENERGY" }, { "wing", "R WING" }, { "grille", "GRILLE" },
        { "flpress", "FL PRESS" }, { "frpress", "FR PRESS" }, { "rlpress", "RL PRESS" }, { "rrpress", "RR PRESS" }, { "fduct", "F BRAKE DUCT" }, { "rduct", "R BRAKE DUCT" }
    };

    /// <summary>
    /// Matches ".pitmenu." anywhere in the id, ignoring case, the same marker that Suffix cuts
    /// after.
    /// </summary>
    public static bool IsAction(string action)
    {
        return action != null && action.IndexOf(".pitmenu.", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Both getters take Sync, so a caller never sees a value half way through a write.
    /// </summary>
    public static string Selected { get { lock (Sync) return selected; } }
    public static string LastError { get { lock (Sync) return lastError; } }

    /// <summary>
    /// Returns a pair of label and colour name. For example, "x.pitmenu.select.wing" gives suffix
    /// "select.wing", label "WING" and field "wing"; the cached value is then added on a second
    /// line, and the button turns green when "wing" is the selected field.
    /// </summary>
    public static string[] Describe(string action)
    {
        // The generic label is the uppercased suffix without its prefix; the fixed cases on the
        // next lines overwrite it for buttons that need a different text or a line break.
        string suffix = Suffix(action), label = suffix.Replace("select.", String.Empty).Replace("dial.", String.Empty).ToUpperInvariant();
        if (suffix == "plus") label = "+"; if (suffix == "minus") label = "-"; if (suffix == "four") label = "4 TYRES";
        if (suffix == "left") label = "LEFT 2"; if (suffix == "right") label = "RIGHT 2"; if (suffix == "wet") label = "WET"; if (suffix == "medium") label = "MEDIUM"; if (suffix == "brakes") label = "BRAKES";
        if (suffix == "damage") label = "DAMAGE"; if (suffix == "damage.none") label = "NO\nREPAIR"; if (suffix == "damage.body") label = "REPAIR\nBODY"; if (suffix == "damage.all") label = "REPAIR\nALL"; if (suffix == "driver") label = "DRIVER";
        if (suffix == "dial.pressure") label = "PRESSURE"; if (suffix == "dial.duct") label = "DUCT";
        if (suffix == "select.flpress") label = "FL PRESS"; if (suffix == "select.frpress") label = "FR PRESS"; if (suffix == "select.rlpress") label = "RL PRESS"; if (suffix == "select.rrpress") label = "RR PRESS";
        if (suffix == "select.fduct") label = "F DUCT"; if (suffix == "select.rduct") label = "R DUCT";
        // Only select.* and dial.* buttons get a field; every other button gets an empty field,
        // which can never equal selected, so selection alone never turns those buttons green.
        string field = suffix.StartsWith("select.") ? suffix.Substring(7) : suffix.StartsWith("dial.") ? suffix.Substring(5) : String.Empty;
        // A pressure dial shows whichever pressure field is selected, or FL when none is; this is
        // the same mapping Handle uses, so the label names the field the dial changes.
        if (field == "pressure") field = Selected.EndsWith("press") ? Selected : "flpress";
        if (field == "duct") field = Selected.EndsWith("duct") ? Selected : "fduct";
        lock (Sync)
        {
            string value;
            // Adds the cached value, cut to 11 characters, only for known fields that have a
            // non-empty value. The driver button has no field, so the next check adds its value
            // separately.
            if (Fields.ContainsKey(field) && currentValues.TryGetValue(field, out value) && value.Length > 0)
                label += "\n" + (value.Length > 11 ? value.Substring(0, 11) : value);
            if (suffix == "driver" && currentValues.TryGetValue("driver", out value) && value.Length > 0)
                label += "\n" + (value.Length > 11 ? value.Substring(0, 11) : value);
            // The damage button's whole label is replaced, for example "Repair Body" becomes
            // "REPAIR\nBODY".
            if (suffix == "damage" && currentValues.TryGetValue("damage", out value))
                label = DamageLabel(value);
            // An error mark takes precedence over every colour, but only on the button whose
            // suffix failed last.
            if (lastError.Length > 0 && suffix == lastErrorAction)
                return new string[] { label + "\n!", "red" };
            // A damage.* button is green when the cached damage text equals its own choice. With
            // no cached damage value it falls through to the last return and shows blue.
            if (suffix.StartsWith("damage.", StringComparison.OrdinalIgnoreCase) && currentValues.TryGetValue("damage", out value))
                return new string[] { label, DamageMatches(suffix, value) ? "green" : "blue" };
            return new string[] { label, field == selected ? "green" : "blue" };
        }
    }

    /// <summary>
    /// An unknown suffix gives an empty expected text, which matches only an empty value.
    /// </summary>
    private static bool DamageMatches(string suffix, string value)
    {
        string expected = suffix == "damage.none" ? "Do Not Repair" : suffix == "damage.body" ? "Repair Body" : suffix == "damage.all" ? "Repair All" : String.Empty;
        return String.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null, blank or "N/A" gives "DAMAGE\nN/A"; "No Repair" or "Do Not Repair" gives "NO\nREPAIR";
    /// "Repair All" gives "REPAIR\nALL"; any other text gives "DAMAGE\n" plus its first 11
    /// uppercase characters.
    /// </summary>
    internal static string DamageLabel(string choice)
    {
        string text = (choice ?? String.Empty).Trim();
        if (text.Length == 0 || String.Equals(text, "N/A", StringComparison.OrdinalIgnoreCase)) return "DAMAGE\nN/A";
        if (String.Equals(text, "Do Not Repair", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "No Repair", StringComparison.OrdinalIgnoreCase)) return "NO\nREPAIR";
        if (text.StartsWith("Repair ", StringComparison.OrdinalIgnoreCase))
        {
            string part = text.Substring(7).Trim().ToUpperInvariant();
            return "REPAIR\n" + (part.Length > 11 ? part.Substring(0, 11) : part);
        }
        string upper = text.ToUpperInvariant();
        return "DAMAGE\n" + (upper.Length > 11 ? upper.Substring(0, 11) : upper);
    }

    /// <summary>
    /// The stamp is set before the read, so a failed read also waits 900 ms before the next
    /// attempt. The HTTP read runs outside the lock, and only the finished dictionary is swapped
    /// in. Any exception clears the cache, so labels then drop their values.
    /// </summary>
    public static void RefreshReadOnly()
    {
        lock (Sync) { if (DateTime.UtcNow - lastReadUtc < TimeSpan.FromMilliseconds(900)) return; lastReadUtc = DateTime.UtcNow; }
        try
        {
            var entries = ReadEntries();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in Fields)
            {
                var entry = Find(entries, field.Value);
                // A field whose entry is missing, or whose index falls outside its settings, is
                // left out rather than shown as blank.
                if (entry == null) continue;
                var settings = Settings(entry);
                int index = Current(entry);
                if (index >= 0 && index < settings.Length)
                {
                    values[field.Key] = StringValue(settings[index] as Dictionary<string, object>, "text").Trim();
                    // A driver entry with fewer than two settings offers no real choice, so it is
                    // shown as "SOLO".
                    if (field.Key == "driver" && settings.Length < 2) values[field.Key] = "SOLO";
                }
            }
            lock (Sync) currentValues = values;
        }
        catch { lock (Sync) currentValues.Clear(); }
    }

    /// <summary>
    /// Unknown keys are ignored, which keeps selected always a key of Fields.
    /// </summary>
    public static void Select(string field)
    {
        if (!Fields.ContainsKey(field)) return;
        lock (Sync) selected = field;
    }

    /// <summary>
    /// ticks is the dial step count and is used only for dial.* actions; plus and minus always step
    /// by one. Suffixes that match no branch are ignored.
    /// </summary>
    public static void Handle(string action, int ticks)
    {
        string suffix = Suffix(action);
        if (suffix.StartsWith("select.", StringComparison.OrdinalIgnoreCase)) { Select(suffix.Substring(7)); return; }
        if (suffix.StartsWith("dial.", StringComparison.OrdinalIgnoreCase))
        {
            string field = suffix.Substring(5);
            if (field == "pressure") field = Selected.EndsWith("press") ? Selected : "flpress";
            if (field == "duct") field = Selected.EndsWith("duct") ? Selected : "fduct";
            // The return runs whether or not the field is known, so a dial for an unknown field
            // does nothing.
            if (Fields.ContainsKey(field)) ApplyAdjustment(field, ticks, suffix); return;
        }
        if (suffix == "plus" || suffix == "minus") ApplyAdjustment(Selected, suffix == "plus" ? 1 : -1, suffix);
        else if (suffix == "damage.none" || suffix == "damage.body" || suffix == "damage.all") Apply(suffix, (entries) => SetDamageInMemory(entries, suffix));
        else if (suffix == "driver" || suffix == "four" || suffix == "left" || suffix == "right" || suffix == "wet" || suffix == "medium" || suffix == "brakes" || suffix == "damage") ApplyPreset(suffix);
    }

    /// <summary>
    /// Zero ticks returns early, so no read or POST is made at all.
    /// </summary>
    private static void ApplyAdjustment(string field, int ticks, string actionSuffix)
    {
        if (ticks == 0 || !Fields.ContainsKey(field)) return;
        Apply(actionSuffix, (entries) => AdjustInMemory(entries, field, ticks));
    }

    /// <summary>
    /// The target is clamped to the valid range. For example, with 6 settings, current 3 and ticks
    /// +5, it becomes min(5, 8) = 5. With 0 settings, Max(0, -1) gives 0 and the length check
    /// returns false. Returning false makes Apply skip the POST, and a missing entry throws, which
    /// Apply records as this action's error.
    /// </summary>
    private static bool AdjustInMemory(IList<Dictionary<string, object>> entries, string field, int ticks)
    {
        var entry = Find(entries, Fields[field]);
        if (entry == null) throw new InvalidDataException("Deze instelling ontbreekt in het LMU-pitmenu.");
        var settings = Settings(entry); int current = Current(entry);
        int target = Math.Max(0, Math.Min(settings.Length - 1, current + ticks));
        if (settings.Length == 0 || target == current) return false;
        entry["currentSetting"] = target;
        return true;
    }

    /// <summary>
    /// Runs the same in-memory edit on the given JSON and returns the array that would be posted,
    /// with no lock, mutex or network use.
    /// </summary>
    internal static string PrepareAdjustmentPayloadForTest(string menuJson, string field, int ticks)
    {
        if (!Fields.ContainsKey(field)) throw new ArgumentException("field");
        var entries = ParseEntries(menuJson);
        AdjustInMemory(entries, field, ticks);
        return Json.Serialize(entries);
    }

    /// <summary>
    /// brakes, damage and driver cycle through options; wet and medium force a compound; four, left
    /// and right reuse the compound now fitted, which CurrentCompound fetches with its own GET
    /// while Apply holds its lock.
    /// </summary>
    private static void ApplyPreset(string preset)
    {
        Apply(preset, (entries) =>
        {
            if (preset == "brakes" || preset == "damage" || preset == "driver") return CycleInMemory(entries, preset);
            string compound = preset == "wet" ? "Wet" : preset == "medium" ? "Medium" : CurrentCompound();
            // An empty compound means the four wheels disagree or the data is incomplete, so the
            // change is refused instead of guessing.
            if (String.IsNullOrEmpty(compound)) throw new InvalidDataException("Huidige bandencompound niet bekend; geen banden gewijzigd.");
            return SelectTyresInMemory(entries, preset, compound);
        });
    }

    /// <summary>
    /// four, wet and medium set TIRES to a new set of the compound and put every corner on it. left
    /// and right set TIRES to its "Mixed Tyres" option, put the named side on the compound and
    /// leave the other side on "No Change". Every index is resolved before any assignment, so a
    /// throw leaves the entries untouched.
    /// </summary>
    private static bool SelectTyresInMemory(IList<Dictionary<string, object>> entries, string preset, string compound)
    {
        bool all = preset == "four" || preset == "wet" || preset == "medium";
        string[] corners = new string[] { "FL TIRE", "FR TIRE", "RL TIRE", "RR TIRE" };
        string[] target = preset == "left" ? new string[] { "FL TIRE", "RL TIRE" } : new string[] { "FR TIRE", "RR TIRE" };
        var allTires = Find(entries, "TIRES");
        if (allTires == null) throw new InvalidDataException("Vierbandenkeuze ontbreekt in LMU.");
        int allIndex = all ? CompoundIndex(allTires, compound) : MixedTyresIndex(allTires);
        if (allIndex < 0) throw new InvalidDataException("Geen geschikte " + compound + "-bandenset beschikbaar.");
        var changes = new List<KeyValuePair<Dictionary<string, object>, int>>();
        foreach (var name in corners)
        {
            var entry = Find(entries, name);
            if (entry == null) throw new InvalidDataException("Bandenkeuze ontbreekt voor " + name + ".");
            bool compoundWanted = all || Array.IndexOf(target, name) >= 0;
            int index = compoundWanted ? CompoundIndex(entry, compound) : NoChangeIndex(entry);
            if (index < 0) throw new InvalidDataException("Geen geschikte keuze voor " + name + ".");
            changes.Add(new KeyValuePair<Dictionary<string, object>, int>(entry, index));
        }
        allTires["currentSetting"] = allIndex;
        foreach (var change in changes) change.Key["currentSetting"] = change.Value;
        return true;
    }

    internal static string PrepareTyrePayloadForTest(string menuJson, string preset, string compound)
    {
        if (preset != "four" && preset != "left" && preset != "right" && preset != "wet" && preset != "medium") throw new ArgumentException("preset");
        var entries = ParseEntries(menuJson);
        SelectTyresInMemory(entries, preset, compound);
        return Json.Serialize(entries);
    }

    /// <summary>
    /// Advances to the next setting with wrap-around: with 3 settings and current 2 it moves to 0.
    /// A driver entry with a single option returns false quietly, while other entries with fewer
    /// than two options throw.
    /// </summary>
    private static bool CycleInMemory(IList<Dictionary<string, object>> entries, string preset)
    {
        string name = preset == "brakes" ? "REPLACE BRAKES" : preset == "driver" ? "DRIVER" : "DAMAGE";
        var entry = Find(entries, name);
        if (preset == "driver" && entry != null && Settings(entry).Length < 2) return false;
        if (entry == null || Settings(entry).Length < 2) throw new InvalidDataException("LMU biedt deze keuze nu niet aan.");
        entry["currentSetting"] = (Current(entry) + 1) % Settings(entry).Length;
        return true;
    }

    /// <summary>
    /// Looks for the exact choice text, trimmed and ignoring case. It returns false when that
    /// choice is already current, and throws when the menu does not offer it.
    /// </summary>
    private static bool SetDamageInMemory(IList<Dictionary<string, object>> entries, string suffix)
    {
        var entry = Find(entries, "DAMAGE");
        if (entry == null) throw new InvalidDataException("Schade-instelling ontbreekt in het LMU-pitmenu.");
        string wanted = suffix == "damage.none" ? "Do Not Repair" : suffix == "damage.body" ? "Repair Body" : "Repair All";
        var settings = Settings(entry);
        for (int i = 0; i < settings.Length; i++)
        {
            string text = StringValue(settings[i] as Dictionary<string, object>, "text").Trim();
            if (String.Equals(text, wanted, StringComparison.OrdinalIgnoreCase))
            {
                if (Current(entry) == i) return false;
                entry["currentSetting"] = i;
                return true;
            }
        }
        throw new InvalidDataException("LMU biedt '" + wanted + "' nu niet aan.");
    }

    internal static string PrepareDamagePayloadForTest(string menuJson, string suffix)
    {
        if (suffix != "damage.none" && suffix != "damage.body" && suffix != "damage.all") throw new ArgumentException("suffix");
        var entries = ParseEntries(menuJson);
        SetDamageInMemory(entries, suffix);
        return Json.Serialize(entries);
    }

    internal static string PrepareCyclePayloadForTest(string menuJson, string preset)
    {
        if (preset != "brakes" && preset != "damage" && preset != "driver") throw new ArgumentException("preset");
        var entries = ParseEntries(menuJson);
        CycleInMemory(entries, preset);
        return Json.Serialize(entries);
    }

    /// <summary>
    /// Returns the first setting whose type equals the compound, whose text contains "New", and
    /// whose isUsed flag is missing or false; otherwise -1.
    /// </summary>
    private static int CompoundIndex(Dictionary<string, object> entry, string compound)
    {
        if (entry == null) return -1;
        var settings = Settings(entry);
        for (int i = 0; i < settings.Length; i++)
        {
            var setting = settings[i] as Dictionary<string, object>;
            if (setting != null)
            {
                string type = StringValue(setting, "type"), text = StringValue(setting, "text");
                bool used = setting.ContainsKey("isUsed") && Convert.ToBoolean(setting["isUsed"]);
                if (!used && String.Equals(type, compound, StringComparison.OrdinalIgnoreCase) && text.IndexOf("New", StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the first setting whose text contains "No Change", or -1 when there is none.
    /// </summary>
    private static int NoChangeIndex(Dictionary<string, object> entry)
    {
        if (entry == null) return -1;
        var settings = Settings(entry);
        for (int i = 0; i < settings.Length; i++)
        {
            string text = StringValue(settings[i] as Dictionary<string, object>, "text");
            if (text.IndexOf("No Change", StringComparison.OrdinalIgnoreCase) >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns the first setting whose text contains "Mixed Tyres", or -1 when there is none.
    /// </summary>
    private static int MixedTyresIndex(Dictionary<string, object> entry)
    {
        if (entry == null) return -1;
        var settings = Settings(entry);
        for (int i = 0; i < settings.Length; i++)
        {
            string text = StringValue(settings[i] as Dictionary<string, object>, "text");
            if (text.IndexOf("Mixed Tyres", StringComparison.OrdinalIgnoreCase) >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Requires exactly four wheels that all carry the same integer compound, which then indexes
    /// the compounds array. For example, 1,1,1,1 returns the type of compounds[1]. A mismatch, a
    /// missing key or an out-of-range index returns an empty string.
    /// </summary>
    private static string CurrentCompound()
    {
        var root = Json.DeserializeObject(Request("GET", TyresUrl, null)) as Dictionary<string, object>;
        var wheelInfo = ObjectValue(root, "wheelInfo");
        var wheels = ArrayValue(wheelInfo, "wheelLocs");
        var conditions = ObjectValue(root, "optimalCompoundConditions");
        var compounds = ArrayValue(conditions, "compounds");
        if (wheels.Length != 4 || compounds.Length == 0) return String.Empty;
        int? shared = null;
        foreach (var rawWheel in wheels)
        {
            var wheel = rawWheel as Dictionary<string, object>;
            if (wheel == null || !wheel.ContainsKey("compound")) return String.Empty;
            int compound = Convert.ToInt32(wheel["compound"], CultureInfo.InvariantCulture);
            if (shared.HasValue && shared.Value != compound) return String.Empty;
            shared = compound;
        }
        if (!shared.HasValue || shared.Value < 0 || shared.Value >= compounds.Length) return String.Empty;
        return StringValue(compounds[shared.Value] as Dictionary<string, object>, "type");
    }

    /// <summary>
    /// Takes Sync, then the named mutex for up to 3 s; an abandoned mutex counts as acquired. It
    /// posts only when the delegate returns true and at least one currentSetting actually changed.
    /// It then checks the changed indexes, trying up to twice with 200 ms pauses. Every exception
    /// is stored as lastError for this suffix and logged rather than rethrown, and the mutex is
    /// released only if it was taken.
    /// </summary>
    private static void Apply(string actionSuffix, Func<IList<Dictionary<string, object>>, bool> change)
    {
        lock (Sync)
        using (var writeGuard = new System.Threading.Mutex(false, PitMenuWriteMutexName))
        {
        bool acquired = false;
        try
        {
            try { acquired = writeGuard.WaitOne(3000); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new TimeoutException("LMU-pitmenu is bezig met een andere wijziging.");
            var entries = ReadEntries();
            var before = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Snapshots indexes by raw name before the change; a later duplicate name overwrites
            // an earlier one. Current throws on any entry without currentSetting, which aborts the
            // whole write.
            foreach (var entry in entries) { string name = StringValue(entry, "name"); if (name.Length > 0) before[name] = Current(entry); }
            if (!change(entries)) { ClearError(actionSuffix); return; }
            var expected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                string name = StringValue(entry, "name");
                int startValue;
                // Only entries whose index moved are verified; other entries are posted as read
                // and not checked afterwards.
                if (name.Length > 0 && before.TryGetValue(name, out startValue) && startValue != Current(entry)) expected[name] = Current(entry);
            }
            if (expected.Count == 0) { ClearError(actionSuffix); return; }
            Request("POST", LoadUrl, Json.Serialize(entries));
            bool verified = false;
            for (int attempt = 0; attempt < 2 && !verified; attempt++)
            {
                Thread.Sleep(200);
                var after = ReadEntries(); verified = true;
                foreach (var item in expected)
                {
                    // Find also trims colons from names, so keys stored with a trailing colon
                    // still match their entries.
                    var entry = Find(after, item.Key.TrimEnd(':')); if (entry == null || Current(entry) != item.Value) { verified = false; break; }
                }
            }
            if (!verified) throw new InvalidDataException("LMU bevestigde de pitmenu-wijziging niet.");
            // Forces the next RefreshReadOnly to read at once, so labels show the confirmed
            // values.
            lastReadUtc = DateTime.MinValue;
            ClearError(actionSuffix);
        }
        catch (Exception error) { lastError = error.Message; lastErrorAction = actionSuffix; LogFailure(actionSuffix, error); }
        finally { if (acquired) writeGuard.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Clears the error only when the same suffix succeeds, so success on another button leaves an
    /// existing error mark in place.
    /// </summary>
    private static void ClearError(string actionSuffix)
    {
        if (lastErrorAction != actionSuffix) return;
        lastError = String.Empty;
        lastErrorAction = String.Empty;
    }

    /// <summary>
    /// Appends local sortable time, suffix and the full exception text to PitMenu.log under
    /// LocalApplicationData. Any I/O failure is swallowed, so logging never replaces the original
    /// error.
    /// </summary>
    private static void LogFailure(string actionSuffix, Exception error)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalroLia", "ControlDeck");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "PitMenu.log"),
                DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " | " + actionSuffix + " | " + error + Environment.NewLine);
        }
        catch { }
    }

    private static IList<Dictionary<string, object>> ReadEntries() { return ParseEntries(Request("GET", MenuUrl, null)); }

    /// <summary>
    /// The root must be a JSON array of 1 to 100 objects, or this throws. The deserializer's
    /// dictionaries are returned as is, so edits made to them are exactly what Json.Serialize
    /// posts.
    /// </summary>
    private static IList<Dictionary<string, object>> ParseEntries(string json)
    {
        var rows = Json.DeserializeObject(json) as object[];
        if (rows == null || rows.Length == 0 || rows.Length > 100) throw new InvalidDataException("LMU-pitmenu ontbreekt of is ongeldig.");
        var result = new List<Dictionary<string, object>>();
        foreach (var raw in rows) { var row = raw as Dictionary<string, object>; if (row == null) throw new InvalidDataException("Onbekend LMU-pitmenuformaat."); result.Add(row); }
        return result;
    }

    /// <summary>
    /// Returns the first entry that matches, or null when none does; every caller handles the null.
    /// </summary>
    private static Dictionary<string, object> Find(IList<Dictionary<string, object>> entries, string name)
    {
        foreach (var entry in entries) if (String.Equals(StringValue(entry, "name").TrimEnd(':'), name, StringComparison.OrdinalIgnoreCase)) return entry;
        return null;
    }
    private static object[] Settings(Dictionary<string, object> entry) { return ArrayValue(entry, "settings"); }
    /// <summary>
    /// Throws when currentSetting is absent instead of assuming index 0.
    /// </summary>
    private static int Current(Dictionary<string, object> entry) { if (!entry.ContainsKey("currentSetting")) throw new InvalidDataException("LMU-instelling zonder huidige waarde."); return Convert.ToInt32(entry["currentSetting"], CultureInfo.InvariantCulture); }
    /// <summary>
    /// Takes the text after the first ".pitmenu." (9 characters) and lowercases it, so
    /// "a.pitmenu.Select.FLPress" gives "select.flpress"; callers can then compare with plain
    /// equality.
    /// </summary>
    private static string Suffix(string action) { int index = action == null ? -1 : action.IndexOf(".pitmenu.", StringComparison.OrdinalIgnoreCase); return index >= 0 ? action.Substring(index + 9).ToLowerInvariant() : String.Empty; }
    private static Dictionary<string, object> ObjectValue(Dictionary<string, object> source, string key) { return source == null || !source.ContainsKey(key) ? null : source[key] as Dictionary<string, object>; }
    /// <summary>
    /// A missing key or a non-array value gives an empty array, so Settings never returns null.
    /// </summary>
    private static object[] ArrayValue(Dictionary<string, object> source, string key) { return source == null || !source.ContainsKey(key) ? new object[0] : source[key] as object[] ?? new object[0]; }
    /// <summary>
    /// A null source or a missing key gives an empty string, so callers can call Trim or IndexOf
    /// without null checks.
    /// </summary>
    private static string StringValue(Dictionary<string, object> source, string key) { return source == null || !source.ContainsKey(key) ? String.Empty : Convert.ToString(source[key], CultureInfo.InvariantCulture) ?? String.Empty; }

    /// <summary>
    /// POST waits up to 2000 ms and GET up to 800 ms, with no proxy and no keep-alive. A
    /// non-success status makes GetResponse throw a WebException, which reaches Apply's handler.
    /// The finally block aborts the request so its connection is released even after an error.
    /// </summary>
    private static string Request(string method, string url, string body)
    {
        var request = (HttpWebRequest)WebRequest.Create(url); request.Method = method; request.Timeout = method == "POST" ? 2000 : 800; request.ReadWriteTimeout = request.Timeout; request.Proxy = null; request.KeepAlive = false; request.Accept = "application/json";
        try
        {
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json"; request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }
        finally { request.Abort(); }
    }
}
