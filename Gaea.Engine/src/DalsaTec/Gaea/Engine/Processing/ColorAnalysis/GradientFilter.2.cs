/*
 * Collects the criteria for searching gradients: an optional category with a minimum score, a set
 * of color names, ranges for terrain, tone and direction scores, a similarity target with
 * threshold and fuzziness, and favorite and custom flags. Every range starts as ScoreRange.Any and
 * every number starts at zero. Reset puts each property back to the value its initializer gives,
 * so the object can be reused for a new search without being recreated.
 */
namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed class GradientFilter
{
    public string? Category { get; set; }
    public double MinimumCategoryScore { get; set; } = 0.0;

    /// <summary>
    /// The set has no setter and compares names ignoring case, so "Red" and "red" count as one
    /// entry; Reset clears it in place, and callers holding a reference see it empty.
    /// </summary>
    public HashSet<string> Colors { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool RequireAllColors { get; set; } = false;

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

    /// <summary>
    /// Null here and after Reset; MinimumSimilarity and Fuzziness start at zero alongside it.
    /// </summary>
    public GradientAnalysis? SimilarityTarget { get; set; }
    public double MinimumSimilarity { get; set; } = 0.0;
    public double Fuzziness { get; set; } = 0.0;

    public bool Favorites { get; set; } = false;
    public bool Custom { get; set; } = false;

    /// <summary>
    /// Mirrors every initializer above; a property added to the class also needs a line here, or
    /// its value will survive a reset.
    /// </summary>
    public void Reset()
    {
        Category = null;
        MinimumCategoryScore = 0.0;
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

        SimilarityTarget = null;
        MinimumSimilarity = 0.0;
        Fuzziness = 0.0;
    }
}
