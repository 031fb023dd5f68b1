/*
 * Checks a module manifest field by field and throws on the first failure. Most failures raise
 * InvalidDataException; a missing entry assembly raises FileNotFoundException. SafeChildPath, also
 * used by DriverProfileService, resolves a child path and throws unless it stays under the given
 * root.
 */
using System.IO;
using System.Text.RegularExpressions;
using System;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core
{
    public static class ManifestValidator
    {
        /// <summary>
        /// A valid id looks like "dalrolia.v2.lap-timer": lowercase letters and digits in groups
        /// joined by single hyphens, with no hyphen at the start or end.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^dalrolia\\.v2\\.[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Checks run in a fixed order, so the message reports the first rule broken. The final
        /// checks need the module directory to resolve the assembly on disk.
        /// </summary>
        public static void Validate(ModuleManifest manifest, string moduleDirectory)
        {
            if (manifest == null) throw new InvalidDataException("Modulemanifest ontbreekt.");
            if (manifest.SchemaVersion != 1) throw new InvalidDataException("Onbekende manifestversie.");
            if (string.IsNullOrWhiteSpace(manifest.ModuleId) || !IdPattern.IsMatch(manifest.ModuleId))
                throw new InvalidDataException("Ongeldige module-ID.");
            if (string.IsNullOrWhiteSpace(manifest.DisplayName)) throw new InvalidDataException("Modulenaam ontbreekt.");
            Version version;
            // Version.TryParse accepts "1.2" with Build -1, so requiring Build ≥ 0 demands at
            // least three components: "1.2.0" passes and "1.2" fails.
            if (!Version.TryParse(manifest.Version, out version) || version.Build < 0) throw new InvalidDataException("Ongeldige moduleversie.");
            if (!Version.TryParse(manifest.MinimumHubVersion, out version) || version.Build < 0) throw new InvalidDataException("Ongeldige minimale HUB-versie.");
            if (!string.Equals(manifest.PackageType, "module", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dit pakket is geen module.");
            // The entry must be a bare file name: any directory part makes GetFileName differ from
            // the value.
            if (Path.GetFileName(manifest.EntryAssembly) != manifest.EntryAssembly || !manifest.EntryAssembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ongeldige entry assembly.");
            string root = EnsureTrailingSeparator(Path.GetFullPath(moduleDirectory));
            string assembly = Path.GetFullPath(Path.Combine(moduleDirectory, manifest.EntryAssembly));
            // Comparing against the root with a trailing separator keeps a sibling folder sharing
            // the prefix from matching.
            if (!assembly.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("De assembly valt buiten de modulemap.");
            if (!File.Exists(assembly)) throw new FileNotFoundException("De module-assembly ontbreekt.", assembly);
        }

        public static string SafeChildPath(string root, string child)
        {
            string rootFull = EnsureTrailingSeparator(Path.GetFullPath(root));
            string value = Path.GetFullPath(Path.Combine(root, child));
            if (!value.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pad valt buiten de toegestane modulemap.");
            return value;
        }

        private static string EnsureTrailingSeparator(string value)
        {
            return value.EndsWith(Path.DirectorySeparatorChar.ToString()) ? value : value + Path.DirectorySeparatorChar;
        }
    }
}
