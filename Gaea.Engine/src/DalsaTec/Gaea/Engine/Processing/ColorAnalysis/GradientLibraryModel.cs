/*
 * Defines the saved library layout: a version number, the list of gradient entries, and a map from
 * gradient Id to the user's favorite, nickname, notes, hidden flag and tags.
 */
using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>User bookkeeping persisted per gradient id.</summary>
public sealed class GradientUserData
{
    public bool IsFavorite { get; set; }

    public string? Nickname { get; set; }

    public string? Notes { get; set; }

    public bool IsHidden { get; set; }

    public List<string> Tags { get; set; } = [];
}

/// <summary>
/// File container for the library: its gradients plus the user data keyed by gradient id.
/// </summary>
public sealed class GradientLibraryFile
{
    public int Version { get; set; } = 1;

    public List<GradientEntry> Gradients { get; set; } = [];

    /// <summary>
    /// Newtonsoft writes the Guid keys as strings.
    /// </summary>
    public Dictionary<Guid, GradientUserData> Preferences { get; set; } = new();
}
