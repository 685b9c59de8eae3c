/*
 * Filters, sorts and scores a list of gradient previews through the default WPF collection view of
 * that list. The constructor installs Matches as the view's filter predicate, so a change to
 * Filter shows only after the view refreshes. Refresh recomputes each preview's MatchScore inside
 * a deferred refresh, so the view filters and sorts again once, on the new values. Matching checks
 * the favorite and custom flags, then an optional similarity target, the category, the colors and
 * each ScoreRange. A preview without analysis passes only when no active criterion needs one.
 * Similarity and match scores are weighted averages kept in 0..1.
 */
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;
using System.ComponentModel;
using System.Windows.Data;

namespace DalsaTec.Gaea.Controls;
public sealed class GradientCatalogFilter
{
    private readonly ICollectionView _view;
    private readonly IList<SatMapPreview> _previews;
    /// <summary>
    /// Enumerating the view counts only the items that pass the current filter, and it walks the
    /// whole view on every read.
    /// </summary>
    public int VisibleCount => _view.Cast<object>().Count();
    public GradientFilter Filter { get; } = new();
    public ICollectionView View => _view;

    public GradientCatalogFilter(IList<SatMapPreview> previews)
    {
        ArgumentNullException.ThrowIfNull(previews);
        _previews = previews;
        // GetDefaultView returns the view that is shared for this collection, so the filter and
        // sorting set here also affect every binding that uses the default view.
        _view = CollectionViewSource.GetDefaultView(previews);
        _view.Filter = Matches;
    }

    public void Refresh()
    {
        // Scores are written while refresh is deferred, so filtering and any sort on MatchScore
        // run once, when the deferral is disposed.
        using (_view.DeferRefresh()) UpdateMatchScores();
    }

    public void Sort(GradientSort sort)
    {
        using (_view.DeferRefresh())
        {
            _view.SortDescriptions.Clear();
            // The property paths are resolved on each preview. Darkest and Lightest share the
            // Brightness path and differ only in direction.
            var property = sort switch
            {
                GradientSort.Original => "Index",
                GradientSort.BestMatch => "MatchScore",
                GradientSort.Warmest => "Analysis.Properties.Warm",
                GradientSort.Coolest => "Analysis.Properties.Cool",
                GradientSort.Darkest => "Analysis.Properties.Brightness",
                GradientSort.Lightest => "Analysis.Properties.Brightness",
                GradientSort.HighestContrast => "Analysis.Properties.Contrast",
                GradientSort.MostSaturated => "Analysis.Properties.Saturation",
                GradientSort.MostNeutral => "Analysis.Properties.NeutralCoverage",
                GradientSort.MostVegetation => "Analysis.Presence.Vegetation",
                GradientSort.MostWater => "Analysis.Presence.Water",
                GradientSort.MostComplex => "Analysis.Properties.ColorComplexity",
                _ => "Index"
            };
            // Only Original and Darkest sort ascending. For example, Lightest sorts Brightness
            // from high to low.
            var direction = sort is GradientSort.Original or GradientSort.Darkest ? ListSortDirection.Ascending : ListSortDirection.Descending;
            _view.SortDescriptions.Add(new SortDescription(property, direction));
            // Index acts as a tie-breaker, so previews with equal keys keep their original order.
            if (sort != GradientSort.Original) _view.SortDescriptions.Add(new SortDescription("Index", ListSortDirection.Ascending));
        }
    }

    public IReadOnlyList<string> GetCategories()
    {
        var values = new List<string>();
        // The distinct step ignores case, so "Green" and "green" become one entry.
        values.AddRange(_previews.Where(x => x.Analysis is not null).SelectMany(x => x.Analysis!.Categories.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        return values;
    }

    public IReadOnlyList<string> GetDominantColors()
    {
        var values = new List<string>();
        values.AddRange(_previews.Where(x => x.Analysis is not null).SelectMany(x => x.Analysis!.DominantColors).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        return values;
    }

    private bool Matches(object item)
    {
        if (item is not SatMapPreview preview) return false;
        // When either toggle is on, an item must satisfy at least one of the toggles that are on.
        // With both on, an item that is custom or favorite passes.
        if ((Filter.Custom || Filter.Favorites) && !((Filter.Custom && preview.IsCustom) || (Filter.Favorites && preview.IsFavorite))) return false;
        var analysis = preview.Analysis;
        // A preview that has not been analysed passes only when no active criterion reads the
        // analysis.
        if (analysis is null) return NeedsAnalysis() is false;
        var fuzziness = Math.Clamp(Filter.Fuzziness, 0, 1);
        if (Filter.SimilarityTarget is not null)
        {
            var similarity = CalculateSimilarity(Filter.SimilarityTarget, analysis);
            // Fuzziness lowers the required similarity by up to 0.2. For example,
            // MinimumSimilarity 0.8 with fuzziness 0.5 gives a threshold of 0.7.
            var threshold = Math.Clamp(Filter.MinimumSimilarity - fuzziness * 0.2, 0, 1);
            if (similarity < threshold) return false;
        }

        if (MatchesCategory(analysis, fuzziness) is false || MatchesColors(analysis, fuzziness) is false) return false;
        var presence = analysis.Presence;
        // Each range widens by the fuzziness, and the first range that fails rejects the item.
        if (Filter.Water.Contains(presence.Water, fuzziness) is false
            || Filter.Vegetation.Contains(presence.Vegetation, fuzziness) is false
            || Filter.Sand.Contains(presence.Sand, fuzziness) is false
            || Filter.SnowIce.Contains(presence.SnowIce, fuzziness) is false
            || Filter.SoilClay.Contains(presence.SoilClay, fuzziness) is false
            || Filter.MineralOre.Contains(presence.MineralOre, fuzziness) is false
            || Filter.LavaHeat.Contains(presence.LavaHeat, fuzziness) is false) return false;
        var properties = analysis.Properties;
        if (Filter.Warm.Contains(properties.Warm, fuzziness) is false
            || Filter.Cool.Contains(properties.Cool, fuzziness) is false
            || Filter.Contrast.Contains(properties.Contrast, fuzziness) is false
            || Filter.Saturation.Contains(properties.Saturation, fuzziness) is false
            || Filter.Brightness.Contains(properties.Brightness, fuzziness) is false
            || Filter.BrightnessRange.Contains(properties.BrightnessRange, fuzziness) is false
            || Filter.NeutralCoverage.Contains(properties.NeutralCoverage, fuzziness) is false
            || Filter.ColorComplexity.Contains(properties.ColorComplexity, fuzziness) is false
            || Filter.Smoothness.Contains(properties.Smoothness, fuzziness) is false) return false;
        var direction = analysis.Direction;
        if (Filter.DarkToLight.Contains(direction.DarkToLight, fuzziness) is false
            || Filter.LightToDark.Contains(direction.LightToDark, fuzziness) is false
            || Filter.NonMonotonic.Contains(direction.NonMonotonic, fuzziness) is false) return false;
        return true;
    }

    /// <summary>
    /// This list must name every criterion that Matches checks. A criterion missing here would let
    /// previews without analysis through while it is active.
    /// </summary>
    private bool NeedsAnalysis()
        => Filter.SimilarityTarget is not null
           || string.IsNullOrWhiteSpace(Filter.Category) is false
           || Filter.Colors.Count > 0
           || Filter.Water.IsAny is false
           || Filter.Vegetation.IsAny is false
           || Filter.Sand.IsAny is false
           || Filter.SnowIce.IsAny is false
           || Filter.SoilClay.IsAny is false
           || Filter.MineralOre.IsAny is false
           || Filter.LavaHeat.IsAny is false
           || Filter.Warm.IsAny is false
           || Filter.Cool.IsAny is false
           || Filter.Contrast.IsAny is false
           || Filter.Saturation.IsAny is false
           || Filter.Brightness.IsAny is false
           || Filter.BrightnessRange.IsAny is false
           || Filter.NeutralCoverage.IsAny is false
           || Filter.ColorComplexity.IsAny is false
           || Filter.Smoothness.IsAny is false
           || Filter.DarkToLight.IsAny is false
           || Filter.LightToDark.IsAny is false
           || Filter.NonMonotonic.IsAny is false;

    private bool MatchesCategory(GradientAnalysis analysis, double fuzziness)
    {
        if (string.IsNullOrWhiteSpace(Filter.Category)) return true;
        // A category the analysis does not contain fails outright, whatever the fuzziness is.
        var threshold = Math.Max(0, Filter.MinimumCategoryScore - fuzziness * 0.2);
        return analysis.Categories.TryGetValue(Filter.Category, out var score) && score >= threshold;
    }

    private bool MatchesColors(GradientAnalysis analysis, double fuzziness)
    {
        if (Filter.Colors.Count == 0) return true;
        // The lookup ignores case, so a requested "Blue" matches a dominant "blue".
        var exact = analysis.DominantColors.ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool HasColor(string requested)
        {
            if (exact.Contains(requested)) return true;
            // Related colors count only from fuzziness 0.35 up. At that level a request for
            // "brown" also matches a gradient whose dominant colors include "beige".
            return fuzziness >= 0.35 && GetRelatedColors(requested).Any(exact.Contains);
        }
        // With RequireAllColors, every requested color must be found; otherwise one is enough.
        return Filter.RequireAllColors ? Filter.Colors.All(HasColor) : Filter.Colors.Any(HasColor);
    }

    /// <summary>
    /// The relations are not always mutual: "beige" lists "gray", but "gray" does not list "beige".
    /// An unknown name has no related colors.
    /// </summary>
    private static IEnumerable<string> GetRelatedColors(string color)
        => color.ToLowerInvariant() switch
        {
            "brown" => ["beige", "orange", "olive", "red"],
            "beige" => ["brown", "yellow", "orange", "gray"],
            "green" => ["olive", "teal", "yellow"],
            "olive" => ["green", "brown", "yellow"],
            "blue" => ["teal", "purple"],
            "teal" => ["blue", "green"],
            "red" => ["orange", "pink", "brown"],
            "orange" => ["red", "yellow", "brown"],
            "yellow" => ["orange", "beige", "olive"],
            "purple" => ["blue", "pink"],
            "pink" => ["red", "purple"],
            "gray" => ["black", "white", "neutral"],
            "black" => ["gray", "neutral"],
            "white" => ["gray", "neutral"],
            "neutral" => ["gray", "black", "white"],
            _ => Array.Empty<string>()
        };

    private void UpdateMatchScores()
    {
        foreach (var item in _view.SourceCollection)
        {
            // Previews without analysis are skipped, so their MatchScore keeps whatever value it
            // had before.
            if (item is not SatMapPreview preview || preview.Analysis is not GradientAnalysis analysis) continue;
            preview.MatchScore = CalculateMatchScore(analysis);
        }
    }

    private static double CalculateSimilarity(GradientAnalysis source, GradientAnalysis candidate)
    {
        var palette = CalculatePaletteSimilarity(source, candidate);
        var appearance = CalculateAppearanceSimilarity(source, candidate);
        var elements = CalculateElementSimilarity(source, candidate);
        var structure = CalculateStructureSimilarity(source, candidate);
        var endpoints = CalculateSampleSimilarity(source.Samples, candidate.Samples);
        // The five weights add up to 1.0, so the result is a weighted mean, and palette counts
        // most.
        return Math.Clamp(palette * .38 + appearance * .25 + elements * .18 + structure * .12 + endpoints * .07, 0, 1);
    }

    private static double CalculatePaletteSimilarity(GradientAnalysis a, GradientAnalysis b)
    {
        var dominant = CalculateDominantColorSimilarity(a, b);
        // The warm and cool differences are averaged, so a gap of 0.4 in warmth alone gives 0.8.
        var warmCool = 1 - (Math.Abs(a.Properties.Warm - b.Properties.Warm) + Math.Abs(a.Properties.Cool - b.Properties.Cool)) * .5;
        var saturation = 1 - Math.Abs(a.Properties.Saturation - b.Properties.Saturation);
        return Math.Clamp(dominant * .6 + warmCool * .2 + saturation * .2, 0, 1);
    }

    private static double CalculateDominantColorSimilarity(GradientAnalysis a, GradientAnalysis b)
    {
        // Names must be unique ignoring case, because ToDictionary throws on duplicate keys.
        var aCoverage = a.DominantColorDetails.ToDictionary(x => x.Name, x => x.Coverage, StringComparer.OrdinalIgnoreCase);
        var bCoverage = b.DominantColorDetails.ToDictionary(x => x.Name, x => x.Coverage, StringComparer.OrdinalIgnoreCase);
        var colors = aCoverage.Keys.Concat(bCoverage.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
        double overlap = 0, total = 0;
        foreach (var color in colors)
        {
            aCoverage.TryGetValue(color, out var left);
            bCoverage.TryGetValue(color, out var right);
            // This is a weighted overlap ratio. For a = {blue .6, green .4} and b = {blue .3, teal
            // .7}, the overlap is 0.3 and the total is 1.7, giving about 0.18.
            overlap += Math.Min(left, right);
            total += Math.Max(left, right);
        }

        // If both sides have no coverage at all, the result is 0.
        return total <= 0 ? 0 : overlap / total;
    }

    private static double CalculateAppearanceSimilarity(GradientAnalysis a, GradientAnalysis b)
        => WeightedSimilarity((a.Properties.Contrast, b.Properties.Contrast, 1.5), (a.Properties.Brightness, b.Properties.Brightness, 1.3), (a.Properties.BrightnessRange, b.Properties.BrightnessRange, 1.2), (a.Properties.Saturation, b.Properties.Saturation, 1.3), (a.Properties.NeutralCoverage, b.Properties.NeutralCoverage, .8));

    private static double CalculateElementSimilarity(GradientAnalysis a, GradientAnalysis b)
        => WeightedSimilarity((a.Presence.Water, b.Presence.Water, 1), (a.Presence.Vegetation, b.Presence.Vegetation, 1), (a.Presence.Sand, b.Presence.Sand, 1), (a.Presence.SnowIce, b.Presence.SnowIce, 1), (a.Presence.SoilClay, b.Presence.SoilClay, 1), (a.Presence.MineralOre, b.Presence.MineralOre, 1), (a.Presence.LavaHeat, b.Presence.LavaHeat, 1));

    private static double CalculateStructureSimilarity(GradientAnalysis a, GradientAnalysis b)
        => WeightedSimilarity((a.Properties.ColorComplexity, b.Properties.ColorComplexity, 1.3), (a.Properties.Smoothness, b.Properties.Smoothness, 1), (a.Properties.BrightnessRange, b.Properties.BrightnessRange, 1), (a.Direction.DarkToLight, b.Direction.DarkToLight, .6), (a.Direction.LightToDark, b.Direction.LightToDark, .6), (a.Direction.NonMonotonic, b.Direction.NonMonotonic, .8));

    /// <summary>
    /// The result is one minus the weighted mean absolute difference. For differences of 0.2 at
    /// weight 1.5 and 0.1 at weight 1.3, that is 1 - 0.43/2.8 ≈ 0.85.
    /// </summary>
    private static double WeightedSimilarity(params (double A, double B, double Weight)[] values)
    {
        double distance = 0, weight = 0;
        foreach (var value in values)
        {
            distance += Math.Abs(value.A - value.B) * value.Weight;
            weight += value.Weight;
        }
        return weight == 0 ? 0 : Math.Clamp(1 - distance / weight, 0, 1);
    }

    private static double CalculateSampleSimilarity(IReadOnlyList<GradientSample> source, IReadOnlyList<GradientSample> candidate)
    {
        // The samples are compared position by position, so an empty list or different counts give
        // 0.
        if (source.Count == 0 || source.Count != candidate.Count) return 0;
        var direct = CalculateSampleDistance(source, candidate, reversed: false);
        var reversed = CalculateSampleDistance(source, candidate, reversed: true);
        // A reversed match is scaled by 0.92, so a flipped copy scores a little below the same
        // gradient. A mean distance of 0.1 gives e^-0.5 ≈ 0.61.
        return Math.Max(Math.Exp(-direct * 5), Math.Exp(-reversed * 5) * .92);
    }

    private static double CalculateSampleDistance(IReadOnlyList<GradientSample> source, IReadOnlyList<GradientSample> candidate, bool reversed)
    {
        double distance = 0;
        for (var index = 0; index < source.Count; index++)
        {
            var a = source[index];
            // When reversed, the first source sample pairs with the last candidate sample.
            var b = candidate[reversed ? candidate.Count - 1 - index : index];
            var dl = a.L - b.L;
            var da = a.A - b.A;
            var db = a.B - b.B;
            // The L difference counts 1.25 times in the squared sum, so lightness changes weigh
            // more than changes in A or B.
            distance += Math.Sqrt(dl * dl * 1.25 + da * da + db * db);
        }

        return distance / source.Count;
    }

    private double CalculateMatchScore(GradientAnalysis analysis)
    {
        // When a similarity target is set, the score is the similarity alone and every other
        // criterion is ignored.
        if (Filter.SimilarityTarget is not null) return CalculateSimilarity(Filter.SimilarityTarget, analysis);
        double score = 0, weight = 0;
        var fuzziness = Math.Clamp(Filter.Fuzziness, 0, 1);
        // Each value is clamped to 0..1 before it is weighted.
        void Add(double value, double itemWeight) { score += Math.Clamp(value, 0, 1) * itemWeight; weight += itemWeight; }
        void AddRange(double value, ScoreRange range, double itemWeight)
        {
            // Unset ranges add no weight, so they do not dilute the average.
            if (range.IsAny) return;
            Add(range.Contains(value, fuzziness) ? 1 : DistanceScore(value, range, fuzziness), itemWeight);
        }
        // If the analysis lacks the category, nothing is added, not a zero, so the score rests on
        // the remaining criteria.
        if (string.IsNullOrWhiteSpace(Filter.Category) is false && analysis.Categories.TryGetValue(Filter.Category, out var category)) Add(category, 3);
        // The colors term sums the coverage of dominant colors whose names are in Filter.Colors,
        // capped at 1 and weighted 2. Related colors are not counted here.
        if (Filter.Colors.Count > 0) Add(Math.Clamp(analysis.DominantColorDetails.Where(x => Filter.Colors.Contains(x.Name)).Sum(x => x.Coverage), 0, 1), 2);
        AddRange(analysis.Presence.Water, Filter.Water, 1);
        AddRange(analysis.Presence.Vegetation, Filter.Vegetation, 1);
        AddRange(analysis.Presence.Sand, Filter.Sand, 1);
        AddRange(analysis.Presence.SnowIce, Filter.SnowIce, 1);
        AddRange(analysis.Presence.SoilClay, Filter.SoilClay, 1);
        AddRange(analysis.Presence.MineralOre, Filter.MineralOre, 1);
        AddRange(analysis.Presence.LavaHeat, Filter.LavaHeat, 1);
        AddRange(analysis.Properties.Warm, Filter.Warm, 1);
        AddRange(analysis.Properties.Cool, Filter.Cool, 1);
        AddRange(analysis.Properties.Contrast, Filter.Contrast, 1);
        AddRange(analysis.Properties.Saturation, Filter.Saturation, 1);
        AddRange(analysis.Properties.Brightness, Filter.Brightness, 1);
        AddRange(analysis.Properties.NeutralCoverage, Filter.NeutralCoverage, 1);
        AddRange(analysis.Properties.BrightnessRange, Filter.BrightnessRange, 1);
        AddRange(analysis.Properties.ColorComplexity, Filter.ColorComplexity, 1);
        AddRange(analysis.Properties.Smoothness, Filter.Smoothness, 1);
        AddRange(analysis.Direction.DarkToLight, Filter.DarkToLight, 1);
        AddRange(analysis.Direction.LightToDark, Filter.LightToDark, 1);
        AddRange(analysis.Direction.NonMonotonic, Filter.NonMonotonic, 1);
        // With no active criteria the score is 0.
        return weight == 0 ? 0 : score / weight;
    }

    private static double DistanceScore(double value, ScoreRange range, double fuzziness)
    {
        // A missing bound means an open end at 0 or 1. For the range 0.4–0.6 at fuzziness 0.5, the
        // tolerance is 0.1 and the window becomes 0.3–0.7. A value of 0.9 is then 0.2 outside and
        // scores 0.8.
        var tolerance = Math.Clamp(fuzziness, 0, 1) * .2;
        var minimum = Math.Max(0, (range.Minimum ?? 0) - tolerance);
        var maximum = Math.Min(1, (range.Maximum ?? 1) + tolerance);
        var distance = value < minimum ? minimum - value : value > maximum ? value - maximum : 0;
        return Math.Clamp(1 - distance, 0, 1);
    }
}
