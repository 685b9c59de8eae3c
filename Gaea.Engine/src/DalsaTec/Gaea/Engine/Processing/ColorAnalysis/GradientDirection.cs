namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Directional luminance characteristics of a gradient.
/// </summary>
public sealed record GradientDirection
{
    /// <summary>
    /// How strongly the gradient runs from dark to light.
    /// </summary>
    public double DarkToLight { get; init; }

    /// <summary>
    /// How strongly the gradient runs from light to dark.
    /// </summary>
    public double LightToDark { get; init; }

    /// <summary>
    /// Measures how much the gradient deviates from a monotonic lightness path.
    /// </summary>
    public double NonMonotonic { get; init; }
}
