using DalsaTec.Gaea.Engine.Statistics;

namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Serializable headless build timing and node execution report.
/// </summary>
public sealed class SwarmBuildReport
{
    /// <summary>
    /// Gets or sets the report schema version.
    /// </summary>
    public int SchemaVersion { get; set; } = 3;

    /// <summary>
    /// Gets or sets the Swarm statistics capture level.
    /// </summary>
    public StatisticsLevel Level { get; set; }

    /// <summary>
    /// Gets or sets the report operation name.
    /// </summary>
    public string Operation { get; set; } = "Build";

    /// <summary>
    /// Gets or sets the final operation result.
    /// </summary>
    public string? Result { get; set; }

    /// <summary>
    /// Gets or sets the built project path.
    /// </summary>
    public string? ProjectFile { get; set; }

    /// <summary>
    /// Gets or sets the exported build path.
    /// </summary>
    public string? BuildPath { get; set; }

    /// <summary>
    /// Gets or sets the build resolution.
    /// </summary>
    public int Resolution { get; set; }

    /// <summary>
    /// Gets or sets the number of project nodes.
    /// </summary>
    public int NodeCount { get; set; }

    /// <summary>
    /// Gets or sets the Gaea build type.
    /// </summary>
    public string? BuildType { get; set; }

    /// <summary>
    /// Gets or sets the build start time in UTC.
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Gets or sets the build end time in UTC.
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// Gets or sets the measured build engine execution time in milliseconds.
    /// </summary>
    public double? BuildExecutionMilliseconds { get; set; }

    /// <summary>
    /// Gets or sets the measured total operation time in milliseconds.
    /// </summary>
    public double? ElapsedMilliseconds { get; set; }

    /// <summary>
    /// Gets the build duration.
    /// </summary>
    public TimeSpan Duration => ElapsedMilliseconds.HasValue
        ? TimeSpan.FromMilliseconds(ElapsedMilliseconds.Value)
        : EndTime - StartTime;

    /// <summary>
    /// Gets node execution timings.
    /// </summary>
    public List<SwarmNodeTiming> NodeTimings { get; } = new();

    /// <summary>
    /// Gets structured node execution events.
    /// </summary>
    public List<SwarmNodeExecution> Executions { get; } = new();

    /// <summary>
    /// Gets the number of node failure events.
    /// </summary>
    public int NodeFailureEvents { get; set; }

    /// <summary>
    /// Gets the number of export completion events.
    /// </summary>
    public int ExportCompletionEvents { get; set; }

    /// <summary>
    /// Gets the number of tile completion events.
    /// </summary>
    public int TileCompletionEvents { get; set; }

    /// <summary>
    /// Gets engine build warnings.
    /// </summary>
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Gets or sets the failure type when the operation fails.
    /// </summary>
    public string? FailureType { get; set; }

    /// <summary>
    /// Gets or sets peak sampled process working set bytes.
    /// </summary>
    public long? PeakSampledWorkingSetBytes { get; set; }

    /// <summary>
    /// Gets or sets process CPU time in milliseconds.
    /// </summary>
    public double? ProcessCpuMilliseconds { get; set; }

    /// <summary>
    /// Gets or sets managed allocation bytes when available.
    /// </summary>
    public long? GcAllocatedBytes { get; set; }

    /// <summary>
    /// Gets memory samples.
    /// </summary>
    public List<SwarmMemorySample> MemorySamples { get; } = [];

    /// <summary>
    /// Gets export execution events.
    /// </summary>
    public List<SwarmExportExecution> Exports { get; } = [];

    /// <summary>
    /// Gets coarse operation and orchestration stages.
    /// </summary>
    public List<SwarmStage> Stages { get; } = [];

    /// <summary>
    /// Gets or sets machine and runtime environment details.
    /// </summary>
    public SwarmEnvironment? Environment { get; set; }

    /// <summary>
    /// Gets or sets deterministic project analysis.
    /// </summary>
    public SwarmAnalysis? Analysis { get; set; }

    /// <summary>
    /// Gets preflight checks.
    /// </summary>
    public List<SwarmCheck> Checks { get; } = [];

    /// <summary>
    /// Gets or sets the Swarm library version.
    /// </summary>
    public string? Version { get; set; }

    /// <summary>
    /// Gets or sets the requested Gaea resource configuration profile.
    /// </summary>
    public string? Profile { get; set; }

    /// <summary>
    /// Gets or sets the requested target node identifier.
    /// </summary>
    public int? TargetNode { get; set; }

    /// <summary>
    /// Gets or sets the requested tile export region.
    /// </summary>
    public string? Region { get; set; }

    /// <summary>
    /// Gets or sets the requested tile export seed.
    /// </summary>
    public int? Seed { get; set; }

    /// <summary>
    /// Gets or sets the post-operation Gaea nodeflow cache snapshot.
    /// </summary>
    public SwarmEngineSnapshot? EngineSnapshot { get; set; }

    /// <summary>
    /// Gets or sets whether this operation requested cache bypass.
    /// </summary>
    public bool? IgnoreCache { get; set; }

}
