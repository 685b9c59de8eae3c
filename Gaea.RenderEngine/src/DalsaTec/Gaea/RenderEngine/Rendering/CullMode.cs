namespace DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>
/// Face culling mode for draw calls.
/// </summary>
public enum CullMode
{
    /// <summary>
    /// Back and Front name which triangle faces are discarded.
    /// </summary>
    None,
    Back,
    Front,
}
