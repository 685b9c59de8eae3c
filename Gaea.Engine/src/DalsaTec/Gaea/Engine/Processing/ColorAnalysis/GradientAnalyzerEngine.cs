/*
 * Checks that a color table is non-null and non-empty, then passes it to one extractor that builds
 * the GradientAnalysis.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// Entry point for analyzing gradient color tables.
/// </summary>
public sealed class GradientAnalyzerEngine
{
    /// <summary>
    /// Stamped on each stored analysis; an analysis with another version is recomputed (the same
    /// stamp the other rendering of the library writes).
    /// </summary>
    public const string Version = "2026-05-25-v1";

    /// <summary>
    /// Created once per engine and reused by every Analyze call.
    /// </summary>
    private readonly GradientFeatureExtractor extractor = new();

    /// <summary>
    /// Analyzes an ordered sRGB color table. The table must hold at least one color.
    /// </summary>
    public GradientAnalysis Analyze(Byte3[] colors)
    {
        ArgumentNullException.ThrowIfNull(colors);
        if (colors.Length == 0)
        {
            throw new ArgumentException("A gradient needs at least one color.", nameof(colors));
        }

        return extractor.Analyze(colors);
    }
}
