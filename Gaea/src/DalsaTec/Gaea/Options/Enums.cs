/*
 * Option choices for high-use nodes, icon display, thumbnail storage, and the toolbox layout and
 * style.
 */
namespace DalsaTec.Gaea.Options;

public enum HighUseNodes
{
    None,
    Pin,
    ShowOnly
}

public enum IconState
{
    Color,
    Muted,
    Hide,
    Default
}

public enum ThumbnailStorage
{
    None,
    Central,
    Local
}

public enum ToolboxMode
{
    Single,
    Double,
    Expanded
}

public enum ToolboxStyle
{
    Menus,
    Panel
}
