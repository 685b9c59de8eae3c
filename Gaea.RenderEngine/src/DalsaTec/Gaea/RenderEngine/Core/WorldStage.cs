namespace DalsaTec.Gaea.RenderEngine.Core;

/// <summary>
/// Rendering stages within the World layer. Providers receive the current stage
/// and emit only commands appropriate for that pass.
/// </summary>
public enum WorldStage
{
    /// <summary>
    /// Lightweight depth-only geometry emitted when early-Z pass is active.
    /// </summary>
    DepthPrepass,

    /// <summary>
    /// Solid, depth-tested geometry (meshes, terrain, shapes).
    /// </summary>
    Opaque,

    /// <summary>
    /// Geometry rendered on top of the opaque pass (helpers, transparency).
    /// </summary>
    Overlay,
}
