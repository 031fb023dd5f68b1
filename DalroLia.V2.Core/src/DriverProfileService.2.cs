/*
 * Keeps one saved driver profile and derives from it the name used for display. The constructor
 * loads profile.json from Config/DriverProfile under the user root and falls back to an empty
 * profile on any read or parse failure. Detect and Confirm change the profile in memory and write
 * it back through Save, which writes a temporary file and then swaps it in. Detected names,
 * confirmed names and stored names shown by DisplayName all pass through NormalizeName.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core
{
    public sealed class DriverProfile
    {
        public string PreferredName { get; set; }
        public string DetectedName { get; set; }
        public string DetectionSource { get; set; }
        public bool Confirmed { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    public sealed class DriverProfileService
    {
        private readonly string _profileFile;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Order sets priority: Detect takes the first property that yields an acceptable name.
        /// </summary>
        private static readonly string[] DriverNameProperties = {
            "DataCorePlugin.GameData.NewData.PlayerName",
            "PlayerName", "DriverName" };

        public DriverProfileService(string userRoot)
        {
            string folder = ManifestValidator.SafeChildPath(Path.Combine(userRoot, "Config"), "DriverProfile");
            Directory.CreateDirectory(folder);
            _profileFile = Path.Combine(folder, "profile.json");
            Profile = Load();
        }

        // The single name DalroLia 2 means everywhere: an explicit preference first,
        // then a name visibly discovered from SimHub, then a conservative fallback.
        public DriverProfile Profile { get; private set; }
        /// <summary>
        /// The stored names are normalized again when read, so a hand-edited file cannot show a
        /// rejected name. For example, an empty PreferredName and a DetectedName of "  Racer   7 "
        /// give "Racer 7".
        /// </summary>
        public string DisplayName
        {
            get
            {
                string selected = NormalizeName(Profile.PreferredName);
                if (!string.IsNullOrEmpty(selected)) return selected;
                string detected = NormalizeName(Profile.DetectedName);
                return string.IsNullOrEmpty(detected) ? "Driver" : detected;
            }
        }

        // Only reads named SimHub/DataCore properties; it never scans arbitrary memory.
        public bool Detect(Func<string, object> readProperty)
        {
            // A null reader returns false and saves nothing.
            if (readProperty == null) return false;
            foreach (string propertyName in DriverNameProperties)
            {
                object value;
                // A reader that throws for one property moves on to the next one.
                try { value = readProperty(propertyName); }
                catch { continue; }
                string candidate = NormalizeName(value == null ? null : value.ToString());
                if (string.IsNullOrEmpty(candidate)) continue;
                // An unchanged name from the same source returns true without writing the file.
                if (string.Equals(candidate, Profile.DetectedName, StringComparison.Ordinal) &&
                    string.Equals(propertyName, Profile.DetectionSource, StringComparison.Ordinal))
                    return true;
                Profile.DetectedName = candidate;
                Profile.DetectionSource = propertyName;
                Profile.UpdatedUtc = DateTime.UtcNow;
                Save();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws ArgumentException when the name normalizes to empty. Once set, the preferred name
        /// takes precedence over any detected name in DisplayName.
        /// </summary>
        public void Confirm(string name)
        {
            string normalized = NormalizeName(name);
            if (string.IsNullOrEmpty(normalized))
                throw new ArgumentException("Gebruik een geldige coureursnaam.", "name");
            Profile.PreferredName = normalized;
            Profile.Confirmed = true;
            Profile.UpdatedUtc = DateTime.UtcNow;
            Save();
        }

        /// <summary>
        /// A file that deserializes to null, such as one holding "null", also yields a fresh
        /// profile.
        /// </summary>
        private DriverProfile Load()
        {
            try
            {
                if (!File.Exists(_profileFile)) return NewProfile();
                var profile = _json.Deserialize<DriverProfile>(File.ReadAllText(_profileFile));
                return profile ?? NewProfile();
            }
            catch { return NewProfile(); }
        }

        /// <summary>
        /// A failed temporary write leaves the existing profile.json untouched. Exceptions reach
        /// the caller after the in-memory profile has already changed.
        /// </summary>
        private void Save()
        {
            string temporary = _profileFile + ".tmp";
            File.WriteAllText(temporary, _json.Serialize(Profile), new UTF8Encoding(false));
            if (File.Exists(_profileFile)) File.Replace(temporary, _profileFile, null);
            else File.Move(temporary, _profileFile);
        }

        /// <summary>
        /// UpdatedUtc of DateTime.MinValue marks a profile that has never been updated.
        /// </summary>
        private static DriverProfile NewProfile()
        {
            return new DriverProfile { PreferredName = "", DetectedName = "",
                DetectionSource = "", Confirmed = false, UpdatedUtc = DateTime.MinValue };
        }

        /// <summary>
        /// Rejects blank values, values with path characters, control characters or placeholder
        /// words, and values that end up outside 2 to 60 characters or contain no letter. Other
        /// symbols are dropped and runs of whitespace become single spaces. For example, "Team #7
        /// Racer!" becomes "Team 7 Racer".
        /// </summary>
        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string trimmed = value.Trim();
            if (trimmed.Contains("..") || trimmed.Contains("/") || trimmed.Contains("\\") ||
                trimmed.Any(char.IsControl)) return "";
            string lower = trimmed.ToLowerInvariant();
            if (lower == "driver" || lower == "player" || lower == "unknown" || lower == "me" ||
                lower == "myself" || lower == "spectator" || lower == "n/a" || lower == "none" ||
                trimmed == "—") return "";

            var clean = new StringBuilder();
            foreach (char current in trimmed)
            {
                if (char.IsLetterOrDigit(current) || char.IsWhiteSpace(current) ||
                    current == '-' || current == '\'' || current == '.' || current == '\u2019')
                    clean.Append(current);
            }
            string normalized = string.Join(" ", clean.ToString().Split(
                new char[0], StringSplitOptions.RemoveEmptyEntries));
            if (normalized.Length < 2 || normalized.Length > 60) return "";
            if (!normalized.Any(char.IsLetter)) return "";
            return normalized;
        }
    }
}
