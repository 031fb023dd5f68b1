/*
 * Persists the single spotter flag as a small JSON file in the module's configuration directory.
 * The flag defaults to on. Load falls back to defaults when the file is missing, empty, over the
 * size limit, unreadable or unparsable. Save writes a temporary file first and then copies it over
 * the real one.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace DalroLia.V2.RejoinAssist
{
    public sealed class RejoinAssistSettings
    {
        public bool SpotterEnabled { get; set; }

        public static RejoinAssistSettings Defaults()
        {
            return new RejoinAssistSettings { SpotterEnabled = true };
        }
    }

    public sealed class RejoinAssistSettingsStore
    {
        /// <summary>
        /// Load compares this limit with the file length in bytes, while Save compares it with the
        /// JSON character count.
        /// </summary>
        private const int MaximumBytes = 4096;
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public RejoinAssistSettingsStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("Configuratiemap ontbreekt.", "directory");
            }
            _path = Path.Combine(directory, "rejoin-assist-settings.json");
        }

        public RejoinAssistSettings Load()
        {
            try
            {
                if (!File.Exists(_path)) { return RejoinAssistSettings.Defaults(); }
                FileInfo info = new FileInfo(_path);
                // A zero-length or oversized file is not parsed, and defaults are returned.
                if (info.Length <= 0L || info.Length > MaximumBytes) { return RejoinAssistSettings.Defaults(); }
                RejoinAssistSettings loaded = _json.Deserialize<RejoinAssistSettings>(File.ReadAllText(_path));
                return loaded ?? RejoinAssistSettings.Defaults();
            }
            catch { return RejoinAssistSettings.Defaults(); }
        }

        public void Save(RejoinAssistSettings settings)
        {
            if (settings == null) { throw new ArgumentNullException("settings"); }
            // Creates the configuration directory if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string json = _json.Serialize(settings);
            if (json.Length > MaximumBytes) { throw new InvalidDataException("Rejoin Assist-instellingen zijn te groot."); }
            // The real file is overwritten only by a full copy of the finished temporary file. If
            // that copy fails, the real file keeps its previous content and the temporary file is
            // left behind.
            string temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, json);
            File.Copy(temporaryPath, _path, true);
            File.Delete(temporaryPath);
        }
    }
}
