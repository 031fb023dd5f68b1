/*
 * Turns a set of active effect IDs into one 8×8 RGB frame for an offline display.
 * IFlagsOfflineController.Resolve checks each ID against a fixed list, picks the highest-priority
 * definition from IFlagsSafetyPolicy, and uses its animation speed to blink it on or off. For the
 * visible phase, IFlagsOfflineEffectRenderer turns a 64-character '#'/'.' pattern into an
 * IFlagsMatrixFrame in the effect's color. IFlagsOfflineRouter separately maps a logical side to
 * matrix 1 or 2, with an optional swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroLia.V2.IFlags
{
    public sealed class IFlagsRgb
    {
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }

        public IFlagsRgb(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }
    }

    /// <summary>
    /// Holds exactly 64 non-null pixels, fixed once the constructor finishes.
    /// </summary>
    public sealed class IFlagsMatrixFrame
    {
        public const int Width = 8;
        public const int Height = 8;
        public const int PixelCount = Width * Height;

        private readonly IList<IFlagsRgb> _pixels;
        public IList<IFlagsRgb> Pixels { get { return _pixels; } }

        public IFlagsMatrixFrame(IEnumerable<IFlagsRgb> pixels)
        {
            if (pixels == null) throw new ArgumentNullException("pixels");
            // The input is copied first so it is enumerated only once and later changes to the
            // caller's collection cannot reach the frame.
            var copy = new List<IFlagsRgb>(pixels);
            if (copy.Count != PixelCount) throw new ArgumentException("Een iFlag-frame moet exact 64 pixels bevatten.", "pixels");
            if (copy.Contains(null)) throw new ArgumentException("Een iFlag-frame mag geen lege pixels bevatten.", "pixels");
            // The read-only wrapper makes Add, Remove and index assignment on Pixels throw, so a
            // built frame keeps its 64 pixels.
            _pixels = copy.AsReadOnly();
        }

        /// <summary>
        /// Each of the 64 pixels is its own IFlagsRgb instance with the same color. Solid(0, 0, 0)
        /// is the all-dark frame used for "no effect" and for the hidden blink phase.
        /// </summary>
        public static IFlagsMatrixFrame Solid(byte red, byte green, byte blue)
        {
            var pixels = new List<IFlagsRgb>(PixelCount);
            for (var i = 0; i < PixelCount; i++) pixels.Add(new IFlagsRgb(red, green, blue));
            return new IFlagsMatrixFrame(pixels);
        }
    }

    /// <summary>
    /// The constructor is internal and rejects any matrix number other than 1 or 2.
    /// </summary>
    public sealed class IFlagsMatrixRoute
    {
        public IFlagsLogicalSide LogicalSide { get; private set; }
        public int MatrixNumber { get; private set; }

        internal IFlagsMatrixRoute(IFlagsLogicalSide logicalSide, int matrixNumber)
        {
            if (matrixNumber != 1 && matrixNumber != 2) throw new ArgumentOutOfRangeException("matrixNumber", "Alleen Matrix 1 en Matrix 2 zijn toegestaan.");
            LogicalSide = logicalSide;
            MatrixNumber = matrixNumber;
        }
    }

    public static class IFlagsOfflineRouter
    {
        /// <summary>
        /// Left is matrix 1 and any other side is matrix 2. When swapSides is set, 3 - n exchanges
        /// them.
        /// </summary>
        public static IFlagsMatrixRoute Resolve(IFlagsLogicalSide logicalSide, bool swapSides)
        {
            var nativeMatrix = logicalSide == IFlagsLogicalSide.Left ? 1 : 2;
            // Example: Left gives native 1, and with the swap 3 - 1 = 2. Without the swap it stays
            // 1.
            var routedMatrix = swapSides ? 3 - nativeMatrix : nativeMatrix;
            return new IFlagsMatrixRoute(logicalSide, routedMatrix);
        }
    }

    public static class IFlagsOfflineEffectRenderer
    {
        private const string YellowPattern =
            "##..##..#..##..#..##..##.##..##.##..##..#..##..#..##..##.##..##.";
        private const string BluePattern =
            "##...##.##...##..##...##.##...##..##...#..##...##..##...#..##...";
        private const string RedPattern =
            "################################################################";
        private const string GreenPattern =
            "...##.....####...######.########...##......##......##......##...";
        private const string PitPattern =
            "##..##..##..##....##..##..##..####..##..##..##....##..##..##..##";
        private const string SpotterLeftPattern =
            "...#......##.....###....####.....###......##.......#............";
        private const string SpotterRightPattern =
            "....#.......##......###.....####....###.....##......#...........";

        /// <summary>
        /// The ID is trimmed and lower-cased before matching, so " Red " renders the same as "red".
        /// Blank or unmatched IDs throw.
        /// </summary>
        public static IFlagsMatrixFrame Render(string effectId, IFlagsLogicalSide logicalSide)
        {
            if (string.IsNullOrWhiteSpace(effectId)) throw new ArgumentException("Een effect-ID is verplicht.", "effectId");

            switch (effectId.Trim().ToLowerInvariant())
            {
                case "yellow": return RenderPattern(YellowPattern, 255, 255, 0);
                case "blue": return RenderPattern(BluePattern, 0, 128, 255);
                case "red": return RenderPattern(RedPattern, 255, 0, 0);
                case "green": return RenderPattern(GreenPattern, 0, 255, 64);
                case "pit-limiter": return RenderPattern(PitPattern, 0, 108, 255);
                // Only the spotter effect depends on the side, by choosing between two mirrored
                // patterns. The other effects ignore logicalSide.
                case "spotter": return RenderPattern(logicalSide == IFlagsLogicalSide.Left ? SpotterLeftPattern : SpotterRightPattern, 176, 38, 255);
                default: throw new ArgumentOutOfRangeException("effectId", "Onbekend offline iFlags-effect: " + effectId);
            }
        }

        private static IFlagsMatrixFrame RenderPattern(string pattern, byte red, byte green, byte blue)
        {
            // The pattern length is checked on every render, so a wrong constant fails here rather
            // than later inside the frame constructor.
            if (pattern.Length != IFlagsMatrixFrame.PixelCount) throw new InvalidOperationException("Het ingebouwde iFlags-patroon bevat niet exact 64 pixels.");
            var pixels = new List<IFlagsRgb>(IFlagsMatrixFrame.PixelCount);
            foreach (var marker in pattern)
            {
                // '#' takes the effect color and '.' is black. Any other character throws, so each
                // pattern must contain only these two markers.
                if (marker == '#') pixels.Add(new IFlagsRgb(red, green, blue));
                else if (marker == '.') pixels.Add(new IFlagsRgb(0, 0, 0));
                else throw new InvalidOperationException("Het ingebouwde iFlags-patroon bevat een ongeldig teken.");
            }
            return new IFlagsMatrixFrame(pixels);
        }
    }

    /// <summary>
    /// Result of a controller resolve. IsVisiblePhase is false both for the dark blink phase and
    /// for the "none" result.
    /// </summary>
    public sealed class IFlagsResolvedFrame
    {
        public string EffectId { get; private set; }
        public int Priority { get; private set; }
        public bool IsVisiblePhase { get; private set; }
        public IFlagsMatrixFrame Frame { get; private set; }

        internal IFlagsResolvedFrame(string effectId, int priority, bool isVisiblePhase, IFlagsMatrixFrame frame)
        {
            EffectId = effectId;
            Priority = priority;
            IsVisiblePhase = isVisiblePhase;
            Frame = frame;
        }
    }

    public static class IFlagsOfflineController
    {
        /// <summary>
        /// Only these IDs are accepted. Defined effects missing from this list, such as "idle",
        /// "engine-start" and "engine-off", are rejected even though they have priorities.
        /// </summary>
        private static readonly string[] RenderableEffects = new[] { "green", "blue", "pit-limiter", "yellow", "spotter", "red" };

        public static IFlagsResolvedFrame Resolve(IEnumerable<string> activeEffectIds, IFlagsLogicalSide logicalSide, int animationTick)
        {
            if (activeEffectIds == null) throw new ArgumentNullException("activeEffectIds");
            if (animationTick < 0) throw new ArgumentOutOfRangeException("animationTick", "De offline animatieteller mag niet negatief zijn.");

            // The lookup is case-insensitive, and the definitions are rebuilt on every call.
            var knownEffects = IFlagsSafetyPolicy.CreateDefaultEffects().ToDictionary(item => item.EffectId, item => item, StringComparer.OrdinalIgnoreCase);
            IFlagsEffectDefinition selected = null;
            foreach (var effectId in activeEffectIds)
            {
                if (string.IsNullOrWhiteSpace(effectId)) throw new ArgumentException("Een actieve effect-ID mag niet leeg zijn.", "activeEffectIds");
                var normalized = effectId.Trim().ToLowerInvariant();
                // A blank or unlisted ID throws instead of being skipped, so one bad entry fails
                // the whole resolve.
                if (!RenderableEffects.Contains(normalized, StringComparer.OrdinalIgnoreCase)) throw new ArgumentOutOfRangeException("activeEffectIds", "Onbekend of nog niet vrijgegeven iFlags-effect: " + effectId);
                var candidate = knownEffects[normalized];
                // Only a strictly higher priority replaces the current choice, so repeated IDs
                // have no effect.
                if (selected == null || candidate.Priority > selected.Priority) selected = candidate;
            }

            // An empty input gives the "none" result with priority 0 and a dark frame.
            if (selected == null) return new IFlagsResolvedFrame("none", 0, false, IFlagsMatrixFrame.Solid(0, 0, 0));

            // AnimationSpeed is clamped to 1..10, so the interval is 1..10 ticks and never zero.
            // Example: speed 6 gives 5 ticks, and spotter's speed 8 gives 3 ticks.
            var intervalTicks = 11 - selected.AnimationSpeed;
            // With a 5-tick interval, ticks 0–4 are visible, 5–9 are dark and 10–14 are visible
            // again. Negative ticks are rejected earlier, which keeps the division and modulo
            // non-negative.
            var visible = animationTick / intervalTicks % 2 == 0;
            var frame = visible ? IFlagsOfflineEffectRenderer.Render(selected.EffectId, logicalSide) : IFlagsMatrixFrame.Solid(0, 0, 0);
            return new IFlagsResolvedFrame(selected.EffectId, selected.Priority, visible, frame);
        }

        /// <summary>
        /// The checks run in the same order as the default priorities of these six effects, from
        /// red (100) down to green (20). The result is "none" if no flag is set.
        /// </summary>
        public static string SelectEffectId(bool red, bool spotter, bool yellow, bool pitLimiter, bool blue, bool green)
        {
            if (red) return "red";
            if (spotter) return "spotter";
            if (yellow) return "yellow";
            if (pitLimiter) return "pit-limiter";
            if (blue) return "blue";
            if (green) return "green";
            return "none";
        }
    }

    /// <summary>
    /// Mutable holder. Clamping is applied only when a definition is built through
    /// IFlagsSafetyPolicy.Effect.
    /// </summary>
    public sealed class IFlagsEffectDefinition
    {
        public string EffectId { get; set; }
        public int Priority { get; set; }
        public int AnimationSpeed { get; set; }
    }

    public static class IFlagsSafetyPolicy
    {
        /// <summary>
        /// Each clamp limits a value to an inclusive range. For brightness, 150 becomes 100 and 0
        /// becomes 10.
        /// </summary>
        public static int ClampBrightness(int value) { return Math.Max(10, Math.Min(100, value)); }
        public static int ClampAnimationSpeed(int value) { return Math.Max(1, Math.Min(10, value)); }
        public static int ClampPriority(int value) { return Math.Max(1, Math.Min(100, value)); }

        /// <summary>
        /// A new read-only list is returned on each call, with one entry per ID and no two entries
        /// sharing a priority.
        /// </summary>
        public static IList<IFlagsEffectDefinition> CreateDefaultEffects()
        {
            return new List<IFlagsEffectDefinition>
            {
                Effect("idle", 1, 3),
                Effect("green", 20, 6),
                Effect("blue", 50, 6),
                Effect("pit-limiter", 60, 6),
                Effect("yellow", 70, 6),
                Effect("spotter", 75, 8),
                Effect("engine-start", 85, 7),
                Effect("engine-off", 90, 6),
                Effect("red", 100, 6)
            }.AsReadOnly();
        }

        private static IFlagsEffectDefinition Effect(string effectId, int priority, int animationSpeed)
        {
            // Priority and speed go through the clamps, so values outside 1..100 and 1..10 are
            // pulled to the nearest bound.
            return new IFlagsEffectDefinition { EffectId = effectId, Priority = ClampPriority(priority), AnimationSpeed = ClampAnimationSpeed(animationSpeed) };
        }
    }
}
