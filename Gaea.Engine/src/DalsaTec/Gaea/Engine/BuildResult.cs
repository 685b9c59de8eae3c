/*
 * Build outcome codes stored as int and numbered from Succeeded at 0 to WasCached at 24, so
 * Success (19) and Succeeded (0) do not compare equal.
 */
namespace DalsaTec.Gaea.Engine;

public enum BuildResult : int
{
    Succeeded,
    Failed,
    AlreadyBuilt,
    Cancelled,
    Baked,
    Skipped,
    Aborted,
    Built,
    CacheMatch,
    CacheRetrieve,
    Cancel,
    Completed,
    Done,
    Error,
    Invalid,
    IsBuilding,
    OK,
    Skip,
    Stopped,
    Success,
    Warning,
    Bypassed,
    CantBuild,
    Quit,
    WasCached,
}
