/*
 * Names the two viewport kinds: a 3D view and a top-down 2D view.
 */
namespace DalsaTec.Gaea.RenderEngine.Core;

public enum ViewportType
{
    View3D,
    View2DTopDown
}
