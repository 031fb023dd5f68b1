/*
 * Holds a module's runtime state and offers three helpers. One finds a named dashboard on the
 * local web server and builds its URL. One loads a track profile from JSON files under the user
 * root, falling back to live-detected values, and range-checks and clips every field it returns.
 * The last is a race event provider that is always disabled and returns no event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core {
    /// <summary>
    /// The setters are internal, so code outside this assembly can read a module's manifest,
    /// instance, health and last error but cannot change them.
    /// </summary>
    public sealed class ModuleRuntime {
        public ModuleManifest Manifest { get; internal set; }
        public IDalroLiaModule Instance { get; internal set; }
        public ModuleHealth Health { get; internal set; }
        public Exception LastError { get; internal set; }
    }
    public static class PitwallBrowserLink {
        /// <summary>
        /// Makes one GET request and returns the body decoded as UTF-8. It passes a 1048576-byte
        /// limit to ContentUpdateClient.CopyBounded when copying the body.
        /// </summary>
        private static readonly Func<Uri, string> DefaultFetch = delegate(Uri uri) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // With no proxy, the request goes straight to the loopback address. With redirects
            // turned off, a 3xx reply comes back as a non-OK status and is rejected below. Both
            // timeouts are 3 seconds.
            request.Proxy = null;request.AllowAutoRedirect = false;request.Timeout = 3000;request.ReadWriteTimeout = 3000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (MemoryStream output = new MemoryStream()) {
                // Any reply other than 200, such as 204 or 302, becomes an IOException.
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("SimHub-webserver niet bereikbaar.");
                using (Stream stream = response.GetResponseStream()) ContentUpdateClient.CopyBounded(stream, output, 1024L * 1024L);
                return Encoding.UTF8.GetString(output.ToArray());
            }
        };
        /// <summary>
        /// Uses the built-in HTTP fetch. The three-argument overload lets a caller supply its own
        /// fetch function instead.
        /// </summary>
        public static Uri Resolve(int port, string dashboardName) { return Resolve(port, dashboardName, DefaultFetch); }
        public static Uri Resolve(int port, string dashboardName, Func<Uri, string> fetch) {
            // The port is checked before the URI is built, so 0 or 65536 throws.
            if (port < 1 || port > 65535) throw new InvalidDataException("Ongeldige SimHub-webpoort.");
            Uri endpoint = new Uri("http://127.0.0.1:" + port + "/");
            string payload = fetch(new Uri(endpoint, "DashTemplates/List"));
            // The size is checked again here because a caller-supplied fetch may not bound its
            // result.
            if (payload == null || payload.Length > 1024 * 1024) throw new InvalidDataException("Ongeldige dashboardlijst.");
            // The JSON length limit matches the 1 MiB payload cap.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            Dictionary<string, object> root = serializer.DeserializeObject(payload) as Dictionary<string, object>;
            object items;
            // The expected shape is a root object whose ShownItemsNoFilter array holds groups,
            // each with a Value array of templates that have Name and Code. If the root is wrong,
            // the method throws.
            if (root == null || !root.TryGetValue("ShownItemsNoFilter", out items) || !(items is System.Collections.IEnumerable)) throw new InvalidDataException("Deze webpoort geeft geen SimHub-dashboardlijst terug.");
            foreach (object group in (System.Collections.IEnumerable)items) {
                Dictionary<string, object> entry = group as Dictionary<string, object>; object templates;
                // A malformed group is skipped instead of failing the whole lookup.
                if (entry == null || !entry.TryGetValue("Value", out templates) || !(templates is System.Collections.IEnumerable)) continue;
                foreach (object value in (System.Collections.IEnumerable)templates) {
                    Dictionary<string, object> template = value as Dictionary<string, object>; object name; object code;
                    if (template != null && template.TryGetValue("Name", out name) && template.TryGetValue("Code", out code) && string.Equals(name as string, dashboardName, StringComparison.Ordinal) && code is string && ((string)code).Length > 0 && ((string)code).Length < 2048) return new Uri(endpoint, "Dash#" + Uri.EscapeDataString((string)code));
                }
            }
            // When no template matches, including an empty list, the method throws rather than
            // returning null.
            throw new InvalidDataException("Deze pitwall staat nog niet in de SimHub-webbibliotheek. Controleer Dash Studio en de webpoort.");
        }
    }

    /// <summary>
    /// Profiles are read from the user root's Config/TrackProfiles folder on every Resolve call,
    /// and nothing is cached.
    /// </summary>
    public sealed class TrackProfileStore {
        /// <summary>
        /// A file larger than this (256 KiB) is skipped unread. At most 256 files are examined and
        /// 128 zones per list are kept.
        /// </summary>
        private const int MaximumProfileBytes = 256 * 1024;
        private const int MaximumProfiles = 256;
        private const int MaximumZones = 128;
        private readonly string _directory;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumProfileBytes };
        public TrackProfileStore(string userRoot) {
            // A null or whitespace root throws. GetFullPath turns a relative root into an absolute
            // one based on the current directory.
            if (string.IsNullOrWhiteSpace(userRoot)) throw new ArgumentNullException("userRoot");
            _directory = Path.Combine(Path.GetFullPath(userRoot), "Config", "TrackProfiles");
        }
        /// <summary>
        /// A matching configured profile takes precedence and borrows the live display name only if
        /// it has none. Otherwise the result comes from the detected values: an invalid value
        /// becomes null (a 50 m length fails the 100 m minimum) and the lists are empty rather than
        /// null.
        /// </summary>
        public ModuleTrackProfileSnapshot Resolve(string identifier, string displayName, string layoutIdentifier, double? detectedLengthMetres, int? detectedSectorCount) {
            string normalized = NormalizeIdentifier(identifier);
            ModuleTrackProfileSnapshot configured = FindConfigured(normalized, NormalizeIdentifier(layoutIdentifier));
            if (configured != null) {
                configured.Source = "DalroLia-configuratie";
                if (string.IsNullOrWhiteSpace(configured.DisplayName)) configured.DisplayName = SafeText(displayName, 120);
                return configured;
            }
            return new ModuleTrackProfileSnapshot {
                Identifier = normalized,
                DisplayName = SafeText(displayName, 120),
                LayoutIdentifier = NormalizeIdentifier(layoutIdentifier),
                LengthMetres = ValidLength(detectedLengthMetres) ? detectedLengthMetres : null,
                SectorCount = ValidSectorCount(detectedSectorCount) ? detectedSectorCount : null,
                Source = "Live gedetecteerd",
                BrakeZones = new List<ModuleTrackZone>(), RejoinRiskZones = new List<ModuleTrackZone>(),
                LiftAndCoastZones = new List<ModuleTrackZone>(), FuelReferences = new List<ModuleTrackFuelReference>()
            };
        }
        /// <summary>
        /// A profile with a matching layout is returned at once. The first profile with no layout
        /// is kept as a fallback, and a profile with a different layout is ignored. For example,
        /// for "spa" with layout "gp", a file with layout "gp" beats one with no layout. The result
        /// depends on the order the files are enumerated.
        /// </summary>
        private ModuleTrackProfileSnapshot FindConfigured(string identifier, string layoutIdentifier) {
            // An identifier that normalizes to empty, such as one made only of punctuation, skips
            // the lookup.
            if (string.IsNullOrEmpty(identifier) || !Directory.Exists(_directory)) return null;
            string[] files;
            // Only the first 256 top-level .json files are taken. An enumeration error is treated
            // as having no profile.
            try { files = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(Directory.EnumerateFiles(_directory, "*.json", SearchOption.TopDirectoryOnly), MaximumProfiles)); }
            catch { return null; }
            ModuleTrackProfileSnapshot fallback = null;
            foreach (string file in files) {
                try {
                    FileInfo info = new FileInfo(file);
                    // Empty or oversized files are skipped before they are read.
                    if (info.Length <= 0 || info.Length > MaximumProfileBytes) continue;
                    TrackProfileDocument document = _json.Deserialize<TrackProfileDocument>(File.ReadAllText(file, Encoding.UTF8));
                    // The file's identifier is normalized the same way, so "Spa Francorchamps" in
                    // a file matches "spa-francorchamps".
                    if (document == null || !string.Equals(NormalizeIdentifier(document.identifier), identifier, StringComparison.Ordinal)) continue;
                    string profileLayout = NormalizeIdentifier(document.layoutIdentifier);
                    // When the caller gives no layout, every profile that has a layout is skipped
                    // here.
                    if (!string.IsNullOrEmpty(profileLayout) && !string.Equals(profileLayout, layoutIdentifier, StringComparison.Ordinal)) continue;
                    if (!string.IsNullOrEmpty(profileLayout)) return ToSnapshot(document);
                    if (fallback == null) fallback = ToSnapshot(document);
                }
                catch { }
            }
            return fallback;
        }
        /// <summary>
        /// Every number is range-checked and becomes null if invalid. Pit lane loss must be between
        /// 0 and 600 seconds. Text is trimmed and clipped.
        /// </summary>
        private static ModuleTrackProfileSnapshot ToSnapshot(TrackProfileDocument value) {
            return new ModuleTrackProfileSnapshot {
                Identifier = NormalizeIdentifier(value.identifier), DisplayName = SafeText(value.displayName, 120),
                LayoutIdentifier = NormalizeIdentifier(value.layoutIdentifier), LengthMetres = ValidLength(value.lengthMetres) ? value.lengthMetres : null,
                PitLaneLossSeconds = ValidNonNegative(value.pitLaneLossSeconds, 600) ? value.pitLaneLossSeconds : null,
                SectorCount = ValidSectorCount(value.sectorCount) ? value.sectorCount : null, MultiClassSuitable = value.multiClassSuitable,
                EnduranceSuitable = value.enduranceSuitable, Notes = SafeText(value.notes, 500),
                BrakeZones = Zones(value.brakeZones), RejoinRiskZones = Zones(value.rejoinRiskZones),
                LiftAndCoastZones = Zones(value.liftAndCoastZones), FuelReferences = FuelReferences(value.fuelReferences)
            };
        }
        private static IList<ModuleTrackZone> Zones(IList<TrackZoneDocument> values) {
            List<ModuleTrackZone> result = new List<ModuleTrackZone>();
            if (values == null) return result;
            // Only the first 128 entries are looked at. Null entries and entries whose start or
            // end falls outside 0 to 100 are then dropped, so the result can be shorter.
            foreach (TrackZoneDocument value in System.Linq.Enumerable.Take(values, MaximumZones)) {
                if (value == null || !ValidPercent(value.startPercent) || !ValidPercent(value.endPercent)) continue;
                result.Add(new ModuleTrackZone { Name = SafeText(value.name, 80), StartPercent = value.startPercent.Value, EndPercent = value.endPercent.Value, Notes = SafeText(value.notes, 240) });
            }
            return result;
        }
        private static IList<ModuleTrackFuelReference> FuelReferences(IList<TrackFuelReferenceDocument> values) {
            List<ModuleTrackFuelReference> result = new List<ModuleTrackFuelReference>();
            if (values == null) return result;
            // Only the first 64 entries are considered, and litres per lap must be between 0 and
            // 100.
            foreach (TrackFuelReferenceDocument value in System.Linq.Enumerable.Take(values, 64)) {
                if (value == null || !ValidNonNegative(value.litresPerLap, 100)) continue;
                result.Add(new ModuleTrackFuelReference { VehicleClass = SafeText(value.vehicleClass, 80), LitresPerLap = value.litresPerLap.Value, Notes = SafeText(value.notes, 240) });
            }
            return result;
        }
        public static string NormalizeIdentifier(string value) {
            // The text is clipped to 160 characters and lowercased. Every run of characters other
            // than a-z and 0-9 becomes one hyphen, and edge hyphens are removed.
            // "Spa-Francorchamps (GP)" becomes "spa-francorchamps-gp", "Nürburgring" becomes
            // "n-rburgring", and null becomes "".
            string normalized = SafeText(value, 160).ToLowerInvariant(); normalized = Regex.Replace(normalized, "[^a-z0-9]+", "-").Trim('-'); return normalized;
        }
        /// <summary>
        /// Null becomes empty, and CR and LF become spaces so the text stays on one line. The text
        /// is trimmed before it is clipped, so the limit counts only the kept characters.
        /// </summary>
        private static string SafeText(string value, int maximum) { string clean = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim(); return clean.Length <= maximum ? clean : clean.Substring(0, maximum); }
        private static bool ValidPercent(double? value) { return ValidNonNegative(value, 100); }
        /// <summary>
        /// A valid track length is between 100 and 50000 metres inclusive.
        /// </summary>
        private static bool ValidLength(double? value) { return ValidNonNegative(value, 50000) && value.Value >= 100; }
        /// <summary>
        /// A valid sector count is between 1 and 20 inclusive.
        /// </summary>
        private static bool ValidSectorCount(int? value) { return value.HasValue && value.Value >= 1 && value.Value <= 20; }
        /// <summary>
        /// Null, NaN, infinities, negative values and values above the maximum all fail.
        /// </summary>
        private static bool ValidNonNegative(double? value, double maximum) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0 && value.Value <= maximum; }
        /// <summary>
        /// These lower-case property names are the keys the profile JSON is deserialized into.
        /// </summary>
        private sealed class TrackProfileDocument { public string identifier { get; set; } public string displayName { get; set; } public string layoutIdentifier { get; set; } public double? lengthMetres { get; set; } public double? pitLaneLossSeconds { get; set; } public int? sectorCount { get; set; } public bool? multiClassSuitable { get; set; } public bool? enduranceSuitable { get; set; } public string notes { get; set; } public IList<TrackZoneDocument> brakeZones { get; set; } public IList<TrackZoneDocument> rejoinRiskZones { get; set; } public IList<TrackZoneDocument> liftAndCoastZones { get; set; } public IList<TrackFuelReferenceDocument> fuelReferences { get; set; } }
        private sealed class TrackZoneDocument { public string name { get; set; } public double? startPercent { get; set; } public double? endPercent { get; set; } public string notes { get; set; } }
        private sealed class TrackFuelReferenceDocument { public string vehicleClass { get; set; } public double? litresPerLap { get; set; } public string notes { get; set; } }
    }
    /// <summary>
    /// Stands in where a race event provider is required: it reports itself as disabled, and every
    /// read returns false with a null snapshot.
    /// </summary>
    public sealed class InactiveRaceEventProvider : IRaceEventProvider {
        public string ProviderId { get { return "inactive"; } }
        public bool IsEnabled { get { return false; } }
        public bool TryReadEvent(out ModuleRaceEventSnapshot snapshot) { snapshot = null; return false; }
    }
}
