/*
 * Checks a remote release manifest against the installed version, then downloads, hash-verifies
 * and unpacks a release package under the user folder and starts its PowerShell installer
 * elevated. Check reads the installed release file, fetches the stable manifest over HTTPS with a
 * size cap, validates it and compares versions. DownloadAndPrepare takes a manifest, writes the
 * zip to a .partial file, checks its length and SHA-256, renames it, and extracts into a staging
 * folder that replaces the package folder only after every entry passed. LaunchInstaller accepts
 * only a path inside the Updates folder, so the InstallerPath returned by DownloadAndPrepare is
 * the expected input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core
{
    public sealed class HubUpdateManager
    {
        public const string StableManifestUrl = "https://updates.example/hub-stable.json";
        /// <summary>
        /// Upper bound for both the manifest's declared size and the bytes streamed during
        /// download: 35 × 1024 × 1024 = 36,700,160 bytes.
        /// </summary>
        public const long MaximumPackageBytes = 35L * 1024L * 1024L;
        /// <summary>
        /// One limit used three ways: the manifest text length before parsing, the serializer's
        /// MaxJsonLength, and the bytes read from the manifest response.
        /// </summary>
        private const int MaximumManifestBytes = 64 * 1024;

        private readonly string _installRoot;
        private readonly string _userRoot;
        /// <summary>
        /// Instance serializer used only for the installed release file; ParseAndValidateManifest
        /// builds its own because it is static.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes };

        public HubUpdateManager(string installRoot, string userRoot)
        {
            // Both roots are made absolute once, so later prefix checks compare full paths.
            _installRoot = Path.GetFullPath(installRoot);
            _userRoot = Path.GetFullPath(userRoot);
        }

        public string InstalledVersion
        {
            get
            {
                var release = ReadInstalledRelease();
                // Gives null rather than a malformed string, so Check treats a bad or missing
                // release file like no install and offers any valid remote release.
                return IsValidVersion(release?.version) ? release.version : null;
            }
        }

        public string InstalledChannel
        {
            get
            {
                var release = ReadInstalledRelease();
                // Normalised to trimmed lowercase; a blank or missing channel gives null.
                return string.IsNullOrWhiteSpace(release?.channel) ? null : release.channel.Trim().ToLowerInvariant();
            }
        }

        private HubReleaseManifest ReadInstalledRelease()
        {
            var releaseFile = Path.Combine(_installRoot, "DalroLia2", "hub-release.json");
            try
            {
                // A missing file, an unreadable file or malformed JSON all yield null instead of
                // an exception.
                return File.Exists(releaseFile) ? _json.Deserialize<HubReleaseManifest>(File.ReadAllText(releaseFile)) : null;
            }
            catch { return null; }
        }

        public HubUpdateStatus Check()
        {
            // Read before the network call so every returned status, including Offline and Failed,
            // carries the installed version.
            var installed = InstalledVersion;
            // WebException from timeouts or HTTP errors becomes Offline; any other exception,
            // including a manifest that fails validation, becomes Failed with its message
            // appended.
            try
            {
                var json = ReadSmallHttpsText(StableManifestUrl);
                var release = ParseAndValidateManifest(json);
                // An update is offered when nothing valid is installed or the remote version is
                // strictly greater, e.g. 2.1.0 against 2.0.9 compares to 1; equal versions give
                // UpToDate.
                var available = installed == null || CompareVersions(release.version, installed) > 0;
                return new HubUpdateStatus
                {
                    State = available ? HubUpdateState.Available : HubUpdateState.UpToDate,
                    InstalledVersion = installed,
                    Release = release,
                    Message = available ? "Nieuwe versie v" + release.version + " is beschikbaar." : "DalroLia HUB 2.0 is actueel."
                };
            }
            catch (WebException) { return new HubUpdateStatus { State = HubUpdateState.Offline, InstalledVersion = installed, Message = "Updatecontrole tijdelijk niet bereikbaar." }; }
            catch (Exception ex) { return new HubUpdateStatus { State = HubUpdateState.Failed, InstalledVersion = installed, Message = "Updatecontrole geweigerd: " + ex.Message }; }
        }

        public HubUpdateStatus DownloadAndPrepare(HubReleaseManifest release)
        {
            if (release == null) throw new ArgumentNullException("release");
            // Validated again because the manifest can come from any caller, not only from Check.
            ValidateManifest(release);
            // The version holds only digits and dots, and SafeChildPath also rejects rooted or
            // '..' values, so releaseDir resolves to Updates\v<version> under the user root.
            var releaseDir = SafeChildPath(Path.Combine(_userRoot, "Updates"), "v" + release.version);
            var zipPath = Path.Combine(releaseDir, "DalroLia-HUB-2.0-v" + release.version + ".zip");
            var partial = zipPath + ".partial";
            var extractDir = Path.Combine(releaseDir, "package");
            Directory.CreateDirectory(releaseDir);
            // A leftover .partial from an interrupted run is removed first, since DownloadVerified
            // opens with CreateNew and would fail on an existing file.
            DeleteFileIfPresent(partial);
            DownloadVerified(release, partial);
            // An older zip is deleted because File.Move does not overwrite; the final name is
            // given only after size and hash have passed.
            DeleteFileIfPresent(zipPath);
            File.Move(partial, zipPath);
            ExtractVerifiedPackage(zipPath, extractDir);
            var installerPath = Path.Combine(extractDir, "Install-DalroLia-HUB-2.0.ps1");
            // The installer script must sit at the package root; its absence rejects the package
            // even though extraction succeeded.
            if (!File.Exists(installerPath)) throw new InvalidDataException("De DalroLia-installer ontbreekt.");
            // InstalledVersion is read again here, so it reflects the release file now, not at
            // Check time.
            return new HubUpdateStatus { State = HubUpdateState.Ready, InstalledVersion = InstalledVersion, Release = release, InstallerPath = installerPath, Message = "Update v" + release.version + " is gecontroleerd en klaar." };
        }

        public void LaunchInstaller(string installerPath)
        {
            // Null becomes empty, and GetFullPath then throws ArgumentException before the folder
            // check runs.
            var path = Path.GetFullPath(installerPath ?? string.Empty);
            // The trailing backslash makes the prefix test exact, so a sibling folder such as
            // Updates2 does not count as inside Updates.
            var updateRoot = Path.GetFullPath(Path.Combine(_userRoot, "Updates")).TrimEnd('\\') + "\\";
            if (!path.StartsWith(updateRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new InvalidDataException("De update-installer is niet vertrouwd.");
            // Quotes are stripped so the path stays one quoted -File argument; runas with
            // UseShellExecute asks Windows for elevation, and the started process is not awaited.
            Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + path.Replace("\"", "") + "\"", Verb = "runas", UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        }

        public static HubReleaseManifest ParseAndValidateManifest(string json)
        {
            // Length is checked in characters against the limit before deserializing; blank input
            // is rejected too.
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumManifestBytes) throw new InvalidDataException("Ongeldige releasemelding.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes };
            var release = serializer.Deserialize<HubReleaseManifest>(json);
            ValidateManifest(release);
            return release;
        }

        public static void ValidateManifest(HubReleaseManifest release)
        {
            // Identity check: schema 1, the exact app id, the channel 'stable' compared
            // case-sensitively (unlike InstalledChannel) and a three-part version.
            if (release == null || release.schemaVersion != 1 || !string.Equals(release.appId, "dalrolia.hub2", StringComparison.Ordinal) || !string.Equals(release.channel, "stable", StringComparison.Ordinal) || !IsValidVersion(release.version))
                throw new InvalidDataException("Onbekende DalroLia-release.");
            Uri uri;
            // The package must be an absolute HTTPS address on the single expected host with a
            // path ending in .zip; a query string does not affect the suffix test because
            // AbsolutePath excludes it.
            if (!Uri.TryCreate(release.packageUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, "updates.example", StringComparison.OrdinalIgnoreCase) || !uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Onveilig updateadres.");
            // Declared size must lie between 1024 bytes and MaximumPackageBytes, and the hash must
            // be exactly 64 hex digits in either case.
            if (release.size < 1024 || release.size > MaximumPackageBytes || string.IsNullOrWhiteSpace(release.sha256) || !Regex.IsMatch(release.sha256, @"^[0-9A-Fa-f]{64}$"))
                throw new InvalidDataException("Ongeldige pakketcontrole.");
        }

        /// <summary>
        /// Returns -1, 0 or 1 comparing major, minor and patch numerically, so 1.10.0 is greater
        /// than 1.9.0; invalid input throws instead of being ordered.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            if (!IsValidVersion(left) || !IsValidVersion(right)) throw new InvalidDataException("Ongeldig versienummer.");
            var a = left.Split('.'); var b = right.Split('.');
            for (var i = 0; i < 3; i++)
            {
                // Each part is at most 9999, so the subtraction cannot overflow.
                var difference = int.Parse(a[i]) - int.Parse(b[i]);
                if (difference != 0) return difference > 0 ? 1 : -1;
            }
            return 0;
        }

        public static bool IsValidVersion(string value)
        {
            // Requires exactly three dot-separated groups of one to four digits; leading zeros
            // pass, so 01.2.3 compares equal to 1.2.3.
            if (string.IsNullOrWhiteSpace(value) || !Regex.IsMatch(value, @"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}$")) return false;
            foreach (var part in value.Split('.')) { int number; if (!int.TryParse(part, out number) || number > 9999) return false; }
            return true;
        }

        public static string SafeChildPath(string root, string relative)
        {
            // Rejects blanks, rooted paths and any text containing '..', even inside a name such
            // as 'a..b'.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains("..")) throw new InvalidDataException("Onveilig updatepad.");
            var rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            // The resolved path must still start with the root plus a backslash; the root itself
            // does not qualify.
            var full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Updatepad valt buiten de opslagmap.");
            return full;
        }

        private static string ReadSmallHttpsText(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // Six-second limits on the response and on each read keep Check from hanging; expiry
            // surfaces as WebException and becomes Offline.
            request.Timeout = 6000;
            request.ReadWriteTimeout = 6000;
            request.UserAgent = "DalroLia-HUB-2.0-Updater";
            // With decompression on, CopyBounded measures the decompressed bytes against the
            // 65,536-byte cap.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var response = request.GetResponse()) using (var stream = response.GetResponseStream()) using (var memory = new MemoryStream())
            {
                CopyBounded(stream, memory, MaximumManifestBytes);
                // Decoded as UTF-8 whatever charset the response declares.
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        private static void DownloadVerified(HubReleaseManifest release, string destination)
        {
            var request = (HttpWebRequest)WebRequest.Create(release.packageUrl);
            request.Method = "GET";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "DalroLia-HUB-2.0-Updater";
            // CreateNew fails if the file exists, which is why DownloadAndPrepare deletes it
            // first; no decompression is requested here, so the bytes on disk are the ones hashed.
            using (var response = request.GetResponse()) using (var stream = response.GetResponseStream()) using (var file = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                CopyBounded(stream, file, MaximumPackageBytes);
            var info = new FileInfo(destination);
            // The exact length is checked before hashing, so a truncated or padded download fails
            // without reading it again.
            if (info.Length != release.size) throw new InvalidDataException("De downloadgrootte klopt niet.");
            string actual;
            // BitConverter yields uppercase hex with dashes; dashes are removed and the comparison
            // ignores case, so a lowercase manifest hash matches.
            using (var sha256 = SHA256.Create()) using (var stream = File.OpenRead(destination)) actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            if (!string.Equals(actual, release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("De downloadcontrole is mislukt.");
        }

        private static void ExtractVerifiedPackage(string zipPath, string targetRoot)
        {
            // Extraction goes to a sibling .partial folder, so a failed extraction never replaces
            // the existing package folder.
            var staging = targetRoot + ".partial";
            DeleteDirectoryIfPresent(staging);
            Directory.CreateDirectory(staging);
            var stagingFull = Path.GetFullPath(staging).TrimEnd('\\') + "\\";
            var entries = 0; long total = 0;
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var relative = entry.FullName.Replace('/', '\\');
                    var targetPath = Path.GetFullPath(Path.Combine(staging, relative));
                    // Each entry's resolved path must stay under the staging folder; an entry
                    // resolving elsewhere is refused before anything is written for it.
                    if (!targetPath.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Onveilig bestand in updatepakket.");
                    // Entries with an empty Name are directory records: they are created and not
                    // counted.
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(targetPath); continue; }
                    entries++; total += entry.Length;
                    // Limits apply to file entries only: more than 5000 files or a declared total
                    // over 150 MiB aborts.
                    if (entries > 5000 || total > 150L * 1024L * 1024L) throw new InvalidDataException("Updatepakket is onverwacht groot.");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    // The copy is bounded again because the declared entry.Length may differ from
                    // the decompressed stream; CreateNew also rejects a second entry with the same
                    // path.
                    using (var input = entry.Open()) using (var output = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) CopyBounded(input, output, 150L * 1024L * 1024L);
                }
            }
            // Fewer than 10 files counts as an incomplete package; the staging folder then stays
            // until the next run deletes it.
            if (entries < 10) throw new InvalidDataException("Updatepakket is onvolledig.");
            DeleteDirectoryIfPresent(targetRoot);
            // The old package folder is deleted just before the move, so a failed move leaves no
            // package folder.
            Directory.Move(staging, targetRoot);
        }

        private static void CopyBounded(Stream input, Stream output, long maximum)
        {
            // 81,920-byte buffer; the running count is checked before each write, so output never
            // exceeds maximum bytes.
            var buffer = new byte[81920]; long copied = 0; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { copied += read; if (copied > maximum) throw new InvalidDataException("Ontvangen bestand is te groot."); output.Write(buffer, 0, read); }
        }
        private static void DeleteFileIfPresent(string path) { if (File.Exists(path)) File.Delete(path); }
        private static void DeleteDirectoryIfPresent(string path) { if (Directory.Exists(path)) Directory.Delete(path, true); }
    }
}
