/*
 * Keeps brightness and animation speed and stores them as settings.json in a configuration
 * directory. Load returns the defaults (brightness 80, speed 6) when the file is missing, when it
 * deserializes to null, or when reading or parsing throws. Values from the file pass through
 * IFlagsSafetyPolicy clamping. Save clamps into a fresh object, writes a .tmp file, and then
 * either swaps it in over the existing file or moves it into place on the first save.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace DalroLia.V2.IFlags {
    public sealed class IFlagsSettings {
        public int Brightness { get; set; }
        public int AnimationSpeed { get; set; }

        public static IFlagsSettings Defaults() {
            return new IFlagsSettings { Brightness = 80, AnimationSpeed = 6 };
        }
    }

    public sealed class IFlagsSettingsStore {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string _directory;
        private readonly string _file;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public IFlagsSettingsStore(string configurationDirectory) {
            if (string.IsNullOrWhiteSpace(configurationDirectory)) {
                throw new ArgumentException("Een configuratiemap is verplicht.", "configurationDirectory");
            }
            // The path is resolved once here, so a later change of the process working directory
            // does not move the file.
            _directory = Path.GetFullPath(configurationDirectory);
            _file = Path.Combine(_directory, "settings.json");
        }

        public IFlagsSettings Load() {
            var defaults = IFlagsSettings.Defaults();
            try {
                if (!File.Exists(_file)) {
                    return defaults;
                }
                var loaded = _json.Deserialize<IFlagsSettings>(File.ReadAllText(_file, Utf8));
                if (loaded == null) {
                    return defaults;
                }
                // Clamping on load as well as on save keeps a hand-edited file from bringing
                // out-of-range values into the program.
                loaded.Brightness = IFlagsSafetyPolicy.ClampBrightness(loaded.Brightness);
                loaded.AnimationSpeed = IFlagsSafetyPolicy.ClampAnimationSpeed(loaded.AnimationSpeed);
                return loaded;
            }
            catch {
                return defaults;
            }
        }

        public void Save(IFlagsSettings settings) {
            if (settings == null) {
                throw new ArgumentNullException("settings");
            }
            Directory.CreateDirectory(_directory);
            // Clamped values go into a new object, so the caller's instance keeps whatever it
            // held.
            var clean = new IFlagsSettings {
                Brightness = IFlagsSafetyPolicy.ClampBrightness(settings.Brightness),
                AnimationSpeed = IFlagsSafetyPolicy.ClampAnimationSpeed(settings.AnimationSpeed)
            };
            // Writing a sibling .tmp file first means a failed write leaves the existing
            // settings.json untouched.
            var temporary = _file + ".tmp";
            File.WriteAllText(temporary, _json.Serialize(clean), Utf8);
            if (File.Exists(_file)) {
                var previous = _file + ".previous";
                // File.Replace puts the new content in place and keeps the old content as
                // settings.json.previous; the true argument ignores metadata merge errors.
                File.Replace(temporary, _file, previous, true);
                return;
            }
            // On the first save there is no target file, and File.Replace needs one, so the temp
            // file is moved instead.
            File.Move(temporary, _file);
        }
    }
}
