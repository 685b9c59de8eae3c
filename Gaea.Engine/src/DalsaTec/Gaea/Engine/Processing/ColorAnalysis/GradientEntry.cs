/*
 * Holds one gradient for the library file. Newtonsoft writes its identity, color bytes, hash and
 * cached analysis to JSON. The favorite, nickname, notes, hidden and tag members are skipped
 * through JsonIgnore and can only be set inside the assembly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>
/// One gradient: its color data, its cached analysis, and the user's bookkeeping.
/// </summary>
public sealed class GradientEntry
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; set; }

    /// <summary>Source name.</summary>
    public string Name { get; set; } = "";

    /// <summary>The gradient's color bytes.</summary>
    public byte[] Colors { get; set; } = [];

    /// <summary>Content hash.</summary>
    public string ContentHash { get; set; } = "";

    /// <summary>Version of the analyzer that produced <see cref="Analysis"/>.</summary>
    public string AnalyzerVersion { get; set; } = "";

    /// <summary>Cached analysis result; may be null.</summary>
    public GradientAnalysis? Analysis { get; set; }

    /// <summary>
    /// These ignored members match the fields of GradientUserData, which the library file keeps
    /// separately under Preferences, keyed by gradient id.
    /// </summary>
    [JsonIgnore]
    public bool IsBuiltIn { get; internal set; }

    [JsonIgnore]
    public bool IsFavorite { get; internal set; }

    [JsonIgnore]
    public string? Nickname { get; internal set; }

    [JsonIgnore]
    public string? Notes { get; internal set; }

    [JsonIgnore]
    public bool IsHidden { get; internal set; }

    /// <summary>
    /// Starts as an empty list, so readers see null only if a caller assigns it.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Tags { get; internal set; } = [];

    /// <summary>Nickname when set, else <see cref="Name"/>.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Nickname) ? Name : Nickname!;
}
