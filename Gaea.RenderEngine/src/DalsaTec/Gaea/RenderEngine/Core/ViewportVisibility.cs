namespace DalsaTec.Gaea.RenderEngine.Core;

/// <summary>
/// Indicates where a scene element should be visible.
/// Uses flags so elements can be visible in multiple modes simultaneously.
/// </summary>
[Flags]
public enum ViewportVisibility
{
    /// <summary>
    /// Flag values: View3D is 1, View2D is 2, so Both is 3.
    /// </summary>
    None   = 0,
    View3D = 1 << 0,
    View2D = 1 << 1,
    Both   = View3D | View2D,
}
