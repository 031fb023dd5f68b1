/*
 * Checks, downloads and stages optional component packages, then hands them to an elevated
 * PowerShell installer. ContentLibrary reads the local catalogue of releases, merges it with an
 * online list fetched by ContentUpdateClient, and finds a package in the library or downloads it
 * again. VerifyFile compares each package with its release record by exact byte count and SHA-256.
 * ContentInstallPreparation.Prepare verifies the zip again, extracts only permitted entries into a
 * new staging folder, checks the embedded content.json against the catalogue record and writes the
 * bundled installer script. Launch must run after Prepare, because it compares that staged script
 * with the embedded resource before starting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace DalroLia.V2.Core
{
    // Optional downloadable DalroLia 2 components. Installation is performed by a
    // bundled SimHub-aware script, but only after the package has passed
    // byte-size and SHA-256 verification.
    public static class ContentInstallPreparation
    {
        /// <summary>
        /// Returns the path of the staging folder. Any rejected entry, size overrun or manifest
        /// mismatch throws InvalidDataException, and extraction stops at that entry.
        /// </summary>
        public static string Prepare(
            ContentRelease release, string zip, string stagingRoot)
        {
            // Size and hash are checked before the archive is opened, so a tampered or truncated
            // zip is never parsed.
            ContentLibrary.VerifyFile(release, zip);
            // Each call gets its own GUID-named folder ("N" gives 32 hex digits with no hyphens),
            // so one staging run never meets files from another.
            string root = Path.Combine(Path.GetFullPath(stagingRoot),
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The set ignores case, so two entries that differ only in case count as duplicates;
            // they would land on the same file on a case-insensitive file system.
            var names = new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            // Running total of the uncompressed sizes that the archive declares for the entries
            // extracted so far.
            long extracted = 0;
            using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    // Backslashes are turned into forward slashes so that the checks below see a
                    // single separator style.
                    string name = entry.FullName.Replace('\\', '/');
                    // Directory entries are skipped before the checks and do not count toward the
                    // entry limit, because folders are created from the file paths below.
                    if (name.EndsWith("/")) continue;
                    // Add runs first, so a duplicate is rejected and each new name also raises the
                    // count; the 2004th distinct file name fails. The pattern allows only ASCII
                    // letters, digits, space, underscore, dot, slash and hyphen, which excludes
                    // drive colons. The ".." test blocks steps to a parent folder.
                    if (!names.Add(name) || names.Count > 2003 ||
                        name.Contains("..") ||
                        !Regex.IsMatch(name, @"^[a-zA-Z0-9 _./-]+$"))
                        throw new InvalidDataException(
                            "Onveilig bestand in componentpakket.");
                    // These two names pass the safety checks but are not extracted. The installer
                    // script is written later from the embedded resource, so a packaged copy is
                    // never used.
                    if (name == "Install-DalroLiaContent.ps1" ||
                        name == "README.txt") continue;
                    // Apart from those two names, only content.json at the root and files under
                    // "payload/" are accepted. The prefix test is ordinal, so "Payload/" is
                    // rejected.
                    if (name != "content.json" &&
                        !name.StartsWith("payload/", StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "Onverwacht bestand in componentpakket.");
                    // This uses the size the archive declares, and CopyBounded below stops any
                    // entry that yields more than that. The caps are 100 MiB (104,857,600 bytes)
                    // in total and 1,048,576 bytes for content.json, which equals the
                    // MaxJsonLength used to read it.
                    extracted += entry.Length;
                    if (extracted > 100 * 1024 * 1024 ||
                        (name == "content.json" && entry.Length > 1024 * 1024))
                        throw new InvalidDataException(
                            "Uitgepakt componentpakket te groot.");
                    string destination = HubUpdateManager.SafeChildPath(root, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // CreateNew throws if the file already exists, and the copy is limited to the
                    // entry's declared length.
                    using (Stream input = entry.Open())
                    using (var output = new FileStream(destination, FileMode.CreateNew))
                        ContentUpdateClient.CopyBounded(input, output, entry.Length);
                }
            }
            // If the archive had no content.json, ReadAllText throws FileNotFoundException here
            // and no installer is written.
            string manifest = Path.Combine(root, "content.json");
            var nested = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            ContentRelease inside = nested.Deserialize<ContentRelease>(
                File.ReadAllText(manifest));
            // Ordinal string equality, so "2.0" and "2.0.0" count as different versions. The
            // package must describe exactly the release the catalogue promised.
            if (inside.id != release.id || inside.version != release.version ||
                inside.minimumHubVersion != release.minimumHubVersion)
                throw new InvalidDataException("Pakket en catalogus komen niet overeen.");
            // The installer comes from a resource embedded in this assembly, not from the
            // downloaded package.
            using (Stream bundled = typeof(ContentInstallPreparation).Assembly
                .GetManifestResourceStream("DalroLia.ContentInstaller.ps1"))
            {
                if (bundled == null) throw new InvalidDataException(
                    "De HUB mist de vertrouwde componentinstaller.");
                using (FileStream target = File.Create(
                    Path.Combine(root, "Install-DalroLiaContent.ps1")))
                    bundled.CopyTo(target);
            }
            return root;
        }

        /// <summary>
        /// Hashes the staged script and the embedded resource and refuses to start if they differ,
        /// so a script changed after Prepare never runs.
        /// </summary>
        public static void Launch(string preparedRoot, string simHubRoot)
        {
            string script = Path.Combine(
                Path.GetFullPath(preparedRoot), "Install-DalroLiaContent.ps1");
            using (Stream expected = typeof(ContentInstallPreparation)
                   .Assembly.GetManifestResourceStream(
                       "DalroLia.ContentInstaller.ps1"))
            using (var stream = File.OpenRead(script))
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                // A single SHA256 instance hashes both streams; ComputeHash resets its state
                // between the two calls. A missing resource also stops the launch.
                if (expected == null ||
                    !Convert.ToBase64String(hash.ComputeHash(expected)).Equals(
                        Convert.ToBase64String(hash.ComputeHash(stream))))
                    throw new InvalidDataException(
                        "Componentinstaller is gewijzigd.");
            }
            // "runas" with UseShellExecute true asks Windows for elevation; if the user declines,
            // Process.Start throws Win32Exception. Both paths are quoted to allow spaces. The call
            // returns without waiting for the installer to finish.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script +
                    "\" -SimHubPath \"" + Path.GetFullPath(simHubRoot) +
                    "\" -Interactive"
            });
        }
    }

    /// <summary>
    /// The lower-case property names match the catalogue's JSON keys, so JavaScriptSerializer maps
    /// them directly. bytes is the exact package size and sha256 its 64-character hex digest.
    /// </summary>
    public sealed class ContentRelease
    {
        public string id { get; set; }
        public string version { get; set; }
        public string minimumHubVersion { get; set; }
        public string preview { get; set; }
        public string package { get; set; }
        public string sha256 { get; set; }
        public long bytes { get; set; }
    }

    /// <summary>
    /// Parse accepts only schemaVersion 1.
    /// </summary>
    public sealed class ContentCatalogue
    {
        public int schemaVersion { get; set; }
        public ContentRelease[] releases { get; set; }
    }

    /// <summary>
    /// One known component. Target is a path relative to the install root, used to detect whether
    /// the component is installed.
    /// </summary>
    public sealed class ContentDefinition
    {
        public string Id, Title, Category, Description, Device, Target;
        public ContentDefinition(string id, string title, string category, string description,
            string device, string target)
        { Id = id; Title = title; Category = category; Description = description;
          Device = device; Target = target; }
    }

    public sealed class ContentLibrary
    {
        /// <summary>
        /// Parse rejects any release whose id is not one of these six ids; the match is exact and
        /// case-sensitive.
        /// </summary>
        public static readonly ContentDefinition[] Definitions = new[] {
            new ContentDefinition("solo-pitwall", "Solo Pitwall", "PITWALLS",
                "Live timing, circuitkaart, autobewaking en racestrategie voor je eigen race.",
                "SimHub Dash Studio / browser",
                "DashTemplates/DalroLia Mission Control 2.0"),
            new ContentDefinition("team-pitwall", "Team Pitwall", "PITWALLS",
                "Teamoverzicht met rijtijdverdeling. Teamverbinding beheer je bij Team Pitwall.",
                "SimHub Dash Studio / teamverbinding",
                "DashTemplates/DalroLia Team Pitwall-Planner"),
            new ContentDefinition("rejoin-assist-overlay", "Rejoin Assist", "OVERLAYS",
                "Compacte live CLEAR, CARE en WAIT-overlay met optionele gesproken spotter. Start hem na installatie in SimHub als overlay; dit is geen Pitwall of stuurdisplay.",
                "SimHub Overlay / 480x116", "DashTemplates/DalroLia Rejoin Assist"),
            new ContentDefinition("dalrolia-cockpit", "DalroLia Cockpit", "STUURWIELEN & DDU'S",
                "800x480 cockpitdashboard met versnelling, energie, rondetijden en remtemperaturen. DalroLia-stijl op basis van Enduro Motion v30.",
                "SimHub Dash Studio / 800x480 display", "DashTemplates/DalroLia Cockpit v1.0"),
            new ContentDefinition("iflags-dual", "Dual iFlags", "IFLAGS & VERLICHTING",
                "Het DalroLia-ledprofiel voor twee iFlags. Importeer het profiel en kies daarna je apparaten.",
                "Twee ondersteunde iFlags-panelen", "DalroLia2/Profiles/iflags-dual"),
            new ContentDefinition("ambilight-bridge", "Ambilight Bridge", "IFLAGS & VERLICHTING",
                "Het bijbehorende bridgeprofiel. Helderheid en plaatsing blijven bij Ambilight.",
                "Govee H6056 / DalroLia Ambilight",
                "DalroLia2/Profiles/ambilight-bridge") };
        private readonly string _root;
        public string LibraryRoot { get; private set; }
        /// <summary>
        /// Set only when catalogue.json exists but cannot be read or validated; Releases then stays
        /// empty.
        /// </summary>
        public string Error { get; private set; }
        /// <summary>
        /// The local and online releases after merging; ObtainPackage checks the separate _online
        /// list before downloading again.
        /// </summary>
        public ContentRelease[] Releases { get; private set; }

        /// <summary>
        /// Parse validates the online list first and throws before any state changes. In the merge,
        /// an online release replaces the local one only when the id is missing locally or the
        /// online version is higher. For example, local 1.2.0 and online 1.3.0 keeps the online
        /// entry, while 1.2.0 against 1.2.0 keeps the local one.
        /// </summary>
        public void ApplyOnline(ContentRelease[] releases)
        {
            Parse(new JavaScriptSerializer().Serialize(
                new ContentCatalogue { schemaVersion = 1, releases = releases }));
            var byId = Releases.ToDictionary(r => r.id);
            foreach (ContentRelease online in releases)
            {
                ContentRelease local;
                if (!byId.TryGetValue(online.id, out local) ||
                    HubUpdateManager.CompareVersions(online.version, local.version) > 0)
                    byId[online.id] = online;
            }
            _online = releases;
            Releases = byId.Values.ToArray();
        }

        /// <summary>
        /// Stays empty until ApplyOnline runs, so ObtainPackage cannot download again before an
        /// online check.
        /// </summary>
        private ContentRelease[] _online = new ContentRelease[0];

        // Use the verified package from the local library or, when it is missing
        // or damaged but the release is still in the online catalogue, download
        // and verify it again.
        public string ObtainPackage(ContentRelease release)
        {
            // The library copy is used when it exists and matches its size and hash.
            try { return VerifyPackage(release); }
            catch (Exception first)
            {
                // Only I/O and verification failures count as a missing or damaged package; any
                // other exception is rethrown unchanged.
                if (!(first is IOException) && !(first is InvalidDataException)) throw;
                // The reference is read once, so a concurrent ApplyOnline that swaps the array
                // cannot change the list during the check.
                var current = _online;
                // Id, version, hash, package name and size must all match an online entry.
                // Otherwise the original failure is rethrown with its stack intact.
                if (!current.Any(r => r.id == release.id &&
                    r.version == release.version && r.sha256 == release.sha256 &&
                    r.package == release.package && r.bytes == release.bytes)) throw;
                // The new copy goes to a per-user download cache instead of the library, and the
                // path of the verified file is returned.
                return new ContentUpdateClient().Download(release, Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalroLia2", "ContentDownloads"));
            }
        }

        /// <summary>
        /// A missing catalogue leaves Releases empty and Error null; a catalogue that is present
        /// but unreadable sets Error instead of throwing.
        /// </summary>
        public ContentLibrary(string installRoot)
        {
            _root = Path.GetFullPath(installRoot);
            LibraryRoot = Path.Combine(_root, "DalroLia2", "Library");
            Releases = new ContentRelease[0];
            string file = Path.Combine(LibraryRoot, "catalogue.json");
            if (!File.Exists(file)) return;
            try
            {
                FileInfo info = new FileInfo(file);
                // The 64 KiB cap (65,536 bytes) matches the serializer's MaxJsonLength in Parse.
                if (info.Length > 64 * 1024) throw new InvalidDataException("Catalogus te groot.");
                Releases = Parse(File.ReadAllText(file));
            }
            catch (Exception) { Error = "De lokale catalogus kan niet veilig worden gelezen."; }
        }

        /// <summary>
        /// Returns the release array itself. Every failed rule throws InvalidDataException: unknown
        /// schema, more than 100 releases, an unknown or repeated id (case-insensitive), an invalid
        /// version, a size outside 1 to 104,857,600 bytes, a bad hex digest, an unsafe .zip package
        /// name, or an unsafe .png preview name when one is given.
        /// </summary>
        public static ContentRelease[] Parse(string json)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };
            ContentCatalogue document = serializer.Deserialize<ContentCatalogue>(json);
            if (document == null || document.schemaVersion != 1 || document.releases == null ||
                document.releases.Length > 100) throw new InvalidDataException("Onbekende catalogus.");
            var ids = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ContentRelease r in document.releases)
            {
                // The null test comes first, so the later checks never read members of a null
                // release.
                if (r == null || Definitions.All(d => d.Id != r.id) || !ids.Add(r.id) ||
                    !HubUpdateManager.IsValidVersion(r.version) ||
                    !HubUpdateManager.IsValidVersion(r.minimumHubVersion) ||
                    r.bytes <= 0 || r.bytes > 100L * 1024 * 1024 ||
                    !Regex.IsMatch(r.sha256 ?? "", "^[A-Fa-f0-9]{64}$"))
                    throw new InvalidDataException("Ongeldige componentrelease.");
                SafeFile(r.package, ".zip");
                if (!string.IsNullOrEmpty(r.preview)) SafeFile(r.preview, ".png");
            }
            return document.releases;
        }

        /// <summary>
        /// Requires a plain file name with no separators, beginning with a letter or digit and
        /// ending with the given extension in any case. For example, "Solo-1.0.ZIP" passes, while
        /// ".zip" and "../x.zip" fail.
        /// </summary>
        private static void SafeFile(string name, string extension)
        {
            if (string.IsNullOrEmpty(name) ||
                !Regex.IsMatch(name, @"^[a-zA-Z0-9][a-zA-Z0-9._-]*$") || name.Contains("..") ||
                !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Onveilige pakketnaam.");
        }

        /// <summary>
        /// Reads the component's ContentVersions record and returns its version only if the id
        /// matches, the version is valid and the Target folder exists. An oversized file (over 4096
        /// bytes), a missing file or any read error gives null.
        /// </summary>
        public string InstalledVersion(ContentDefinition definition)
        {
            string file = Path.Combine(_root, "DalroLia2", "ContentVersions", definition.Id + ".json");
            if (!File.Exists(file)) return null;
            try
            {
                FileInfo info = new FileInfo(file);
                if (info.Length > 4096) return null;
                ContentRelease record = new JavaScriptSerializer().Deserialize<ContentRelease>(File.ReadAllText(file));
                return record.id == definition.Id && HubUpdateManager.IsValidVersion(record.version) &&
                    Directory.Exists(Path.Combine(_root, definition.Target)) ? record.version : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// True when the component appears installed, either as a dashboard file or as its Target
        /// folder, but has no usable version record.
        /// </summary>
        public bool ExistingUnversioned(ContentDefinition definition)
        {
            return (InstalledDashboardName(definition) != null && InstalledVersion(definition) == null) ||
                (Directory.Exists(Path.Combine(_root, definition.Target)) &&
                 InstalledVersion(definition) == null);
        }

        /// <summary>
        /// Applies only to DashTemplates targets. It checks the base name, then a TEST variant
        /// ("Leaderboard TEST" for solo-pitwall), and returns the first folder that holds a
        /// matching .djson file. For example, the Rejoin Assist target checks "DalroLia Rejoin
        /// Assist/DalroLia Rejoin Assist.djson" first.
        /// </summary>
        public string InstalledDashboardName(ContentDefinition definition)
        {
            if (!definition.Target.StartsWith("DashTemplates/", StringComparison.Ordinal)) return null;
            string baseName = Path.GetFileName(definition.Target);
            string[] names = { baseName,
                baseName + (definition.Id == "solo-pitwall" ? " Leaderboard TEST" : " TEST") };
            foreach (string name in names)
                if (File.Exists(Path.Combine(_root, "DashTemplates", name, name + ".djson")))
                    return name;
            return null;
        }

        /// <summary>
        /// An unknown hub version makes a release incompatible; an equal or higher hub version
        /// passes.
        /// </summary>
        public bool Compatible(ContentRelease release)
        {
            string hubVersion = new HubUpdateManager(_root, _root).InstalledVersion;
            return hubVersion != null &&
                HubUpdateManager.CompareVersions(hubVersion,
                    release.minimumHubVersion) >= 0;
        }

        /// <summary>
        /// The package name is checked before Path.Combine, so the resulting path stays inside
        /// LibraryRoot.
        /// </summary>
        public string VerifyPackage(ContentRelease release)
        {
            if (release == null) throw new InvalidDataException("Geen pakket geselecteerd.");
            SafeFile(release.package, ".zip");
            string zip = Path.Combine(LibraryRoot, release.package);
            VerifyFile(release, zip);
            return zip;
        }

        /// <summary>
        /// The cheap size check comes first, so hashing runs only on a file of the right length.
        /// BitConverter gives upper-case hex with hyphens; the hyphens are removed and the
        /// comparison ignores case.
        /// </summary>
        public static void VerifyFile(ContentRelease release, string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length != release.bytes)
                throw new InvalidDataException("Pakket ontbreekt of is onvolledig.");
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(
                    sha.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(hash, release.sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Pakketcontrole mislukt; er wordt niets geïnstalleerd.");
            }
        }
    }

    /// <summary>
    /// All transfers go through the receive delegate. The default is ReceiveHttps, and the second
    /// constructor accepts any other transport.
    /// </summary>
    public sealed class ContentUpdateClient
    {
        public const string BaseUrl = "https://downloads.example/components/";
        private readonly Action<Uri, Stream, long> _receive;

        public ContentUpdateClient() : this(ReceiveHttps) { }
        public ContentUpdateClient(Action<Uri, Stream, long> receive) { _receive = receive; }

        /// <summary>
        /// The catalogue is received into memory with a limit of 65,536 bytes. A strict UTF-8
        /// decoder throws on invalid bytes, and a leading BOM character is trimmed before Parse.
        /// </summary>
        public ContentRelease[] Check()
        {
            string json;
            using (var memory = new MemoryStream())
            {
                _receive(new Uri(BaseUrl + "catalogue.json"), memory, 65536);
                // Checked again here because a substituted receive delegate may not enforce the
                // limit itself.
                if (memory.Length > 65536) throw new InvalidDataException("Catalogus te groot.");
                json = new UTF8Encoding(false, true).GetString(
                    memory.ToArray()).TrimStart('\uFEFF');
                return ContentLibrary.Parse(json);
            }
        }

        public string Download(ContentRelease release, string cacheRoot)
        {
            // The release is validated through Parse first, so its package name is safe before it
            // becomes part of a file path.
            ContentLibrary.Parse(new JavaScriptSerializer().Serialize(
                new ContentCatalogue { schemaVersion = 1, releases = new[] { release } }));
            // Each download gets a new GUID folder, and CreateNew with FileShare.None keeps other
            // writers away from the file.
            string target = Path.Combine(Path.GetFullPath(cacheRoot), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            string file = Path.Combine(target, release.package);
            try
            {
                using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    _receive(new Uri(BaseUrl + release.package), output, release.bytes);
                ContentLibrary.VerifyFile(release, file);
                return file;
            }
            catch { if (File.Exists(file)) File.Delete(file); throw; }
        }

        /// <summary>
        /// The limits are checked after each read and before the write. For example, with a maximum
        /// of 50,000 bytes, the first 32,768-byte read is written and the second raises the total
        /// to 65,536 and throws, so no more data is written. The 45-second limit is checked only
        /// between reads.
        /// </summary>
        public static void CopyBounded(Stream input, Stream output, long maximum)
        {
            var watch = Stopwatch.StartNew();
            byte[] buffer = new byte[32768];
            long total = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > maximum || watch.Elapsed.TotalSeconds > 45)
                    throw new InvalidDataException("Download te groot of te langzaam.");
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Accepts only an https address on the BaseUrl host and default port, with a single safe
        /// name under /components/ and no query or user info. Redirects are turned off and anything
        /// but 200 is rejected, so content cannot come from another location. A ContentLength of -1
        /// (unknown) passes this check and is bounded by CopyBounded.
        /// </summary>
        private static void ReceiveHttps(Uri uri, Stream output, long maximum)
        {
            if (uri.Scheme != "https" || uri.Host != "downloads.example" || !uri.IsDefaultPort ||
                !Regex.IsMatch(uri.AbsolutePath, @"^/components/[a-zA-Z0-9._-]+$") ||
                uri.AbsolutePath.Contains("..") || uri.Query.Length != 0 || uri.UserInfo.Length != 0)
                throw new InvalidDataException("Onveilig componentadres.");
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            request.UserAgent = "DalroLia-Content-Updater/1.0";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximum)
                    throw new InvalidDataException("Onverwacht antwoord van de updateserver.");
                using (Stream input = response.GetResponseStream())
                    CopyBounded(input, output, maximum);
            }
        }
    }
}
