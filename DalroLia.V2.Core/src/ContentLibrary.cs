/*
 * Keeps the catalogue of installable components and answers questions about their releases and
 * installed state. The fixed Definitions list sets which component ids exist, and each entry has a
 * target path under the install root. The constructor loads catalogue.json from DalroLia2/Library.
 * ApplyOnline merges fetched releases into the local list. Parse is the shared validator for
 * local, online and single-release input. VerifyPackage and VerifyFile check a package by exact
 * byte count and SHA-256. ObtainPackage falls back to a download only for a release that exactly
 * matches the last online list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core {
    public sealed class ContentRelease { public string id { get; set; } public string version { get; set; } public string minimumHubVersion { get; set; } public string preview { get; set; } public string package { get; set; } public string sha256 { get; set; } public long bytes { get; set; } }
    public sealed class ContentCatalogue { public int schemaVersion { get; set; } public ContentRelease[] releases { get; set; } }
    public sealed class ContentDefinition { public string Id, Title, Category, Description, Device, Target;
        public ContentDefinition(string id, string title, string category, string description, string device, string target) { Id = id; Title = title; Category = category; Description = description; Device = device; Target = target; }
    }
    public sealed class ContentLibrary {
        /// <summary>
        /// Parse accepts only release ids that exactly match one of these Ids. Target is a path
        /// relative to the install root, used to detect an installation.
        /// </summary>
        public static readonly ContentDefinition[] Definitions = new[] {
            new ContentDefinition("solo-pitwall", "Solo Pitwall", "PITWALLS", "Live timing, circuitkaart, autobewaking en racestrategie voor je eigen race.", "SimHub Dash Studio / browser", "DashTemplates/DalroLia Mission Control 2.0"),
            new ContentDefinition("team-pitwall", "Team Pitwall", "PITWALLS", "Teamoverzicht met rijtijdverdeling. Teamverbinding beheer je bij Team Pitwall.", "SimHub Dash Studio / teamverbinding", "DashTemplates/DalroLia Team Pitwall-Planner"),
            new ContentDefinition("rejoin-assist-overlay", "Rejoin Assist", "OVERLAYS", "Compacte live CLEAR, CARE en WAIT-overlay met optionele gesproken spotter. Start hem na installatie in SimHub als overlay; dit is geen Pitwall of stuurdisplay.", "SimHub Overlay / 480x116", "DashTemplates/DalroLia Rejoin Assist"),
            new ContentDefinition("dalrolia-cockpit", "DalroLia Cockpit", "STUURWIELEN & DDU'S", "800x480 cockpitdashboard met versnelling, energie, rondetijden en remtemperaturen. DalroLia-stijl op basis van Enduro Motion v30.", "SimHub Dash Studio / 800x480 display", "DashTemplates/DalroLia Cockpit v1.0"),
            new ContentDefinition("iflags-dual", "Dual iFlags", "IFLAGS & VERLICHTING", "Het DalroLia-ledprofiel voor twee iFlags. Importeer het profiel en kies daarna je apparaten.", "Twee ondersteunde iFlags-panelen", "DalroLia2/Profiles/iflags-dual"),
            new ContentDefinition("ambilight-bridge", "Ambilight Bridge", "IFLAGS & VERLICHTING", "Het bijbehorende bridgeprofiel. Helderheid en plaatsing blijven bij Ambilight.", "Govee H6056 / DalroLia Ambilight", "DalroLia2/Profiles/ambilight-bridge") };
        private readonly string _root;
        public string LibraryRoot { get; private set; }
        public string Error { get; private set; }
        public ContentRelease[] Releases { get; private set; }
        /// <summary>
        /// The releases are first wrapped in a catalogue and put through Parse only to validate
        /// them. The parsed result is discarded, and a bad list throws before any state changes.
        /// </summary>
        public void ApplyOnline(ContentRelease[] releases) {
            Parse(new JavaScriptSerializer().Serialize(new ContentCatalogue { schemaVersion = 1, releases = releases }));
            var all = Releases.ToDictionary(r => r.id);
            // An online release wins when its id is new or its version is strictly newer. For
            // example, a local 1.2.0 is replaced by an online 1.3.0 but kept against 1.2.0 or
            // 1.1.0. ToDictionary cannot meet duplicate ids here, because Parse rejects them.
            foreach (var release in releases) { ContentRelease old; if (!all.TryGetValue(release.id, out old) || HubUpdateManager.CompareVersions(release.version, old.version) > 0) all[release.id] = release; }
            // _online keeps the whole fetched list, including releases that lost the merge,
            // because ObtainPackage matches against it.
            _online = releases; Releases = all.Values.ToArray();
        }
        /// <summary>
        /// The library copy is tried first. On an IO or verification failure, a download happens
        /// only if an online entry matches on id, version, hash, package name and size. Otherwise
        /// the original error is rethrown, and before any ApplyOnline call _online is empty, so
        /// nothing is ever downloaded.
        /// </summary>
        public string ObtainPackage(ContentRelease release) { try { return VerifyPackage(release); } catch (Exception error) when (error is IOException || error is InvalidDataException) { if (!_online.Any(r => r.id == release.id && r.version == release.version && r.sha256 == release.sha256 && r.package == release.package && r.bytes == release.bytes)) throw;
            return new ContentUpdateClient().Download(release, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalroLia2", "ContentDownloads")); } }
        ContentRelease[] _online = new ContentRelease[0];
        public ContentLibrary(string installRoot) {
            _root = Path.GetFullPath(installRoot);
            LibraryRoot = Path.Combine(_root, "DalroLia2", "Library"); Releases = new ContentRelease[0];
            // A missing catalogue leaves Releases empty and Error null.
            var path = Path.Combine(LibraryRoot, "catalogue.json"); if (!File.Exists(path)) return;
            // Releases is assigned only on success. Any failure, including a file over 65536
            // bytes, leaves Releases empty and sets Error.
            try { if (new FileInfo(path).Length > 65536) throw new InvalidDataException("Catalogus te groot."); Releases = Parse(File.ReadAllText(path)); }
            catch (Exception) { Error = "De lokale catalogus kan niet veilig worden gelezen."; }
        }
        public static ContentRelease[] Parse(string json) {
            var data = new JavaScriptSerializer { MaxJsonLength = 65536 }.Deserialize<ContentCatalogue>(json);
            // Schema version 1 is required, with at most 100 releases. An empty releases array is
            // accepted.
            if (data == null || data.schemaVersion != 1 || data.releases == null || data.releases.Length > 100) throw new InvalidDataException("Onbekende catalogus.");
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var release in data.releases) {
                // Every release must meet all checks or the whole catalogue throws: a known id,
                // unique ignoring case, valid versions, a 64-digit hex hash, and a size from 1 to
                // 104857600 bytes.
                if (release == null || !Definitions.Any(d => d.Id == release.id) || !ids.Add(release.id) || !HubUpdateManager.IsValidVersion(release.version) ||
                    !HubUpdateManager.IsValidVersion(release.minimumHubVersion) || !Regex.IsMatch(release.sha256 ?? "", "^[A-Fa-f0-9]{64}$") || release.bytes <= 0 || release.bytes > 104857600) throw new InvalidDataException("Ongeldige componentrelease.");
                // The package name must be a plain .zip file name. The preview is optional, but
                // when given it must be a plain .png name.
                SafeFile(release.package, ".zip"); if (!string.IsNullOrEmpty(release.preview)) SafeFile(release.preview, ".png"); }
            return data.releases;
        }
        /// <summary>
        /// Accepts a single file name with no separators, starting with a letter or digit. The
        /// extension check ignores case. For example, "pack-1.2.zip" passes, while "a..zip" and
        /// "sub/x.zip" throw.
        /// </summary>
        static void SafeFile(string name, string extension) { if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, "^[a-zA-Z0-9][a-zA-Z0-9._-]*$") || name.Contains("..") || !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Onveilige pakketnaam."); }
        public string InstalledVersion(ContentDefinition d) {
            // The version record lives at DalroLia2/ContentVersions/<id>.json.
            var path = Path.Combine(_root, "DalroLia2", "ContentVersions", d.Id + ".json"); if (!File.Exists(path)) return null;
            try { if (new FileInfo(path).Length > 4096) return null; var r = new JavaScriptSerializer().Deserialize<ContentRelease>(File.ReadAllText(path));
                // A version is returned only if the record's id matches, its version is valid and
                // the target folder exists. A record over 4096 bytes or any read or parse error
                // gives null.
                return r.id == d.Id && HubUpdateManager.IsValidVersion(r.version) && Directory.Exists(Path.Combine(_root, d.Target)) ? r.version : null; } catch { return null; } }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true when the component looks
        /// installed, by dashboard file or target folder, but has no valid version record.
        /// </summary>
        public bool ExistingUnversioned(ContentDefinition d) { return InstalledDashboardName(d) != null && InstalledVersion(d) == null || Directory.Exists(Path.Combine(_root, d.Target)) && InstalledVersion(d) == null; }
        public string InstalledDashboardName(ContentDefinition d) {
            // Only DashTemplates targets can have a dashboard file.
            if (!d.Target.StartsWith("DashTemplates/", StringComparison.Ordinal)) return null;
            var basicName = Path.GetFileName(d.Target);
            // The plain name is checked before the TEST variant, and solo-pitwall uses "
            // Leaderboard TEST" instead of " TEST". For example, team-pitwall looks for "DalroLia
            // Team Pitwall-Planner" and then "DalroLia Team Pitwall-Planner TEST", each as
            // DashTemplates/<name>/<name>.djson.
            foreach (var name in new[] { basicName, basicName + (d.Id == "solo-pitwall" ? " Leaderboard TEST" : " TEST") })
                if (File.Exists(Path.Combine(_root, "DashTemplates", name, name + ".djson"))) return name;
            return null;
        }
        /// <summary>
        /// An unknown installed hub version counts as incompatible. Otherwise the hub version must
        /// be at least minimumHubVersion.
        /// </summary>
        public bool Compatible(ContentRelease r) { var hub = new HubUpdateManager(_root, _root).InstalledVersion; return hub != null && HubUpdateManager.CompareVersions(hub, r.minimumHubVersion) >= 0; }
        /// <summary>
        /// The package name is checked before it is joined to LibraryRoot, so the returned path
        /// stays inside the library folder.
        /// </summary>
        public string VerifyPackage(ContentRelease r) { if (r == null) throw new InvalidDataException("Geen pakket geselecteerd."); SafeFile(r.package, ".zip"); var path = Path.Combine(LibraryRoot, r.package); VerifyFile(r, path); return path; }
        public static void VerifyFile(ContentRelease r, string path) {
            // The size is checked first, so a file of the wrong length is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != r.bytes) throw new InvalidDataException("Pakket ontbreekt of is onvolledig.");
            using (var input = File.OpenRead(path)) using (var sha = SHA256.Create()) {
                // BitConverter gives uppercase hex, so the comparison below ignores case to accept
                // catalogue hashes in either case.
                var actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                if (!string.Equals(actual, r.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pakketcontrole mislukt; er wordt niets geïnstalleerd."); }
        }
    }
}
