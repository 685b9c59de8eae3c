namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Values are pinned 0 to 3, and None is 0 and the default.
/// </summary>
public enum HybridSubdivision
{
    None = 0, // Turn Off
    Faster = 1,
    Balanced = 2,
    Slower = 3,
    // Tile counts the editor offers (1, 4 or 16 tiles)
    Single = 4,
    Quarter = 5,
    Sixteenth = 6,
}
