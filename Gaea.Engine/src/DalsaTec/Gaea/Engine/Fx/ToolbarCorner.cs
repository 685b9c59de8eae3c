/*
 * The four corners for a toolbar, with TopLeft at 0 as the default.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum ToolbarCorner
{
    TopLeft,
    BottomLeft,
    TopRight,
    BottomRight
}
