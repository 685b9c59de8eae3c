/*
 * Holds mutable search criteria for gradient analyses. These are an optional category with a
 * minimum score, a set of color names matched ignoring case, a score range for each terrain, tone
 * and direction metric, favorite and custom flags, an optional similarity target with its minimum,
 * and a fuzziness value. Every range starts as ScoreRange.Any, and the numeric defaults are 0.35
 * for the category score, 0.55 for similarity and 0.35 for fuzziness. Reset sets every property
 * back to those same starting values.
 */
namespace DalsaTec.Gaea.ColorAnalysis;

public sealed class GradientFilter
{
    public string? Category { get; set; }

    public double MinimumCategoryScore { get; set; } = 0.35;

    /// <summary>
    /// This property is get-only, so it is never replaced. Reset empties it in place, and any
    /// reference a caller already holds stays the live set.
    /// </summary>
    public HashSet<string> Colors { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool RequireAllColors { get; set; }

    public ScoreRange Water { get; set; } = ScoreRange.Any;
    public ScoreRange Vegetation { get; set; } = ScoreRange.Any;
    public ScoreRange Sand { get; set; } = ScoreRange.Any;
    public ScoreRange SnowIce { get; set; } = ScoreRange.Any;
    public ScoreRange SoilClay { get; set; } = ScoreRange.Any;
    public ScoreRange MineralOre { get; set; } = ScoreRange.Any;
    public ScoreRange LavaHeat { get; set; } = ScoreRange.Any;

    public ScoreRange Warm { get; set; } = ScoreRange.Any;
    public ScoreRange Cool { get; set; } = ScoreRange.Any;
    public ScoreRange Contrast { get; set; } = ScoreRange.Any;
    public ScoreRange Saturation { get; set; } = ScoreRange.Any;
    public ScoreRange Brightness { get; set; } = ScoreRange.Any;
    public ScoreRange BrightnessRange { get; set; } = ScoreRange.Any;
    public ScoreRange NeutralCoverage { get; set; } = ScoreRange.Any;
    public ScoreRange ColorComplexity { get; set; } = ScoreRange.Any;
    public ScoreRange Smoothness { get; set; } = ScoreRange.Any;

    public ScoreRange DarkToLight { get; set; } = ScoreRange.Any;
    public ScoreRange LightToDark { get; set; } = ScoreRange.Any;
    public ScoreRange NonMonotonic { get; set; } = ScoreRange.Any;

    public bool Favorites { get; set; }
    public bool Custom { get; set; }

    public GradientAnalysis? SimilarityTarget { get; set; }
    public double MinimumSimilarity { get; set; } = 0.55;

    public double Fuzziness { get; set; } = 0.35;

    /// <summary>
    /// The values here must match the property initializers above. A new criterion needs its own
    /// line here, or it would survive a Reset with its last value.
    /// </summary>
    public void Reset()
    {
        Category = null;
        MinimumCategoryScore = 0.35;
        Colors.Clear();
        RequireAllColors = false;

        Favorites = false;
        Custom = false;

        Water = ScoreRange.Any;
        Vegetation = ScoreRange.Any;
        Sand = ScoreRange.Any;
        SnowIce = ScoreRange.Any;
        SoilClay = ScoreRange.Any;
        MineralOre = ScoreRange.Any;
        LavaHeat = ScoreRange.Any;

        Warm = ScoreRange.Any;
        Cool = ScoreRange.Any;
        Contrast = ScoreRange.Any;
        Saturation = ScoreRange.Any;
        Brightness = ScoreRange.Any;
        BrightnessRange = ScoreRange.Any;
        NeutralCoverage = ScoreRange.Any;
        ColorComplexity = ScoreRange.Any;
        Smoothness = ScoreRange.Any;

        DarkToLight = ScoreRange.Any;
        LightToDark = ScoreRange.Any;
        NonMonotonic = ScoreRange.Any;

        // Clearing the target leaves MinimumSimilarity with nothing to compare against until a new
        // target is set.
        SimilarityTarget = null;
        MinimumSimilarity = 0.55;
        Fuzziness = 0.35;
    }
}
