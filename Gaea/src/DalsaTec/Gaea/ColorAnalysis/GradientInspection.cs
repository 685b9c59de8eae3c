namespace DalsaTec.Gaea.ColorAnalysis;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Root document of a gradient catalog.
/// This catalog belongs only to the gradient binary file it was built from.
/// </summary>
public sealed record GradientCatalog
{
    public int SchemaVersion { get; init; } = 2;

    public string AnalyzerVersion { get; init; } = "1.4.0";

    /// <summary>
    /// The default is taken when the record is constructed, not when the catalog is saved.
    /// </summary>
    public DateTimeOffset GeneratedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// This has no initializer, so callers must set it in the object initializer or it stays null.
    /// </summary>
    public string SourceFile { get; init; }

    /// <summary>
    /// This should equal GradientFileData.SourceHash for the file the catalog was built from. A
    /// mismatch means the catalog belongs to different file contents.
    /// </summary>
    public string SourceHash { get; init; }

    public int StopCount { get; init; }

    public int GradientCount { get; init; }

    public IReadOnlyList<GradientAnalysis> Gradients { get; init; } = [];

    public IReadOnlyList<DuplicateGroup> DuplicateGroups { get; init; } = [];
}

/// <summary>
/// Complete Lab analysis for one gradient.
/// </summary>
public sealed record GradientAnalysis
{
    public int Index { get; init; }

    public string ContentHash { get; init; }

    public int StopCount { get; init; }

    public IReadOnlyDictionary<string, double> Categories { get; init; }

    public PresenceScores Presence { get; init; }

    public GradientProperties Properties { get; init; }

    public GradientDirection Direction { get; init; }

    public IReadOnlyList<string> DominantColors { get; init; }

    public IReadOnlyList<DominantColor> DominantColorDetails { get; init; }

    /// <summary>
    /// Lab samples are kept separate from the source Byte3 stops, and this record does not fix
    /// their count.
    /// </summary>
    public IReadOnlyList<GradientSample> Samples { get; init; }
}

/// <summary>
/// Compact Lab sample used by Gaea applications.
/// </summary>
public readonly record struct GradientSample(
        double L,
        double A,
        double B);
