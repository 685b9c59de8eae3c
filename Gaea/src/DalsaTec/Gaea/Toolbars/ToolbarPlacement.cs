/*
 * Picks the corner a toolbar is placed in.
 */
namespace DalsaTec.Gaea.Toolbars;

public enum ToolbarPlacement
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
