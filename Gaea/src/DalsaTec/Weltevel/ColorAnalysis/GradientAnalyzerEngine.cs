/*
 * Analyzes every gradient in a source file and builds a schema-2 GradientCatalog. Each gradient is
 * identified by a SHA-256 of its RGB bytes. A previous analysis with a matching hash and a full
 * sample set is reused with its index and stop count refreshed; every other gradient goes through
 * GradientFeatureExtractor. The same hashes collect identical gradients into duplicate groups.
 */
using System.Security.Cryptography;

using DalsaTec.Gaea.Engine.Fx;
using System.IO;

namespace DalsaTec.Gaea.ColorAnalysis;

public sealed class GradientAnalyzerEngine
{
	private readonly GradientFeatureExtractor _extractor = new();

	public GradientCatalog Analyze(string inputPath, GradientCatalog? previousCatalog = null)
	{
		var file = GradientFileReader.Read(inputPath);
		// If the previous catalog has several analyses with one hash, the first is kept; entries
		// without 32 samples are left out so they are extracted again.
		var previousByHash = previousCatalog?.Gradients
			.Where(x => x.Samples.Count == 32)
			.GroupBy(x => x.ContentHash, StringComparer.Ordinal)
			.ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal)
			?? new Dictionary<string, GradientAnalysis>(StringComparer.Ordinal);
		var gradients = new List<GradientAnalysis>(file.Gradients.Count);
		var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);

		for (var index = 0; index < file.Gradients.Count; index++)
		{
			var gradient = file.Gradients[index];
			var hash = ComputeHash(gradient);
			var analysis = previousByHash.TryGetValue(hash, out var cached)
				? cached with { Index = index, StopCount = gradient.Length }
				: _extractor.Analyze(index, gradient, hash);
			gradients.Add(analysis);
			if (!groups.TryGetValue(hash, out var list))
			{
				groups.Add(hash, list = new List<int>());
			}

			list.Add(index);
		}

		// Only hashes seen more than once form groups, ordered by their first index; for example,
		// identical gradients at 0, 3 and 7 give one group [0, 3, 7].
		return new GradientCatalog
		{
			SchemaVersion = 2,
			SourceFile = Path.GetFullPath(inputPath),
			SourceHash = file.SourceHash,
			StopCount = file.StopCount,
			GradientCount = gradients.Count,
			Gradients = gradients,
			DuplicateGroups = groups
				.Where(x => x.Value.Count > 1)
				.Select(x => new DuplicateGroup { ContentHash = x.Key, Indices = x.Value })
				.OrderBy(x => x.Indices[0])
				.ToArray()
		};
	}

	/// <summary>
	/// Produces uppercase hex, the same form as the loader's ContentHash, which matters because the
	/// cache lookup compares ordinally.
	/// </summary>
	private static string ComputeHash(Byte3[] gradient)
	{
		var bytes = new byte[gradient.Length * 3];
		var offset = 0;
		foreach (var color in gradient)
		{
			bytes[offset++] = color.R;
			bytes[offset++] = color.G;
			bytes[offset++] = color.B;
		}

		return Convert.ToHexString(SHA256.HashData(bytes));
	}
}
