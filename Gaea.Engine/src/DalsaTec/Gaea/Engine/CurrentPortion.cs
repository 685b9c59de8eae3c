/*
 * Portions of processing, numbered from Whole at 0 to World at 12.
 */
namespace DalsaTec.Gaea.Engine;

public enum CurrentPortion
{
    Whole,
    Bucket,
    Region,
    GodMode,
    Entire,
    None,
    Start,
    Full,
    Fx,
    Standard,
    Tiled,
    Unknown,
    World,
}
