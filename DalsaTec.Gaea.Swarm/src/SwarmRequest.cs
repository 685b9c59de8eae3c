/*
 * Holds one build job's settings as an object fixed at construction, since every property is
 * init-only: only ProjectFile must be set, and the rest keep their defaults when left out.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm;

public sealed class SwarmRequest
{
    public required string ProjectFile { get; init; }
    public BuildDefinition? BuildDefinition { get; init; }
    public string? Profile { get; init; }
    public string? Region { get; init; }
    public string? VariablesFile { get; init; }
    public int TargetNode { get; init; }
    public IReadOnlyDictionary<string, string> Variables { get; init; }
    public IReadOnlyList<string> OrderedVariables { get; init; }
    public int Seed { get; init; }
    /// <summary>
    /// Nullable, so an unset resolution stays distinct from every number, while Seed and TargetNode
    /// fall back to zero.
    /// </summary>
    public int? Resolution { get; init; }
    public string? BuildPath { get; init; }
    public bool IgnoreCache { get; init; }
    public SwarmOperation Operation { get; init; }
    public string? ReportPath { get; init; }
    public string? BudgetPath { get; init; }
    public string? BaselinePath { get; init; }
    public string? ComparisonPath { get; init; }
    public bool DetailedDiagnostics { get; init; }
    public bool SafeMode { get; init; }
}
