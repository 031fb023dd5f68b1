/*
 * Turns a downloaded component zip into a staged install folder, then starts an elevated
 * PowerShell run of the installer script. Prepare checks the zip against the release's byte count
 * and SHA-256. It then extracts the zip into a new staging folder, with limits on entry names,
 * layout and size. Next it confirms that the packaged content.json names the same release, and
 * writes the installer script from the assembly's embedded resource. Launch takes the folder that
 * Prepare returned. It hashes that folder's script against the embedded resource again before
 * starting PowerShell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core {
    public static class ContentInstallPreparation {
        public static string Prepare(ContentRelease release, string zip, string stagingRoot) {
            ContentLibrary.VerifyFile(release, zip);
            // A new GUID-named folder per call keeps each extraction separate. The
            // FileMode.CreateNew used below would throw if a file were already there.
            var root = Path.Combine(Path.GetFullPath(stagingRoot), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The set ignores case, so "payload/A.txt" and "Payload/a.txt" count as a duplicate
            // and stop the whole preparation.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries) {
                var name = entry.FullName.Replace('\\', '/');
                // Directory entries are skipped. The folders for each file are created when that
                // file is written.
                if (name.EndsWith("/")) continue;
                if (!seen.Add(name) || seen.Count > 2003 || name.Contains("..") || !Regex.IsMatch(name, "^[a-zA-Z0-9 _./-]+$")) throw new InvalidDataException("Onveilig bestand in componentpakket.");
                // An installer script or README shipped inside the zip is never extracted. The
                // installer file is written later from the embedded resource only.
                if (name == "Install-DalroLiaContent.ps1" || name == "README.txt") continue;
                if (name != "content.json" && !name.StartsWith("payload/", StringComparison.Ordinal)) throw new InvalidDataException("Onverwacht bestand in componentpakket.");
                // The running total uses each entry's declared uncompressed length. CopyBounded
                // below caps the bytes actually read at that same length, so an entry holding more
                // data than it declares throws.
                total += entry.Length;
                // The content.json limit matches the 1024 * 1024 MaxJsonLength used when it is
                // deserialized below.
                if (total > 104857600 || (name == "content.json" && entry.Length > 1048576)) throw new InvalidDataException("Uitgepakt componentpakket te groot.");
                var target = HubUpdateManager.SafeChildPath(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var input = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew)) ContentUpdateClient.CopyBounded(input, output, entry.Length);
            }
            // A zip without content.json fails here, because ReadAllText cannot find the file.
            var manifest = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Deserialize<ContentRelease>(File.ReadAllText(Path.Combine(root, "content.json")));
            // Only id, version and minimumHubVersion are compared. The hash and size were already
            // checked against the zip file itself.
            if (manifest.id != release.id || manifest.version != release.version || manifest.minimumHubVersion != release.minimumHubVersion) throw new InvalidDataException("Pakket en catalogus komen niet overeen.");
            var installer = typeof(ContentInstallPreparation).Assembly.GetManifestResourceStream("DalroLia.ContentInstaller.ps1");
            try { if (installer == null) throw new InvalidDataException("De HUB mist de vertrouwde componentinstaller."); using (var output = File.Create(Path.Combine(root, "Install-DalroLiaContent.ps1"))) installer.CopyTo(output); }
            finally { if (installer != null) installer.Dispose(); }
            // The caller passes this staging folder to Launch.
            return root;
        }
        public static void Launch(string preparedRoot, string simHubRoot) {
            var script = Path.Combine(Path.GetFullPath(preparedRoot), "Install-DalroLiaContent.ps1");
            using (var trusted = typeof(ContentInstallPreparation).Assembly.GetManifestResourceStream("DalroLia.ContentInstaller.ps1")) using (var prepared = File.OpenRead(script)) using (var sha = SHA256.Create()) {
                // Both streams are hashed with one SHA256 instance, and the Base64 digests are
                // compared. Any difference, or a missing resource, stops the launch.
                if (trusted == null || !Convert.ToBase64String(sha.ComputeHash(trusted)).Equals(Convert.ToBase64String(sha.ComputeHash(prepared)))) throw new InvalidDataException("Componentinstaller is gewijzigd.");
            }
            // A trailing backslash is doubled so that it cannot escape the closing quote in the
            // argument string. For example, "C:\" becomes "C:\\", which PowerShell's argument
            // parser reads back as C:\.
            var simHub = Path.GetFullPath(simHubRoot); if (simHub.EndsWith("\\")) simHub += "\\";
            // The "runas" verb with UseShellExecute asks Windows for elevation. Launch returns as
            // soon as the process has started and does not wait for it.
            Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Verb = "runas", UseShellExecute = true,
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" -SimHubPath \"" + simHub + "\" -Interactive", WindowStyle = ProcessWindowStyle.Hidden });
        }
    }
}
