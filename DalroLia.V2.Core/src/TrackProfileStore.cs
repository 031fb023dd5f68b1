/*
 * Builds a track profile snapshot for a detected track, preferring a matching JSON profile from
 * the user's Config/TrackProfiles folder and otherwise using the live-detected values. Resolve
 * normalizes the identifiers, FindConfigured scans up to 256 files and returns the first whose
 * normalized identifier and layout match, and ToSnapshot copies it through range checks and text
 * trimming. Numeric fields that fail validation become null or are dropped, and text fields are
 * made single-line and length-capped. Unreadable or malformed files are skipped without error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Core {
    public sealed class TrackProfileStore {
        /// <summary>
        /// Per-file size cap; it also serves as the serializer's MaxJsonLength.
        /// </summary>
        private const int MaximumProfileBytes = 262144;
        private const int MaximumProfiles = 256;
        /// <summary>
        /// Entries read per zone list; fuel references use their own limit of 64.
        /// </summary>
        private const int MaximumZones = 128;
        private readonly string _directory;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaximumProfileBytes };

        public TrackProfileStore(string userRoot) {
            if (string.IsNullOrWhiteSpace(userRoot)) throw new ArgumentNullException("userRoot");
            // Whitespace-only roots are rejected as well; the full path is fixed at construction.
            _directory = Path.Combine(Path.GetFullPath(userRoot), "Config", "TrackProfiles");
        }

        /// <summary>
        /// A matching configured profile wins entirely over the detected length and sector count;
        /// only an empty DisplayName is filled from displayName. Source records which path was
        /// taken.
        /// </summary>
        public ModuleTrackProfileSnapshot Resolve(string identifier, string displayName, string layoutIdentifier, double? detectedLengthMetres, int? detectedSectorCount) {
            var normalized = NormalizeIdentifier(identifier);
            var configured = FindConfigured(normalized, NormalizeIdentifier(layoutIdentifier));
            if (configured != null) {
                configured.Source = "DalroLia-configuratie";
                if (string.IsNullOrWhiteSpace(configured.DisplayName)) configured.DisplayName = SafeText(displayName, 120);
                return configured;
            }
            // Detected length is kept only for 100 to 50000 m and sector count for 1 to 20; lists
            // are empty, never null.
            return new ModuleTrackProfileSnapshot {
                Identifier = normalized,
                DisplayName = SafeText(displayName, 120),
                LayoutIdentifier = NormalizeIdentifier(layoutIdentifier),
                LengthMetres = ValidLength(detectedLengthMetres) ? detectedLengthMetres : (double?)null,
                SectorCount = ValidSectorCount(detectedSectorCount) ? detectedSectorCount : (int?)null,
                Source = "Live gedetecteerd",
                BrakeZones = new List<ModuleTrackZone>(),
                RejoinRiskZones = new List<ModuleTrackZone>(),
                LiftAndCoastZones = new List<ModuleTrackZone>(),
                FuelReferences = new List<ModuleTrackFuelReference>()
            };
        }

        private ModuleTrackProfileSnapshot FindConfigured(string identifier, string layoutIdentifier) {
            // An identifier that normalizes to empty never matches a file.
            if (string.IsNullOrEmpty(identifier) || !Directory.Exists(_directory)) return null;
            string[] files;
            try {
                // Which 256 files are read depends on the file system's enumeration order.
                files = Directory.EnumerateFiles(_directory, "*.json", SearchOption.TopDirectoryOnly).Take(MaximumProfiles).ToArray();
            } catch (Exception) {
                return null;
            }
            foreach (var file in files) {
                // Any read or parse error skips only this file.
                try {
                    var info = new FileInfo(file);
                    // Empty files and files over 256 KiB are skipped before reading.
                    if (info.Length <= 0 || info.Length > MaximumProfileBytes) continue;
                    var document = _json.Deserialize<TrackProfileDocument>(File.ReadAllText(file, Encoding.UTF8));
                    if (document == null || !string.Equals(NormalizeIdentifier(document.identifier), identifier, StringComparison.Ordinal)) continue;
                    var documentLayout = NormalizeIdentifier(document.layoutIdentifier);
                    // A profile without a layout matches any layout; one with a layout must equal
                    // the requested normalized layout, so an empty request never matches it.
                    if (!string.IsNullOrEmpty(documentLayout) && !string.Equals(documentLayout, layoutIdentifier, StringComparison.Ordinal)) continue;
                    return ToSnapshot(document);
                } catch (Exception) {
                }
            }
            return null;
        }

        private static ModuleTrackProfileSnapshot ToSnapshot(TrackProfileDocument value) {
            return new ModuleTrackProfileSnapshot {
                Identifier = NormalizeIdentifier(value.identifier),
                DisplayName = SafeText(value.displayName, 120),
                LayoutIdentifier = NormalizeIdentifier(value.layoutIdentifier),
                LengthMetres = ValidLength(value.lengthMetres) ? value.lengthMetres : (double?)null,
                PitLaneLossSeconds = ValidNonNegative(value.pitLaneLossSeconds, 600) ? value.pitLaneLossSeconds : (double?)null,
                SectorCount = ValidSectorCount(value.sectorCount) ? value.sectorCount : (int?)null,
                MultiClassSuitable = value.multiClassSuitable,
                EnduranceSuitable = value.enduranceSuitable,
                Notes = SafeText(value.notes, 500),
                BrakeZones = Zones(value.brakeZones),
                RejoinRiskZones = Zones(value.rejoinRiskZones),
                LiftAndCoastZones = Zones(value.liftAndCoastZones),
                FuelReferences = FuelReferences(value.fuelReferences)
            };
        }

        private static IList<ModuleTrackZone> Zones(IList<TrackZoneDocument> values) {
            var result = new List<ModuleTrackZone>();
            if (values == null) return result;
            foreach (var value in values.Take(MaximumZones)) {
                // Both ends must lie in 0 to 100; start is not required to precede end, so 95 to 5
                // passes.
                if (value == null || !ValidPercent(value.startPercent) || !ValidPercent(value.endPercent)) continue;
                result.Add(new ModuleTrackZone {
                    Name = SafeText(value.name, 80),
                    StartPercent = value.startPercent.Value,
                    EndPercent = value.endPercent.Value,
                    Notes = SafeText(value.notes, 240)
                });
            }
            return result;
        }

        private static IList<ModuleTrackFuelReference> FuelReferences(IList<TrackFuelReferenceDocument> values) {
            var result = new List<ModuleTrackFuelReference>();
            if (values == null) return result;
            foreach (var value in values.Take(64)) {
                // litresPerLap must lie in 0 to 100; at most 64 entries are read.
                if (value == null || !ValidNonNegative(value.litresPerLap, 100)) continue;
                result.Add(new ModuleTrackFuelReference {
                    VehicleClass = SafeText(value.vehicleClass, 80),
                    LitresPerLap = value.litresPerLap.Value,
                    Notes = SafeText(value.notes, 240)
                });
            }
            return result;
        }

        /// <summary>
        /// Example: "Spa GP!" becomes "spa gp!", then "spa-gp-", then "spa-gp" after trimming. Null
        /// gives empty; truncation to 160 happens first; non-ASCII letters turn into hyphens.
        /// </summary>
        public static string NormalizeIdentifier(string value) {
            var text = SafeText(value, 160).ToLowerInvariant();
            text = Regex.Replace(text, "[^a-z0-9]+", "-").Trim('-');
            return text;
		}
		private static string SafeText(string value, int maximum) {
			// Null becomes empty; line breaks become spaces before trimming and cutting to maximum
			// characters.
			var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
			if (text.Length > maximum) return text.Substring(0, maximum);
			return text;
		}
		private static bool ValidPercent(double? value) { return ValidNonNegative(value, 100); }
		private static bool ValidLength(double? value) { return ValidNonNegative(value, 50000) && value.Value >= 100; }
		private static bool ValidSectorCount(int? value) { return value.HasValue && value.Value >= 1 && value.Value <= 20; }
		/// <summary>
		/// Rejects null, NaN, infinities, negatives and values above maximum; both bounds are
		/// inclusive.
		/// </summary>
		private static bool ValidNonNegative(double? value, double maximum) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0 && value.Value <= maximum; }
		/// <summary>
		/// Mirrors the profile JSON; nullable members keep a missing key null so validation rejects
		/// it instead of reading zero.
		/// </summary>
		private sealed class TrackProfileDocument {
			public string identifier { get; set; }
			public string displayName { get; set; }
			public string layoutIdentifier { get; set; }
			public double? lengthMetres { get; set; }
			public double? pitLaneLossSeconds { get; set; }
			public int? sectorCount { get; set; }
			public bool? multiClassSuitable { get; set; }
			public bool? enduranceSuitable { get; set; }
			public string notes { get; set; }
			public IList<TrackZoneDocument> brakeZones { get; set; }
			public IList<TrackZoneDocument> rejoinRiskZones { get; set; }
			public IList<TrackZoneDocument> liftAndCoastZones { get; set; }
			public IList<TrackFuelReferenceDocument> fuelReferences { get; set; }
		}
		private sealed class TrackZoneDocument {
			public string name { get; set; }
			public double? startPercent { get; set; }
			public double? endPercent { get; set; }
			public string notes { get; set; }
		}
		private sealed class TrackFuelReferenceDocument {
			public string vehicleClass { get; set; }
			public double? litresPerLap { get; set; }
			public string notes { get; set; }
		}
	}
}
