/*
 * Describes the outcome of a headless build run: a result built by three factories that fix its
 * status, message, path and duration; a progress record whose optional fields stay null unless
 * supplied; and a report that collects per-node timings.
 */
namespace DalsaTec.Gaea.Swarm;

// ---------- Result ----------
#region SwarmResult
/// <summary>
/// Represents the result of a headless build run.
/// </summary>
public sealed class SwarmResult
{
    #region Properties
    public SwarmResultStatus Status { get; init; }

    public string? BuildPath { get; init; }

    public string Message { get; init; }

    /// <summary>
    /// True only for Success; Cancelled, Failed and every other status read as false.
    /// </summary>
    public bool Success => Status == SwarmResultStatus.Success;

    public TimeSpan Duration { get; init; }

    public Exception? Exception { get; init; }
    #endregion

    #region Methods
    /// <summary>
    /// Success and Cancelled differ only in status and fixed message; neither sets Exception, so it
    /// stays null.
    /// </summary>
    public static SwarmResult Succeeded(string path, TimeSpan duration) =>
        new() { Status = SwarmResultStatus.Success, BuildPath = path, Duration = duration, Message = "Build completed." };

    public static SwarmResult Cancelled(string path, TimeSpan duration) =>
        new() { Status = SwarmResultStatus.Cancelled, BuildPath = path, Duration = duration, Message = "Build cancelled." };

    /// <summary>
    /// A null exception gives the Message "Build failed."; otherwise the exception's own message is
    /// copied.
    /// </summary>
    public static SwarmResult Failed(string path, TimeSpan duration, Exception exception) =>
        new()
        {
            Status = SwarmResultStatus.Failed,
            BuildPath = path,
            Duration = duration,
            Exception = exception,
            Message = exception?.Message ?? "Build failed."
        };
    #endregion
}
#endregion

// ---------- Progress events ----------
#region SwarmProgress
/// <summary>
/// Represents a progress update of a Swarm build.
/// </summary>
public sealed record SwarmProgress(
    SwarmProgressKind Kind,
    string Message,
    double? Progress = null,
    double? OverallProgress = null,
    int? NodeId = null,
    string? NodeName = null,
    int? ItemIndex = null,
    int? ItemCount = null);
#endregion

#region SwarmBuildReport
/// <summary>
/// Full report of the build, including per-node timings.
/// </summary>
public sealed class SwarmBuildReport
{
    #region Fields
    /// <summary>
    /// Created once and handed out by NodeTimings, so callers append to this list rather than
    /// replacing it.
    /// </summary>
    private readonly List<SwarmNodeTiming> nodeTimings = new();
    #endregion

    #region Properties
    public string Result { get; set; }
    public string ProjectFile { get; set; }
    public string BuildPath { get; set; }
    public int Resolution { get; set; }
    public int NodeCount { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public List<SwarmNodeTiming> NodeTimings => nodeTimings;
    /// <summary>
    /// Computed on each read; for example, a start of 10:00:00 and an end of 10:02:30 give 2
    /// minutes 30 seconds.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;
    #endregion
}

public sealed record SwarmNodeTiming(int NodeId, string NodeName, TimeSpan Duration);
#endregion
