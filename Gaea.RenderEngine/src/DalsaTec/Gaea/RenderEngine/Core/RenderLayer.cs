namespace DalsaTec.Gaea.RenderEngine.Core;

/// <summary>
/// Declares which layer a command should be routed to.
/// </summary>
public enum RenderLayer
{
    /// <summary>
    /// 3D content that participates in depth testing.
    /// </summary>
    World,

    /// <summary>
    /// Screen/viewport-space content (always on top).
    /// </summary>
    Hud,
}
