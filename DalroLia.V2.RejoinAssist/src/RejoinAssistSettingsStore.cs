/*
 * Persists the spotter setting as JSON in the module's configuration directory. Load returns
 * defaults, with the spotter on, when the file is missing, empty, over 4096 bytes, unreadable or
 * unparsable. Save writes a temporary file and copies it over the settings file.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace DalroLia.V2.RejoinAssist
{
    public sealed class RejoinAssistSettings
    {
        public bool SpotterEnabled { get; set; }
        public static RejoinAssistSettings Defaults() { RejoinAssistSettings value = new RejoinAssistSettings(); value.SpotterEnabled = true; return value; }
    }
    public sealed class RejoinAssistSettingsStore
    {
        private const int MaximumBytes = 4096;
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        public RejoinAssistSettingsStore(string directory)
        {
            if (String.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Configuratiemap ontbreekt.", "directory");
            _path = Path.Combine(directory, "rejoin-assist-settings.json");
        }
        public RejoinAssistSettings Load()
        {
            try
            {
                if (!File.Exists(_path)) return RejoinAssistSettings.Defaults();
                FileInfo info = new FileInfo(_path);
                // The size check runs before reading, so an oversized file is never parsed.
                if (info.Length <= 0 || info.Length > MaximumBytes) return RejoinAssistSettings.Defaults();
                RejoinAssistSettings value = _json.Deserialize<RejoinAssistSettings>(File.ReadAllText(_path));
                return value ?? RejoinAssistSettings.Defaults();
            }
            catch { return RejoinAssistSettings.Defaults(); }
        }
        public void Save(RejoinAssistSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string payload = _json.Serialize(settings);
            // Length counts characters, checked against the same limit that Load applies to the
            // file size in bytes.
            if (payload.Length > MaximumBytes) throw new InvalidDataException("Rejoin Assist-instellingen zijn te groot.");
            // Writing to the .tmp file first means a failed write leaves the existing settings
            // file untouched.
            string temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, payload);
            File.Copy(temporaryPath, _path, true);
            File.Delete(temporaryPath);
        }
    }
}
