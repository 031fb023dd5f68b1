/*
 * Builds the default iFlags studio profile and sanitizes profiles from outside, so a stored
 * profile always has the same seven effects in a fixed order. It also guarantees a known layout
 * mode, #RRGGBB colours, and '#'/'.' patterns with one character per matrix pixel. Defaults reads
 * three parallel arrays by index and derives the non-idle patterns by rendering each effect
 * offline. Sanitize indexes the input effects by trimmed id, then walks the defaults in order and
 * takes each field from the matching input only when that field is valid. Clone returns a
 * sanitized copy whose effect list is writable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.IFlags {
    public static class IFlagsStudioSafety {
        public const string Dual = "dual";
        public const string SingleLeft = "single-left";
        public const string SingleRight = "single-right";
        /// <summary>
        /// EffectIds, DisplayNames and Colors are parallel: index i of each describes one effect.
        /// Defaults indexes all three by the length of EffectIds, so they must keep the same length
        /// and order.
        /// </summary>
        private static readonly string[] EffectIds = {
            "idle", "red", "yellow", "blue", "green", "pit-limiter", "spotter"
        };
        private static readonly string[] DisplayNames = {
            "Rustbeeld", "Rode vlag", "Gele vlag", "Blauwe vlag",
            "Groene vlag", "Pitlimiter", "Spotter"
        };
        private static readonly string[] Colors = {
            "#7CFC00", "#FF0000", "#FFFF00", "#0080FF",
            "#00FF40", "#006CFF", "#B026FF"
        };
        /// <summary>
        /// The idle patterns are fixed strings rather than rendered ones, with one character per
        /// pixel: '#' is lit and '.' is off.
        /// </summary>
        private const string IdleLeft =
            "########................################................########";
        private const string IdleRight =
            "#..##..##..##..##..##..##..##..##..##..##..##..##..##..##..##..#";

        public static IFlagsStudioProfile Defaults() {
            var effects = new List<IFlagsStudioEffect>();
            for (var index = 0; index < EffectIds.Length; index++) {
                var id = EffectIds[index];
                effects.Add(new IFlagsStudioEffect {
                    EffectId = id,
                    DisplayName = DisplayNames[index],
                    ColorHex = Colors[index],
                    LeftPattern = DefaultPattern(id, true),
                    RightPattern = DefaultPattern(id, false)
                });
            }
            // The read-only wrapper keeps callers from changing the effect list; Clone is the way
            // to get a writable one.
            return new IFlagsStudioProfile { LayoutMode = Dual, Effects = effects.AsReadOnly() };
        }

        public static IFlagsStudioProfile Sanitize(IFlagsStudioProfile input) {
            var defaults = Defaults();
            // A null input is handled like one with no fields set, so its layout becomes dual.
            var layout = NormalizeLayout(input == null ? null : input.LayoutMode);
            var source = new Dictionary<string, IFlagsStudioEffect>(StringComparer.OrdinalIgnoreCase);
            if (input != null && input.Effects != null) {
                foreach (var effect in input.Effects) {
                    // Entries with null or blank ids are dropped, and after trimming the first
                    // entry for an id wins. The lookup ignores case, so "Red" matches "red".
                    if (effect != null && !string.IsNullOrWhiteSpace(effect.EffectId) &&
                        !source.ContainsKey(effect.EffectId.Trim())) {
                        source.Add(effect.EffectId.Trim(), effect);
                    }
                }
            }

            var effects = new List<IFlagsStudioEffect>();
            // Ids and order come only from the defaults. Unknown input ids are discarded, missing
            // ones get default values, and display names always come from the defaults.
            foreach (var def in defaults.Effects) {
                IFlagsStudioEffect candidate;
                source.TryGetValue(def.EffectId, out candidate);
                effects.Add(new IFlagsStudioEffect {
                    EffectId = def.EffectId,
                    DisplayName = def.DisplayName,
                    ColorHex = IsColor(candidate == null ? null : candidate.ColorHex)
                        ? candidate.ColorHex.ToUpperInvariant() : def.ColorHex,
                    LeftPattern = IsPattern(candidate == null ? null : candidate.LeftPattern)
                        ? candidate.LeftPattern : def.LeftPattern,
                    RightPattern = IsPattern(candidate == null ? null : candidate.RightPattern)
                        ? candidate.RightPattern : def.RightPattern
                });
            }
            return new IFlagsStudioProfile { LayoutMode = layout, Effects = effects.AsReadOnly() };
        }

        /// <summary>
        /// Cloning goes through Sanitize first, so the copy is also cleaned. The result holds a
        /// plain List instead of the read-only wrapper Sanitize returns.
        /// </summary>
        public static IFlagsStudioProfile Clone(IFlagsStudioProfile profile) {
            var clean = Sanitize(profile);
            var effects = new List<IFlagsStudioEffect>();
            foreach (var effect in clean.Effects) {
                effects.Add(new IFlagsStudioEffect {
                    EffectId = effect.EffectId,
                    DisplayName = effect.DisplayName,
                    ColorHex = effect.ColorHex,
                    LeftPattern = effect.LeftPattern,
                    RightPattern = effect.RightPattern
                });
            }
            return new IFlagsStudioProfile { LayoutMode = clean.LayoutMode, Effects = effects };
        }

        public static bool IsPattern(string value) {
            // The length must equal IFlagsMatrixFrame.PixelCount exactly, and only '#' and '.' are
            // allowed, so spaces or any other characters fail.
            if (string.IsNullOrEmpty(value) || value.Length != IFlagsMatrixFrame.PixelCount) {
                return false;
            }
            foreach (var character in value) {
                if (character != '#' && character != '.') {
                    return false;
                }
            }
            return true;
        }

        public static bool IsColor(string value) {
            // Only the #RRGGBB form is accepted, with hex digits in either case. For example,
            // "#0080ff" passes, while "#08F" and "0080FF" fail.
            if (string.IsNullOrWhiteSpace(value) || value.Length != 7 || value[0] != '#') {
                return false;
            }
            for (var index = 1; index < value.Length; index++) {
                var character = char.ToUpperInvariant(value[index]);
                if ((character < '0' || character > '9') && (character < 'A' || character > 'F')) {
                    return false;
                }
            }
            return true;
        }

        public static string NormalizeLayout(string value) {
            // The value is trimmed and lower-cased, so " Single-Left " becomes "single-left". Null
            // and every other value, including "dual", yield Dual.
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == SingleLeft || normalized == SingleRight) {
                return normalized;
            }
            return Dual;
        }

        private static string DefaultPattern(string effectId, bool left) {
            if (effectId == "idle") {
                return left ? IdleLeft : IdleRight;
            }
            // A non-idle effect is rendered for the chosen side and each pixel is mapped to a
            // character. A pixel becomes '.' only when red, green and blue are all zero, so any
            // colour counts as lit.
            var frame = IFlagsOfflineEffectRenderer.Render(
                effectId, left ? IFlagsLogicalSide.Left : IFlagsLogicalSide.Right);
            var builder = new StringBuilder(IFlagsMatrixFrame.PixelCount);
            foreach (var pixel in frame.Pixels) {
                builder.Append(pixel.Red == 0 && pixel.Green == 0 && pixel.Blue == 0 ? '.' : '#');
            }
            return builder.ToString();
        }
    }
}
