/*
 * Keeps debrief sessions as one JSON file each in a "sessions" folder, and every file path in and
 * out goes through Validate. Capture turns a live snapshot into an entry whose id comes from the
 * session start, and merges its automatic fields with any saved entry. Save, Capture and Import
 * all end in Write followed by a fresh Read, so callers always get the entry as it reads back from
 * disk. Non-finite numbers are written as null and turned back into NaN on reading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief
{
    public sealed class DebriefArchive
    {
        private readonly string _directory;
        /// <summary>
        /// The 1 MB JSON limit matches the file-size check in Read.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
        public DebriefArchive(string directory) { _directory = Path.Combine(directory, "sessions"); }
        public IList<ModuleDebriefEntry> Load()
        {
            var list = new List<ModuleDebriefEntry>();
            if (!Directory.Exists(_directory)) return list;
            // Only the 200 most recently written files are read, and they are sorted again by
            // session start below, so the newest file by write time is not always listed first.
            foreach (var file in Directory.GetFiles(_directory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).Take(200))
            {
                // A file that fails to parse or validate is skipped, so one bad export does not
                // block loading the others.
                try { list.Add(Read(file)); } catch { }
            }
            return list.OrderByDescending(e => e.Snapshot.StartedUtc).ToList();
        }
        public ModuleDebriefEntry Capture(ModuleDebriefSnapshot snapshot)
        {
            // Returns null, not an entry, when there is no snapshot or no running session.
            if (snapshot == null || !snapshot.HasSession) return null;
            // The id comes from the session start ticks, cut to the milliseconds the JSON keeps, so
            // capturing the same session again (also after a restart) reads and updates the same file.
            string id = "local-" + (snapshot.StartedUtc.Ticks - snapshot.StartedUtc.Ticks % TimeSpan.TicksPerMillisecond).ToString(CultureInfo.InvariantCulture);
            string path = Path.Combine(_directory, id + ".json");
            var entry = File.Exists(path) ? Read(path) : new ModuleDebriefEntry { Id = id };
            // The previous snapshot's automatic values show whether the user edited a field since
            // the last capture.
            var old = entry.Snapshot;
            entry.Driver = Merge(entry.Driver, old == null ? null : old.AutoDriver, snapshot.AutoDriver);
            entry.Circuit = Merge(entry.Circuit, old == null ? null : old.AutoCircuit, snapshot.AutoCircuit);
            entry.Conditions = Merge(entry.Conditions, old == null ? null : old.AutoConditions, snapshot.AutoConditions);
            entry.Notes = Merge(entry.Notes, old == null ? null : old.AutoNotes, snapshot.AutoNotes);
            entry.IncidentLaps = Merge(entry.IncidentLaps, old == null ? null : old.AutoIncidentLaps, snapshot.AutoIncidentLaps);
            entry.Snapshot = snapshot;
            return Save(entry);
        }
        /// <summary>
        /// The user's value is kept only when it is non-blank and differs from the last automatic
        /// value. Example: with value "Max", previous "Max" and automatic "Lewis", the result is
        /// "Lewis". With value "Anna" it stays "Anna". A blank automatic value always keeps the
        /// current value.
        /// </summary>
        private static string Merge(string value, string previous, string automatic) { return string.IsNullOrWhiteSpace(automatic) || (!string.IsNullOrWhiteSpace(value) && value != previous) ? value : automatic; }
        public ModuleDebriefEntry Save(ModuleDebriefEntry entry)
        {
            Validate(entry);
            Directory.CreateDirectory(_directory);
            Write(entry, Path.Combine(_directory, entry.Id + ".json"));
            // Reading the file back returns what a later Load would see, with nulls already
            // restored to NaN.
            return Read(Path.Combine(_directory, entry.Id + ".json"));
        }
        public ModuleDebriefEntry Import(string path)
        {
            // A fresh "import-" id of 39 characters keeps an import from overwriting an existing
            // session, and it stays within the 80-character id limit.
            var entry = Read(path); entry.Id = "import-" + Guid.NewGuid().ToString("N"); return Save(entry);
        }
        public void Write(ModuleDebriefEntry entry, string path)
        {
            Validate(entry); var s = entry.Snapshot;
            // Number turns NaN or infinite fuel and energy values into null, so they are written
            // as JSON null.
            var laps = s.Laps.Select(l => new { l.LapNumber, l.LapSeconds, l.PitAffected, FuelUsedLitres = Number(l.FuelUsedLitres), VirtualEnergyUsedPercent = Number(l.VirtualEnergyUsedPercent) }).ToArray();
            // The Format and Version fields are what Read checks first. HasUserNotes is always
            // written as false.
            string json = _json.Serialize(new { Format = "DalroLia.Debrief", Version = 1, entry.Id, entry.Driver, entry.Circuit, entry.Conditions, entry.Setup, entry.Notes, entry.IncidentLaps, entry.FirstLap, entry.LastLap,
                Snapshot = new { AutoDriver = s.AutoDriver, AutoCircuit = s.AutoCircuit, AutoConditions = s.AutoConditions, AutoNotes = s.AutoNotes, AutoIncidentLaps = s.AutoIncidentLaps, s.AirCelsius, s.RoadCelsius, s.HasSession, HasUserNotes = false, s.SessionType, s.VehicleKey, s.StartedUtc, s.UpdatedUtc, s.CompletedLaps, s.CleanLaps, s.PitStops, BestLapSeconds = Number(s.BestLapSeconds), ConsistencySeconds = Number(s.ConsistencySeconds), AverageFuelPerLap = Number(s.AverageFuelPerLap), AverageVirtualEnergyPerLap = Number(s.AverageVirtualEnergyPerLap), s.EngineerTip, Laps = laps } });
            // A unique temp name means two writes to the same path never share a temp file.
            // Replace or Move then swaps in the complete file in one step.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false)); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        private ModuleDebriefEntry Read(string path)
        {
            // The size check runs before any text is read, so an oversized file fails without
            // being parsed.
            if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidOperationException("Sessie is te groot (maximaal 1 MB).");
            // Only the header is bound here, so a file that is not a debrief export is rejected
            // before the full conversion runs.
            var header = _json.Deserialize<Exchange>(File.ReadAllText(path)); if (header == null || header.Format != "DalroLia.Debrief" || header.Version != 1) throw new InvalidOperationException("Kies een DalroLia Debrief-export.");
            var raw = _json.DeserializeObject(File.ReadAllText(path)); RestoreUnknownNumbers(raw);
            var entry = _json.ConvertToType<ModuleDebriefEntry>(raw); Validate(entry); return entry;
        }
        private static double? Number(double value) { return DebriefSessionBuilder.Finite(value) ? (double?)value : null; }
        /// <summary>
        /// Walks the parsed dictionaries and arrays recursively. A null under one of the six
        /// numeric keys goes back to NaN, which undoes Number in Write.
        /// </summary>
        private static void RestoreUnknownNumbers(object value)
        {
            var dict = value as Dictionary<string, object>;
            if (dict != null)
            {
                foreach (var key in dict.Keys.ToArray())
                {
                    if (dict[key] == null && new[] { "FuelUsedLitres", "VirtualEnergyUsedPercent", "BestLapSeconds", "ConsistencySeconds", "AverageFuelPerLap", "AverageVirtualEnergyPerLap" }.Contains(key)) dict[key] = double.NaN;
                    else RestoreUnknownNumbers(dict[key]);
                    // Mono's ConvertToType fills a List<T> from an ArrayList only, not from the
                    // object[] its parser gives; .NET takes either.
                    if (dict[key] is object[]) dict[key] = new System.Collections.ArrayList((object[])dict[key]);
                }
                return;
            }
            var list = value as object[];
            if (list != null) foreach (var item in list) RestoreUnknownNumbers(item);
        }
        private static void Validate(ModuleDebriefEntry entry)
        {
            // A session must hold between 1 and 2000 laps, checked before anything else reads
            // Snapshot.Laps.
            if (entry == null || entry.Snapshot == null || entry.Snapshot.Laps == null || entry.Snapshot.Laps.Count < 1 || entry.Snapshot.Laps.Count > 2000) throw new InvalidOperationException("De sessie moet 1 tot 2000 ronden bevatten.");
            // An entry without an id gets a new 32-character hex id, which already passes the
            // check below.
            if (string.IsNullOrEmpty(entry.Id)) entry.Id = Guid.NewGuid().ToString("N");
            // Allowing only letters, digits and hyphens keeps the id usable as a file name inside
            // the sessions folder.
            if (entry.Id.Length > 80 || entry.Id.Any(c => !char.IsLetterOrDigit(c) && c != '-')) throw new InvalidOperationException("Ongeldig sessiekenmerk.");
            foreach (var text in new[] { entry.Driver, entry.Circuit, entry.Conditions, entry.Setup }) if (text != null && text.Length > 160) throw new InvalidOperationException("Gebruik maximaal 160 tekens per veld.");
            if ((entry.Notes ?? "").Length > 4000 || (entry.IncidentLaps ?? "").Length > 2000) throw new InvalidOperationException("De sessienotities zijn te lang.");
            var laps = new HashSet<int>();
            // The set rejects duplicate lap numbers. Lap times must be finite and between 20 and
            // 1800 seconds.
            foreach (var lap in entry.Snapshot.Laps) if (lap == null || lap.LapNumber < 1 || !laps.Add(lap.LapNumber) || !DebriefSessionBuilder.Finite(lap.LapSeconds) || lap.LapSeconds < 20 || lap.LapSeconds > 1800) throw new InvalidOperationException("De sessie bevat ongeldige of dubbele ronden.");
            // Incident laps may be separated by commas, semicolons or spaces, and each one must
            // match a recorded lap number.
            foreach (var text in (entry.IncidentLaps ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            { int lap; if (!int.TryParse(text, out lap) || !laps.Contains(lap)) throw new InvalidOperationException("Vul bestaande incidentronden in, gescheiden door komma's."); }
            // 0 means no bound. When both bounds are set they must be existing laps with FirstLap
            // ≤ LastLap. A FirstLap with LastLap 0 is allowed.
            if (entry.FirstLap < 0 || entry.LastLap < 0 || (entry.FirstLap > 0 && !laps.Contains(entry.FirstLap)) || (entry.LastLap > 0 && !laps.Contains(entry.LastLap)) || (entry.LastLap > 0 && entry.FirstLap > entry.LastLap))
                throw new InvalidOperationException("Kies een geldig rondebereik voor de stint, of gebruik 0 voor de hele sessie.");
        }
        /// <summary>
        /// Holds only the header fields, so it binds to any JSON object without needing the full
        /// entry shape.
        /// </summary>
        public sealed class Exchange { public string Format { get; set; } public int Version { get; set; } }
    }
}
