/*
 * Holds the voice module's settings and keeps them as JSON in a given folder. Load reads the file
 * and then sanitizes it: volumes are clamped, unknown voices fall back to the defaults, and the
 * spotter sensitivity is normalised. If there is no usable file, Load returns fresh defaults. Save
 * writes the current values as they are, without sanitizing, through a temporary file.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Voice
{
    /// <summary>
    /// The voice module's settings, kept as voice-settings.json in its configuration folder. The
    /// crash thresholds count only once verified for the vehicle they were set on.
    /// </summary>
    public sealed class VoiceSettings
    {
        private const string FileName = "voice-settings.json";

        public bool ChiefEnabled { get; set; } = true;
        public bool SpotterEnabled { get; set; } = true;
        public int ChiefVolumePercent { get; set; } = 80;
        public int SpotterVolumePercent { get; set; } = 80;
        public string ChiefVoice { get; set; } = VoiceSelectionPolicy.DefaultChief;
        public string SpotterVoice { get; set; } = VoiceSelectionPolicy.DefaultSpotter;
        /// <summary>FAST, NORMAL or CALM, as VoiceSpotterDebouncer reads it.</summary>
        public string SpotterSensitivity { get; set; } = "NORMAL";
        public bool RaceFocused { get; set; }
        public double CrashImpactThreshold { get; set; }
        public double SevereCrashImpactThreshold { get; set; }
        public string CrashCalibrationVehicleKey { get; set; } = string.Empty;
        public bool CrashThresholdsVerified { get; set; }

        /// <summary>A missing or unreadable file gives the defaults.</summary>
        public static VoiceSettings Load(string directory)
        {
            // Any exception while reading or parsing is swallowed, such as an invalid folder,
            // malformed JSON or a type mismatch, so callers always get an object.
            try
            {
                string path = Path.Combine(directory, FileName);
                if (File.Exists(path))
                {
                    // JavaScriptSerializer sets only the properties present in the JSON, so
                    // missing ones keep their initializer defaults.
                    VoiceSettings loaded = new JavaScriptSerializer().Deserialize<VoiceSettings>(File.ReadAllText(path));
                    // The file text "null" gives a null result, which falls through to the
                    // defaults.
                    if (loaded != null) return loaded.Sanitized();
                }
            }
            catch (Exception) { }
            return new VoiceSettings();
        }

        public void Save(string directory)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, FileName);
            File.WriteAllText(path + ".tmp", new JavaScriptSerializer().Serialize(this));
            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        private VoiceSettings Sanitized()
        {
            // Clamps to 0..100: 150 becomes 100 and -5 becomes 0.
            ChiefVolumePercent = Math.Max(0, Math.Min(100, ChiefVolumePercent));
            SpotterVolumePercent = Math.Max(0, Math.Min(100, SpotterVolumePercent));
            ChiefVoice = VoiceSelectionPolicy.SanitizeChief(ChiefVoice);
            SpotterVoice = VoiceSelectionPolicy.SanitizeSpotter(SpotterVoice);
            SpotterSensitivity = (SpotterSensitivity ?? string.Empty).Trim().ToUpperInvariant();
            // Any value other than FAST or NORMAL becomes CALM, empty and null included: " fast "
            // becomes "FAST", but "slow" becomes "CALM".
            if (SpotterSensitivity != "FAST" && SpotterSensitivity != "NORMAL") SpotterSensitivity = "CALM";
            // A JSON null would otherwise replace the empty-string default.
            CrashCalibrationVehicleKey = CrashCalibrationVehicleKey ?? string.Empty;
            return this;
        }
    }
}
