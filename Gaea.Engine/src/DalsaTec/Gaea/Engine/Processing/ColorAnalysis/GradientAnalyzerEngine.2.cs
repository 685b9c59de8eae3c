/*
 * Validates a color array before handing it to a GradientFeatureExtractor that each engine
 * instance holds for its whole lifetime.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed class GradientAnalyzerEngine
{
	private readonly GradientFeatureExtractor analyzer = new GradientFeatureExtractor();

	public GradientAnalysis Analyze(Byte3[] colors)
	{
		ArgumentNullException.ThrowIfNull(colors);

		// A null array throws ArgumentNullException and an empty one throws ArgumentException, so
		// the extractor only ever receives at least one color.
		if (colors.Length == 0)
		{
			throw
				new ArgumentException("Colors cannot be empty.", nameof(colors));
		}

		return analyzer.Analyze(colors);
	}
}
