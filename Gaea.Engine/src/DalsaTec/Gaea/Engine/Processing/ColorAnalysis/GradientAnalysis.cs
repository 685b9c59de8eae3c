using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Services.IO;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Holds the analysis results for a single gradient, including perceptual category percentages,
/// terrain presence scores, visual properties, and directional characteristics.
/// </summary>
/// <remarks>
/// Serialized using short property names.
/// </remarks>
public sealed record GradientAnalysis
{
    /// <summary>
    /// Percentage of the gradient belonging to each perceptual color category.
    /// </summary>
    /// <remarks>
    /// Serialized as <c>"c"</c>.
    /// </remarks>
    [JsonProperty( "c" )]
    public IReadOnlyDictionary<string, double> Categories { get; init; }

    /// <summary>
    /// Presence scores for terrain types.
    /// </summary>
    /// <remarks>
    /// Serialized as <c>"p"</c>.
    /// </remarks>
    [JsonProperty( "p" )]
    public PresenceScores Presence { get; init; }

    /// <summary>
    /// Continuous visual properties of the gradient.
    /// </summary>
    /// <remarks>
    /// Serialized as <c>"v"</c> (visual).
    /// </remarks>
    [JsonProperty( "v" )]
    public GradientProperties Properties { get; init; }

    /// <summary>
    /// Directional luminance characteristics.
    /// </summary>
    /// <remarks>
    /// Serialized as <c>"d"</c> (direction).
    /// </remarks>
    [JsonProperty( "d" )]
    public GradientDirection Direction { get; init; }

    /// <summary>
    /// The dominant color names, ranked by coverage.
    /// </summary>
    /// <remarks>
    /// Serialized as <c>"dc"</c>.
    /// </remarks>
    [JsonProperty( "dc" )]
    public IReadOnlyList<string> DominantColors { get; init; }

    /// <summary>
    /// The dominant colors with their coverage percentages, ranked by coverage.
    /// </summary>
    /// <remarks>
    /// Serialized as <c>"dd"</c> (dominant details).
    /// </remarks>
    [JsonProperty( "dd" )]
    public IReadOnlyList<DominantColor> DominantColorDetails { get; init; }

    /// <summary>
    /// The LAB color values that were analyzed.
    /// </summary>
    /// <remarks>
    /// Serialized as <c>"s"</c> (samples).
    /// </remarks>
    [JsonProperty( "s" )]
    public IReadOnlyList<GradientSample> Samples { get; init; }
}
