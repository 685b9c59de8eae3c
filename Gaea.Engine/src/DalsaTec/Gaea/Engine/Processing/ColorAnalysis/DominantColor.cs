namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// A dominant color name and its coverage percentage within the gradient.
/// </summary>
public sealed record DominantColor
{
    /// <summary>
    /// The color category name.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// The percentage of the gradient matching this color.
    /// </summary>
    public double Coverage { get; init; }
}
