using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.ColorAnalysis
{
    /// <summary>
    /// Soft presence confidences for each gradient family.
    /// Values range from 0.0 to 1.0.
    /// </summary>
    public sealed record PresenceScores
    {
        public double Water { get; init; }
        public double Vegetation { get; init; }
        public double Sand { get; init; }
        public double SnowIce { get; init; }
        public double SoilClay { get; init; }
        public double MineralOre { get; init; }
        public double LavaHeat { get; init; }
    }

    /// <summary>
    /// Continuous perceptual properties (0.0 to 1.0).
    /// </summary>
    public sealed record GradientProperties
    {
        public double Warm { get; init; }
        public double Cool { get; init; }
        public double Contrast { get; init; }
        public double Saturation { get; init; }
        public double Brightness { get; init; }
        public double BrightnessRange { get; init; }
        public double NeutralCoverage { get; init; }
        public double ColorComplexity { get; init; }
        public double Smoothness { get; init; }
    }

    /// <summary>
    /// Directional brightness profile.
    /// </summary>
    public sealed record GradientDirection
    {
        public double DarkToLight { get; init; }
        public double LightToDark { get; init; }
        public double NonMonotonic { get; init; }
    }

    /// <summary>
    /// Aggregate color name and its coverage fraction.
    /// </summary>
    public sealed record DominantColor
    {
        /// <summary>
        /// This has no initializer, so it is null unless an initializer sets it.
        /// </summary>
        public string Name { get; init; }
        public double Coverage { get; init; }
    }

    /// <summary>
    /// A group of gradients that share the same content hash.
    /// </summary>
    public sealed record DuplicateGroup
    {
        /// <summary>
        /// Gets the content hash shared by the duplicated gradients.
        /// </summary>
        public string ContentHash { get; init; }

        /// <summary>
        /// Gets the indexes of the gradients that are duplicates of each other.
        /// </summary>
        public IReadOnlyList<int> Indices { get; init; }
    }
}

namespace DalsaTec.Gaea.ColorAnalysis
{
    /// <summary>
    /// Minimal Oklch color representation.
    /// L: Lightness (0.0 - 1.0)
    /// C: Chroma (0.0 - ~0.4)
    /// H: Hue (0 - 360 degrees)
    /// </summary>
    internal readonly record struct Oklch(double L, double C, double H);

    /// <summary>
    /// Numeric-range bucket for filtering gradient analysis results.
    /// Use the static presets (Low, Medium, High, Any) or the AtLeast/AtMost
    /// helpers to construct ranges.
    ///
    /// A null Minimum/Maximum means unbounded on that side. The default instance
    /// (Any) is "no filter" — every gradient passes.
    /// </summary>
    public readonly record struct ScoreRange(double? Minimum, double? Maximum)
    {
        // Presets — thresholds for "Low / Medium / High" filter buckets
        public static ScoreRange Any => default;
        /// <summary>
        /// Neighbouring presets share their edge values, so the buckets overlap at 0.33 and 0.67
        /// and do not partition the range.
        /// </summary>
        public static ScoreRange Low => new ScoreRange(0.0, 0.33);
        public static ScoreRange Medium => new ScoreRange(0.33, 0.67);
        public static ScoreRange High => new ScoreRange(0.67, 1.0);

        /// <summary>
        /// True when this range is unbounded on both sides (filter is inactive).
        /// </summary>
        public bool IsAny => !Minimum.HasValue && !Maximum.HasValue;

        /// <summary>
        /// Returns true when <paramref name="value"/> falls inside this range.
        /// Also returns true for Any (unbounded matches everything).
        /// </summary>
        public bool Contains(double value) => Contains(value, 0.0);

        /// <summary>
        /// Returns true when <paramref name="value"/> falls inside this range
        /// optionally expanded by a fuzziness factor. Fuzziness shifts the
        /// bucket edges outward by up to 0.2, clamped to the 0..1 interval.
        /// </summary>
        public bool Contains(double value, double fuzziness)
        {
            // Any returns before the bounds are read, so it matches every value, including ones
            // outside 0..1 and NaN.
            if (IsAny) return true;

            // Fuzziness is clamped to 0..1 and scaled by 0.2, so each edge widens by at most 0.2;
            // e.g. Medium with fuzziness 0.5 widens by 0.1 to 0.23..0.77.
            double fz = Math.Clamp(fuzziness, 0, 1) * 0.2;
            // A missing Minimum counts as 0, and the widened lower edge is clamped so it never
            // goes below 0.
            double lo = Math.Max(0, Minimum.GetValueOrDefault() - fz);
            // A missing Maximum counts as 1, so AtLeast ranges stop at 1; the widened upper edge
            // never goes above 1.
            double hi = Math.Min(1, Maximum.GetValueOrDefault(1) + fz);

            // Both edges are inclusive, so a value on a shared boundary such as 0.33 matches both
            // Low and Medium. Values outside 0..1 never match a bounded range, even with
            // fuzziness.
            return value >= lo && value <= hi;
        }

        /// <summary>
        /// Creates a range with a lower bound only (e.g. AtLeast(0.5) matches 0.5 through 1.0).
        /// </summary>
        public static ScoreRange AtLeast(double minimum) => new ScoreRange(minimum, null);

        /// <summary>
        /// Creates a range with an upper bound only (e.g. AtMost(0.5) matches 0.0 through 0.5).
        /// </summary>
        public static ScoreRange AtMost(double maximum) => new ScoreRange(null, maximum);
    }

    /// <summary>
    /// Metadata about the analyzer version.
    /// </summary>
    internal static class AnalyzerInfo
    {
        public const string Version = "1.4.0";
    }

    /// <summary>
    /// The possible per-pixel color names.
    /// </summary>
    internal enum GradientColorName : byte
    {
        /// <summary>
        /// The underlying type is byte, so the values must stay within 0..255. Members after
        /// Unknown number on in declared order, so inserting or reordering names shifts every later
        /// value.
        /// </summary>
        Unknown = 0,
        Black, White, Gray,
        Brown, Beige,
        Red, Orange, Yellow, Olive,
        Green, Teal,
        Blue, Purple, Pink,
        Neutral
    }

    /// <summary>
    /// How to sort gradient analysis results.
    /// </summary>
    public enum GradientSort
    {
        /// <summary>
        /// Original comes first, so it is value 0 and the default for an unset GradientSort.
        /// </summary>
        Original,
        BestMatch,
        Warmest,
        Coolest,
        Darkest,
        Lightest,
        HighestContrast,
        MostSaturated,
        MostNeutral,
        MostVegetation,
        MostWater,
        MostComplex
    }
}
