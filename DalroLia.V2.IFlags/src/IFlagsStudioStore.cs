/*
 * Stores the studio profile as studio.json in a configuration directory, running it through
 * IFlagsStudioSafety.Sanitize on both load and save. A missing file and any read or parse error
 * give the default profile. Saving writes a .tmp file and swaps it in, keeping
 * studio.json.previous, or moves it into place on the first save.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.IFlags {
    public sealed class IFlagsStudioStore {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string _directory;
        private readonly string _file;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public IFlagsStudioStore(string configurationDirectory) {
            if (string.IsNullOrWhiteSpace(configurationDirectory)) {
                throw new ArgumentException("Een configuratiemap is verplicht.", "configurationDirectory");
            }
            _directory = Path.GetFullPath(configurationDirectory);
            _file = Path.Combine(_directory, "studio.json");
        }

        public IFlagsStudioProfile Load() {
            try {
                if (!File.Exists(_file)) {
                    return IFlagsStudioSafety.Defaults();
                }
                // A JSON "null" deserializes to null, and Sanitize turns that into the default
                // profile with dual layout.
                return IFlagsStudioSafety.Sanitize(
                    _json.Deserialize<IFlagsStudioProfile>(File.ReadAllText(_file, Utf8)));
            }
            catch {
                return IFlagsStudioSafety.Defaults();
            }
        }

        public void Save(IFlagsStudioProfile profile) {
            // A null profile is not rejected: Sanitize turns it into the default profile, which is
            // then saved.
            var clean = IFlagsStudioSafety.Sanitize(profile);
            Directory.CreateDirectory(_directory);
            var temporary = _file + ".tmp";
            File.WriteAllText(temporary, _json.Serialize(clean), Utf8);
            if (File.Exists(_file)) {
                // File.Replace needs an existing target, which is why the first save takes the
                // Move path below.
                File.Replace(temporary, _file, _file + ".previous", true);
                return;
            }
            File.Move(temporary, _file);
        }
    }
}
