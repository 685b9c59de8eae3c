/// <summary>
/// Names used by the tiling code for its bounds files.
/// </summary>
internal static class Bounds
{
    /// <summary>The marker in the name of the tile that detects a port's bounds; such a tile is never outside the tile range.</summary>
    internal const string PortBoundsDetectionName = "PortBoundsDetection";
}
