/*
 * Checks a module manifest's fields and confirms its entry assembly is a bare .dll name that
 * exists inside the module directory, throwing at the first rule that fails; SafeChildPath applies
 * the same containment test to any other child path.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DalroLia.V2.Contracts;
namespace DalroLia.V2.Core
{
    public static class ManifestValidator
    {
        /// <summary>
        /// IDs must be lowercase "dalrolia.v2." followed by hyphen-separated alphanumeric segments,
        /// without leading, trailing or doubled hyphens.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^dalrolia\\.v2\\.[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Checks run in order and stop at the first failure; a null manifest is rejected before
        /// any field is read.
        /// </summary>
        public static void Validate(ModuleManifest manifest, string moduleDirectory)
        {
            if (manifest == null) throw new InvalidDataException("Modulemanifest ontbreekt.");
            if (manifest.SchemaVersion != 1) throw new InvalidDataException("Onbekende manifestversie.");
            if (string.IsNullOrWhiteSpace(manifest.ModuleId) || !IdPattern.IsMatch(manifest.ModuleId)) throw new InvalidDataException("Ongeldige module-ID.");
            if (string.IsNullOrWhiteSpace(manifest.DisplayName)) throw new InvalidDataException("Modulenaam ontbreekt.");
            Version version;
            if (!Version.TryParse(manifest.Version, out version) || version.Build < 0) throw new InvalidDataException("Ongeldige moduleversie.");
            if (!Version.TryParse(manifest.MinimumHubVersion, out version) || version.Build < 0) throw new InvalidDataException("Ongeldige minimale HUB-versie.");
            if (!string.Equals(manifest.PackageType, "module", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dit pakket is geen module.");
            // GetFileName returning the input unchanged means the name has no directory part.
            if (Path.GetFileName(manifest.EntryAssembly) != manifest.EntryAssembly || !manifest.EntryAssembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ongeldige entry assembly.");
            var root = EnsureTrailingSeparator(Path.GetFullPath(moduleDirectory));
            var assembly = Path.GetFullPath(Path.Combine(moduleDirectory, manifest.EntryAssembly));
            // The trailing separator stops a sibling folder such as 'mods2' from passing as inside
            // 'mods'.
            if (!assembly.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("De assembly valt buiten de modulemap.");
            if (!File.Exists(assembly)) throw new FileNotFoundException("De module-assembly ontbreekt.", assembly);
        }
        /// <summary>
        /// Unlike HubUpdateManager.SafeChildPath, this runs no text checks on the child and relies
        /// only on the resolved-path prefix test.
        /// </summary>
        public static string SafeChildPath(string root, string child)
        {
            var rootFull = EnsureTrailingSeparator(Path.GetFullPath(root));
            var full = Path.GetFullPath(Path.Combine(root, child));
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pad valt buiten de toegestane modulemap.");
            return full;
        }
        /// <summary>
        /// Uses the platform separator, where HubUpdateManager appends a backslash.
        /// </summary>
        private static string EnsureTrailingSeparator(string value) { return value.EndsWith(Path.DirectorySeparatorChar.ToString()) ? value : value + Path.DirectorySeparatorChar; }
    }
}
