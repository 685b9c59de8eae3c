/*
 * Immutable result records for one analyzed gradient, filled in by
 * GradientFeatureExtractor.Analyze. A GradientAnalysis gathers theme presence scores, global color
 * properties, lightness direction, up to three dominant colors and a fixed-length Oklab resample
 * used for similarity comparison.
 */
namespace DalsaTec.Gaea.ColorAnalysis;

/// <summary>
/// Coverage is the bucket's average match over all stops, clamped to 0..1 and rounded to four
/// decimals; the fallback entry named neutral carries exactly 1.
/// </summary>
public sealed record DominantColor
{
    public required string Name { get; init; }
    public required double Coverage { get; init; }
}

public sealed record PresenceScores
{
    public required double Water { get; init; }
    public required double Vegetation { get; init; }
    public required double Sand { get; init; }
    public required double SnowIce { get; init; }
    public required double SoilClay { get; init; }
    public required double MineralOre { get; init; }
    public required double LavaHeat { get; init; }
}

public sealed record GradientProperties
{
    public required double Warm { get; init; }
    public required double Cool { get; init; }
    public required double Contrast { get; init; }
    public required double Saturation { get; init; }
    public required double Brightness { get; init; }
    public required double BrightnessRange { get; init; }
    public required double NeutralCoverage { get; init; }
    public required double ColorComplexity { get; init; }
    public required double Smoothness { get; init; }
}

public sealed record GradientDirection
{
    /// <summary>
    /// The extractor takes DarkToLight and LightToDark from the positive and negative parts of one
    /// correlation, so at most one of them is nonzero.
    /// </summary>
    public required double DarkToLight { get; init; }
    public required double LightToDark { get; init; }
    public required double NonMonotonic { get; init; }
}

/// <summary>
/// An Oklab resample of the original gradient.
/// </summary>
public readonly record struct GradientSample(
    double L,
    double A,
    double B);

public sealed record GradientAnalysis
{
    public required int Index { get; init; }
    public required string ContentHash { get; init; }
    /// <summary>
    /// Counts the stops of the source gradient, not the entries in Samples.
    /// </summary>
    public required int StopCount { get; init; }
    public required IReadOnlyDictionary<string, double> Categories { get; init; }
    public required PresenceScores Presence { get; init; }
    public required GradientProperties Properties { get; init; }
    public required GradientDirection Direction { get; init; }
    public required IReadOnlyList<string> DominantColors { get; init; }
    public required IReadOnlyList<DominantColor> DominantColorDetails { get; init; }
    public required IReadOnlyList<GradientSample> Samples { get; init; }
}
