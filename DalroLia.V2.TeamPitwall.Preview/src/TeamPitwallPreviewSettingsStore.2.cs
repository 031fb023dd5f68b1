/*
 * Keeps one chosen team identifier in a small JSON file inside a configuration folder, plus a
 * backup copy. Load tries the main file, then the backup, and otherwise returns "Team-Enduro1".
 * Save checks the identifier, writes it to a temporary file with write-through, then swaps that
 * file in. Both directions share IsAllowedTeam and the 4096-byte limit, and SafeChild resolves
 * every path under the configuration root.
 */
namespace DalroLia.V2.TeamPitwall.Preview
{
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

internal sealed class TeamPitwallPreviewSettingsStore
{
    internal const string FileName = "team-settings.json";
    private const int MaximumFileBytes = 4096;
    private readonly string _file;
    private readonly string _backup;
    private readonly IModuleLogger _logger;
    /// <summary>
    /// MaxJsonLength matches the file size cap, and RecursionLimit 4 is enough for the flat
    /// two-property document.
    /// </summary>
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 4 };

    internal TeamPitwallPreviewSettingsStore(string configurationDirectory, IModuleLogger logger)
    {
        if (string.IsNullOrWhiteSpace(configurationDirectory))
        {
            throw new ArgumentException("Team Pitwall-configuratiemap ontbreekt.", "configurationDirectory");
        }
        // Resolved once so both stored paths are absolute.
        var root = Path.GetFullPath(configurationDirectory);
        _file = SafeChild(root, FileName);
        _backup = SafeChild(root, FileName + ".bak");
        _logger = logger;
    }

    internal string Load()
    {
        string teamId;
        if (TryRead(_file, out teamId))
        {
            return teamId;
        }
        if (TryRead(_backup, out teamId))
        {
            Warn("Teamkeuze hersteld uit het lokale reservebestand.");
            return teamId;
        }
        // Warns only when a file exists but could not be used, so a first run with no files falls
        // back without a warning.
        if (File.Exists(_file) || File.Exists(_backup))
        {
            Warn("Ongeldige Team Pitwall-instelling genegeerd. Team 1 wordt veilig gebruikt.");
        }
        return "Team-Enduro1";
    }

    internal void Save(string teamId)
    {
        if (!IsAllowedTeam(teamId))
        {
            throw new InvalidDataException("Alleen Team 1 tot en met Team 10 is toegestaan.");
        }
        var folder = Path.GetDirectoryName(_file);
        Directory.CreateDirectory(folder);
        // SchemaVersion must stay 1, because TryRead rejects any other value.
        var document = new PreviewSettingsDocument { SchemaVersion = 1, TeamId = teamId };
        var payload = _json.Serialize(document);
        var bytes = new UTF8Encoding(false).GetBytes(payload);
        // Mirrors the size check in TryRead, so a file that is too large is never written only to
        // be rejected on load.
        if (bytes.Length > MaximumFileBytes)
        {
            throw new InvalidDataException("Team Pitwall-instelling is onverwacht groot.");
        }
        var temporaryFile = SafeChild(folder, FileName + ".new");
        using (var stream = new FileStream(temporaryFile, FileMode.Create, FileAccess.Write, FileShare.None, MaximumFileBytes, FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            // Flush(true) pushes the bytes to disk before the swap, so the replaced file never
            // points at unwritten data.
            stream.Flush(true);
        }
        if (File.Exists(_file))
        {
            // Replace puts the new file in place and moves the old content to the .bak path, which
            // Load reads next if the main file is bad. Replace needs an existing target, so the
            // first save uses Move instead.
            File.Replace(temporaryFile, _file, _backup, true);
        }
        else
        {
            File.Move(temporaryFile, _file);
        }
    }

    internal static bool IsAllowedTeam(string teamId)
    {
        if (string.IsNullOrEmpty(teamId) || !teamId.StartsWith("Team-Enduro", StringComparison.Ordinal))
        {
            return false;
        }
        int number;
        // The round-trip comparison rejects forms that parse but are not canonical. For example,
        // "Team-Enduro07" parses to 7, but "Team-Enduro" + 7 is "Team-Enduro7". "Team-Enduro11"
        // fails the range check.
        return int.TryParse(teamId.Substring("Team-Enduro".Length), out number)
            && number >= 1 && number <= 10
            && string.Equals(teamId, "Team-Enduro" + number, StringComparison.Ordinal);
    }

    private bool TryRead(string path, out string teamId)
    {
        teamId = null;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            var info = new FileInfo(path);
            // Empty or oversized files are skipped before any text is read.
            if (info.Length <= 0 || info.Length > MaximumFileBytes)
            {
                return false;
            }
            var document = _json.Deserialize<PreviewSettingsDocument>(File.ReadAllText(path, Encoding.UTF8));
            if (document == null || document.SchemaVersion != 1 || !IsAllowedTeam(document.TeamId))
            {
                return false;
            }
            teamId = document.TeamId;
            return true;
        }
        catch
        {
            // Any I/O, access or parse failure counts as unreadable, so Load moves on to the
            // backup or the default.
            return false;
        }
    }

    private static string SafeChild(string root, string fileName)
    {
        var fullRoot = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(fullRoot, fileName));
        // The trailing separator stops a sibling such as "cfg-old" from passing as a child of
        // "cfg". The comparison ignores case.
        var prefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Team Pitwall-configuratiepad is onveilig.");
        }
        return full;
    }

    private void Warn(string message)
    {
        if (_logger != null)
        {
            _logger.Warning(message);
        }
    }

    private sealed class PreviewSettingsDocument
    {
        public int SchemaVersion { get; set; }
        public string TeamId { get; set; }
    }
}

}
