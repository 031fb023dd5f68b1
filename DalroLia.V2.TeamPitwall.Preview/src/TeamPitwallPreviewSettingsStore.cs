/*
 * Persists the selected team and the planner mode as one small JSON document, with a backup copy,
 * in a configuration directory. Reads try the main file first, then the backup, then fall back to
 * defaults (team 1, review mode). Writes validate the document, serialize it, write it to a ".new"
 * temporary file flushed to disk, and then swap it in, so the previous main file becomes the
 * backup. Save keeps the stored planner mode and SavePlannerMode keeps the stored team, so each
 * setting can change without losing the other. Schema versions 1 and 2 are accepted on read, and
 * every write emits version 2.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.TeamPitwall.Preview
{
    internal sealed class TeamPitwallPreviewSettingsStore
    {
        internal const string FileName = "team-settings.json";
        internal const string ReviewMode = "review";
        internal const string SafeAutomaticMode = "auto-safe";
        /// <summary>
        /// This 4 KiB limit is used as the serializer length limit, the read-size check, the
        /// write-size check and the file buffer size.
        /// </summary>
        private const int MaximumFileBytes = 4 * 1024;
        private readonly string _file;
        private readonly string _backup;
        private readonly IModuleLogger _logger;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 4 };

        internal TeamPitwallPreviewSettingsStore(string configurationDirectory, IModuleLogger logger)
        {
            if (string.IsNullOrWhiteSpace(configurationDirectory)) throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.", "configurationDirectory");
            string directory = Path.GetFullPath(configurationDirectory);
            // SafeChild throws if the combined path would land outside the configuration
            // directory.
            _file = SafeChild(directory, FileName);
            _backup = SafeChild(directory, FileName + ".bak");
            _logger = logger;
        }

        internal string Load()
        {
            string team;
            if (TryRead(_file, out team)) return team;
            if (TryRead(_backup, out team)) { Warn("Teamkeuze hersteld uit het lokale reservebestand."); return team; }
            // A warning is logged only when a file exists but could not be used, so a first run
            // with no files quietly returns the default.
            if (File.Exists(_file) || File.Exists(_backup)) Warn("Ongeldige Team Pitwall-instelling genegeerd. Team 1 wordt veilig gebruikt.");
            return "Team-Enduro1";
        }

        internal string LoadPlannerMode()
        {
            PreviewSettingsDocument document;
            // The backup is consulted only when the main file fails to read. The team is not
            // validated here, and a stored mode other than the two constants becomes review.
            return TryReadDocument(_file, out document) || TryReadDocument(_backup, out document)
                ? (IsAllowedPlannerMode(document.PlannerMode) ? document.PlannerMode : ReviewMode)
                : ReviewMode;
        }

        internal void Save(string teamId)
        {
            if (!IsAllowedTeam(teamId)) throw new InvalidDataException("Alleen Team 1 tot en met Team 10 is toegestaan.");
            string directory = Path.GetDirectoryName(_file);
            Directory.CreateDirectory(directory);
            PreviewSettingsDocument old;
            // Only the main file is checked for the previous mode, not the backup, so a missing or
            // unreadable main file resets the mode to review.
            string mode = TryReadDocument(_file, out old) && IsAllowedPlannerMode(old.PlannerMode) ? old.PlannerMode : ReviewMode;
            Write(new PreviewSettingsDocument { SchemaVersion = 2, TeamId = teamId, PlannerMode = mode });
        }

        internal void SavePlannerMode(string plannerMode)
        {
            if (!IsAllowedPlannerMode(plannerMode)) throw new InvalidDataException("Onbekende plannerautomatisering.");
            string team;
            // The team is taken from the main file, then the backup, and otherwise defaults to
            // team 1.
            if (!TryRead(_file, out team) && !TryRead(_backup, out team)) team = "Team-Enduro1";
            Write(new PreviewSettingsDocument { SchemaVersion = 2, TeamId = team, PlannerMode = plannerMode });
        }

        private void Write(PreviewSettingsDocument document)
        {
            // When the document is null, IsAllowedTeam(null) is false and short-circuits before
            // document.PlannerMode is dereferenced.
            string team = document == null ? null : document.TeamId;
            if (!IsAllowedTeam(team) || !IsAllowedPlannerMode(document.PlannerMode)) throw new InvalidDataException("Ongeldige Team Pitwall-instelling.");
            string payload = _json.Serialize(document);
            byte[] bytes = new UTF8Encoding(false).GetBytes(payload);
            // The size is checked on the encoded UTF-8 bytes, not on the character count.
            if (bytes.Length > MaximumFileBytes) throw new InvalidDataException("Team Pitwall-instelling is onverwacht groot.");
            string directory = Path.GetDirectoryName(_file);
            Directory.CreateDirectory(directory);
            string temp = SafeChild(directory, FileName + ".new");
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, MaximumFileBytes, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the data through OS buffers to disk before the swap, so the
                // file put in place holds the complete payload.
                stream.Flush(true);
            }
            // File.Replace moves the current main file to the backup path and puts the temp file
            // in its place. The first write has nothing to replace, so the temp file is simply
            // moved.
            if (File.Exists(_file)) File.Replace(temp, _file, _backup, true);
            else File.Move(temp, _file);
        }

        internal static bool IsAllowedPlannerMode(string value)
        {
            return string.Equals(value, ReviewMode, StringComparison.Ordinal) || string.Equals(value, SafeAutomaticMode, StringComparison.Ordinal);
        }

        internal static bool IsAllowedTeam(string teamId)
        {
            if (string.IsNullOrEmpty(teamId) || !teamId.StartsWith("Team-Enduro", StringComparison.Ordinal)) return false;
            int number;
            // The round-trip comparison rejects forms that int.TryParse accepts. For example,
            // "Team-Enduro 3" parses to 3, but "Team-Enduro3" differs from the input, so it fails;
            // "Team-Enduro03" fails the same way.
            return int.TryParse(teamId.Substring("Team-Enduro".Length), out number) && number >= 1 && number <= 10 && string.Equals(teamId, "Team-Enduro" + number, StringComparison.Ordinal);
        }

        private bool TryRead(string path, out string teamId)
        {
            teamId = null;
            try
            {
                if (!File.Exists(path)) return false;
                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > MaximumFileBytes) return false;
                PreviewSettingsDocument document;
                if (!TryReadDocument(path, out document) || !IsAllowedTeam(document.TeamId)) return false;
                teamId = document.TeamId;
                return true;
            }
            catch { return false; }
        }

        private bool TryReadDocument(string path, out PreviewSettingsDocument document)
        {
            document = null;
            try
            {
                if (!File.Exists(path)) return false;
                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > MaximumFileBytes) return false;
                document = _json.Deserialize<PreviewSettingsDocument>(File.ReadAllText(path, Encoding.UTF8));
                // Only schema versions 1 and 2 are read. A blank planner mode is defaulted to
                // review on the next line.
                if (document == null || (document.SchemaVersion != 1 && document.SchemaVersion != 2)) return false;
                if (string.IsNullOrWhiteSpace(document.PlannerMode)) document.PlannerMode = ReviewMode;
                return true;
            }
            catch { document = null; return false; }
        }

        private static string SafeChild(string root, string fileName)
        {
            string rootFull = Path.GetFullPath(root);
            string full = Path.GetFullPath(Path.Combine(rootFull, fileName));
            // The trailing separator stops a sibling such as "config2" from matching a root of
            // "config". The prefix test ignores case.
            string rootPrefix = rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Team Pitwall-configuratiepad is onveilig.");
            return full;
        }

        /// <summary>
        /// The logger is optional, and warnings are dropped when it is null.
        /// </summary>
        private void Warn(string message) { if (_logger != null) _logger.Warning(message); }

        /// <summary>
        /// The property names are the JSON keys that are read and written.
        /// </summary>
        private sealed class PreviewSettingsDocument { public int SchemaVersion { get; set; } public string TeamId { get; set; } public string PlannerMode { get; set; } }
    }
}
