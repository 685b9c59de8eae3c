/*
 * Purge states and settings, from Pending at 0 to Original at 11; None is 10.
 */
namespace DalsaTec.Gaea.Engine;

public enum Purge
{
    Pending,
    Protected,
    Purged,
    Auto,
    Disabled,
    Done,
    Enabled,
    FromDiscHD,
    FromMemory,
    Never,
    None,
    Original,
}
