/*
 * Holds the criteria a caller sets to narrow the gradient list. These are an optional category
 * with a minimum score, a case-insensitive set of color names with a flag for requiring all of
 * them, and one ScoreRange per analysis measure. It also holds an optional similarity target with
 * its threshold and fuzziness, and switches for favorites and custom entries. Every range starts
 * as ScoreRange.Any, and Reset puts every member back to its starting value.
 */
namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed class GradientFilter
{
    public string? Category { get; set; }

    public double MinimumCategoryScore { get; set; } = 0.62;

    /// <summary>
    /// The set is get-only, so Reset empties it in place rather than replacing it. Names match
    /// regardless of case, so "Red" and "red" count as one entry.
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

    public GradientAnalysis? SimilarityTarget { get; set; }

    public double MinimumSimilarity { get; set; } = 0.64;

    public double Fuzziness { get; set; } = 0.62;

    public bool Favorites { get; set; }

    public bool Custom { get; set; }

    /// <summary>
    /// Must restore the same values the property initializers use (0.62, 0.64, 0.62 and
    /// ScoreRange.Any). A property added to the class needs a line here too, or it keeps its old
    /// value across resets.
    /// </summary>
    public void Reset()
    {
        Category = null;
        MinimumCategoryScore = 0.62;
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
        MinimumSimilarity = 0.64;
        Fuzziness = 0.62;
    }
}
