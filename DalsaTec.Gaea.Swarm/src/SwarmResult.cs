/*
 * Reports a build's outcome through three factory methods, one per status, each of which sets the
 * path, the duration and a message. Report is the only property that can change after creation,
 * and only from inside the assembly.
 */
namespace DalsaTec.Gaea.Swarm;

public sealed class SwarmResult
{
    public SwarmResultStatus Status { get; init; }
    public string? BuildPath { get; init; }
    public string? Message { get; init; }
    public TimeSpan Duration { get; init; }
    public Exception? Exception { get; init; }
    public SwarmBuildReport? Report { get; internal set; }

    /// <summary>
    /// True only for Success, so Cancelled and Failed both read as false.
    /// </summary>
    public bool Success => Status == SwarmResultStatus.Success;

    public static SwarmResult Succeeded(string? path, TimeSpan duration) => new()
    {
        Status = SwarmResultStatus.Success,
        BuildPath = path,
        Duration = duration,
        Message = "Build completed."
    };

    public static SwarmResult Cancelled(string? path, TimeSpan duration) => new()
    {
        Status = SwarmResultStatus.Cancelled,
        BuildPath = path,
        Duration = duration,
        Message = "Build cancelled."
    };

    /// <summary>
    /// A null exception still gives a Failed result, with the fixed "Build failed." text as its
    /// message.
    /// </summary>
    public static SwarmResult Failed(string? path, TimeSpan duration, Exception exception) => new()
    {
        Status = SwarmResultStatus.Failed,
        BuildPath = path,
        Duration = duration,
        Exception = exception,
        Message = exception?.Message ?? "Build failed."
    };
}
