/*
 * Points at SimHub's PluginsData/Common/ArduinoRGBMatrixSettings.json and turns its contents into
 * an IFlagsSetupStatus. Read parses the JSON into loose dictionaries and looks up keys without
 * regard to case. It scans the Profiles list for the iFlags profile by id or by name, and records
 * the name of the profile that matches activeProfileId. The profile counts as active for LMU only
 * when it is installed and the lmu entry of LastGameProfiles equals ProfileId. Failures become a
 * status with a Dutch Detail message rather than an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.IFlags {
    /// <summary>
    /// Inspects SimHub's RGB Matrix settings file to report whether the DalroLia iFlags profile is
    /// installed and selected for LMU; it only reads the file.
    /// </summary>
    public sealed class IFlagsSimHubSetupProbe {
        /// <summary>
        /// Compared case-insensitively against each profile's ProfileId and against the lmu entry
        /// of LastGameProfiles.
        /// </summary>
        public const string ProfileId = "7ee89d7a-0f07-4b67-b752-2bf1bcf283c2";
        public const string ProfileName = "DalroLia iFlags";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string _settingsFile;

        public IFlagsSimHubSetupProbe(string simHubRoot) {
            if (string.IsNullOrWhiteSpace(simHubRoot)) {
                throw new ArgumentException("De SimHub-map is verplicht.", "simHubRoot");
            }
            _settingsFile = Path.Combine(
                Path.GetFullPath(simHubRoot),
                "PluginsData",
                "Common",
                "ArduinoRGBMatrixSettings.json");
        }

        public IFlagsSetupStatus Read() {
            // The starting state means the file was not found; the flag properties keep their
            // default values until the checks below set them.
            var status = new IFlagsSetupStatus {
                ActiveProfileName = string.Empty,
                Detail = "SimHub RGB Matrix-instellingen zijn nog niet gevonden."
            };
            try {
                if (!File.Exists(_settingsFile)) {
                    return status;
                }
                status.SettingsFileFound = true;
                // The serializer's default length limit would throw on a large settings file, so
                // it is lifted; the recursion limit allows deeply nested profile data.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 };
                // DeserializeObject returns a Dictionary<string, object> for a JSON object, so a
                // top-level array or scalar leaves document null.
                var document = serializer.DeserializeObject(File.ReadAllText(_settingsFile, Utf8))
                    as IDictionary<string, object>;
                if (document == null) {
                    status.Detail = "SimHub RGB Matrix-instellingen zijn niet leesbaar.";
                    return status;
                }

                var activeProfileId = Text(document, "activeProfileId");
                // Stays empty when LastGameProfiles is absent, is not an object, or has no lmu
                // key, and then the profile is never reported active.
                var lastGameProfileId = string.Empty;
                object lastGameProfiles;
                if (TryGet(document, "LastGameProfiles", out lastGameProfiles)) {
                    var values = lastGameProfiles as IDictionary<string, object>;
                    lastGameProfileId = Text(values, "lmu");
                }

                object profilesValue;
                if (TryGet(document, "Profiles", out profilesValue)) {
                    // JSON arrays arrive as object[]. If Profiles held a string, its characters
                    // would enumerate, cast to null and yield empty id and name.
                    var profiles = profilesValue as IEnumerable;
                    if (profiles != null) {
                        foreach (var candidate in profiles) {
                            var profile = candidate as IDictionary<string, object>;
                            var id = Text(profile, "ProfileId");
                            var name = Text(profile, "Name");
                            // If several profiles share the active id, the last one's name is
                            // kept.
                            if (string.Equals(id, activeProfileId, StringComparison.OrdinalIgnoreCase)) {
                                status.ActiveProfileName = name;
                            }
                            if (IsDalroLiaProfile(id, name)) {
                                status.ProfileInstalled = true;
                            }
                        }
                    }
                }

                // A profile recognised only by one of its names counts as installed, but is active
                // only if the lmu id also equals ProfileId.
                status.ProfileActiveForLmu = status.ProfileInstalled &&
                    string.Equals(lastGameProfileId, ProfileId, StringComparison.OrdinalIgnoreCase);
                if (status.ProfileInstalled && status.ProfileActiveForLmu) {
                    status.Detail = "DalroLia iFlags is geïnstalleerd en actief voor LMU.";
                }
                else if (status.ProfileInstalled) {
                    status.Detail = "DalroLia iFlags is geïnstalleerd, maar niet actief voor LMU.";
                }
                else {
                    status.Detail = "Het DalroLia iFlags-profiel ontbreekt in SimHub.";
                }
                return status;
            }
            catch {
                status.Detail = "SimHub RGB Matrix-instellingen konden niet veilig worden gecontroleerd.";
                return status;
            }
        }

        /// <summary>
        /// A profile matches on the fixed id, on ProfileName, or on one further fixed name, each
        /// compared case-insensitively.
        /// </summary>
        private static bool IsDalroLiaProfile(string id, string name) {
            return string.Equals(id, ProfileId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, ProfileName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "DalroLia HUB 2.0 - Dual iFlags TEST", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A linear scan compares keys without regard to case, so "profiles" and "Profiles" both
        /// match; when both exist, the first in enumeration order wins. A null dictionary simply
        /// reports no match.
        /// </summary>
        private static bool TryGet(
            IDictionary<string, object> values,
            string name,
            out object value) {
            value = null;
            if (values == null) {
                return false;
            }
            foreach (var pair in values) {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) {
                    value = pair.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null dictionary, a missing key and a null value all give an empty string. Other values
        /// go through Convert.ToString, so a numeric id becomes its text.
        /// </summary>
        private static string Text(IDictionary<string, object> values, string name) {
            object value;
            if (!TryGet(values, name, out value) || value == null) {
                return string.Empty;
            }
            return Convert.ToString(value);
        }
    }
}
