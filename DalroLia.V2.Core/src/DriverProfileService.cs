/*
 * Keeps a single driver profile in a JSON file under the user root's Config\DriverProfile folder.
 * It is loaded once at construction and rewritten after each change made by Detect or Confirm.
 * Names come either from game properties through Detect or from the user through Confirm, and both
 * pass through NormalizeName. DisplayName prefers the confirmed name over the detected one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core
{
    public sealed class DriverProfileService
    {
        private readonly string _profileFile;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Tried in this order: the first property whose value survives NormalizeName wins, and the
        /// remaining properties are not read.
        /// </summary>
        private static readonly string[] DriverNameProperties = new string[]
        {
            "DataCorePlugin.GameData.NewData.PlayerName",
            "PlayerName",
            "DriverName"
        };

        /// <summary>
        /// Save needs the folder to exist, so it is created before Load runs. SafeChildPath throws
        /// if the combined path resolves outside Config.
        /// </summary>
        public DriverProfileService(string userRoot)
        {
            string dir = ManifestValidator.SafeChildPath(Path.Combine(userRoot, "Config"), "DriverProfile");
            Directory.CreateDirectory(dir);
            _profileFile = Path.Combine(dir, "profile.json");
            Profile = Load();
        }

        public DriverProfile Profile { get; private set; }

        public string DisplayName
        {
            get
            {
                // Stored names are normalized again on every read, so a loaded file holding a
                // placeholder such as "unknown" falls through to the detected name and finally to
                // the literal "Driver".
                string preferred = NormalizeName(Profile.PreferredName);
                if (!string.IsNullOrEmpty(preferred)) return preferred;
                string detected = NormalizeName(Profile.DetectedName);
                return string.IsNullOrEmpty(detected) ? "Driver" : detected;
            }
        }

        /// <summary>
        /// Returns true when a usable name was found, whether or not it changed. Returns false when
        /// the reader is null, or when every property throws or yields nothing usable. Reader
        /// exceptions are swallowed per property, so one failing property does not stop the search.
        /// </summary>
        public bool Detect(Func<string, object> readProperty)
        {
            if (readProperty == null) return false;
            foreach (string property in DriverNameProperties)
            {
                object raw;
                try { raw = readProperty(property); } catch { continue; }
                string value = NormalizeName(raw == null ? null : raw.ToString());
                if (string.IsNullOrEmpty(value)) continue;
                // The same name from the same property means nothing changed, so the file is not
                // rewritten.
                if (string.Equals(value, Profile.DetectedName, StringComparison.Ordinal) &&
                    string.Equals(property, Profile.DetectionSource, StringComparison.Ordinal)) return true;
                Profile.DetectedName = value;
                Profile.DetectionSource = property;
                Profile.UpdatedUtc = DateTime.UtcNow;
                Save();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A name that normalizes to empty throws ArgumentException before the profile is touched.
        /// </summary>
        public void Confirm(string name)
        {
            string value = NormalizeName(name);
            if (string.IsNullOrEmpty(value)) throw new ArgumentException("Gebruik een geldige coureursnaam.", "name");
            Profile.PreferredName = value;
            Profile.Confirmed = true;
            Profile.UpdatedUtc = DateTime.UtcNow;
            Save();
        }

        /// <summary>
        /// Never throws: a missing file, unreadable or malformed JSON, or a JSON null all produce a
        /// fresh empty profile.
        /// </summary>
        private DriverProfile Load()
        {
            try
            {
                if (!File.Exists(_profileFile)) return NewProfile();
                DriverProfile loaded = _json.Deserialize<DriverProfile>(File.ReadAllText(_profileFile));
                return loaded ?? NewProfile();
            }
            catch { return NewProfile(); }
        }

        private void Save()
        {
            // The whole profile is written to a sibling .tmp file first and then moved into place,
            // so the profile path never holds a half-written file. File.Replace needs an existing
            // target, which is why the first save uses Move.
            string temp = _profileFile + ".tmp";
            File.WriteAllText(temp, _json.Serialize(Profile), new UTF8Encoding(false));
            if (File.Exists(_profileFile)) File.Replace(temp, _profileFile, null);
            else File.Move(temp, _profileFile);
        }

        private static DriverProfile NewProfile()
        {
            return new DriverProfile { PreferredName = "", DetectedName = "", DetectionSource = "", Confirmed = false, UpdatedUtc = DateTime.MinValue };
        }

        /// <summary>
        /// Returns "" for anything unusable. For example, "  Max  O'Neil! " is trimmed, the "!" is
        /// dropped by the filter, and the doubled space collapses, giving "Max O'Neil" (10
        /// characters, has a letter, so it is kept).
        /// </summary>
        private static string NormalizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            string clean = value.Trim();
            if (clean.Contains("..") || clean.Contains("/") || clean.Contains("\\") || clean.Any(char.IsControl)) return "";
            string lower = clean.ToLowerInvariant();
            if (lower == "driver" || lower == "player" || lower == "unknown" || lower == "me" ||
                lower == "myself" || lower == "spectator" || lower == "n/a" || lower == "none" || clean == "—") return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in clean)
            {
                if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '-' || c == '\'' || c == '.' || c == '’') sb.Append(c);
            }
            // Splitting with an empty separator array splits on whitespace, so runs of spaces or
            // tabs collapse to one space.
            string normalized = string.Join(" ", sb.ToString().Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
            if (normalized.Length < 2 || normalized.Length > 60) return "";
            if (!normalized.Any(char.IsLetter)) return "";
            return normalized;
        }
    }
}
