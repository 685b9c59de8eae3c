/*
 * Holds the results of analysing one gradient's colors as an immutable record whose seven values
 * can be set only during initialization and are read through get-only accessors. Each property is
 * tagged with a one- or two-letter JSON key, so Newtonsoft.Json writes and reads compact names
 * rather than the property names. Every value is nullable, so an analysis with some parts absent
 * is still a valid instance.
 */
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed record GradientAnalysis
{
    private readonly IReadOnlyDictionary<string, double>? m_categories;
    private readonly PresenceScores? m_presence;
    private readonly GradientProperties? m_properties;
    private readonly GradientDirection? m_direction;
    private readonly IReadOnlyList<string>? m_dominantColors;
    private readonly IReadOnlyList<DominantColor>? m_dominantColorDetails;
    private readonly IReadOnlyList<GradientSample>? m_samples;

    /// <summary>
    /// Deserialization matches these short keys, so changing one stops already saved data from
    /// filling that property.
    /// </summary>
    [JsonProperty("c")]
    public IReadOnlyDictionary<string, double>? Categories
    {
        get => m_categories;

        init => m_categories = value;
    }

    [JsonProperty("p")]
    public PresenceScores? Presence
    {
        get => m_presence;

        init => m_presence = value;
    }

    [JsonProperty("v")]
    public GradientProperties? Properties
    {
        get => m_properties;

        init => m_properties = value;
    }

    [JsonProperty("d")]
    public GradientDirection? Direction
    {
        get => m_direction;

        init => m_direction = value;
    }

    [JsonProperty("dc")]
    public IReadOnlyList<string>? DominantColors
    {
        get => m_dominantColors;

        init => m_dominantColors = value;
    }

    [JsonProperty("dd")]
    public IReadOnlyList<DominantColor>? DominantColorDetails
    {
        get => m_dominantColorDetails;

        init => m_dominantColorDetails = value;
    }

    /// <summary>
    /// GradientLibrary treats an analysis as current only when this list holds exactly 32 samples;
    /// any other count, or null, makes it run the analyzer again.
    /// </summary>
    [JsonProperty("s")]
    public IReadOnlyList<GradientSample>? Samples
    {
        get => m_samples;

        init => m_samples = value;
    }
}
