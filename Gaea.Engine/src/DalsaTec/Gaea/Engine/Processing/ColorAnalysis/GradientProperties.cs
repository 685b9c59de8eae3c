namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Continuous visual properties of a gradient.
/// </summary>
public sealed record GradientProperties
{
    /// <summary>
    /// Warmth of the gradient.
    /// </summary>
    public double Warm { get; init; }

    /// <summary>
    /// Coolness of the gradient.
    /// </summary>
    public double Cool { get; init; }

    /// <summary>
    /// Contrast of the gradient.
    /// </summary>
    public double Contrast { get; init; }

    /// <summary>
    /// Saturation of the gradient.
    /// </summary>
    public double Saturation { get; init; }

    /// <summary>
    /// Lightness of the gradient.
    /// </summary>
    public double Brightness { get; init; }

    /// <summary>
    /// Range of lightness across the gradient.
    /// </summary>
    public double BrightnessRange { get; init; }

    /// <summary>
    /// Neutral color coverage.
    /// </summary>
    public double NeutralCoverage { get; init; }

    /// <summary>
    /// Color complexity of the gradient.
    /// </summary>
    public double ColorComplexity { get; init; }

    /// <summary>
    /// Smoothness of the gradient.
    /// </summary>
    public double Smoothness { get; init; }
}
