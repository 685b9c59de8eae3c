/*
 * Cache status of a node, with None at 0 as the default.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum NodeCacheStatus
{
    None,
    Cached,
    Offloaded,
    Locked,
    Baked,
    Clean,
    Complete,
    Dirty,
    Loaded,
    Pending,
}
