namespace DalsaTec.Gaea.BuildManager.Utils;
/// <summary>
/// Contains string directives used to specify operations in a build manager.
/// </summary>
/// <remarks>This class serves as a central repository for directive constants used throughout the build process.
/// Each directive represents a specific action or command that can be issued to the build manager.</remarks>
public static class Directives
{
    /// <summary>
    /// Request header whose value names the operation.
    /// </summary>
    public const string Header = "X-Directive";

    public const string Start = "start";
    public const string GetStatus = "getstatus";
    public const string Ping = "ping";
    public const string Shutdown = "shutdown";

    /// <summary>
    /// Header names carrying job and worker data alongside a directive.
    /// </summary>
    public const string JobId = "X-Job-Id";
    public const string JobName = "X-Job-Name";
    public const string BucketList = "X-Bucket-List";
    public const string Progress = "X-Progress";
    public const string WorkerState = "X-Worker-State";

    public const string LastStatus = "X-Last-Status";

    /// <summary>
    /// Header reporting which buckets a worker has finished.
    /// </summary>
    public const string FinishedBuckets = "X-Finished-Buckets";
}
