namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Engine switches the node code reads: log each job, and cache node results during builds. Both start off.
/// </summary>
internal static class EngineFlags
{
    internal static bool LogJobs { get; set; }
    internal static bool CacheNodes { get; set; }
}
