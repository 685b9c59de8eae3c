/*
 * Bundles every input for one Swarm build as init-only values; only ProjectFile must be set, and
 * the rest default to null, zero or false.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm;

// ---------- Request ----------
#region SwarmRequest
/// <summary>
/// All inputs required to build a Swarm project.
/// </summary>
public sealed class SwarmRequest
{
    #region Properties
    public required string ProjectFile { get; init; }
    public BuildDefinition? BuildDefinition { get; init; }

    public string? Profile { get; init; }

    public string? Region { get; init; }
    public string? VariablesFile { get; init; }
    public int TargetNode { get; init; }

    public IReadOnlyDictionary<string, string>? Variables { get; init; }

    public IReadOnlyList<string>? OrderedVariables { get; init; }

    public int Seed { get; init; }
    /// <summary>
    /// Nullable, so leaving it unset is distinct from any number, unlike Seed and TargetNode, which
    /// default to 0.
    /// </summary>
    public int? Resolution { get; init; }

    public string? BuildPath { get; init; }

    public bool IgnoreCache { get; init; }
    public bool SafeMode { get; init; }
    #endregion
}
#endregion
