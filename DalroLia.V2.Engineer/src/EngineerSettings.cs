using System;
using System.IO;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Engineer
{
    /// <summary>Instellingen van de Engineer: finishreserve en automatische Fuel Lock.</summary>
    public sealed class EngineerSettings
    {
        public double ReservePercent { get; set; }

        public bool AutomaticFuelLock { get; set; }

        public static EngineerSettings Defaults()
        {
            return new EngineerSettings { ReservePercent = 5.0, AutomaticFuelLock = true };
        }
    }

    /// <summary>
    /// Keeps the settings as one small JSON file in the module's configuration folder. A missing,
    /// oversized or unreadable file, or a reserve outside 0-20 %, loads the defaults.
    /// </summary>
    public sealed class EngineerSettingsStore
    {
        private const int MaximumBytes = 4096;
        private readonly string _path;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public EngineerSettingsStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Configuratiemap ontbreekt.", "directory");
            _path = Path.Combine(directory, "engineer-settings.json");
        }

        public EngineerSettings Load()
        {
            try
            {
                if (!File.Exists(_path)) return EngineerSettings.Defaults();
                FileInfo info = new FileInfo(_path);
                if (info.Length <= 0L || info.Length > MaximumBytes) return EngineerSettings.Defaults();
                EngineerSettings loaded = _json.Deserialize<EngineerSettings>(File.ReadAllText(_path));
                if (loaded == null || double.IsNaN(loaded.ReservePercent) ||
                    loaded.ReservePercent < 0 || loaded.ReservePercent > 20)
                    return EngineerSettings.Defaults();
                return loaded;
            }
            catch { return EngineerSettings.Defaults(); }
        }

        public void Save(EngineerSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // A temporary file first, so a failed write leaves the existing settings untouched.
            string temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, _json.Serialize(settings));
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(temporaryPath, _path);
        }
    }
}
