/*
 * Display sizes for a node, with Default at 0 as the default value.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum NodeSize
{
    Default,
    Standard,
    Compact,
    Small,
    Full,
    Medium,
    Normal,
    Micro,
    Mini,
    SmallCompact,
}
