/*
 * Checks a fixed HTTPS release manifest against the installed version, then downloads, verifies
 * and unpacks an update and starts its PowerShell installer. The expected order is Check, then
 * DownloadAndPrepare with the returned Release, then LaunchInstaller with the returned
 * InstallerPath. The installed version is read from a JSON file under the install root each time
 * it is asked for. Everything written goes under the user root's Updates\v<version> folder. Each
 * stage first lands in a .partial name and is renamed only after its checks pass.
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
    /// <summary>
    /// Property names are the JSON keys of a release document. ValidateManifest enforces the value
    /// rules.
    /// </summary>
    public sealed class HubReleaseManifest
    {
        public int schemaVersion { get; set; }
        public string appId { get; set; }
        public string channel { get; set; }
        public string version { get; set; }
        public string packageUrl { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string published { get; set; }
    }

    /// <summary>
    /// Returned by Check and DownloadAndPrepare. Release and InstallerPath are filled only in the
    /// states where they apply.
    /// </summary>
    public sealed class HubUpdateStatus
    {
        public HubUpdateState State { get; set; }
        public string InstalledVersion { get; set; }
        public HubReleaseManifest Release { get; set; }
        public string Message { get; set; }
        public string InstallerPath { get; set; }
    }

    public sealed class HubUpdateManager
    {
        public const string StableManifestUrl = "https://dalrolia.example/hub-stable.json";
        /// <summary>
        /// 50 × 1024 × 1024 = 52,428,800 bytes. This caps both the declared package size and the
        /// bytes actually streamed.
        /// </summary>
        public const long MaximumPackageBytes = 50L * 1024L * 1024L;
        /// <summary>
        /// Manifest limit of 65,536, used as the serializer's MaxJsonLength, the text-length check
        /// and the download read cap.
        /// </summary>
        private const int MaximumManifestBytes = 65536;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes };
        private readonly string _installRoot;
        private readonly string _userRoot;

        public HubUpdateManager(string installRoot, string userRoot)
        {
            _installRoot = Path.GetFullPath(installRoot);
            _userRoot = Path.GetFullPath(userRoot);
        }

        public string InstalledVersion
        {
            // A missing file, parse failure or malformed version gives null, which Check treats as
            // "update available".
            get { HubReleaseManifest installed = ReadInstalledRelease(); return IsValidVersion(installed == null ? null : installed.version) ? installed.version : null; }
        }

        public string InstalledChannel
        {
            get { HubReleaseManifest installed = ReadInstalledRelease(); string channel = installed == null ? null : installed.channel; return string.IsNullOrWhiteSpace(channel) ? null : channel.Trim().ToLowerInvariant(); }
        }

        private HubReleaseManifest ReadInstalledRelease()
        {
            // Any read or parse error is reported as null rather than thrown.
            string file = Path.Combine(_installRoot, "DalroLia2", "hub-release.json");
            try
            {
                if (!File.Exists(file)) return null;
                return _json.Deserialize<HubReleaseManifest>(File.ReadAllText(file));
            }
            catch { return null; }
        }

        /// <summary>
        /// Does not throw for network or validation problems. A WebException becomes Offline and
        /// any other exception becomes Failed, with its message. Only a strictly newer release is
        /// offered: installed 2.0.9 against release 2.1.0 compares 0, 0, then 1 &gt; 0, so
        /// UpdateAvailable. Equal or older gives Current.
        /// </summary>
        public HubUpdateStatus Check()
        {
            string installed = InstalledVersion;
            try
            {
                var release = ParseAndValidateManifest(ReadSmallHttpsText(StableManifestUrl));
                bool available = installed == null || CompareVersions(release.version, installed) > 0;
                return new HubUpdateStatus
                {
                    State = available ? HubUpdateState.UpdateAvailable : HubUpdateState.Current,
                    InstalledVersion = installed,
                    Release = release,
                    Message = available ? "Nieuwe versie v" + release.version + " is beschikbaar." : "DalroLia HUB 2.0 is actueel."
                };
            }
            catch (WebException)
            {
                return new HubUpdateStatus { State = HubUpdateState.Offline, InstalledVersion = installed, Message = "Updatecontrole tijdelijk niet bereikbaar." };
            }
            catch (Exception ex)
            {
                return new HubUpdateStatus { State = HubUpdateState.Failed, InstalledVersion = installed, Message = "Updatecontrole geweigerd: " + ex.Message };
            }
        }

        /// <summary>
        /// The manifest is validated again because the caller hands the object back. The package
        /// keeps its .partial name until size and hash both match, so a zip under the final name
        /// has passed verification. The installer script must sit at the root of the extracted
        /// package.
        /// </summary>
        public HubUpdateStatus DownloadAndPrepare(HubReleaseManifest release)
        {
            if (release == null) throw new ArgumentNullException("release");
            ValidateManifest(release);
            // The version is already limited to digits and dots, so this folder name cannot leave
            // Updates.
            string updateRoot = SafeChildPath(Path.Combine(_userRoot, "Updates"), "v" + release.version);
            string zipPath = Path.Combine(updateRoot, "DalroLia-HUB-2.0-v" + release.version + ".zip");
            string partialZip = zipPath + ".partial";
            string extractRoot = Path.Combine(updateRoot, "package");
            Directory.CreateDirectory(updateRoot);
            // DownloadVerified opens with FileMode.CreateNew, which fails on a leftover partial
            // file, so any old one is removed first.
            DeleteFileIfPresent(partialZip);
            DownloadVerified(release, partialZip);
            // File.Move fails if the target exists, so an earlier zip for the same version is
            // deleted.
            DeleteFileIfPresent(zipPath);
            File.Move(partialZip, zipPath);
            ExtractVerifiedPackage(zipPath, extractRoot);
            string installer = Path.Combine(extractRoot, "Install-DalroLia-HUB-2.0.ps1");
            if (!File.Exists(installer)) throw new InvalidDataException("De DalroLia-installer ontbreekt.");
            return new HubUpdateStatus { State = HubUpdateState.Ready, InstalledVersion = InstalledVersion, Release = release, InstallerPath = installer, Message = "Update v" + release.version + " is gecontroleerd en klaar." };
        }

        /// <summary>
        /// The path must resolve under the Updates folder and exist. The trailing backslash keeps a
        /// sibling such as "Updates2" from matching. PowerShell is started through the shell with
        /// the runas verb, which requests elevation. Quotes are stripped so the path stays one
        /// quoted argument. The call returns without waiting for the installer.
        /// </summary>
        public void LaunchInstaller(string installerPath)
        {
            string full = Path.GetFullPath(installerPath ?? string.Empty);
            string root = Path.GetFullPath(Path.Combine(_userRoot, "Updates")).TrimEnd('\\') + "\\";
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                throw new InvalidDataException("De update-installer is niet vertrouwd.");
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + full.Replace("\"", "") + "\"",
                Verb = "runas",
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(full)
            });
        }

        public static HubReleaseManifest ParseAndValidateManifest(string json)
        {
            // Length is checked before deserializing so oversized text is never parsed.
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumManifestBytes) throw new InvalidDataException("Ongeldige releasemelding.");
            HubReleaseManifest manifest = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes }.Deserialize<HubReleaseManifest>(json);
            ValidateManifest(manifest);
            return manifest;
        }

        public static void ValidateManifest(HubReleaseManifest release)
        {
            // Only schema 1 of app "dalrolia.hub2" on the "stable" channel is accepted, and these
            // are compared case-sensitively.
            if (release == null || release.schemaVersion != 1 || !string.Equals(release.appId, "dalrolia.hub2", StringComparison.Ordinal) || !string.Equals(release.channel, "stable", StringComparison.Ordinal) || !IsValidVersion(release.version))
                throw new InvalidDataException("Onbekende DalroLia-release.");
            // The package must be an absolute https URL on the fixed host, compared
            // case-insensitively, whose path ends in .zip. AbsolutePath excludes the query string.
            Uri uri;
            if (!Uri.TryCreate(release.packageUrl, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, "dalrolia.example", StringComparison.OrdinalIgnoreCase) || !uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Onveilig updateadres.");
            // Size must be from 1,024 bytes up to the package cap, and the hash exactly 64 hex
            // digits in either case.
            if (release.size < 1024 || release.size > MaximumPackageBytes || string.IsNullOrWhiteSpace(release.sha256) || !Regex.IsMatch(release.sha256, "^[0-9A-Fa-f]{64}$"))
                throw new InvalidDataException("Ongeldige pakketcontrole.");
        }

        /// <summary>
        /// Compares numerically, part by part, returning -1, 0 or 1. For example, "2.10.0" is
        /// greater than "2.9.0" because 10 - 9 &gt; 0. Parts are at most 9999, so the subtraction
        /// cannot overflow.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            if (!IsValidVersion(left) || !IsValidVersion(right)) throw new InvalidDataException("Ongeldig versienummer.");
            string[] a = left.Split('.'), b = right.Split('.');
            for (int i = 0; i < 3; i++)
            {
                int d = int.Parse(a[i]) - int.Parse(b[i]);
                if (d != 0) return d < 0 ? -1 : 1;
            }
            return 0;
        }

        public static bool IsValidVersion(string value)
        {
            // Exactly three dot-separated groups of one to four digits: "2.0.15" passes, while
            // "2.0" and "v2.0.1" fail.
            if (string.IsNullOrWhiteSpace(value) || !Regex.IsMatch(value, "^[0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}$")) return false;
            foreach (string part in value.Split('.'))
            {
                int number;
                if (!int.TryParse(part, out number) || number > 9999) return false;
            }
            return true;
        }

        public static string SafeChildPath(string root, string relative)
        {
            // Empty, rooted, or any ".." text is rejected before combining. The prefix check then
            // confirms the result stays under root.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains("..")) throw new InvalidDataException("Onveilig updatepad.");
            string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            string candidate = Path.GetFullPath(Path.Combine(root, relative));
            if (!candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Updatepad valt buiten de opslagmap.");
            return candidate;
        }

        private static string ReadSmallHttpsText(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // Six-second limits apply to getting the response and to each read.
            request.Timeout = 6000;
            request.ReadWriteTimeout = 6000;
            request.UserAgent = "DalroLia-HUB-2.0-Updater";
            // Decompression happens before CopyBounded, so the 64 KiB cap counts decompressed
            // bytes.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                CopyBounded(stream, memory, MaximumManifestBytes);
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        private static void DownloadVerified(HubReleaseManifest release, string destination)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(release.packageUrl);
            request.Method = "GET";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "DalroLia-HUB-2.0-Updater";
            using (WebResponse response = request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                CopyBounded(input, output, MaximumPackageBytes);
            // Measured after the output stream is closed, so the length is final. It must equal
            // the declared size exactly before hashing.
            FileInfo info = new FileInfo(destination);
            if (info.Length != release.size) throw new InvalidDataException("De downloadgrootte klopt niet.");
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(destination))
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            if (!string.Equals(hash, release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("De downloadcontrole is mislukt.");
        }

        /// <summary>
        /// Extracts into a .partial sibling and replaces the target folder only after every entry
        /// succeeds. A failed run leaves the partial folder, which the next call deletes first.
        /// </summary>
        private static void ExtractVerifiedPackage(string zipPath, string targetRoot)
        {
            string temp = targetRoot + ".partial";
            DeleteDirectoryIfPresent(temp);
            Directory.CreateDirectory(temp);
            string rootFull = Path.GetFullPath(temp).TrimEnd('\\') + "\\";
            int files = 0;
            long totalBytes = 0L;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string relative = entry.FullName.Replace('/', '\\');
                    string destination = Path.GetFullPath(Path.Combine(temp, relative));
                    // Each entry must resolve under the staging folder, so names containing "..\"
                    // segments or rooted paths are rejected.
                    if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Onveilig bestand in updatepakket.");
                    // Entries with an empty Name are directory entries.
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(destination); continue; }
                    files++; totalBytes += entry.Length;
                    // More than 5,000 files, or more than 150 MiB in declared sizes, rejects the
                    // package. CopyBounded separately caps the bytes actually read per entry.
                    if (files > 5000 || totalBytes > 150L * 1024L * 1024L) throw new InvalidDataException("Updatepakket is onverwacht groot.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        CopyBounded(input, output, 150L * 1024L * 1024L);
                }
            }
            // Fewer than ten files counts as incomplete.
            if (files < 10) throw new InvalidDataException("Updatepakket is onvolledig.");
            DeleteDirectoryIfPresent(targetRoot);
            Directory.Move(temp, targetRoot);
        }

        /// <summary>
        /// Counts each chunk before writing it, so the output never receives more than maximum
        /// bytes. With the 65,536 manifest cap, a 65,536-byte read passes, and any further byte
        /// throws. Whatever was already written is left in the output.
        /// </summary>
        private static void CopyBounded(Stream input, Stream output, long maximum)
        {
            byte[] buffer = new byte[81920];
            long total = 0;
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += n;
                if (total > maximum) throw new InvalidDataException("Ontvangen bestand is te groot.");
                output.Write(buffer, 0, n);
            }
        }

        private static void DeleteFileIfPresent(string path) { if (File.Exists(path)) File.Delete(path); }
        private static void DeleteDirectoryIfPresent(string path) { if (Directory.Exists(path)) Directory.Delete(path, true); }
    }
}
