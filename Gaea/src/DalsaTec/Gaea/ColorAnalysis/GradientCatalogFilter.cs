/*
 * Builds a filtered, sortable view over a list of gradient previews, pairing each preview with the
 * analysis record whose index matches it in a loaded catalog. Load reads the catalog and sets up
 * the WPF collection view so that each view refresh runs Matches. Matches rejects a preview unless
 * it passes the flag, similarity, category, color and range checks held in the shared Filter
 * object. Refresh first recomputes each preview's MatchScore and then lets the deferred view
 * refresh reapply filtering and sorting, so a best-match sort sees current scores. Combine merges
 * two filters into a new one over both preview lists.
 */
using DalsaTec.Gaea.Controls;
using System.IO;
using System.ComponentModel;
using System.Windows.Data;

namespace DalsaTec.Gaea.ColorAnalysis;

public sealed class GradientCatalogFilter
{
	public GradientCatalog Catalog { get; }
	public GradientFilter Filter { get; } = new();

	/// <summary>
	/// Default view of the previews list; Matches is its filter delegate and Sort sets its sort
	/// descriptions.
	/// </summary>
	private readonly ICollectionView _view;

	/// <summary>
	/// Maps analysis Index to analysis; when two analyses share an Index, the later one in the
	/// catalog wins. Combine also reads this map to reattach analyses at shifted indexes.
	/// </summary>
	private readonly Dictionary<int, GradientAnalysis> _analysisByIndex = new();
	/// <summary>
	/// Enumerates the view on every call, so the cost grows with the list, and the count reflects
	/// the filter as of the last view refresh.
	/// </summary>
	public int VisibleCount => _view.Cast<object>().Count();
	public ICollectionView View => _view;

	private GradientCatalogFilter(
		GradientCatalog catalog,
		IList<SatMapPreview> previews)
	{
		Catalog = catalog;

		// The lookup is built before pairing so each preview finds its analysis with a single
		// dictionary probe.
		foreach (var analysis in catalog.Gradients)
			_analysisByIndex[analysis.Index] = analysis;

		// Previews with no matching index keep whatever Analysis they already had, and Matches
		// rejects any that is still null.
		foreach (var preview in previews)
			if (_analysisByIndex.TryGetValue(preview.Index, out var analysis))
				preview.Analysis = analysis;

		// The filter works against this collection view.
		_view = CollectionViewSource.GetDefaultView(previews);

		// Assigning the delegate makes the view evaluate Matches; later edits to Filter take
		// effect only on the next Refresh or Sort.
		_view.Filter = Matches;
	}

	public static GradientCatalogFilter Load(
		string analysisPath,
		IList<SatMapPreview> previews,
		string? clutPath = null)
	{
		// Both arguments are checked before the loader runs, so a bad call fails early.
		ArgumentException.ThrowIfNullOrWhiteSpace(analysisPath);
		ArgumentNullException.ThrowIfNull(previews);

		var catalog = GradientAnalysisCatalogLoader.Load(
			analysisPath,
			clutPath);

		return new GradientCatalogFilter(catalog, previews);
	}

	public void Refresh()
	{
		// Disposing the DeferRefresh handle triggers a single view refresh, so scores are updated
		// first and filtering and sorting then run once on the new values.
		using (_view.DeferRefresh())
			UpdateMatchScores();
	}

	public void Sort(GradientSort sort)
	{
		using (_view.DeferRefresh())
		{
			// Clearing first makes each call replace the previous sort instead of stacking on it.
			_view.SortDescriptions.Clear();

			// Property paths resolve against SatMapPreview. Darkest and Lightest share Brightness
			// and differ only in the direction set below, and any unlisted value falls back to
			// Index.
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

			// Only Original and Darkest sort ascending; every other option puts the largest value
			// first.
			var direction = sort == GradientSort.Original ||
				sort == GradientSort.Darkest
				? ListSortDirection.Ascending
				: ListSortDirection.Descending;

			_view.SortDescriptions.Add(
				new SortDescription(property, direction));

			// Index is added as a secondary key so that ties keep catalog order, e.g. two previews
			// with Warm 0.7 stay in Index order.
			if (sort != GradientSort.Original)
				_view.SortDescriptions.Add(
					new SortDescription(
						"Index",
						ListSortDirection.Ascending));
		}
	}

	/// <summary>
	/// Category names from every analysis, deduplicated ignoring case (the first spelling seen is
	/// kept) and sorted the same way.
	/// </summary>
	public IReadOnlyList<string> GetCategories() =>
		Catalog.Gradients
			.SelectMany(x => x.Categories.Keys)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
			.ToArray();

	public IReadOnlyList<string> GetDominantColors() =>
		Catalog.Gradients
			.SelectMany(x => x.DominantColors)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
			.ToArray();

	/// <summary>
	/// An item passes only if it is a SatMapPreview with an analysis and satisfies every check in
	/// turn; the first failing check returns false.
	/// </summary>
	private bool Matches(object item)
	{
		if (item is not SatMapPreview { Analysis: { } analysis } preview)
			return false;

		// When either flag is set, the preview must satisfy at least one of the set flags, e.g.
		// with both set, a custom preview that is not a favorite still passes.
		if (Filter.Custom || Filter.Favorites)
		{
			if (!(Filter.Custom && preview.IsCustom) &&
				!(Filter.Favorites && preview.IsFavorite))
				return false;
		}

		// Clamped to 0–1 and then used to loosen each later threshold.
		var fuzziness =
			Math.Clamp(
				Filter.Fuzziness,
				0,
				1);

		if (Filter.SimilarityTarget is not null)
		{
			var similarity =
				CalculateSimilarity(
					Filter.SimilarityTarget,
					analysis);

			// Fuzziness lowers the bar by up to 0.2, e.g. MinimumSimilarity 0.8 with fuzziness 0.5
			// requires 0.7.
			var required =
				Math.Clamp(
					Filter.MinimumSimilarity -
						fuzziness * 0.2,
					0,
					1);

			if (similarity < required)
				return false;
		}

		if (!MatchesCategory(analysis, fuzziness))
			return false;

		if (!MatchesColors(analysis, fuzziness))
			return false;

		var presence =
			analysis.Presence;

		// Presence, property and direction values are each tested against the matching ScoreRange
		// in Filter with the same clamped fuzziness.
		if (!Filter.Water.Contains(presence.Water, fuzziness))
			return false;

		if (!Filter.Vegetation.Contains(presence.Vegetation, fuzziness))
			return false;

		if (!Filter.Sand.Contains(presence.Sand, fuzziness))
			return false;

		if (!Filter.SnowIce.Contains(presence.SnowIce, fuzziness))
			return false;

		if (!Filter.SoilClay.Contains(presence.SoilClay, fuzziness))
			return false;

		if (!Filter.MineralOre.Contains(presence.MineralOre, fuzziness))
			return false;

		if (!Filter.LavaHeat.Contains(presence.LavaHeat, fuzziness))
			return false;

		var properties =
			analysis.Properties;

		if (!Filter.Warm.Contains(properties.Warm, fuzziness))
			return false;

		if (!Filter.Cool.Contains(properties.Cool, fuzziness))
			return false;

		if (!Filter.Contrast.Contains(properties.Contrast, fuzziness))
			return false;

		if (!Filter.Saturation.Contains(properties.Saturation, fuzziness))
			return false;

		if (!Filter.Brightness.Contains(properties.Brightness, fuzziness))
			return false;

		if (!Filter.BrightnessRange.Contains(properties.BrightnessRange, fuzziness))
			return false;

		if (!Filter.NeutralCoverage.Contains(properties.NeutralCoverage, fuzziness))
			return false;

		if (!Filter.ColorComplexity.Contains(properties.ColorComplexity, fuzziness))
			return false;

		if (!Filter.Smoothness.Contains(properties.Smoothness, fuzziness))
			return false;

		var direction =
			analysis.Direction;

		if (!Filter.DarkToLight.Contains(direction.DarkToLight, fuzziness))
			return false;

		if (!Filter.LightToDark.Contains(direction.LightToDark, fuzziness))
			return false;

		if (!Filter.NonMonotonic.Contains(direction.NonMonotonic, fuzziness))
			return false;

		return true;
	}

	private bool MatchesCategory(
		GradientAnalysis analysis,
		double fuzziness)
	{
		// With no category selected, every analysis passes.
		if (string.IsNullOrWhiteSpace(Filter.Category))
			return true;

		// Only the low side is clamped, e.g. minimum 0.5 with fuzziness 1 requires 0.3. An
		// analysis that lacks the category fails whatever the fuzziness.
		var required =
			Math.Max(
				0,
				Filter.MinimumCategoryScore -
					fuzziness * 0.2);

		return analysis.Categories.TryGetValue(
				   Filter.Category,
				   out var score)
			   && score >= required;
	}

	private bool MatchesColors(
		GradientAnalysis analysis,
		double fuzziness)
	{
		// An empty color list means no color constraint.
		if (Filter.Colors.Count == 0)
			return true;

		// The set ignores case, so a requested "Blue" matches a dominant "blue".
		var exact =
			analysis.DominantColors.ToHashSet(
				StringComparer.OrdinalIgnoreCase);

		bool matchesOne(string requested)
		{
			if (exact.Contains(requested))
				return true;

			// Below fuzziness 0.35 only exact dominant colors count. From 0.35 up a related color
			// is enough, e.g. a requested "teal" matches a gradient dominated by "green".
			if (fuzziness < 0.35)
				return false;

			return GetRelatedColors(requested).Any(exact.Contains);
		}

		// RequireAllColors switches between requiring every requested color and accepting any one
		// of them.
		return Filter.RequireAllColors
			? Filter.Colors.All(matchesOne)
			: Filter.Colors.Any(matchesOne);
	}

	/// <summary>
	/// The input is lowered before lookup, so case does not matter. Unlisted colors get an empty
	/// list and can only match exactly.
	/// </summary>
	private static IEnumerable<string> GetRelatedColors(
		string color) =>
		color.ToLowerInvariant() switch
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
			_ => []
		};

	private void UpdateMatchScores()
	{
		// Iterates the source collection rather than the view, so hidden previews also get fresh
		// scores before filters change. Previews without an analysis keep their old score.
		foreach (var item in _view.SourceCollection.OfType<SatMapPreview>())
		{
			if (item.Analysis is null)
				continue;

			item.MatchScore =
				CalculateMatchScore(item.Analysis);
		}
	}

	/// <summary>
	/// The weights sum to 1.0, so the result is a weighted mean of five component scores, e.g. all
	/// components at 0.5 give 0.5.
	/// </summary>
	private static double CalculateSimilarity(GradientAnalysis source, GradientAnalysis candidate)
	{
		var palette = CalculatePaletteSimilarity(source, candidate);
		var appearance = CalculateAppearanceSimilarity(source, candidate);
		var elements = CalculateElementSimilarity(source, candidate);
		var structure = CalculateStructureSimilarity(source, candidate);
		var sample = CalculateSampleSimilarity(source.Samples, candidate.Samples);

		return Math.Clamp(
			palette * 0.38 +
			appearance * 0.25 +
			elements * 0.18 +
			structure * 0.12 +
			sample * 0.07,
			0,
			1);
	}

	/// <summary>
	/// Dominant-color overlap carries 60 percent of the result; the warm/cool and saturation
	/// closeness carry 20 percent each.
	/// </summary>
	private static double CalculatePaletteSimilarity(GradientAnalysis a, GradientAnalysis b)
	{
		var dominant = CalculateDominantColorSimilarity(a, b);

		// One minus the average of the two absolute differences, e.g. Warm 0.8 vs 0.4 and Cool 0.1
		// vs 0.3 give 1 - 0.3 = 0.7.
		var warmCool =
			1.0 - (Math.Abs(a.Properties.Warm - b.Properties.Warm) +
			       Math.Abs(a.Properties.Cool - b.Properties.Cool)) * 0.5;

		var saturation =
			1.0 - Math.Abs(a.Properties.Saturation - b.Properties.Saturation);

		return Math.Clamp(
			dominant * 0.6 +
			warmCool * 0.2 +
			saturation * 0.2,
			0,
			1);
	}

	/// <summary>
	/// Weighted Jaccard over coverage: the sum of per-name minimums divided by the sum of maximums.
	/// For example, {blue 0.6, white 0.4} against {blue 0.3, green 0.7} gives 0.3 / 1.7 ≈ 0.18.
	/// </summary>
	private static double CalculateDominantColorSimilarity(
		GradientAnalysis a,
		GradientAnalysis b)
	{
		// ToDictionary throws if one analysis lists the same color name twice, ignoring case.
		var sourceColors =
			a.DominantColorDetails.ToDictionary(
				x => x.Name,
				x => x.Coverage,
				StringComparer.OrdinalIgnoreCase);

		var candidateColors =
			b.DominantColorDetails.ToDictionary(
				x => x.Name,
				x => x.Coverage,
				StringComparer.OrdinalIgnoreCase);

		var names =
			sourceColors.Keys
				.Concat(candidateColors.Keys)
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

		var numerator = 0.0;
		var denominator = 0.0;

		foreach (var name in names)
		{
			// A name absent on one side reads as coverage 0, so it adds only to the denominator.
			sourceColors.TryGetValue(name, out var sourceCoverage);
			candidateColors.TryGetValue(name, out var candidateCoverage);

			numerator += Math.Min(sourceCoverage, candidateCoverage);
			denominator += Math.Max(sourceCoverage, candidateCoverage);
		}

		// Two empty lists, or lists whose coverages are all zero, yield 0 instead of a division by
		// zero.
		return denominator <= 0
			? 0
			: numerator / denominator;
	}

	private static double CalculateAppearanceSimilarity(
		GradientAnalysis a,
		GradientAnalysis b) =>
		WeightedSimilarity(
			(a.Properties.Contrast, b.Properties.Contrast, 1.5),
			(a.Properties.Brightness, b.Properties.Brightness, 1.3),
			(a.Properties.BrightnessRange, b.Properties.BrightnessRange, 1.2),
			(a.Properties.Saturation, b.Properties.Saturation, 1.3),
			(a.Properties.NeutralCoverage, b.Properties.NeutralCoverage, 0.8));

	private static double CalculateElementSimilarity(
		GradientAnalysis a,
		GradientAnalysis b) =>
		WeightedSimilarity(
			(a.Presence.Water, b.Presence.Water, 1.0),
			(a.Presence.Vegetation, b.Presence.Vegetation, 1.0),
			(a.Presence.Sand, b.Presence.Sand, 1.0),
			(a.Presence.SnowIce, b.Presence.SnowIce, 1.0),
			(a.Presence.SoilClay, b.Presence.SoilClay, 1.0),
			(a.Presence.MineralOre, b.Presence.MineralOre, 1.0),
			(a.Presence.LavaHeat, b.Presence.LavaHeat, 1.0));

	private static double CalculateStructureSimilarity(
		GradientAnalysis a,
		GradientAnalysis b) =>
		WeightedSimilarity(
			(a.Properties.ColorComplexity, b.Properties.ColorComplexity, 1.3),
			(a.Properties.Smoothness, b.Properties.Smoothness, 1.0),
			(a.Properties.BrightnessRange, b.Properties.BrightnessRange, 1.0),
			(a.Direction.DarkToLight, b.Direction.DarkToLight, 0.6),
			(a.Direction.LightToDark, b.Direction.LightToDark, 0.6),
			(a.Direction.NonMonotonic, b.Direction.NonMonotonic, 0.8));

	/// <summary>
	/// One minus the weighted mean absolute difference, e.g. (0.2, 0.6, 1.5) and (0.5, 0.5, 1.0)
	/// give distance 0.6 over total 2.5, so 0.76.
	/// </summary>
	private static double WeightedSimilarity(
		params (double A, double B, double Weight)[] values)
	{
		var distance = 0.0;
		var total = 0.0;

		foreach (var item in values)
		{
			distance +=
				Math.Abs(item.A - item.B) *
				item.Weight;

			total += item.Weight;
		}

		return total == 0
			? 0
			: Math.Clamp(1.0 - distance / total, 0, 1);
	}

	private static double CalculateSampleSimilarity(
		IReadOnlyList<GradientSample> source,
		IReadOnlyList<GradientSample> candidate)
	{
		// Samples are compared position by position, so differing counts or an empty source score
		// 0.
		if (source.Count == 0 ||
			source.Count != candidate.Count)
			return 0;

		var direct = CalculateSampleDistance(
			source,
			candidate,
			false);

		var reversed = CalculateSampleDistance(
			source,
			candidate,
			true);

		// A reversed match also counts but is worth at most 92 percent of a direct one. exp(-5d)
		// maps an average distance of 0.1 to about 0.61.
		return Math.Max(
			Math.Exp(-direct * 5),
			Math.Exp(-reversed * 5) * 0.92);
	}

	private static double CalculateSampleDistance(
		IReadOnlyList<GradientSample> source,
		IReadOnlyList<GradientSample> candidate,
		bool reversed)
	{
		var distance = 0.0;

		for (var i = 0; i < source.Count; i++)
		{
			var sourceSample = source[i];

			// In reversed mode, the i-th source sample is paired with the i-th sample from the end
			// of the candidate.
			var candidateSample =
				candidate[
					reversed
						? candidate.Count - 1 - i
						: i];

			var dl = sourceSample.L - candidateSample.L;
			var da = sourceSample.A - candidateSample.A;
			var db = sourceSample.B - candidateSample.B;

			// Euclidean distance with the squared L difference weighted by 1.25.
			distance +=
				Math.Sqrt(
					dl * dl * 1.25 +
					da * da +
					db * db);
		}

		return distance / source.Count;
	}

	private double CalculateMatchScore(GradientAnalysis analysis)
	{
		// With a similarity target set, the score is the same similarity that Matches uses, and
		// all range settings are ignored.
		if (Filter.SimilarityTarget is not null)
			return CalculateSimilarity(
				Filter.SimilarityTarget,
				analysis);

		double score = 0;
		double weight = 0;

		var fuzziness =
			Math.Clamp(
				Filter.Fuzziness,
				0,
				1);

		// Each input is clamped to 0–1 before weighting, which keeps the final weighted mean in
		// 0–1.
		void add(double value, double itemWeight)
		{
			score += Math.Clamp(value, 0, 1) * itemWeight;
			weight += itemWeight;
		}

		// Category weighs 3, colors 2 and each active range 1. A missing category adds nothing
		// here, whereas MatchesCategory rejects it. Example: category 0.9, color coverage 0.5 and
		// one satisfied range give (2.7 + 1.0 + 1.0) / 6 ≈ 0.78.
		if (!string.IsNullOrWhiteSpace(Filter.Category) &&
			analysis.Categories.TryGetValue(
				Filter.Category,
				out var categoryScore))
		{
			add(categoryScore, 3);
		}

		if (Filter.Colors.Count > 0)
		{
			// Sums the coverage of the requested colors among the dominant colors, so partial
			// coverage lowers the score.
			var colorScore =
				analysis.DominantColorDetails
					.Where(x =>
						Filter.Colors.Contains(
							x.Name))
					.Sum(x =>
						x.Coverage);

			add(
				Math.Clamp(
					colorScore,
					0,
					1),
				2);
		}

		void rangeScore(
			double value,
			ScoreRange range)
		{
			// Unconstrained ranges are skipped, so they neither raise nor dilute the average.
			if (range.IsAny)
				return;

			// A value outside the range earns partial credit from DistanceScore instead of 0.
			var itemScore =
				range.Contains(
					value,
					fuzziness)
					? 1.0
					: DistanceScore(
						value,
						range,
						fuzziness);

			add(
				itemScore,
				1.0);
		}

		var presence = analysis.Presence;

		rangeScore(
			presence.Water,
			Filter.Water);

		rangeScore(
			presence.Vegetation,
			Filter.Vegetation);

		rangeScore(
			presence.Sand,
			Filter.Sand);

		rangeScore(
			presence.SnowIce,
			Filter.SnowIce);

		rangeScore(
			presence.SoilClay,
			Filter.SoilClay);

		rangeScore(
			presence.MineralOre,
			Filter.MineralOre);

		rangeScore(
			presence.LavaHeat,
			Filter.LavaHeat);

		var properties = analysis.Properties;

		rangeScore(
			properties.Warm,
			Filter.Warm);

		rangeScore(
			properties.Cool,
			Filter.Cool);

		rangeScore(
			properties.Contrast,
			Filter.Contrast);

		rangeScore(
			properties.Saturation,
			Filter.Saturation);

		rangeScore(
			properties.Brightness,
			Filter.Brightness);

		rangeScore(
			properties.NeutralCoverage,
			Filter.NeutralCoverage);

		rangeScore(
			properties.BrightnessRange,
			Filter.BrightnessRange);

		rangeScore(
			properties.ColorComplexity,
			Filter.ColorComplexity);

		rangeScore(
			properties.Smoothness,
			Filter.Smoothness);

		var direction = analysis.Direction;

		rangeScore(
			direction.DarkToLight,
			Filter.DarkToLight);

		rangeScore(
			direction.LightToDark,
			Filter.LightToDark);

		rangeScore(
			direction.NonMonotonic,
			Filter.NonMonotonic);

		// No active criteria gives a score of 0.
		return weight == 0
			? 0
			: score / weight;
	}

	/// <summary>
	/// Widens the range by up to 0.2 on each side and treats a missing bound as 0 or 1. Credit then
	/// falls by one per unit of distance outside, e.g. 0.4–0.6 at fuzziness 0.5 becomes 0.3–0.7, so
	/// a value of 0.1 scores 0.8.
	/// </summary>
	private static double DistanceScore(
		double value,
		ScoreRange range,
		double fuzziness)
	{
		var expansion =
			Math.Clamp(fuzziness, 0, 1) * 0.2;

		var low =
			Math.Max(
				0,
				(range.Minimum ?? 0) - expansion);

		var high =
			Math.Min(
				1,
				(range.Maximum ?? 1) + expansion);

		var distance =
			value < low
				? low - value
				: value > high
					? value - high
					: 0;

		return Math.Clamp(
			1.0 - distance,
			0,
			1);
	}

	/// <summary>
	/// Builds a new filter over the concatenated previews, with a fresh Filter, so neither input's
	/// filter or sort settings carry over. Differing schema versions throw InvalidDataException.
	/// </summary>
	public static GradientCatalogFilter Combine(GradientCatalogFilter first, GradientCatalogFilter second)
	{
		ArgumentNullException.ThrowIfNull(first);
		ArgumentNullException.ThrowIfNull(second);

		if (first.Catalog.SchemaVersion != second.Catalog.SchemaVersion)
			throw new InvalidDataException(
				"Cannot combine catalogs with different schema versions.");

		var firstItems = first._view.SourceCollection.Cast<SatMapPreview>().ToArray();
		var secondItems = second._view.SourceCollection.Cast<SatMapPreview>().ToArray();

		// The offset is the count of first-list previews, e.g. with 40 of them, second-catalog
		// index 3 becomes 43.
		var offset = firstItems.Length;

		var secondGradients = second.Catalog.Gradients.Select(x => x with { Index = x.Index + offset }).ToArray();

		var gradients = first.Catalog.Gradients.Concat(secondGradients).ToArray();

		// Versions come from the first catalog, stop counts are summed, and duplicate groups start
		// empty.
		var catalog = new GradientCatalog
		{
			SchemaVersion = first.Catalog.SchemaVersion,
			AnalyzerVersion = first.Catalog.AnalyzerVersion,

			GeneratedUtc = DateTimeOffset.UtcNow,

			SourceFile = $"{first.Catalog.SourceFile}; {second.Catalog.SourceFile}",
			SourceHash = "",

			StopCount = first.Catalog.StopCount + second.Catalog.StopCount,
			GradientCount = gradients.Length,

			Gradients = gradients,
			DuplicateGroups = []
		};

		// The same preview objects are reused, so the reassignment below also changes what the
		// second filter's view shows.
		var previews = firstItems.Concat(secondItems).ToList();

		// Captured before the constructor, whose pairing by unshifted index can overwrite these
		// previews' Analysis; they serve as the fallback when no shifted entry exists.
		var secondAnalyses = secondItems.Select(x => x.Analysis).ToArray();

		var combined = new GradientCatalogFilter(
			catalog,
			previews);

		// Second-catalog previews keep their own indexes, so their analyses are looked up at the
		// shifted index.
		for (var i = 0; i < secondItems.Length; i++)
			secondItems[i].Analysis = combined._analysisByIndex.TryGetValue(secondItems[i].Index + offset, out var analysis)
				? analysis
				: secondAnalyses[i];

		return combined;
	}
}
