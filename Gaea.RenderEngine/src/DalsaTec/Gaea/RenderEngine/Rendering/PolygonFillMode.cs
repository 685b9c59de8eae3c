namespace DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>
/// Strategy for converting an ordered polygon outline into GPU triangles.
/// </summary>
public enum PolygonFillMode
{
    /// <summary>
    /// Simple triangle-fan from vertex 0. Correct for convex polygons.
    /// </summary>
    Fan,

    /// <summary>
    /// Ear-clipping triangulation. Handles both convex and non-convex simple polygons.
    /// </summary>
    EarClip,
}
